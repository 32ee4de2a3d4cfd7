/*
 * Nested error holder: KSefException wraps one KSeFExcInfo with service and reference fields plus
 * a list of KSeFExcDetail entries, each an integer code with a description. No constructor assigns
 * anything, so the list is null until set.
 */
using System.Collections.Generic;

namespace XadesXml.Klasy
{
    public class KSefException
    {
        public KSeFExcInfo exception { get; set; }

        public KSefException()
        {
        }
    }

    public class KSeFExcInfo
    {
        public string serviceCtx { get; set; }
        public string serviceCode { get; set; }
        public string serviceName { get; set; }
        public string timestamp { get; set; }
        public string referenceNumber { get; set; }
        public List<KSeFExcDetail> exceptionDetailList { get; set; }

        public KSeFExcInfo()
        {
        }
    }

    public class KSeFExcDetail
    {
        public int exceptionCode { get; set; }
        public string exceptionDescription { get; set; }

        public KSeFExcDetail()
        {
        }
    }
}
