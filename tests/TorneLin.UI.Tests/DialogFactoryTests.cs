/*
 * Builds a dialog with DialogFactory, adds a read-only text box and two buttons, and checks that
 * only the button given a handler counts a click. It also checks that the text box keeps its text
 * and that the button gets its size and parent.
 */
using System.Drawing;
using System.Windows.Forms;
using TorneLin.UI;
using Xunit;

namespace TorneLin.UI.Tests
{
    public sealed class DialogFactoryTests
    {
        [Fact]
        public void Dialog_HoldsItsControls_AndOnlyAButtonWithAHandlerActs()
        {
            var clicks = 0;
            using (var dialog = DialogFactory.CreateDialog("Rapport", 400, 300, Color.White))
            {
                var text = DialogFactory.CreateReadOnlyTextBox("Résultat : OK", SystemFonts.DefaultFont, Color.Black, Color.White);
                var close = DialogFactory.CreateButton("Fermer", 10, 220, 120, (sender, args) => clicks++);
                var idle = DialogFactory.CreateButton("Rien", 140, 220, 120, null);
                dialog.Controls.AddRange(new Control[] { text, close, idle });
                // The dialog is shown first because PerformClick raises Click only when the button
                // can be selected, and that needs it visible.
                dialog.Show();

                close.PerformClick();
                idle.PerformClick();

                Assert.Equal(1, clicks);
                Assert.True(text.ReadOnly);
                Assert.Equal("Résultat : OK", text.Text);
                Assert.Equal(new Size(120, 32), close.Size);
                Assert.Same(dialog, close.Parent);
            }
        }
    }
}
