/*
 * Writes tagged lines to the console, coloring each by severity and restoring the default colors
 * after every line.
 */
using System;

namespace TORLARIA.Core.Common
{
    public class LoggerService
    {

        public void LogInfo(string message)
        {
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine("[INFO] " + message);
            // Resetting after each line keeps the color from carrying over to later output.
            Console.ResetColor();
        }

        public void LogSuccess(string message)
        {
            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine("[SUCCESS] " + message);
            Console.ResetColor();
        }

        public void LogWarning(string message)
        {
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.WriteLine("[WARNING] " + message);
            Console.ResetColor();
        }

        public void LogError(string message)
        {
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine("[ERROR] " + message);
            Console.ResetColor();
        }

        /// <summary>
        /// Colors the bracketed prefix and the message separately. The message color defaults to
        /// white.
        /// </summary>
        public void Log(string prefix, string message, ConsoleColor prefixColor, ConsoleColor messageColor = ConsoleColor.White)
        {
            Console.ForegroundColor = prefixColor;
            Console.Write($"[{prefix}] ");
            Console.ForegroundColor = messageColor;
            Console.WriteLine(message);
            Console.ResetColor();
        }

    }
}
