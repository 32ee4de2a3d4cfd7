/*
 * Converts between a list of key/value blob headers and named properties. The constructor copies
 * each recognized header value into its property, and GetHeader rebuilds a list from those
 * properties. Together they let a caller read a header set, change single values and emit the set
 * again.
 */
using System;
using System.Collections.Generic;

namespace XadesXml
{
    public class BlobHeader
    {
        public string ContentType { get; set; }
        public string xMsDate { get; set; }
        public string xMsVersion { get; set; }
        public string ContentMD5 { get; set; }
        public string xMsBlobType { get; set; }
        public string Authorization { get; set; }
        
        public BlobHeader(List<JpkBlobHeader> header, JpkBlobFile oBlob)
        {
            // Keys are compared with exact, case-sensitive equality, so unrecognized or
            // differently cased keys are ignored; if a key repeats, the later value wins.
            foreach (JpkBlobHeader element in header)
            {
                if (element.Key == "x-ms-date")
                {
                    xMsDate = element.Value;
                }
                else if (element.Key == "x-ms-version")
                {
                    xMsVersion = element.Value;
                }
                else if (element.Key == "Content-MD5")
                {
                    ContentMD5 = element.Value;
                }
                else if (element.Key == "x-ms-blob-type")
                {
                    xMsBlobType = element.Value;
                }
                else if (element.Key == "Content-Type")
                {
                    ContentType = element.Value;
                }
                else if (element.Key == "Authorization")
                {
                    Authorization = element.Value;
                }
            }
        }
        /// <summary>
        /// Emits headers in a fixed order (date, version, MD5, blob type, authorization) and skips
        /// any property that is null or empty, so an instance with none of these set returns an
        /// empty list.
        /// </summary>
        public List<JpkBlobHeader> GetHeader()
        {
            List<JpkBlobHeader> lh = new List<JpkBlobHeader>();
            if (!string.IsNullOrEmpty(xMsDate))
            {
                lh.Add(new JpkBlobHeader { Key = "x-ms-date", Value = xMsDate });
            }
            if (!string.IsNullOrEmpty(xMsVersion))
            {
                lh.Add(new JpkBlobHeader { Key = "x-ms-version", Value = xMsVersion });
            }
            if (!string.IsNullOrEmpty(ContentMD5))
            {
                lh.Add(new JpkBlobHeader { Key = "Content-MD5", Value = ContentMD5 });
            }
            if (!string.IsNullOrEmpty(xMsBlobType))
            {
                lh.Add(new JpkBlobHeader { Key = "x-ms-blob-type", Value = xMsBlobType });
            }
            if (!string.IsNullOrEmpty(Authorization))
            {
                lh.Add(new JpkBlobHeader { Key = "Authorization", Value = Authorization });
            }
            return lh;
        }
    }
}
