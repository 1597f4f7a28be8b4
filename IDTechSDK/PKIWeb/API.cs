/*
 * Sends device data to a remote certificate and signing web service and turns the replies into
 * strings or RETURN_CODE values. The string-returning wrappers build a WebService* client on the
 * shared webSvcURL and call it in a fixed order: PreInvoke, one AddParameter per field, Invoke
 * with an operation name, and PostInvoke in a finally block. They then append the client's
 * ErrorString to the caller's errString and return ResultString. The RETURN_CODE methods
 * hex-encode device bytes and choose a proxy from isTest, which some of them force to false on a
 * stage server. They fill a SecuredWebServiceHeader, call one operation, and treat any reply
 * containing an <errormessage> tag as an error; the certificate methods also parse the XML reply
 * to pull out the device certificate. The only mutable shared state is webSvcURL, which ChangeUrl
 * replaces.
 */
using System;



using IDTechSDK;
using PKIWeb.PKIService;

namespace PKIWeb {
    /// <summary>
    /// Every member is static, so all callers in the process share the one endpoint field and
    /// nothing else.
    /// </summary>
    public class API {
        // initialize properties
        private static string webSvcURL = "http://certservice.example:4011/CertService.asmx";
        private const string CE_PaddingMethod = "2";
        private const string SA_SaltLength = "2";
        private const string FC_ServerSessionKey = "1";
        private const string RF_ReturnMethod = "0";
        private const string RG_HashAlgorithm = "1";
        private const string SuccessCode = "89";

        /// <summary>
        /// Stores the new endpoint as given, with no check, for every later wrapper call in the
        /// process. It has no effect on calls already in progress, because each of those already
        /// holds its own client.
        /// </summary>
        public static void ChangeUrl(string webserviceEndpoint) {
            webSvcURL = webserviceEndpoint;
        }
        // initialize methods

        public static string AuthenticateUser(WebParamAuth authParam, bool isTest, ref string errString) {
            // Each call gets a fresh client, so no parameters or results carry over between calls.
            // Only the user token, version and the supervisor and operator security values come
            // from authParam; the other fields are sent as empty strings rather than left out.
            WebServiceAuth AuthAPISvc = new WebServiceAuth(webSvcURL);
            AuthAPISvc.PreInvoke();

            // Only this wrapper sets IsTest on its client, and it does so before any parameter is
            // added. The signing wrappers leave the client's own default in place.
            AuthAPISvc.IsTest = isTest;

            AuthAPISvc.AddParameter(WebParamAuth.PARM_USERTOKEN, authParam.UserToken);
            AuthAPISvc.AddParameter(WebParamAuth.PARM_PASSWORD, "");
            AuthAPISvc.AddParameter(WebParamAuth.PARM_PRICE, "");
            AuthAPISvc.AddParameter(WebParamAuth.PARM_VERSION, authParam.Version);
            AuthAPISvc.AddParameter(WebParamAuth.PARM_DEVSERIAL, "");
            AuthAPISvc.AddParameter(WebParamAuth.PARM_MANUFACTURINGINFO, "");
            AuthAPISvc.AddParameter(WebParamAuth.PARM_CONFIGUUID, "");
            AuthAPISvc.AddParameter(WebParamAuth.PARM_MANUFACTURINGDATE, "");
            AuthAPISvc.AddParameter(WebParamAuth.PARM_SUPERVISOR, authParam.SupervisorSecurity);
            AuthAPISvc.AddParameter(WebParamAuth.PARM_OPERATOR, authParam.OperatorSecurity);
            try {
                // The parameter keys come from WebParamAuth, but the operation name passed to
                // Invoke comes from WebServiceAuth.
                AuthAPISvc.Invoke(WebServiceAuth.PARM_ADDCERTJOB);
            } catch (Exception ex) {
                // If Invoke throws, the exception text replaces whatever errString held on entry.
                // If it does not throw, the incoming text is kept and the client's ErrorString is
                // appended to it below.
                errString = ex.Message;
            } finally {
                // Because PostInvoke sits in the finally block, it runs whether or not Invoke
                // threw, so the client is always wound down before its error and result are read.
                AuthAPISvc.PostInvoke();
            }
            // Failures come back as text, not as exceptions. ResultString is returned even after a
            // caught exception, so callers should pass errString in empty and check it after the
            // call instead of trusting the return value alone.
            errString = errString + AuthAPISvc.ErrorString;
            return AuthAPISvc.ResultString;
        }

        /// <summary>
        /// Sends the eleven signing fields of param and invokes the PARM_PKISIGNING operation,
        /// following the same PreInvoke, AddParameter, Invoke, PostInvoke order as
        /// AuthenticateUser. The result and the error are reported the same way: ResultString is
        /// returned and ErrorString is appended to errString.
        /// </summary>
        public static string Signing(WebParamCASigning param, ref string errString) {
            WebServiceCASigning webSvc = new WebServiceCASigning(webSvcURL);
            webSvc.PreInvoke();
            webSvc.AddParameter(WebParamCASigning.PARM_USERNAME, param.UserName);
            webSvc.AddParameter(WebParamCASigning.PARM_PASSWORD, param.Password);
            webSvc.AddParameter(WebParamCASigning.PARM_DEVSERIALNUMBER, param.DeviceSerialNumber);
            webSvc.AddParameter(WebParamCASigning.PARM_CERTSERIALNUMBER, param.DeviceSerialNumber);
            webSvc.AddParameter(WebParamCASigning.PARM_PRODUCT, param.ProductName);
            webSvc.AddParameter(WebParamCASigning.PARM_MODELNUMBER, param.ModelNumber);
            webSvc.AddParameter(WebParamCASigning.PARM_TOKEN, param.AuthenticatedToken);
            webSvc.AddParameter(WebParamCASigning.PARM_DATACONTENT, param.DataContent);
            webSvc.AddParameter(WebParamCASigning.PARM_ECHOMSG, param.EchoMsg);
            webSvc.AddParameter(WebParamCASigning.PARM_ISTOBEHASHED, param.IsTobeHashed);
            webSvc.AddParameter(WebParamCASigning.PARM_FILECONTENT, param.FileContent);
            try {
                webSvc.Invoke(WebParamCASigning.PARM_PKISIGNING);
            } catch (Exception ex) {
                // This is the only wrapper that adds a fixed suffix to the exception text, so a
                // caller reading errString can tell that this particular call failed.
                errString = ex.Message + " (signing service)";
            } finally {
                webSvc.PostInvoke();
            }
            errString = errString + webSvc.ErrorString;
            return webSvc.ResultString;
        }

        /// <summary>
        /// Sends the same eleven fields and the same operation name as Signing, but through
        /// WebServiceCASigningProduction. pki_SignCertProduction relies on it to get certificate
        /// XML back, passing the caller's credentials and carrying the hex CSR in FileContent.
        /// </summary>
        public static string SigningProduction(WebParamCASigning param, ref string errString) {
            WebServiceCASigningProduction webSvcProduction = new WebServiceCASigningProduction(webSvcURL);
            webSvcProduction.PreInvoke();
            webSvcProduction.AddParameter(WebParamCASigning.PARM_USERNAME, param.UserName);
            webSvcProduction.AddParameter(WebParamCASigning.PARM_PASSWORD, param.Password);
            webSvcProduction.AddParameter(WebParamCASigning.PARM_DEVSERIALNUMBER, param.DeviceSerialNumber);
            webSvcProduction.AddParameter(WebParamCASigning.PARM_CERTSERIALNUMBER, param.DeviceSerialNumber);
            webSvcProduction.AddParameter(WebParamCASigning.PARM_PRODUCT, param.ProductName);
            webSvcProduction.AddParameter(WebParamCASigning.PARM_MODELNUMBER, param.ModelNumber);
            webSvcProduction.AddParameter(WebParamCASigning.PARM_TOKEN, param.AuthenticatedToken);
            webSvcProduction.AddParameter(WebParamCASigning.PARM_DATACONTENT, param.DataContent);
            webSvcProduction.AddParameter(WebParamCASigning.PARM_ECHOMSG, param.EchoMsg);
            webSvcProduction.AddParameter(WebParamCASigning.PARM_ISTOBEHASHED, param.IsTobeHashed);
            webSvcProduction.AddParameter(WebParamCASigning.PARM_FILECONTENT, param.FileContent);
            try {
                webSvcProduction.Invoke(WebParamCASigning.PARM_PKISIGNING);
            } catch (Exception ex) {
                errString = ex.Message;
            } finally {
                webSvcProduction.PostInvoke();
            }
            errString = errString + webSvcProduction.ErrorString;
            return webSvcProduction.ResultString;
        }

        /// <summary>
        /// Identical to Signing in its client type and fields; the only difference is that it
        /// invokes the PARM_PKISIGNING_SINGLE operation.
        /// </summary>
        public static string SigningSingleCert(WebParamCASigning param, ref string errString) {
            WebServiceCASigning webSvc = new WebServiceCASigning(webSvcURL);
            webSvc.PreInvoke();
            webSvc.AddParameter(WebParamCASigning.PARM_USERNAME, param.UserName);
            webSvc.AddParameter(WebParamCASigning.PARM_PASSWORD, param.Password);
            webSvc.AddParameter(WebParamCASigning.PARM_DEVSERIALNUMBER, param.DeviceSerialNumber);
            webSvc.AddParameter(WebParamCASigning.PARM_CERTSERIALNUMBER, param.DeviceSerialNumber);
            webSvc.AddParameter(WebParamCASigning.PARM_PRODUCT, param.ProductName);
            webSvc.AddParameter(WebParamCASigning.PARM_MODELNUMBER, param.ModelNumber);
            webSvc.AddParameter(WebParamCASigning.PARM_TOKEN, param.AuthenticatedToken);
            webSvc.AddParameter(WebParamCASigning.PARM_DATACONTENT, param.DataContent);
            webSvc.AddParameter(WebParamCASigning.PARM_ECHOMSG, param.EchoMsg);
            webSvc.AddParameter(WebParamCASigning.PARM_ISTOBEHASHED, param.IsTobeHashed);
            webSvc.AddParameter(WebParamCASigning.PARM_FILECONTENT, param.FileContent);
            try {
                webSvc.Invoke(WebParamCASigning.PARM_PKISIGNING_SINGLE);
            } catch (Exception ex) {
                errString = ex.Message;
            } finally {
                webSvc.PostInvoke();
            }
            errString = errString + webSvc.ErrorString;
            return webSvc.ResultString;
        }

        /// <summary>
        /// Identical to Signing except that it invokes PARM_PKISIGNING_MFGCOMMANDSIGNING.
        /// pki_SignMFGCommand uses it on its test path, with the packed command hex in DataContent
        /// and FileContent left empty.
        /// </summary>
        public static string MFGCommandSigning(WebParamCASigning param, ref string errString) {
            WebServiceCASigning webSvc = new WebServiceCASigning(webSvcURL);
            webSvc.PreInvoke();
            webSvc.AddParameter(WebParamCASigning.PARM_USERNAME, param.UserName);
            webSvc.AddParameter(WebParamCASigning.PARM_PASSWORD, param.Password);
            webSvc.AddParameter(WebParamCASigning.PARM_DEVSERIALNUMBER, param.DeviceSerialNumber);
            webSvc.AddParameter(WebParamCASigning.PARM_CERTSERIALNUMBER, param.DeviceSerialNumber);
            webSvc.AddParameter(WebParamCASigning.PARM_PRODUCT, param.ProductName);
            webSvc.AddParameter(WebParamCASigning.PARM_MODELNUMBER, param.ModelNumber);
            webSvc.AddParameter(WebParamCASigning.PARM_TOKEN, param.AuthenticatedToken);
            webSvc.AddParameter(WebParamCASigning.PARM_DATACONTENT, param.DataContent);
            webSvc.AddParameter(WebParamCASigning.PARM_ECHOMSG, param.EchoMsg);
            webSvc.AddParameter(WebParamCASigning.PARM_ISTOBEHASHED, param.IsTobeHashed);
            webSvc.AddParameter(WebParamCASigning.PARM_FILECONTENT, param.FileContent);
            try {
                webSvc.Invoke(WebParamCASigning.PARM_PKISIGNING_MFGCOMMANDSIGNING);
            } catch (Exception ex) {
                errString = ex.Message;
            } finally {
                webSvc.PostInvoke();
            }
            errString = errString + webSvc.ErrorString;
            return webSvc.ResultString;
        }

        /// <summary>
        /// Asks the service to sign a device CSR and returns the device certificate whose entry
        /// name contains serialnum. The CSR travels as hex and the reply comes back as XML. Errors
        /// are reported through the return code and response, never as an exception, because the
        /// whole body runs inside a try block.
        /// </summary>
        public static RETURN_CODE pki_SignCertSingle(bool isTest, byte[] deviceCSR, string serialnum, ref byte[] deviceCert, ref string[] certlist, ref string[] certvalue, ref string response) {
            RETURN_CODE sign_StatusCode = RETURN_CODE.RETURN_CODE_OK;
            try {
                // An empty CSR returns INVALID_PARAMETERS before any network call is made. A null
                // CSR throws at this line instead and ends in the catch block with
                // RETURN_CODE_ERROR.
                if (deviceCSR.Length == 0) {
                    sign_StatusCode = RETURN_CODE.RETURN_CODE_INVALID_PARAMETERS;
                } else {
                    string username = SiteGlobal.SiteUserName;
                    string deviceCSR_Hex = Common.getHexStringFromBytes(deviceCSR);
                    //begin signing
                    string certxmlfile = string.Empty;
                    string certxmlString = string.Empty;
                    
                    // A stage server overrides the caller's request, so on a stage server the
                    // PKIServiceMFG proxy is the one used.
                    if (SiteGlobal.isStageServer) {
                        isTest = false;
                    }

                    if (isTest == true) {
                        CertService service = new CertService();
                        SecuredWebServiceHeader authvalue = new SecuredWebServiceHeader();
                        authvalue.Username = username;
                        authvalue.Password = "";
                        authvalue.DeviceSerialNumber = serialnum;
                        authvalue.CertSerialNumber = serialnum;
                        authvalue.ProductName = "MiniKey";
                        service.SecuredWebServiceHeaderValue = authvalue;
                        // The single-cert operation takes the hex CSR as its argument, while the
                        // header carries the identity and the serial number. ToString turns the
                        // result into the XML text that is inspected below.
                        certxmlString = service.SigningSingleCert(deviceCSR_Hex).ToString();
                    }
                    else {
                        PKIWeb.PKIServiceMFG.CertService service = new PKIWeb.PKIServiceMFG.CertService();
                        PKIWeb.PKIServiceMFG.SecuredWebServiceHeader authvalue = new PKIWeb.PKIServiceMFG.SecuredWebServiceHeader();
                        authvalue.Username = username;
                        authvalue.Password = "";
                        authvalue.DeviceSerialNumber = serialnum;
                        authvalue.CertSerialNumber = serialnum;
                        authvalue.ProductName = "MiniKey";
                        service.SecuredWebServiceHeaderValue = authvalue;

                        certxmlString = service.SigningSingleCert(deviceCSR_Hex).ToString();
                    }

                    // certlist is replaced here whatever the caller passed in. On the error path
                    // it comes back as two null entries.
                    certlist = new string[2];
                    string[] elementvalue = new string[2];

                    XMLParser xmlParser = new XMLParser();

                    // Any reply containing the literal <errormessage> tag counts as a failure. The
                    // reply is returned verbatim in response, and deviceCert is left unchanged.
                    if (certxmlString.Contains("<errormessage>")) {
                        response = certxmlString;
                        sign_StatusCode = RETURN_CODE.RETURN_CODE_ERROR;
                    } else {
                        // certlist is grown to three entries, then handed by ref to ParseXMLString
                        // along with certvalue, which fills them from the reply's "root" element.
                        System.Array.Resize<string>(ref certlist, 3);
                        System.Array.Resize<string>(ref elementvalue, 3);
                        //pull root
                        if (xmlParser.ParseXMLString(certxmlString, "root", ref certlist, ref certvalue)) {
                            // Names are checked only at even indices, and the certificate body is
                            // read from the next, odd index of certvalue. For example, if
                            // certlist[2] contains serialnum, then certvalue[3] is turned into
                            // bytes. The first match wins. If nothing matches, deviceCert keeps
                            // its incoming value and the status stays OK. If certvalue has no
                            // entry at i + 1, the index exception is caught and the status becomes
                            // RETURN_CODE_ERROR.
                            for (int i = 0; i < certlist.Length; i = i + 2) {
                                if (certlist[i].Contains(serialnum))
                                {
                                    deviceCert = Common.getByteArray(certvalue[i + 1].ToString());
                                    break;
                                }
                            }
                        }
                    }
                }
            } catch (Exception ex) {
                // Here the exception text is appended after a newline to whatever response already
                // held. The other RETURN_CODE methods replace response instead.
                response = response + "\n" + ex.Message;
                sign_StatusCode = RETURN_CODE.RETURN_CODE_ERROR;
            }
            return sign_StatusCode;
        }

        public static RETURN_CODE pki_SignCert(bool isTest, byte[] deviceCSR, string serialnum, ref byte[] deviceCert, ref string[] certlist, ref string[] certvalue, ref string response) {
            RETURN_CODE sign_StatusCode = RETURN_CODE.RETURN_CODE_OK;
            try {
                if (deviceCSR.Length == 0) {
                    sign_StatusCode = RETURN_CODE.RETURN_CODE_INVALID_PARAMETERS;
                } else {
                    string username = System.Environment.UserDomainName + "\\" + Environment.UserName;
                    string deviceCSR_Hex = Common.getHexStringFromBytes(deviceCSR);
                    //begin signing
                    string certxmlfile = string.Empty;
                    string certxmlString = string.Empty;

                    if (isTest == true) {
                        CertService service = new CertService();
                        SecuredWebServiceHeader authvalue = new SecuredWebServiceHeader();
                        authvalue.Username = System.Environment.UserDomainName + "\\" + Environment.UserName;
                        authvalue.Password = "";
                        authvalue.DeviceSerialNumber = serialnum;
                        authvalue.CertSerialNumber = serialnum;
                        authvalue.ProductName = "MiniKey";
                        service.SecuredWebServiceHeaderValue = authvalue;

                        certxmlString = service.Signing(deviceCSR_Hex).ToString();
                    }
                    else
                    {
                        // The production header sends the identity again as AuthenticatedToken,
                        // and it omits CertSerialNumber and ProductName, which only the test
                        // header sets.
                        PKIWeb.PKIServiceMFG.CertService service = new PKIWeb.PKIServiceMFG.CertService();
                        PKIWeb.PKIServiceMFG.SecuredWebServiceHeader authvalue = new PKIWeb.PKIServiceMFG.SecuredWebServiceHeader();
                        authvalue.Username = System.Environment.UserDomainName + "\\" + Environment.UserName;
                        authvalue.Password = "";
                        authvalue.DeviceSerialNumber = serialnum;
                        authvalue.AuthenticatedToken = System.Environment.UserDomainName + "\\" + Environment.UserName;
                        service.SecuredWebServiceHeaderValue = authvalue;

                        certxmlString = service.Signing(deviceCSR_Hex).ToString();
                    }

                    certlist = new string[2];
                    string[] elementvalue = new string[2];

                    XMLParser xmlParser = new XMLParser();

                    // An empty reply is a failure here as well as one carrying <errormessage>. In
                    // both cases deviceCert is left untouched and RETURN_CODE_ERROR is returned.
                    if (certxmlString.Contains("<errormessage>")  || string.IsNullOrEmpty(certxmlString)) {
                        if (string.IsNullOrEmpty(certxmlString))
                        {
                            response = certxmlfile;
                        }
                        else
                        {
                            response = certxmlString;
                        }
                        
                        sign_StatusCode = RETURN_CODE.RETURN_CODE_ERROR;
                    } else {
                        System.Array.Resize<string>(ref certlist, 3);
                        System.Array.Resize<string>(ref elementvalue, 3);
                        //pull root
                        if (xmlParser.ParseXMLString(certxmlString, "root", ref certlist, ref certvalue)) {
                            for (int i = 0; i < certlist.Length; i = i + 2) {
                                if (certlist[i].Contains(serialnum))
                                {
                                    deviceCert = Common.getByteArray(certvalue[i + 1].ToString());
                                    break;
                                }
                            }
                        }
                    }
                }
            } catch (Exception ex) {
                // The exception message is prefixed with a fixed code string, so a caller can tell
                // a local exception apart from a reply sent back by the service.
                response = "00-88-88-88-CB" + ex.Message;
                sign_StatusCode = RETURN_CODE.RETURN_CODE_ERROR;
            }
            return sign_StatusCode;
        }


        /// <summary>
        /// Signs a CSR through the SigningProduction wrapper, so unlike the other certificate
        /// methods it uses webSvcURL and the caller's own username and encrypted password. username
        /// is also sent as AuthenticatedToken. Parsing and certificate selection then follow the
        /// same even/odd index scan as pki_SignCertSingle.
        /// </summary>
        public static RETURN_CODE pki_SignCertProduction(string username, string encryptedpwd, byte[] deviceCSR, string serialnum, ref byte[] deviceCert, ref string[] certlist, ref string[] certvalue, ref string response) {
            RETURN_CODE sign_StatusCode = RETURN_CODE.RETURN_CODE_OK;
            try {
                if (deviceCSR.Length == 0) {
                    sign_StatusCode = RETURN_CODE.RETURN_CODE_INVALID_PARAMETERS;
                } else {
                    string deviceCSR_Hex = Common.getHexStringFromBytes(deviceCSR);
                    //begin signing

                    String errString = "";
                    string certxmlString = string.Empty;

                    // The CSR hex goes in FileContent, while DataContent, EchoMsg and IsTobeHashed
                    // are sent as empty strings. Any transport error is collected in errString
                    // rather than thrown.
                    certxmlString = SigningProduction(new WebParamCASigning() {UserName=username, Password=encryptedpwd, DeviceSerialNumber=serialnum, CertSerialNumber=serialnum, ProductName="JSDK", ModelNumber="JSDK", AuthenticatedToken=username, DataContent="", EchoMsg="", IsTobeHashed="", FileContent= deviceCSR_Hex }, ref errString);

                    certlist = new string[2];
                    string[] elementvalue = new string[2];

                    XMLParser xmlParser = new XMLParser();

                    // On failure, response holds the raw reply followed by errString. This is the
                    // only route by which an exception caught inside SigningProduction reaches the
                    // caller, because that wrapper does not rethrow.
                    if (certxmlString.Contains("<errormessage>") || string.IsNullOrEmpty(certxmlString))
                    {
                        response = certxmlString + errString;
                        sign_StatusCode = RETURN_CODE.RETURN_CODE_ERROR;
                    } else {
                        System.Array.Resize<string>(ref certlist, 3);
                        System.Array.Resize<string>(ref elementvalue, 3);
                        //pull root
                        if (xmlParser.ParseXMLString(certxmlString, "root", ref certlist, ref certvalue)) {
                            for (int i = 0; i < certlist.Length; i = i + 2) {
                                if (certlist[i].Contains(serialnum))
                                {
                                    deviceCert = Common.getByteArray(certvalue[i + 1].ToString());
                                    break;
                                }
                            }
                        }
                    }
                }
            } catch (Exception ex) {
                response = "00-88-88-88-CB" + ex.Message;
                sign_StatusCode = RETURN_CODE.RETURN_CODE_ERROR;
            }
            return sign_StatusCode;
        }


        /// <summary>
        /// Has the service sign a command message built from a device nonce, the serial number, the
        /// command and subcommand bytes and optional command data. The reply is returned raw in
        /// response. The status is RETURN_CODE_ERROR only for a wrong command byte, a reply
        /// carrying &lt;errormessage&gt;, an empty reply, or an exception.
        /// </summary>
        public static RETURN_CODE pki_SignMFGCommand(bool isTest, byte[] nouncebyte, byte[] commandbyte, byte[] subcommandbyte, string serialnum, byte[] commandData, ref string response) {
            RETURN_CODE sign_StatusCode = RETURN_CODE.RETURN_CODE_OK;
            try {
                string noncestr = "";

                byte[] cmd = new byte[1] { 0x05 };
                // The command is compared as hex text with a one-byte array holding 0x05. Any
                // other value, or any commandbyte longer than one byte, returns an error at once
                // without contacting the service, and the error message includes the received hex.
                if (Common.getHexStringFromBytes(commandbyte) != Common.getHexStringFromBytes(cmd)) {
                    response = "Error 88:The command received is not SigningCommand, Received:" + Common.getHexStringFromBytes(commandbyte);
                    return RETURN_CODE.RETURN_CODE_ERROR;
                }

                string bytestr = Common.getHexStringFromBytes(commandbyte) + Common.getHexStringFromBytes(subcommandbyte).ToUpper(); ;
                noncestr = Common.getHexStringFromBytes(nouncebyte).ToUpper();
                string asciistring = StringHelper.ASCIItoHex(serialnum);
                // The message is laid out as nonce hex, then the serial's ASCII hex, then the
                // command, then the subcommand. For example, nonce ABCD, serial hex 3132, command
                // 05 and subcommand 01 give ABCD31320501.
                bytestr = noncestr + asciistring + Common.getHexStringFromBytes(commandbyte) + Common.getHexStringFromBytes(subcommandbyte); ;

                // commandData is optional. If it is null or empty, the message has no data suffix;
                // otherwise its uppercased hex is appended to the end.
                if (commandData != null) {
                    if(commandData.Length > 0) {
                        string commandDataStr = Common.getHexStringFromBytes(commandData).ToUpper();
                        bytestr = noncestr + asciistring + Common.getHexStringFromBytes(commandbyte) + Common.getHexStringFromBytes(subcommandbyte) + commandDataStr;
                    }
                }

                //begin signing
                string certxmlString = string.Empty;

                string username = Environment.UserDomainName + "\\" + Environment.UserName;
                string errString = string.Empty;

                // On a stage server the caller's isTest is ignored and the PKIServiceMFG proxy is
                // used.
                if (SiteGlobal.isStageServer)
                {
                    isTest = false;
                }

                if (isTest == true) {
                    // The test path goes through the MFGCommandSigning wrapper, so it uses
                    // webSvcURL and fills errString. EchoMsg holds the nonce hex followed by the
                    // raw serial number, not its hex form.
                    certxmlString = MFGCommandSigning(new WebParamCASigning() { 
                        UserName = username,
                        Password = "", 
                        DeviceSerialNumber = serialnum,
                        CertSerialNumber = serialnum, 
                        ProductName = "JSDK",
                        ModelNumber = "JSDK",
                        AuthenticatedToken = Environment.UserDomainName + "\\" + Environment.UserName,
                        EchoMsg = noncestr + serialnum,
                        DataContent = bytestr.ToUpper(),
                        FileContent = "" }, ref errString);
                } else {
                    PKIWeb.PKIServiceMFG.CertService service = new PKIWeb.PKIServiceMFG.CertService();
                    PKIWeb.PKIServiceMFG.SecuredWebServiceHeader authvalue = new PKIWeb.PKIServiceMFG.SecuredWebServiceHeader();
                    authvalue.Username = Environment.UserDomainName + "\\" + Environment.UserName;
                    authvalue.Password = "";
                    authvalue.DeviceSerialNumber = serialnum;
                    authvalue.AuthenticatedToken = Environment.UserDomainName + "\\" + Environment.UserName;
                    authvalue.EchoMsg = noncestr + serialnum;
                    // ToUpper is applied to the whole message, so the signed hex is uppercase even
                    // where the helper's output was not uppercased earlier.
                    authvalue.DataContent = bytestr.ToUpper();
                    service.SecuredWebServiceHeaderValue = authvalue;
                    certxmlString = service.MFGCommandSigning().ToString();
                }

                // The reply is passed back raw, whether or not it succeeded; callers have to read
                // the status to know which case they are in.
                response = certxmlString;
                if (certxmlString.Contains("<errormessage>")) {
                    sign_StatusCode = RETURN_CODE.RETURN_CODE_ERROR;
                }

                // An empty reply replaces response with errString. That text can come only from
                // the test path's wrapper, because the proxy path never writes errString.
                if (string.IsNullOrEmpty(certxmlString))
                {
                    sign_StatusCode = RETURN_CODE.RETURN_CODE_ERROR;
                    response = errString;
                }

            } catch (Exception ex) {
                response = "00-88-88-88-CB" + ex.Message;
                sign_StatusCode = RETURN_CODE.RETURN_CODE_ERROR;
            }
            
            return sign_StatusCode;
        }

        /// <summary>
        /// Signs command bytes that the caller has already packed. There is no nonce, no command
        /// check and no packing here: DataContent is just the uppercased hex of commandData, and
        /// EchoMsg is the raw serial number. The test and production branches fill identical
        /// headers and differ only in which proxy type they build.
        /// </summary>
        public static RETURN_CODE pki_SignMFGCommand_NGA(bool isTest, string serialnum, byte[] commandData, ref string response) {
            RETURN_CODE sign_StatusCode = RETURN_CODE.RETURN_CODE_OK;
            try {
                string asciistring = StringHelper.ASCIItoHex(serialnum);

                string commandDataStr = Common.getHexStringFromBytes(commandData);

                //begin signing
                string certxmlString = string.Empty;

                // As in pki_SignMFGCommand, a stage server forces the PKIServiceMFG proxy whatever
                // the caller passes for isTest.
                if (SiteGlobal.isStageServer)
                {
                    isTest = false;
                }

                if (isTest == true) {
                    CertService service = new CertService();
                    SecuredWebServiceHeader authvalue = new SecuredWebServiceHeader();
                    authvalue.Username = Environment.UserDomainName + "\\" + Environment.UserName;
                    authvalue.Password = "";
                    authvalue.DeviceSerialNumber = serialnum;
                    authvalue.AuthenticatedToken = Environment.UserDomainName + "\\" + Environment.UserName;
                    authvalue.EchoMsg = serialnum;
                    authvalue.DataContent = commandDataStr.ToUpper();
                    service.SecuredWebServiceHeaderValue = authvalue;
                    certxmlString = service.MFGCommandSigning().ToString();
                } else {
                    PKIWeb.PKIServiceMFG.CertService service = new PKIWeb.PKIServiceMFG.CertService();
                    PKIWeb.PKIServiceMFG.SecuredWebServiceHeader authvalue = new PKIWeb.PKIServiceMFG.SecuredWebServiceHeader();
                    authvalue.Username = Environment.UserDomainName + "\\" + Environment.UserName;
                    authvalue.Password = "";
                    authvalue.DeviceSerialNumber = serialnum;
                    authvalue.AuthenticatedToken = Environment.UserDomainName + "\\" + Environment.UserName;
                    authvalue.EchoMsg = serialnum;
                    authvalue.DataContent = commandDataStr.ToUpper();
                    service.SecuredWebServiceHeaderValue = authvalue;

                    certxmlString = service.MFGCommandSigning().ToString();
                }

                // Only an <errormessage> tag marks failure here; an empty reply still returns
                // RETURN_CODE_OK with an empty response.
                response = certxmlString;
                if (certxmlString.Contains("<errormessage>")) {
                    sign_StatusCode = RETURN_CODE.RETURN_CODE_ERROR;
                }

            } catch (Exception ex) {
                response = "00-88-88-88-CB" + ex.Message;
                sign_StatusCode = RETURN_CODE.RETURN_CODE_ERROR;
            }

            return sign_StatusCode;
        }

        /// <summary>
        /// Uses the same 0x05 command check and the same nonce, serial, command, subcommand and
        /// data layout as pki_SignMFGCommand. It differs in three ways: both branches call
        /// MSGSigning directly on a proxy, EchoMsg carries only the nonce hex, and there is no
        /// separate check for an empty reply.
        /// </summary>
        public static RETURN_CODE pki_SignSecureMSG(bool isTest, byte[] nouncebyte, byte[] commandbyte, byte[] subcommandbyte, string serialnum, byte[] commandData, ref string response) {
            RETURN_CODE sign_StatusCode = RETURN_CODE.RETURN_CODE_OK;
            try {
                string noncestr = "";

                byte[] cmd = new byte[1] { 0x05 };
                if (Common.getHexStringFromBytes(commandbyte) != Common.getHexStringFromBytes(cmd)) {
                    response = "Error 88:The command received is not SigningCommand, Received:" + Common.getHexStringFromBytes(commandbyte);
                    return RETURN_CODE.RETURN_CODE_ERROR;
                }

                noncestr = Common.getHexStringFromBytes(nouncebyte).ToUpper();
                string asciistring = StringHelper.ASCIItoHex(serialnum);
                string bytestr = Common.getHexStringFromBytes(commandbyte) + Common.getHexStringFromBytes(subcommandbyte);
                bytestr = noncestr + asciistring + Common.getHexStringFromBytes(commandbyte) + Common.getHexStringFromBytes(subcommandbyte);

                // As in pki_SignMFGCommand, non-empty command data is appended to the end of the
                // message as uppercase hex; null or empty data leaves the message unchanged.
                if (commandData != null && commandData.Length > 0) {
                    string commandDataStr = Common.getHexStringFromBytes(commandData).ToUpper();
                    bytestr = noncestr + asciistring + Common.getHexStringFromBytes(commandbyte) + Common.getHexStringFromBytes(subcommandbyte) + commandDataStr;
                }

                //begin signing
                string certxmlString = string.Empty;

                // A stage server forces the PKIServiceMFG proxy whatever the caller passes for
                // isTest.
                if (SiteGlobal.isStageServer)
                {
                    isTest = false;
                }

                if (isTest == true) {
                    CertService service = new CertService();
                    SecuredWebServiceHeader authvalue = new SecuredWebServiceHeader();
                    authvalue.Username = Environment.UserDomainName + "\\" + Environment.UserName;
                    authvalue.Password = "";
                    authvalue.DeviceSerialNumber = serialnum;
                    authvalue.AuthenticatedToken = Environment.UserDomainName + "\\" + Environment.UserName;
                    authvalue.EchoMsg = noncestr;
                    authvalue.DataContent = bytestr.ToUpper();
                    service.SecuredWebServiceHeaderValue = authvalue;
                    certxmlString = service.MSGSigning().ToString();
                } else {
                    PKIWeb.PKIServiceMFG.CertService service = new PKIWeb.PKIServiceMFG.CertService();
                    PKIWeb.PKIServiceMFG.SecuredWebServiceHeader authvalue = new PKIWeb.PKIServiceMFG.SecuredWebServiceHeader();
                    authvalue.Username = Environment.UserDomainName + "\\" + Environment.UserName;
                    authvalue.Password = "";
                    authvalue.DeviceSerialNumber = serialnum;
                    authvalue.AuthenticatedToken = Environment.UserDomainName + "\\" + Environment.UserName;
                    authvalue.EchoMsg = noncestr;
                    authvalue.DataContent = bytestr.ToUpper();
                    service.SecuredWebServiceHeaderValue = authvalue;
                    certxmlString = service.MSGSigning().ToString();
                }
                // The reply is returned raw in response, and only an <errormessage> tag turns the
                // status into RETURN_CODE_ERROR.
                response = certxmlString;
                if (certxmlString.Contains("<errormessage>")) {
                    sign_StatusCode = RETURN_CODE.RETURN_CODE_ERROR;
                }

            } catch (Exception ex) {
                response = "00-88-88-88-CB" + ex.Message;
                sign_StatusCode = RETURN_CODE.RETURN_CODE_ERROR;
            }
            return sign_StatusCode;
        }

        public static RETURN_CODE pki_SecureMSG(bool isTest, byte[] commandData, ref string response) {
            RETURN_CODE sign_StatusCode = RETURN_CODE.RETURN_CODE_OK;

            try {
                // Empty data returns INVALID_PARAMETERS before any network call. Null data throws
                // at this line and is caught, giving RETURN_CODE_ERROR.
                if (commandData.Length == 0) {
                    sign_StatusCode = RETURN_CODE.RETURN_CODE_INVALID_PARAMETERS;
                } else {
                    string commandDataStr = Common.getHexStringFromBytes(commandData);

                    //begin signing
                    string certxmlString = string.Empty;

                    string username = Environment.UserDomainName + "\\" + Environment.UserName;

                    if (isTest == true) {
                        CertService service = new CertService();
                        SecuredWebServiceHeader authvalue = new SecuredWebServiceHeader();
                        authvalue.Username = Environment.UserDomainName + "\\" + Environment.UserName;
                        authvalue.Password = "";
                        // The header's device serial is a fixed string, because this method is
                        // given no serial number.
                        authvalue.DeviceSerialNumber = "000000";
                        authvalue.AuthenticatedToken = username;
                        authvalue.EchoMsg = username;
                        authvalue.DataContent = commandDataStr.ToUpper();
                        service.SecuredWebServiceHeaderValue = authvalue;
                        certxmlString = service.MSGSigning().ToString();

                    } else {

                        PKIWeb.PKIServiceMFG.CertService service = new PKIWeb.PKIServiceMFG.CertService();
                        PKIWeb.PKIServiceMFG.SecuredWebServiceHeader authvalue = new PKIWeb.PKIServiceMFG.SecuredWebServiceHeader();
                        authvalue.Username = Environment.UserDomainName + "\\" + Environment.UserName;
                        authvalue.Password = "";
                        authvalue.DeviceSerialNumber = "000000";
                        authvalue.AuthenticatedToken = username;
                        authvalue.EchoMsg = username;
                        authvalue.DataContent = commandDataStr.ToUpper();
                        service.SecuredWebServiceHeaderValue = authvalue;

                        certxmlString = service.MSGSigning().ToString();
                    }
                    // The raw reply is returned whatever the outcome; only an <errormessage> tag
                    // marks failure, so an empty reply counts as success.
                    response = certxmlString;
                    if (certxmlString.Contains("<errormessage>")) {
                        sign_StatusCode = RETURN_CODE.RETURN_CODE_ERROR;
                    }
                }
            } catch (Exception ex) {
                response = "00-88-88-88-CB" + ex.Message;
                sign_StatusCode = RETURN_CODE.RETURN_CODE_ERROR;
            }
            return sign_StatusCode;
        }

        /// <summary>
        /// Works like pki_SecureMSG and sends the same header fields, including the same fixed
        /// device serial, but calls MFGCommandSigning instead of MSGSigning. Empty data returns
        /// INVALID_PARAMETERS, and null data ends in the catch block with RETURN_CODE_ERROR.
        /// </summary>
        public static RETURN_CODE pki_SecureMFG(bool isTest, byte[] commandData, string serialnum, ref string response) {
            RETURN_CODE sign_StatusCode = RETURN_CODE.RETURN_CODE_OK;
            
            try {
                if (commandData.Length == 0) {
                    sign_StatusCode = RETURN_CODE.RETURN_CODE_INVALID_PARAMETERS;
                } else {
                    string commandDataStr = Common.getHexStringFromBytes(commandData);

                    //begin signing
                    string certxmlString = string.Empty;

                    string username = Environment.UserDomainName + "\\" + Environment.UserName;

                    // There is no stage-server override, so isTest alone chooses between the test
                    // proxy and the PKIServiceMFG proxy.
                    if (isTest == true) {
                        CertService service = new CertService();
                        SecuredWebServiceHeader authvalue = new SecuredWebServiceHeader();
                        authvalue.Username = Environment.UserDomainName + "\\" + Environment.UserName;
                        authvalue.Password = "";
                        authvalue.DeviceSerialNumber = "000000";
                        authvalue.AuthenticatedToken = username;
                        authvalue.EchoMsg = username;
                        authvalue.DataContent = commandDataStr.ToUpper();
                        service.SecuredWebServiceHeaderValue = authvalue;
                        certxmlString = service.MFGCommandSigning().ToString();

                    } else {

                        PKIWeb.PKIServiceMFG.CertService service = new PKIWeb.PKIServiceMFG.CertService();
                        PKIWeb.PKIServiceMFG.SecuredWebServiceHeader authvalue = new PKIWeb.PKIServiceMFG.SecuredWebServiceHeader();
                        authvalue.Username = Environment.UserDomainName + "\\" + Environment.UserName;
                        authvalue.Password = "";
                        authvalue.DeviceSerialNumber = "000000";
                        authvalue.AuthenticatedToken = username;
                        authvalue.EchoMsg = username;
                        authvalue.DataContent = commandDataStr.ToUpper();
                        service.SecuredWebServiceHeaderValue = authvalue;

                        certxmlString = service.MFGCommandSigning().ToString();
                    }

                    // The reply comes back raw, and only an <errormessage> tag sets
                    // RETURN_CODE_ERROR.
                    response = certxmlString;

                    if (certxmlString.Contains("<errormessage>")) {
                        sign_StatusCode = RETURN_CODE.RETURN_CODE_ERROR;
                    }
                }
            } catch (Exception ex) {
                response = "00-88-88-88-CB" + ex.Message;
                sign_StatusCode = RETURN_CODE.RETURN_CODE_ERROR;
            }

            
            return sign_StatusCode;
        }

        /// <summary>
        /// Signs command bytes that the caller has already packed, through MSGSigning. Unlike
        /// pki_SignMFGCommand_NGA, it sets EchoMsg to the serial number's ASCII hex rather than the
        /// raw serial. There is no command check and no stage-server override, so isTest alone
        /// picks the proxy.
        /// </summary>
        public static RETURN_CODE pki_SignSecureMSG_NGA(bool isTest, string serialnum, byte[] commandData, ref string response) {
            RETURN_CODE sign_StatusCode = RETURN_CODE.RETURN_CODE_OK;
            try {
                // The data hex is uppercased here, so the second ToUpper applied when the header
                // is filled leaves it as it is.
                string commandDataStr = Common.getHexStringFromBytes(commandData).ToUpper();
                string asciistring = StringHelper.ASCIItoHex(serialnum);

                //begin signing
                string certxmlString = string.Empty;

                if (isTest == true) {
                    CertService service = new CertService();
                    SecuredWebServiceHeader authvalue = new SecuredWebServiceHeader();
                    authvalue.Username = Environment.UserDomainName + "\\" + Environment.UserName;
                    authvalue.Password = "";
                    authvalue.DeviceSerialNumber = serialnum;
                    authvalue.AuthenticatedToken = Environment.UserDomainName + "\\" + Environment.UserName;
                    authvalue.EchoMsg = asciistring;
                    authvalue.DataContent = commandDataStr.ToUpper();
                    service.SecuredWebServiceHeaderValue = authvalue;

                    certxmlString = service.MSGSigning().ToString();
                } else {
                    PKIWeb.PKIServiceMFG.CertService service = new PKIWeb.PKIServiceMFG.CertService();
                    PKIWeb.PKIServiceMFG.SecuredWebServiceHeader authvalue = new PKIWeb.PKIServiceMFG.SecuredWebServiceHeader();
                    authvalue.Username = Environment.UserDomainName + "\\" + Environment.UserName;
                    authvalue.Password = "";
                    authvalue.DeviceSerialNumber = serialnum;
                    authvalue.AuthenticatedToken = Environment.UserDomainName + "\\" + Environment.UserName;
                    authvalue.EchoMsg = asciistring;
                    authvalue.DataContent = commandDataStr.ToUpper();
                    service.SecuredWebServiceHeaderValue = authvalue;

                    certxmlString = service.MSGSigning().ToString();
                }

                // Only an <errormessage> tag marks failure. Exceptions are caught below and
                // reported with the same fixed prefix as the other RETURN_CODE methods.
                response = certxmlString;
                if (certxmlString.Contains("<errormessage>")) {
                    sign_StatusCode = RETURN_CODE.RETURN_CODE_ERROR;
                }

            } catch (Exception ex) {
                response = "00-88-88-88-CB" + ex.Message;
                sign_StatusCode = RETURN_CODE.RETURN_CODE_ERROR;
            }

            return sign_StatusCode;
        }
    }
}
