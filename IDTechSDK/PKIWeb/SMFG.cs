using System;
using System.Linq;
using IDTechSDK;

namespace PKIWeb
{
    public class SMFG
    {

        public static RETURN_CODE DeviceClientCerts(string serialnum, ref string[] certlist, ref string[] certvalue, ref string response)
        {
            RETURN_CODE result = RETURN_CODE.RETURN_CODE_FAIL;

            //Test for cert exists and get data

            try
            {
                // Cert call
                string webServiceResult = "";
                string operatorName = Environment.UserDomainName + "\\" + Environment.UserName;

                // Cert Request
                PKIService.CertService certservice = new PKIService.CertService();

                // Set Header for Request
                PKIService.SecuredWebServiceHeader certheader = new PKIService.SecuredWebServiceHeader();
                certheader.Username = operatorName;
                certheader.Password = "";
                certheader.DeviceSerialNumber = serialnum;
                certheader.CertSerialNumber = serialnum;
                certheader.ProductName = "DDynamo";

                // Assign Header
                certservice.SecuredWebServiceHeaderValue = certheader;

                // Both output arrays are replaced here, before the call, so after any later
                // failure the caller gets an empty list and four null values instead of its own
                // arrays.
                certlist = new string[0];
                certvalue = new string[4];

                webServiceResult = certservice.DeviceClientCerts();

                PKIWeb.XMLParser xmlparser = new XMLParser();

                // An error reply goes back raw in response with NAK. A parse failure leaves result
                // at FAIL and does not touch response.
                if (webServiceResult.Contains("<Error_"))
                {
                    // Source not certified
                    response = webServiceResult;
                    result = RETURN_CODE.RETURN_CODE_NAK;
                }
                else
                {
                    
                    // found
                    Array.Resize(ref certvalue, 0);
                    Array.Resize(ref certvalue, 4);

                    if (xmlparser.ParseXMLString(webServiceResult, "<PKI_Client_Info>", ref certlist, ref certvalue))
                    {
                        result = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
                    }

                    
                }
            }
            catch (Exception ex)
            {
                response = "ERROR: " + ex.Message;
                result = RETURN_CODE.RETURN_CODE_FAIL;
            }


            return result;
        }

    } // class SMFG
}
