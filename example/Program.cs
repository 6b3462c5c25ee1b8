/*
 * Reads commands from standard input, one per line, and turns each into a Host call. It prints the
 * usage line for an unknown command or a bad argument. One frame runs before the first command,
 * and each command then runs its own frames.
 */
using System;
using System.Globalization;
using System.IO;

namespace LantaRio.Example
{
    /// <summary>
    /// Runs in the game root: loads the plug-in, then reads one command a line from standard input.
    /// </summary>
    static class Program
    {
        const string Usage = "usage: key KEYS | click X Y | rclick X Y | drag X1 Y1 X2 Y2 | move X Y | frames N | char NAME | save FILE | load FILE | screen | quit";

        static void Main()
        {
            var host = new Host(Directory.GetCurrentDirectory());
            host.Frame();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // The line is split into at most two parts, so a character name or file path that
                // contains spaces stays whole.
                string[] a = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                if (a.Length == 0)
                {
                    continue;
                }
                string arg = a.Length > 1 ? a[1].Trim() : "";
                try
                {
                    switch (a[0])
                    {
                        case "key" when arg != "": host.Key(arg); break;
                        case "click": host.Click(N(arg, 0), N(arg, 1)); break;
                        case "rclick": host.Click(N(arg, 0), N(arg, 1), 1); break;
                        case "drag": host.Drag(N(arg, 0), N(arg, 1), N(arg, 2), N(arg, 3)); break;
                        case "move": host.Move(N(arg, 0), N(arg, 1)); break;
                        // The cast truncates, so "frames 2.7" runs 2 frames.
                        case "frames": host.Frames((int) N(arg, 0)); break;
                        case "char" when arg != "": host.AddChar(arg); break;
                        case "save" when arg != "": host.Save(arg); break;
                        case "load" when arg != "": host.Load(arg); break;
                        case "screen": Console.Write(host.Describe()); break;
                        case "quit": return;
                        default: Console.WriteLine(Usage); break;
                    }
                }
                catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException)
                {
                    // Bad input lands here: a non-numeric or missing number, or an unknown key
                    // name. Other exceptions are not caught here.
                    Console.WriteLine(Usage);
                }
            }
        }

        static float N(string args, int index)
        {
            // Splits again on each call, so extra numbers are ignored, and "1.5" is read with a
            // '.' on any culture.
            return float.Parse(args.Split(' ', StringSplitOptions.RemoveEmptyEntries)[index], CultureInfo.InvariantCulture);
        }
    }
}
