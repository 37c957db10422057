/*
 * Builds a 640 by 400 form, docks one CodeJotter over it with a 10-point monospace font and sample
 * text, then runs the message loop until the form closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Example
{
    /// <summary>
    /// Opens one window that hosts a CodeJotter filled with a few lines of sample code.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Form form = new Form();
            form.Text = "CodeJotter example";
            form.Size = new Size(640, 400);
            CodeJotter.CodeJotter jotter = new CodeJotter.CodeJotter();
            jotter.Dock = DockStyle.Fill;
            jotter.Font = new Font(FontFamily.GenericMonospace, 10);
            // Lines are joined with \r\n and mix a label, tabs, a quoted string and ; comments.
            jotter.Text = "; A comment runs to the end of the line\r\n"
                + "start:\tmov a, \"a quoted string\"\r\n"
                + "\tadd a, b * 2 + c ; sum\r\n"
                + "\tjmp start";
            form.Controls.Add(jotter);
            Application.Run(form);
        }
    }
}
