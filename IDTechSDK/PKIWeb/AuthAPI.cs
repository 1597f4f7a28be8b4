using System;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;

namespace PKIWeb
{
    /// <summary>
    /// Static helpers that send user and device credentials to the auth service, either through a
    /// web service call or a POST to a servlet, and unpack the replies.
    /// </summary>
    public class AuthAPI
    {
        /// <summary>
        /// Shared by every caller. ChangeUrl replaces it for all later AuthenticateUser calls.
        /// </summary>
        private static string AuthAPIUrl = "https://auth.example/service";
        
        /// <summary>
        /// Takes effect from the next AuthenticateUser call, which reads the field when it builds
        /// the service object.
        /// </summary>
        public static void ChangeUrl(string webserviceEndpoint)
        {

            AuthAPIUrl = webserviceEndpoint;

        }

        /// <summary>
        /// Performs device authentication against server by making a request.
        /// </summary>
        /// <param name="authParam">The WebParamAuth data structure for device authentication.</param>
        /// <param name="isTest">True if making a test request.</param>
        /// <param name="errString">Error message, empty if no error occurred.</param>
        /// <returns>Returns a VTEncryptedPayload in XML form before it's decrypted.</returns>
        public static string AuthenticateUser(WebParamAuth authParam, bool isTest, ref string errString)
        {
            WebServiceAuth AuthAPISvc = new WebServiceAuth(AuthAPIUrl);
            AuthAPISvc.PreInvoke();
            AuthAPISvc.IsTest = isTest;

            AuthAPISvc.AddParameter("Auth_User_Token", authParam.UserToken);
            // Only the user token and the two security strings come from authParam; every other
            // parameter is sent as an empty string.
            AuthAPISvc.AddParameter("Auth_Product_Name", "");
            AuthAPISvc.AddParameter("Auth_Device_Serial_Number", "");
            AuthAPISvc.AddParameter("Auth_Certificate_Serial_Number", "");
            AuthAPISvc.AddParameter("Auth_Technology", "");
            AuthAPISvc.AddParameter("Auth_Registration_UUID", "");

            AuthAPISvc.AddParameter("Auth_Certificate_UUID", "");
            AuthAPISvc.AddParameter("Auth_User_Credential_UUID", "");
            AuthAPISvc.AddParameter("Auth_Supervisor_Security", authParam.SupervisorSecurity);
            AuthAPISvc.AddParameter("Auth_Operator_Security", authParam.OperatorSecurity);

            try
            {
                AuthAPISvc.Invoke("Auth_DeviceID");
            }
            catch (Exception ex)
            {
                // An exception message replaces whatever errString held on entry. The service's
                // own ErrorString is appended below in either case.
                errString = ex.Message;

            }
            finally
            {
                // Runs even when Invoke throws, so every PreInvoke is matched.
                AuthAPISvc.PostInvoke();
            }


            // Both error sources end up in errString, and ResultString is returned even when an
            // error was recorded. Callers must check errString's length, not the result.
            errString = errString + AuthAPISvc.ErrorString;
            return AuthAPISvc.ResultString;
        }

        /// <summary>
        /// Process login for admin website, done server side.
        /// </summary>
        /// <param name="_userToken">The user token assigned to this device.</param>
        /// <param name="_supervisorSecurity">The Supervisor security string.</param>
        /// <param name="_operatorSecurity">The Operator security string.</param>
        /// <param name="_userTokenClear">The device serial number with resolution formatted.</param>
        /// <param name="_serverSessionKey">Returns back the session key created on the server.</param>
        /// <param name="_supervisor">Returns the user security level Supervisor.</param>
        /// <param name="_operator">Returns the user security level Operator.</param>
        /// <param name="response">Server response via raw XML string.</param>
        /// <returns></returns>
        public static bool Login(bool isTest, string _userToken, string _supervisorSecurity, string _operatorSecurity, string _userTokenClear, ref string _serverSessionKey, ref string _supervisor, ref string _operator, ref string response)
        {

            bool result = false;

            try
            {

                string responseText = "";

                WebParamAuth authParam = new WebParamAuth();
                authParam.UserToken = _userToken;
                authParam.ProductName = "DynaProxAdmin";
                authParam.SupervisorSecurity = _supervisorSecurity;
                authParam.OperatorSecurity = _operatorSecurity;

                string webServiceResult = string.Empty;
                
                // Starts empty and only the test path can fill it. The production SOAP path never
                // takes the early return below.
                string webServiceError = responseText;

                if (isTest) // Test
                    webServiceResult = AuthAPI.AuthenticateUser(authParam, isTest, ref webServiceError);
                else // PROD
                {
                    // The production path goes through the SOAP proxy with a secured header and
                    // does not use AuthAPIUrl.
                    PKIWeb.AuthServiceMFG.WebService webservice = new PKIWeb.AuthServiceMFG.WebService();

                    // Set SOAP header -- Production ONLY
                    PKIWeb.AuthServiceMFG.SecuredWebServiceHeader header = new PKIWeb.AuthServiceMFG.SecuredWebServiceHeader();
                    header.UserToken = _userToken;
                    header.ProductName = "DynaProxAdmin";
                    header.SupervisorSecurity = _supervisorSecurity;
                    header.OperatorSecurity = _operatorSecurity;
                    webservice.SecuredWebServiceHeaderValue = header;

                    webServiceResult = webservice.AuthenticateUser(); // Send SOAP call
                }

                if (webServiceError.Length > 0) // the test service call failed
                {
                    response = webServiceError;
                    return false;
                }

                // Content
                string[] outLabel = new string[0];
                string[] outValue = new string[4];

                // If the reply is an error block without an external-interface message, response
                // stays empty and false is returned.
                response = "";  // sets output variable


                // Error replies arrive unencrypted, so they are caught before Decrypt, which would
                // throw on the '<' characters because they are not Base64.
                if (webServiceResult.Contains("<Error_"))
                {

                    //Lets parse the error string from the webservice
                    ExtractErrorXML(webServiceResult, ref response);



                }
                else
                {

                    // If no error found, string is encrypted
                    // Like the container, this needs to decrypt the incoming xml.
                    responseText = CryptorEngine.Decrypt(webServiceResult, true);

                    // A decrypted payload can still carry an error block.
                    if (responseText.Contains("<Error_"))
                    {

                        //Lets parse the error string from the webservice
                        ExtractErrorXML(responseText, ref response);


                    }
                    else
                    {
                        //Parse the xml file
                        XMLParser xmlParser = new XMLParser();
                        // The loops below read labels only at even indexes, and they read each
                        // value at the same index as its label.
                        result = xmlParser.ParseXMLString(responseText, "<VTEncryptedPayload>", ref outLabel, ref outValue);
                        if (result == true)
                        {
                            // Check for User Token
                            if (!outLabel.Contains("<User_Token>"))
                            {
                                response = "Failed at User Token. ";
                                return false;
                            }
                            // The check above needs a label exactly equal to "<User_Token>". Here
                            // the first even-indexed label containing it decides, and a value
                            // other than _userTokenClear fails the login.
                            for (int i = 0; i < outLabel.Length; i += 2)
                            {
                                if (outLabel[i].Contains("<User_Token>"))
                                {
                                    // The server sends back the clear form, so it is compared with
                                    // _userTokenClear rather than with the token that was sent.
                                    if (outValue[i].ToString() != _userTokenClear)
                                    {
                                        result = false;
                                        response = "Failed at User Token. ";
                                        return result;
                                    }
                                    break;

                                }

                            }// end for

                            if (result == true)
                            {
                                
                                // Each output comes from the first even-indexed label that
                                // contains its tag. A missing tag leaves the caller's ref value
                                // unchanged.
                                for (int i = 0; i < outLabel.Length; i += 2)
                                {
                                    if (outLabel[i].Contains("<Operator>")) // Operator
                                    {
                                        _operator = outValue[i].ToString();
                                        break;
                                    }

                                } // end for
                                for (int i = 0; i < outLabel.Length; i += 2)
                                {
                                    if (outLabel[i].Contains("<Server_Session_Key>")) // Server_Session_Key
                                    {
                                        _serverSessionKey = outValue[i].ToString();
                                        break;
                                    }

                                } // end for
                                for (int i = 0; i < outLabel.Length; i += 2)
                                {
                                    if (outLabel[i].Contains("<Supervisor>")) // Supervisor
                                    {
                                        _supervisor = outValue[i].ToString();
                                        break;
                                    }

                                } // end for

                                return true; // Login Successful


                            }


                        }

                    } // end error check


                } // end else

            } // try
            catch (Exception ex)
            {

                // Exceptions end here with an "ERROR: " prefix, including a Decrypt failure on a
                // malformed reply.
                response = "ERROR: " + ex.Message;
                
            }// catch

            // Reached when parsing fails or an error block was handled.
            return false; // return false out of function


        }

        /// <summary>
        /// Performs the same checks as Login, but the credentials travel as a POST body to the
        /// servlet through ProcessAuth. Returns true only when the decrypted payload's user token
        /// matches _userTokenClear.
        /// </summary>
        public static bool PostLogin(bool isTest, string _userToken, string _supervisorSecurity, string _operatorSecurity, string _userTokenClear, ref string _serverSessionKey, ref string _supervisor, ref string _operator, ref string strOutputLog)
        {
            bool result = false;

            string response = "";
            string[] outLabel = new string[2];

            string[] outValue = new string[2];

            // Each value is preceded by '<'. For example, token T, operator O and supervisor S
            // give "<data><T><O><S". The operator value comes before the supervisor value.
            string authPostData = "<data><" + _userToken + "><" + _operatorSecurity + "><" + _supervisorSecurity;

            result = ProcessAuth(isTest, authPostData, ref response);

            string responseText = "";
            // The error XML is checked before result, because ProcessAuth also returns the
            // server's body for HTTP error statuses with result false.
            if (response.Contains("<Error_"))
            {

                //Lets parse the error string from the webservice
                ExtractErrorXML(response, ref strOutputLog);


                return false ; // return false out of function

            }
            else if (!result)
            {
                // A transport failure without an error body; response holds the URL and the
                // exception message.
                strOutputLog = response; // the post to the servlet failed
                return false;
            }
            else
            {

                // If no error found, string is encrypted
                // Like the container, this needs to decrypt the incoming xml.
                responseText = CryptorEngine.Decrypt(response, true);

                if (responseText.Contains("<Error_"))
                {

                    //Lets parse the error string from the webservice
                    ExtractErrorXML(responseText, ref strOutputLog);

               

                    return false; // return false out of function

                }
                else
                {
                    //Parse the xml file
                    XMLParser xmlParser = new XMLParser();
                    result = xmlParser.ParseXMLString(responseText, "<VTEncryptedPayload>", ref outLabel, ref outValue);
                    if (result == true)
                    {
                        // Check for User Token
                        if (!outLabel.Contains("<User_Token>"))
                        {
                            strOutputLog = "Failed at User Token. ";
                            return false; // return false out of function
                        }
                        for (int i = 0; i < outLabel.Length; i += 2)
                        {
                            if (outLabel[i].Contains("<User_Token>"))
                            {
                                if (outValue[i].ToString() != _userTokenClear)
                                {
                                    result = false;
                                    strOutputLog = "Failed at User Token. ";
                                    return false; // return false out of function
                                }
                                break;

                            }

                        }// end for

                        if (result == true)
                        {
                            for (int i = 0; i < outLabel.Length; i += 2)
                            {
                                if (outLabel[i].Contains("<Operator>")) // Operator
                                {
                                    _operator = outValue[i].ToString();
                                    break;
                                }

                            } // end for
                            for (int i = 0; i < outLabel.Length; i += 2)
                            {
                                if (outLabel[i].Contains("<Server_Session_Key>")) // Server_Session_Key
                                {
                                    _serverSessionKey = outValue[i].ToString();
                                    break;
                                }

                            } // end for
                            for (int i = 0; i < outLabel.Length; i += 2)
                            {
                                if (outLabel[i].Contains("<Supervisor>")) // Supervisor
                                {
                                    _supervisor = outValue[i].ToString();
                                    break;
                                }

                            } // end for

                            return true;

                        }


                    }
                } // end response != error


            } // if



            // Reached only when ParseXMLString fails, so result is false here.
            return result; // return false out of function
        }


        /// <summary>
        /// Posts the authentication data to the authentication servlet.
        /// </summary>
        /// <param name="isTest"></param>
        /// <param name="postData"></param>
        /// <param name="responseText"></param>
        /// <returns></returns>
        private static bool ProcessAuth(bool isTest , string postData, ref string responseText)
        {
            string responseFromServer = "";

            string webServiceURI;

            if (isTest)
            {
                webServiceURI = "https://auth-test.example/servlet";
            }
            else
            {
                webServiceURI = "https://auth-prod.example/servlet";
            }


            try
            {

                // Test and production hosts are chosen by isTest alone, not by SiteGlobal.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(ServiceUrl.Resolve(webServiceURI));

                request.ContentType = "application/x-www-form-urlencoded;charset=UTF-8;";
                request.Method = "POST";


                // Add the post data to the web request
                byte[] byteArray = Encoding.UTF8.GetBytes(postData);


                // ContentLength must equal the bytes written. StreamWriter defaults to UTF-8
                // without a BOM, so it writes exactly byteArray.Length bytes.
                request.ContentLength = byteArray.Length;
                using (StreamWriter postStreamWriter = new StreamWriter(request.GetRequestStream()))
                {
                    postStreamWriter.Write(postData);
                    postStreamWriter.Flush();
                }


                using (var sr = new StreamReader(((HttpWebResponse)request.GetResponse()).GetResponseStream()))
                {
                    responseFromServer = sr.ReadToEnd();
                    // Backslashes are stripped from the whole reply before callers check it for
                    // errors or decrypt it.
                    responseText = responseFromServer.Replace("\\", "");
                    return true;
                }

            }

            catch (WebException webEx)
            {

                responseText = webServiceURI + "\nERROR: " + webEx.Message;
                // For HTTP error statuses the server's body replaces the URL-and-message text, so
                // any error XML in it reaches the caller. Other failures keep the URL and message.
                // Both cases return false.
                if (webEx.Status == WebExceptionStatus.ProtocolError)
                {
                    using (var sr = new StreamReader(webEx.Response.GetResponseStream()))
                    {
                        responseFromServer = sr.ReadToEnd();
                        responseText = responseFromServer.Replace("\\", "");

                    }

                }


            }


            return false;

        }

        /// <summary>
        /// Copies the external-interface message from an error reply into _response, followed by a
        /// space. _response is left unchanged if parsing fails or no such label exists. The return
        /// value reports only whether parsing succeeded.
        /// </summary>
        private static bool ExtractErrorXML(string strXML, ref string _response)
        {

            string[] outLabel = new string[1];
            string[] outValue = new string[1];
            string responseText = "";



            XMLParser xmlParser_Error = new XMLParser();
            bool result = xmlParser_Error.ParseXMLString(strXML, "<Error_Info_Message>", ref outLabel, ref outValue);

            if (result == true)
            {

                // Unlike the payload loops, this loop checks every index.
                for (int i = 0; i < outLabel.Length; i++)
                {
                    if (outLabel[i].Contains("<Error_External_Interface_Message>"))
                    {
                        // Source not certified.
                        responseText = outValue[i].ToString();
                        _response = responseText + " ";
                        break;

                    }

                } // end for


            } // result

            return result;
        }
    } // end class
}
