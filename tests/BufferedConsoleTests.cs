/*
 * xUnit tests for BufferedConsole. One test runs the assembly as a demo inside a pseudo-terminal
 * and checks the drawn frames. The others build small consoles and check size and buffer
 * validation, clipping of cell writes, rectangle geometry and line junctions, and the output code
 * page round-trip. The box-drawing checks compare raw code page 437 codes through the Code helper.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Text;
using System.Threading;
using Xunit;

namespace BufferedConsoleAccess {
    public class BufferedConsoleTests {
        /// <summary>
        /// Returns the cell's character as an int, so tests can compare it with numeric codes such
        /// as 218 (┌).
        /// </summary>
        static int Code(BufferedConsole console, int x, int y) {
            return console.GetCharacter(new Point(x, y)).Character;
        }

        [Fact]
        public void DemoDrawsFramesUntilAKeyIsPressed() {
            string program = typeof(BufferedConsole).Assembly.Location;
            // script runs mono under a pseudo-terminal: -q suppresses its own messages, -e passes
            // on the child's exit code, -c gives the command, and /dev/null discards the
            // typescript.
            ProcessStartInfo info = new ProcessStartInfo("script", "-qec \"mono '" + program + "'\" /dev/null") {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            // Gives the child a known terminal type, since it inherits no terminal settings from
            // the test runner.
            info.EnvironmentVariables["TERM"] = "xterm";
            StringBuilder output = new StringBuilder();
            using (Process demo = Process.Start(info)) {
                // The frames hold no line breaks, so the output is read as it comes.
                Thread reader = new Thread(() => {
                    char[] chunk = new char[4096];
                    // Read blocks until data arrives and returns 0 once the child closes its
                    // output. The lock guards against the polling loop below reading the builder
                    // at the same time.
                    for (int n; (n = demo.StandardOutput.Read(chunk, 0, chunk.Length)) > 0;) lock (output) output.Append(chunk, 0, n);
                });
                reader.Start();
                // Waits up to 30 seconds for "Hello!", so at least one frame is drawn before the
                // key is sent. An early exit also ends the wait.
                DateTime deadline = DateTime.Now.AddSeconds(30);
                while (DateTime.Now < deadline && !demo.HasExited) {
                    lock (output) if (output.ToString().Contains("Hello!")) break;
                    Thread.Sleep(100);
                }
                // Any key should stop the demo. Flush pushes the single character through the
                // redirected stream's buffer.
                demo.StandardInput.Write("x");
                demo.StandardInput.Flush();
                Assert.True(demo.WaitForExit(10000));
                // Joining after exit makes sure every chunk is appended before the output is
                // inspected.
                reader.Join();
                Assert.Equal(0, demo.ExitCode);
            }
            string text = output.ToString();
            Assert.Contains("Hello!", text);
            // The Unicode single and double corners show that both box styles were drawn and
            // translated to UTF-8.
            Assert.Contains("┌", text);
            Assert.Contains("╔", text);
        }

        [Fact]
        public void SizeMustFitSixteenBitsAndResizingGivesAnEmptyGrid() {
            Assert.Throws<ArgumentOutOfRangeException>(() => new BufferedConsole(0, 5));
            // A height of 0x10000 is one past the 16-bit maximum of 65535.
            Assert.Throws<ArgumentOutOfRangeException>(() => new BufferedConsole(5, 0x10000));
            BufferedConsole console = new BufferedConsole(4, 3);
            console.Clear(ConsoleColor.Red);
            // Resizing from 4x3 to 6x2 gives a fresh 12-cell grid with no red cells carried over.
            console.Size = new Size(6, 2);
            Assert.Equal(12, console.Buffer.Length);
            Assert.All(console.Buffer, c => Assert.Equal(default(BufferedConsole.CharInfo), c));
        }

        [Fact]
        public void ReplacementBufferMustKeepTheLength() {
            BufferedConsole console = new BufferedConsole(4, 3);
            // 11 cells does not match 4x3 = 12, so the replacement is rejected.
            Assert.Throws<ArgumentException>(() => console.Buffer = new BufferedConsole.CharInfo[11]);
            BufferedConsole.CharInfo[] replacement = new BufferedConsole.CharInfo[12];
            console.Buffer = replacement;
            // Cells are row-major: (3,2) maps to 2*4+3 = 11, and the write lands in the assigned
            // array itself.
            console.SetCharacter(new Point(3, 2), new BufferedConsole.CharInfo((byte)'A', 0x1F));
            Assert.Equal('A', replacement[11].Character);
        }

        [Fact]
        public void CellsAreWrittenInsideTheGridOnly() {
            BufferedConsole console = new BufferedConsole(5, 2);
            // Clear fills each cell with a space whose foreground and background are both the
            // given colour.
            console.Clear(ConsoleColor.DarkCyan);
            BufferedConsole.CharInfo blank = console.GetCharacter(new Point(4, 1));
            Assert.Equal(' ', blank.Character);
            Assert.Equal(ConsoleColor.DarkCyan, blank.ForegroundColour);
            Assert.Equal(ConsoleColor.DarkCyan, blank.BackgroundColour);

            console.PutString(new Point(2, 1), "Hello!", ConsoleColor.Yellow, ConsoleColor.DarkRed);
            // Row 1 of the 5-wide grid is indices 5 to 9. Starting at x=2, only "Hel" fits and the
            // rest is clipped.
            Assert.Equal("  Hel", new string(Array.ConvertAll(console.Buffer, c => c.Character), 5, 5));
            BufferedConsole.CharInfo l = console.GetCharacter(new Point(4, 1));
            Assert.Equal(ConsoleColor.Yellow, l.ForegroundColour);
            Assert.Equal(ConsoleColor.DarkRed, l.BackgroundColour);

            BufferedConsole.CharInfo[] before = (BufferedConsole.CharInfo[])console.Buffer.Clone();
            // x equal to the width is dropped rather than wrapped onto the next row.
            console.SetCharacter(new Point(5, 0), new BufferedConsole.CharInfo(2, 0x15));
            console.SetCharacter(new Point(0, -1), new BufferedConsole.CharInfo(2, 0x15));
            Assert.Equal(before, console.Buffer);
            // Reads outside the grid return a default cell instead of throwing.
            Assert.Equal(default(BufferedConsole.CharInfo), console.GetCharacter(new Point(-1, 0)));
        }

        [Fact]
        public void RectangleCoversLeftToLeftPlusWidth() {
            BufferedConsole console = new BufferedConsole(10, 8);
            // Corners sit at x=1 and 1+4=5 and at y=2 and 2+3=5, so the border spans width+1
            // columns and height+1 rows.
            console.DrawRectangle(new Rectangle(1, 2, 4, 3), ConsoleColor.White, ConsoleColor.DarkBlue, false);
            Assert.Equal(218, Code(console, 1, 2));
            Assert.Equal(191, Code(console, 5, 2));
            Assert.Equal(192, Code(console, 1, 5));
            Assert.Equal(217, Code(console, 5, 5));
            Assert.Equal(196, Code(console, 3, 5));
            Assert.Equal(179, Code(console, 5, 4));
            // The interior stays untouched, still code 0.
            Assert.Equal(0, Code(console, 3, 3));
            Assert.Equal(ConsoleColor.White, console.GetCharacter(new Point(1, 2)).ForegroundColour);
            Assert.Equal(ConsoleColor.DarkBlue, console.GetCharacter(new Point(1, 2)).BackgroundColour);

            // The rectangle runs past the 10x8 grid; the visible part is still drawn in double
            // lines (201 ╔, 205 ═, 186 ║).
            console.DrawRectangle(new Rectangle(7, 6, 5, 5), ConsoleColor.White, ConsoleColor.DarkBlue, true);
            Assert.Equal(201, Code(console, 7, 6));
            Assert.Equal(205, Code(console, 9, 6));
            Assert.Equal(186, Code(console, 7, 7));

            // Zero width draws nothing at all.
            console.DrawRectangle(new Rectangle(0, 0, 0, 4), ConsoleColor.White, ConsoleColor.DarkBlue, false);
            Assert.Equal(0, Code(console, 0, 0));
        }

        [Fact]
        public void CrossingLinesJoinInTheNewBoxStyle() {
            BufferedConsole console = new BufferedConsole(12, 12);
            console.DrawRectangle(new Rectangle(0, 4, 11, 4), ConsoleColor.White, ConsoleColor.DarkBlue, true);
            console.DrawRectangle(new Rectangle(3, 2, 4, 8), ConsoleColor.White, ConsoleColor.DarkBlue, false);
            // The single vertical at x=3 crosses the double top edge and becomes the single cross
            // 197 (┼).
            Assert.Equal(197, Code(console, 3, 4));
            console.DrawRectangle(new Rectangle(5, 0, 6, 6), ConsoleColor.White, ConsoleColor.DarkBlue, true);
            // The double bottom edge at y=6 meets the single vertical at x=7 and gives the double
            // cross 206 (╬).
            Assert.Equal(206, Code(console, 7, 6));

            console = new BufferedConsole(12, 12);
            console.DrawRectangle(new Rectangle(0, 0, 8, 4), ConsoleColor.White, ConsoleColor.DarkBlue, false);
            // The second rectangle starts off-grid at x=-3, so only its right edge at x=2 shows.
            // That edge joins the first rectangle's top and bottom edges as 194 (┬) and 193 (┴).
            console.DrawRectangle(new Rectangle(-3, 0, 5, 4), ConsoleColor.White, ConsoleColor.DarkBlue, false);
            Assert.Equal(194, Code(console, 2, 0));
            Assert.Equal(193, Code(console, 2, 4));
        }

        [Fact]
        public void OutputCodePageReadsBackWhatWasSet() {
            BufferedConsole console = new BufferedConsole(1, 1);
            console.OutputCodePage = 850;
            Assert.Equal(850, console.OutputCodePage);
            // Sets code page 437 back after the test.
            console.OutputCodePage = 437;
        }
    }
}
