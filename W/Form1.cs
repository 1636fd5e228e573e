/*
 * Builds the fixed-size reports window: a daily-report button, a framed panel with two date
 * pickers and a periodic-report button, and a second panel with a multi-line text box and a send
 * button; none of the buttons get click handlers here.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ElroLor
{
    /// <summary>
    /// Okno raportów: raport dobowy (button1), raport okresowy z dwiema datami (button2) i
    /// nagłówek paragonu (textBox1, button3 w panel3). Program podpina obsługę przycisków i
    /// czeka, aż okno ustawi Koniec przy zamknięciu.
    /// </summary>
    public class Form1 : Form
    {
        public Button button1, button2, button3;
        public DateTimePicker dateTimePicker1, dateTimePicker2;
        public TextBox textBox1;
        public Panel panel2, panel3;
        /// <summary>
        /// Set to true by the FormClosed handler below on any kind of close, whether by the close
        /// box, Alt+F4 or Close().
        /// </summary>
        public bool Koniec;

        public Form1()
        {
            Text = "ElroLor - raporty";
            button1 = new Button { Text = "Raport dobowy", Location = new Point(12, 12), Size = new Size(360, 32) };
            panel2 = new Panel { Location = new Point(12, 56), Size = new Size(360, 80), BorderStyle = BorderStyle.FixedSingle };
            // The Short format hides the time, but Value still carries a time of day, which a
            // caller comparing dates has to drop.
            dateTimePicker1 = new DateTimePicker { Location = new Point(8, 8), Size = new Size(165, 22), Format = DateTimePickerFormat.Short };
            dateTimePicker2 = new DateTimePicker { Location = new Point(185, 8), Size = new Size(165, 22), Format = DateTimePickerFormat.Short };
            button2 = new Button { Text = "Raport okresowy", Location = new Point(8, 40), Size = new Size(342, 30) };
            panel2.Controls.AddRange(new Control[] { dateTimePicker1, dateTimePicker2, button2 });
            panel3 = new Panel { Location = new Point(12, 148), Size = new Size(360, 170), BorderStyle = BorderStyle.FixedSingle };
            // Multiline with a vertical scroll bar, so the header text can span several lines
            // separated by CR LF.
            textBox1 = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, Location = new Point(8, 8), Size = new Size(342, 112) };
            button3 = new Button { Text = "Wyślij nagłówek", Location = new Point(8, 128), Size = new Size(342, 30) };
            panel3.Controls.AddRange(new Control[] { textBox1, button3 });
            Controls.AddRange(new Control[] { button1, panel2, panel3 });
            ClientSize = new Size(384, 330);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            FormClosed += delegate { Koniec = true; };
        }
    }
}
