/*
 * Writes each log line to standard output with a millisecond timestamp and a level tag. The
 * Exception overload prints ToString, which includes the stack trace.
 */
using System;

namespace UniLib.Logger
{
    /// <summary>
    /// 日志：每条一行，带时间戳，写到控制台。
    /// </summary>
    public static class Log
    {
        public static void Info(string msg)
        {
            Write("INFO", msg);
        }
        public static void Error(string msg)
        {
            Write("ERROR", msg);
        }
        public static void Error(Exception ex)
        {
            Write("ERROR", ex.ToString());
        }
        private static void Write(string level, string msg)
        {
            Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {msg}");
        }
    }
}
