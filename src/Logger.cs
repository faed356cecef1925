/*
 * Formats each message as one timestamped line with a Turkish level tag, prints it to the console
 * and appends it to the log file in the data directory. One lock keeps lines from different
 * threads from interleaving. If an I/O or access error stops the file write, the console still
 * gets the line plus a notice; other exceptions propagate to the caller.
 */
using System;
using System.IO;
using System.Text;

namespace TorraLia.HuginS1
{
    /// <summary>Zaman ve seviyesiyle her satırı konsola ve veri klasöründeki log dosyasına yazar.</summary>
    public static class Logger
    {
        private static readonly object Sync = new object();

        /// <summary>
        /// Re-evaluated on each write, so it follows the current data directory.
        /// </summary>
        public static string LogFile => Path.Combine(AppSettings.DataDirectory, "TorraLia.HuginS1.log");

        public static void Info(string message) => Write("BİLGİ", message);
        public static void Success(string message) => Write("BAŞARI", message);
        public static void Warning(string message) => Write("UYARI", message);
        public static void Error(string message) => Write("HATA", message);
        public static void Data(string message) => Write("VERİ", message);

        private static void Write(string level, string message)
        {
            // The timestamp is taken before the lock, so under contention file order can differ
            // slightly from timestamp order.
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}";
            lock (Sync)
            {
                Console.WriteLine(line);
                try
                {
                    Directory.CreateDirectory(AppSettings.DataDirectory);
                    // UTF-8 without a byte order mark, so appending never inserts a BOM in the
                    // middle of the file.
                    File.AppendAllText(LogFile, line + Environment.NewLine, new UTF8Encoding(false));
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    Console.WriteLine("Log dosyasına yazılamadı: " + ex.Message);
                }
            }
        }
    }
}
