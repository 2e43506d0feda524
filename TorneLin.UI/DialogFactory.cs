/*
 * Builds preconfigured WinForms controls: a centered, sizable dialog, a flat button wired to a
 * click handler, and a read-only, wrapping, multiline text box. Each call returns a new control
 * that the caller places and owns, and no state is shared between calls.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TorneLin.UI
{
    public static class DialogFactory
    {
        public static Form CreateDialog(string title, int width, int height, Color backColor)
        {
            return new Form
            {
                Text = title,
                Size = new Size(width, height),
                StartPosition = FormStartPosition.CenterParent,
                BackColor = backColor,
                ShowIcon = false,
                FormBorderStyle = FormBorderStyle.Sizable
            };
        }

        public static Button CreateButton(string text, int x, int y, int width, EventHandler onClick)
        {
            var btn = new Button
            {
                Text = text,
                Location = new Point(x, y),
                Size = new Size(width, 32),
                FlatStyle = FlatStyle.Flat
            };
            // A null handler leaves the button with no click subscriber.
            btn.Click += onClick;
            return btn;
        }

        public static TextBox CreateReadOnlyTextBox(string text, Font font, Color backColor, Color foreColor)
        {
            return new TextBox
            {
                Text = text,
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                WordWrap = true,
                Font = font,
                BackColor = backColor,
                ForeColor = foreColor
            };
        }
    }
}
