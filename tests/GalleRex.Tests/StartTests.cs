/*
 * Builds the main window after the same setup as at startup and checks its title, the two
 * selection steps, the default output name, the run button and a read-only multiline log.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace GalleRex.Tests
{
    public class StartTests
    {
        [Fact]
        public void MainWindowHoldsThreeStepsRunButtonAndLog()
        {
            // Must run before any window is created.
            ApplicationConfiguration.Initialize();
            using var form = new Form1();

            Assert.Equal("TELRENIA aAa Analyse Vergelijker", form.Text);
            // Only top-level controls are searched.
            var texts = form.Controls.Cast<Control>().Select(c => c.Text).ToList();
            Assert.Contains("1. Selecteer PDF of CSV Rapport", texts);
            Assert.Contains("2. Selecteer Lijst Excel (aAa_List)", texts);
            Assert.Contains("Nieuwe_Export", texts);
            Assert.Contains("▶ Genereer Nieuw Bestand", texts);
            Assert.Contains(form.Controls.OfType<TextBox>(), t => t.Multiline && t.ReadOnly);
        }
    }
}
