/*
 * Calls follow this order: PreInvoke, then AddParameter for each value, then Invoke, then
 * PostInvoke. PreInvoke clears the parameter list and both result strings, Invoke builds the
 * envelope from the list and fills ResultString or ErrorString, and PostInvoke clears the list
 * again. Invoke sets only one of the two strings, so skipping PreInvoke leaves the other one from
 * an earlier call. The three subclasses add nothing to the call itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace PKIWeb
{
    /// <summary>
    /// Posts a SOAP 1.1 call built from the added parameters and keeps the text of its result.
    /// </summary>
    public class WebServiceBase
    {
        private const string SoapNamespace = "http://schemas.xmlsoap.org/soap/envelope/";
        private const string ServiceNamespace = "http://tempuri.org/";

        private readonly string url;
        /// <summary>
        /// The list keeps insertion order and allows repeated names. Each pair becomes one child
        /// element of the method element, in that order.
        /// </summary>
        private readonly List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>>();

        public WebServiceBase(string url)
        {
            this.url = url;
        }

        public string ResultString { get; private set; }

        public string ErrorString { get; private set; }

        public void PreInvoke()
        {
            parameters.Clear();
            ResultString = string.Empty;
            ErrorString = string.Empty;
        }

        public void AddParameter(string name, string value)
        {
            // A null value is stored as empty text, which gives an empty element rather than a
            // missing one.
            parameters.Add(new KeyValuePair<string, string>(name, value ?? string.Empty));
        }

        public void Invoke(string method)
        {
            XNamespace soap = SoapNamespace;
            XNamespace svc = ServiceNamespace;
            XElement call = new XElement(svc + method, parameters.Select(p => new XElement(svc + p.Key, p.Value)));
            XDocument envelope = new XDocument(new XElement(soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", SoapNamespace), new XElement(soap + "Body", call)));
            // ContentLength below counts bytes, not characters: "é" counts as 2 bytes in UTF-8.
            byte[] body = Encoding.UTF8.GetBytes(envelope.ToString(SaveOptions.DisableFormatting));

            // The URL is resolved on every call, so a changed "ServiceHost" setting takes effect
            // at the next Invoke.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(ServiceUrl.Resolve(url));
            request.Method = "POST";
            request.ContentType = "text/xml; charset=utf-8";
            request.Headers.Add("SOAPAction", "\"" + ServiceNamespace + method + "\"");
            request.ContentLength = body.Length;
            // Failures while sending are not caught and reach the caller. So does a WebException
            // with no response, such as a refused connection.
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(body, 0, body.Length);
            }

            try
            {
                using (WebResponse response = request.GetResponse())
                {
                    XDocument reply = XDocument.Load(response.GetResponseStream());
                    // Only the first element named method plus "Result" anywhere in the reply is
                    // read, so a call to Signing reads SigningResult. If there is no such element,
                    // ResultString is empty.
                    XElement result = reply.Descendants(svc + (method + "Result")).FirstOrDefault();
                    ResultString = result == null ? string.Empty : result.Value;
                }
            }
            catch (WebException ex) when (ex.Response != null)
            {
                // a SOAP fault comes back with an error status; keep its text
                using (StreamReader reader = new StreamReader(ex.Response.GetResponseStream()))
                {
                    string text = reader.ReadToEnd();
                    try
                    {
                        // faultstring is looked up without a namespace, because SOAP 1.1 faults
                        // carry it unqualified.
                        XElement fault = XDocument.Parse(text).Descendants("faultstring").FirstOrDefault();
                        ErrorString = fault != null ? fault.Value : ex.Message;
                    }
                    catch (System.Xml.XmlException)
                    {
                        ErrorString = ex.Message + " " + text;
                    }
                }
            }
        }

        public void PostInvoke()
        {
            parameters.Clear();
        }
    }

    public class WebServiceAuth : WebServiceBase
    {
        public const string PARM_ADDCERTJOB = "AddCertJob";

        public WebServiceAuth(string url) : base(url)
        {
        }

        public bool IsTest { get; set; }
    }

    public class WebServiceCASigning : WebServiceBase
    {
        public WebServiceCASigning(string url) : base(url)
        {
        }
    }

    public class WebServiceCASigningProduction : WebServiceBase
    {
        public WebServiceCASigningProduction(string url) : base(url)
        {
        }
    }
}
