/*
 * Holds an authorization string: Read stores its argument as Authorization and resets Type, Host
 * and Key to empty, and GetKey returns Authorization unchanged.
 */
using System;

namespace XadesXml
{
    public class BlobAuthorization
    {
        public string Authorization { get; set; }
        public string Type { get; set; }
        public string Host { get; set; }
        public string Key { get; set; }

        public void Read(string cKey)
        {
            Authorization = cKey;
            Type = "";
            Host = "";
            Key = "";
            string[] s = cKey.Split(' ');
        }
        public string GetKey()
        {
            return Authorization;
        }
    }
}
