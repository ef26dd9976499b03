/*
 * Tests start-up work: loading patch notes from the test host, falling back when that address
 * fails, and checking the launcher version with and without a required update. Each test runs a
 * single operation on a fresh Harness, then checks control text and fields.
 */
using System;
using Xunit;

namespace TeldeVik.Tests
{
    public class StartTests
    {
        [Fact]
        public void PatchNotesShowTheShardsBlocks()
        {
            using (var h = new Harness())
            {
                h.Run("LoadPatchNotes");
                Assert.Equal("ATUALIZADO AGORA", h.Text("newsSource"));
                string text = h.Text("newsBox");
                Assert.Contains("Patch 1.2 – Servidor de testes", text);
                Assert.Contains("•  Nova masmorra em Britain.", text);
                // Lines inside one block are joined with a newline, and the ampersand must come
                // through as a plain character.
                Assert.Contains("Dano de arqueiros ajustado.\nMagias de área & campos revisados.", text);
                // The page title (h1) is skipped and the permalink anchors are dropped.
                Assert.DoesNotContain("Patch notes", text);
                Assert.DoesNotContain("¶", text);
            }
        }

        [Fact]
        public void PatchNotesOfflineShowTheFallback()
        {
            using (var h = new Harness())
            {
                // Pointing the patch notes address at a missing/ path on the test host makes the
                // load fail, so the fallback text and source label are expected.
                Environment.SetEnvironmentVariable("NORLELOR_PATCH_NOTES_URL", h.Host.BaseUrl + "missing/");
                h.Run("LoadPatchNotes");
                Assert.Equal("SEM CONEXÃO", h.Text("newsSource"));
                Assert.Contains("Novidades indisponíveis", h.Text("newsBox"));
            }
        }

        [Fact]
        public void RequiredLauncherUpdateTakesThePrimaryButton()
        {
            // Unlike the default harness, these arguments make a required update to 1.0.1
            // available.
            using (var h = new Harness("1.0.0", "1.0.1", true))
            {
                h.Run("CheckLauncherUpdate");
                // UpdatePrimary is called after the check so the status and primary button reflect
                // the required update.
                h.Call("UpdatePrimary");
                Assert.Equal("Atualização obrigatória disponível.", h.Text("status"));
                Assert.Equal("ATUALIZAR APLICATIVO", h.Text("primary"));
                Assert.Equal(h.Host.BaseUrl + "launcher/TeldeVik-1.0.1.txt", h["launcherUpdateUrl"]);
            }
        }

        [Fact]
        public void SameLauncherVersionIsUpToDate()
        {
            using (var h = new Harness())
            {
                h.Run("CheckLauncherUpdate");
                Assert.Equal("Aplicativo atualizado.", h.Text("status"));
                Assert.False((bool)h["launcherUpdateRequired"]);
                // With no newer version, the available component version equals the launcher's own
                // 1.0.0.
                Assert.Equal("1.0.0", h["availableComponentVersion"]);
            }
        }
    }
}
