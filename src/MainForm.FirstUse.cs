/*
 * Runs the launcher's first-use setup and reloads the saved setup on later starts. LoadConfig
 * restores the install mode and folder fields from the JSON config. ConfigureFirstUse instead
 * walks the user through themed dialogs: choosing a clean install or a migration, locating an
 * earlier installation with DiscoverSource, and making sure official Ultima Online data exists.
 * That last step runs through EnsureOfficialUoSource. Every path writes the shared fields
 * targetRoot, sourceRoot, sourceClassicUo, sourceUo and sourceRazor, and ends in ConfirmFolders,
 * where EnsureSafePaths checks those fields before the user confirms.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TeldeVik
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Builds the dark title bar shared by every themed dialog. The × button closes its dialog
        /// with DialogResult.Cancel, so callers treat it like any other refusal. The caption width
        /// follows the dialog, floored at 120 pixels; a client width of 560 gives 560 − 276 = 284.
        /// </summary>
        Panel DialogHeader(Form dialog, string title)
        {
            Panel header = new Panel { Dock = DockStyle.Top, Height = 52, BackColor = Color.FromArgb(6, 20, 26) };
            LogoPanel logo = new LogoPanel { Location = new Point(14, 11), Size = new Size(30, 30), BackColor = Color.Transparent };
            Label badge = new Label { Text = "DAYS OF BRITANNIA", AutoSize = true, ForeColor = Color.FromArgb(225, 198, 125), Font = new Font("Segoe UI Semibold", 9.6f, FontStyle.Bold), Location = new Point(53, 16) };
            Label caption = new Label { Text = title.ToUpperInvariant(), AutoSize = false, AutoEllipsis = true, Size = new Size(Math.Max(120, dialog.ClientSize.Width - 276), 24), ForeColor = Color.FromArgb(128, 153, 154), Font = new Font("Segoe UI", 7.8f), Location = new Point(216, 17) };
            Button close = WindowButton("×"); close.Dock = DockStyle.Right; close.Height = 52; close.Click += delegate { dialog.DialogResult = DialogResult.Cancel; dialog.Close(); };
            Panel line = new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = Color.FromArgb(28, 58, 64) };
            header.Controls.Add(logo); header.Controls.Add(badge); header.Controls.Add(caption); header.Controls.Add(close); header.Controls.Add(line);
            // When the left button is pressed, mouse capture is released and the press is sent to
            // the dialog's own handle, so dragging the header moves the borderless window. The
            // close button is not hooked, so pressing it still clicks.
            MouseEventHandler drag = delegate(object sender, MouseEventArgs e) { if (e.Button == MouseButtons.Left) { ReleaseCapture(); SendMessage(dialog.Handle, 0xA1, new IntPtr(2), IntPtr.Zero); } };
            header.MouseDown += drag; logo.MouseDown += drag; badge.MouseDown += drag; caption.MouseDown += drag;
            return header;
        }

        /// <summary>
        /// Returns Yes or No when confirmation is true and OK otherwise; the header's × returns
        /// Cancel in both cases. Escape maps to a button only when confirmation adds the cancel
        /// button, so callers compare against the exact result they expect.
        /// </summary>
        DialogResult ShowThemedDialog(string title, string heading, string message, bool confirmation, string actionText)
        {
            using (Form dialog = ThemedForm(title, new Size(560, 380)))
            {
                Panel header = DialogHeader(dialog, title.ToUpperInvariant());
                Panel footer = new Panel { Dock = DockStyle.Bottom, Height = 68, BackColor = Color.FromArgb(9, 29, 36) };
                Button action = DialogButton(actionText, true);
                // Right-aligns the action button 24 pixels from the dialog's right edge; the
                // cancel button is then placed 12 pixels to its left.
                action.Location = new Point(dialog.ClientSize.Width - action.Width - 24, 14);
                action.Click += delegate { dialog.DialogResult = confirmation ? DialogResult.Yes : DialogResult.OK; dialog.Close(); };
                footer.Controls.Add(action);
                dialog.AcceptButton = action;
                if (confirmation)
                {
                    Button cancel = DialogButton("CANCELAR", false);
                    cancel.Location = new Point(action.Left - cancel.Width - 12, 14);
                    cancel.Click += delegate { dialog.DialogResult = DialogResult.No; dialog.Close(); };
                    footer.Controls.Add(cancel);
                    dialog.CancelButton = cancel;
                }
                Panel body = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(7, 22, 28), Padding = new Padding(28, 24, 28, 18) };
                Label headingLabel = new Label { Text = heading, AutoSize = false, Dock = DockStyle.Top, Height = 38, ForeColor = Color.FromArgb(236, 231, 218), Font = new Font("Segoe UI Semibold", 10.5f, FontStyle.Bold), AutoEllipsis = false };
                RichTextBox content = new RichTextBox { Text = message, ReadOnly = true, Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, BackColor = Color.FromArgb(7, 22, 28), ForeColor = Color.FromArgb(183, 196, 193), Font = new Font("Segoe UI", 9.3f), DetectUrls = false, ScrollBars = RichTextBoxScrollBars.Vertical, TabStop = false };
                // Content is added before the heading because WinForms docks the last-added
                // control first, so the heading claims the top and the text box fills what is
                // left.
                body.Controls.Add(content); body.Controls.Add(headingLabel);
                // The same ordering rule applies here: the header and footer are docked first at
                // the top and bottom, and the body fills the space between them.
                dialog.Controls.Add(body); dialog.Controls.Add(footer); dialog.Controls.Add(header);
                return dialog.ShowDialog(this);
            }
        }

        /// <summary>
        /// Fixed 140×40 flat button; emphasized buttons get gold text and border, the others muted
        /// colours.
        /// </summary>
        static Button DialogButton(string text, bool emphasized) => new Button { Text = text, AccessibleName = text, AccessibleRole = AccessibleRole.PushButton, Size = new Size(140, 40), FlatStyle = FlatStyle.Flat, BackColor = emphasized ? Color.FromArgb(13, 49, 59) : Color.FromArgb(10, 35, 42), ForeColor = emphasized ? Color.FromArgb(231, 211, 159) : Color.FromArgb(183, 196, 193), Font = new Font("Segoe UI Semibold", 8.8f, FontStyle.Bold), Cursor = Cursors.Hand, FlatAppearance = { BorderColor = emphasized ? Color.FromArgb(205, 171, 78) : Color.FromArgb(52, 83, 87), MouseOverBackColor = emphasized ? Color.FromArgb(20, 67, 77) : Color.FromArgb(13, 49, 59) } };

        /// <summary>
        /// Restores saved state at startup. A missing file leaves the fields as they are. Any
        /// failure, whether unreadable JSON, a bad path, or an EnsureSafePaths rejection, clears
        /// every folder field and resets installMode to Unknown. UpdatePrimary runs on every path
        /// out of this method.
        /// </summary>
        void LoadConfig()
        {
            try
            {
                if (!File.Exists(ConfigPath)) { UpdatePrimary(); return; }
                Dictionary<string, object> data = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(ConfigPath));
                targetRoot = ReadString(data, "targetDirectory");
                // When sourceInstallationDirectory is absent, the value stored under
                // classicDungeonDirectory is used instead.
                sourceRoot = ReadString(data, "sourceInstallationDirectory") ?? ReadString(data, "classicDungeonDirectory");
                sourceClassicUo = ReadString(data, "sourceClassicUoDirectory");
                sourceUo = ReadString(data, "sourceUoDirectory");
                sourceRazor = ReadString(data, "sourceRazorDirectory");
                installedComponentVersion = ReadString(data, "componentVersion");
                // The mode is parsed case-insensitively; an unparsable or missing value leaves
                // installMode unchanged.
                InstallMode parsedMode; if (Enum.TryParse(ReadString(data, "installMode"), true, out parsedMode)) installMode = parsedMode;
                if (!string.IsNullOrWhiteSpace(targetRoot)) targetRoot = Normalize(targetRoot);
                // If the installation root is known but no UO folder was saved, discovery runs
                // again. ApplyDiscovery overwrites all four source fields with what it finds now.
                if (!string.IsNullOrWhiteSpace(sourceRoot) && string.IsNullOrWhiteSpace(sourceUo)) ApplyDiscovery(DiscoverSource(sourceRoot));
                // Passing false skips the UO-data requirement. The target folder is still
                // required, may not be a drive root, and may not overlap a source, otherwise the
                // catch below wipes the loaded state.
                EnsureSafePaths(false);
            }
            catch { targetRoot = null; sourceRoot = null; sourceClassicUo = null; sourceUo = null; sourceRazor = null; installedComponentVersion = null; installMode = InstallMode.Unknown; }
            UpdatePrimary();
        }

        /// <summary>
        /// Returns null for a null dictionary or a missing key; values that are not strings come
        /// back in their Convert.ToString form.
        /// </summary>
        static string ReadString(Dictionary<string, object> data, string key) { object value; return data != null && data.TryGetValue(key, out value) ? Convert.ToString(value) : null; }
        /// <summary>
        /// Returns the absolute path with trailing separators removed, except that a drive root
        /// keeps its separator. For example, "C:\Games\" becomes "C:\Games", while "C:\" stays
        /// "C:\" because trimming it leaves "C:", which matches the trimmed root.
        /// </summary>
        static string Normalize(string path) { string full = Path.GetFullPath(path); string root = Path.GetPathRoot(full); return !string.IsNullOrWhiteSpace(root) && string.Equals(full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase) ? root : full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
        /// <summary>
        /// Validates the shared folder fields and normalizes targetRoot in place. It throws
        /// InvalidOperationException with a user-facing message, which ConfirmFolders shows
        /// directly.
        /// </summary>
        void EnsureSafePaths(bool requireUoSource)
        {
            if (string.IsNullOrWhiteSpace(targetRoot)) throw new InvalidOperationException("A pasta de destino ainda não foi escolhida.");
            targetRoot = Normalize(targetRoot);
            // GetParent returns null only for a root, so this rejects targets such as "D:\".
            if (Directory.GetParent(targetRoot) == null) throw new InvalidOperationException("A pasta NorleLorShard não pode ser a raiz da unidade.");
            foreach (string origin in new[] { sourceRoot, sourceClassicUo, sourceUo, sourceRazor }.Where(p => !string.IsNullOrWhiteSpace(p)))
            {
                string source = Normalize(origin);
                // A source is exempt from the overlap test only when it is the UO folder and also
                // equals CompatUo after normalization.
                if (!string.IsNullOrWhiteSpace(sourceUo) && string.Equals(source, Normalize(sourceUo), StringComparison.OrdinalIgnoreCase) && string.Equals(source, Normalize(CompatUo), StringComparison.OrdinalIgnoreCase)) continue;
                if (PathsOverlap(source, targetRoot)) throw new InvalidOperationException("A instalação nova deve ficar em uma pasta separada da instalação anterior.");
            }
            // When UO data is required, either the chosen UO folder or CompatUo must pass
            // HasMinimumUoData.
            if (requireUoSource && !HasMinimumUoData(sourceUo) && !HasMinimumUoData(CompatUo)) throw new InvalidOperationException("Os arquivos essenciais do Ultima Online ainda não foram localizados.");
        }
        /// <summary>
        /// Appending a separator before the prefix test keeps sibling names apart.
        /// "C:\Games\Shard\" does not start with "C:\Games\Shard2\", but "C:\Games\Shard\Data\"
        /// does start with "C:\Games\Shard\". Paths are expected to be normalized already, since
        /// only DirectorySeparatorChar is trimmed.
        /// </summary>
        static bool PathsOverlap(string first, string second) { string a = first.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar; string b = second.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar; return string.Equals(first, second, StringComparison.OrdinalIgnoreCase) || a.StartsWith(b, StringComparison.OrdinalIgnoreCase) || b.StartsWith(a, StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// Stores the chosen mode in installMode even when it is Unknown, then hands off to the
        /// matching flow. That flow's result tells the caller whether installation may proceed.
        /// </summary>
        async Task<bool> ConfigureFirstUse()
        {
            installMode = ShowInstallModeDialog();
            if (installMode == InstallMode.Unknown) return false;
            return installMode == InstallMode.Migrate ? await ConfigureMigrationSource() : await ConfigureCleanInstall();
        }

        /// <summary>
        /// The clicked button records its mode in dialog.Tag. Closing the dialog with × gives
        /// Cancel, which maps to Unknown, so the Tag cast only runs after a choice was made.
        /// </summary>
        InstallMode ShowInstallModeDialog()
        {
            using (Form dialog = ThemedForm("Primeiro acesso", new Size(650, 430))) {
                Panel header = DialogHeader(dialog, "COMO DESEJA PREPARAR O DAYS OF BRITANNIA?"); Panel body = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(7, 22, 28), Padding = new Padding(28, 25, 28, 20) };
                Label note = new Label { Text = "Nos dois casos, ClassicUO e Razor serão novos e ficarão em uma pasta NorleLorShard separada.", AutoSize = false, Size = new Size(590, 44), ForeColor = Color.FromArgb(183, 196, 193) };
                Button install = ChoiceButton("NOVA INSTALAÇÃO", "Baixar e preparar tudo sem importar configurações anteriores."); install.Location = new Point(28, 82);
                Button migrate = ChoiceButton("REAPROVEITAR DADOS", "Importar o que for compatível de uma instalação usada em outro servidor."); migrate.Location = new Point(28, 184);
                Label safety = new Label { Text = "Problemas em macros, scripts ou opções antigas não impedirão a instalação nem o acesso ao NorleLor.", AutoSize = false, Size = new Size(590, 50), Location = new Point(28, 300), ForeColor = Color.FromArgb(218, 192, 126) };
                install.Click += delegate { dialog.Tag = InstallMode.Clean; dialog.DialogResult = DialogResult.OK; dialog.Close(); };
                migrate.Click += delegate { dialog.Tag = InstallMode.Migrate; dialog.DialogResult = DialogResult.OK; dialog.Close(); };
                body.Controls.Add(note); body.Controls.Add(install); body.Controls.Add(migrate); body.Controls.Add(safety);
                dialog.Controls.Add(body); dialog.Controls.Add(header);
                return dialog.ShowDialog(this) == DialogResult.OK ? (InstallMode)dialog.Tag : InstallMode.Unknown;
            }
        }

        /// <summary>
        /// Large two-line choice button; its accessible name joins title and description with a
        /// period so screen readers read them as sentences.
        /// </summary>
        static Button ChoiceButton(string title, string description) => new Button { Text = title + "\r\n" + description, AccessibleName = title + ". " + description, AccessibleRole = AccessibleRole.PushButton, Size = new Size(590, 86), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(12, 38, 46), ForeColor = Color.FromArgb(231, 211, 159), Font = new Font("Segoe UI Semibold", 9.5f), TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(18, 6, 12, 6), Cursor = Cursors.Hand, FlatAppearance = { BorderColor = Color.FromArgb(52, 83, 87), MouseOverBackColor = Color.FromArgb(20, 67, 77) } };

        /// <summary>
        /// A clean install clears every source field, so nothing is imported and ConfirmFolders
        /// gets a null source. The destination is always a NorleLorShard subfolder of the chosen
        /// parent.
        /// </summary>
        async Task<bool> ConfigureCleanInstall()
        {
            if (ShowThemedDialog("Nova instalação", "Preparar uma instalação independente", "O launcher criará uma pasta NorleLorShard separada. Depois localizaremos ou instalaremos os arquivos oficiais do Ultima Online.", false, "CONTINUAR") != DialogResult.OK) return false;
            string parent = ChooseCleanInstallParent(); if (string.IsNullOrWhiteSpace(parent)) return false;
            targetRoot = Path.Combine(Normalize(parent), "NorleLorShard"); sourceRoot = null; sourceClassicUo = null; sourceUo = null; sourceRazor = null;
            // Sets sourceUo when it succeeds, so the later EnsureSafePaths(true) check can pass.
            if (!await EnsureOfficialUoSource()) return false;
            return ConfirmFolders("NOVA INSTALAÇÃO", null, targetRoot);
        }

        /// <summary>
        /// Returns the parent folder only; the caller appends NorleLorShard. The recommended choice
        /// returns home\Games; if the user profile path is empty, the Personal folder is used as
        /// home instead.
        /// </summary>
        string ChooseCleanInstallParent()
        {
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile); if (string.IsNullOrWhiteSpace(home)) home = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            string recommended = Path.Combine(home, "Games");
            using (Form dialog = ThemedForm("Local da instalação", new Size(650, 420))) {
                Panel header = DialogHeader(dialog, "ONDE DESEJA INSTALAR?"); Panel body = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(7, 22, 28), Padding = new Padding(28, 24, 28, 20) };
                Label note = new Label { Text = "Para facilitar, recomendamos o local abaixo. O launcher criará a subpasta NorleLorShard automaticamente.", AutoSize = false, Size = new Size(590, 48), ForeColor = Color.FromArgb(183, 196, 193) };
                Button useRecommended = ChoiceButton("USAR LOCAL RECOMENDADO", Path.Combine(recommended, "NorleLorShard")); useRecommended.Location = new Point(28, 78);
                Button chooseOther = ChoiceButton("ESCOLHER OUTRO LOCAL", "Abrir o seletor de pastas para escolher outro disco ou pasta."); chooseOther.Location = new Point(28, 180);
                Label safety = new Label { Text = "Espaço recomendado: pelo menos 4 GB livres. Nenhuma instalação existente será alterada.", AutoSize = false, Size = new Size(590, 45), Location = new Point(28, 292), ForeColor = Color.FromArgb(218, 192, 126) };
                useRecommended.Click += delegate { dialog.Tag = recommended; dialog.DialogResult = DialogResult.OK; dialog.Close(); };
                chooseOther.Click += delegate { dialog.DialogResult = DialogResult.Retry; dialog.Close(); };
                body.Controls.Add(note); body.Controls.Add(useRecommended); body.Controls.Add(chooseOther); body.Controls.Add(safety);
                dialog.Controls.Add(body); dialog.Controls.Add(header);
                DialogResult result = dialog.ShowDialog(this);
                if (result == DialogResult.OK) return Convert.ToString(dialog.Tag);
                // Any result other than OK or Retry, such as the header's Cancel, aborts with
                // null.
                if (result != DialogResult.Retry) return null;
            }
            // The folder picker opens only after the choice dialog has been disposed by the using
            // block, so the two windows are never open together.
            return ShowThemedFolderPicker("LOCAL DA NOVA INSTALAÇÃO", "Escolha a pasta onde criaremos a nova subpasta NorleLorShard.", null);
        }

        /// <summary>
        /// Sets the target folder as a NorleLorShard sibling of the discovered installation root.
        /// For example, a root of D:\Old\Shard gives D:\Old\NorleLorShard.
        /// </summary>
        async Task<bool> ConfigureMigrationSource()
        {
            string message = "Na próxima janela, selecione a pasta principal da instalação anterior. Procuraremos Ultima Online, ClassicUO e Razor.\n\nNenhum arquivo dessa instalação será alterado.";
            if (ShowThemedDialog("Reaproveitar dados", "Localizar a instalação anterior", message, false, "CONTINUAR") != DialogResult.OK) return false;
            string selected = ShowThemedFolderPicker("INSTALAÇÃO ANTERIOR", "Selecione a pasta principal usada no outro servidor.", null); if (string.IsNullOrWhiteSpace(selected)) return false;
            SourceDiscovery discovered = DiscoverSource(selected); ApplyDiscovery(discovered);
            // A null parent means discovery settled on a drive root, where no sibling folder can
            // be created, so migration stops here.
            DirectoryInfo oldParent = Directory.GetParent(discovered.installationRoot); if (oldParent == null) { ShowThemedDialog("Pasta inválida", "Selecione uma pasta, não a raiz da unidade", "Não foi possível determinar um local seguro para a pasta NorleLorShard.", false, "ENTENDI"); return false; }
            targetRoot = Path.Combine(oldParent.FullName, "NorleLorShard");
            List<string> found = new List<string>(); found.Add(!string.IsNullOrWhiteSpace(sourceUo) ? "Ultima Online: encontrado" : "Ultima Online: não encontrado; será solicitado separadamente"); found.Add(!string.IsNullOrWhiteSpace(sourceClassicUo) ? "ClassicUO: encontrado" : "ClassicUO: não encontrado; suas opções não serão importadas"); found.Add(!string.IsNullOrWhiteSpace(sourceRazor) ? "Razor: encontrado" : "Razor: não encontrado; suas configurações não serão importadas");
            if (ShowThemedDialog("Análise concluída", "Conteúdo localizado", string.Join("\n", found) + "\n\nItens ausentes ou incompatíveis serão avisados e ignorados.", false, "CONTINUAR") != DialogResult.OK) return false;
            // The official UO flow runs only when discovery found no usable UO data.
            if (!HasMinimumUoData(sourceUo) && !await EnsureOfficialUoSource()) return false;
            return ConfirmFolders("REAPROVEITAR DADOS", sourceRoot, targetRoot);
        }

        /// <summary>
        /// Any EnsureSafePaths exception ends the flow with its message shown. Otherwise a summary
        /// is shown, listing the read-only source only when there is one, and the method succeeds
        /// only when the user presses INSTALAR, which returns Yes.
        /// </summary>
        bool ConfirmFolders(string mode, string source, string destination)
        {
            try { EnsureSafePaths(true); } catch (Exception ex) { ShowThemedDialog("Pastas inválidas", "Não foi possível continuar", ex.Message, false, "ENTENDI"); return false; }
            string detail = mode + "\n\n"; if (!string.IsNullOrWhiteSpace(source)) detail += "ORIGEM — somente leitura\n" + source + "\n\n"; detail += "DESTINO — instalação nova\n" + destination + "\n\nNada será instalado ou alterado na origem.";
            return ShowThemedDialog("Confirmar instalação", "Tudo pronto para continuar?", detail, true, "INSTALAR") == DialogResult.Yes;
        }

        /// <summary>
        /// Looks at the selected folder and then at its parent. The first hit wins for ClassicUO,
        /// found either in the folder or in a ClassicUO subfolder, and for UO data, found either in
        /// the folder or in an "Ultima Online" subfolder. For example, selecting D:\Old\ClassicUO
        /// that contains ClassicUO.exe gives classicUo = D:\Old\ClassicUO and an installation root
        /// of D:\Old. Pass two then checks D:\Old\Ultima Online.
        /// </summary>
        SourceDiscovery DiscoverSource(string selected)
        {
            string normalized = Normalize(selected);
            List<string> candidates = new List<string> { normalized }; DirectoryInfo parent = Directory.GetParent(normalized); if (parent != null) candidates.Add(parent.FullName);
            string classicUo = null, uo = null, razor = null; string installationRoot = normalized;
            foreach (string candidate in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                string classicUoCandidate = File.Exists(Path.Combine(candidate, "ClassicUO.exe")) ? candidate : Path.Combine(candidate, "ClassicUO");
                string uoCandidate = HasMinimumUoData(candidate) ? candidate : Path.Combine(candidate, "Ultima Online");
                // If ClassicUO sits directly in the candidate, the root moves up to the selected
                // folder's parent when there is one; otherwise the candidate itself is the root.
                if (classicUo == null && File.Exists(Path.Combine(classicUoCandidate, "ClassicUO.exe"))) { classicUo = Normalize(classicUoCandidate); installationRoot = string.Equals(classicUo, candidate, StringComparison.OrdinalIgnoreCase) && parent != null ? parent.FullName : candidate; }
                // The UO match can also lift the root to the parent, overriding whatever the
                // ClassicUO match set.
                if (uo == null && HasMinimumUoData(uoCandidate)) { uo = Normalize(uoCandidate); if (string.Equals(uo, candidate, StringComparison.OrdinalIgnoreCase) && parent != null) installationRoot = parent.FullName; }
            }
            if (classicUo != null)
            {
                // Razor is looked for only inside the discovered ClassicUO plugins folder,
                // preferring Razor over Assistant; with no ClassicUO it stays null.
                string plugins = Path.Combine(classicUo, "Data", "Plugins", "Razor"); string legacy = Path.Combine(classicUo, "Data", "Plugins", "Assistant");
                if (Directory.Exists(plugins)) razor = plugins; else if (Directory.Exists(legacy)) razor = legacy;
            }
            return new SourceDiscovery { installationRoot = Normalize(installationRoot), classicUo = classicUo, uo = uo, razor = razor };
        }

        /// <summary>
        /// A null value is ignored. Otherwise all four fields are replaced, including with nulls,
        /// so stale paths from an earlier discovery do not survive.
        /// </summary>
        void ApplyDiscovery(SourceDiscovery value) { if (value != null) { sourceRoot = value.installationRoot; sourceClassicUo = value.classicUo; sourceUo = value.uo; sourceRazor = value.razor; } }

        /// <summary>
        /// Uses an automatically detected UO installation when one has the minimum data. Otherwise
        /// the user chooses to cancel, to locate a folder, or by default to go through
        /// DownloadPackagedUo.
        /// </summary>
        async Task<bool> EnsureOfficialUoSource()
        {
            string detected = DetectInstalledUo(); if (HasMinimumUoData(detected)) { sourceUo = Normalize(detected); return true; }
            UoSourceDecision decision = ShowUoSourceChoiceDialog(); if (decision == UoSourceDecision.Cancel) return false; if (decision == UoSourceDecision.Locate) return LocateExistingUoSource(); return await DownloadPackagedUo();
        }

        /// <summary>
        /// Downloads the official installer into target\Downloads, skipping the download when a
        /// non-empty copy already exists. It then loops: run the installer, wait for it to exit,
        /// look for the installed data, and ask the user what to do if nothing is found.
        /// </summary>
        async Task<bool> DownloadAndResolveOfficialUo()
        {
            string work = Path.Combine(targetRoot, "Downloads"); Directory.CreateDirectory(work); string installer = Path.Combine(work, "UOClassicSetup.exe");
            if (!File.Exists(installer) || SafeLength(installer) == 0)
            {
                // Download progress is reported as Fraction(done, total) scaled to 0–100 and
                // rounded, so 0.25 shows as 25. On failure the user may locate a folder, give up,
                // or open the official page and then get a detection pass with manual location as
                // the fallback.
                try { Busy(true, "Baixando o instalador oficial do Ultima Online..."); IProgress<InstallProgress> installerProgress = CreateProgressReporter(); await Task.Run(delegate { DownloadFile(UoInstallerUrl, installer, delegate(long done, long total) { installerProgress.Report(new InstallProgress { Percent = (int)Math.Round(100.0 * Fraction(done, total)), Message = TransferStatus("Baixando", "instalador do Ultima Online", done, total) }); }); }); ReportProgress(100, "Download do Ultima Online concluído"); }
                catch (Exception ex) { Busy(false, "Não foi possível baixar automaticamente."); UoDownloadRecoveryDecision recovery = ShowUoDownloadRecoveryDialog(ex); if (recovery == UoDownloadRecoveryDecision.Locate) return LocateExistingUoSource(); if (recovery != UoDownloadRecoveryDecision.OpenOfficialPage) return false; OpenUrl(UoDownloadPageUrl); if (ShowThemedDialog("Ultima Online", "Conclua a instalação oficial", "Quando terminar o instalador aberto no navegador, volte a esta janela. Procuraremos os arquivos automaticamente.", false, "PROCURAR AGORA") != DialogResult.OK) return false; string manual = DetectInstalledUo(); if (HasMinimumUoData(manual)) { sourceUo = Normalize(manual); return true; } return LocateExistingUoSource(); }
                finally { Busy(false, "Pronto para abrir o instalador oficial."); }
            }
            for (;;)
            {
                string instructions = "Uma janela oficial do Ultima Online será aberta. Conclua a instalação normalmente e volte ao launcher.\n\nO launcher ficará aguardando e procurará os arquivos automaticamente quando a janela for fechada.";
                if (ShowThemedDialog("Ultima Online", "O instalador oficial será aberto", instructions, false, "ABRIR INSTALADOR") != DialogResult.OK) return false;
                // Process.Start can return null with UseShellExecute; that is turned into an
                // exception here. The wait runs on a worker thread so the window stays responsive
                // while the installer is open.
                try { Busy(true, "Aguardando a instalação oficial do Ultima Online..."); using (Process process = Process.Start(new ProcessStartInfo(installer) { UseShellExecute = true })) { if (process == null) throw new InvalidOperationException("O Windows não iniciou o instalador oficial."); await Task.Run(delegate { process.WaitForExit(); }); } }
                catch (Exception ex) { Busy(false, "Não foi possível executar o instalador oficial."); ShowThemedDialog("Ultima Online", "O instalador não foi iniciado", ex.Message, false, "ENTENDI"); }
                finally { Busy(false, "Procurando a instalação do Ultima Online..."); }
                // Detection is tried four times with 500 ms pauses between attempts, about 1.5
                // seconds in all, and there is no pause after the last try. Detection also runs
                // when the installer failed to start, so a copy installed by other means can still
                // be picked up.
                for (int attempt = 0; attempt < 4; attempt++) { string result = DetectInstalledUo(); if (HasMinimumUoData(result)) { sourceUo = Normalize(result); return true; } if (attempt < 3) await Task.Delay(500); }
                // Only RetryInstaller repeats the loop. Locate goes to manual selection, and any
                // other choice ends with false.
                UoInstallerRecoveryDecision decision = ShowUoInstallerRecoveryDialog(); if (decision == UoInstallerRecoveryDecision.Locate) return LocateExistingUoSource(); if (decision != UoInstallerRecoveryDecision.RetryInstaller) return false;
            }
        }
    }
}
