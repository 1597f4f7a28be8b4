using System;
using System.Text.RegularExpressions;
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
                return XDocument.Parse(Regex.Replace(oldXml.ToString(), "xmlns:?[^=]*=[\"][^\"]*[\"]", "", RegexOptions.Multiline));
            }
            catch (XmlException ex)
            {
                throw new XmlException(ex.Message + " while parsing XML");
            }
        }

        public static XDocument RemoveNamespaces(string oldXml)
        {
            return RemoveNamespaces(XDocument.Parse(oldXml));
        }

        /// <summary>
        /// Removes XML escaped string for special characters
        /// </summary>
        /// <param name="escapedString"></param>
        /// <returns>Unescaped text</returns>
        public static string UnescapeString(String escapedString)
        {
            return WebUtility.HtmlDecode(escapedString);
        }
    }
}
