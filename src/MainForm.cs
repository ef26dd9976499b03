/*
 * Runs the main window of a game launcher. The window is borderless and has a custom title bar, a
 * news pane and one primary action button. When the form is first shown, it loads the saved
 * configuration, then starts the launcher-manifest check and the patch-notes scrape at the same
 * time. The primary button stays locked until the manifest check finishes. After that, the button
 * either opens a launcher update, installs or updates the game files, or starts the game,
 * depending on shared state: targetRoot, the component version strings and the launcher-update
 * flags. Network work runs on the thread pool, and results are applied back on the UI thread after
 * the awaits.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Management;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Win32;
namespace TeldeVik
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Launcher manifest address used by DownloadManifest; setting the NORLELOR_MANIFEST_URL
        /// environment variable replaces it through ConfiguredUrl.
        /// </summary>
        internal const string ManifestUrl = "https://downloads.shard-host.example/launcher/latest/manifest.json";
        /// <summary>
        /// Page scraped by DownloadPatchBlocks and opened by the news link; both read it through
        /// ConfiguredUrl with NORLELOR_PATCH_NOTES_URL.
        /// </summary>
        internal const string PatchNotesUrl = "https://notes.wiki-host.example/pvp-wiki/patches/";
        internal const string UoDownloadPageUrl = "https://uo.com/client-download/";
        internal const string UoInstallerUrl = "https://downloads.eamythic.com/uo/installers/UOClassicSetup_7_0_24_0.exe";
        internal const string ServerIp = "203.0.113.10";
        internal const int ServerPort = 2593;
        /// <summary>
        /// targetRoot may be null or blank, and the path properties below cope with both.
        /// installedComponentVersion is compared against availableComponentVersion, which
        /// CheckLauncherUpdate takes from the manifest. launcherUpdateUrl is set only when a newer
        /// launcher is found.
        /// </summary>
        private string sourceRoot, sourceClassicUo, sourceUo, sourceRazor, targetRoot, installedComponentVersion, availableComponentVersion, launcherUpdateUrl;
        private bool launcherUpdateRequired;
        /// <summary>
        /// Set only through Busy; while true, primary clicks are ignored and closing the form is
        /// cancelled.
        /// </summary>
        private bool operationBusy;
        private InstallMode installMode;
        private readonly Button primary = new Button();
        private readonly SettingsButton advanced = new SettingsButton();
        private readonly ProgressStrip progress = new ProgressStrip();
        private readonly Label status = new Label();
        private readonly RichTextBox newsBox = new RichTextBox();
        private readonly Label newsSource = new Label();
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        /// <summary>
        /// Stays true until the launcher-update check in the Shown handler has finished, so the
        /// primary button cannot act on incomplete manifest data.
        /// </summary>
        private bool startupCheckPending = true;
        internal const string UoPackageManifestUrl = "https://downloads.shard-host.example/ultima-online/1.0.1/uo-manifest.json";
        private bool firstUseLayoutWatcherInstalled;
        /// <summary>
        /// ReleaseCapture and SendMessage are used together by DragWindow to move the borderless
        /// window.
        /// </summary>
        [DllImport("user32.dll")] private static extern bool ReleaseCapture();
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr h, uint m, IntPtr w, IntPtr l);
        [DllImport("uxtheme.dll", CharSet=CharSet.Unicode)] private static extern int SetWindowTheme(IntPtr hWnd, string appName, string idList);
        [DllImport("user32.dll")] private static extern bool EnumWindows(EnumProc callback, IntPtr value);
        [DllImport("user32.dll")] private static extern bool EnumChildWindows(IntPtr parent, EnumProc callback, IntPtr value);
        [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr handle, out uint processId);
        [DllImport("user32.dll", CharSet=CharSet.Unicode)] private static extern int GetWindowText(IntPtr handle, StringBuilder text, int max);
        [DllImport("user32.dll", CharSet=CharSet.Unicode)] private static extern int GetClassName(IntPtr handle, StringBuilder text, int max);
        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr handle, int command);
        /// <summary>
        /// A null targetRoot becomes an empty string because Path.Combine throws on null arguments.
        /// </summary>
        private string Client { get { return Path.Combine(targetRoot ?? "", "ClassicUO"); } }
        private string ClientExe { get { return Path.Combine(Client, "ClassicUO.exe"); } }
        private string CompatUo { get { return Path.Combine(targetRoot ?? "", "Ultima Online"); } }
        private string RazorRoot { get { return Path.Combine(Client, "Data", "Plugins", "Razor"); } }
        /// <summary>
        /// The configuration file sits beside the executable and does not depend on targetRoot, so
        /// it can be read before the install root is known.
        /// </summary>
        private string ConfigPath { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "norlelor-install.json"); } }
        /// <summary>
        /// Unlike the other paths, this falls back to the application directory, and only when
        /// targetRoot is null, not when it is empty.
        /// </summary>
        private string ReportDirectory { get { return Path.Combine(targetRoot ?? AppDomain.CurrentDomain.BaseDirectory, "Migration"); } }
        /// <summary>
        /// Requires all three: a non-blank root, the client executable on disk, and
        /// HasMinimumUoData accepting the CompatUo folder.
        /// </summary>
        private bool Installed { get { return !String.IsNullOrWhiteSpace(targetRoot) && File.Exists(ClientExe) && HasMinimumUoData(CompatUo); } }
        /// <summary>
        /// Always false when nothing is installed, so a fresh setup is labelled as an install
        /// rather than an update. A missing plugin DLL or Cliloc.enu forces an update. Otherwise an
        /// update is needed only when the manifest gave a version that differs, ignoring case, from
        /// the installed one. Example: available "2.1" with installed null gives true, while a
        /// blank available version gives false.
        /// </summary>
        private bool ComponentsNeedUpdate { get {
            if (!Installed) return false;
            if (!File.Exists(Path.Combine(RazorRoot, "Razor.dll")) ||
                !File.Exists(Path.Combine(CompatUo, "Cliloc.enu"))) return true;
            return !String.IsNullOrWhiteSpace(availableComponentVersion) &&
                   !String.Equals(availableComponentVersion, installedComponentVersion, StringComparison.OrdinalIgnoreCase);
        } }
        public MainForm()
        {
            // Scaling is off because every size below is given in fixed pixels.
            AutoScaleMode = AutoScaleMode.None;
            Text = "Days of Britannia";
            ClientSize = new Size(920, 590); MinimumSize = new Size(820, 520);
            StartPosition = FormStartPosition.CenterScreen; Font = new Font("Segoe UI", 9.5F);
            BackColor = Color.FromArgb(7, 22, 28);
            ForeColor = Color.FromArgb(236, 231, 218);
            FormBorderStyle = FormBorderStyle.None;
            DoubleBuffered = true;
            BuildInterface();
            // LoadConfig runs first so targetRoot is known before any button state is computed.
            // The two downloads run concurrently, but only the update check is awaited before
            // startupCheckPending is cleared. The disposed check matters because the user may
            // close the window during the await.
            Shown += async delegate {
                LoadConfig();
                TryApplyPendingClassicProfiles();
                Task update = CheckLauncherUpdate();
                Task newsLoad = LoadPatchNotes();
                await update;
                if (IsDisposed || Disposing) return;
                startupCheckPending = false;
                UpdatePrimary();
                await newsLoad;
            };
            // The priority order is: a required launcher update with a URL, then install or
            // component update, then play. A required update with no URL falls through to install
            // or play.
            primary.Click += async delegate {
                if (startupCheckPending || operationBusy) return;
                if (launcherUpdateRequired && !String.IsNullOrWhiteSpace(launcherUpdateUrl)) OpenUrl(launcherUpdateUrl);
                else if (!Installed || ComponentsNeedUpdate) await Install();
                else await Play();
            };
            advanced.Click += async delegate { await Advanced(); };
            // Closing is blocked while an install or launch holds operationBusy, so file work is
            // not cut off halfway.
            FormClosing += delegate(object sender, FormClosingEventArgs e) {
                if (!operationBusy) return;
                e.Cancel = true;
                MessageBox.Show(this, "Aguarde a operação atual terminar.", "Days of Britannia", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
        }

        /// <summary>
        /// Builds the title bar, the bottom action strip and the news page. page is added first and
        /// titleBar last, because WinForms docks the last-added control first: titleBar takes the
        /// top edge, bottom takes the bottom edge, and page fills what remains.
        /// </summary>
        private void BuildInterface()
        {
            var titleBar = new Panel { Dock = DockStyle.Top, Height = 52, BackColor = Color.FromArgb(6, 20, 26), Padding = new Padding(16, 0, 8, 0) };
            var brand = new LogoPanel { Location = new Point(16, 11), Size = new Size(30, 30), BackColor = Color.Transparent };
            var title = new Label { Text = "DAYS OF BRITANNIA", AutoSize = true, ForeColor = Color.FromArgb(225, 198, 125),
                Font = new Font("Segoe UI Semibold", 10.5F, FontStyle.Bold), Location = new Point(55, 16) };
            var kicker = new Label { Text = "INSTALAÇÃO E ACESSO", AutoSize = true, ForeColor = Color.FromArgb(128, 153, 154),
                Font = new Font("Segoe UI", 7.4F), Location = new Point(220, 18) };
            ConfigureGearButton();
            advanced.Location = new Point(0, 0);
            var minimize = WindowButton("—"); minimize.Location = new Point(44, 0);
            minimize.AccessibleName = "Minimizar"; minimize.Click += delegate { WindowState = FormWindowState.Minimized; };
            var close = WindowButton("×"); close.Location = new Point(88, 0);
            close.AccessibleName = "Fechar"; close.Click += delegate { Close(); };
            var tools = new Panel { Dock = DockStyle.Right, Width = 132, BackColor = Color.Transparent };
            tools.Controls.Add(advanced); tools.Controls.Add(minimize); tools.Controls.Add(close);
            titleBar.Controls.Add(brand); titleBar.Controls.Add(title); titleBar.Controls.Add(kicker); titleBar.Controls.Add(tools);
            // The labels forward MouseDown too, so pressing on the title text drags the window
            // just like the bare bar does.
            titleBar.MouseDown += DragWindow; title.MouseDown += DragWindow; kicker.MouseDown += DragWindow;

            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 84, BackColor = Color.FromArgb(6, 20, 26) };
            var rightPanel = new Panel { Dock = DockStyle.Right, Width = 220, Padding = new Padding(0, 19, 24, 19), BackColor = Color.Transparent };
            StyleActionButton(primary); primary.Dock = DockStyle.Fill;
            rightPanel.Controls.Add(primary);
            var actionPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(23, 17, 16, 14), BackColor = Color.Transparent };
            status.AutoSize = false; status.Dock = DockStyle.Top; status.Height = 34;
            status.Text = "Pronto."; status.ForeColor = Color.FromArgb(183, 196, 193);
            status.Font = new Font("Segoe UI", 9F);
            status.AutoEllipsis = true;
            progress.Dock = DockStyle.Bottom; progress.Height = 5; progress.Visible = false; progress.Value = 0;
            actionPanel.Controls.Add(status); actionPanel.Controls.Add(progress);
            bottom.Controls.Add(actionPanel); bottom.Controls.Add(rightPanel);

            var page = new AtmospherePanel { Dock = DockStyle.Fill, Padding = new Padding(23, 18, 23, 22) };
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2,
                BackColor = Color.Transparent, Margin = Padding.Empty };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            var newsHeader = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent };
            var newsTitle = SectionTitle("NOVIDADES"); newsTitle.Dock = DockStyle.Left; newsTitle.Width = 180;
            newsSource.AutoSize = false; newsSource.Size = new Size(180, 24); newsSource.TextAlign = ContentAlignment.MiddleRight;
            newsSource.ForeColor = Color.FromArgb(174, 145, 73);
            newsSource.Font = new Font("Segoe UI Semibold", 7.4F, FontStyle.Bold);
            newsSource.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // Keeps the source label right-aligned without ever moving left of 180 px, which is
            // the width of newsTitle. Example: a header 300 px wide gives 300 − 180 = 120, which
            // is clamped to 180.
            newsHeader.Resize += delegate { newsSource.Left = Math.Max(180, newsHeader.ClientSize.Width - newsSource.Width); };
            newsHeader.Controls.Add(newsTitle); newsHeader.Controls.Add(newsSource);

            var frame = new Panel { Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(40, 76, 82), Padding = new Padding(1), Margin = Padding.Empty };
            var panel = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(10, 43, 52),
                Padding = new Padding(19, 13, 18, 0) };
            var linkPanel = new Panel { Dock = DockStyle.Bottom, Height = 37, BackColor = Color.Transparent };
            var fullNotes = new LinkLabel { Text = "ABRIR PATCH NOTES COMPLETOS  ↗", AutoSize = true,
                LinkColor = Color.FromArgb(205, 171, 78), ActiveLinkColor = Color.FromArgb(232, 205, 135),
                VisitedLinkColor = Color.FromArgb(205, 171, 78), Font = new Font("Segoe UI Semibold", 8F, FontStyle.Bold), Location = new Point(1, 9), TabStop = true };
            fullNotes.LinkClicked += delegate { OpenUrl(ConfiguredUrl("NORLELOR_PATCH_NOTES_URL", PatchNotesUrl)); };
            linkPanel.Controls.Add(fullNotes);
            newsBox.Dock = DockStyle.Fill; newsBox.ReadOnly = true; newsBox.BorderStyle = BorderStyle.None;
            newsBox.BackColor = Color.FromArgb(10, 43, 52); newsBox.ForeColor = Color.FromArgb(236, 231, 218);
            newsBox.Font = new Font("Segoe UI", 9.4F); newsBox.ScrollBars = RichTextBoxScrollBars.Vertical;
            // Link detection is off because the only link offered is the separate LinkLabel below.
            newsBox.DetectUrls = false; newsBox.TabStop = true;
            newsBox.Text = "Carregando novidades...";
            panel.Controls.Add(newsBox); panel.Controls.Add(linkPanel); frame.Controls.Add(panel);
            layout.Controls.Add(newsHeader, 0, 0); layout.Controls.Add(frame, 0, 1);
            page.Controls.Add(layout);

            Controls.Add(page); Controls.Add(bottom); Controls.Add(titleBar);
        }
        private static Label SectionTitle(string text)
        {
            return new Label { Text = text, ForeColor = Color.FromArgb(205, 171, 78),
                Font = new Font("Segoe UI Semibold", 8.5F, FontStyle.Bold),
                Padding = new Padding(0, 5, 0, 0) };
        }
        private static Button WindowButton(string text)
        {
            return new Button { Text = text, AccessibleName = text, AccessibleRole = AccessibleRole.PushButton,
                Size = new Size(44, 52), FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(6, 20, 26), ForeColor = Color.FromArgb(168, 181, 180),
                Font = new Font("Segoe UI", 12F), TabStop = false,
                FlatAppearance = { BorderSize = 0, MouseOverBackColor = Color.FromArgb(13, 42, 50) } };
        }
        private static void StyleActionButton(Button b)
        {
            b.AccessibleRole = AccessibleRole.PushButton;
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 1;
            b.FlatAppearance.BorderColor = Color.FromArgb(205, 171, 78);
            b.FlatAppearance.MouseOverBackColor = Color.FromArgb(20, 67, 77);
            b.BackColor = Color.FromArgb(13, 49, 59); b.ForeColor = Color.FromArgb(238, 216, 159);
            b.Font = new Font("Segoe UI Semibold", 9.5F, FontStyle.Bold);
            b.Cursor = Cursors.Hand;
        }
        private void ConfigureGearButton()
        {
            advanced.Text = "⚙"; advanced.AccessibleName = "Opções avançadas";
            advanced.AccessibleRole = AccessibleRole.PushButton;
            advanced.Size = new Size(44, 52); advanced.FlatStyle = FlatStyle.Flat;
            advanced.FlatAppearance.BorderSize = 0;
            advanced.FlatAppearance.MouseOverBackColor = Color.FromArgb(13, 42, 50);
            advanced.BackColor = Color.FromArgb(6, 20, 26); advanced.ForeColor = Color.FromArgb(205, 171, 78);
            advanced.Font = new Font("Segoe UI Symbol", 15F);
            advanced.Cursor = Cursors.Hand;
        }
        /// <summary>
        /// Only the left button starts a drag; mouse capture is released before the message is sent
        /// to this form's handle.
        /// </summary>
        private void DragWindow(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            ReleaseCapture(); SendMessage(Handle, 0xA1, new IntPtr(2), IntPtr.Zero);
        }
        /// <summary>
        /// The progress bar resets only when moving from idle to busy. A second Busy(true, ...)
        /// call during an operation therefore changes the message without rewinding the bar. Both
        /// the primary and advanced buttons are disabled for the duration.
        /// </summary>
        private void Busy(bool value, string message)
        {
            if (value && !operationBusy) progress.Value = 0;
            operationBusy = value; primary.Enabled = !value; advanced.Enabled = !value; progress.Visible = value;
            status.Text = message;
        }
        /// <summary>
        /// The percentage is clamped to 0–100 before use, so 130 shows as 100 and −5 as 0. A blank
        /// message updates only the bar; otherwise the status reads, for example, "Copiando (45%)".
        /// </summary>
        private void ReportProgress(int percent, string message)
        {
            percent = Math.Max(0, Math.Min(100, percent));
            progress.Value = percent;
            if (!String.IsNullOrWhiteSpace(message)) status.Text = message + " (" + percent + "%)";
        }
        private IProgress<InstallProgress> CreateProgressReporter() { return new UiProgress(this); }
        /// <summary>
        /// Checks run in priority order: the startup check, then a pending launcher update, then
        /// install state. "COMEÇAR" is shown when no root has been chosen yet, and "INSTALAR" when
        /// a root exists but the files are incomplete. The launcher-update button is enabled only
        /// if a URL is available.
        /// </summary>
        private void UpdatePrimary()
        {
            if (startupCheckPending) {
                primary.Text = "VERIFICANDO..."; primary.Enabled = false;
                return;
            }
            if (launcherUpdateRequired) {
                primary.Text = "ATUALIZAR APLICATIVO"; primary.Enabled = !String.IsNullOrWhiteSpace(launcherUpdateUrl);
                return;
            }
            if (!Installed) primary.Text = String.IsNullOrWhiteSpace(targetRoot) ? "COMEÇAR" : "INSTALAR";
            else if (ComponentsNeedUpdate) primary.Text = "ATUALIZAR";
            else primary.Text = "JOGAR";
            primary.Enabled = !operationBusy;
        }
        /// <summary>
        /// Any failure, network or parse, is caught and replaced with a two-block offline notice,
        /// so the news pane never keeps its loading text.
        /// </summary>
        private async Task LoadPatchNotes()
        {
            newsSource.Text = "ATUALIZANDO...";
            try {
                List<PatchBlock> blocks = await Task.Run<List<PatchBlock>>(delegate { return DownloadPatchBlocks(); });
                if (IsDisposed || Disposing) return;
                RenderPatchNotes(blocks);
                newsSource.Text = "ATUALIZADO AGORA";
            } catch {
                if (IsDisposed || Disposing) return;
                RenderPatchNotes(new List<PatchBlock>{
                    new PatchBlock { kind = "h2", text = "Novidades indisponíveis" },
                    new PatchBlock { kind = "p", text = "Não foi possível carregar os patch notes. Verifique sua conexão ou abra a página completa pelo link abaixo." }
                });
                newsSource.Text = "SEM CONEXÃO";
            }
        }
        /// <summary>
        /// Runs on a worker thread and must not touch controls. It forces TLS 1.2 for the whole
        /// process and allows 6.5 seconds each for connecting and reading. It keeps only the first
        /// article whose class contains md-content__inner. Headerlink anchors are removed so
        /// heading text does not end in a permalink symbol. It throws when the article is missing
        /// or yields no blocks, which the caller turns into the offline notice.
        /// </summary>
        private List<PatchBlock> DownloadPatchBlocks()
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(ConfiguredUrl("NORLELOR_PATCH_NOTES_URL", PatchNotesUrl));
            request.UserAgent = "TeldeVik/" + Application.ProductVersion;
            request.Timeout = 6500; request.ReadWriteTimeout = 6500;
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            string content;
            using (WebResponse response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8, true)) content = reader.ReadToEnd();
            Match article = Regex.Match(content, "<article\\b[^>]*class\\s*=\\s*[\"'][^\"']*md-content__inner[^\"']*[\"'][^>]*>(.*?)</article>",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!article.Success) throw new InvalidDataException("Conteúdo de patches inválido.");
            string body = Regex.Replace(article.Groups[1].Value, "<a\\b[^>]*class\\s*=\\s*[\"'][^\"']*headerlink[^\"']*[\"'][^>]*>.*?</a>", "",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
            var blocks = new List<PatchBlock>();
            // Matches h1, h2, h3, p and li elements in document order, and the closing tag must
            // repeat the opening name. Example: "<h2 id=a>Patch 5</h2><li>Fix</li>" gives blocks
            // ("h2", "Patch 5") and ("li", "Fix"). The h1 page title is skipped, and blocks that
            // are empty after conversion are dropped.
            foreach (Match match in Regex.Matches(body, "<(?<tag>h1|h2|h3|p|li)\\b[^>]*>(?<body>.*?)</\\k<tag>>",
                RegexOptions.IgnoreCase | RegexOptions.Singleline)) {
                string kind = match.Groups["tag"].Value.ToLowerInvariant();
                if (kind == "h1") continue;
                string text = HtmlToText(match.Groups["body"].Value);
                if (!String.IsNullOrWhiteSpace(text)) blocks.Add(new PatchBlock { kind = kind, text = text });
            }
            if (blocks.Count == 0) throw new InvalidDataException("Nenhum patch note foi encontrado.");
            return blocks;
        }
        private static string HtmlToText(string value)
        {
            // Line breaks become newlines before tags are stripped. Tags become spaces so adjacent
            // words do not merge. Entities are decoded last so that an encoded "&lt;" is not
            // stripped as a tag. Example: "Fix<br/> &amp; <b>buff</b>" becomes "Fix\n& buff".
            value = Regex.Replace(value, "<br\\s*/?>", "\n", RegexOptions.IgnoreCase);
            value = Regex.Replace(value, "<[^>]+>", " ");
            value = WebUtility.HtmlDecode(value);
            // Runs of tabs, spaces and other blank characters collapse to one space, but newlines
            // are kept; the next step then removes the spaces around each newline.
            value = Regex.Replace(value, "[\\t\\r\\f\\v ]+", " ");
            value = Regex.Replace(value, " *\\n *", "\n");
            return value.Trim();
        }
        /// <summary>
        /// Rebuilds the box from scratch. Every h2 except the first is preceded by a small 3-point
        /// spacer line to separate patches. Anything that is not h2, h3 or li is styled as a
        /// paragraph. The caret is then returned to the top so the newest notes are visible.
        /// </summary>
        private void RenderPatchNotes(List<PatchBlock> blocks)
        {
            newsBox.SuspendLayout(); newsBox.Clear();
            int index = 0;
            foreach (PatchBlock block in blocks) {
                if (block.kind == "h2") {
                    // Transparent means no colour is set, so the spacer simply inherits the
                    // current selection colour; only its small font height matters.
                    if (index > 0) AppendPatchText("\n", 3F, FontStyle.Regular, Color.Transparent);
                    AppendPatchText(block.text + "\n", 15F, FontStyle.Bold, Color.FromArgb(225, 190, 107));
                } else if (block.kind == "h3") AppendPatchText(block.text + "\n", 10.5F, FontStyle.Bold, Color.FromArgb(244, 239, 226));
                else if (block.kind == "li") AppendPatchText("•  " + block.text + "\n", 9.35F, FontStyle.Regular, Color.FromArgb(211, 221, 216));
                else AppendPatchText(block.text + "\n", 9.35F, FontStyle.Regular, Color.FromArgb(194, 209, 204));
                index++;
            }
            newsBox.Select(0, 0); newsBox.ScrollToCaret(); newsBox.ResumeLayout();
        }
        private void AppendPatchText(string text, float size, FontStyle style, Color color)
        {
            // An empty selection at the very end makes the font and colour set next apply to the
            // text appended after it.
            newsBox.SelectionStart = newsBox.TextLength; newsBox.SelectionLength = 0;
            // The font is not disposed here: the box keeps using the Font object it was given.
            newsBox.SelectionFont = new Font("Segoe UI", size, style);
            if (color != Color.Transparent) newsBox.SelectionColor = color;
            newsBox.AppendText(text);
        }
        private async Task CheckLauncherUpdate()
        {
            try {
                status.Text = "Verificando atualizações...";
                Manifest manifest = await Task.Run<Manifest>(delegate { return DownloadManifest(); });
                if (IsDisposed || Disposing) return;
                availableComponentVersion = manifest.version;
                if (manifest.launcher == null || String.IsNullOrWhiteSpace(manifest.launcher.version) || String.IsNullOrWhiteSpace(manifest.launcher.url)) {
                    status.Text = "Pronto.";
                    return;
                }
                Version latest, current;
                if (!Version.TryParse(manifest.launcher.version, out latest) ||
                    !Version.TryParse(Application.ProductVersion, out current) ||
                    latest <= current) { status.Text = "Aplicativo atualizado."; return; }
                launcherUpdateUrl = manifest.launcher.url; launcherUpdateRequired = manifest.launcher.required;
                status.Text = manifest.launcher.required ? "Atualização obrigatória disponível." : "Atualização opcional disponível.";
                if (!manifest.launcher.required &&
                    MessageBox.Show(this, "Existe uma atualização opcional. Deseja baixar agora?", "Atualização", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                    OpenUrl(launcherUpdateUrl);
            } catch {
                if (!IsDisposed && !Disposing) status.Text = "Pronto. Não foi possível verificar atualizações agora.";
            }
        }
        /// <summary>
        /// Called on a worker thread. It uses 10-second timeouts and deserializes the whole
        /// response body into Manifest with the shared serializer field.
        /// </summary>
        private Manifest DownloadManifest()
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(ConfiguredUrl("NORLELOR_MANIFEST_URL", ManifestUrl));
            request.UserAgent = "TeldeVik/" + Application.ProductVersion;
            request.Timeout = 10000;
            request.ReadWriteTimeout = 10000;
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            using (WebResponse response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8, true))
                return json.Deserialize<Manifest>(reader.ReadToEnd());
        }
        private static string ConfiguredUrl(string variable, string builtIn)
        {
            // Like NORLELOR_UO_MANIFEST_URL: the environment variable, when set, replaces the
            // built-in address.
            string configured = Environment.GetEnvironmentVariable(variable);
            // A variable that is blank or only whitespace counts as unset, and a set value is
            // trimmed before use.
            return String.IsNullOrWhiteSpace(configured) ? builtIn : configured.Trim();
        }
        /// <summary>
        /// Shell execution hands the address to the system's default handler. A failure is shown in
        /// an error dialog rather than thrown to the click handler.
        /// </summary>
        private void OpenUrl(string url)
        {
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception exception) {
                MessageBox.Show(this, "Não foi possível abrir o link.\n\n" + exception.Message, "Days of Britannia", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        /// <summary>
        /// Returns a borderless dialog whose size is fixed, because the minimum and maximum sizes
        /// equal the given size. The one-pixel padding leaves the form's back colour visible as an
        /// edge around content docked inside it.
        /// </summary>
        private static Form ThemedForm(string title, Size size)
        {
            return new Form {
                Text = title, StartPosition = FormStartPosition.CenterParent,
                ClientSize = size, MinimumSize = size, MaximumSize = size,
                FormBorderStyle = FormBorderStyle.None, BackColor = Color.FromArgb(52, 83, 87),
                ForeColor = Color.FromArgb(236, 231, 218), Font = new Font("Segoe UI", 9.5F),
                AutoScaleMode = AutoScaleMode.None, ShowInTaskbar = false, Padding = new Padding(1)
            };
        }
    }
}
