/*
 * Keeps XML nodes in a private list and serves them through the XmlNodeList contract, so a caller
 * can fill it with Add and then index, count or enumerate the nodes in the order they were added.
 */
namespace Security.Cryptography.Xml
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Xml;

    internal sealed class XmlDSigNodeList : XmlNodeList
    {
        private List<XmlNode> m_list = new List<XmlNode>();

        public void Add(XmlNode node)
        {
            this.m_list.Add(node);
        }

        public override IEnumerator GetEnumerator()
        {
            return this.m_list.GetEnumerator();
        }

        public override XmlNode Item(int index)
        {
            return this.m_list[index];
        }

        public override int Count
        {
            get
            {
                return this.m_list.Count;
            }
        }
    }
}
