/*
 * Formats each message as "[Quanelin][Level] text", prints it to the Rhino command line, then
 * raises MessageLogged with that same string, so subscribers receive exactly what Rhino printed.
 */
using Rhino;

namespace DalvaLia.Services
{
    internal static class QuanelinLogger
    {
        public static event System.Action<string> MessageLogged;

        public static void Info(string message)
        {
            Write("Info", message);
        }

        public static void Warn(string message)
        {
            Write("Warn", message);
        }

        public static void Error(string message)
        {
            Write("Error", message);
        }

        public static void Error(string message, System.Exception exception)
        {
            // Only the exception's Message is appended, after one space; the stack trace and any
            // inner exceptions are not logged.
            Write("Error", message + " " + exception.Message);
        }

        private static void Write(string level, string message)
        {
            string formatted = "[Quanelin][" + level + "] " + message;
            RhinoApp.WriteLine(formatted);
            MessageLogged?.Invoke(formatted);
        }
    }
}
