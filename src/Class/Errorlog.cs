/*
 * WriteError joins module, method, message and the exception's type name with " | " and turns line
 * breaks into spaces, so each entry stays on one line. TextLog then adds the local time and
 * appends the entry under one static lock, which keeps writers in this process from interleaving.
 */
using System;
using System.IO;

namespace GarvaRen.Class
{
    /// <summary>
    /// Appends dated lines to ErrorLog.txt beside the program. Writing the log never throws.
    /// </summary>
    public static class Errorlog
    {
        private static readonly object fileLock = new object();

        public static string LogFile
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ErrorLog.txt"); }
        }

        public static void WriteError(string module, string method, string message)
        {
            WriteError(module, method, message, null);
        }

        public static void WriteError(string module, string method, string message, Exception ex)
        {
            // Only the exception's type name is logged, not its message or stack, e.g. "Orders |
            // Load | failed | SqlException".
            TextLog((module + " | " + method + " | " + message + (ex == null ? "" : " | " + ex.GetType().Name)).Replace("\r", " ").Replace("\n", " "));
        }

        public static void TextLog(string text)
        {
            try
            {
                lock (fileLock)
                {
                    File.AppendAllText(LogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + text + Environment.NewLine);
                }
            }
            catch
            {
            }
        }
    }
}
