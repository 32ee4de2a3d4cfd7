/*
 * Holds a timestamp and challenge text; challenge starts empty rather than null.
 */
using System;

namespace XadesXml.Klasy
{
    class KSeFChallenge
    {
        public DateTimeOffset timestamp { get; set; }
        public string challenge { get; set; }

        public KSeFChallenge()
        {
            challenge = "";
        }
    }
}
