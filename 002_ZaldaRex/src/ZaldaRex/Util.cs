/*
 * Keeps process-wide state and helpers: WorkStatus names the stages of work, ProgParam holds run
 * flags, and Util adds logging, instance counting, file deletion and the per-user IPC channel
 * name.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace ZaldaRex
{
    public enum WorkStatus
    {
        Initializing,
        Waiting,
        Working,
        Ending
    }

    public static class ProgParam
    {
        public static bool lTest = false;
        public static bool lProg = false;
        public static bool lDesign = false;
    }

    /// <summary>
    /// Parametry programu i skrzynka komunikatów serwera (cServer/cSerPar -> cResponse), wspólne dla wątków.
    /// </summary>
    public static class Util
    {
        /// <summary>
        /// volatile gives other threads the latest written value of each field without a lock.
        /// </summary>
        public static volatile string cMode = "";
        public static volatile string cParam = "";
        public static volatile string cServer = "";
        public static volatile string cSerPar = "";
        public static volatile string cResponse = "";
        public static volatile string cFileXml = "";
        public static volatile string SqlAdo = "";
        public static volatile bool lServer = false;
        private static readonly object oLock = new object();

        /// <summary>
        /// Zabezpieczenie kanałów IPC; Mono nie zabezpiecza kanału unix i odrzuca rejestrację z true.
        /// </summary>
        public static readonly bool lSecure = Type.GetType("Mono.Runtime") == null;

        public static void SaveLog(string cText)
        {
            // The lock keeps threads in this process from interleaving log lines; each line reads
            // "yyyy-MM-dd HH:mm:ss [pid] text", and any write error is swallowed so logging never
            // throws.
            lock (oLock)
            {
                try
                {
                    File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZaldaRex.Log"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + Process.GetCurrentProcess().Id + "] " + cText + Environment.NewLine);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// 1, gdy działa tylko ten program ZaldaRex (Mono pokazuje inne programy jako "mono-sgen": liczą się po linii poleceń).
        /// </summary>
        public static int IsProcesRunning()
        {
            // The count includes this process itself; /proc entries exist only on Linux-like
            // systems, so elsewhere the loop below adds nothing.
            int nIle = Process.GetProcessesByName("ZaldaRex").Length + Process.GetProcessesByName("ZaldaRex.Exe").Length;
            foreach (Process oProc in Process.GetProcessesByName("mono-sgen"))
            {
                string cCmd = "/proc/" + oProc.Id + "/cmdline";
                // Other mono-sgen processes count only if their command line mentions
                // zaldarex.exe, compared in lower case.
                if (oProc.Id != Process.GetCurrentProcess().Id && File.Exists(cCmd) && File.ReadAllText(cCmd).ToLower().Contains("zaldarex.exe"))
                    nIle++;
            }
            return nIle;
        }

        public static void DeleteFile(string cFile)
        {
            try
            {
                File.Delete(cFile);
            }
            catch (Exception e)
            {
                // Failures are logged, not thrown, so callers continue when deletion fails.
                SaveLog("Błąd usuwania pliku " + cFile + " : " + e.Message);
            }
        }

        public static string GetIpcChannel()
        {
            // The user name makes the channel per user, so different users on one machine get
            // separate channels.
            return "ZaldaRex_" + Environment.UserName;
        }
    }
}
