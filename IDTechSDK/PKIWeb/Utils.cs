/*
 * Normalises XML by stripping namespaces from a document, and decodes escaped text. The string
 * overload parses first and then hands the result to the XDocument overload.
 */
using System;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Net;


namespace PKIWeb
{
    public class Utils
    {
        /// <summary>
        /// Also pretty prints XML.
        /// </summary>
        /// <param name="oldXml"></param>
        /// <returns></returns>
        public static XDocument RemoveNamespaces(XDocument oldXml)
        {
            try
            {
                // Works on a copy, so oldXml stays unchanged. Each element and attribute is
                // renamed to its local name and namespace declarations are dropped. Reserialising
                // with ToString and reparsing then gives an indented document.
                XDocument newXml = new XDocument(oldXml);
                foreach (XElement element in newXml.Descendants())
                {
                    element.ReplaceAttributes(element.Attributes().Where(a => !a.IsNamespaceDeclaration).Select(a => new XAttribute(a.Name.LocalName, a.Value)));
                    element.Name = element.Name.LocalName;
                }
                return XDocument.Parse(newXml.ToString());
            }
            catch (XmlException ex)
            {
                throw new XmlException(ex.Message + " while parsing XML");
            }
        }

        public static XDocument RemoveNamespaces(string oldXml)
        {
            // Parse errors here happen before the other overload's try block, so they reach the
            // caller without the " while parsing XML" suffix.
            return RemoveNamespaces(XDocument.Parse(oldXml));
        }

        /// <summary>
        /// Removes XML escaped string for special characters
        /// </summary>
        /// <param name="escapedString"></param>
        /// <returns>Unescaped text</returns>
        public static string UnescapeString(String escapedString)
        {
            // Decodes entities such as &amp; and &lt; back to & and <.
            return WebUtility.HtmlDecode(escapedString);
        }
    }
}
