/*
 * Tests the Play button from start to finish. A card is picked in a fresh config folder, and the
 * game-client program logs its file name, arguments and working directory. That log shows which
 * executable Play started, with what arguments and from which folder. A further test checks that
 * picking a card whose client is already running warns and downloads nothing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace WelriRia.Tests
{
    public class PlayTests
    {
        // The update-server stand-in's sample folder, where the build places the game-client stand-in.
        private static readonly string SampleFolder = Path.Combine(Launcher.RepoRoot, "stubs", "update-server", "files");

        [Fact]
        public void JogarStartsTheClientThatTheUpdaterDelivered()
        {
            string configHome = Launcher.TempDir();
            // The OTC card's files are installed under Dorvalor/otc in the config folder.
            string clientDir = Path.Combine(configHome, "Dorvalor", "otc");
            using (Process server = Launcher.StartUpdateServer(SampleFolder))
            using (Form1 form = Launcher.Open(configHome))
            {
                // The server is killed in finally, so a failed wait does not leave it holding the
                // shared port.
                try { Launcher.PickAndWait(form, "cardOTC"); }
                finally { server.Kill(); }
                Launcher.Field<Button>(form, "btnPlay").PerformClick();

                // Empty brackets mean no arguments were passed, and the working directory is the
                // client folder. The file name shows Play ran the executable the updater copied
                // from the sample folder.
                Assert.Equal("Dorvalor Otc.exe [] " + clientDir, Launcher.WaitForLine(Path.Combine(clientDir, "game-client.log")));
                // After starting the client, the form has closed itself.
                Assert.True(form.IsDisposed);
            }
        }

        [Fact]
        public void JogarWarnsWithoutAnExeThenStartsAFallbackNameAndClearsTheErrorLog()
        {
            string configHome = Launcher.TempDir();
            string clientDir = Path.Combine(configHome, "Dorvalor", "860");
            using (Form1 form = Launcher.Open(configHome))
            {
                // No server runs here, so the update fails and writes launcher_error.txt, yet Play
                // still becomes enabled.
                Launcher.PickAndWait(form, "card860");
                Button play = Launcher.Field<Button>(form, "btnPlay");
                Assert.True(File.Exists(Path.Combine(clientDir, "launcher_error.txt")));
                play.PerformClick();
                // With no executable in the client folder, Play only shows the warning dialog.
                Assert.Equal(new[] { "Aviso" }, Launcher.Dialogs);

                // The game-client program is copied under a fallback executable name, which Play
                // must find on the second click.
                File.Copy(Path.Combine(SampleFolder, "860", "Dorvalor-Global.exe"), Path.Combine(clientDir, "Tibia.exe"));
                play.PerformClick();

                Assert.Equal("Tibia.exe [] " + clientDir, Launcher.WaitForLine(Path.Combine(clientDir, "game-client.log")));
                // A successful start deletes the error log left by the earlier failed update.
                Assert.False(File.Exists(Path.Combine(clientDir, "launcher_error.txt")));
            }
        }

        [Fact]
        public void PickingARunningClientWarnsAndDownloadsNothing()
        {
            string configHome = Launcher.TempDir();
            string runningClient = Path.Combine(Launcher.TempDir(), "Dorvalor-Global");
            // A copy of sleep named like the 8.60 client's executable runs as a process that the
            // launcher must treat as the open 8.60 client.
            File.Copy("/bin/sleep", runningClient);
            // The argument 30 keeps the process alive well past the check. It is killed in
            // finally.
            using (Process game = Process.Start(runningClient, "30"))
            using (Process server = Launcher.StartUpdateServer(SampleFolder))
            using (Form1 form = Launcher.Open(configHome))
            {
                try
                {
                    Launcher.Call(Launcher.Field<Panel>(form, "card860"), "OnClick", EventArgs.Empty);
                    // Play never becomes enabled in this case, so there is nothing to wait on. A
                    // fixed one-second pause, then one pass of the message loop, gives the form
                    // and the dialog timer time to act.
                    Thread.Sleep(1000);
                    Application.DoEvents();
                }
                finally { server.Kill(); game.Kill(); }

                Assert.Equal(new[] { "Aviso" }, Launcher.Dialogs);
                Assert.Equal("FECHE O CLIENT 8.60 PARA ATUALIZAR", Launcher.Field<Label>(form, "lblStatus").Text);
                // No file anywhere under the config folder shows that nothing was downloaded or
                // logged.
                Assert.Empty(Directory.GetFiles(configHome, "*", SearchOption.AllDirectories));
            }
        }
    }
}
