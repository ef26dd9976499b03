/*
 * Tests starting the game, a client that fails to start, the diagnostic report and the hand-over
 * of pending profiles. Each test works inside a disposable Harness that runs launcher operations
 * by name and reads back control text, fields and files under the installation. Every test builds
 * an installation first, either packaged or migrated from an old one, before it calls the
 * operation under test.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace TeldeVik.Tests
{
    public class PlayTests
    {
        [Fact]
        public void PlayStartsTheClientWithItsSettings()
        {
            using (var h = new Harness())
            {
                h.InstallWithPackagedUo();
                h.Run("Play");
                Assert.Equal("Jogo iniciado. Bom jogo!", h.Text("status"));
                string record = h.Installed("ClassicUO", "stand-in-client.log");
                // The client writes its record on its own after Play returns. The loop polls up to
                // 300 times at 100 ms, about 30 seconds. If the file never appears, ReadAllLines
                // throws and the test fails.
                for (int i = 0; i < 300 && !File.Exists(record); i++) Thread.Sleep(100);
                string[] lines = File.ReadAllLines(record);
                Assert.Contains("workingDirectory: " + h.Installed("ClassicUO"), lines);
                Assert.Contains("ip: 203.0.113.10", lines);
                Assert.Contains("ultimaonlinedirectory: " + h.Installed("Ultima Online"), lines);
            }
        }

        [Fact]
        public void ClientThatCannotStartLeavesTheLauncherUsable()
        {
            using (var h = new Harness())
            {
                h.InstallWithPackagedUo();
                File.Delete(h.Installed("ClassicUO", "ClassicUO.exe"));
                // The reply is supplied before Run, so it is already in place when the failed
                // start is reported.
                Harness.Answer("ENTENDI");
                h.Run("Play");
                Assert.Equal("Não foi possível iniciar o jogo.", h.Text("status"));
                // After the failure the busy flag must be cleared and the primary button must
                // offer INSTALAR again, so the user is not left stuck.
                Assert.False((bool)h["operationBusy"]);
                Assert.Equal("INSTALAR", h.Text("primary"));
            }
        }

        [Fact]
        public void DiagnosticNamesAFileRemovedByHand()
        {
            using (var h = new Harness())
            {
                h.InstallWithPackagedUo();
                string razor = h.Installed("ClassicUO", "Data", "Plugins", "Razor", "Razor.dll");
                File.Delete(razor);
                Harness.Answer("GERAR", "ENTENDI");
                h.Run("Advanced");
                // Single fails the test unless exactly one diagnostic file was written to the
                // Migration folder.
                string[] lines = File.ReadAllLines(Directory.GetFiles(h.Installed("Migration"), "diagnostico-*.txt").Single());
                Assert.Contains("Versão do launcher: 1.0.0", lines);
                Assert.Contains("Atualização necessária: sim", lines);
                // ElementAt(1) takes the line right after the heading, so the deleted Razor.dll
                // must be the first path listed under it.
                Assert.Equal("- " + razor, lines.SkipWhile(line => line != "ARQUIVOS ESSENCIAIS AUSENTES").ElementAt(1));
            }
        }

        [Fact]
        public void PendingProfileReachesTheCharacterMadeByTheFirstLogin()
        {
            using (var h = new Harness())
            {
                InstallTests.MigrateFromOldInstallation(h);
                // The empty Bob folder created next plays the part of the character the first
                // login creates under the new shard.
                h.Call("Prepare", new object[] { null });
                string bob = h.Installed("ClassicUO", "Data", "Profiles", "account", "NewShard", "Bob");
                Directory.CreateDirectory(bob);

                // Only Bob gets a matching character folder. So after the restart Bob's pending
                // profile.json is copied in and its pending folder removed, while Alice's stays
                // waiting.
                h.Restart();
                Assert.Equal("{\"name\":\"Bob\"}", File.ReadAllText(Path.Combine(bob, "profile.json")));
                Assert.False(Directory.Exists(h.Installed("Migration", "PendingProfiles", "acct", "OldShard", "Bob")));
                Assert.True(Directory.Exists(h.Installed("Migration", "PendingProfiles", "acct", "OldShard", "Alice")));

                // An update runs the migration again; the applied profile is not kept aside anew.
                h.Call("Prepare", new object[] { null });
                Assert.False(Directory.Exists(h.Installed("Migration", "PendingProfiles", "acct", "OldShard", "Bob")));
            }
        }
    }
}
