/*
 * Appends timestamped lines to a log file. Both SaveLog overloads pass the class's lSave flag to
 * SaveLogSys, which writes only when that flag is true and Dir is non-empty.
 */
using System;

namespace XadesXml
{
    //---------------------------------------------------------------------
    public static class JpkLog
    {
        static bool lSave = false;
        static string Dir = "";
        public static bool Headers = true;

        //-----------------------------------------------------------------
        public static void SaveLog(string cText)
        {
            SaveLogSys(cText, lSave, null);
        }
        //-----------------------------------------------------------------
        public static void SaveLog(string cText, string cPlik)
        {
            SaveLogSys(cText, lSave, cPlik);
        }
        //-----------------------------------------------------------------
        public static void SaveLogSys(string cText, bool lSave, string cPlik)
        {
            if (lSave && Dir != "")
            {
                try
                {
                    // Dir is prefixed directly to the file name, which defaults to Xades.log, so
                    // Dir must end with a path separator. Any write error is swallowed and the
                    // line is lost.
                    System.IO.StreamWriter sw = new System.IO.StreamWriter(Dir + (cPlik == null ? "Xades.log" : cPlik), true);
                    sw.WriteLine(DateTime.Now.ToString() + " : " + cText);
                    sw.Close();
                }
                catch
                {
                }
            }
        }
        //-----------------------------------------------------------------
    }
}
