/*
 * Tests the update that picking a card starts. The Python update server serves a temp folder with
 * one subfolder per client, 860 and otc. Tests check that files reach the client folder under the
 * config home, that changed files are fetched again while matching ones are kept, and that with no
 * server the launcher logs an error and warns. Two private helpers, the version JSON parser and
 * the folder containment check, are called directly.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace WelriRia.Tests
{
    public class UpdateTests
    {
        /// <summary>
        /// Creates any missing parent folders, so rel may be nested. It returns the full path.
        /// </summary>
        private static string WriteFile(string folder, string rel, string text)
        {
            string path = Path.Combine(folder, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void PickingACardDownloadsTheClientFiles()
        {
            string served = Launcher.TempDir();
            string configHome = Launcher.TempDir();
            // The 860/ prefix puts the file in the 8.60 card's part of the served tree.
            WriteFile(served, "860/config.ini", "version=8.60");
            WriteFile(served, "860/data/things.txt", "things");
            using (Process server = Launcher.StartUpdateServer(served))
            using (Form1 form = Launcher.Open(configHome))
            {
                try { Launcher.PickAndWait(form, "card860"); }
                finally { server.Kill(); }

                // Downloads land under Dorvalor/860 in the config folder, keeping their relative
                // layout, as data/things.txt shows.
                string clientDir = Path.Combine(configHome, "Dorvalor", "860");
                Assert.Equal("version=8.60", File.ReadAllText(Path.Combine(clientDir, "config.ini")));
                Assert.Equal("things", File.ReadAllText(Path.Combine(clientDir, "data", "things.txt")));
                // The progress bar ends at 100 once every file is in.
                Assert.Equal(100, Launcher.Field<ProgressBar>(form, "prgBar").Value);
                Assert.Equal("CLIENTE 8.60 DORVALOR ATUALIZADO E PRONTO PARA JOGAR!", Launcher.Field<Label>(form, "lblStatus").Text);
            }
        }

        [Fact]
        public void PickingTheOtherCardDuringAnUpdateUpdatesThatClient()
        {
            string served = Launcher.TempDir();
            string configHome = Launcher.TempDir();
            WriteFile(served, "860/config.ini", "version=8.60");
            WriteFile(served, "otc/init.lua", "otc");
            using (Process server = Launcher.StartUpdateServer(served))
            using (Form1 form = Launcher.Open(configHome))
            {
                try
                {
                    // The first pick starts the 8.60 update without waiting. The second pick comes
                    // while that update may still be running, and the form must end up on the OTC
                    // client.
                    Launcher.Call(Launcher.Field<Panel>(form, "card860"), "OnClick", EventArgs.Empty);
                    Launcher.PickAndWait(form, "cardOTC");
                }
                finally { server.Kill(); }

                Assert.Equal("otc", File.ReadAllText(Path.Combine(configHome, "Dorvalor", "otc", "init.lua")));
                Assert.Equal("OTC DORVALOR ATUALIZADO E PRONTO PARA JOGAR!", Launcher.Field<Label>(form, "lblStatus").Text);
            }
        }

        [Fact]
        public void ChangedFilesAreFetchedAgainAndMatchingOnesLeftAlone()
        {
            string served = Launcher.TempDir();
            string configHome = Launcher.TempDir();
            string clientDir = Path.Combine(configHome, "Dorvalor", "otc");
            WriteFile(served, "otc/same.txt", "same");
            // edited.txt keeps its length but changes its content, so a size check alone would not
            // catch it. longer.txt changes size.
            WriteFile(served, "otc/edited.txt", "new!");
            WriteFile(served, "otc/longer.txt", "longer");
            string same = WriteFile(clientDir, "same.txt", "same");
            WriteFile(clientDir, "edited.txt", "old!");
            WriteFile(clientDir, "longer.txt", "long");
            DateTime old = new DateTime(2020, 1, 1);
            // An old write time on the matching file lets the test show that it was never
            // rewritten.
            File.SetLastWriteTime(same, old);
            using (Process server = Launcher.StartUpdateServer(served))
            using (Form1 form = Launcher.Open(configHome))
            {
                try { Launcher.PickAndWait(form, "cardOTC"); }
                finally { server.Kill(); }

                // An unchanged write time means same.txt was left alone.
                Assert.Equal(old, File.GetLastWriteTime(same));
                Assert.Equal("new!", File.ReadAllText(Path.Combine(clientDir, "edited.txt")));
                Assert.Equal("longer", File.ReadAllText(Path.Combine(clientDir, "longer.txt")));
            }
        }

        [Fact]
        public void WithNoServerTheErrorIsLoggedAndTheWarningShown()
        {
            string configHome = Launcher.TempDir();
            using (Form1 form = Launcher.Open(configHome))
            {
                // No server was started, so requests to the loopback port fail.
                Launcher.PickAndWait(form, "card860");

                // The failure is written to launcher_error.txt in the client folder.
                Assert.True(File.Exists(Path.Combine(configHome, "Dorvalor", "860", "launcher_error.txt")));
                Assert.Equal("VERIFICAÇÃO CONCLUÍDA COM AVISO. ABRINDO OFFLINE...", Launcher.Field<Label>(form, "lblStatus").Text);
            }
        }

        [Fact]
        public void ParseVersionJsonSkipsAnEntryWithoutSha256()
        {
            using (Form1 form = Launcher.Open(Launcher.TempDir()))
            {
                // The first entry has no sha256 and must be dropped, leaving only b.txt.
                IList files = (IList)Launcher.Call(form, "ParseVersionJson", "{\"files\": [{\"path\": \"a.txt\", \"size\": 1}, {\"path\": \"b.txt\", \"size\": 2, \"sha256\": \"ab\"}]}");

                // Single asserts that exactly one entry survived, and its Path field is read
                // through reflection.
                Assert.Equal("b.txt", Launcher.Field<string>(Assert.Single(files), "Path"));
            }
        }

        [Fact]
        public void IsInsideDirectoryRefusesPathsOutsideTheClientFolder()
        {
            string root = Launcher.TempDir();
            string clientDir = Path.Combine(root, "860");

            // A file nested below the client folder counts as inside.
            Assert.True((bool)Launcher.Call(typeof(Form1), "IsInsideDirectory", clientDir, Path.Combine(clientDir, "data", "a.txt")));
            // A file in the client folder's parent is outside.
            Assert.False((bool)Launcher.Call(typeof(Form1), "IsInsideDirectory", clientDir, Path.Combine(root, "a.txt")));
            // A sibling folder whose name starts with 860 must still count as outside, so a bare
            // string prefix match would not pass.
            Assert.False((bool)Launcher.Call(typeof(Form1), "IsInsideDirectory", clientDir, Path.Combine(root, "860-other", "a.txt")));
        }
    }
}
