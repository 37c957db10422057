using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;

namespace CodeJotter
{
    public class CodeJotter : UserControl
    {

        // Bitmaps for display
        private Bitmap BreakpointIcon;

        /// <summary>
        /// One editor row: its characters (the editing code keeps a trailing '\r' on each), its
        /// save state and breakpoint flag, plus paint caches that OnPaint rebuilds when
        /// NeedsHighlighting is set. The caches work in drawn cells, not characters, because a tab
        /// expands to several cells; CharacterXPos maps each character index to its first cell and
        /// is what mouse hit-testing reads.
        /// </summary>
        class Line
        {
            /// <summary>
            /// The values are used as indexes into markColours, so their order (Unedited 0, Dirty
            /// 1, Saved 2) must match the order of that array.
            /// </summary>
            public enum SaveState
            {
                Unedited,
                Dirty,
                Saved
            }

            private LinkedList<char> characters;
            public LinkedList<char> Characters
            {
                get { return characters; }
                // Replacing the whole list marks the line dirty, but edits made through the list's
                // own methods do not pass through here, so the editing code sets State itself
                // after changing characters.
                set
                {
                    characters = value;
                    State = SaveState.Dirty;
                }
            }
            public bool IsBreakpoint = false;
            /// <summary>
            /// Both constructors go through the Characters setter, so every new line starts Dirty,
            /// including lines loaded through Text, until MarkAllUnedited or MarkDirtyAsSaved
            /// changes it.
            /// </summary>
            public SaveState State = SaveState.Dirty;
            /// <summary>
            /// Set whenever something this row draws from its cache may have changed (cursor
            /// column, selection span, focus, breakpoint, tab width, glyph mode); OnPaint clears it
            /// once the caches below are rebuilt.
            /// </summary>
            public bool NeedsHighlighting = true;
            /// <summary>
            /// One string per drawn cell, with CachedCharacterColours holding the brush for the
            /// same cell; both are reused on every paint until the row is marked again.
            /// </summary>
            public string[] CachedLineChars;
            public Brush[] CachedCharacterColours;
            public int[] CharacterXPos;
            /// <summary>
            /// AmHighlighted is running state while OnPaint scans the row, turned on at the
            /// selection's start character and off at its end; AnyHighlighted records whether any
            /// cell of the row is selected and decides whether the selection rectangle is drawn.
            /// </summary>
            public bool AmHighlighted = false;
            public bool AnyHighlighted = false;
            /// <summary>
            /// Cell columns of the selection rectangle, already shifted one cell right to match
            /// where OnPaint draws text; the rectangle covers cells from the start up to, but not
            /// including, the end.
            /// </summary>
            public int DrawHighlightStart;
            public int DrawHighlightEnd;
            /// <summary>
            /// Cell column of the character under the cursor, read when the caret is drawn on this
            /// row.
            /// </summary>
            public int CursorXPos;
            public Line()
            {
                Characters = new LinkedList<char>();
            }

            public Line(string characters)
            {
                Characters = new LinkedList<char>(characters.ToCharArray());
            }

            /// <summary>
            /// Returns the raw characters, the trailing '\r' included.
            /// </summary>
            public override string ToString()
            {
                StringBuilder s = new StringBuilder(characters.Count);
                foreach(char c in characters)
                {
                    s.Append(c);
                }
                return s.ToString();
            }
        }

        #region Initialisation
        /// <summary>
        /// The order matters: InitializeComponent creates the scrollbars and blink timer used
        /// below, and lines must exist before CursorX, CursorY and Text run UpdatePointers against
        /// it. Setting Text to an empty string leaves one line holding only '\r', so the editor
        /// starts with exactly one line.
        /// </summary>
        public CodeJotter()
        {
            CreateFlippedMouse();
            InitializeComponent();
            lines = new LinkedList<Line>();
            CursorX = 0;
            CursorY = 0;
            Padding p = VScroller.Padding;
            p.Bottom = HScroller.Height;
            VScroller.Padding = p;
            Text = "";
            BreakpointIcon = Properties.Resources.BreakpointIcon;
        }
		
		// Removes the cursor when focus is lost
        protected override void OnLostFocus(EventArgs e)
        {
            // Selection text colours are baked into each row's cache according to Focused, so
            // visible rows are rebuilt to pick up the inactive brushes. CursorOn is cleared only
            // after the invalidate because Invalidate turns it back on, and the stopped timer
            // keeps it off.
            CursorBlinker.Stop();
            RehighlightAndInvalidateAll();
            CursorOn = false;
            base.OnLostFocus(e);
        }
		// Restores the cursor when focus is regained
        protected override void OnGotFocus(EventArgs e)
        {
            // The timer restarts the blink and visible rows are rebuilt with the active selection
            // brushes.
            CursorOn = true;
            CursorBlinker.Start();
            RehighlightAndInvalidateAll();
            base.OnGotFocus(e);
        }
        #endregion

        #region Get/Set

        /// <summary>
        /// Clamps to 0..Count-1 and re-walks topmostLineNode from the first line, so the node and
        /// the index stay in step; the walk is linear in the index. With 10 lines, setting 25 gives
        /// 9 and setting -3 gives 0. It neither updates the scrollbars nor repaints.
        /// </summary>
        public int TopmostLine
        {
            get { return topmostLine; }
            set
            {
                topmostLine = Math.Min(lines.Count-1, Math.Max(0, value));
                topmostLineNode = lines.First;
                for (int i = 0; i < topmostLine; i++)
                {
                    if (topmostLineNode == null)
                    { return; }
                    topmostLineNode = topmostLineNode.Next;
                }
            }

        }

        /// <summary>
        /// Updates the ranges on the scrollbars
        /// </summary>
        private void UpdateScrollbars()
        {
            // The bar is disabled when every line fits; otherwise Maximum is the line count and
            // Value follows topmostLine. Setting Value raises ValueChanged, whose handler sets
            // TopmostLine and calls back here, and the loop ends once Value stops changing.
            if (visibleLines >= lines.Count)
            { 
                VScroller.Enabled = false;
            }
            else
            {
                VScroller.Enabled = true;
                VScroller.Maximum = lines.Count;
                VScroller.Value = Math.Min(VScroller.Maximum, topmostLine);
            }

            // Set maximum scroll
            LinkedListNode<Line> l = topmostLineNode;
            // The horizontal range uses only the rows now on screen and counts characters, not
            // cells, so a tab counts one and the '\r' counts too; the range changes as the view
            // scrolls vertically.
            int longest = 0;
            for (int i = 0; i < visibleLines; i++)
            {
                if (l == null)
                { break; }
                // Longest character count among the visible lines
                longest = Math.Max(longest, l.Value.Characters.Count);
                l = l.Next;
            }
            HScroller.Maximum = longest;
        }

        protected override void OnResize(EventArgs e)
        {
            UpdateScrollbars();
            base.OnResize(e);
        }
        #endregion

        #region Text
        /// <summary>
        /// Gets or sets the text in the text box
        /// </summary>
        public override string Text
        {
            get
            {
                StringBuilder sb = new StringBuilder(lines.Count * 40);
                bool first = true;
                foreach (Line l in lines)
                {
                    // Lines are joined with '\n' after each line's own trailing '\r', so "a\r" and
                    // "b\r" give "a\r\nb\r". The last line's '\r' is dropped below.
                    if (!first)
                    {
                        sb.Append("\n");
                    }
                    else
                    {
                        first = false;
                    }

                    foreach (char c in l.Characters)
                    {
                        sb.Append(c);
                    }
                }

                // Drops the final line's '\r', so a document of one empty line reads back as an
                // empty string.
                sb.Length--;
                return sb.ToString();
            }
            set
            {
                // Each piece has every '\r' removed and exactly one appended, so "a\r\nb" becomes
                // lines "a\r" and "b\r", and a trailing '\n' gives a final empty line. The old
                // Line objects are dropped, so breakpoints and save states start fresh.
                string[] splitLines = value.Split('\n');
                lines = new LinkedList<Line>();
                foreach (string s in splitLines)
                {
                    lines.AddLast(new Line(s.Replace("\r", "") + "\r"));
                }

                // The view goes back to the first line, and the cursor nodes are rebuilt on the new
                // lines, clamping the cursor into them.
                TopmostLine = 0;
                UpdatePointers();

                UpdateScrollbars();
                Invalidate();
            }
        }
        #endregion

        #region Cursor Management

        public Point CursorPos
        {
            get { return cursor; }
            set
            {
                if (value.Y != cursor.Y)
                { CursorY = value.Y; }
                if (value.X != cursor.X)
                { CursorX = value.X; }
            }
        }

        /// <summary>
        /// Stores the raw column, lets UpdatePointers clamp it to the line's last index (the '\r')
        /// and resolve currentChar, then marks the line so its cached caret cell is rebuilt.
        /// </summary>
        private int CursorX
        {
            get { return cursor.X; }
            set
            {
                cursor.X = value;

                UpdatePointers();

                if (currentLine != null)
                { currentLine.Value.NeedsHighlighting = true; }
            }
        }
        private int CursorY
        {
            get { return cursor.Y; }
            set
            {
                int old = cursor.Y;
                cursor.Y = value;

                // UpdatePointers clamps cursor.Y here, so the walk below uses the clamped row: a
                // negative value becomes 0 and a row past the end becomes the last line.
                UpdatePointers();

                if (currentLine != null)
                {
                    currentLine.Value.NeedsHighlighting = true;

                    // Mark the lines between the old and the new cursor line for rehighlighting
                    LinkedListNode<Line> walker = currentLine;
                    // The walk starts at the new cursor line and steps toward the old one, one
                    // step more than the row distance, so moving from row 2 to row 5 marks rows 4,
                    // 3, 2 and 1. It returns as soon as it runs off either end of the list.
                    if (cursor.Y > old)
                    {
                        for (int i = old; i <= cursor.Y; i++)
                        {
                            walker = walker.Previous;
                            if (walker == null)
                            { return; }
                            walker.Value.NeedsHighlighting = true;
                        }

                    }
                    else if (cursor.Y < old)
                    {
                        for (int i = cursor.Y; i <= old; i++)
                        {
                            walker = walker.Next;
                            if (walker == null)
                            { return; }
                            walker.Value.NeedsHighlighting = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Pixel x where the text area begins. To its left are the 16-pixel breakpoint strip, the
        /// five-digit line numbers and the one-cell save-state mark. With a cell width of 6 this is
        /// 6*6+24 = 60.
        /// </summary>
        private int leftmostGutter
        {
            get { return (int)(fontWidth * 6) + 24; }
        }

        /// <summary>
        /// Resolves the cursor and the anchor into list nodes by walking from the first line, then
        /// writes the clamped values back: a row stops at the last line and a column at the line's
        /// last character, its '\r'. In a two-line document whose second line is "ab\r", (50, 3)
        /// becomes (2, 1). It has to run after any edit that removes or moves nodes, because the
        /// node fields keep pointing at whatever they held before.
        /// </summary>
        private void UpdatePointers()
        {
            // Do the cursor
            int i = 0;
            currentLine = lines.First;
            for (; i < cursor.Y && currentLine != null && currentLine.Next != null; i++)
            { currentLine = currentLine.Next; }
            cursor.Y = i;
            i = 0;
            if (currentLine != null)
            {
                currentChar = currentLine.Value.Characters.First;
                for (; i < cursor.X && currentChar != null && currentChar.Next != null; i++)
                { currentChar = currentChar.Next; }
                cursor.X = i;
            }

            // Do the selection marker
            i = 0;
            selectedLine = lines.First;
            for (; i < selectionCursorPos.Y && selectedLine != null && selectedLine.Next != null; i++)
            { selectedLine = selectedLine.Next; }
            selectionCursorPos.Y = i;
            i = 0;
            if (selectedLine != null)
            {
                selectedChar = selectedLine.Value.Characters.First;
                for (; i < selectionCursorPos.X && selectedChar != null && selectedChar.Next != null; i++)
                { selectedChar = selectedChar.Next; }
                selectionCursorPos.X = i;
            }
        }

        /// <summary>
        /// Whole rows that fit the client height, truncated, so a partly shown bottom row does not
        /// count: a height of 200 with rows of 15 gives 13.
        /// </summary>
        private int visibleLines
        {
            get { return (int)(ClientSize.Height / fontHeight); }
        }

        /// <summary>
        /// Scrolls only as far as needed to keep the cursor row between the top row and the
        /// second-to-last visible row. With 20 visible rows, the top at 0 and the cursor on row 25,
        /// the top becomes 25 - 20 + 2 = 7, which puts the cursor on the 19th visible row.
        /// </summary>
        public void JumpToCursor()
        {
            if (CursorY < topmostLine)
            { TopmostLine = CursorY; }
            else if (CursorY > topmostLine + visibleLines - 2)
            { TopmostLine = CursorY - visibleLines + 2; }
            UpdateScrollbars();
        }
        #endregion

        #region Editing operations (Insert, Cut, Paste)

        /// <summary>
        /// Re-resolves only when a node is null; non-null nodes are trusted as they are, so code
        /// that has just removed nodes near the cursor calls UpdatePointers or a cursor setter
        /// itself.
        /// </summary>
        private void CheckUpdatedPointers()
        {
            if (currentChar == null || currentLine == null || selectedChar == null || selectedLine == null)
            { UpdatePointers(); }
        }

        /// <summary>
        /// Applies typed or pasted text one character at a time: any selection is deleted first,
        /// '\b' deletes backward, '\r', '\n' or "\r\n" splits the line, and anything else is
        /// inserted before the cursor character. Afterwards the selection is collapsed onto the
        /// cursor, the view is scrolled to it and the control repaints.
        /// </summary>
        public void InsertTextAtCursor(string toInsert)
        {
            ClearSelection();
            CheckUpdatedPointers();
            currentLine.Value.NeedsHighlighting = true;

            // Handle \rs from pasted text
            while (toInsert.Contains("\r\r"))
            { toInsert = toInsert.Replace("\r\r", "\r"); }

            // Insert
            char last = '\0';
            // Runs of '\r' were collapsed just above, so "a\r\r\nb" becomes "a\r\nb" and yields
            // one line break, not two. The variable last lets the '\n' case recognise the pair.
            foreach (char c in toInsert)
            {
                switch (c)
                {
                    // At column 0 the line is merged into the one above; otherwise the character
                    // left of the cursor is removed. Merging lines "ab\r" and "cd\r" with the
                    // cursor at (0, 1): the cursor moves up, "ab" loses its '\r', the cursor goes
                    // to index 1, "cd\r" is appended, the cursor steps to index 2 ('c') and the
                    // old line object is removed.
                    case '\b':
                        CheckUpdatedPointers();
                        if (currentChar.Previous == null)
                        {
                            if (currentLine == lines.First)
                            { break; }
                            Line merged = currentLine.Value;
                            CursorY--;
                            currentLine.Value.Characters.RemoveLast();
                            CursorX = currentLine.Value.Characters.Count-1;
                            // When the line above held only '\r', removing it leaves that line
                            // empty, currentChar becomes null and the cursor sits at column 0,
                            // which is already where the appended text begins, so no step is
                            // taken.
                            bool lineEnd = currentChar == null;
                            foreach (char d in merged.Characters)
                            { currentLine.Value.Characters.AddLast(d); }
                            if (!lineEnd)
                            { CursorX++; }
                            // Removes by value; Line has no equality override, so this matches the
                            // very object that was merged away.
                            lines.Remove(merged);
                        }
                        else
                        {
                            currentLine.Value.Characters.Remove(currentChar.Previous);
                            // The removed node was the one before currentChar, so currentChar is
                            // still in the list; the setter re-resolves it at the smaller index.
                            CursorX--;
                        }
                        currentLine.Value.State = Line.SaveState.Dirty;
                        break;
                    case '\r':
                        goto case '\n';
                    case '\n':
                        // A '\n' directly after '\r' is skipped, so "\r\n" gives one break, while
                        // a lone '\r' or '\n' gives one each.
                        if (!(c == '\n' && last == '\r'))
                        {
                            // The new line takes every character from the cursor to the end, '\r'
                            // included; the current line is then cut back to before the cursor and
                            // given a fresh '\r'. "abcd\r" with the cursor on 'c' becomes "ab\r"
                            // and "cd\r", and the cursor moves to column 0 of the new row.
                            Line newLine = new Line();
                            for (LinkedListNode<char> n = currentChar; n != null; n = n.Next)
                            { newLine.Characters.AddLast(n.Value); }
                            while (currentLine.Value.Characters.Last != currentChar)
                            { currentLine.Value.Characters.RemoveLast(); }
                            currentLine.Value.Characters.RemoveLast();
                            currentLine.Value.Characters.AddLast('\r');
                            currentLine.Value.State = Line.SaveState.Dirty;
                            lines.AddAfter(currentLine, newLine);
                            CursorY++;
                            CursorX = 0;
                        }
                        break;
                    default:
                        // cursor.X is bumped directly instead of through CursorX: the new node
                        // goes before currentChar, so currentChar still points at the same
                        // character, now one index further right, and no re-walk is needed.
                        currentLine.Value.Characters.AddBefore(currentChar, c);
                        currentLine.Value.State = Line.SaveState.Dirty;
                        cursor.X++;
                        break;
                }
                last = c;
            }
            // Collapsing the selection through the setter also marks the rows it passes for
            // rehighlighting.
            this.SelectionCursorPos = CursorPos;
            this.JumpToCursor();
            currentLine.Value.NeedsHighlighting = true;
            Invalidate();
        }

        /// <summary>
        /// Pastes the current clipboard onto the code at current position
        /// </summary>
        public void Paste()
        {
            // Clipboard text takes the same path as typing, so it replaces any selection and its
            // line breaks split lines.
            InsertTextAtCursor(Clipboard.GetText());
        }

        /// <summary>
        /// Copies the current selection to the clipboard
        /// </summary>
        public void Copy()
        {
            // Nothing is copied when the selection is empty.
            string selectedText = this.SelectedText;
            if (selectedText.Length > 0)
            { Clipboard.SetText(selectedText); }
        }

        /// <summary>
        /// Cuts the current selection to the clipboard
        /// </summary>
        public void Cut()
        {
            // The text is read before ClearSelection deletes it, and nothing happens if the
            // selection is empty.
            string selectedText = this.SelectedText;
            if(selectedText.Length > 0)
            {
                ClearSelection();
                Clipboard.SetText(selectedText);
                Invalidate();
            }
        }

        #endregion

        #region Cursor Blinking
        /// <summary>
        /// CursorBlinkRequired tells the next Invalidate that this call is a blink, so the caret
        /// toggles instead of being forced on; with the cursor row unchanged that Invalidate
        /// usually repaints only the cursor row.
        /// </summary>
        void CursorBlinker_Tick(object sender, EventArgs e)
        {
            CursorBlinkRequired = true;
            CursorOn = !CursorOn;
            Invalidate();
        }
        #endregion

        #region Editing operations (text manipulation)
        /// <summary>
        /// "Unselects" the current selection and removes the chars selected
        /// Done by moving selectionCursorPos onto the cursor
        /// </summary>
        private void ClearSelection()
        {
            if (!HasSomethingSelected)
            { return; }

            CheckUpdatedPointers();

            // Set CursorPos to be before selectionPos
            if (this.CursorPos.Y > this.SelectionCursorPos.Y || (this.CursorPos.Y == this.SelectionCursorPos.Y && this.CursorPos.X > this.SelectionCursorPos.X))
            {
                // The fields are swapped directly, not through the setters, so no rows are marked
                // here; UpdatePointers then resolves both node pairs in the new order.
                Point oldPos = cursor;
                cursor = selectionCursorPos;
                selectionCursorPos = oldPos;
            }
            UpdatePointers();

            // On one line this removes characters from the cursor up to, but not including, the
            // anchor character. With "abcdef\r", cursor 1 and anchor 4, 'c' and 'd' go and then
            // 'b', leaving "aef\r" with the cursor on 'e'.
            if (selectedLine == currentLine)
            {
                while (currentChar.Next != selectedChar)
                {
                    currentLine.Value.Characters.Remove(currentChar.Next);
                }
                currentLine.Value.Characters.Remove(currentChar);
            }
            else
            {
                while (currentChar.Next != null)
                {
                    currentLine.Value.Characters.Remove(currentChar.Next);
                }
                currentLine.Value.Characters.Remove(currentChar);

                while (selectedChar.Previous != null)
                {
                    selectedLine.Value.Characters.Remove(selectedChar.Previous);
                }

                while (selectedChar != null)
                {
                    currentLine.Value.Characters.AddLast(selectedChar.Value);
                    selectedChar = selectedChar.Next;
                }

                // The rows after the cursor line, up to and including the anchor line, are
                // collected first and removed afterwards, because a removed node no longer links
                // to its Next; in the example rows 1 and 2 go.
                currentLine = currentLine.Next;
                List<LinkedListNode<Line>> removals = new List<LinkedListNode<Line>>();
                for (int i = cursor.Y; i < selectionCursorPos.Y; i++)
                {
                    removals.Add(currentLine);
                    currentLine = currentLine.Next;
                }

                foreach (LinkedListNode<Line> n in removals)
                {
                    lines.Remove(n);
                }
            }

            // Setting the anchor onto the cursor through the setter marks the rows the selection
            // covered; the joined line is marked dirty.
            SelectionCursorPos = CursorPos;
            UpdatePointers();
            currentLine.Value.State = Line.SaveState.Dirty;
        }
        #endregion

        #region Key input
        /// <summary>
        /// The anchor goes onto the last line's '\r', so the selection covers every character
        /// except the final break. The field is set directly because every line has already been
        /// marked for rehighlighting.
        /// </summary>
        public void SelectAll()
        {
            foreach (Line l in lines)
            { l.NeedsHighlighting = true; }
            CursorPos = new Point(0, 0);
            selectionCursorPos = new Point(lines.Last.Value.Characters.Count - 1, lines.Count - 1);
            UpdatePointers();
            InvalidateAll();
        }
        #endregion

        #region Key Pressing
        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            // Each typed char, including '\b', '\t' and the line breaks, goes through
            // InsertTextAtCursor. Other control chars, such as Escape or an unhandled Ctrl+letter,
            // are not text and are dropped. Keys that ProcessCmdKey handles never reach this point.
            if (!char.IsControl(e.KeyChar) || "\b\t\r\n".IndexOf(e.KeyChar) >= 0)
            { InsertTextAtCursor(e.KeyChar.ToString()); }
            base.OnKeyPress(e);
        }

        /// <summary>
        /// Runs before KeyPress; returning true consumes the key, while keys passed to
        /// base.ProcessCmdKey go on to produce KeyPress characters. Ctrl combinations are checked
        /// first, then Shift ones, then plain keys, and a key not consumed at one stage falls to
        /// the next. CursorOn is set so the caret shows solid while keys are pressed.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            CursorOn = true;
            // keyData combines modifier flags with the key code; masking with Keys.KeyCode strips
            // the modifiers so the switches compare plain keys.
            bool control = (keyData & Keys.Control) == Keys.Control;
            bool shift = (keyData & Keys.Shift) == Keys.Shift;
            Keys key = keyData & Keys.KeyCode;

            // CTRL
            if (control)
            {
                switch (key)
                {
                    // Ignore; apparently duplicate key codes
                    case Keys.Select:
                    case Keys.Print:
                    case Keys.Execute:
                    case Keys.Snapshot:
                        // break leaves these keys to the later switches, which hand them to
                        // base.ProcessCmdKey.
                        break;

                    // Ctrl+B and Ctrl+W are consumed here, so no control char is typed after them.
                    case Keys.B:
                        goto case Keys.W;
                    case Keys.W:
                        return true;


                    case Keys.Insert:
                        goto case Keys.C;
                    case Keys.C:
                        Copy();
                        return true;


                    case Keys.V:
                        Paste();
                        return true;


                    // Ctrl+Up and Ctrl+Down scroll the view by one row while the cursor stays
                    // where it is; the scrollbar is not updated here.
                    case Keys.Up:
                        TopmostLine--;
                        Invalidate();
                        return true;


                    case Keys.Down:
                        TopmostLine++;
                        Invalidate();
                        return true;


                    case Keys.A:
                        SelectAll();
                        return true;


                    case Keys.X:
                        Cut();
                        return true;

                    // Word-left: at a line start it wraps to the previous line's end; otherwise it
                    // skips whitespace to the left, then runs back to the start of the word. On
                    // "foo  bar\r", from 'r' (7) it stops at 'b' (5); from 5 it passes the spaces
                    // to 3, then stops at 0. Each MoveCursorLeft re-resolves currentChar, which
                    // the loop conditions read.
                    case Keys.Left:
                        UpdatePointers();
                        // Move to start of whitespace
                        if (currentChar.Previous == null)
                        { MoveCursorLeft(); }
                        else
                        {
                            while (currentChar.Previous != null && IsWhitespace(currentChar.Previous.Value))
                            { MoveCursorLeft(); }

                            // Move to start of word
                            while (!(currentChar == null || currentChar.Previous == null || IsWhitespace(currentChar.Previous.Value)))
                            { MoveCursorLeft(); }
                        }

                        // Without Shift the anchor follows the cursor, collapsing any selection;
                        // with Shift the anchor stays and the selection grows. The other motion
                        // keys below follow the same rule.
                        if (!shift)
                        { SelectionCursorPos = CursorPos; }
                        Invalidate();
                        return true;



                    // Word-right: on a line's '\r' it wraps to the start of the next line;
                    // otherwise it skips whitespace, stopping at the document's final '\r', then
                    // moves to the next whitespace character, which may be the '\r'. On "foo
                    // bar\r", from 0 it stops at the space at 3; from 3 it passes to 'b' at 5 and
                    // stops at the '\r' at 8.
                    case Keys.Right:
                        UpdatePointers();
                        // Move to end of whitespace
                        if (currentChar.Next == null)
                        { MoveCursorRight(); }
                        else
                        {
                            while (IsWhitespace(currentChar.Value) && !(currentChar.Next == null && CursorY == lines.Count - 1))
                            { MoveCursorRight(); }

                            // Move to end of word
                            while (!IsWhitespace(currentChar.Value))
                            { MoveCursorRight(); }
                        }

                        if (!shift)
                        { SelectionCursorPos = CursorPos; }
                        Invalidate();
                        return true;
                }
            }

            // SHIFT
            if (shift)
            {
                switch (key)
                {
                    // Shift+Insert and Shift+Delete act as paste and cut.
                    case Keys.Insert:
                        Paste();
                        return true;

                    case Keys.Delete:
                        Cut();
                        return true;
                }
            }

            // Staying in line
            switch (key)
            {
                // Ctrl+Home also goes to the first row; X is set first and is still 0 after the
                // row change.
                case Keys.Home:
                    CheckUpdatedPointers();
                    CursorX = 0;
                    if (control)
                    { CursorY = 0; }

                    if (!shift)
                    { SelectionCursorPos = CursorPos; }
                    JumpToCursor();
                    Invalidate();
                    return true;



                // With Ctrl the row changes first, so the column is taken from the last line's
                // length; the column lands on the '\r', the line's last index.
                case Keys.End:
                    CheckUpdatedPointers();
                    if (control)
                    { CursorY = lines.Count - 1; }
                    CursorX = currentLine.Value.Characters.Count-1;
                    if (!shift)
                    { SelectionCursorPos = CursorPos; }
                    JumpToCursor();
                    Invalidate();
                    return true;



                case Keys.Left:
                    MoveCursorLeft();
                    if (!shift)
                    { SelectionCursorPos = CursorPos; }
                    Invalidate();
                    return true;


                case Keys.Right:
                    MoveCursorRight();
                    if (!shift)
                    { SelectionCursorPos = CursorPos; }
                    Invalidate();
                    return true;

                // At row 0, CursorY becomes -1 and UpdatePointers clamps it back to 0; Down past
                // the last line is clamped the same way, and the column is clamped to the new
                // line.
                case Keys.Up:
                    CursorY--;
                    if (!shift)
                    { SelectionCursorPos = CursorPos; }
                    JumpToCursor();
                    Invalidate();
                    return true;



                case Keys.Down:
                    CursorY++;
                    if (!shift)
                    { SelectionCursorPos = CursorPos; }
                    JumpToCursor();
                    Invalidate();
                    return true;

                // Page keys move by visibleLines rows and are clamped like the arrow keys.
                case Keys.PageUp:
                    CursorY -= visibleLines;
                    if (!shift)
                    { SelectionCursorPos = CursorPos; }
                    JumpToCursor();
                    Invalidate();
                    return true;

                case Keys.PageDown:
                    CursorY += visibleLines;
                    if (!shift)
                    { SelectionCursorPos = CursorPos; }
                    JumpToCursor();
                    Invalidate();
                    return true;

                case Keys.Delete:
                    if (HasSomethingSelected)
                    { ClearSelection(); }
                    else
                    {
                        UpdatePointers();
                        if (currentLine != null && currentChar != null)
                        {
                            // In the middle of a line, the char under the cursor is removed. At
                            // the '\r', the next line is joined by inserting its chars, its own
                            // '\r' included, before this '\r', which is then removed.
                            if (currentChar.Next != null)
                            {
                                // The node under the cursor is removed; the UpdatePointers call
                                // below resolves the character that slid into the same column. On
                                // the last line's '\r' neither branch runs, so nothing is deleted.
                                currentLine.Value.Characters.Remove(currentChar);
                                currentLine.Value.State = Line.SaveState.Dirty;
                            }
                            else if (cursor.Y != lines.Count - 1)
                            {
                                foreach (char c in currentLine.Next.Value.Characters)
                                {
                                    currentLine.Value.Characters.AddBefore(currentChar, c);
                                }
                                currentLine.Value.Characters.Remove(currentChar);
                                currentLine.Value.State = Line.SaveState.Dirty;
                                lines.Remove(currentLine.Next);
                            }

                            UpdatePointers();
                            if (currentLine != null)
                            { currentLine.Value.NeedsHighlighting = true; }
                        }
                    }
                    JumpToCursor();
                    Invalidate();
                    return true;


                // With no selection the key is passed on, so it arrives as a '\b' KeyPress and
                // InsertTextAtCursor deletes backward.
                case Keys.Back:
                    if (HasSomethingSelected)
                    {
                        ClearSelection();
                        JumpToCursor();
                        Invalidate();
                        return true;
                    }
                    else
                    {
                        goto default;
                    }
                // Tab is inserted and consumed here, so it does not move focus to another control.
                case Keys.Tab:
                    InsertTextAtCursor("\t");
                    JumpToCursor();
                    Invalidate();
                    return true;
                // Unhandled keys go to the base class; printable keys come back as KeyPress
                // characters.
                default:
                    return base.ProcessCmdKey(ref msg, keyData);

            }



        }

        /// <summary>
        /// Space, tab, '\r' and '\n' count as whitespace, so the word motions treat the '\r' ending
        /// each line as a word boundary.
        /// </summary>
        private bool IsWhitespace(char c)
        {
            switch(c)
            {
                case ' ':
                    goto case '\t';
                case '\t':
                    goto case '\n';
                case '\r':
                    goto case '\n';
                case '\n':
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Moves the cursor one character left, wrapping to the end of the previous line
        /// </summary>
        private void MoveCursorLeft()
        {
            CheckUpdatedPointers();
            if (CursorX == 0)
            {
                if (CursorY == 0)
                { return; }
                // CursorY is decremented first so that currentLine is already the previous line
                // when its '\r' index is read; at (0, 0) nothing moves.
                CursorY--;
                CursorX = currentLine.Value.Characters.Count - 1;
            }
            else
            { CursorX--; }
            JumpToCursor();
        }
        /// <summary>
        /// Moves one character right; on a line's '\r' it goes to the start of the next line, and
        /// on the last line's '\r' it stays put.
        /// </summary>
        private void MoveCursorRight()
        {
            CheckUpdatedPointers();
            if (CursorX == currentLine.Value.Characters.Count - 1)
            {
                if (CursorY == lines.Count - 1)
                { return; }
                CursorY++;
                CursorX = 0;
            }
            else
            { CursorX++; }
            JumpToCursor();
        }
        #endregion

        #region Client Key State Reading
        /// <summary>
        /// Ctrl and Shift state is tracked here for the mouse handlers: CtrlPressed switches the
        /// wheel to zoom and ShiftPressed makes a click extend the selection.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.ControlKey)
            { CtrlPressed = true; }
            if (e.KeyCode == Keys.ShiftKey)
            { ShiftPressed = true; }
            base.OnKeyDown(e);
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.ControlKey)
            { CtrlPressed = false; }
            if (e.KeyCode == Keys.ShiftKey)
            { ShiftPressed = false; }
            base.OnKeyUp(e);
        }
        #endregion

        #region Saving
        /// <summary>
        /// Marks all lines as unedited and repaints
        /// </summary>
        public void MarkAllUnedited()
        {
            // The mark column is drawn from State on every paint, outside the row caches, so a
            // full repaint is enough and no rehighlighting is needed.
            foreach (Line l in lines)
            { l.State = Line.SaveState.Unedited; }
            InvalidateAll();
        }

        /// <summary>
        /// Marks dirty lines as saved and repaints
        /// </summary>
        public void MarkDirtyAsSaved()
        {
            // Only Dirty lines become Saved; Unedited lines stay Unedited.
            foreach (Line l in lines)
            {
                if (l.State == Line.SaveState.Dirty)
                { l.State = Line.SaveState.Saved; }
            }
            InvalidateAll();
        }
        #endregion

        #region Mouse
        private void CreateFlippedMouse() { }

        /// <summary>
        /// Converts a pixel point to (column, row) in two steps: pixel x to drawn cell column, then
        /// cell column to character index through the row's CharacterXPos. With cells of 6, gutter
        /// 60 and no scroll, x = 70 gives (70-60-3-1)/6 = 1. On a row "\tab\r" with tab width 8 the
        /// characters start at cells 0, 8, 9 and 10, so cell 9 counts two characters and yields
        /// index 2, 'b'.
        /// </summary>
        private Point GetCursorPosFromPoint(Point p)
        {
            int x = (int)((p.X - leftmostGutter - fontWidth/2 - 1) / fontWidth) + HScroller.Value;
            int y = (int)(p.Y / fontHeight);

            // The row walk stops at the last line, but the row returned is y plus topmostLine,
            // unclamped; the CursorPos setter clamps it. The column is capped at the row's '\r'
            // index.
            LinkedListNode<Line> l = topmostLineNode;
            for (int i = 0; i < y; i++)
            {
                if (l != null && l.Next != null)
                { l = l.Next; }
            }
            if (l != null)
            {
                int count = 0;
                foreach (int j in l.Value.CharacterXPos)
                {
                    if (j >= x)
                    { break; }
                    count++;
                }
                return new Point(Math.Min(count, l.Value.Characters.Count-1), y + topmostLine);
            }
            return new Point(x, y + topmostLine);
        }

        /// <summary>
        /// The click's x picks a zone: under 16 pixels the breakpoint strip, up to leftmostGutter
        /// the line-number gutter, and beyond that the text. The cursor moves to the clicked row
        /// and column first, so a breakpoint toggle or line selection acts on that row.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            bool mark = e.X < leftmostGutter && e.X > 16;
            bool breakpoint = e.X < 16;

            CursorPos = GetCursorPosFromPoint(new Point(e.X, e.Y));
            this.UpdatePointers();
            CursorOn = true;
            JumpToCursor();

            // Toggling a breakpoint collapses the selection and marks the row, because breakpoint
            // text colours are baked into the row cache.
            if (breakpoint)
            {
                this.SelectionCursorPos = this.CursorPos;
                Line l = currentLine.Value;
                l.IsBreakpoint = !l.IsBreakpoint;
                currentLine.Value.NeedsHighlighting = true;
                Invalidate();
            }
            else
            {
                // With Shift held the anchor stays, so the click extends the selection to the new
                // cursor.
                if (!ShiftPressed)
                {
                    SelectionCursorPos = CursorPos;

                    // Select whole line
                    if (mark)
                    {
                        SelectionCursorPos = new Point(0, SelectionCursorPos.Y);
                        UpdatePointers();
                        // A gutter click selects from column 0 of the clicked line to column 0 of
                        // the next one. On the last line there is no next row, so the selection
                        // ends at the end of the line.
                        if (CursorPos.Y == lines.Count - 1)
                        { CursorX = currentLine.Value.Characters.Count - 1; }
                        else
                        { CursorPos = new Point(0, CursorPos.Y + 1); }
                    }
                    UpdatePointers();
                }
                InvalidateAll();
            }

            base.OnMouseDown(e);
        }


        /// <summary>
        /// Sets the mouse pointer shape by zone. Dragging with the left button outside the
        /// breakpoint strip moves the cursor while the anchor stays, extending the selection.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            bool mark = e.X < leftmostGutter && e.X > 16;
            bool breakpoint = e.X < 16;

            if (mark)
            { this.Cursor = Cursors.Default; }
            else if (breakpoint)
            { this.Cursor = Cursors.Hand; }
            else
            { this.Cursor = Cursors.IBeam; }


            if (!breakpoint && (e.Button & MouseButtons.Left) == MouseButtons.Left)
            {
                #region Find Changes And Do Them
                int oldY = CursorPos.Y;
                // In the gutter the drag selects whole lines. Above or on the anchor row, the
                // cursor goes to column 0 of the pointed row and the anchor to its own line's
                // '\r'. Below it, the cursor goes to the start of the next row (or the end of the
                // last line) and the anchor to column 0, so the anchor line is fully included
                // either way.
                if (mark)
                {
                    CursorX = 0;
                    Point destPos = GetCursorPosFromPoint(new Point(e.X, e.Y));
                    // If going up, treat it like you're going down
                    if (CursorPos.Y <= SelectionCursorPos.Y)
                    {
                        CursorY = destPos.Y;
                        selectionCursorPos.X = selectedLine.Value.Characters.Count - 1;
                    }
                    else
                    {
                        if (destPos.Y == lines.Count - 1)
                        {
                            CursorY = destPos.Y;
                            CursorX = currentLine.Value.Characters.Count - 1;
                        }
                        else
                        { CursorY = destPos.Y + 1; }
                        selectionCursorPos.X = 0;
                    }

                }
                else
                {
                    CursorPos = GetCursorPosFromPoint(new Point(e.X, e.Y));
                }
                JumpToCursor();
                #endregion

                #region Optimise Invalidation
                // Repaints a band of rows spanning the old and new cursor rows, using the top row
                // after JumpToCursor. With old row 5, new row 8 and top row 2: from 4, to 9, so
                // the band starts 2 rows down and is 5 rows tall, covering rows 4 to 8.
                // base.Invalidate is called directly, skipping the override's snapshot.
                Rectangle invRect = this.ClientRectangle;
                int from = Math.Min(oldY, CursorY) - 1;
                int to = Math.Max(oldY, CursorY) + 1;
                invRect.Height = FontHeight * (to - from);
                invRect.Y = (from - topmostLine) * FontHeight;
                base.Invalidate(invRect);
                #endregion

            }
        }
        #endregion

        #region Rendering and Invalidation
        /// <summary>
        /// Only rows on screen are marked; rows scrolled in later keep their caches until something
        /// else marks them.
        /// </summary>
        private void RehighlightAndInvalidateAll()
        {
            LinkedListNode<Line> l = topmostLineNode;
            for (int i = visibleLines; l != null && i > 0; l = l.Next, i--)
            { l.Value.NeedsHighlighting = true; }

            InvalidateAll();
        }

        /// <summary>
        /// lastTopLine of -1 cannot match topmostLine, which the TopmostLine setter keeps at 0 or
        /// above while there is a line, so the next Invalidate takes the whole client rectangle.
        /// </summary>
        private void InvalidateAll()
        {
            lastTopLine = -1;
            Invalidate();
        }

        /// <summary>
        /// Fixes flicker by only invalidating changed lines
        /// </summary>
        protected new void Invalidate()
        {
            // Handling cursor blinker off but something else prompted invalidate; give it a blink anyway
            if (!CursorBlinkRequired)
            { CursorOn = true; }
            else
            { CursorBlinkRequired = false; }
            // Declared with new, this hides Control.Invalidate() only for calls made through this
            // type; base.Invalidate(rect) calls, including the final one here, skip this
            // bookkeeping.
            Rectangle inv = this.ClientRectangle;
            // The partial repaint is valid only if the scroll position, the cursor row, the
            // selection anchor's row, the lines on either side and the horizontal offset are all the
            // same as at the last call. Any insert or delete around the cursor changes the neighbour
            // nodes, and a selection collapsing onto the cursor row moves the anchor, so both force
            // a full repaint.
            if (currentLine != null && lastTopLine == topmostLine && lastCursorY == cursor.Y && lastSelectionY == selectionCursorPos.Y && lineAbove == currentLine.Previous && lineBelow == currentLine.Next && HScroller.Value == lastHScroll)
            {
                // The region spans from the lower to the higher of the old and new cursor rows.
                // With the cursor moving from row 10 to 11, top row 5 and row height 15, the
                // region starts at y 75 and is 30 high.
                int top = Math.Min(cursor.Y, lastCursorY);
                int bottom = Math.Max(cursor.Y, lastCursorY);
                inv.Y = (int)((top - topmostLine) * fontHeight);
                inv.Height = (int)(fontHeight * (bottom - top + 1));
            }

            // The snapshot is taken on every call, so the next call compares against the state of
            // this repaint.
            lastTopLine = topmostLine;
            lastCursorY = cursor.Y;
            lastSelectionY = selectionCursorPos.Y;
            lastHScroll = HScroller.Value;
            if (currentLine != null)
            {
                lineAbove = currentLine.Previous;
                lineBelow = currentLine.Next;
            }
            base.Invalidate(inv);
        }

        /// <summary>
        /// Gets or sets where the select marker is
        /// </summary>
        public Point SelectionCursorPos
        {
            get { return selectionCursorPos; }
            set
            {
                // UpdatePointers runs before the new Y is stored, so currentLine is the cursor's
                // line and the walk starts there, stepping one more time than the row distance. In
                // the common collapse, SelectionCursorPos = CursorPos with the old anchor on row 3
                // and the cursor on row 7, it marks rows 6 down to 2, covering the old selection.
                // The anchor Y is stored unclamped, and selectedLine and selectedChar follow it
                // only after the X branch or a later UpdatePointers.
                if (value.Y != selectionCursorPos.Y)
                {
                    // Store the old position and set UpdatePointers to veto unwanted highlighting lines
                    int oldY = selectionCursorPos.Y;
                    this.UpdatePointers();

                    selectionCursorPos.Y = value.Y;

                    if (currentLine != null)
                    {
                        currentLine.Value.NeedsHighlighting = true;
                        // Like the cursor line Y set, try to limit the overhead of char update checking...
                        LinkedListNode<Line> walker = currentLine;
                        if (selectionCursorPos.Y > oldY)
                        {
                            for (int i = oldY; i <= selectionCursorPos.Y; i++)
                            {
                                walker = walker.Previous;
                                if (walker == null)
                                { break; }
                                walker.Value.NeedsHighlighting = true;
                            }

                        }
                        else if (selectionCursorPos.Y < oldY)
                        {
                            for (int i = selectionCursorPos.Y; i <= oldY; i++)
                            {
                                walker = walker.Next;
                                if (walker == null)
                                { break; }
                                walker.Value.NeedsHighlighting = true;
                            }
                        }
                    }
                }
                // The column is stored, then UpdatePointers clamps it to the anchor line's last
                // index and resolves selectedChar; only the cursor's line is marked.
                if (value.X != selectionCursorPos.X)
                {
                    selectionCursorPos.X = value.X;
                    UpdatePointers();
                    if (currentLine != null)
                    { currentLine.Value.NeedsHighlighting = true; }
                }
            }
        }

        /// <summary>
        /// Handles the OnPaint event, invalidating the textbox
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            // Draws each row within the clip: line number, save-state mark, row background,
            // selection rectangle and text cells. A row's cells, colours, selection span and caret
            // cell are rebuilt first if it is marked. Text cell i is drawn at leftmostGutter + (i
            // - HScroller.Value + 1) * fontWidth.
            Graphics g = e.Graphics;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;

            // Clip region
            int clipTop = (int)(e.ClipRectangle.Top / fontHeight * fontHeight);
            // clipBottom lies one row height below the clip's bottom edge. Rows are walked from
            // the top row regardless, so y and position stay in step with the list, and only rows
            // whose top reaches clipTop are drawn.
            int clipBottom = (int)((e.ClipRectangle.Bottom / fontHeight + 1) * fontHeight);

            // leftmostLine is the divider at the edge of the text area; rightmostLine, one cell to
            // its left, is the x of the save-state mark column.
            float leftmostLine = leftmostGutter;
            float rightmostLine = leftmostGutter - fontWidth;

            // The 16-pixel breakpoint strip takes the control colour on each paint.
            g.FillRectangle(SystemBrushes.Control, 0, 0, 16, this.ClientSize.Height);
            // Background of the rows, made once for this paint and disposed at its end.
            SolidBrush backColourBrush = new SolidBrush(this.BackColor);

            LinkedListNode<Line> l = topmostLineNode;
            float y = 0;
            int position = topmostLine;
            string[] lineChars = null;
            Brush[] characterColours = null;
            while (y < clipBottom && l != null)
            {
                // Only draw changed lines
                if (y >= clipTop)
                {
                    // Line numbers are drawn one digit per cell from the right: row index 12
                    // becomes "   13", so '3' lands 3 cells left of leftmostGutter, '1' one cell
                    // further left, and the padding spaces beyond that. Drawing each character on
                    // its own keeps the digits on the cell grid whatever the font's digit widths.
                    string printedLine = (position + 1).ToString().PadLeft(5, ' ');
                    float xPos = leftmostGutter - fontWidth * 3;
                    for (int i = 4; i >= 0; i--)
                    {
                        g.DrawString(printedLine[i].ToString(), this.Font, lineNumberBrush, xPos, y);
                        xPos -= fontWidth;
                    }

                    Line line = l.Value;

                    // Draw the code done line-by-line
                    float x = leftmostGutter;


                    #region Selection checks
                    // highlightStart and highlightEnd are character indexes of this row's part of
                    // the selection, -1 when it has none; highlightEndMod is 2 when the selection
                    // runs on past this row, so the span reaches one cell further to cover the
                    // line break.
                    int charCount = 0;
                    int highlightStart = -1;
                    int highlightEnd = -1;
                    int highlightEndMod = 1;
                    // The cases follow where the cursor and anchor rows sit relative to this row.
                    // On the cursor row the span runs between cursor and anchor, to the line end,
                    // or from its start. On a row strictly between them it covers the whole line.
                    // On a row outside both, highlightStart stays -1 and nothing is selected.
                    if (cursor.X != selectionCursorPos.X || cursor.Y != selectionCursorPos.Y)
                    {
                        if (cursor.Y == position)
                        {
                            if (selectionCursorPos.Y == position)
                            {
                                highlightStart = Math.Min(selectionCursorPos.X, cursor.X);
                                highlightEnd = Math.Max(selectionCursorPos.X, cursor.X);
                            }
                            else if (selectionCursorPos.Y > position)
                            {
                                highlightStart = cursor.X;
                                highlightEnd = line.Characters.Count - 1;
                                highlightEndMod = 2;
                            }
                            else
                            {
                                highlightStart = 0;
                                highlightEnd = cursor.X;
                            }
                        }
                        else if (cursor.Y > position)
                        {
                            if (selectionCursorPos.Y <= position)
                            {
                                highlightStart = selectionCursorPos.Y == position ? selectionCursorPos.X : 0;
                                highlightEnd = line.Characters.Count - 1;
                            }
                            highlightEndMod = 2;
                        }
                        else if (selectionCursorPos.Y >= position)
                        {
                            highlightStart = 0;
                            if (selectionCursorPos.Y == position)
                            { highlightEnd = selectionCursorPos.X; }
                            else
                            {
                                highlightEnd = line.Characters.Count - 1;
                                highlightEndMod = 2;
                            }
                        }
                    }
                    #endregion
                    #region char lists
                    Brush defaultColour = Brushes.Black; // so that after strings, don't need to redefine next char
                    Brush colour = defaultColour;
                    // The syntax state is declared per row, so strings and comments never carry
                    // over to the next line.
                    bool incomment = false;
                    bool inquotes = false;
                    bool inescape = false;
                    char quotetype = ' ';
                    #endregion
                    #region Breakpoints
                    Brush textColour = defaultColour;
                    if (line.IsBreakpoint)
                    { textColour = breakpointHighlightText; }
                    #endregion

                    int c = 0;
                    // Only marked rows are rebuilt, and the selection span and caret cell found
                    // above are cached with them, which is why cursor and selection changes mark
                    // rows rather than relying on a repaint alone.
                    if (line.NeedsHighlighting)
                    {
                        List<string> lineChar = new List<string>(256);
                        List<Brush> characterColour = new List<Brush>(256);
                        List<int> charXPos = new List<int>();

                        // charCount counts drawn cells while c counts characters; they differ once
                        // a tab has been expanded.
                        line.NeedsHighlighting = false;
                        line.AnyHighlighted = false;
                        foreach (char ch in line.Characters)
                        {
                            if (position == cursor.Y && c == cursor.X)
                            { line.CursorXPos = charCount; }

                            // Highlighting here as it's where it's the first one to be needed
                            int detectedHighlight = 0;
                            // DrawHighlightStart adds one because text cell k is drawn one cell
                            // right of its index; DrawHighlightEnd adds highlightEndMod, so the
                            // rectangle reaches the end character's cell, or one past it when the
                            // selection continues.
                            if (c == highlightStart)
                            {
                                line.DrawHighlightStart = charCount + 1;
                                line.AmHighlighted = true;
                                detectedHighlight++;
                            }

                            if (c == highlightEnd)
                            {
                                line.DrawHighlightEnd = charCount + highlightEndMod;
                                line.AmHighlighted = false;
                                detectedHighlight++;
                            }
                            // When start and end fall on the same character, AmHighlighted ends up
                            // false. With highlightEndMod 2 that happens on an empty line ("\r")
                            // inside a multi-line selection, and the check below still marks the
                            // row so its break cell is drawn selected, from cell 1 to 2.
                            line.AnyHighlighted |= line.AmHighlighted;

                            // Only highlight first character if after end
                            if (detectedHighlight == 2 && highlightEndMod == 2)
                            { line.AnyHighlighted = true; }

                            // Syntax highlight
                            charXPos.Add(charCount);
                            switch (ch)
                            {
                                case '\t':
                                    // A tab expands to the next multiple of TabWidth cells: from
                                    // cell 3 with width 8 it fills 5 cells, from cell 8 a full 8.
                                    // The TabWidth setter refuses values of zero or less, which
                                    // keeps this division defined.
                                    int tabDistance = (((charCount / TabWidth) + 1) * TabWidth) - charCount;
                                    for (int i = 0; i < tabDistance; i++)
                                    {
                                        lineChar.Add(!drawWhitespaceGlyphs ? " " : "·");
                                        characterColour.Add(line.IsBreakpoint ? textColour : Brushes.Green);
                                        charCount++;
                                    }

                                    break;
                                // The line break gets one green cell and bypasses the selection
                                // colour and the syntax state.
                                case '\r':
                                    lineChar.Add(!drawWhitespaceGlyphs ? " " : "↩");
                                    characterColour.Add(Brushes.Green);
                                    break;
                                default:
                                    // Inside a comment the colour stays green for the rest of the
                                    // row. Inside quotes it stays maroon, and a backslash toggles
                                    // an escape flag so that "\\" does not escape the next quote.
                                    // Only a matching unescaped quote ends the string, and that
                                    // closing quote is still drawn in the string colour.
                                    if (!incomment)
                                    {
                                        if (inquotes)
                                        {
                                            if (ch == '\\')
                                            { inescape = !inescape; }
                                            else
                                            {
                                                if (ch == quotetype && !inescape)
                                                { inquotes = false; }
                                                inescape = false;
                                            }
                                        }
                                        else
                                        {
                                            colour = defaultColour;
                                            // Outside strings each character starts from the
                                            // default colour: ';' starts a comment to the end of
                                            // the row, ' or " starts a string of that quote type,
                                            // and the listed operator characters are coloured one
                                            // at a time, since the next character resets the
                                            // colour.
                                            switch (ch)
                                            {
                                                case ';':
                                                    incomment = true;
                                                    colour = Brushes.Green;
                                                    break;
                                                case '\'':
                                                    goto case '"';
                                                case '"':
                                                    inquotes = true;
                                                    quotetype = ch;
                                                    colour = Brushes.Maroon;
                                                    break;
                                                case '#':
                                                    goto case '>';
                                                case '$':
                                                    goto case '>';
                                                case '%':
                                                    goto case '>';
                                                case '&':
                                                    goto case '>';
                                                case '<':
                                                    goto case '>';
                                                case '=':
                                                    goto case '>';
                                                case '+':
                                                    goto case '>';
                                                case '-':
                                                    goto case '>';
                                                case '/':
                                                    goto case '>';
                                                case '*':
                                                    goto case '>';
                                                case '>':
                                                    colour = Brushes.Orange;
                                                    break;
                                            }
                                        }
                                    }
                                    lineChar.Add(ch.ToString());
                                    // Selected characters take the selection text brush chosen by
                                    // Focused at rebuild time, which is why focus changes
                                    // rehighlight rows; on breakpoint rows the breakpoint text
                                    // colour replaces the syntax colours.
                                    characterColour.Add(line.AmHighlighted ? (Focused ? highlightTextBrush : inactiveHighlightTextBrush) : (line.IsBreakpoint ? textColour : colour));
                                    charCount++;
                                    break;
                            }
                            c++;
                        }
                        line.CachedLineChars = lineChar.ToArray();
                        line.CachedCharacterColours = characterColour.ToArray();
                        line.CharacterXPos = charXPos.ToArray();
                    }
                    lineChars = line.CachedLineChars;
                    characterColours = line.CachedCharacterColours;


                    // Line saved state
                    g.FillRectangle(markColours[(int)line.State], rightmostLine, y, fontWidth, fontHeight);

                    // Line highlight
                    SolidBrush rowHighlight = backColourBrush;
                    // Breakpoint rows take priority over the current-row highlight, and the icon
                    // is drawn in the strip with its top 7 pixels above the middle of the row.
                    if (line.IsBreakpoint)
                    {
                        rowHighlight = breakpointHighlight;
                        g.DrawImage(BreakpointIcon, 1, (int)(y + (fontHeight / 2) - 7));
                    }
                    else if (position == cursor.Y)
                        rowHighlight = currentLineHighlight;

                    g.FillRectangle(rowHighlight, leftmostLine, y, ClientRectangle.Width, fontHeight);

                    if (line.AnyHighlighted)
                    {
                        // Shifts the highlight by the horizontal scroll, keeping the left edge at
                        // least one column in. The line's cached columns are left as they are.
                        int drawHighlightStart = Math.Max(1, line.DrawHighlightStart - HScroller.Value);
                        int drawHighlightEnd = line.DrawHighlightEnd - HScroller.Value;
                        g.FillRectangle(Focused ? highlightBrush : inactiveHighlightBrush, drawHighlightStart * fontWidth + leftmostGutter + 1, y, (drawHighlightEnd - drawHighlightStart) * fontWidth, FontHeight);
                    }

                    // Cells left of HScroller.Value are skipped. The caret is drawn one pixel
                    // inside the left edge of the cursor's cell, only while CursorOn is set, so a
                    // caret on a scrolled-off cell is not drawn.
                    for (int i = HScroller.Value; i < lineChars.Length; i++)
                    {
                        g.DrawString(lineChars[i], Font, characterColours[i], x += fontWidth, y);
                        if (CursorOn && position == cursor.Y && i == line.CursorXPos)
                        {
                            g.DrawLine(Pens.Black, x + 1, y, x + 1, y + FontHeight - 1);
                        }
                    }
                }
                l = l.Next;
                y += fontHeight;
                position++;
            }

            // The dividers are drawn after the rows so they sit on top of the row backgrounds.
            g.DrawLine(Pens.DarkGray, leftmostLine, 0, leftmostLine, ClientSize.Height);
            g.DrawLine(Pens.LightGray, rightmostLine, 0, rightmostLine, ClientSize.Height);
            backColourBrush.Dispose();
        }

        #endregion

        #region Events
        /// <summary>
        /// Characters typed while a scrollbar has focus are forwarded to the editor's own key
        /// handling.
        /// </summary>
        private void VScroller_KeyPress(object sender, KeyPressEventArgs e)
        {
            this.OnKeyPress(e);
        }

        private void HScroller_KeyPress(object sender, KeyPressEventArgs e)
        {
            OnKeyPress(e);
        }

        /// <summary>
        /// Every row shifts sideways, so a full repaint is forced.
        /// </summary>
        private void HScroller_Scroll(object sender, ScrollEventArgs e)
        {
            UpdateScrollbars();
            InvalidateAll();
        }

        /// <summary>
        /// When the top row has changed, Invalidate's snapshot check fails and the repaint covers
        /// the whole client area.
        /// </summary>
        private void VScroller_ValueChanged(object sender, EventArgs e)
        {
            TopmostLine = VScroller.Value;

            // Do an optimis-y invalidate, yo
            UpdateScrollbars();
            Invalidate();
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // Ctrl+wheel changes Font.Size by one per 120-unit notch, with a minimum of 1; integer
            // division drops partial notches. Setting Font runs OnFontChanged, which remeasures
            // the cells. Without Ctrl each 120-unit notch scrolls 120/40 = 3 rows, upward for a
            // positive delta.
            if (CtrlPressed)
            {
                Font = new Font(this.Font.FontFamily, Math.Max(1f, this.Font.Size + e.Delta/120), this.Font.Style);
                InvalidateAll();

            }
            else
            {
                TopmostLine -= e.Delta / 40;
                UpdateScrollbars();
                Invalidate();
            }
            base.OnMouseWheel(e);
        }
        #endregion

        #region Properties
        public int TabWidth
        {
            get { return tabWidth; }
            set
            {
                // Zero or negative widths are refused because OnPaint divides by the width to
                // place tab stops.
                if (value <= 0)
                {
                    throw new Exception("Tab width should be greater than 0.");
                }
                tabWidth = value;
                // Tabs are expanded into each line's cached cells, so every line is rebuilt.
                foreach (Line l in lines)
                { l.NeedsHighlighting = true; }
                InvalidateAll();
            }
        }

        public bool DrawWhitespaceGlyphs
        {
            get { return drawWhitespaceGlyphs; }
            set
            {
                if (drawWhitespaceGlyphs == value)
                { return; }
                drawWhitespaceGlyphs = value;
                // The glyphs live in each line's cached cells, so every line is rebuilt.
                foreach (Line l in lines)
                { l.NeedsHighlighting = true; }
                InvalidateAll();
            }
        }

        public Color LineNumbersColour
        {
            // The new brush is used at the next repaint; no repaint is requested here.
            get { return lineNumberBrush.Color; }
            set { lineNumberBrush = new SolidBrush(value); }
        }

        /// <summary>
        /// Gets or sets the background colour of selections
        /// </summary>
        public Color HighlightBackgroundColour
        {
            get { return highlightBrush.Color; }
            set { highlightBrush = new SolidBrush(value); }
        }

        /// <summary>
        /// Gets or sets the text colour of selections
        /// </summary>
        public Color HighlightTextColour
        {
            // This brush is baked into row caches when rows are rebuilt, so rows already cached
            // keep the old colour until they are marked again.
            get { return highlightTextBrush.Color; }
            set { highlightTextBrush = new SolidBrush(value); }
        }

        /// <summary>
        /// Gets or sets the background colour of selections when unfocused
        /// </summary>
        public Color InactiveHighlightBackgroundColour
        {
            get { return inactiveHighlightBrush.Color; }
            set { inactiveHighlightBrush = new SolidBrush(value); }
        }

        /// <summary>
        /// Gets or sets the text colour of selections when unfocused
        /// </summary>
        public Color InactiveHighlightTextColour
        {
            // Baked into row caches like the active selection text brush, so it takes effect on
            // rows as they are rebuilt.
            get { return inactiveHighlightTextBrush.Color; }
            set { inactiveHighlightTextBrush = new SolidBrush(value); }
        }

        /// <summary>
        /// Recalculates textbox metrics
        /// </summary>
        protected override void OnFontChanged(EventArgs e)
        {
            // Every character is drawn in a fixed cell: its width is the measured width of "M"
            // with typographic formatting, its height the font height but at least 13 pixels. Row
            // caches store cell columns, not pixels, so they stay valid across font changes;
            // Application.DoEvents processes pending messages before measuring.
            Application.DoEvents();
            Graphics g = CreateGraphics();
            g.PageUnit = GraphicsUnit.Pixel;
            fontWidth = g.MeasureString("M", this.Font, 100, StringFormat.GenericTypographic).Width;
            g.Dispose();
            fontHeight = Math.Max(13, this.Font.Height);
            base.OnFontChanged(e);
        }

        /// <summary>
        /// Walks from the earlier endpoint to the later one, joining lines with "\r\n" and leaving
        /// out each line's own '\r'. With "abc\r", "de\r", "fgh\r", cursor (1, 0) and anchor (2, 2)
        /// it gives "bc\r\nde\r\nfg"; on one line "abcdef\r" with columns 1 and 4 it gives "bcd".
        /// </summary>
        public string SelectedText
        {
            get
            {
                StringBuilder selection = new StringBuilder(lines.Count * 32);
                UpdatePointers();
                LinkedListNode<Line> minYLine = currentLine;
                LinkedListNode<char> minYChar = currentChar;
                LinkedListNode<Line> maxYLine = selectedLine;
                LinkedListNode<char> maxYChar = selectedChar;

                // If selection cursor is before cursor, swap
                if (this.SelectionCursorPos.Y < this.CursorPos.Y || (this.SelectionCursorPos.Y == this.CursorPos.Y && this.SelectionCursorPos.X < this.CursorPos.X))
                {
                    LinkedListNode<Line> temp = minYLine;
                    minYLine = maxYLine;
                    maxYLine = temp;
                    LinkedListNode<char> tempC = minYChar;
                    minYChar = maxYChar;
                    maxYChar = tempC;
                }
                // The first row contributes characters from the start node until the end node or
                // the '\r', whose Next is null and is therefore left out.
                while (minYChar.Next != null && minYChar != maxYChar)
                {
                    selection.Append(minYChar.Value);
                    minYChar = minYChar.Next;
                }

                bool first = true;
                // The first pass only skips the start row, already handled above; each row
                // strictly between the endpoints is appended whole after a "\r\n".
                while (minYLine.Next != null && (minYLine != maxYLine))
                {
                    if (first)
                    { first = false; }
                    else
                    {
                        selection.Append("\r\n");
                        foreach (char c in minYLine.Value.Characters)
                        {
                            if (c != '\r')
                            { selection.Append(c); }
                        }
                    }

                    minYLine = minYLine.Next;
                }

                // Add last line if in selection
                if (this.SelectionCursorPos.Y != this.CursorPos.Y)
                {
                    StringBuilder lastLine = new StringBuilder(maxYLine.Value.Characters.Count);
                    // The last row contributes the characters before the end node, gathered
                    // backward and inserted at the front.
                    maxYChar = maxYChar.Previous;
                    while (maxYChar != null)
                    {
                        lastLine.Insert(0, maxYChar.Value);
                        maxYChar = maxYChar.Previous;
                    }
                    selection.Append("\r\n");
                    selection.Append(lastLine);
                }
                
                return selection.ToString();
            }
        }

        /// <summary>
        /// There is a selection whenever the anchor and the cursor differ.
        /// </summary>
        private bool HasSomethingSelected
        { get { return CursorPos != SelectionCursorPos; } }

        /// <summary>
        /// Gets or sets marking unedited section colour
        /// </summary>
        public Color MarkUneditedColour
        {
            get { return markColours[(int)Line.SaveState.Unedited].Color; }
            set { markColours[(int)Line.SaveState.Unedited] = new SolidBrush(value); InvalidateAll(); }
        }

        /// <summary>
        /// Gets or sets marking dirty section colour
        /// </summary>
        public Color MarkDirtyColour
        {
            get { return markColours[(int)Line.SaveState.Dirty].Color; }
            set { markColours[(int)Line.SaveState.Dirty] = new SolidBrush(value); InvalidateAll(); }
        }

        /// <summary>
        /// Gets or sets marking saved section colour
        /// </summary>
        public Color MarkSavedColour
        {
            get { return markColours[(int)Line.SaveState.Saved].Color; }
            set { markColours[(int)Line.SaveState.Saved] = new SolidBrush(value); InvalidateAll(); }
        }

        /// <summary>
        /// Gets or sets the current-line highlight colour
        /// </summary>
        public Color LineHighlight
        {
            get { return currentLineHighlight.Color; }
            set { currentLineHighlight = new SolidBrush(value); }
        }

        /// <summary>
        /// Gets or sets the current-breakpoint line highlight colour
        /// </summary>
        public Color BreakpointHighlight
        {
            get { return breakpointHighlight.Color; }
            set { breakpointHighlight = new SolidBrush(value); }
        }

        /// <summary>
        /// Gets or sets the current-breakpoint text colour
        /// </summary>
        public Color BreakpointHighlightText
        {
            get { return breakpointHighlightText.Color; }
            set { breakpointHighlightText = new SolidBrush(value); }
        }
        #endregion

        #region Non-Customisable
        /// <summary>
        /// Releases the resources used by the control.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // components holds the blink timer created in InitializeComponent.
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }
        #endregion

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.VScroller = new System.Windows.Forms.VScrollBar();
            this.CursorBlinker = new System.Windows.Forms.Timer(this.components);
            this.HScroller = new System.Windows.Forms.HScrollBar();
            this.SuspendLayout();
            //
            // VScroller
            //
            this.VScroller.Cursor = System.Windows.Forms.Cursors.Default;
            this.VScroller.Dock = System.Windows.Forms.DockStyle.Right;
            this.VScroller.Location = new System.Drawing.Point(133, 0);
            this.VScroller.Name = "VScroller";
            this.VScroller.Size = new System.Drawing.Size(17, 150);
            this.VScroller.TabIndex = 1;
            this.VScroller.ValueChanged += new System.EventHandler(this.VScroller_ValueChanged);
            this.VScroller.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.VScroller_KeyPress);
            //
            // CursorBlinker
            //
            this.CursorBlinker.Enabled = true;
            this.CursorBlinker.Interval = 500;
            this.CursorBlinker.Tick += new System.EventHandler(this.CursorBlinker_Tick);
            //
            // HScroller
            //
            this.HScroller.Cursor = System.Windows.Forms.Cursors.Default;
            this.HScroller.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.HScroller.Location = new System.Drawing.Point(0, 133);
            this.HScroller.Name = "HScroller";
            this.HScroller.Size = new System.Drawing.Size(133, 17);
            this.HScroller.TabIndex = 2;
            this.HScroller.Scroll += new System.Windows.Forms.ScrollEventHandler(this.HScroller_Scroll);
            this.HScroller.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.HScroller_KeyPress);
            //
            // CodeJotter
            //
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.BackColor = System.Drawing.SystemColors.Window;
            this.Controls.Add(this.HScroller);
            this.Controls.Add(this.VScroller);
            this.Cursor = System.Windows.Forms.Cursors.IBeam;
            this.DoubleBuffered = true;
            this.ForeColor = System.Drawing.SystemColors.WindowText;
            this.Name = "CodeJotter";
            this.ResumeLayout(false);

        }
        #endregion

        #region Fields
        /// <summary>
        /// Cell size in pixels; these defaults hold until OnFontChanged measures the font.
        /// </summary>
        private float fontHeight = 10;
        private float fontWidth = 6;

        /// <summary>
        /// X indexes the current line's characters, where the '\r' is the last valid column, and Y
        /// indexes lines.
        /// </summary>
        private Point cursor = new Point(0, 0);

        /// <summary>
        /// Caret visibility: toggled by the blink timer and forced on by Invalidate for any repaint
        /// that is not a blink.
        /// </summary>
        private bool CursorOn = true;

        // Use these next 4 to reduce flicker by only rendering what's been highlighted
        private int lastTopLine = -1;
        private int lastCursorY = -1;
        private int lastSelectionY = -1;
        private int lastHScroll = -1;

        /// <summary>
        /// Selection anchor in the same coordinates as cursor; the selection spans between the two
        /// in either order and is empty when they are equal.
        /// </summary>
        private Point selectionCursorPos = new Point();

        private int tabWidth = 8;
        private SolidBrush lineNumberBrush = new SolidBrush(System.Drawing.Color.FromArgb(43, 145, 175));
        private SolidBrush highlightBrush = new SolidBrush(System.Drawing.Color.FromKnownColor(KnownColor.Highlight));
        private SolidBrush highlightTextBrush = new SolidBrush(System.Drawing.Color.FromKnownColor(KnownColor.HighlightText));
        private SolidBrush inactiveHighlightBrush = new SolidBrush(System.Drawing.Color.FromKnownColor(KnownColor.InactiveCaption));
        private SolidBrush inactiveHighlightTextBrush = new SolidBrush(System.Drawing.Color.FromKnownColor(KnownColor.InactiveCaptionText));
        /// <summary>
        /// Indexed by Line.SaveState value: Unedited, Dirty, Saved.
        /// </summary>
        private SolidBrush[] markColours = new SolidBrush[] { new SolidBrush(System.Drawing.Color.FromKnownColor(KnownColor.Window)), new SolidBrush(System.Drawing.Color.FromArgb(255, 238, 98)), new SolidBrush(System.Drawing.Color.FromArgb(108, 226, 108)) };
        private SolidBrush currentLineHighlight = new SolidBrush(System.Drawing.Color.FromKnownColor(KnownColor.Info));
        private SolidBrush breakpointHighlight = new SolidBrush(Color.Maroon);
        private SolidBrush breakpointHighlightText = new SolidBrush(Color.White);

        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private IContainer components;
        private VScrollBar VScroller;
        private Timer CursorBlinker;
        /// <summary>
        /// Set by the blink tick and consumed by the next Invalidate.
        /// </summary>
        private bool CursorBlinkRequired = false;
        private HScrollBar HScroller;

        #endregion

        #region Editable Text
        /// <summary>
        /// The document, one Line per row.
        /// </summary>
        private LinkedList<Line> lines;
        /// <summary>
        /// Must stay in step with topmostLine. Only TopmostLine's setter sets it.
        /// </summary>
        private LinkedListNode<Line> topmostLineNode;
        private int topmostLine = 0;

        /// <summary>
        /// Nodes for the cursor row and the character under the cursor; they hold stale nodes after
        /// list edits until UpdatePointers runs.
        /// </summary>
        private LinkedListNode<Line> currentLine;
        private LinkedListNode<char> currentChar;

        /// <summary>
        /// Nodes for the anchor row and character, resolved by UpdatePointers like the cursor
        /// nodes.
        /// </summary>
        private LinkedListNode<Line> selectedLine;
        private LinkedListNode<char> selectedChar;
        #endregion

        #region Stored Key Info
        /// <summary>
        /// Modifier state kept by OnKeyDown and OnKeyUp for the mouse handlers.
        /// </summary>
        private bool CtrlPressed = false;
        private bool ShiftPressed = false;
        #endregion

        #region Prevention of Recalc
        /// <summary>
        /// Neighbours of the cursor row at the last Invalidate; a difference tells Invalidate that
        /// rows were inserted or removed around the cursor.
        /// </summary>
        private LinkedListNode<Line> lineAbove;
        private LinkedListNode<Line> lineBelow;
        #endregion

        #region Whitespace
        private bool drawWhitespaceGlyphs = false;
        #endregion
    }
}
