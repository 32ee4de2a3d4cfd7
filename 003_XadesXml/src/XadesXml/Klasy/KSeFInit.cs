/*
 * Plain data holders for a session result: KSeFInit carries a timestamp, a reference number and a
 * KSeFToken, whose KSefContext groups a KSefContextIdentifier, a KSefContextName and a list of
 * KSefRole entries. Every timestamp is kept as a string, so nothing here parses dates. None of the
 * constructors assign anything, so every nested object and the role list stay null until a caller
 * or serializer fills them.
 */
using System.Collections.Generic;

namespace XadesXml.Klasy
{
    public class KSeFInit
    {
        public string timestamp { get; set; }
        public string referenceNumber { get; set; }
        public KSeFToken sessionToken { get; set; }

        public KSeFInit()
        {
        }
    }

    public class KSeFToken
    {
        public string token { get; set; }
        public KSefContext context { get; set; }

        public KSeFToken()
        {
        }
    }

    public class KSefContext 
    {
        public KSefContextIdentifier contextIdentifier { get; set; }
        public KSefContextName contextName { get; set; }
        public List<KSefRole> credentialsRoleList { get; set; }

        public KSefContext()
        {
        }
    }

    public class KSefRole
    {
        public string type { get; set; }
        public string roleType { get; set; }
        public string roleDescription { get; set; }
        public string startTimestamp { get; set; }

        public KSefRole()
        {
        }
    }

    public class KSefContextIdentifier 
    {
        public string type { get; set; }
        public string identifier { get; set; }

        public KSefContextIdentifier()
        {
        }
    }

    public class KSefContextName 
    {
        public string fullName { get; set; }

        public KSefContextName()
        {
        }
    }
}
