using System;
using System.IO;

namespace XadesXml
{
    /// <summary>
    /// Dziennik programu: XadesXml.Log obok programu.
    /// </summary>
    public static class Util
    {
        private static readonly object oLock = new object();

        public static void SaveLog(string cText)
        {
            // Serializes appends from the UI and worker threads of this process only.
            lock (oLock)
            {
                // Errors such as a locked file or a read-only program folder are swallowed, so
                // logging never breaks the caller.
                try
                {
                    File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "XadesXml.Log"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + cText + Environment.NewLine);
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Dziennik systemowy (ten sam plik co CheckVat.SaveLogSys).
    /// </summary>
    public static class LibLog
    {
        public static void SaveLogSys(string cText)
        {
            Util.SaveLog(cText);
        }
    }

    public enum SignStat
    {
        UnKnown,
        Ok,
        Fail,
        Error
    }

    public enum SignMethod
    {
        AsItcXades,
        DssXades,
        XadesNetLib,
        ClipperXades,
        VatXades
    }

    public enum CertUsageType
    {
        Verification,
        Decryption
    }
}
