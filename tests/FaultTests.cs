/*
 * Each fact builds a Jotter, drives it with key presses, clicks, scroll bars or property sets, and
 * checks the resulting text, cursor, save marks or painted pixels. Pixel checks rely on Jotter's
 * fixed 6 by 10 cells after the 60 pixel gutter. The repaint test shows a real form so that the
 * screen itself can be read.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace CodeJotter.Tests
{
    /// <summary>
    /// Faults once seen in the control, each driven as a host and WinForms drive it.
    /// </summary>
    public class FaultTests
    {
        [Fact]
        public void TextSetMovesTheViewAndTheCursorOntoTheNewLines()
        {
            Jotter j = new Jotter(string.Join("\r\n", Enumerable.Range(0, 100)));
            j.TopmostLine = 50;
            j.Text = "a\r\nb";
            Assert.Equal(0, j.TopmostLine);

            // End leaves the cursor at column 5 of "first". After a shorter text is set, the typed
            // X must go into "second" itself, so removing the X gives that text back.
            j.Text = "first";
            j.Press(Keys.End);
            j.Text = "second";
            j.Type("X");
            Assert.Contains("X", j.Text);
            Assert.Equal("second", j.Text.Replace("X", ""));
        }

        [Fact]
        public void DeleteAtALinesEndJoinsTheNextLineOnce()
        {
            Jotter j = new Jotter("ab\r\ncd");
            j.Press(Keys.End);
            // Delete at the end of "ab" pulls "cd" up once, and the cursor stays at column 2.
            j.Press(Keys.Delete);
            Assert.Equal("abcd", j.Text);
            Assert.Equal(new Point(2, 0), j.CursorPos);
        }

        [Fact]
        public void DeleteSelectionDeleteAndEnterMarkTheLinesTheyChangeDirty()
        {
            Jotter j = new Jotter("abc\r\ndef");
            j.MarkAllUnedited();
            j.Press(Keys.Delete);
            Assert.Equal(j.MarkDirtyColour.ToArgb(), j.MarkOn(0).ToArgb());
            Assert.Equal(j.MarkUneditedColour.ToArgb(), j.MarkOn(1).ToArgb());

            j.MarkAllUnedited();
            j.Press(Keys.End);
            j.Press(Keys.Delete);
            Assert.Equal(j.MarkDirtyColour.ToArgb(), j.MarkOn(0).ToArgb());

            j.Text = "abc\r\ndef";
            j.MarkAllUnedited();
            // Ctrl+Home then Right puts the cursor at (1,0), and Shift+Down selects "bc\r\nd", so
            // deleting it leaves "aef" on one dirty row.
            j.Press(Keys.Control | Keys.Home);
            j.Press(Keys.Right);
            j.Press(Keys.Shift | Keys.Down);
            j.Press(Keys.Delete);
            Assert.Equal("aef", j.Text);
            Assert.Equal(j.MarkDirtyColour.ToArgb(), j.MarkOn(0).ToArgb());

            j.MarkAllUnedited();
            j.Press(Keys.Enter, '\r');
            Assert.Equal(j.MarkDirtyColour.ToArgb(), j.MarkOn(0).ToArgb());
        }

        [Fact]
        public void CtrlBCtrlWEscapeAndUnhandledCtrlKeysLeaveTheTextAsItIs()
        {
            Jotter j = new Jotter("ab");
            // Each chord also carries its control char, so the text stays "ab" only if neither
            // ProcessCmdKey nor OnKeyPress inserts it.
            j.Press(Keys.Control | Keys.B, '\x02');
            j.Press(Keys.Control | Keys.W, '\x17');
            j.Press(Keys.Escape, '\x1b');
            j.Press(Keys.Control | Keys.Q, '\x11');
            Assert.Equal("ab", j.Text);
        }

        [Fact]
        public void CollapsingASelectionOntoTheCursorRowRepaintsTheRowsItCovered()
        {
            // A shown form lets OnScreen read real screen pixels, where a row left unrepainted
            // would keep its old magenta. DrawToBitmap would paint every row afresh.
            using (Form form = new Form())
            {
                Jotter j = new Jotter("abc\r\ndef");
                j.HighlightBackgroundColour = Color.Magenta;
                form.Controls.Add(j);
                form.Show();
                j.Focus();
                Application.DoEvents();
                j.Press(Keys.Shift | Keys.Down);
                // Cell (3,0) lies past "abc" on row 0, inside the band that Shift+Down draws up to
                // the line break.
                Assert.True(Jotter.Shows(j.OnScreen(), Jotter.CellArea(3, 0), Color.Magenta));
                j.Press(Keys.Right);
                Assert.False(Jotter.Shows(j.OnScreen(), Jotter.CellArea(3, 0), Color.Magenta));
            }
        }

        [Fact]
        public void GutterClickOnTheLastLineSelectsThatLine()
        {
            Jotter j = new Jotter("l1\r\nl2\r\nl3");
            j.Painted();
            // Gutter(2) points at (30,25) on row 2. The last line has no line break after it, yet
            // it must still be selected.
            j.ClickAt(Jotter.Gutter(2));
            Assert.Equal("l3", j.SelectedText);
        }

        [Fact]
        public void SelectionBandStaysOverTheSelectionUnderHorizontalScroll()
        {
            Jotter j = new Jotter(new string('a', 40));
            // The control sits in no shown form and so lacks focus, which is why the inactive
            // colour is the one checked. The three paints that follow check that the band stays
            // put from one paint to the next.
            j.InactiveHighlightBackgroundColour = Color.Magenta;
            j.Controls.OfType<HScrollBar>().Single().Value = 2;
            j.CursorPos = new Point(10, 0);
            j.SelectionCursorPos = new Point(15, 0);
            for (int paint = 0; paint < 3; paint++)
            {
                // Columns 10 to 15, two scrolled off, start one cell past the gutter's 60 pixels.
                Bitmap b = j.Painted();
                Assert.False(Jotter.Shows(b, new Rectangle(60, 1, 54, 1), Color.Magenta));
                Assert.Equal(Color.Magenta.ToArgb(), b.GetPixel(116, 1).ToArgb());
                Assert.Equal(Color.Magenta.ToArgb(), b.GetPixel(144, 1).ToArgb());
                Assert.False(Jotter.Shows(b, new Rectangle(146, 1, 100, 1), Color.Magenta));
            }
        }

        [Fact]
        public void DrawWhitespaceGlyphsShowsAndHidesGlyphsOnPaintedLines()
        {
            Jotter j = new Jotter("a\tb\r\n");
            j.Press(Keys.Down);
            // Default tab stops put "b" at column 8, so the tab after "a" covers columns 1 to 7.
            Rectangle tab = Rectangle.Union(Jotter.CellArea(2, 0), Jotter.CellArea(7, 0));
            Assert.False(Jotter.Shows(j.Painted(), tab, Color.Green));
            j.DrawWhitespaceGlyphs = true;
            Assert.True(Jotter.Shows(j.Painted(), tab, Color.Green));
            j.DrawWhitespaceGlyphs = false;
            Assert.False(Jotter.Shows(j.Painted(), tab, Color.Green));
        }

        [Fact]
        public void TabWidthRejectsZeroAndRelaysLinesAlreadyPainted()
        {
            Jotter j = new Jotter("\tb");
            Assert.True(Jotter.Shows(j.Painted(), Jotter.CellArea(8, 0), Color.Black));
            // Assert.Throws matches the exact type, so both setters must throw a plain Exception.
            Assert.Throws<Exception>(() => j.TabWidth = 0);
            Assert.Throws<Exception>(() => j.TabWidth = -1);
            j.TabWidth = 4;
            Assert.True(Jotter.Shows(j.Painted(), Jotter.CellArea(4, 0), Color.Black));
        }
    }
}
