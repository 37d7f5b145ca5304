/*
 * Builds and shows a modal WinForms message box: a fixed-size white form with a one-character icon
 * label, a word-wrapped message and either a single OK button or Yes/No buttons, with Russian
 * captions when the UI language is "ru". Show and Confirm both go through ShowCore; Confirm is
 * true only for Yes, so No, Escape or closing the window all give false. The form's height follows
 * the measured message text.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace FormulaTracer.Shared
{
    internal static class StandaloneDialog
    {
        internal static void Show(string message, string title, bool warning = false, IWin32Window owner = null)
        {
            ShowCore(message, title, false, warning, owner);
        }

        internal static bool Confirm(string message, string title, IWin32Window owner = null)
        {
            return ShowCore(message, title, true, false, owner) == DialogResult.Yes;
        }

        private static DialogResult ShowCore(string message, string title, bool question, bool warning, IWin32Window owner)
        {
            // Enabled before any control is created so the buttons use the themed style.
            Application.EnableVisualStyles();
            string safeMessage = message ?? string.Empty;
            bool russian = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ru";
            // The form does not dispose fonts assigned to it, so they are released after it.
            using (Font font = new Font("Segoe UI", 9F))
            using (Font iconFont = new Font("Segoe UI Semibold", 17F))
            using (Form dialog = new Form())
            {
                dialog.Text = title ?? "Trace Logic";
                dialog.Font = font;
                dialog.BackColor = Color.White;
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.MaximizeBox = false;
                dialog.MinimizeBox = false;
                dialog.ShowInTaskbar = false;
                dialog.StartPosition = owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
                // The text is measured at 370 px wide with word wrap. A 60 px high message gives a
                // client height of max(142, 152) = 152; a one-line message is raised to 44, giving
                // 136, so the minimum of 142 applies.
                int textHeight = Math.Max(44, TextRenderer.MeasureText(safeMessage, dialog.Font, new Size(370, 1000), TextFormatFlags.WordBreak).Height);
                dialog.ClientSize = new Size(470, Math.Max(142, textHeight + 92));
                dialog.Controls.Add(new Label { Text = question ? "?" : warning ? "!" : "i", BackColor = Color.FromArgb(230, 241, 250), ForeColor = Color.FromArgb(0, 103, 192), Font = iconFont, TextAlign = ContentAlignment.MiddleCenter, Bounds = new Rectangle(20, 21, 30, 30) });
                dialog.Controls.Add(new Label { Text = safeMessage, ForeColor = Color.FromArgb(30, 30, 30), Bounds = new Rectangle(60, 19, 390, textHeight + 8) });
                // Buttons sit 36 px above the bottom edge, so they move down as the message grows.
                int buttonY = dialog.ClientSize.Height - 36;
                // In question mode Yes sits at x 274, left of No at 366; otherwise OK alone takes
                // the right-hand slot at 366.
                Button ok = new Button { Text = question ? (russian ? "Да" : "Yes") : (russian ? "ОК" : "OK"), DialogResult = question ? DialogResult.Yes : DialogResult.OK, Bounds = new Rectangle(question ? 274 : 366, buttonY, 84, 24) };
                dialog.Controls.Add(ok);
                dialog.AcceptButton = ok;
                if (question)
                {
                    Button cancel = new Button { Text = russian ? "Нет" : "No", DialogResult = DialogResult.No, Bounds = new Rectangle(366, buttonY, 84, 24) };
                    dialog.Controls.Add(cancel);
                    dialog.CancelButton = cancel;
                }
                else dialog.CancelButton = ok;
                // With an owner the form centres on it; otherwise on the screen.
                return owner == null ? dialog.ShowDialog() : dialog.ShowDialog(owner);
            }
        }
    }
}
