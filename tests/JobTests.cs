/*
 * Each fact drives a Jotter through one feature with Press, Type, clicks, drags and the wheel,
 * then checks the text, selection, cursor, view, clipboard or painted pixels. Positions are
 * (column, row) points. Pixel checks lean on Jotter's fixed layout of 6 by 10 cells after a 60
 * pixel gutter.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace CodeJotter.Tests
{
    /// <summary>
    /// One test for each job the control offers.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void TextSetSplitsOnLineBreaksAndGetGivesTheLinesBack()
        {
            // A bare \n splits lines just as \r\n does, and Text gives them back joined by \r\n.
            // Ctrl+End then lands after "three" at (5,2).
            Jotter j = new Jotter("one\ntwo\r\nthree");
            Assert.Equal("one\r\ntwo\r\nthree", j.Text);
            j.Press(Keys.Control | Keys.End);
            Assert.Equal(new Point(5, 2), j.CursorPos);
        }

        [Fact]
        public void TypingEnterBackspaceTabDeleteAndInsertEditTheText()
        {
            Jotter j = new Jotter("");
            j.Type("ab");
            j.Press(Keys.Enter, '\r');
            j.Type("c");
            Assert.Equal("ab\r\nc", j.Text);
            j.Press(Keys.Back, '\b');
            j.Press(Keys.Back, '\b');
            Assert.Equal("ab", j.Text);
            Assert.Equal(new Point(2, 0), j.CursorPos);
            // Tab passes no typed char, so ProcessCmdKey alone inserts it, giving "ab\t". Home and
            // Delete then drop "a" to give "b\t".
            j.Press(Keys.Tab);
            j.Press(Keys.Home);
            j.Press(Keys.Delete);
            Assert.Equal("b\t", j.Text);
            // Inserting two lines at (0,0) splits the first line and leaves the cursor after "y",
            // at (1,1).
            j.InsertTextAtCursor("x\r\ny");
            Assert.Equal("x\r\nyb\t", j.Text);
            Assert.Equal(new Point(1, 1), j.CursorPos);
        }

        [Fact]
        public void CursorKeysMoveTheCursorAndScrollTheView()
        {
            Jotter j = new Jotter("one two\r\nxy\r\nz");
            j.Press(Keys.End);
            Assert.Equal(new Point(7, 0), j.CursorPos);
            j.Press(Keys.Right);
            Assert.Equal(new Point(0, 1), j.CursorPos);
            j.Press(Keys.Left);
            // Ctrl+Left from (7,0) stops at the start of "two", column 4, and Ctrl+Right goes to
            // the line's end at 7.
            j.Press(Keys.Control | Keys.Left);
            Assert.Equal(new Point(4, 0), j.CursorPos);
            j.Press(Keys.Control | Keys.Right);
            Assert.Equal(new Point(7, 0), j.CursorPos);
            j.Press(Keys.Down);
            Assert.Equal(new Point(2, 1), j.CursorPos);
            j.Press(Keys.Up);
            Assert.Equal(new Point(2, 0), j.CursorPos);
            j.Press(Keys.Control | Keys.End);
            Assert.Equal(new Point(1, 2), j.CursorPos);
            j.Press(Keys.Home);
            Assert.Equal(new Point(0, 2), j.CursorPos);
            j.Press(Keys.Control | Keys.Home);
            Assert.Equal(new Point(0, 0), j.CursorPos);
            // With only three lines, PageDown from (0,0) stops on the last line and PageUp returns
            // to the first.
            j.Press(Keys.PageDown);
            Assert.Equal(new Point(0, 2), j.CursorPos);
            j.Press(Keys.PageUp);
            Assert.Equal(new Point(0, 0), j.CursorPos);
            // Ctrl+Down and Ctrl+Up scroll the view one line without moving the cursor.
            j.Press(Keys.Control | Keys.Down);
            Assert.Equal(1, j.TopmostLine);
            Assert.Equal(new Point(0, 0), j.CursorPos);
            j.Press(Keys.Control | Keys.Up);
            Assert.Equal(0, j.TopmostLine);
            j.TopmostLine = 2;
            j.JumpToCursor();
            Assert.Equal(0, j.TopmostLine);
        }

        [Fact]
        public void ShiftSelectsAndEditsReplaceTheSelection()
        {
            Jotter j = new Jotter("abc\r\ndef");
            j.Press(Keys.Shift | Keys.Right);
            j.Press(Keys.Shift | Keys.Right);
            Assert.Equal("ab", j.SelectedText);
            Assert.Equal(new Point(0, 0), j.SelectionCursorPos);
            j.Press(Keys.Shift | Keys.Down);
            Assert.Equal("abc\r\nde", j.SelectedText);
            // Typing over "abc\r\nde" replaces it with X and joins what is left, "f".
            j.Type("X");
            Assert.Equal("Xf", j.Text);
            j.Press(Keys.Enter, '\r');
            j.Press(Keys.Control | Keys.A);
            Assert.Equal("X\r\nf", j.SelectedText);
            j.Press(Keys.Back, '\b');
            Assert.Equal("", j.Text);
            j.Type("abc");
            j.Press(Keys.Shift | Keys.Home);
            j.Press(Keys.Delete);
            Assert.Equal("", j.Text);
        }

        [Fact]
        public void ClipboardKeysCopyCutAndPaste()
        {
            Jotter j = new Jotter("abc");
            j.Press(Keys.Shift | Keys.Right);
            j.Press(Keys.Control | Keys.C);
            Assert.Equal("a", Clipboard.GetText());
            j.Press(Keys.End);
            j.Press(Keys.Control | Keys.V);
            Assert.Equal("abca", j.Text);
            j.Press(Keys.Control | Keys.A);
            // Ctrl+Insert copies "abca" and Shift+Delete cuts it. Shift+Insert pastes it back, and
            // Shift+Home with Ctrl+X then cuts it again.
            j.Press(Keys.Control | Keys.Insert);
            j.Press(Keys.Shift | Keys.Delete);
            Assert.Equal("", j.Text);
            j.Press(Keys.Shift | Keys.Insert);
            j.Press(Keys.Shift | Keys.Home);
            j.Press(Keys.Control | Keys.X);
            Assert.Equal("", j.Text);
            Assert.Equal("abca", Clipboard.GetText());
        }

        [Fact]
        public void MouseClicksAndDragsPlaceTheCursorAndSelect()
        {
            Jotter j = new Jotter("hello world\r\nsecond\r\nthird");
            j.Painted();
            // Cell(2,0) maps to pixel (77,5), just right of the gap before column 2, so the click
            // lands at (2,0).
            j.ClickAt(Jotter.Cell(2, 0));
            Assert.Equal(new Point(2, 0), j.CursorPos);
            // Shift held through OnKeyDown makes the click extend a selection from (2,0) to (5,1)
            // instead of only moving the cursor.
            j.Hold(Keys.ShiftKey);
            j.ClickAt(Jotter.Cell(5, 1));
            j.Release(Keys.ShiftKey);
            Assert.Equal("llo world\r\nsecon", j.SelectedText);
            j.ClickAt(Jotter.Cell(0, 0));
            j.DragTo(Jotter.Cell(5, 0));
            Assert.Equal("hello", j.SelectedText);
            // A gutter click selects the whole row with its line break, and dragging down the
            // gutter takes in each row crossed.
            j.ClickAt(Jotter.Gutter(1));
            Assert.Equal("second\r\n", j.SelectedText);
            j.ClickAt(Jotter.Gutter(0));
            j.DragTo(Jotter.Gutter(1));
            Assert.Equal("hello world\r\nsecond\r\n", j.SelectedText);
        }

        [Fact]
        public void ClickInTheBreakpointStripTogglesABreakpoint()
        {
            Jotter j = new Jotter("a\r\nb");
            j.Painted();
            // x 5 lies left of the number area, which starts at x 16, so (5,15) is the breakpoint
            // strip on row 1. A second click there clears it.
            j.ClickAt(new Point(5, 15));
            Assert.Equal(j.BreakpointHighlight.ToArgb(), j.BackgroundOn(1).ToArgb());
            j.ClickAt(new Point(5, 15));
            Assert.Equal(j.LineHighlight.ToArgb(), j.BackgroundOn(1).ToArgb());
        }

        [Fact]
        public void SaveMarksFollowEditsAndSaves()
        {
            Jotter j = new Jotter("a\r\nb");
            Assert.Equal(j.MarkDirtyColour.ToArgb(), j.MarkOn(1).ToArgb());
            j.MarkAllUnedited();
            // Typing dirties only the edited row. MarkDirtyAsSaved then turns dirty rows saved and
            // leaves unedited ones alone.
            j.Type("x");
            Assert.Equal(j.MarkDirtyColour.ToArgb(), j.MarkOn(0).ToArgb());
            Assert.Equal(j.MarkUneditedColour.ToArgb(), j.MarkOn(1).ToArgb());
            j.MarkDirtyAsSaved();
            Assert.Equal(j.MarkSavedColour.ToArgb(), j.MarkOn(0).ToArgb());
            Assert.Equal(j.MarkUneditedColour.ToArgb(), j.MarkOn(1).ToArgb());
        }

        [Fact]
        public void PaintShowsNumbersColoursHighlightsSelectionAndABlinkingCaret()
        {
            using (Form form = new Form())
            {
                Button other = new Button();
                Jotter j = new Jotter("x+\"s\";c\r\n");
                form.Controls.Add(other);
                form.Controls.Add(j);
                form.Show();
                j.Focus();
                Application.DoEvents();
                // Down puts the cursor on row 1, so row 0 shows BackColor at (250,5) and row 1
                // shows LineHighlight at (250,15).
                j.Press(Keys.Down);
                Bitmap b = j.Painted();
                Assert.True(Jotter.Shows(b, Jotter.NumberArea(0), j.LineNumbersColour));
                // In x+"s";c the x at column 0 stays plain, "+" is orange, the quoted s is maroon
                // and the c after ";" is green.
                Assert.False(Jotter.Shows(b, Jotter.CellArea(0, 0), Color.Orange));
                Assert.True(Jotter.Shows(b, Jotter.CellArea(1, 0), Color.Orange));
                Assert.True(Jotter.Shows(b, Jotter.CellArea(3, 0), Color.Maroon));
                Assert.True(Jotter.Shows(b, Jotter.CellArea(6, 0), Color.Green));
                Assert.Equal(j.BackColor.ToArgb(), b.GetPixel(250, 5).ToArgb());
                Assert.Equal(j.LineHighlight.ToArgb(), b.GetPixel(250, 15).ToArgb());

                // The caret box spans x 64 to 69 and y 12 to 17 on row 1, where CellArea(0,1)
                // begins at x 66.
                Rectangle caret = new Rectangle(64, 12, 6, 6);
                Assert.True(Jotter.Shows(b, caret, Color.Black));
                System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
                // Waits up to two seconds, pumping messages, for the blink to hide the caret.
                while (Jotter.Shows(j.Painted(), caret, Color.Black) && clock.ElapsedMilliseconds < 2000)
                { Application.DoEvents(); }
                Assert.False(Jotter.Shows(j.Painted(), caret, Color.Black));

                j.Press(Keys.Control | Keys.A);
                // x 111 falls in column 7, just past the seven chars on row 0, where the
                // select-all band covers the line break.
                Assert.Equal(j.HighlightBackgroundColour.ToArgb(), j.Painted().GetPixel(111, 5).ToArgb());
                other.Focus();
                Application.DoEvents();
                Assert.Equal(j.InactiveHighlightBackgroundColour.ToArgb(), j.Painted().GetPixel(111, 5).ToArgb());
            }
        }

        [Fact]
        public void ScrollBarsWheelAndCtrlWheelScrollAndZoom()
        {
            Jotter j = new Jotter(string.Join("\r\n", Enumerable.Range(0, 50)));
            j.Controls.OfType<VScrollBar>().Single().Value = 10;
            Assert.Equal(10, j.TopmostLine);
            // One -120 notch scrolls down three lines, from 10 to 13.
            j.Wheel(-120);
            Assert.Equal(13, j.TopmostLine);
            // Down from (0,0) moves the view back near the cursor, to TopmostLine 1.
            j.Press(Keys.Down);
            Assert.Equal(1, j.TopmostLine);
            float size = j.Font.Size;
            j.Hold(Keys.ControlKey);
            // Ctrl plus a +120 notch zooms the font up by one point instead of scrolling.
            j.Wheel(120);
            j.Release(Keys.ControlKey);
            Assert.Equal(size + 1, j.Font.Size);
        }

        [Fact]
        public void ColourPropertiesAndTabWidthChangeWhatIsPainted()
        {
            Jotter j = new Jotter("\tb");
            j.TabWidth = 4;
            j.LineNumbersColour = Color.Red;
            j.LineHighlight = Color.Lime;
            Bitmap b = j.Painted();
            Assert.True(Jotter.Shows(b, Jotter.CellArea(4, 0), Color.Black));
            Assert.False(Jotter.Shows(b, Jotter.CellArea(8, 0), Color.Black));
            Assert.True(Jotter.Shows(b, Jotter.NumberArea(0), Color.Red));
            Assert.Equal(Color.Lime.ToArgb(), b.GetPixel(250, 5).ToArgb());
        }
    }
}
