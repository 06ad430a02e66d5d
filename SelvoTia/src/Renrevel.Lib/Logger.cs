/*
 * Appends timestamped lines to one shared log file in the temp folder through a single static
 * writer, which the first Log call opens in append mode. The format and exception overloads turn
 * their input into text and pass it to the string overload. Close drops the writer, so a later Log
 * opens the file again.
 */
namespace Renrevel.Lib
{
    using System;
    using System.IO;

    /// <summary>
    /// one log file in the temp folder, opened on first use.
    /// </summary>
    public static class Logger
    {
        private static StreamWriter s_writer;

        public static void Log(string message)
        {
            if (s_writer == null)
            {
                // FileShare.ReadWrite lets other processes read or write the log while this writer
                // holds it.
                s_writer = new StreamWriter(
                    new FileStream(
                        Path.Combine(Path.GetTempPath(), "Renrevel.log"),
                        FileMode.Append, FileAccess.Write, FileShare.ReadWrite));
            }
            s_writer.WriteLine("{0:yyyy/MM/dd HH:mm:ss} {1}", DateTime.Now, message);
        }

        public static void Log(string format, params object[] args)
        {
            Log(string.Format(format, args));
        }

        public static void Log(Exception ex)
        {
            Log(ex.ToString());
        }

        public static void Close()
        {
            if (s_writer != null)
            {
                s_writer.Close();
                s_writer = null;
            }
        }
    }
}
