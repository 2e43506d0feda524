/*
 * Shows one WinForms dialog built by DialogFactory. It holds a monospace read-only text box with a
 * fixed sample verification report and a button that closes it. The dialog runs as the
 * application's main window and is disposed once Application.Run returns.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TorneLin.UI.Example
{
    internal static class Program
    {
        /// <summary>
        /// A DialogFactory dialog with a read-only report and a button that closes it.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            // The dialog is 520 by 320 and sets a dark background color.
            using (var dialog = DialogFactory.CreateDialog("TorneLin — rapport", 520, 320, Color.FromArgb(9, 20, 34)))
            {
                var report = DialogFactory.CreateReadOnlyTextBox(
                    "VÉRIFICATION IMAGE TORNELIN\r\nBlocs vérifiés : 3\r\nBlocs manquants: 0\r\nRésultat       : OK",
                    new Font(FontFamily.GenericMonospace, 10F), Color.FromArgb(8, 18, 31), Color.White);
                // The box is placed at 12,12 with a size of 480 by 200, which leaves room for the
                // button below it.
                report.SetBounds(12, 12, 480, 200);
                // Closing the dialog ends Application.Run, and the using block then disposes the
                // dialog.
                var close = DialogFactory.CreateButton("Fermer", 372, 228, 120, (sender, args) => dialog.Close());
                close.ForeColor = Color.White;
                dialog.Controls.Add(report);
                dialog.Controls.Add(close);
                Application.Run(dialog);
            }
        }
    }
}
