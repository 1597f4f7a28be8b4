/*
 * SOAP client for the authentication service. The constructor points Url at the default endpoint,
 * or through ServiceUrl.Resolve at the configured "ServiceHost". AuthenticateUser sends a wrapped
 * request with no body parameters, so all the server receives comes from the
 * SecuredWebServiceHeaderValue header, which the caller fills beforehand.
 */
using System;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace PKIWeb.AuthServiceMFG
{
    [WebServiceBinding(Name = "WebServiceSoap", Namespace = "http://tempuri.org/")]
    public class WebService : SoapHttpClientProtocol
    {
        public SecuredWebServiceHeader SecuredWebServiceHeaderValue;

        public WebService()
        {
            this.Url = ServiceUrl.Resolve("https://auth.example/AuthService.asmx");
        }

        [SoapHeader("SecuredWebServiceHeaderValue")]
        [SoapDocumentMethod("http://tempuri.org/AuthenticateUser", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string AuthenticateUser()
        {
            // Invoke returns the reply's out values in order, and element 0 is the operation's
            // string result.
            object[] results = this.Invoke("AuthenticateUser", new object[0]);
            return ((string)(results[0]));
        }
    }

    [XmlType(Namespace = "http://tempuri.org/")]
    [XmlRoot(Namespace = "http://tempuri.org/", IsNullable = false)]
    public class SecuredWebServiceHeader : SoapHeader
    {
        public string UserToken;

        public string ProductName;

        public string SupervisorSecurity;

        public string OperatorSecurity;
    }
}
