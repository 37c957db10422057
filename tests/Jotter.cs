using System.Drawing;
using System.Windows.Forms;
using Xunit;

// WinForms work stays on one thread.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CodeJotter.Tests
{
    /// <summary>
    /// A CodeJotter driven the way WinForms drives it: keys go to ProcessCmdKey first and reach
    /// OnKeyPress only when it did not consume them; mouse and wheel go to the protected overrides.
    /// Until a font is set the control uses 6 x 10 pixel cells after a 60 pixel gutter.
    /// </summary>
    class Jotter : CodeJotter
    {
        public Jotter(string text)
        {
            Size = new Size(300, 150);
            Text = text;
        }

        public void Press(Keys keyData, char typed = '\0')
        {
            Message msg = new Message();
            if (!ProcessCmdKey(ref msg, keyData) && typed != '\0')
            { OnKeyPress(new KeyPressEventArgs(typed)); }
        }

        public void Type(string text)
        {
            foreach (char c in text)
            { Press(Keys.None, c); }
        }

        public void Hold(Keys modifier)
        { OnKeyDown(new KeyEventArgs(modifier)); }

        public void Release(Keys modifier)
        { OnKeyUp(new KeyEventArgs(modifier)); }

        public void ClickAt(Point p)
        { OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, p.X, p.Y, 0)); }

        public void DragTo(Point p)
        { OnMouseMove(new MouseEventArgs(MouseButtons.Left, 0, p.X, p.Y, 0)); }

        public void Wheel(int delta)
        { OnMouseWheel(new MouseEventArgs(MouseButtons.None, 0, 100, 50, delta)); }

        /// <summary>
        /// The point in the text area just right of the gap before a column.
        /// </summary>
        public static Point Cell(int column, int row)
        { return new Point(65 + 6 * column, 10 * row + 5); }

        /// <summary>
        /// Where the char in a display column is painted.
        /// </summary>
        public static Rectangle CellArea(int column, int row)
        { return new Rectangle(66 + 6 * column, 10 * row, 6, 10); }

        /// <summary>
        /// The line number on a row, between the breakpoint strip and the save mark.
        /// </summary>
        public static Rectangle NumberArea(int row)
        { return new Rectangle(16, 10 * row, 38, 10); }

        /// <summary>
        /// A point in the line-number gutter on a row.
        /// </summary>
        public static Point Gutter(int row)
        { return new Point(30, 10 * row + 5); }

        public Bitmap Painted()
        {
            Bitmap b = new Bitmap(Width, Height);
            DrawToBitmap(b, new Rectangle(Point.Empty, Size));
            return b;
        }

        /// <summary>
        /// What the screen shows of the control once its pending repaints are done.
        /// </summary>
        public Bitmap OnScreen()
        {
            Update();
            Bitmap b = new Bitmap(Width, Height);
            using (Graphics g = Graphics.FromImage(b))
            { g.CopyFromScreen(PointToScreen(Point.Empty), Point.Empty, Size); }
            return b;
        }

        /// <summary>
        /// The save-mark strip on a row.
        /// </summary>
        public Color MarkOn(int row)
        { return Painted().GetPixel(57, 10 * row + 5); }

        /// <summary>
        /// The row's background, right of any text.
        /// </summary>
        public Color BackgroundOn(int row)
        { return Painted().GetPixel(250, 10 * row + 5); }

        /// <summary>
        /// Whether anything in the area is painted close to a colour, text being anti-aliased.
        /// </summary>
        public static bool Shows(Bitmap b, Rectangle area, Color colour)
        {
            for (int x = area.Left; x < area.Right; x++)
            {
                for (int y = area.Top; y < area.Bottom; y++)
                {
                    Color p = b.GetPixel(x, y);
                    int dr = p.R - colour.R, dg = p.G - colour.G, db = p.B - colour.B;
                    if (dr * dr + dg * dg + db * db < 80 * 80)
                    { return true; }
                }
            }
            return false;
        }
    }
}
