using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using Xunit;

namespace TeldeVik.Tests
{
    public class InstallTests
    {
        /// <summary>
        /// JavaScriptSerializer turns JSON integers into int and arrays into ArrayList, which is
        /// why tests compare the port with 2593 and cast plugins to ArrayList.
        /// </summary>
        static Dictionary<string, object> Json(string path) { return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(path)); }

        /// <summary>
        /// Parent folders are created first, so fixture files can sit at any depth.
        /// </summary>
        static void Write(string path, string text) { Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllText(path, text); }

        /// <summary>
        /// A previous installation as another shard left it, and what ConfigureMigrationSource
        /// makes of it.
        /// </summary>
        internal static string MigrateFromOldInstallation(Harness h)
        {
            string old = Path.Combine(h.Scratch, "Old");
            // All four files of the shard host's essentialFiles list are present, so the old data
            // passes as a complete source.
            foreach (string file in new[] { "client.exe", "tiledata.mul", "art.mul", "Cliloc.enu" }) Write(Path.Combine(old, "Ultima Online", file), "old " + file);
            Write(Path.Combine(old, "ClassicUO", "ClassicUO.exe"), "");
            // The username must survive the import. The ip differs from the shard's, so it must be
            // reported as adapted, while port 2593 equals the shard's and must not be.
            Write(Path.Combine(old, "ClassicUO", "settings.json"), "{\"username\":\"bob\",\"ip\":\"uo.old-shard.example\",\"port\":2593}");
            string razor = Path.Combine(old, "ClassicUO", "Data", "Plugins", "Razor");
            Write(Path.Combine(razor, "Profiles", "default.xml"), "<profile/>");
            Write(Path.Combine(razor, "Profiles", "pvp.xml"), "<profile/>");
            // Dating default.xml back leaves pvp.xml as the most recently written Razor profile,
            // so the migration must prefer "pvp". No Scripts folder is made, so that one must be
            // reported as skipped.
            File.SetLastWriteTimeUtc(Path.Combine(razor, "Profiles", "default.xml"), new DateTime(2020, 1, 1));
            Write(Path.Combine(razor, "Macros", "heal.macro"), "heal");
            // Two characters under acct/OldShard, neither present in the new client, so both must
            // be kept aside as pending.
            foreach (string character in new[] { "Bob", "Alice" }) Write(Path.Combine(old, "ClassicUO", "Data", "Profiles", "acct", "OldShard", character, "profile.json"), "{\"name\":\"" + character + "\"}");
            h.Call("ApplyDiscovery", h.Call("DiscoverSource", old));
            // Set after ApplyDiscovery, so these are the values Prepare sees.
            h["targetRoot"] = Path.Combine(h.Scratch, "NorleLorShard");
            h["installMode"] = InstallMode.Migrate;
            return old;
        }

        [Fact]
        public void CleanInstallWithPackagedUoIsPlayableAfterRestart()
        {
            using (var h = new Harness())
            {
                MigrationReport report = h.InstallWithPackagedUo();
                // A clean install from the packaged download is expected to leave no notices in
                // the report.
                Assert.False(report.HasNotices);
                // The second package holds a nested folder.
                Assert.True(File.Exists(h.Installed("Ultima Online", "Music", "Digital", "Intro.mp3")));
                Assert.True(File.Exists(h.Installed("ClassicUO", "Data", "Plugins", "Razor", "Razor.dll")));
                Dictionary<string, object> settings = Json(h.Installed("ClassicUO", "settings.json"));
                // WriteSettings always sets these connection values, whatever an imported file
                // held.
                Assert.Equal("203.0.113.10", settings["ip"]);
                Assert.Equal(2593, settings["port"]);
                Assert.Equal(h.Installed("Ultima Online"), settings["ultimaonlinedirectory"]);
                Assert.Equal(h.Installed("ClassicUO", "Data", "Plugins", "Razor", "Razor.dll"), ((System.Collections.ArrayList)settings["plugins"])[0]);
                // InstallSelf leaves a copy of the launcher and the install record in the new
                // folder.
                Assert.True(File.Exists(h.Installed("TeldeVik.exe")));
                Assert.True(File.Exists(h.Installed("norlelor-install.json")));

                // After a restart, only the saved record is left to make the form show JOGAR and
                // the installed component version.
                h.Restart();
                Assert.Equal("JOGAR", h.Text("primary"));
                Assert.Equal("1.0.0", h["installedComponentVersion"]);
            }
        }

        [Fact]
        public void MigrationImportsWhatIsCompatibleAndLeavesTheSourceAlone()
        {
            using (var h = new Harness())
            {
                string old = MigrateFromOldInstallation(h);
                // The source settings are read before Prepare, so the last check can prove the
                // migration only read them.
                string oldSettings = File.ReadAllText(Path.Combine(old, "ClassicUO", "settings.json"));
                MigrationReport report = (MigrationReport)h.Call("Prepare", new object[] { null });

                Assert.True(File.Exists(h.Installed("Ultima Online", "client.exe")));
                Assert.True(File.Exists(h.Installed("ClassicUO", "Data", "Plugins", "Razor", "Macros", "heal.macro")));
                Assert.Equal("pvp", report.preferredRazorProfile);
                Assert.Contains("Razor Scripts: pasta não encontrada", report.skipped);
                Dictionary<string, object> settings = Json(h.Installed("ClassicUO", "settings.json"));
                Assert.Equal("bob", settings["username"]);
                Assert.Equal("203.0.113.10", settings["ip"]);
                // The ip differed and is listed as adapted; the port compares equal as JSON and is
                // not.
                Assert.Contains(report.adapted, line => line.StartsWith("ClassicUO ip:"));
                Assert.DoesNotContain(report.adapted, line => line.StartsWith("ClassicUO port:"));
                Assert.Equal(2, report.pending.Count);
                // Profiles wait under Migration/PendingProfiles with their account and server path
                // kept, because the new shard's folders only appear after the first login.
                Assert.True(File.Exists(h.Installed("Migration", "PendingProfiles", "acct", "OldShard", "Bob", "profile.json")));
                // Prepare writes exactly one report file.
                Assert.Single(Directory.GetFiles(h.Installed("Migration"), "relatorio-*.txt"));
                Assert.Equal(oldSettings, File.ReadAllText(Path.Combine(old, "ClassicUO", "settings.json")));

                h.Restart();
                Assert.Equal("JOGAR", h.Text("primary"));
                // The install mode comes back from the saved record.
                Assert.Equal(InstallMode.Migrate, h["installMode"]);
            }
        }

        [Fact]
        public void NewComponentVersionBringsAndCompletesAnUpdate()
        {
            using (var h = new Harness())
            {
                h.InstallWithPackagedUo();
                // The new host listens on a new port and updates the environment variables. The
                // record still says 1.0.0, so checking against the 1.1.0 manifest must turn the
                // primary button into ATUALIZAR.
                h.StartHost("1.1.0");
                h.Restart();
                h.Run("CheckLauncherUpdate");
                h.Call("UpdatePrimary");
                Assert.Equal("ATUALIZAR", h.Text("primary"));

                // Running Prepare again applies the update. The restart then proves the record now
                // holds 1.1.0.
                h.Call("Prepare", new object[] { null });
                h.Restart();
                Assert.Equal("1.1.0", h["installedComponentVersion"]);
                Assert.Equal("JOGAR", h.Text("primary"));
            }
        }

        [Fact]
        public void PackageWhoseHashDoesNotMatchIsRefused()
        {
            using (var h = new Harness())
            {
                // The host computed the hash before this overwrite, so the downloaded razor.zip no
                // longer matches the manifest.
                File.WriteAllText(Path.Combine(h.Host.Root, "launcher", "razor.zip"), "altered on the way");
                var error = Assert.Throws<InvalidDataException>(() => h.InstallWithPackagedUo());
                Assert.Equal("Falha na verificação do pacote razor.", error.Message);
                // After the refusal, neither Razor.dll nor the install record may be on disk.
                Assert.False(File.Exists(h.Installed("ClassicUO", "Data", "Plugins", "Razor", "Razor.dll")));
                Assert.False(File.Exists(h.Get<string>("ConfigPath")));
            }
        }

        [Fact]
        public void RerunReusesVerifiedUoPackages()
        {
            using (var h = new Harness())
            {
                h.Call("PreparePackagedUo", new object[] { null });
                string part = h.Installed("Downloads", "UltimaOnline", "uo-part1.zip");
                // An old write time marks the cached zip. If it survives the second run, the file
                // was reused and not downloaded again.
                File.SetLastWriteTimeUtc(part, new DateTime(2020, 1, 1));
                // The deleted art.mul must still come back from the cached package.
                File.Delete(h.Installed("Ultima Online", "art.mul"));

                h.Call("PreparePackagedUo", new object[] { null });
                Assert.Equal(new DateTime(2020, 1, 1), File.GetLastWriteTimeUtc(part));
                Assert.True(File.Exists(h.Installed("Ultima Online", "art.mul")));
            }
        }

        [Fact]
        public void LocatePickerChoosesTheFolderItShowsNotItsFirstSubfolder()
        {
            using (var h = new Harness())
            {
                string uo = Path.Combine(h.Scratch, "Ultima Online");
                foreach (string file in new[] { "client.exe", "tiledata.mul", "art.mul" }) Write(Path.Combine(uo, file), file);
                Directory.CreateDirectory(Path.Combine(uo, "Music"));
                // The clicker is started first, because the picker returns only once its dialog
                // has closed.
                Harness.Answer("SELECIONAR");
                // The picker must return the folder it was given, not its Music subfolder.
                Assert.Equal(uo, h.Call("ShowThemedFolderPicker", "LOCALIZAR ULTIMA ONLINE", "", uo));
            }
        }

        [Fact]
        public void ValidatePlayableNamesTheMissingFile()
        {
            using (var h = new Harness())
            {
                h.InstallWithPackagedUo();
                File.Delete(h.Installed("Ultima Online", "Cliloc.enu"));
                var error = Assert.Throws<InvalidDataException>(() => h.Call("ValidatePlayable"));
                // The message must name only the Cliloc.enu path, so the rest of the data still
                // passes the minimum check without that file.
                Assert.Equal("Arquivos essenciais ausentes: " + h.Installed("Ultima Online", "Cliloc.enu"), error.Message);
            }
        }

        [Fact]
        public void NewFolderInsideThePreviousInstallationIsRefused()
        {
            using (var h = new Harness())
            {
                string old = MigrateFromOldInstallation(h);
                // A new folder inside the previous installation must be refused by
                // EnsureSafePaths.
                h["targetRoot"] = Path.Combine(old, "NorleLorShard");
                var error = Assert.Throws<InvalidOperationException>(() => h.Call("EnsureSafePaths", true));
                Assert.Equal("A instalação nova deve ficar em uma pasta separada da instalação anterior.", error.Message);
            }
        }
    }
}
