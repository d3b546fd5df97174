// Stand-in for the host's plug-in SDK (ModuleShared): its default console logger and safe event raising.
using System;

namespace ModuleShared
{
    public static class Utilities
    {
        public static ILogger DefaultLogger { get; } = new ConsoleLogger();

        public static void InvokeSafe<T>(this EventHandler<T>? handler, object? sender, T args)
        {
            if (handler == null)
            {
                return;
            }

            foreach (EventHandler<T> subscriber in handler.GetInvocationList())
            {
                try
                {
                    subscriber(sender, args);
                }
                catch (Exception e)
                {
                    DefaultLogger.WriteException(e);
                }
            }
        }

        private class ConsoleLogger : ILogger
        {
            public void Debug(string message) => Console.WriteLine($"[Debug] {message}");
            public void Info(string message) => Console.WriteLine($"[Info] {message}");
            public void Warning(string message) => Console.WriteLine($"[Warning] {message}");
            public void Error(string message) => Console.WriteLine($"[Error] {message}");
            public void WriteException(Exception exception) => Console.WriteLine($"[Error] {exception}");
        }
    }
}
