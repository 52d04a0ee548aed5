/*
 * Sends each message to an NLog logger at the chosen level and also echoes it to the console. The
 * text is run through String.Format only when arguments are passed.
 */
using System;
using NLog;

namespace Comun
{
    public static class Log
    {
        private static NLog.Logger instance
        {
            // A logger is looked up again on every access; nothing is cached.
            get { return LogManager.GetCurrentClassLogger(); }
        }

        public static void Trace(string aMessage, params object[] args)
        {
            // With no arguments the text skips String.Format, so literal braces such as "{x}" pass
            // through unchanged instead of throwing.
            var message = args.Length == 0 ? aMessage : String.Format(aMessage, args);
            instance.Trace(message);
            Display(message);
        }

        public static void Info(string aMessage, params object[] args)
        {
            var message = args.Length == 0 ? aMessage : String.Format(aMessage, args);
            instance.Info(message);
            Display(message);
        }

        public static void Warn(string aMessage, params object[] args)
        {
            var message = args.Length == 0 ? aMessage : String.Format(aMessage, args);
            instance.Warn(message);
            Display(message);
        }

        public static void Error(string aMessage, params object[] args)
        {
            var message = args.Length == 0 ? aMessage : String.Format(aMessage, args);
            instance.Error(message);
            Display(message);
        }

        public static void Error(Exception aException)
        {
            // Only the exception's Message is logged, not its stack trace or inner exception.
            Error(aException.Message);
        }

        private static void Display(string aMessage)
        {
            // The console gets every message, whatever level NLog is set to filter.
            Console.WriteLine(aMessage);
        }
    }
}
