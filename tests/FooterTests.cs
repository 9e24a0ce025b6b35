/*
 * Checks that a click on the social panel opens the invite link. Mono first tries the link as a
 * program name on PATH, so a small shell script is placed where that lookup lands. The script
 * appends its own path to opened.log, and the test waits for that line.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace WelriRia.Tests
{
    public class FooterTests
    {
        [Fact]
        public void DiscordButtonOpensTheDiscordLink()
        {
            // Mono first looks a link up on PATH as a program; one standing at that path notes that it was started.
            string bin = Launcher.TempDir();
            // Splitting the link at its slashes builds a folder tree under bin whose last entry is
            // the script. Resolving the link against bin then points at that file.
            string opener = Path.Combine(bin, "https:", "discord.gg", "invite-code");
            Directory.CreateDirectory(Path.GetDirectoryName(opener));
            File.WriteAllText(opener, "#!/bin/sh\necho \"$0\" >> \"" + Path.Combine(bin, "opened.log") + "\"\n");
            Process.Start("chmod", "+x \"" + opener + "\"").WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH");
            // Putting bin first makes the lookup find the script before anything on the real PATH.
            // The finally block restores the old value for later tests.
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            try
            {
                using (Form1 form = Launcher.Open(Launcher.TempDir()))
                {
                    Panel social = Launcher.Field<Panel>(form, "panelSocial");
                    Launcher.Call(social, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, 50, 55, 0));

                    // $0 is the path the script was started under, so the line ends with the
                    // link's host and code.
                    Assert.EndsWith("discord.gg/invite-code", Launcher.WaitForLine(Path.Combine(bin, "opened.log")));
                }
            }
            finally { Environment.SetEnvironmentVariable("PATH", path); }
        }
    }
}
