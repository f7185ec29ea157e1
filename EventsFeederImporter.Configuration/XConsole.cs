/*
 * Writes colored prompts to the console and reads operator input in a chosen color. Each helper
 * saves Console.ForegroundColor, switches to the requested color, performs the write or read, and
 * restores the saved color. Instance methods return this so prompts can be chained, as in new
 * XConsole().yellow(..).cyan(..). The static methods serve single calls.
 */
using System;

namespace EventsFeederImporter.Configuration
{
    public class XConsole
    {
        /// <summary>
        /// The lower-case instance methods forward to the static writers and return this, which is
        /// what allows fluent chaining.
        /// </summary>
        public XConsole blankline()
        {
            BlankLine();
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
        /// <summary>
        /// Each string passed is written on its own line, all in the same color.
        /// </summary>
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
        /// The previous color is restored after the loop, so later output is not left yellow, cyan
        /// or red.
        /// </summary>
        private static void WriteLineColored(string[] pStrMsg, ConsoleColor color)
        {
            var consoleColor = Console.ForegroundColor;
            Console.ForegroundColor = color;
            foreach (var s in pStrMsg)
            {
                Console.WriteLine(s);
            }
            Console.ForegroundColor = consoleColor;            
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
        /// Writes without a newline, so chained calls build one line in several colors.
        /// </summary>
        private static void WriteColored(string pStrMsg, ConsoleColor color)
        {
            var consoleColor = Console.ForegroundColor;
            Console.ForegroundColor = color;
            Console.Write(pStrMsg);
            Console.ForegroundColor = consoleColor;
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
        /// Writes numLines empty lines; a zero or negative count writes nothing because the loop
        /// starts at 1.
        /// </summary>
        public static void BlankLine(int numLines=1)
        {
            for (int iLine = 1; iLine <= numLines; iLine++)
            {
                Console.WriteLine();
            }            
        }
        /// <summary>
        /// Only the echo of the typed text appears in the given color; the returned string is the
        /// raw line, or null at end of input.
        /// </summary>
        private static string ReadLineColored(ConsoleColor color)
        {
            var consoleColor = Console.ForegroundColor;
            Console.ForegroundColor = color;
            var strInput =  Console.ReadLine();
            Console.ForegroundColor = consoleColor;
            return strInput;
        }

        public static ConsoleKeyInfo ReadKeyCyan()
        {
            return ReadKeyColored(ConsoleColor.Cyan);
        }
        /// <summary>
        /// Console.ReadKey leaves the cursor after the echoed key, so a blank line follows to start
        /// the next prompt on a fresh line.
        /// </summary>
        private static ConsoleKeyInfo ReadKeyColored(ConsoleColor color)
        {
            var consoleColor = Console.ForegroundColor;
            Console.ForegroundColor = color;
            var keyInfo = Console.ReadKey();
            Console.ForegroundColor = consoleColor;
            BlankLine();
            return keyInfo;
        }

        public static char ReadCharCyan()
        {
            return ReadCharColored(ConsoleColor.Cyan);
        }
        /// <summary>
        /// Unlike ReadKeyColored, no newline follows the key, and only its character is returned.
        /// </summary>
        private static char ReadCharColored(ConsoleColor color)
        {
            var consoleColor = Console.ForegroundColor;
            Console.ForegroundColor = color;
            var keyInfo = Console.ReadKey();
            Console.ForegroundColor = consoleColor;
            return keyInfo.KeyChar;
        }
    }
}
