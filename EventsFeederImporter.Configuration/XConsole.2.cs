/*
 * Writes and reads console text in chosen foreground colors without changing the color seen
 * afterwards. The colored writes and reads save Console.ForegroundColor, set the wanted color, do
 * their work and put the saved color back. The lowercase instance methods forward to the static
 * helpers and return the same object, so prompts can be chained, as in
 * yellow(...).cyan(...).yellow(...).
 */
using System;

namespace EventsFeederImporter.Configuration
{
    public class XConsole
    {
        public XConsole blankline()
        {
            BlankLine(1);
            return this;
        }

        public XConsole yellow(string pStr)
        {
            WriteColored(pStr, ConsoleColor.Yellow);
            return this;
        }

        public XConsole cyan(string pStr)
        {
            WriteColored(pStr, ConsoleColor.Cyan);
            return this;
        }

        public XConsole yellowLine(string pStr)
        {
            YellowLine(pStr);
            return this;
        }

        public XConsole cyanLine(string pStr)
        {
            CyanLine(pStr);
            return this;
        }

        public static void YellowLine(params string[] pStrMsg)
        {
            WriteLineColored(pStrMsg, ConsoleColor.Yellow);
        }

        public static void CyanLine(params string[] pStrMsg)
        {
            WriteLineColored(pStrMsg, ConsoleColor.Cyan);
        }

        public static void RedLine(params string[] pStrMsg)
        {
            WriteLineColored(pStrMsg, ConsoleColor.Red);
        }
        
        /// <summary>
        /// Every string goes on its own line, with one color switch for the whole batch. With no
        /// arguments nothing is printed and the color ends unchanged.
        /// </summary>
        private static void WriteLineColored(string[] pStrMsg, ConsoleColor color)
        {
            ConsoleColor current = Console.ForegroundColor;
            Console.ForegroundColor = color;
            foreach (string v in pStrMsg)
            {
                Console.WriteLine(v);
            }

            Console.ForegroundColor = current;
        }

        public static void Yellow(string pStrMsg)
        {
            WriteColored(pStrMsg, ConsoleColor.Yellow);
        }

        public static void Cyan(string pStrMsg)
        {
            WriteColored(pStrMsg, ConsoleColor.Cyan);
        }

        public static void Red(string pStrMsg)
        {
            WriteColored(pStrMsg, ConsoleColor.Red);
        }
        
        /// <summary>
        /// Writes with no line break, so chained calls build one line in several colors.
        /// </summary>
        private static void WriteColored(string pStrMsg, ConsoleColor color)
        {
            var current = Console.ForegroundColor;
            Console.ForegroundColor = color;
            Console.Write(pStrMsg);
            Console.ForegroundColor = current;
        }

        public static string ReadLine()
        {
            return Console.ReadLine();
        }
        public static string ReadLineCyan()
        {
            return ReadLineColored(ConsoleColor.Cyan);
        }

        /// <summary>
        /// Prints numLines empty lines, counting from 1, so a count of zero or less prints nothing.
        /// </summary>
        public static void BlankLine(int numLines = 1)
        {
            for(int i = 1; i<= numLines; i++)
            {
                Console.WriteLine();
            }
        }

        /// <summary>
        /// Returns Console.ReadLine's result unchanged, which is null at end of input. The callers
        /// test for null or empty themselves.
        /// </summary>
        private static string ReadLineColored(ConsoleColor color)
        {
            var current = Console.ForegroundColor;
            Console.ForegroundColor = color;
            var result = Console.ReadLine();
            Console.ForegroundColor = current;
            return result;
        }

        public static ConsoleKeyInfo ReadKeyCyan()
        {
            return ReadKeyColored(ConsoleColor.Cyan);
        }

        /// <summary>
        /// Console.ReadKey echoes the pressed key in the chosen color. The blank line after it
        /// moves the cursor past the answer, so the next prompt starts on a fresh line.
        /// </summary>
        private static ConsoleKeyInfo ReadKeyColored(ConsoleColor color)
        {
            var current = Console.ForegroundColor;
            Console.ForegroundColor = color;
            
            var rKey = Console.ReadKey();
            Console.ForegroundColor = current;
            BlankLine(1);
            return rKey;
        }
        public static char ReadCharCyan()
        {
            return ReadCharColored(ConsoleColor.Cyan);
        }

        /// <summary>
        /// Unlike ReadKeyColored, this writes no line break after the echoed key and returns only
        /// its character.
        /// </summary>
        private static char ReadCharColored(ConsoleColor color)
        {
            var current = Console.ForegroundColor;
            Console.ForegroundColor = color;
            var result = Console.ReadKey();
            Console.ForegroundColor = current;
            return result.KeyChar;
        }
    }
}
