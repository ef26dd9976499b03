/*
 * Finds or obtains the game's data folder. The player can accept a detected install, pick a folder
 * by hand, or download the packaged data. Three choice dialogs return a decision value, and a
 * themed folder picker lets the player browse drives and folders. The download path fetches a
 * manifest, downloads and SHA-256 checks each package, fetches an inventory file, and extracts
 * into a staging folder. It then validates the staging folder and promotes it. The outcome goes
 * into the shared sourceUo field: a chosen folder, or CompatUo after a download. Downloads go
 * under targetRoot, and sourceRoot only seeds the picker's starting folder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace TeldeVik
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Returns the player's choice through dialog.Tag. Closing the window any other way leaves
        /// DialogResult not OK, so the method returns Cancel and never casts an unset Tag.
        /// </summary>
        private UoInstallerRecoveryDecision ShowUoInstallerRecoveryDialog()
        {
            using (Form dialog = ThemedForm("Ultima Online", new Size(650, 405)))
            {
                var header = DialogHeader(dialog, "AINDA NÃO ENCONTRAMOS O ULTIMA ONLINE");
                var body = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(7, 22, 28), Padding = new Padding(28, 24, 28, 20) };
                var message = new Label { Text = "O instalador foi fechado, mas os arquivos ainda não foram detectados. Você pode localizar a pasta ou abrir o instalador novamente.", AutoSize = false, Size = new Size(590, 54), ForeColor = Color.FromArgb(183, 196, 193) };
                var locateButton = ChoiceButton("LOCALIZAR PASTA DO UO", "Selecionar manualmente a pasta que contém client.exe e os arquivos oficiais.");
                locateButton.Location = new Point(28, 84);
                var retryButton = ChoiceButton("ABRIR INSTALADOR NOVAMENTE", "Executar outra vez o instalador oficial já baixado.");
                retryButton.Location = new Point(28, 186);
                var note = new Label { Text = "Você não precisa reiniciar o launcher.", AutoSize = false, Size = new Size(590, 36), Location = new Point(28, 300), ForeColor = Color.FromArgb(218, 192, 126) };
                // Tag is written before DialogResult, so Tag already holds a decision by the time
                // ShowDialog returns OK and the cast at the end runs.
                locateButton.Click += (sender, e) => { dialog.Tag = UoInstallerRecoveryDecision.Locate; dialog.DialogResult = DialogResult.OK; dialog.Close(); };
                retryButton.Click += (sender, e) => { dialog.Tag = UoInstallerRecoveryDecision.RetryInstaller; dialog.DialogResult = DialogResult.OK; dialog.Close(); };
                body.Controls.Add(message); body.Controls.Add(locateButton); body.Controls.Add(retryButton); body.Controls.Add(note);
                // The Fill body is added before the header so the header's docked strip is laid
                // out first and the body fills only the space left below it.
                dialog.Controls.Add(body); dialog.Controls.Add(header);
                return dialog.ShowDialog(this) == DialogResult.OK ? (UoInstallerRecoveryDecision)dialog.Tag : UoInstallerRecoveryDecision.Cancel;
            }
        }

        /// <summary>
        /// Same Tag-based pattern as the installer dialog. The exception text from SafeMessage is
        /// appended under the fixed sentence, and AutoEllipsis cuts it off when it exceeds the
        /// 65-pixel label.
        /// </summary>
        private UoDownloadRecoveryDecision ShowUoDownloadRecoveryDialog(Exception error)
        {
            using (Form dialog = ThemedForm("Ultima Online", new Size(650, 430)))
            {
                var header = DialogHeader(dialog, "NÃO FOI POSSÍVEL BAIXAR");
                var body = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(7, 22, 28), Padding = new Padding(28, 24, 28, 20) };
                var message = new Label { Text = "O download automático falhou. Seus arquivos atuais não foram alterados.\n" + SafeMessage(error), AutoSize = false, Size = new Size(590, 65), ForeColor = Color.FromArgb(183, 196, 193), AutoEllipsis = true };
                var locateButton = ChoiceButton("LOCALIZAR INSTALAÇÃO EXISTENTE", "Usar uma pasta do Ultima Online que já esteja no computador.");
                locateButton.Location = new Point(28, 94);
                var officialButton = ChoiceButton("ABRIR PÁGINA OFICIAL", "Baixar o instalador pelo navegador e voltar ao launcher.");
                officialButton.Location = new Point(28, 196);
                var note = new Label { Text = "O fluxo continuará nesta mesma janela.", AutoSize = false, Size = new Size(590, 36), Location = new Point(28, 310), ForeColor = Color.FromArgb(218, 192, 126) };
                locateButton.Click += (sender, e) => { dialog.Tag = UoDownloadRecoveryDecision.Locate; dialog.DialogResult = DialogResult.OK; dialog.Close(); };
                officialButton.Click += (sender, e) => { dialog.Tag = UoDownloadRecoveryDecision.OpenOfficialPage; dialog.DialogResult = DialogResult.OK; dialog.Close(); };
                body.Controls.Add(message); body.Controls.Add(locateButton); body.Controls.Add(officialButton); body.Controls.Add(note);
                dialog.Controls.Add(body); dialog.Controls.Add(header);
                return dialog.ShowDialog(this) == DialogResult.OK ? (UoDownloadRecoveryDecision)dialog.Tag : UoDownloadRecoveryDecision.Cancel;
            }
        }

        /// <summary>
        /// Asks whether to point at an existing install or download. Like the other two dialogs,
        /// dismissing the window maps to Cancel.
        /// </summary>
        private UoSourceDecision ShowUoSourceChoiceDialog()
        {
            using (Form dialog = ThemedForm("Ultima Online", new Size(650, 405)))
            {
                var header = DialogHeader(dialog, "ARQUIVOS DO ULTIMA ONLINE");
                var body = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(7, 22, 28), Padding = new Padding(28, 24, 28, 20) };
                var message = new Label { Text = "Não encontramos automaticamente os arquivos oficiais. Se você já joga em outro servidor, localize a pasta existente.", AutoSize = false, Size = new Size(590, 52), ForeColor = Color.FromArgb(183, 196, 193) };
                var locateButton = ChoiceButton("LOCALIZAR INSTALAÇÃO EXISTENTE", "Usar somente os dados oficiais do Ultima Online, sem alterar a pasta escolhida.");
                locateButton.Location = new Point(28, 82);
                var downloadButton = ChoiceButton("BAIXAR ULTIMA ONLINE", "Baixar aproximadamente 1,7 GB e preparar os arquivos automaticamente.");
                downloadButton.Location = new Point(28, 184);
                var note = new Label { Text = "ClassicUO e Razor continuarão sendo novos dentro de NorleLorShard.", AutoSize = false, Size = new Size(590, 36), Location = new Point(28, 298), ForeColor = Color.FromArgb(218, 192, 126) };
                locateButton.Click += (sender, e) => { dialog.Tag = UoSourceDecision.Locate; dialog.DialogResult = DialogResult.OK; dialog.Close(); };
                downloadButton.Click += (sender, e) => { dialog.Tag = UoSourceDecision.Download; dialog.DialogResult = DialogResult.OK; dialog.Close(); };
                body.Controls.Add(message); body.Controls.Add(locateButton); body.Controls.Add(downloadButton); body.Controls.Add(note);
                dialog.Controls.Add(body); dialog.Controls.Add(header);
                return dialog.ShowDialog(this) == DialogResult.OK ? (UoSourceDecision)dialog.Tag : UoSourceDecision.Cancel;
            }
        }

        /// <summary>
        /// Loops until a folder passes HasMinimumUoData, the player cancels the picker, or the
        /// player declines the retry prompt. Only a passing folder is stored in sourceUo, after
        /// Normalize.
        /// </summary>
        private bool LocateExistingUoSource()
        {
            // The picker starts at sourceRoot when that folder exists. Otherwise null lets the
            // picker fall back to its own default.
            string initial = Directory.Exists(sourceRoot) ? sourceRoot : null;
            while (true)
            {
                string path = ShowThemedFolderPicker("LOCALIZAR ULTIMA ONLINE", "Selecione a pasta que contém client.exe e os arquivos de dados do Ultima Online.", initial);
                if (string.IsNullOrWhiteSpace(path)) return false;
                if (HasMinimumUoData(path)) { sourceUo = Normalize(path); return true; }
                string details = DescribeMissingUoFiles(path);
                if (ShowThemedDialog("Ultima Online", "Esta pasta ainda não está completa", details + "\n\nEscolha a pasta principal do Ultima Online e tente novamente.", true, "TENTAR OUTRA PASTA") != DialogResult.Yes) return false;
                // A retry reopens the picker at the folder just rejected if it still exists, so
                // the player does not have to navigate from the start again.
                initial = Directory.Exists(path) ? path : initial;
            }
        }

        /// <summary>
        /// Repeats the three checks of HasMinimumUoData so the message names exactly what failed.
        /// For a folder with client.exe and art.mul but no tiledata.mul it returns "Não
        /// encontramos: tiledata.mul.". If every check passes here, the generic sentence is
        /// returned instead.
        /// </summary>
        private static string DescribeMissingUoFiles(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path)) return "A pasta selecionada não existe ou não pode ser acessada.";
            var missing = new List<string>();
            if (!File.Exists(Path.Combine(path, "client.exe"))) missing.Add("client.exe");
            if (!File.Exists(Path.Combine(path, "tiledata.mul"))) missing.Add("tiledata.mul");
            if (!File.Exists(Path.Combine(path, "artLegacyMUL.uop")) && !File.Exists(Path.Combine(path, "art.mul"))) missing.Add("artLegacyMUL.uop ou art.mul");
            return missing.Count == 0 ? "Os arquivos essenciais não puderam ser validados." : "Não encontramos: " + string.Join(", ", missing) + ".";
        }

        /// <summary>
        /// Gathers candidate folders from registry values first, then four fixed Program Files
        /// locations. It returns the first candidate that holds the minimum data, or null when none
        /// does.
        /// </summary>
        private string DetectInstalledUo()
        {
            var candidates = new List<string>();
            // The WOW6432Node key covers entries written under the 32-bit registry view on 64-bit
            // Windows.
            string[] paths = new string[] { @"SOFTWARE\Origin Worlds Online\Ultima Online\1.0", @"SOFTWARE\WOW6432Node\Origin Worlds Online\Ultima Online\1.0", @"SOFTWARE\Electronic Arts\Ultima Online Classic" };
            foreach (string path in paths)
            {
                // Any failure opening or reading one key is swallowed, so a missing or unreadable
                // key skips only that key and detection continues.
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path))
                        if (key != null) foreach (string valueName in new [] { "ExePath", "InstallDir", "InstCDPath" })
                        {
                            string value = Convert.ToString(key.GetValue(valueName));
                            // A value that names an existing file is reduced to its folder. For
                            // example, an ExePath of C:\Games\UO\client.exe becomes C:\Games\UO. A
                            // value that is not an existing file is kept as given and tested as a
                            // folder later.
                            if (!string.IsNullOrWhiteSpace(value)) candidates.Add(File.Exists(value) ? Path.GetDirectoryName(value) : value);
                        }
                }
                catch { }
            }
            string x86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            candidates.AddRange(new [] { Path.Combine(x86, "Electronic Arts", "Ultima Online Classic"), Path.Combine(x86, "EA Games", "Ultima Online Classic"), Path.Combine(x86, "Ultima Online Classic"), Path.Combine(pf, "Ultima Online Classic") });
            // FirstOrDefault keeps list order, so registry hits win over the fixed folders.
            // Duplicate or nonexistent entries simply fail the check.
            return candidates.FirstOrDefault(HasMinimumUoData);
        }

        /// <summary>
        /// The minimum set is client.exe, tiledata.mul, and either artLegacyMUL.uop or art.mul.
        /// Null, blank or missing folders return false before any file is probed.
        /// </summary>
        private static bool HasMinimumUoData(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path)) return false;
            return File.Exists(Path.Combine(path, "client.exe")) && File.Exists(Path.Combine(path, "tiledata.mul")) && (File.Exists(Path.Combine(path, "artLegacyMUL.uop")) || File.Exists(Path.Combine(path, "art.mul")));
        }

        private string ShowThemedFolderPicker(string title, string instruction, string initial)
        {
            // chosen is what the method returns, set only by SELECIONAR. current is the folder
            // being listed, or null while drives are shown. candidate is the folder SELECIONAR
            // would confirm.
            string chosen = null; string current = null; string candidate = null;
            using (Form dialog = ThemedForm(title, new Size(700, 550)))
            {
                var header = DialogHeader(dialog, title);
                var footer = new Panel { Dock = DockStyle.Bottom, Height = 78, BackColor = Color.FromArgb(9, 29, 36) };
                var selectedPath = new Label { Text = "Nenhuma pasta selecionada", AccessibleName = "Pasta selecionada", AutoSize = false, AutoEllipsis = true, Size = new Size(350, 25), ForeColor = Color.FromArgb(183, 196, 193), Location = new Point(20, 29) };
                var cancel = DialogButton("CANCELAR", false); cancel.Location = new Point(390, 18); cancel.Click += (sender, e) => { dialog.DialogResult = DialogResult.Cancel; dialog.Close(); };
                // The click is ignored while candidate is empty, so the dialog cannot close with
                // OK and a null result.
                var select = DialogButton("SELECIONAR", true); select.Location = new Point(540, 18); select.Click += (sender, e) => { if (!string.IsNullOrWhiteSpace(candidate)) { chosen = candidate; dialog.DialogResult = DialogResult.OK; dialog.Close(); } };
                select.Enabled = false;
                footer.Controls.Add(selectedPath); footer.Controls.Add(cancel); footer.Controls.Add(select);
                var toolPanel = new Panel { Dock = DockStyle.Top, Height = 102, BackColor = Color.FromArgb(7, 22, 28) };
                var instructionLabel = new Label { Text = instruction, AccessibleName = instruction, AutoSize = true, ForeColor = Color.FromArgb(183, 196, 193), Location = new Point(20, 12) };
                var drivesButton = DialogButton("UNIDADES", false); drivesButton.AccessibleName = "Mostrar unidades"; drivesButton.Size = new Size(105, 34); drivesButton.Location = new Point(20, 49);
                var upButton = DialogButton("SUBIR", false); upButton.AccessibleName = "Subir uma pasta"; upButton.Size = new Size(85, 34); upButton.Location = new Point(132, 49);
                var pathBox = new TextBox { ReadOnly = true, AccessibleName = "Pasta atual", BackColor = Color.FromArgb(10, 35, 42), ForeColor = Color.FromArgb(218, 192, 126), Location = new Point(226, 52), Size = new Size(450, 29) };
                toolPanel.Controls.Add(instructionLabel); toolPanel.Controls.Add(drivesButton); toolPanel.Controls.Add(upButton); toolPanel.Controls.Add(pathBox);
                var list = new FolderListBox { Dock = DockStyle.Fill };
                var listPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20, 0, 20, 16), BackColor = Color.FromArgb(7, 22, 28) }; listPanel.Controls.Add(list);
                // A null or blank path lists the drives; otherwise it lists the normalized
                // folder's subfolders. Any exception, such as access denied, leaves the list and
                // current folder as they were and shows the error in the footer label.
                Action<string> navigate = delegate(string path)
                {
                    try
                    {
                        var entries = new List<FolderEntry>();
                        if (string.IsNullOrWhiteSpace(path))
                        {
                            // For a drive, both the display name and the path are the drive's root
                            // name, so opening it navigates straight into that root.
                            foreach (DriveInfo drive in DriveInfo.GetDrives().OrderBy(d => d.Name)) entries.Add(new FolderEntry(drive.Name, drive.Name));
                            current = null; pathBox.Text = "Este Computador"; upButton.Enabled = false;
                        }
                        else
                        {
                            string normalized = Normalize(path);
                            // Subfolders are sorted case-insensitively in the current culture, and
                            // those carrying the System attribute are left out.
                            foreach (DirectoryInfo child in Directory.GetDirectories(normalized).Select(p => new DirectoryInfo(p)).OrderBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase))
                                if ((child.Attributes & FileAttributes.System) == 0) entries.Add(new FolderEntry(child.Name, child.FullName));
                            current = normalized; pathBox.Text = normalized; upButton.Enabled = true;
                        }
                        list.BeginUpdate(); list.Items.Clear(); foreach (FolderEntry entry in entries) list.Items.Add(entry); list.EndUpdate();
                        // Setting SelectedIndex raises SelectedIndexChanged, which moves candidate
                        // to this first entry, so candidate is set back to the current folder after
                        // it. At the drive list nothing is chosen until the player picks a drive.
                        if (list.Items.Count > 0) list.SelectedIndex = 0;
                        // After navigation the listed folder itself becomes the candidate, so
                        // SELECIONAR confirms the folder being viewed. On the drive list candidate
                        // is null and the button stays disabled.
                        candidate = current; selectedPath.Text = candidate ?? "Selecione uma unidade"; select.Enabled = candidate != null;
                        list.Focus();
                    }
                    catch (Exception exception) { selectedPath.Text = "Não foi possível abrir: " + exception.Message; }
                };
                Action openSelected = delegate
                {
                    var selectedEntry = list.SelectedItem as FolderEntry;
                    if (selectedEntry != null) navigate(selectedEntry.Path);
                };
                // At a drive root GetParent returns null, so going up from there shows the drive
                // list. On the drive list itself the action does nothing.
                Action goUp = delegate
                {
                    if (current == null) return;
                    DirectoryInfo parent = Directory.GetParent(current);
                    navigate(parent == null ? null : parent.FullName);
                };
                // Changing the selection in the list moves candidate to that entry without opening
                // it.
                list.SelectedIndexChanged += (sender, e) => { var selectedEntry = list.SelectedItem as FolderEntry; if (selectedEntry != null) { candidate = selectedEntry.Path; selectedPath.Text = candidate; select.Enabled = true; } };
                list.DoubleClick += (sender, e) => openSelected();
                list.KeyDown += delegate(object sender, KeyEventArgs e)
                {
                    // Enter or Right opens the selected folder, Back or Left goes up, and Space
                    // marks the selection as candidate without navigating. Each is marked handled
                    // so the list box does not also act on the key.
                    if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Right) { openSelected(); e.Handled = true; e.SuppressKeyPress = true; }
                    else if (e.KeyCode == Keys.Back || e.KeyCode == Keys.Left) { goUp(); e.Handled = true; e.SuppressKeyPress = true; }
                    else if (e.KeyCode == Keys.Space) { var selectedEntry = list.SelectedItem as FolderEntry; if (selectedEntry != null) { candidate = selectedEntry.Path; selectedPath.Text = candidate; select.Enabled = true; } e.Handled = true; e.SuppressKeyPress = true; }
                };
                drivesButton.Click += (sender, e) => navigate(null);
                upButton.Click += (sender, e) => goUp();
                // Added Fill-first, so header, footer and toolbar take their docked edges and the
                // folder list fills the middle.
                dialog.Controls.Add(listPanel); dialog.Controls.Add(toolPanel); dialog.Controls.Add(footer); dialog.Controls.Add(header);
                dialog.Shown += (sender, e) => list.Focus();
                // Directory.Exists returns false for null, so without a usable initial folder the
                // picker opens at the root of the drive that holds the user's profile.
                navigate(Directory.Exists(initial) ? initial : Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)));
                // Only SELECIONAR sets OK, so any other close returns null, which
                // LocateExistingUoSource treats as a cancel.
                return dialog.ShowDialog(this) == DialogResult.OK ? chosen : null;
            }
        }

        /// <summary>
        /// Asks for confirmation, then runs PreparePackagedUo on a worker thread inside a retry
        /// loop. On failure the recovery dialog decides: Locate hands over to the folder picker,
        /// Retry runs the loop again, anything else returns false.
        /// </summary>
        private async Task<bool> DownloadPackagedUo()
        {
            string message = "O launcher baixará aproximadamente 1,7 GB e preparará os dados do Ultima Online dentro da nova pasta NorleLorShard.\n\nRecomendamos pelo menos 6 GB livres. Downloads válidos serão preservados se houver interrupção.";
            if (ShowThemedDialog("Ultima Online", "Baixar os arquivos necessários?", message, true, "BAIXAR") != DialogResult.Yes) return false;
            while (true)
            {
                try
                {
                    Busy(true, "Preparando o download do Ultima Online...");
                    IProgress<InstallProgress> progressReporter = CreateProgressReporter();
                    // The work runs off the UI thread, and progress is sent back through the
                    // reporter created before the call.
                    await Task.Run(delegate { PreparePackagedUo(progressReporter); });
                    // sourceUo is set only after the whole preparation finished without throwing.
                    sourceUo = Normalize(CompatUo);
                    Busy(false, "Arquivos do Ultima Online preparados.");
                    return true;
                }
                catch (Exception exception)
                {
                    Busy(false, "Não foi possível preparar o Ultima Online.");
                    UoPackageRecoveryDecision decision = ShowUoPackageRecoveryDialog(exception);
                    if (decision == UoPackageRecoveryDecision.Locate) return LocateExistingUoSource();
                    // A retry reuses verified packages and any .part files already on disk, so it
                    // resumes instead of starting over.
                    if (decision != UoPackageRecoveryDecision.Retry) return false;
                }
            }
        }

        /// <summary>
        /// The pipeline runs in order: manifest, disk space, packages, inventory, extraction into
        /// staging, validation, promotion. A failure at any step throws to the caller.
        /// </summary>
        private void PreparePackagedUo(IProgress<InstallProgress> reporter)
        {
            // This sets the TLS version process-wide on ServicePointManager, not just for these
            // requests.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            Directory.CreateDirectory(targetRoot);
            string downloads = Path.Combine(targetRoot, "Downloads", "UltimaOnline");
            Directory.CreateDirectory(downloads);

            Report(reporter, 0, "Baixando a lista de arquivos do Ultima Online");
            string manifestText = DownloadText(ResolveUoPackageManifestUrl());
            var manifest = json.Deserialize<UoPackageManifest>(manifestText);
            ValidateUoPackageManifest(manifest);
            // The space required is download plus expanded size plus 1 GiB of margin. For 1.7 GB
            // and 3 GB that is about 5.7 GB. checked makes an overflowing sum throw instead of
            // wrapping.
            ValidateDiskSpace(targetRoot, checked(manifest.downloadBytes + manifest.expandedBytes + 1L * 1024L * 1024L * 1024L));

            // Progress is measured against the sum of package sizes, not against
            // manifest.downloadBytes.
            long totalDownload = manifest.packages.Sum(p => p.bytes);
            long downloaded = 0;
            foreach (UoPackageAsset package in manifest.packages)
            {
                string zipPath = Path.Combine(downloads, package.fileName);
                // A package already present with the right length and hash is skipped but still
                // counted, so the bar jumps forward past it.
                if (File.Exists(zipPath) && SafeLength(zipPath) == package.bytes && Hash(zipPath).Equals(package.sha256, StringComparison.OrdinalIgnoreCase))
                {
                    downloaded += package.bytes;
                    Report(reporter, DownloadPercent(downloaded, totalDownload), package.name + " já está no computador");
                    continue;
                }
                // Only the finished zip that failed the check is deleted. Its .part file is left
                // in place so DownloadFileResumable can continue from it.
                if (File.Exists(zipPath)) File.Delete(zipPath);
                long beforePackage = downloaded;
                DownloadFileResumable(package.url, zipPath, package.bytes, delegate(long done, long total)
                {
                    // The byte count is capped at package.bytes so a bad total from the server
                    // cannot push progress past this package's share.
                    long absolute = beforePackage + Math.Min(done, package.bytes);
                    Report(reporter, DownloadPercent(absolute, totalDownload), TransferStatus("Baixando", "Ultima Online", absolute, totalDownload));
                });
                // The hash is checked again after the download. On a mismatch the file is deleted
                // and the error goes up to the recovery dialog.
                if (!Hash(zipPath).Equals(package.sha256, StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(zipPath);
                    throw new InvalidDataException("O pacote " + package.name + " não passou na verificação de segurança.");
                }
                downloaded += package.bytes;
            }

            // The inventory is fetched from the same location as the first package, using its file
            // name from the manifest.
            string inventoryUrl = ResolveSiblingUrl(manifest.packages[0].url, manifest.inventory.fileName);
            string inventoryPath = Path.Combine(downloads, manifest.inventory.fileName);
            if (!File.Exists(inventoryPath) || !Hash(inventoryPath).Equals(manifest.inventory.sha256, StringComparison.OrdinalIgnoreCase))
            {
                if (File.Exists(inventoryPath)) File.Delete(inventoryPath);
                // -1 tells DownloadFileResumable to trust the server's length and skip the size
                // check against the manifest, and no progress is reported.
                DownloadFileResumable(inventoryUrl, inventoryPath, -1, null);
            }
            // The inventory is checked again whether it was just downloaded or already on disk.
            if (!Hash(inventoryPath).Equals(manifest.inventory.sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(inventoryPath);
                throw new InvalidDataException("O inventário do Ultima Online está inválido.");
            }

            string staging = Path.Combine(targetRoot, ".uo-staging");
            // Leftovers from an earlier run are removed so extraction always starts from an empty
            // staging folder.
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
            Directory.CreateDirectory(staging);
            try
            {
                long extracted = 0;
                foreach (UoPackageAsset package in manifest.packages)
                {
                    string zipPath = Path.Combine(downloads, package.fileName);
                    long beforePackage = extracted;
                    ExtractArchiveWithProgress(zipPath, staging, delegate(long done, long total)
                    {
                        long absolute = beforePackage + Math.Min(done, package.expandedBytes);
                        // Extraction fills 72 to 90 percent. At half of expandedBytes it reports
                        // 72 + 9 = 81. Downloading uses 2 to 70, verification reports 91,
                        // finishing 99 and done 100.
                        int percent = 72 + (int)Math.Round(18.0 * Fraction(absolute, manifest.expandedBytes));
                        Report(reporter, percent, TransferStatus("Extraindo", "Ultima Online", absolute, manifest.expandedBytes));
                    });
                    extracted += package.expandedBytes;
                }
                Report(reporter, 91, "Verificando os arquivos do Ultima Online");
                // Validation runs on staging before promotion, so a bad extraction never reaches
                // the final folder.
                ValidateExtractedUo(staging, inventoryPath, manifest, reporter);
                Report(reporter, 99, "Finalizando os arquivos do Ultima Online");
                PromoteUoStaging(staging);
                Report(reporter, 100, "Ultima Online preparado");
            }
            finally
            {
                // Staging is removed on both success and failure if it still exists after
                // promotion or after an error.
                if (Directory.Exists(staging)) Directory.Delete(staging, true);
            }
        }

        /// <summary>
        /// Maps download progress into 2 to 70 percent. A Fraction of 0.5 gives 2 + 34 = 36.
        /// </summary>
        private static int DownloadPercent(long done, long total)
        {
            return 2 + (int)Math.Round(68.0 * Fraction(done, total));
        }

        /// <summary>
        /// A non-blank NORLELOR_UO_MANIFEST_URL environment variable, trimmed, overrides the
        /// built-in manifest address.
        /// </summary>
        private static string ResolveUoPackageManifestUrl()
        {
            string configured = Environment.GetEnvironmentVariable("NORLELOR_UO_MANIFEST_URL");
            if (!string.IsNullOrWhiteSpace(configured)) return configured.Trim();
            return UoPackageManifestUrl;
        }

        /// <summary>
        /// Reads the whole response as text using 30-second timeouts and gzip or deflate
        /// decompression. UTF-8 is the default, but a byte order mark in the stream wins.
        /// </summary>
        private static string DownloadText(string url)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.UserAgent = "TeldeVik"; request.Timeout = 30000; request.ReadWriteTimeout = 30000; request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            using (WebResponse response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8, true))
                return reader.ReadToEnd();
        }

        /// <summary>
        /// Downloads into destination plus ".part" and asks the server to resume from the part
        /// file's length. The file is moved into place only once the byte count matches the
        /// expected size.
        /// </summary>
        private static void DownloadFileResumable(string url, string destination, long expectedBytes, Action<long, long> progressChanged)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            string partial = destination + ".part";
            long existing = File.Exists(partial) ? SafeLength(partial) : 0;
            // A part file longer than the expected size cannot be a prefix of the file, so it is
            // discarded and the download restarts.
            if (expectedBytes >= 0 && existing > expectedBytes) { File.Delete(partial); existing = 0; }
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.UserAgent = "TeldeVik"; request.Timeout = 30000; request.ReadWriteTimeout = 30000; request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            if (existing > 0) request.AddRange(existing);
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                // A server that ignores the range answers with the whole body instead of 206. The
                // part file is then overwritten with Create rather than appended to.
                bool resumed = existing > 0 && response.StatusCode == HttpStatusCode.PartialContent;
                if (!resumed) existing = 0;
                // total is -1 when the server sends no length, and expected then stays -1 unless
                // the caller passed a size.
                long total = response.ContentLength >= 0 ? existing + response.ContentLength : -1;
                long expected = expectedBytes >= 0 ? expectedBytes : total;
                using (Stream source = response.GetResponseStream())
                using (var output = new FileStream(partial, resumed ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 128 * 1024, FileOptions.SequentialScan))
                {
                    long done = existing; byte[] buffer = new byte[128 * 1024]; int read;
                    while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        output.Write(buffer, 0, read); done += read;
                        if (progressChanged != null) progressChanged(done, expected);
                    }
                    output.Flush(true);
                    // A short or long transfer throws and leaves the part file. The next attempt
                    // resumes from it when it is shorter than expected, or discards it when it is
                    // longer.
                    if (expected >= 0 && done != expected) throw new EndOfStreamException("O download foi interrompido antes de terminar.");
                }
            }
            // The part file is promoted only after the loop ended and the length check passed.
            AtomicPromote(partial, destination);
        }
    }
}
