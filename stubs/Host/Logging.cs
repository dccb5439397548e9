// Stand-in for the host's application log: one line a message on Output (standard error).
using System.IO;

namespace Finkit.ManicTime.Shared.Logging
{
    public static class ApplicationLog
    {
        public static TextWriter Output { get; set; } = Console.Error;

        public static void WriteInfo(string message, params object[] args)
            => Write("INFO", args.Length == 0 ? message : string.Format(message, args));

        public static void WriteError(string message) => Write("ERROR", message);

        public static void WriteError(Exception exception) => Write("ERROR", exception.ToString());

        public static void WriteError(string message, Exception exception)
            => Write("ERROR", message + Environment.NewLine + exception);

        private static void Write(string level, string message)
        {
            lock (Output)
                Output.WriteLine($"{level} {message}");
        }
    }
}
