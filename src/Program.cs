/*
 * Animates the buffered console until a key is pressed. Each pass clears the grid, draws two fixed
 * nested frames, then places text, two boxes and one character at positions computed from the sine
 * and cosine of the time of day. It then sleeps 10 ms and pushes the finished frame to the screen
 * with Refresh. Because the moving boxes are drawn after the fixed frames, their edges merge with
 * the frame lines wherever they cross.
 */
using System;
using System.Drawing;

namespace BufferedConsoleAccess {
    class Program {
		static void Main(string[] args) {
			Console.Title = "Really bad demo";
			BufferedConsole console = new BufferedConsole(80, 50);
            BufferedConsole.CharInfo OOB = new BufferedConsole.CharInfo {
                Character = (char)2,
                BackgroundColour = ConsoleColor.DarkBlue,
                ForegroundColour = ConsoleColor.DarkMagenta
            };
			while (!Console.KeyAvailable) {
                console.Clear(ConsoleColor.DarkBlue);
                console.DrawRectangle(new Rectangle(3, 3, 73, 43), ConsoleColor.White, ConsoleColor.DarkBlue, false);
                console.DrawRectangle(new Rectangle(10, 10, 59, 29), ConsoleColor.White, ConsoleColor.DarkBlue, true);
                console.PutString(new Point((int)(Math.Sin(DateTime.Now.TimeOfDay.TotalSeconds * 0.3) * 30) + 40, (int)(Math.Cos(DateTime.Now.TimeOfDay.TotalSeconds * 0.4) * 20) + 25), "Hello!", ConsoleColor.DarkGreen, ConsoleColor.Green);
                console.DrawRectangle(new Rectangle((int)(Math.Sin(DateTime.Now.TimeOfDay.TotalSeconds) * 30) + 35, (int)(Math.Cos(DateTime.Now.TimeOfDay.TotalSeconds) * 20) + 20, 10, 10), ConsoleColor.White, ConsoleColor.DarkBlue, false);
                // x ranges from 35−40 to 35+40 and the box reaches 10 columns further, so it can
                // touch column −5 or 85 on an 80-wide grid; those cells are clipped rather than
                // causing an error.
                console.DrawRectangle(new Rectangle((int)(Math.Sin(DateTime.Now.TimeOfDay.TotalSeconds * 1.1) * 40) + 35, (int)(Math.Cos(DateTime.Now.TimeOfDay.TotalSeconds * 1.1) * 25) + 20, 10, 10), ConsoleColor.White, ConsoleColor.DarkBlue, true);
                console.SetCharacter(new Point((int)(Math.Sin(DateTime.Now.TimeOfDay.TotalSeconds * 0.1) * 30) + 40, (int)(Math.Cos(DateTime.Now.TimeOfDay.TotalSeconds * -0.5) * 20) + 25), OOB);

                System.Threading.Thread.Sleep(10);
                console.Refresh();
            }
		}
	}
}
