/*
 * Lays out a fixed-size dialog that stays on top and opens centred on screen, with a bold centred
 * label that starts empty and one OK button that closes it and also answers the Enter key.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Drukarki
{
    /// <summary>
    /// Okno ostrzeżenia o stanie drukarki: komunikat w label1 i przycisk OK.
    /// </summary>
    public class FormOstrzezenie : Form
    {
        public Label label1;
        public Button button1;

        public FormOstrzezenie()
        {
            label1 = new Label { Location = new Point(12, 12), Size = new Size(360, 60), Font = new Font(FontFamily.GenericSansSerif, 12F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter };
            // DialogResult.OK makes a click close the form when it was shown with ShowDialog, and
            // that call then returns OK.
            button1 = new Button { Text = "OK", Location = new Point(150, 80), Size = new Size(84, 28), DialogResult = DialogResult.OK };
            Controls.Add(label1);
            Controls.Add(button1);
            AcceptButton = button1;
            ClientSize = new Size(384, 120);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            TopMost = true;
        }
    }
}
