/*
 * Result holder that starts as not Ok, Code 0 and empty Ret; SetOk marks success and stores the
 * description, leaving Code unchanged.
 */
using System;

namespace XadesXml.Klasy
{
    public class KSeFResponse
    {
        public Boolean Ok { get; set; }
        public int Code { get; set; }
        public string Ret { get; set; }

        public KSeFResponse()
        {
            Ok = false;
            Code = 0;
            Ret = "";
        }

        public void SetOk(String cOpis)
        {
            Ok = true;
            Ret = cOpis;
        }
    }
}
