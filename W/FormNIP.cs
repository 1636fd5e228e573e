/*
 * Builds a small fixed dialog that stays on top and asks for the NIP; its OK and Anuluj buttons
 * close it with DialogResult.OK or DialogResult.Cancel and also answer the Enter and Esc keys.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ElroLor
{
    /// <summary>
    /// Pytanie o NIP klienta: textBox1 oraz przyciski OK / Anuluj.
    /// </summary>
    public class FormNIP : Form
    {
        public TextBox textBox1;
        public Button button1, button2;

        public FormNIP()
        {
            Text = "ElroLor - NIP klienta";
            Label l = new Label { Text = "NIP klienta:", Location = new Point(12, 15), AutoSize = true };
            // The text is taken exactly as typed: this form checks neither the format nor the
            // checksum.
            textBox1 = new TextBox { Location = new Point(100, 12), Size = new Size(180, 22) };
            button1 = new Button { Text = "OK", Location = new Point(100, 48), Size = new Size(84, 28), DialogResult = DialogResult.OK };
            button2 = new Button { Text = "Anuluj", Location = new Point(196, 48), Size = new Size(84, 28), DialogResult = DialogResult.Cancel };
            Controls.AddRange(new Control[] { l, textBox1, button1, button2 });
            AcceptButton = button1;
            CancelButton = button2;
            ClientSize = new Size(296, 88);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            TopMost = true;
        }
    }
}
