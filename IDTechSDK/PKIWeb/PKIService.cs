/*
 * SOAP client for a certificate service. Each call posts a wrapped document-literal request whose
 * SOAPAction and element names come from the attribute above it, and every call carries
 * SecuredWebServiceHeaderValue as a SOAP header. Signing and SigningSingleCert send the device CSR
 * as their one body parameter. MFGCommandSigning, MSGSigning and DeviceClientCerts send none, so
 * any input for them travels only in header fields such as DataContent or EchoMsg. Each call
 * returns the server's string result unchanged.
 */
using System;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace PKIWeb.PKIService
{
    [WebServiceBinding(Name = "CertServiceSoap", Namespace = "http://tempuri.org/")]
    public class CertService : SoapHttpClientProtocol
    {
        /// <summary>
        /// Set this before a call. The same object is serialized into the header of every request
        /// until it is replaced.
        /// </summary>
        public SecuredWebServiceHeader SecuredWebServiceHeaderValue;

        public CertService()
        {
            // The endpoint is fixed at construction, so a later change of the "ServiceHost"
            // setting does not affect an existing instance.
            this.Url = ServiceUrl.Resolve("http://certservice.example:4011/CertService.asmx");
        }

        /// <summary>
        /// deviceCSR is sent as the text of the deviceCSR element, and the proxy does no checking
        /// or encoding of it.
        /// </summary>
        [SoapHeader("SecuredWebServiceHeaderValue")]
        [SoapDocumentMethod("http://tempuri.org/Signing", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string Signing(string deviceCSR)
        {
            object[] results = this.Invoke("Signing", new object[] { deviceCSR });
            return ((string)(results[0]));
        }

        [SoapHeader("SecuredWebServiceHeaderValue")]
        [SoapDocumentMethod("http://tempuri.org/SigningSingleCert", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string SigningSingleCert(string deviceCSR)
        {
            object[] results = this.Invoke("SigningSingleCert", new object[] { deviceCSR });
            return ((string)(results[0]));
        }

        [SoapHeader("SecuredWebServiceHeaderValue")]
        [SoapDocumentMethod("http://tempuri.org/MFGCommandSigning", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string MFGCommandSigning()
        {
            object[] results = this.Invoke("MFGCommandSigning", new object[0]);
            return ((string)(results[0]));
        }

        [SoapHeader("SecuredWebServiceHeaderValue")]
        [SoapDocumentMethod("http://tempuri.org/MSGSigning", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string MSGSigning()
        {
            object[] results = this.Invoke("MSGSigning", new object[0]);
            return ((string)(results[0]));
        }

        /// <summary>
        /// Only this client declares DeviceClientCerts; the manufacturing CertService has no such
        /// call.
        /// </summary>
        [SoapHeader("SecuredWebServiceHeaderValue")]
        [SoapDocumentMethod("http://tempuri.org/DeviceClientCerts", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string DeviceClientCerts()
        {
            object[] results = this.Invoke("DeviceClientCerts", new object[0]);
            return ((string)(results[0]));
        }
    }

    /// <summary>
    /// Each public field becomes a child element of the header. XmlSerializer leaves out fields
    /// that are null, so only the fields that were set are sent.
    /// </summary>
    [XmlType(Namespace = "http://tempuri.org/")]
    [XmlRoot(Namespace = "http://tempuri.org/", IsNullable = false)]
    public class SecuredWebServiceHeader : SoapHeader
    {
        public string Username;

        public string Password;

        public string DeviceSerialNumber;

        public string CertSerialNumber;

        public string ProductName;

        public string AuthenticatedToken;

        public string EchoMsg;

        public string DataContent;
    }
}
