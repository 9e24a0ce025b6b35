/*
 * Checks the window's starting state. Both client cards show an image, Play is disabled, and the
 * status text asks the user to pick a client.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace WelriRia.Tests
{
    public class LauncherWindowTests
    {
        [Fact]
        public void OpensWithBothCardsAndAsksForAClient()
        {
            using (Form1 form = Launcher.Open(Launcher.TempDir()))
            {
                Panel card860 = Launcher.Field<Panel>(form, "card860");
                Panel cardOTC = Launcher.Field<Panel>(form, "cardOTC");
                // Single also requires each card to hold exactly one PictureBox.
                Assert.NotNull(card860.Controls.OfType<PictureBox>().Single().Image);
                Assert.NotNull(cardOTC.Controls.OfType<PictureBox>().Single().Image);
                Assert.False(Launcher.Field<Button>(form, "btnPlay").Enabled);
                Assert.Equal("SELECIONE O SEU CLIENTE ACIMA PARA JOGAR", Launcher.Field<Label>(form, "lblStatus").Text);
            }
        }
    }
}
