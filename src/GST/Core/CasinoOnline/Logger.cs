/*
 * Appends timestamped lines to text files under App_Data/Logs in the application's base folder,
 * one file per provider per day, and creates the folder when needed.
 */
using System;
using System.IO;

namespace GST.Core.CasinoOnline
{
    /// <summary>Logs of the payment and game providers' traffic: one file a provider a day under App_Data/Logs.</summary>
    public static class Logger
    {
        private static readonly object Sync = new object();

        public static void AddMP(string text) { Write("MercadoPago", text); }
        public static void AddLogPrisma(string text) { Write("Prisma", text); }
        public static void AddLogWAC(string text) { Write("WAC", text); }
        public static void AddLogGroove(string text) { Write("Groove", text); }
        public static void AddLogEvolution(string text) { Write("Evolution", text); }
        public static void AddLogAltenar(string text) { Write("Altenar", text); }

        public static void AddLogCT(string text, long idCallTime, long elapsed)
        {
            // Prefixes the call id and the elapsed time: id 42 taking 15 ms logs "[42] [15 ms] "
            // followed by the text.
            Write("CT", string.Format("[{0}] [{1} ms] {2}", idCallTime, elapsed, text));
        }

        private static void Write(string provider, string text)
        {
            // Any failure, such as denied access, is swallowed, so logging never breaks the
            // caller.
            try
            {
                string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data", "Logs");
                Directory.CreateDirectory(folder);
                // The name holds the provider and the current date as yyyyMMdd, so each day starts
                // a new file.
                string file = Path.Combine(folder, string.Format("{0}_{1:yyyyMMdd}.log", provider, DateTime.Now));
                // The lock makes appends from this process one at a time, so lines from concurrent
                // requests don't mix.
                lock (Sync)
                    File.AppendAllText(file, string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1}{2}", DateTime.Now, text, Environment.NewLine));
            }
            catch (Exception)
            {
            }
        }
    }
}
