/*
 * Keeps an off-screen grid of character cells, draws text and line-art boxes into it, and copies
 * the whole grid to the Windows console in one native WriteConsoleOutput call. Setting Size
 * allocates the grid and resizes the console, and every constructor reaches it before any drawing
 * can happen. Drawing methods only change the array, so nothing appears on screen until Refresh is
 * called. Rectangle edges pass through a merge step that combines each new line piece with
 * whatever line piece already sits in that cell.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace BufferedConsoleAccess {
    class BufferedConsole {
        #region win32 pinvokes
        [DllImport("kernel32.dll", EntryPoint = "GetStdHandle")]
        static extern IntPtr GetStdHandle(StandardDevice nStdHandle);

        [DllImport("kernel32.dll", EntryPoint = "WriteConsoleOutputA")]
        static extern bool WriteConsoleOutput(IntPtr handle, IntPtr buffer, Coord bufferSize, Coord bufferPosition, ref SmallRect writeRegion);

        [DllImport("kernel32.dll", EntryPoint = "SetConsoleOutputCP")]
        static extern bool SetConsoleOutputCP(int wCodePageID);

        [DllImport("kernel32.dll", EntryPoint = "GetConsoleOutputCP")]
        static extern int GetConsoleOutputCP();
        #endregion
        #region Structs
        /// <summary>
        /// Field order and ushort widths follow the native COORD and SMALL_RECT structures that
        /// WriteConsoleOutput takes, so these can be passed to it directly.
        /// </summary>
        struct Coord {
            internal ushort x, y;

            public Coord(ushort x, ushort y) {
                this.x = x;
                this.y = y;
            }
        }

        struct SmallRect {
            internal ushort Left, Top, Right, Bottom;

            public SmallRect(ushort left, ushort top, ushort right, ushort bottom) {
                Left = left;
                Top = top;
                Right = right;
                Bottom = bottom;
            }
        }

        /// <summary>
        /// One cell as handed to the native call: a character code plus an attribute word whose low
        /// four bits hold the foreground colour and whose next bits hold the background, matching
        /// ConsoleColor's 0 to 15 values. For example, White (15) on DarkBlue (1) gives attribute
        /// 0x1F.
        /// </summary>
        public struct CharInfo {
            ushort character;
            ushort Attributes;

            public char Character {
                get { return (char)character; }
                set { character = value; }
            }

            public ConsoleColor ForegroundColour {
                get { return (ConsoleColor)(Attributes & 0x0F); }
                // Keeps the background bits and replaces only the low four, so the two colour
                // properties can be set in either order with the same result.
                set { Attributes = (ushort)((Attributes & 0xF0) | ((int)value & 0x0F)); }
            }

            public ConsoleColor BackgroundColour {
                get { return (ConsoleColor)(Attributes >> 4); }
                set { Attributes = (ushort)((Attributes & 0x0F) | (((int)value) << 4)); }
            }

            public CharInfo(byte c, byte a) {
                this.Attributes = a;
                this.character = c;
            }
        }

        enum StandardDevice {
            Input = -10,
            Output = -11,
            Error = -12
        }
        #endregion
        /// <summary>
        /// bufferSize and writeArea describe the same width×height region starting at
        /// bufferPosition (0,0); the Size setter rebuilds all three together with the cell array.
        /// </summary>
        Coord bufferSize;
        Coord bufferPosition;
        SmallRect writeArea;

        IntPtr outputHandle;
        CharInfo[] characterBuffer;

        public Size Size {
            get {
                return new Size(bufferSize.x, bufferSize.y);
            }
            set {
                if (value.Width <= 0 || value.Width > ushort.MaxValue || value.Height <= 0 || value.Height > ushort.MaxValue)
                    throw new ArgumentOutOfRangeException(string.Format("Size must be between {0}x{0} and {1}x{1}.", 1, ushort.MaxValue));
                // Every resize discards the old contents. The array is reallocated to Width×Height
                // cells, so 80×50 gives 4000 cells and a write area running from (0,0) to (79,49).
                bufferPosition = new Coord(0, 0);
                bufferSize = new Coord((ushort)value.Width, (ushort)value.Height);
                writeArea = new SmallRect(0, 0, (ushort)(value.Width - 1), (ushort)(value.Height - 1));
                characterBuffer = new CharInfo[value.Width * value.Height];

                // The console buffer may never be smaller than its window, so the window first
                // shrinks to fit both the old and the new size.
                if (Environment.OSVersion.Platform == PlatformID.Win32NT) {
                    Console.SetWindowSize(Math.Min(value.Width, Console.WindowWidth), Math.Min(value.Height, Console.WindowHeight));
                    Console.SetBufferSize(value.Width, value.Height);
                    Console.SetWindowSize(value.Width, value.Height);
                }
            }
        }

        /// <summary>
        /// The getter returns the live array, so callers may edit cells directly before Refresh. A
        /// replacement array must have exactly the current cell count, because the grid dimensions
        /// are not changed here.
        /// </summary>
        public CharInfo[] Buffer {
            get {
                return characterBuffer;
            }
            set {
                if (value.Length != characterBuffer.Length) {
                    throw new ArgumentException("Buffer must be "+characterBuffer.Length+" elements long.");
                }
                characterBuffer = value;
            }
        }

        public int OutputCodePage {
            get {
                return GetConsoleOutputCP();
            }
            set {
                SetConsoleOutputCP(value);
            }
        }

        /// <summary>
        /// Defaults to the console window's current dimensions.
        /// </summary>
        public BufferedConsole() : this(new Size(Console.WindowWidth, Console.WindowHeight)) { }

        public BufferedConsole(int width, int height) : this(new Size(width, height)) { }

        public BufferedConsole(Size s) {
            outputHandle = GetStdHandle(StandardDevice.Output);
            Size = s; //The Size property also initialises the buffers.
        }

        /// <summary>
		/// This function will redraw the console, using the contents of the buffer instead of writing straight to the console.
		/// </summary>
        public void Refresh() {
            // Pinning stops the garbage collector from moving the array while native code reads it
            // through the raw address, and freeing the handle afterwards lets it move again.
            // writeArea is passed by reference because the native call may write back the region
            // it actually drew.
            GCHandle handle = GCHandle.Alloc(characterBuffer, GCHandleType.Pinned);
            WriteConsoleOutput(outputHandle, handle.AddrOfPinnedObject(), bufferSize, bufferPosition, ref writeArea);
            handle.Free();
        }
        #region Shapability
        public void Clear(ConsoleColor colour) {
            // Using the same colour for foreground and background makes every cell a plain block
            // of that colour.
            CharInfo filler = new CharInfo {
                Character = ' ',
                BackgroundColour = colour,
                ForegroundColour = colour
            };
            for (int i = 0; i < characterBuffer.Length; i++) {
                characterBuffer[i] = filler;
            }
        }

        public void SetCharacter(Point p, CharInfo c) {
            if (p.X < 0 || p.Y < 0 || p.X >= Size.Width || p.Y >= Size.Height) return;
            // Cells are stored row by row, so cell (3,2) in an 80-wide buffer is index 3 + 2×80 =
            // 163. Points outside the grid are dropped silently.
            Buffer[p.X + (p.Y * Size.Width)] = c;
        }

        public CharInfo GetCharacter(Point p) {
            if (p.X < 0 || p.Y < 0 || p.X >= Size.Width || p.Y >= Size.Height) return default(CharInfo);
            return Buffer[p.X + (p.Y * Size.Width)];
        }

        /// <summary>
        /// Writes from p towards the right with no wrapping, and SetCharacter drops any characters
        /// past the right edge. p is a copy of the caller's point, so Offset does not move it.
        /// </summary>
        public void PutString(Point p, string s, ConsoleColor foreground, ConsoleColor background) {
            CharInfo c = new CharInfo {
                ForegroundColour = foreground,
                BackgroundColour = background
            };
            foreach (char cc in s) {
                c.Character = cc;
                SetCharacter(p, c);
                p.Offset(1, 0);
            }
        }

        public void DrawRectangle(Rectangle position, ConsoleColor foreground, ConsoleColor background, bool doubled) {
            if (position.Height <= 0 || position.Width <= 0) return;
            // Packs the colours into the attribute byte using the same bit layout as CharInfo.
            byte attributes = (byte)(((byte)foreground & 0x0F) | (((byte)background & 0x0F) << 4));
            // Rectangle.Right and Bottom are X+Width and Y+Height, so the frame covers Width+1
            // columns and Height+1 rows; for example, Rectangle(3,3,73,43) draws columns 3 to 76
            // and rows 3 to 46.
            int[][] toTraverse = new int[][] { new [] {position.Left, position.Right}, new[] { position.Top, position.Bottom } };
            OverwriteRectangleCharacter(new Point(position.Left,position.Top), new CharInfo((byte)(doubled?201:218), attributes));
            OverwriteRectangleCharacter(new Point(position.Right, position.Top), new CharInfo((byte)(doubled ? 187 : 191), attributes));
            OverwriteRectangleCharacter(new Point(position.Left, position.Bottom), new CharInfo((byte)(doubled ? 200 : 192), attributes));
            OverwriteRectangleCharacter(new Point(position.Right, position.Bottom), new CharInfo((byte)(doubled ? 188 : 217), attributes));
            // Corners are drawn first. Then direction 0 fills the left and right columns and
            // direction 1 fills the top and bottom rows, each strictly between the corners so the
            // corners are not overwritten.
            for (int direction = 0; direction < 2; direction++) {
                foreach (int i in toTraverse[direction]) {
                    for (int j = toTraverse[1-direction][0] + 1; j < toTraverse[1-direction][1]; j++) {
                        OverwriteRectangleCharacter(direction == 0 ? new Point(i, j) : new Point(j, i), new CharInfo((byte)(direction == 0 ? (doubled ? 186 : 179) : (doubled ? 205 : 196)), attributes));
                    }
                }
            }
        }
        //ascii values.
        private void OverwriteRectangleCharacter(Point p, CharInfo c) {
            // Clips the same way SetCharacter does, then merges the requested piece with the
            // cell's current character using the two 16-entry rows below, one row per line style.
            if (p.X < 0 || p.Y < 0 || p.X >= Size.Width || p.Y >= Size.Height) return;
            CharInfo existing = GetCharacter(p);
            byte[][] ascii = new byte[][] { new byte[] { 32, 179, 179, 179, 196, 192, 218, 195, 196, 217, 191, 180, 196, 193, 194, 197 },
                                            new byte[] { 32, 186, 186, 186, 205, 200, 201, 204, 205, 188, 187, 185, 205, 202, 203, 206 } };
            bool doubled = false;
            byte newIndex = 0;
            byte existingIndex = 0;
            for (int i = 0; i < 2; i++) {
                for (int j = 0; j < 16; j++) {
                    if (ascii[i][j] == (byte)c.Character) {
                        newIndex = (byte)j;
                        doubled = i == 1;
                    }
                    // An existing character not in either row leaves existingIndex at 0, so the
                    // new piece replaces it unmerged.
                    if (ascii[i][j] == (byte)existing.Character) existingIndex = (byte)j;
                }
            }
            // The result takes the new piece's line style, and its shape index is the bitwise OR
            // of the new and existing indices. A piece drawn over a blank (index 0) therefore
            // stays unchanged, while indices 6 and 9 combine to 15. A new character found in
            // neither row also gets index 0.
            c.Character = (char)(ascii[doubled ? 1 : 0][(newIndex | existingIndex) & 0x0f]);
            SetCharacter(p,c);
        }
        #endregion
    }
}
