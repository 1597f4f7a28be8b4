using System;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace PKIWeb
{
    public class XMLParser
    {
        /// <summary>
        /// Reads the child elements of the element named root (given with or without brackets).
        /// For child k: labels[2k] = "&lt;Name&gt;", labels[2k+1] = "&lt;/Name&gt;", values[2k] = values[2k+1] = its text.
        /// </summary>
        /// <returns>False when the text is not XML or holds no such element.</returns>
        public bool ParseXMLString(string xml, string root, ref string[] labels, ref string[] values)
        {
            string rootName = root.Trim().Trim('<', '>', '/');
            XElement rootElement;
            try
            {
                rootElement = XDocument.Parse(xml).Descendants().FirstOrDefault(e => e.Name.LocalName == rootName);
            }
            catch (XmlException)
            {
                return false;
            }
            if (rootElement == null)
            {
                return false;
            }

            XElement[] children = rootElement.Elements().ToArray();
            labels = new string[children.Length * 2];
            values = new string[children.Length * 2];
            for (int k = 0; k < children.Length; k++)
            {
                string name = children[k].Name.LocalName;
                labels[2 * k] = "<" + name + ">";
                labels[2 * k + 1] = "</" + name + ">";
                values[2 * k] = children[k].Value;
                values[2 * k + 1] = children[k].Value;
            }
            return true;
        }
    }
}
