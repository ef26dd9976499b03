using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TeldeVik
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// ClassicUO profiles kept aside by the migration until the first login creates their folders.
        /// </summary>
        private string PendingProfilesDirectory { get { return Path.Combine(ReportDirectory, "PendingProfiles"); } }

        /// <summary>
        /// The copy of the game data takes the first nine tenths of the phase, the compatibility
        /// files the rest.
        /// </summary>
        private void PrepareUoData(MigrationReport report, IProgress<InstallProgress> reporter, int phaseStart, int phaseEnd)
        {
            int span = phaseEnd - phaseStart;
            Directory.CreateDirectory(CompatUo);
            // The packaged download already put the data in CompatUo, which is then its own source.
            if (Directory.Exists(sourceUo) && !string.Equals(Normalize(sourceUo), Normalize(CompatUo), StringComparison.OrdinalIgnoreCase))
            {
                // Without overwrite a re-run skips what is already there, and the source is only read.
                CopyTreeWithProgress(sourceUo, CompatUo, false, (done, total) => Report(reporter, phaseStart + (int)Math.Round(span * 0.9 * Fraction(done, total)), TransferStatus("Copiando", "Ultima Online", done, total)));
                report.imported.Add("Dados do Ultima Online: " + sourceUo);
            }
            // The compatibility files win over the copied data; a missing Cliloc.enu comes back here.
            string compat = Path.Combine(targetRoot, "Packages", "Compat");
            if (Directory.Exists(compat))
                CopyTreeWithProgress(compat, CompatUo, true, (done, total) => Report(reporter, phaseStart + (int)Math.Round(span * (0.9 + 0.1 * Fraction(done, total))), "Aplicando arquivos de compatibilidade"));
            Report(reporter, phaseEnd, "Arquivos do Ultima Online preparados");
        }

        /// <summary>
        /// Only reads the previous installation. Each item lands in one list of the report, and a
        /// failing item never stops the others.
        /// </summary>
        private void RunOptionalMigration(MigrationReport report, bool overwrite)
        {
            if (string.IsNullOrWhiteSpace(sourceRazor)) report.skipped.Add("Razor: não encontrado na instalação anterior");
            else
            {
                foreach (string folder in new[] { "Profiles", "Macros", "Scripts" })
                {
                    string from = Path.Combine(sourceRazor, folder);
                    if (!Directory.Exists(from)) { report.skipped.Add("Razor " + folder + ": pasta não encontrada"); continue; }
                    try { CopyTreeWithProgress(from, Path.Combine(RazorRoot, folder), overwrite, null); report.imported.Add("Razor " + folder); }
                    catch (Exception ex) { report.warnings.Add("Razor " + folder + ": " + SafeMessage(ex)); }
                }
                string profiles = Path.Combine(sourceRazor, "Profiles");
                FileInfo latest = Directory.Exists(profiles) ? new DirectoryInfo(profiles).GetFiles().OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault() : null;
                if (latest != null) report.preferredRazorProfile = Path.GetFileNameWithoutExtension(latest.Name);
            }
            if (string.IsNullOrWhiteSpace(sourceClassicUo)) { report.skipped.Add("ClassicUO: não encontrado na instalação anterior"); return; }
            string settings = Path.Combine(sourceClassicUo, "settings.json");
            if (!File.Exists(settings)) report.skipped.Add("ClassicUO settings.json: arquivo não encontrado");
            else
            {
                // WriteSettings adapts the copy afterwards; the original stays as it is.
                try { AtomicCopyFileWithProgress(settings, Path.Combine(Client, "settings.json"), overwrite, null); report.imported.Add("ClassicUO settings.json"); }
                catch (Exception ex) { report.warnings.Add("ClassicUO settings.json: " + SafeMessage(ex)); }
            }
            // The new shard's account and server folders only exist after the first login, so each
            // character profile waits under PendingProfiles. A character that the new client already
            // has was applied before and is not kept aside again over newer settings.
            string oldProfiles = Path.Combine(sourceClassicUo, "Data", "Profiles");
            List<string> present = CharacterFolders(Path.Combine(Client, "Data", "Profiles")).Select(Path.GetFileName).ToList();
            foreach (string character in CharacterFolders(oldProfiles))
            {
                string name = Path.GetFileName(character);
                if (present.Contains(name, StringComparer.OrdinalIgnoreCase)) continue;
                try { CopyTreeWithProgress(character, Path.Combine(PendingProfilesDirectory, Rel(oldProfiles, character)), overwrite, null); report.pending.Add("Perfil do ClassicUO: " + name); }
                catch (Exception ex) { report.warnings.Add("Perfil do ClassicUO " + name + ": " + SafeMessage(ex)); }
            }
        }

        /// <summary>
        /// The character folders of a ClassicUO Profiles folder: Profiles\account\server\character.
        /// </summary>
        private static IEnumerable<string> CharacterFolders(string profiles)
        {
            if (!Directory.Exists(profiles)) return Enumerable.Empty<string>();
            return Directory.GetDirectories(profiles).SelectMany(account => Directory.GetDirectories(account)).SelectMany(server => Directory.GetDirectories(server));
        }

        /// <summary>
        /// Keys already in the file (an imported settings.json) are kept; the four that connect to
        /// the shard are set, and an imported value that differed is reported as adapted.
        /// </summary>
        private void WriteSettings(MigrationReport report)
        {
            string path = Path.Combine(Client, "settings.json");
            Dictionary<string, object> settings = (File.Exists(path) ? json.Deserialize<Dictionary<string, object>>(File.ReadAllText(path)) : null) ?? new Dictionary<string, object>();
            var required = new Dictionary<string, object> { { "ip", ServerIp }, { "port", ServerPort }, { "ultimaonlinedirectory", CompatUo }, { "plugins", new[] { Path.Combine(RazorRoot, "Razor.dll") } } };
            foreach (KeyValuePair<string, object> pair in required)
            {
                object previous;
                // Values compare as JSON, so a port read back as a number equals ServerPort.
                if (settings.TryGetValue(pair.Key, out previous) && json.Serialize(previous) != json.Serialize(pair.Value))
                    report.adapted.Add("ClassicUO " + pair.Key + ": " + json.Serialize(previous) + " → " + json.Serialize(pair.Value));
                settings[pair.Key] = pair.Value;
            }
            Directory.CreateDirectory(Client);
            File.WriteAllText(path, json.Serialize(settings));
        }

        private List<string> MissingEssentialFiles()
        {
            var missing = new List<string>();
            if (!File.Exists(ClientExe)) missing.Add(ClientExe);
            if (!HasMinimumUoData(CompatUo)) missing.Add("Ultima Online em " + CompatUo + ": " + DescribeMissingUoFiles(CompatUo));
            foreach (string file in new[] { Path.Combine(RazorRoot, "Razor.dll"), Path.Combine(CompatUo, "Cliloc.enu"), Path.Combine(Client, "settings.json") })
                if (!File.Exists(file)) missing.Add(file);
            return missing;
        }

        private void ValidatePlayable()
        {
            List<string> missing = MissingEssentialFiles();
            if (missing.Count > 0) throw new InvalidDataException("Arquivos essenciais ausentes: " + string.Join("; ", missing));
        }

        private void SaveMigrationReport(MigrationReport report)
        {
            Directory.CreateDirectory(ReportDirectory);
            File.WriteAllText(Path.Combine(ReportDirectory, "relatorio-" + report.createdAt.ToString("yyyyMMdd-HHmmss") + ".txt"), report.ToText(), Encoding.UTF8);
        }

        /// <summary>
        /// Records this installation for the next start, and leaves a copy of the launcher with the
        /// same record in the installation folder.
        /// </summary>
        private void InstallSelf()
        {
            string config = json.Serialize(new Dictionary<string, object> {
                { "targetDirectory", targetRoot }, { "sourceInstallationDirectory", sourceRoot }, { "sourceClassicUoDirectory", sourceClassicUo },
                { "sourceUoDirectory", sourceUo }, { "sourceRazorDirectory", sourceRazor }, { "componentVersion", installedComponentVersion }, { "installMode", installMode.ToString() } });
            File.WriteAllText(ConfigPath, config);
            string self = typeof(MainForm).Assembly.Location;
            // A launcher that already runs from the installation folder is not copied onto itself.
            if (string.Equals(Normalize(Path.GetDirectoryName(self)), Normalize(targetRoot), StringComparison.OrdinalIgnoreCase)) return;
            AtomicCopyFileWithProgress(self, Path.Combine(targetRoot, Path.GetFileName(self)), true, null);
            File.WriteAllText(Path.Combine(targetRoot, Path.GetFileName(ConfigPath)), config);
        }

        private async Task Play()
        {
            Busy(true, "Iniciando o Days of Britannia...");
            try
            {
                // ClassicUO reads the settings.json that WriteSettings left in its own folder.
                await Task.Run(delegate { using (Process.Start(new ProcessStartInfo(ClientExe) { WorkingDirectory = Client, UseShellExecute = false })) { } });
                Busy(false, "Jogo iniciado. Bom jogo!");
            }
            catch (Exception ex)
            {
                Busy(false, "Não foi possível iniciar o jogo.");
                ShowThemedDialog("Days of Britannia", "Não foi possível iniciar o jogo", SafeMessage(ex), false, "ENTENDI");
            }
            UpdatePrimary();
        }

        private async Task Advanced()
        {
            string message = "Gera um arquivo de texto com a versão do launcher, as pastas em uso, as versões dos componentes e os arquivos essenciais ausentes, para enviar ao suporte.";
            if (ShowThemedDialog("Opções avançadas", "Gerar diagnóstico", message, true, "GERAR") != DialogResult.Yes) return;
            Busy(true, "Gerando diagnóstico...");
            try
            {
                string path = await Task.Run(() => WriteDiagnostic());
                Busy(false, "Diagnóstico gerado.");
                ShowThemedDialog("Diagnóstico", "Diagnóstico gerado", "Envie este arquivo ao suporte:\n" + path, false, "ENTENDI");
            }
            catch (Exception ex)
            {
                Busy(false, "Não foi possível gerar o diagnóstico.");
                ShowThemedDialog("Diagnóstico", "Não foi possível gerar o diagnóstico", SafeMessage(ex), false, "ENTENDI");
            }
            UpdatePrimary();
        }

        private string WriteDiagnostic()
        {
            var lines = new List<string> { "Days of Britannia - Diagnóstico", "Data: " + DateTime.Now.ToString("s"), "",
                "Versão do launcher: " + Application.ProductVersion, "Pasta da instalação: " + targetRoot,
                "Instalação anterior: " + sourceRoot, "ClassicUO anterior: " + sourceClassicUo, "Ultima Online de origem: " + sourceUo, "Razor anterior: " + sourceRazor,
                "Modo de instalação: " + installMode, "Componentes instalados: " + installedComponentVersion, "Componentes disponíveis: " + availableComponentVersion,
                "Cliente instalado: " + (Installed ? "sim" : "não"), "Atualização necessária: " + (ComponentsNeedUpdate ? "sim" : "não"), "", "ARQUIVOS ESSENCIAIS AUSENTES" };
            List<string> missing = MissingEssentialFiles();
            if (missing.Count == 0) lines.Add("- Nenhum item"); else lines.AddRange(missing.ConvertAll(v => "- " + v));
            Directory.CreateDirectory(ReportDirectory);
            string path = Path.Combine(ReportDirectory, "diagnostico-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt");
            File.WriteAllText(path, string.Join(Environment.NewLine, lines), Encoding.UTF8);
            return path;
        }

        /// <summary>
        /// A kept profile is applied once the first login has made a character folder of the same
        /// name; the others stay pending. A failure leaves the profile pending and the start goes on.
        /// </summary>
        private void TryApplyPendingClassicProfiles()
        {
            if (string.IsNullOrWhiteSpace(targetRoot)) return;
            try
            {
                string profiles = Path.Combine(Client, "Data", "Profiles");
                foreach (string pending in CharacterFolders(PendingProfilesDirectory).ToList())
                {
                    try
                    {
                        string created = CharacterFolders(profiles).FirstOrDefault(p => string.Equals(Path.GetFileName(p), Path.GetFileName(pending), StringComparison.OrdinalIgnoreCase));
                        if (created == null) continue;
                        CopyTreeWithProgress(pending, created, true, null);
                        Directory.Delete(pending, true);
                    }
                    catch { }
                }
            }
            catch { }
        }

        sealed partial class SettingsButton : Button
        {
            bool pressed, hovered;
            /// <summary>
            /// The text colour while the gear is disabled, as Busy leaves it.
            /// </summary>
            public Color DisabledForeColor { get; set; } = Color.FromArgb(128, 153, 154);
            protected override void OnMouseEnter(EventArgs e) { hovered = true; Invalidate(); base.OnMouseEnter(e); }
            protected override void OnMouseLeave(EventArgs e) { hovered = false; pressed = false; Invalidate(); base.OnMouseLeave(e); }
            protected override void OnMouseDown(MouseEventArgs e) { pressed = e.Button == MouseButtons.Left; Invalidate(); base.OnMouseDown(e); }
            protected override void OnMouseUp(MouseEventArgs e) { pressed = false; Invalidate(); base.OnMouseUp(e); }
        }
    }
}
