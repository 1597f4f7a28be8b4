/*
 * Runs the RKI exchanges between a connected device and several key-server web services. Each
 * public flow alternates steps. It posts a positional hex-string message to a server and checks
 * that the reply starts with SuccessCode. It slices fixed offsets out of the reply and sends the
 * slice, or a command built from it, to the device through the IDTechSDK controllers. It then
 * posts the device's hex answer back behind a step prefix and the serial number. The private
 * posters pick an endpoint from test and manufacturing flags and return the reply uppercased and
 * unquoted, or error text with false. Progress accumulates in strOutputLog, and certificate flows
 * put 48 reply characters in rkmsBB.
 */
using System;
using System.IO;
using System.Net;
using IDTechSDK;

namespace RKIWeb {
    /// <summary>
    /// All members are static and the constructor does nothing, so no instance state carries from
    /// one flow to the next. Each flow passes its data only through its parameters and the ref
    /// outputs.
    /// </summary>
    public class API {
        /// <summary>
        /// For RKI, this is the padding type that was chosen to use for the encryption process: PKCS#1 v1.5 - value = 2
        /// </summary>
        private const string CE_PaddingMethod = "2";

        private const string SA_SaltLength = "2";

        /// <summary>
        /// Seeds KEY_COMMAND in the certificate flows. Every flow replaces it with a value parsed
        /// from the first server reply before it is used.
        /// </summary>
        private const string FC_ServerSessionKey = "1";

        /// <summary>
        /// For RKI, this is the format that will be used to return the secret key: PKCS#1 v1.5 - value = 0 
        /// </summary>
        private const string RF_ReturnMethod = "0";

        /// <summary>
        /// For RKI, this is the hash algorithm that was used to create the message digest. 
        /// </summary>
        private const string RG_HashAlgorithm = "1";

        /// <summary>
        /// For RKI, the returned message should start with 89 to indicate a successful command. 
        /// </summary>
        private const string SuccessCode = "89";

        private const string strMessageDeviceRKIIdentified = "Device identified for RKI.";

        private const string strMessageDeviceCertReceived = "Device certificate was received.";

        private const string strMessageHostCertReceived = "Host certificates were received.";

        private const string strMessageHostCertValidated = "Host certificates were validated.";

        private const string strMessageHostCertValidatedErr = "Error validating Host certificates.";

        /// <summary>
        /// Appended by ProcessRKI_NGA2 once the device returns a successful answer to the key
        /// request built with the function ID.
        /// </summary>
        private const string strMessageDeviceKeyRequest = "Key request from device was successful.";

        private const string strMessageDeviceKeyRequestErr = "Device failed on Key Request command.";

        private const string strMessageHostKeyRequest = "Received key from the host.";

        private const string strMessageHostKeyRequestErr = "Error receiving key from the host.";

        private const string strMessageDeviceLoadKey = "Device successfully loaded the key.";

        private const string strMessageDeviceLoadKeyErr = "Device failed to load the key.";

        private const string strMessageDeviceVerifyKey = "Device key verification command was successful.";

        private const string strMessageDeviceVerifyKeyErr = "Device failed on key verification command.";

        private const string strMessageHostVerifyKeyErr = "Host failed to verify device key loaded. Device sent wrong message.";

        /// <summary>
        /// Constant true. The NGA flows pass it as the flag argument of sendCommand and the
        /// SpectrumPro data command, and because of it ssMessageLength is set to 512 before each
        /// device send.
        /// </summary>
        private const bool isClearInstallation = true;

        public API() {

        }
        /// <summary>
        /// Posts a JSON body holding only the user name to the GetCustomKeys service. It returns
        /// true with the reply in responseText, or false with error text. The test flag and the
        /// manufacturing flag choose the endpoint the same way ProcessRKI does.
        /// </summary>
        public static bool GetCustomKeys(bool IsTest, bool isMFG, 
            String username, ref string responseText) {

            try {
                // The JSON is built by concatenation with CRLF line breaks, and the user name is
                // placed between the quotes of the Username value as given.
                string postData = 
                    "{\r\n    \"Authorization\": { " + 
                    "\r\n        \"Username\": \"" + username + "\"\r\n    }\r\n}";

                string URL = "https://uat.keyserver.example/" + 
                    "AuthorizationServer/AKOWebservice.svc/GetCustomKeys";

                string PROD_URL = "https://keyserver.example/AuthorizationServer/AKOWebservice.svc/GetCustomKeys";
                string STAGE_URL = "https://stage.keyserver.example/AuthorizationServer/AKOWebservice.svc/GetCustomKeys";
                string TEST_URL = "https://test.keyserver-partner.example/AuthorizationServer/AKOWebservice.svc/GetCustomKeys";

                string URLTYPE = "Prod";

                // URLTYPE is fixed at "Prod", which matches neither case label, so a test call
                // always falls to the default branch and uses TEST_URL.
                if (IsTest) {
                    switch (URLTYPE) {
                        case "Stage":
                            URL = STAGE_URL;
                            break;
                        case "Test":
                        default:
                            URL = TEST_URL;
                            break;
                    }
                }
                else {
                    // Outside test mode the manufacturing flag alone picks the address: true
                    // selects PROD_URL and false selects STAGE_URL. The address assigned at
                    // declaration is replaced on every path.
                    if (isMFG) {
                        URL = PROD_URL;
                    }
                    else {
                        URL = STAGE_URL;
                    }
                }

                // The chosen address passes through PKIWeb.ServiceUrl.Resolve before the request
                // is created. The endpoint contacted is whatever that call returns for it.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(PKIWeb.ServiceUrl.Resolve(URL));
                request.ContentType = "application/json";
                request.Method = "POST";

                // ContentLength must be the UTF-8 byte count, not the character count. For
                // example, a user name containing one two-byte character makes the length one more
                // than postData.Length. StreamWriter over a stream writes UTF-8 without a
                // byte-order mark by default, so the bytes written match this count.
                byte[] Byte_Array = System.Text.UTF8Encoding.UTF8.GetBytes(postData);

                request.ContentLength = Byte_Array.Length;
                // Closing the writer closes the request stream, and that has to happen before
                // GetResponse so the full body is sent first.
                StreamWriter sw = new StreamWriter(request.GetRequestStream());
                sw.Write(postData);
                sw.Flush();
                sw.Close();

                using (StreamReader reader = 
                    new StreamReader(((HttpWebResponse)request.GetResponse()).
                    GetResponseStream())) {
                    // The success reply is uppercased and every double quote is removed. When the
                    // service answers with a bare JSON string such as "89...", the status then
                    // sits at index 0, where the callers read it.
                    String responseData = reader.ReadToEnd().ToUpper();
                    responseText = responseData.Replace("\"", "");
                    return true;
                }
            }
            catch (WebException WE) {
                // Starts with the exception message. For an HTTP error status (ProtocolError) the
                // server's body replaces it, even when that body is empty. This text is neither
                // uppercased nor unquoted. Exceptions other than WebException are not caught and
                // reach the caller.
                responseText = WE.Message;
                if (WE.Status == WebExceptionStatus.ProtocolError) {
                    using (StreamReader reader = 
                        new StreamReader(WE.Response.GetResponseStream())) {
                        responseText = reader.ReadToEnd();
                    }
                }
            }
            // Reached only from the catch block, because the success path returns inside the
            // using.
            return false;
        }

        /// <summary>
        /// Shared poster for the IDG and NGA certificate flows. It picks the AKO endpoint from
        /// IsTest and isMFG and POSTs postData unchanged. On success it returns true with the reply
        /// uppercased and unquoted in responseText. On a WebException it returns false with the
        /// server's error body if one was read and non-empty, otherwise with the exception message.
        /// </summary>
        private static bool ProcessRKI(
            bool IsTest, bool isMFG, string postData, ref string responseText) {
            bool useIxdara = false;
            string PROD_URL =
                "https://prod.keyserver.example/AuthorizationServer/AKOWebservice.svc/AKO";
            string STAGE_URL =
                "https://uat.keyserver.example/AuthorizationServer/AKOWebservice.svc/AKO"; 
            string TEST_URL = 
                "https://test.keyserver-partner.example/AuthorizationServer/AKOWebservice.svc/AKO";
            try {
                String URLTYPE = "Prod";
                String strURL = "https://keyserver.example/AuthorizationServer/AKOWebservice.svc/AKO";

                // As in GetCustomKeys, URLTYPE "Prod" matches no case, so IsTest leads to
                // TEST_URL. Otherwise isMFG chooses PROD_URL when true and STAGE_URL when false.
                if (IsTest) {
                    switch (URLTYPE) {
                        case "Stage":
                            strURL = STAGE_URL;
                            break;
                        case "Test":
                        default:
                            strURL = TEST_URL;
                            break;
                    }
                }
                else {
                    if (isMFG) {
                        strURL = PROD_URL;
                    }
                    else {
                        strURL = STAGE_URL;
                    }
                }
                // useIxdara is a local constant false, so this override never runs.
                if (!IsTest && !isMFG && useIxdara) {
                    strURL = "https://alt.keyserver-partner.example/" +
                        "AuthorizationServer/AKOWebservice.svc/AKO";
                }
                // The request goes to the resolved form of strURL. The value assigned at
                // declaration never reaches this line, because one of the branches above always
                // replaces it.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(PKIWeb.ServiceUrl.Resolve(strURL));
                request.ContentType = "application/json";
                request.Method = "POST";

                byte[] Byte_Array = System.Text.UTF8Encoding.UTF8.GetBytes(postData);

                // Same byte-count and writer handling as GetCustomKeys. The body is sent exactly
                // as the calling flow formatted it, with no JSON wrapping, although the content
                // type says application/json.
                request.ContentLength = Byte_Array.Length;
                StreamWriter sw = new StreamWriter(request.GetRequestStream());
                sw.Write(postData);
                sw.Flush();
                sw.Close();

                using (StreamReader reader = 
                    new StreamReader(((HttpWebResponse)request.GetResponse()).GetResponseStream())) {
                    // Uppercasing here is why every caller compares hex and status text in
                    // uppercase. It is also why the device answers the flows forward are
                    // uppercased before being posted.
                    String responseData = reader.ReadToEnd().ToUpper();
                    responseText = responseData.Replace("\"", "");
                    return true;
                }
            }
            catch (WebException WE) {
                responseText = WE.Message;
                // strResponse stays empty unless an error body was read, so an empty body keeps
                // the exception message. GetCustomKeys instead overwrites the message with the
                // empty body.
                String strResponse = "";
                if (WE.Status == WebExceptionStatus.ProtocolError) {
                    using (StreamReader reader = 
                        new StreamReader(WE.Response.GetResponseStream())) {
                        strResponse = reader.ReadToEnd();
                    }
                }
                if (!String.IsNullOrEmpty(strResponse)) {
                    responseText = strResponse;
                }
            }
            return false;
        }

        /// <summary>
        /// Same endpoint choice and posting as ProcessRKI. It also reports the chosen address,
        /// before ServiceUrl.Resolve, through URLWebService, so ProcessRKI_IDG_URL and
        /// ProcessRKI_IDG2_URL can hand it to their callers.
        /// </summary>
        private static bool ProcessRKI_URL(
            bool IsTest, bool isMFG, string postData, ref string responseText, ref string URLWebService) {
            bool useIxdara = false;
            string PROD_URL =
                "https://prod.keyserver.example/AuthorizationServer/AKOWebservice.svc/AKO";
            string STAGE_URL =
                "https://uat.keyserver.example/AuthorizationServer/AKOWebservice.svc/AKO";
            string TEST_URL =
                "https://test.keyserver-partner.example/AuthorizationServer/AKOWebservice.svc/AKO";
            String strURL = "https://keyserver.example/AuthorizationServer/AKOWebservice.svc/AKO";
            String URLTYPE = "Prod";

            // Same selection as ProcessRKI. A test call reaches TEST_URL through the default
            // branch, and a non-test call uses PROD_URL or STAGE_URL according to isMFG.
            if (IsTest) {
                switch (URLTYPE) {
                    case "Stage":
                        strURL = STAGE_URL;
                        break;
                    case "Test":
                    default:
                        strURL = TEST_URL;
                        break;
                }
            }
            else {
                if (isMFG) {
                    strURL = PROD_URL;
                }
                else {
                    strURL = STAGE_URL;
                }
            }
            // useIxdara is always false here, so strURL stays at the value picked above.
            if (!IsTest && !isMFG && useIxdara) {
                strURL = "https://alt.keyserver-partner.example/" +
                    "AuthorizationServer/AKOWebservice.svc/AKO";
            }
            // Assigned outside the try, so URLWebService holds the address even when creating the
            // request or posting fails. Each call overwrites the previous value, so after several
            // posts it holds the last address.
            URLWebService = strURL;
            try {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(PKIWeb.ServiceUrl.Resolve(strURL));
                request.ContentType = "application/json";
                request.Method = "POST";

                byte[] Byte_Array = System.Text.UTF8Encoding.UTF8.GetBytes(postData);

                request.ContentLength = Byte_Array.Length;
                StreamWriter sw = new StreamWriter(request.GetRequestStream());
                sw.Write(postData);
                sw.Flush();
                sw.Close();

                using (StreamReader reader =
                    new StreamReader(((HttpWebResponse)request.GetResponse()).GetResponseStream())) {
                    // Success handling matches ProcessRKI: the reply is uppercased and unquoted
                    // before it is returned.
                    String responseData = reader.ReadToEnd().ToUpper();
                    responseText = responseData.Replace("\"", "");
                    return true;
                }
            }
            catch (WebException WE) {
                responseText = WE.Message;
                // As in ProcessRKI, an empty error body leaves the exception message in
                // responseText.
                String strResponse = "";
                if (WE.Status == WebExceptionStatus.ProtocolError) {
                    using (StreamReader reader =
                        new StreamReader(WE.Response.GetResponseStream())) {
                        strResponse = reader.ReadToEnd();
                    }
                }
                if (!String.IsNullOrEmpty(strResponse)) {
                    responseText = strResponse;
                }
            }
            return false;
        }

        // A refused reply without its trailing reference block; a reply too short to hold one is
        // given whole.
        private static string RefusalText(string reply, int referenceLength) {
            // Example: a 130-character reply with referenceLength 100 gives its first 30
            // characters, and a 90-character reply is returned unchanged. A null reply throws on
            // Length.
            return reply.Length > referenceLength ? reply.Substring(0, reply.Length - referenceLength) : reply;
        }

        /// <summary>
        /// Poster for the legacy symmetric and secure-mag flows. A test call uses the test host,
        /// and any other call keeps the default address. Body, success handling and error handling
        /// match ProcessRKI, including keeping the exception message when the error body is empty.
        /// </summary>
        private static bool ProcessRKI_LegacyAPI(bool isTest, string postData, ref string responseText) {
            string strServer = "RKIServer";
            string strURL = "https://keyserver.example/RKIServer/LegacyWebservice.svc/RKI";
            try {
                if (isTest) {
                    strURL = "https://test.keyserver.example/" + strServer + "/LegacyWebservice.svc/RKI";
                }

                // The address goes through ServiceUrl.Resolve like in the other posters. The test
                // and manufacturing switch of ProcessRKI does not apply here, because only isTest
                // is consulted.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(PKIWeb.ServiceUrl.Resolve(strURL));
                request.ContentType = "application/json";
                request.Method = "POST";

                byte[] Byte_Array = System.Text.UTF8Encoding.UTF8.GetBytes(postData);

                request.ContentLength = Byte_Array.Length;
                StreamWriter sw = new StreamWriter(request.GetRequestStream());
                sw.Write(postData);
                sw.Flush();
                sw.Close();

                using (StreamReader reader =
                    new StreamReader(((HttpWebResponse)request.GetResponse()).GetResponseStream())) {
                    // Legacy callers read the status at index 0 and slice the payload from index
                    // 2, relying on this uppercase, unquoted form.
                    String responseData = reader.ReadToEnd().ToUpper();
                    responseText = responseData.Replace("\"", "");
                    return true;
                }
            }
            catch (WebException WE) {
                responseText = WE.Message;
                String strResponse = "";
                if (WE.Status == WebExceptionStatus.ProtocolError) {
                    using (StreamReader reader =
                        new StreamReader(WE.Response.GetResponseStream())) {
                        strResponse = reader.ReadToEnd();
                    }
                }
                if (!String.IsNullOrEmpty(strResponse)) {
                    responseText = strResponse;
                }
            }
            return false;
        }

        /// <summary>
        /// Poster for ProcessRKISYM and ProcessRKISYM_NGA. It builds the SYM address from host and
        /// server names, reports it through postIP, then POSTs postData. Its error handling follows
        /// GetCustomKeys: under ProtocolError the body replaces the message even when it is empty.
        /// </summary>
        private static bool ProcessSymmetricRKI(bool isTest, string postData, ref string postIP, ref string responseText) {
            string strURL = "https://keyserver.example/RKIServer/RKIWebservice.svc/SYM";
            try {
                bool useStage = false;
                string strServer = "RKIServer";
                string strHost = "test.keyserver.example";
                if (!isTest) {
                    strHost = "prod.keyserver.example";
                    strServer = "RKIServerProd";
                }
                // useStage is false, so the stage names are not chosen. The host is the test one
                // when isTest is true and the production one otherwise.
                if (useStage) {
                    strHost = "stage.keyserver.example";
                    strServer = "RKIServerStage";
                }
                strURL = "https://" + strHost + "/" + strServer + "/RKIWebservice.svc/SYM";
                // Outside test mode the built production address is replaced by the default
                // address. For example, isTest false first builds the URL from the production host
                // and RKIServerProd, and then this line swaps it for the default.
                if (!isTest && !useStage) {
                    strURL = "https://keyserver.example/RKIServer/RKIWebservice.svc/SYM";
                }
                // postIP receives the address before Resolve and before any network call, so
                // callers can log it whether or not the post succeeds.
                postIP = strURL;

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(PKIWeb.ServiceUrl.Resolve(strURL));
                request.ContentType = "application/json";
                request.Method = "POST";

                byte[] Byte_Array = System.Text.UTF8Encoding.UTF8.GetBytes(postData);

                request.ContentLength = Byte_Array.Length;
                StreamWriter sw = new StreamWriter(request.GetRequestStream());
                sw.Write(postData);
                sw.Flush();
                sw.Close();

                using (StreamReader reader =
                    new StreamReader(((HttpWebResponse)request.GetResponse()).GetResponseStream())) {
                    // Callers read the status from the first two characters of this uppercased,
                    // unquoted text, and they send the characters after them to the device.
                    String responseData = reader.ReadToEnd().ToUpper();
                    responseText = responseData.Replace("\"", "");
                    return true;
                }
            }
            catch (WebException WE) {
                // A ProtocolError body overwrites the message unconditionally, so an empty error
                // body yields an empty responseText. Callers test for that with IsNullOrEmpty.
                responseText = WE.Message;
                if (WE.Status == WebExceptionStatus.ProtocolError) {
                    using (StreamReader reader =
                        new StreamReader(WE.Response.GetResponseStream())) {
                        responseText = reader.ReadToEnd();
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Posts to the PELLAZA gateway and appends the endpoint to any failure text.
        /// </summary>
        private static bool PostRKICALE(
                    bool IsTest, string postData, ref string responseText) {
            // The test gateway address is the default. A non-test call switches to the production
            // gateway before the request is built.
            string strURL =
                "https://gateway-test.example/ENDPOINT_ID_PLACEHOLDER";
            try {
                if (!IsTest) {
                    strURL =
                    "https://gateway.example/ENDPOINT_ID_PLACEHOLDER";
                }

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(PKIWeb.ServiceUrl.Resolve(strURL));
                request.ContentType = "application/json";
                request.Method = "POST";

                byte[] Byte_Array = System.Text.UTF8Encoding.UTF8.GetBytes(postData);

                request.ContentLength = Byte_Array.Length;
                StreamWriter sw = new StreamWriter(request.GetRequestStream());
                sw.Write(postData);
                sw.Flush();
                sw.Close();

                using (StreamReader reader = 
                    new StreamReader(((HttpWebResponse)request.GetResponse()).GetResponseStream())) {
                    // Success replies are uppercased and unquoted, and no endpoint text is added.
                    // The endpoint is appended only on the failure path below.
                    String responseData = reader.ReadToEnd().ToUpper();
                    responseText = responseData.Replace("\"", "");
                    return true;
                }
            }
            catch (WebException WE) {
                responseText = WE.Message;
                if (WE.Status == WebExceptionStatus.ProtocolError) {
                    using (StreamReader reader = 
                        new StreamReader(WE.Response.GetResponseStream())) {
                        responseText = reader.ReadToEnd();
                    }
                }
                // Added after either the exception message or the error body. Every failure text
                // therefore ends with a line giving the address as chosen, before Resolve.
                responseText += "\r\nWS: " + strURL;
            }
            return false;
        }

        /// <summary>
        /// Runs the PELLAZA gateway exchange with a single certificate. The server session key
        /// field is left empty, and the key request uses an empty CEK.
        /// </summary>
        public static bool ProcessRKICALE(bool isTest, string serialnum, 
            byte[] certCSK, ref string rkmsBB, ref string strOutputLog) {
            IDTechSDK.RETURN_CODE ret_code;
            string KEY_COMMAND = FC_ServerSessionKey;
            string stringMessage = "";
            string stringResponse = "";

            byte[] byteMessageToSend;
            byte[] responseData = new byte[2048];
            string certCSKstring = "", certCEKstring = "";
            byte[] data = null;
            string strResponse = "";
            rkmsBB = "";
            strOutputLog = "";
            // Reference length used to trim the refused first reply. The later steps set it to 100
            // and 54 to pick other offsets in their replies.
            int RESPONSE_PARSE_LENGTH = 100;

            // The certificate goes into the JSON as uppercase hex, built from the raw bytes.
            certCSKstring = Common.getHexStringFromBytes(certCSK);
            certCSKstring = certCSKstring.ToUpper();

            string PostData =
                "{\r\n" +
                "    \"Authorization\": {\r\n" +
                "        \"SerialNumber\": \"" + serialnum + "\",\r\n" +
                "        \"OperationType\": \"1\",\r\n" +
                "        \"Certificate\": \"" + certCSKstring + "\",\r\n" +
                "        \"ServerSessionKey\": \"\"\r\n" +
                "    }\r\n" +
                "}";


            // strResponse first carries the request body. PostRKICALE receives it by value and
            // then writes the reply into the same variable through its ref parameter.
            strResponse = PostData;

            bool command_result = false;
            command_result = PostRKICALE(isTest, strResponse, ref strResponse);
            if (!command_result) {
                strOutputLog = strOutputLog + strResponse + "\r\n";
                strOutputLog = strOutputLog + "Failed to communicate with the RKICALE web server.";
                return false;
            }

            // The reply is uppercased and unquoted on success, so its first two characters are the
            // status. A reply shorter than two characters makes Substring throw, and this method
            // does not catch that.
            string saCode = strResponse.Substring(0, 2);
            if (saCode != SuccessCode) {
                // A refused reply is logged without its last 100 characters. For example, a
                // 140-character refusal logs its first 40.
                strOutputLog = strOutputLog + RefusalText(strResponse, RESPONSE_PARSE_LENGTH) + "\r\n";
                strOutputLog = strOutputLog + "Failed to communicate with the RKICALE web server.";
                return false;
            }

            RESPONSE_PARSE_LENGTH = 100;

            // RESPONSE_PARSE_LENGTH - 50 is 50, so this keeps everything after the first 50
            // characters. For example, a 300-character reply becomes the 250 characters that
            // started at original index 50.
            strResponse = strResponse.Substring(RESPONSE_PARSE_LENGTH - 50, strResponse.Length - (RESPONSE_PARSE_LENGTH - 50));

            responseData = new byte[2048];
            // In the trimmed text, the two characters at index 104 become KEY_COMMAND, and
            // everything from index 106 is the certificate hex sent to the device. With the
            // 250-character example, KEY_COMMAND sits at original indices 154-155, and the
            // certificate is 144 hex characters, which is 72 bytes.
            KEY_COMMAND = strResponse.Substring(104, 2);
            string certCKDstring = strResponse.Substring(106, strResponse.Length - 106);

            byte[] certCKDBytes = Common.getByteArray(certCKDstring);
            data = certCKDBytes;
            int timeout = 0;
            // Sends the certificate bytes to the device as command 0x4D/0x41 with timeout 0 and
            // isTest passed through. Any return other than RETURN_CODE_DO_SUCCESS ends the flow
            // with the code logged as four hex digits.
            ret_code = IDTechSDK.IDT_Device.SharedController.device_sendVivoCommandP2_ext(0x4D, 0x41,
                                                    certCKDBytes, ref responseData, timeout, isTest, "");
            if (ret_code != IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                strOutputLog += "Certificate exchange unsuccessful. . .\r\n";
                strOutputLog += "          validation response = " + String.Format("0x{0:X4}", (UInt16)ret_code) + "\r\n";
                return false;
            }
            strOutputLog += "Device's certificate validated successfully!\r\n";
            string strMessageSeparator = "  --------======= END Device's Certificate Exchange ============";
            strOutputLog += strMessageSeparator + "\r\n";
            stringMessage = "";

            // KEY_COMMAND here is the value parsed from the first reply, not the
            // FC_ServerSessionKey seed.
            ret_code = IDTechPKI.RKI.Create_KeyRequestCommandString(KEY_COMMAND, certCEKstring, ref stringMessage);
            if (ret_code != IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                strOutputLog += "Failed to create KeyRequest command. . .\r\n";
                strOutputLog += "          request response   = " + String.Format("0x{0:X4}", (UInt16)ret_code) + "\r\n";
                return false;
            }

            byteMessageToSend = Common.getByteArray(stringMessage);
            data = byteMessageToSend;
            // Command 0x4D/0x24 carries the key request. responseData then holds the device answer
            // that is forwarded to the server in the second post.
            ret_code = IDTechSDK.IDT_Device.SharedController.device_sendVivoCommandP2_ext(0x4D, 0x24,
                                                    byteMessageToSend, ref responseData, timeout, isTest, "");

            // The answer is converted to hex before the return code is checked. On failure the
            // converted text is simply not used.
            stringResponse = Common.getHexStringFromBytes(responseData);
            stringMessage = stringResponse.ToUpper();

            if (ret_code != IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                strOutputLog += "Failed to receive request response. . .\r\n";
                strOutputLog += "          request response       = " + String.Format("0x{0:X4}", (UInt16)ret_code) + "\r\n";

                return false;
            }


            strOutputLog += "Received RKI key request response from the device.\r\n";
            strOutputLog += "Next step - Send the key request response to PELLAZA.\r\n";

            string strCommand = "4901";
            // Second post body: the literal prefix "4901", then the serial number, then the device
            // answer in uppercase hex. There are no separators, so the server splits the body by
            // position.
            stringMessage = strCommand + serialnum + stringMessage;


            command_result = PostRKICALE(isTest, stringMessage, ref strResponse);
            if (!command_result) {
                strOutputLog += strResponse + "\r\n";
                return false;
            }

            // The second reply's status is read at index 0, like the first one.
            saCode = strResponse.Substring(0, 2);

            if (saCode != SuccessCode) {
                strOutputLog = strOutputLog + strResponse + "\r\n";
                strOutputLog = strOutputLog + "Failed to receive key from RKI server.";
                return false;
            }

            // RESPONSE_PARSE_LENGTH is now 54. The Substring keeps Length - 54 characters from
            // index 4, which drops 4 at the front and 50 at the end. For example, a 200-character
            // reply keeps indices 4 to 149, which is 146 characters. KEY_COMMAND is then read at
            // index 54 of that trimmed text.
            RESPONSE_PARSE_LENGTH = 54;
            strResponse = strResponse.Substring(RESPONSE_PARSE_LENGTH - 50, strResponse.Length - RESPONSE_PARSE_LENGTH);
            KEY_COMMAND = strResponse.Substring(RESPONSE_PARSE_LENGTH, 2);

            strMessageSeparator = "  --------===== END Key Request Response Exchange ===========";
            strOutputLog += strMessageSeparator + "\r\n";

            // The first two trimmed characters are taken as PAD_METHOD, and everything after them
            // becomes keyData. keyData therefore still contains the two characters read into
            // KEY_COMMAND.
            string PAD_METHOD = strResponse.Substring(0, 2);
            string keyData = strResponse.Substring(2, strResponse.Length - 2);
            stringMessage = "";

            strOutputLog = strOutputLog + "\r\nParsing key data and CBC-MAC data received.\r\n";

            // The verification command is built from the newly parsed KEY_COMMAND and keyData. If
            // building fails, the flow stops before anything more is sent to the device.
            ret_code = IDTechPKI.RKI.Create_KeyVerificationCommandString(KEY_COMMAND, keyData, ref stringMessage);
            if (ret_code != IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                strOutputLog += "Failed to create KeyVerification command. . .\r\n";
                strOutputLog += "          verify response   = " + String.Format("0x{0:X4}", (UInt16)ret_code) + "\r\n";
                return false;
            }

            byteMessageToSend = Common.getByteArray(stringMessage);
            data = byteMessageToSend;
            // Command 0x4D/0x29 loads the key. The same responseData buffer is reused, and its hex
            // becomes the body of the third post.
            ret_code = IDTechSDK.IDT_Device.SharedController.device_sendVivoCommandP2_ext(0x4D, 0x29,
                                                    byteMessageToSend, ref responseData, timeout, isTest, "");

            if (ret_code != IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                strOutputLog += "Device failed on key verification command.\r\n";
                strOutputLog += "          verify response   = " + String.Format("0x{0:X4}", (UInt16)ret_code) + "\r\n";
                return false;
            }


            strOutputLog += "Device successfully loaded the key.\r\n";

            strResponse = Common.getHexStringFromBytes(responseData);
            stringMessage = strResponse.ToUpper();
            strCommand = "4902";
            // Third post body: "4902", the serial number, and the device's verification answer in
            // uppercase hex.
            stringMessage = strCommand + serialnum + stringMessage;



            strOutputLog += "Sending key verification response data to host.\r\n";

            command_result = PostRKICALE(isTest, stringMessage, ref strResponse);
            if (!command_result) {
                strOutputLog += strResponse;
                return false;
            }

            // The final status is read at index 0. On a non-89 status the whole reply is logged
            // and the method returns false, leaving rkmsBB empty.
            saCode = strResponse.Substring(0, 2);
            if (saCode != SuccessCode) {
                strOutputLog = strOutputLog + strResponse + "\r\n";
                return false;
            }

            // Drops the first 100 characters. rkmsBB is then the 48 characters at offset 50 of the
            // remainder, which are original indices 150 to 197. A reply shorter than 198
            // characters makes one of these Substring calls throw.
            RESPONSE_PARSE_LENGTH = 100;
            strResponse = strResponse.Substring(RESPONSE_PARSE_LENGTH, strResponse.Length - RESPONSE_PARSE_LENGTH);
            rkmsBB = strResponse.Substring(50, 48);
            // EndSecureTask runs before returning, but its return code is not consulted. The
            // method returns true once the third reply passes the status check.
            ret_code = IDTechPKI.UMFG.EndSecureTask(ref strResponse);
            return true;
        }

        /// <summary>
        /// Same four-step exchange as ProcessRKICALE, with two differences. A non-empty certCEK is
        /// sent as uppercase hex in ServerSessionKey and passed to the key request builder, and
        /// several slicing offsets differ. certCEK must not be null, because its Length is read.
        /// </summary>
        public static bool ProcessRKICALE2(bool isTest, string serialnum, 
            byte[] certCSK, byte[] certCEK, ref string rkmsBB, ref string strOutputLog) {
            IDTechSDK.RETURN_CODE ret_code;
            string KEY_COMMAND = FC_ServerSessionKey;
            string stringMessage = "";
            string stringResponse = "";

            byte[] byteMessageToSend;
            byte[] responseData = new byte[2048];
            byte[] data = null;
            string strResponse = "";
            rkmsBB = "";
            strOutputLog = "";
            int RESPONSE_PARSE_LENGTH = 100;

            string certCSKstring = Common.getHexStringFromBytes(certCSK);
            certCSKstring = certCSKstring.ToUpper();
            string certCEKstring = "";
            // An empty certCEK leaves certCEKstring empty. The JSON field and the key request
            // argument then match those of ProcessRKICALE.
            if (certCEK.Length > 0) {
                certCEKstring = Common.getHexStringFromBytes(certCEK);
                certCEKstring = certCEKstring.ToUpper();
            }

            string PostData =
                "{\r\n" +
                "    \"Authorization\": {\r\n" +
                "        \"SerialNumber\": \"" + serialnum + "\",\r\n" +
                "        \"OperationType\": \"1\",\r\n" +
                "        \"Certificate\": \"" + certCSKstring + "\",\r\n" +
                "        \"ServerSessionKey\": \"" + certCEKstring + "\"\r\n" +
                "    }\r\n" +
                "}";


            strResponse = PostData;

            bool command_result = false;
            command_result = PostRKICALE(isTest, strResponse, ref strResponse);
            if (!command_result) {
                strOutputLog = strOutputLog + strResponse + "\r\n";
                strOutputLog = strOutputLog + "Failed to communicate with the RKICALE web server.";
                return false;
            }

            // Reads the status after the first double quote. PostRKICALE strips quotes from
            // successful replies, so IndexOf returns -1 and the read starts at index 0. For
            // example, a reply "89ABC" yields "89".
            string saCode = strResponse.Substring(strResponse.IndexOf("\"") + 1, 2);
            if (saCode != SuccessCode) {
                strOutputLog = strOutputLog + RefusalText(strResponse, RESPONSE_PARSE_LENGTH) + "\r\n";
                strOutputLog = strOutputLog + "Failed to communicate with the RKICALE web server.";
                return false;
            }

            RESPONSE_PARSE_LENGTH = 98;

            // With RESPONSE_PARSE_LENGTH at 98, this keeps Length - 52 characters from index 48,
            // dropping 48 at the front and 4 at the end. For example, a 300-character reply keeps
            // indices 48 to 295.
            strResponse = strResponse.Substring(RESPONSE_PARSE_LENGTH - 50, strResponse.Length - (RESPONSE_PARSE_LENGTH - 50 + 4));

            responseData = new byte[2048];
            // Same positions as in ProcessRKICALE relative to the trimmed text. Because the front
            // trim is 48 instead of 50, they sit two characters earlier in the original reply.
            KEY_COMMAND = strResponse.Substring(104, 2);
            string certCKDstring = strResponse.Substring(106, strResponse.Length - 106);

            byte[] certCKDBytes = Common.getByteArray(certCKDstring);
            data = certCKDBytes;
            int timeout = 0;
            ret_code = IDTechSDK.IDT_Device.SharedController.device_sendVivoCommandP2_ext(0x4D, 0x41,
                                                    certCKDBytes, ref responseData, timeout, isTest, "");
            if (ret_code != IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                strOutputLog += "Certificate exchange unsuccessful. . .\r\n";
                strOutputLog += "          validation response = " + String.Format("0x{0:X4}", (UInt16)ret_code) + "\r\n";
                return false;
            }
            strOutputLog += "Device's certificate validated successfully!\r\n";
            string strMessageSeparator = "  --------======= END Device's Certificate Exchange ============";
            strOutputLog += strMessageSeparator + "\r\n";
            stringMessage = "";

            // Unlike ProcessRKICALE, the key request carries the CEK hex when certCEK was
            // non-empty.
            ret_code = IDTechPKI.RKI.Create_KeyRequestCommandString(KEY_COMMAND, certCEKstring, ref stringMessage);
            if (ret_code != IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                strOutputLog += "Failed to create KeyRequest command. . .\r\n";
                strOutputLog += "          request response   = " + String.Format("0x{0:X4}", (UInt16)ret_code) + "\r\n";
                return false;
            }

            byteMessageToSend = Common.getByteArray(stringMessage);
            data = byteMessageToSend;
            ret_code = IDTechSDK.IDT_Device.SharedController.device_sendVivoCommandP2_ext(0x4D, 0x24,
                                                    byteMessageToSend, ref responseData, timeout, isTest, "");

            stringResponse = Common.getHexStringFromBytes(responseData);
            stringMessage = stringResponse.ToUpper();

            if (ret_code != IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                strOutputLog += "Failed to receive request response. . .\r\n";
                strOutputLog += "          request response       = " + String.Format("0x{0:X4}", (UInt16)ret_code) + "\r\n";

                return false;
            }


            strOutputLog += "Received RKI key request response from the device.\r\n";
            strOutputLog += "Next step - Send the key request response to PELLAZA.\r\n";

            string strCommand = "4901";
            stringMessage = strCommand + serialnum + stringMessage;



            command_result = PostRKICALE(isTest, stringMessage, ref strResponse);
            if (!command_result) {
                strOutputLog += strResponse + "\r\n";
                return false;
            }

            // The second reply's status is read at index 0, while the first and third replies are
            // read after any quote. For unquoted replies both forms read the same two characters.
            saCode = strResponse.Substring(0, 2);

            if (saCode != SuccessCode) {
                strOutputLog = strOutputLog + strResponse + "\r\n";
                strOutputLog = strOutputLog + "Failed to receive key from RKI server.";
                return false;
            }

            RESPONSE_PARSE_LENGTH = 54;
            // Keeps Length - 56 characters from index 4, dropping 4 at the front and 52 at the
            // end. For example, a 200-character reply keeps indices 4 to 147. KEY_COMMAND is read
            // at index 54 of that text.
            strResponse = strResponse.Substring(RESPONSE_PARSE_LENGTH - 50, strResponse.Length - (RESPONSE_PARSE_LENGTH + 2));
            KEY_COMMAND = strResponse.Substring(RESPONSE_PARSE_LENGTH, 2);

            strMessageSeparator = "  --------===== END Key Request Response Exchange ===========";
            strOutputLog += strMessageSeparator + "\r\n";

            string PAD_METHOD = strResponse.Substring(0, 2);
            // Here keyData stops two characters before the end of the trimmed text. For example,
            // Substring(2, Length - 4) on a 100-character text yields indices 2 to 97.
            string keyData = strResponse.Substring(2, strResponse.Length - 4);
            stringMessage = "";

            strOutputLog = strOutputLog + "\r\nParsing key data and CBC-MAC data received.\r\n";

            ret_code = IDTechPKI.RKI.Create_KeyVerificationCommandString(KEY_COMMAND, keyData, ref stringMessage);
            if (ret_code != IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                strOutputLog += "Failed to create KeyVerification command. . .\r\n";
                strOutputLog += "          verify response   = " + String.Format("0x{0:X4}", (UInt16)ret_code) + "\r\n";
                return false;
            }

            byteMessageToSend = Common.getByteArray(stringMessage);
            data = byteMessageToSend;
            ret_code = IDTechSDK.IDT_Device.SharedController.device_sendVivoCommandP2_ext(0x4D, 0x29,
                                                    byteMessageToSend, ref responseData, timeout, isTest, "");

            if (ret_code != IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                strOutputLog += "Device failed on key verification command.\r\n";
                strOutputLog += "          verify response   = " + String.Format("0x{0:X4}", (UInt16)ret_code) + "\r\n";
                return false;
            }


            strOutputLog += "Device successfully loaded the key.\r\n";

            strResponse = Common.getHexStringFromBytes(responseData);
            stringMessage = strResponse.ToUpper();
            strCommand = "4902";
            stringMessage = strCommand + serialnum + stringMessage;



            strOutputLog += "Sending key verification response data to host.\r\n";

            command_result = PostRKICALE(isTest, stringMessage, ref strResponse);
            if (!command_result) {
                strOutputLog += strResponse;
                return false;
            }

            // Reads the final status after any quote, as for the first reply.
            saCode = strResponse.Substring(strResponse.IndexOf("\"") + 1, 2);
            if (saCode != SuccessCode) {
                strOutputLog = strOutputLog + strResponse + "\r\n";
                return false;
            }

            RESPONSE_PARSE_LENGTH = 100;
            // rkmsBB comes from the same place as in ProcessRKICALE: the 48 characters at original
            // indices 150 to 197. EndSecureTask's code does not affect the true result.
            strResponse = strResponse.Substring(RESPONSE_PARSE_LENGTH, strResponse.Length - RESPONSE_PARSE_LENGTH);
            rkmsBB = strResponse.Substring(50, 48);
            ret_code = IDTechPKI.UMFG.EndSecureTask(ref strResponse);
            return true;
        }

        /// <summary>
        /// Entry point for non-manufacturing RKI with one certificate. isTestCert decides test or
        /// production from the certificate itself. DEVICE_PROTOCOL_NGA runs ProcessRKI_IDG and
        /// DEVICE_PROTOCOL_ID_AUTO runs ProcessRKI_NGA, both with isMfg false. Any other protocol
        /// overwrites the log with a failure line, clears rkmsBB and returns false. The result is
        /// true only for RETURN_CODE_DO_SUCCESS.
        /// </summary>
        public static bool ProcessRKIPKI(
            IDTechSDK.DEVICE_PROTOCOL_Types prottype, String serialnum, 
            byte[] certCSK, ref string rkmsBB, ref string strOutputLog) {

            bool allGood = false;
            bool isTest = IDTechPKI.RKI.isTestCert(certCSK);
            string stringCSK = Common.getHexStringFromBytes(certCSK);
            stringCSK = stringCSK.ToUpper();
            RETURN_CODE returncode = RETURN_CODE.RETURN_CODE_ERROR;
            if (prottype == IDTechSDK.DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_NGA) {
                returncode = ProcessRKI_IDG(isTest, false, serialnum, stringCSK, 
                    ref rkmsBB, ref strOutputLog);
            }
            else if (prottype == IDTechSDK.DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_ID_AUTO) {
                returncode = ProcessRKI_NGA(isTest, false, serialnum, stringCSK, 
                    ref rkmsBB, ref strOutputLog);
            }
            else {
                strOutputLog = "Failed, unknow protocol.";
                rkmsBB = "";
            }

            // Every other code returns false, including RETURN_CODE_RECEIVED_TIMEOUT for a refused
            // status and device codes passed up from the flows. The detail is only in
            // strOutputLog.
            if (returncode == RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                allGood = true;
            }
            return allGood;

        }

        /// <summary>
        /// Like ProcessRKIPKI but with an optional second certificate. For DEVICE_PROTOCOL_NGA, an
        /// empty certCEK falls back to ProcessRKI_IDG and a non-empty one runs ProcessRKI_IDG2.
        /// DEVICE_PROTOCOL_ID_AUTO ignores certCEK. certCEK must be non-null, because its Length is
        /// read before the protocol check.
        /// </summary>
        public static bool ProcessRKIPKI2(IDTechSDK.DEVICE_PROTOCOL_Types prottype, string serialnum, 
            byte[] certCSK, byte[] certCEK, ref string rkmsBB, ref string strOutputLog) {

            bool allGood = false;
            // isMfg is false, so ProcessRKI routes non-test posts to STAGE_URL and the model-info
            // field of the first reply is not parsed.
            bool isMfg = false;
            bool isTest = IDTechPKI.RKI.isTestCert(certCSK);
            string stringCSK = Common.getHexStringFromBytes(certCSK);
            stringCSK = stringCSK.ToUpper();
            string stringCEK = "";
            if (certCEK.Length > 0) {
                stringCEK = Common.getHexStringFromBytes(certCEK);
                stringCEK = stringCEK.ToUpper();
            }

            RETURN_CODE returncode = RETURN_CODE.RETURN_CODE_ERROR;
            if (prottype == IDTechSDK.DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_NGA) {
                if (string.IsNullOrEmpty(stringCEK)) {
                    returncode = ProcessRKI_IDG(isTest, isMfg, serialnum, stringCSK, ref rkmsBB, ref strOutputLog);
                }
                else {
                    returncode = ProcessRKI_IDG2(isTest, isMfg, serialnum, stringCSK, stringCEK, ref rkmsBB, ref strOutputLog);
                }
            }
            else if (prottype == IDTechSDK.DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_ID_AUTO) {
                returncode = ProcessRKI_NGA(isTest, isMfg, serialnum, stringCSK, ref rkmsBB, ref strOutputLog);
            }
            else {
                strOutputLog = "Failed, unknow protocol.";
                rkmsBB = "";
            }

            if (returncode == RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                allGood = true;
            }
            return allGood;

        }

        /// <summary>
        /// Same dispatch as ProcessRKIPKI2, except that the two-certificate NGA path uses
        /// ProcessRKI_IDG2_URL, which reports the service address in webURL. On the other paths
        /// webURL keeps whatever the caller passed in.
        /// </summary>
        public static bool ProcessRKIPKI2_URL(IDTechSDK.DEVICE_PROTOCOL_Types prottype, 
            String serialnum, byte[] certCSK, byte[] certCEK, 
            ref string rkmsBB, ref string strOutputLog, ref string webURL) {

            bool allGood = false;
            bool isMfg = false;
            bool isTest = IDTechPKI.RKI.isTestCert(certCSK);

            string stringCSK = Common.getHexStringFromBytes(certCSK);
            stringCSK = stringCSK.ToUpper();
            string stringCEK = "";
            if (certCEK.Length > 0) {
                stringCEK = Common.getHexStringFromBytes(certCEK);
                stringCEK = stringCEK.ToUpper();
            }

            RETURN_CODE returncode = RETURN_CODE.RETURN_CODE_ERROR;
            if (prottype == IDTechSDK.DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_NGA) {
                if (string.IsNullOrEmpty(stringCEK)) {
                    returncode = ProcessRKI_IDG(isTest, isMfg, serialnum, stringCSK, ref rkmsBB, ref strOutputLog);
                }
                else {
                    returncode = ProcessRKI_IDG2_URL(isTest, isMfg, serialnum, stringCSK, stringCEK, ref rkmsBB, ref strOutputLog, ref webURL);
                }
            }
            else if (prottype == IDTechSDK.DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_ID_AUTO) {
                returncode = ProcessRKI_NGA(isTest, isMfg, serialnum, stringCSK, ref rkmsBB, ref strOutputLog);
            }
            else {
                strOutputLog = "Failed, unknow protocol.";
                rkmsBB = "";
            }

            if (returncode == RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                allGood = true;
            }
            return allGood;
        }

        /// <summary>
        /// Manufacturing entry point with isMfg true. ProcessRKI sends non-test posts to PROD_URL,
        /// and ProcessRKI_IDG reads the model-info field from the first reply. The environment
        /// banner is appended before dispatch, but ProcessRKI_NGA clears the log first.
        /// ProcessRKI_IDG also replaces the log when its first post or first status check fails.
        /// </summary>
        public static bool ProcessRKIMFG(IDTechSDK.DEVICE_PROTOCOL_Types prottype,
                        String serialnum, byte[] certCSK, ref string rkmsBB, ref string strOutputLog) {

            bool allGood = false;
            bool isTest = IDTechPKI.RKI.isTestCert(certCSK);
            // The banner depends only on isTestCert, the same value that selects the test endpoint
            // in the called flow.
            if (!isTest) {
                strOutputLog += "PROD CERTIFICATE - Max-Production Url\r\n";
            }
            else {
                strOutputLog += "TEST CERTIFICATE - Max-Test Url\r\n";
            }
            string stringCSK = Common.getHexStringFromBytes(certCSK);
            stringCSK = stringCSK.ToUpper();
            RETURN_CODE returncode = RETURN_CODE.RETURN_CODE_ERROR;
            if (prottype == IDTechSDK.DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_NGA) {
                returncode = ProcessRKI_IDG(isTest, true, serialnum, stringCSK, ref rkmsBB, ref strOutputLog);
            }
            else if (prottype == IDTechSDK.DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_ID_AUTO) {
                returncode = ProcessRKI_NGA(isTest, true, serialnum, stringCSK, ref rkmsBB, ref strOutputLog);
            }
            else {
                strOutputLog = "Failed, unknow protocol.";
                rkmsBB = "";
            }

            if (returncode == RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                allGood = true;
            }
            return allGood;
        }

        /// <summary>
        /// Same as ProcessRKIMFG, except that the NGA protocol runs ProcessRKI_IDG_URL, which
        /// writes the address of its first two posts to webURL. The ID_AUTO path leaves webURL
        /// untouched.
        /// </summary>
        public static bool ProcessRKIMFG_URL(IDTechSDK.DEVICE_PROTOCOL_Types prottype,
                        String serialnum, byte[] certCSK, ref string rkmsBB, 
                        ref string strOutputLog, ref string webURL) {

            bool allGood = false;
            bool isTest = IDTechPKI.RKI.isTestCert(certCSK);
            if (!isTest) {
                strOutputLog += "PROD CERTIFICATE - Max-Production Url\r\n";
            }
            else {
                strOutputLog += "TEST CERTIFICATE - Max-Test Url\r\n";
            }
            string stringCSK = Common.getHexStringFromBytes(certCSK);
            stringCSK = stringCSK.ToUpper();
            RETURN_CODE returncode = RETURN_CODE.RETURN_CODE_ERROR;
            if (prottype == IDTechSDK.DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_NGA) {
                returncode = ProcessRKI_IDG_URL(isTest, true, serialnum, stringCSK, ref rkmsBB, ref strOutputLog, ref webURL);
            }
            else if (prottype == IDTechSDK.DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_ID_AUTO) {
                returncode = ProcessRKI_NGA(isTest, true, serialnum, stringCSK, ref rkmsBB, ref strOutputLog);
            }
            else {
                strOutputLog = "Failed, unknow protocol.";
                rkmsBB = "";
            }

            if (returncode == RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                allGood = true;
            }
            return allGood;
        }

        /// <summary>
        /// Two-certificate variant with the ProcessRKIMFG banner, but it passes false for isMfg, so
        /// endpoint routing and reply parsing follow the non-manufacturing branch. For
        /// DEVICE_PROTOCOL_NGA with a non-empty certCEK it runs ProcessRKI_IDG2_URL. The local KSID
        /// only receives that flow's address and is then discarded.
        /// </summary>
        public static bool ProcessRKIMFG2(IDTechSDK.DEVICE_PROTOCOL_Types prottype, string serialnum, byte[] certCSK, byte[] certCEK, ref string rkmsBB, ref string strOutputLog) {

            bool allGood = false;
            bool isTest = IDTechPKI.RKI.isTestCert(certCSK);
            if (!isTest) {
                strOutputLog += "PROD CERTIFICATE - Max-Production Url\r\n";
            }
            else {
                strOutputLog += "TEST CERTIFICATE - Max-Test Url\r\n";
            }
            string stringCSK = Common.getHexStringFromBytes(certCSK);
            stringCSK = stringCSK.ToUpper();
            string stringCEK = "";
            if (certCEK.Length > 0) {
                stringCEK = Common.getHexStringFromBytes(certCEK);
                stringCEK = stringCEK.ToUpper();
            }
            string KSID = string.Empty;
            RETURN_CODE returncode = RETURN_CODE.RETURN_CODE_ERROR;
            if (prottype == IDTechSDK.DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_NGA) {
                if (string.IsNullOrEmpty(stringCEK)) {
                    returncode = ProcessRKI_IDG(isTest, false, serialnum, stringCSK, ref rkmsBB, ref strOutputLog);
                }
                else {
                    returncode = ProcessRKI_IDG2_URL(isTest, false, serialnum, stringCSK, stringCEK, ref rkmsBB, ref strOutputLog, ref KSID);
                }
            }
            else if (prottype == IDTechSDK.DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_ID_AUTO) {

                // Any CEK hex shorter than 5 characters, including an empty certCEK, is replaced
                // by the CSK hex, so ProcessRKI_NGA2 always receives two certificate strings. For
                // example, a two-byte certCEK gives 4 hex characters and is replaced.
                if (stringCEK.Length < 5) {
                    stringCEK = stringCSK;
                }
                returncode = ProcessRKI_NGA2(isTest, false, serialnum, stringCSK, stringCEK, ref rkmsBB, ref strOutputLog);
            }
            else {
                strOutputLog = "Failed, unknow protocol.";
                rkmsBB = "";
            }

            if (returncode == RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                allGood = true;
            }
            return allGood;
        }

        /// <summary>
        /// Matches ProcessRKIMFG2 but returns the service address of the two-certificate NGA path
        /// through webURL instead of a discarded local.
        /// </summary>
        public static bool ProcessRKIMFG2_URL(IDTechSDK.DEVICE_PROTOCOL_Types prottype, 
                    string serialnum, byte[] certCSK, byte[] certCEK, 
                    ref string rkmsBB, ref string strOutputLog, ref string webURL) {

            bool allGood = false;
            bool isTest = IDTechPKI.RKI.isTestCert(certCSK);
            if (!isTest) {
                strOutputLog += "PROD CERTIFICATE - Max-Production Url\r\n";
            }
            else {
                strOutputLog += "TEST CERTIFICATE - Max-Test Url\r\n";
            }
            string stringCSK = Common.getHexStringFromBytes(certCSK);
            stringCSK = stringCSK.ToUpper();
            string stringCEK = "";
            if (certCEK.Length > 0) {
                stringCEK = Common.getHexStringFromBytes(certCEK);
                stringCEK = stringCEK.ToUpper();
            }
            // Cleared first, so every path other than ProcessRKI_IDG2_URL gives the caller an
            // empty address.
            webURL = string.Empty;
            RETURN_CODE returncode = RETURN_CODE.RETURN_CODE_ERROR;
            if (prottype == IDTechSDK.DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_NGA) {
                if (string.IsNullOrEmpty(stringCEK)) {
                    returncode = ProcessRKI_IDG(isTest, false, serialnum, stringCSK, ref rkmsBB, ref strOutputLog);
                }
                else {
                    returncode = ProcessRKI_IDG2_URL(isTest, false, serialnum, stringCSK, stringCEK, ref rkmsBB, ref strOutputLog, ref webURL);
                }
            }
            else if (prottype == IDTechSDK.DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_ID_AUTO) {

                // Same rule as in ProcessRKIMFG2: a CEK hex under 5 characters is replaced by the
                // CSK hex before ProcessRKI_NGA2 runs.
                if (stringCEK.Length < 5) {
                    stringCEK = stringCSK;
                }
                returncode = ProcessRKI_NGA2(isTest, false, serialnum, stringCSK, stringCEK, ref rkmsBB, ref strOutputLog);
            }
            else {
                strOutputLog = "Failed, unknow protocol.";
                rkmsBB = "";
            }

            if (returncode == RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                allGood = true;
            }
            return allGood;
        }

        /// <summary>
        /// Symmetric RKI through the SYM web service in three device-server round trips. The device
        /// answer to "4A01" is posted as "4901", serial and hex, with KSID appended when given. The
        /// payload after each reply's status goes to the device under the next prefix, "4C02" then
        /// "4903", and each device answer returns to the server under that prefix with the serial.
        /// Any error stops the flow with false.
        /// </summary>
        public static bool ProcessRKISYM_NGA(bool isTest, string serialnum, string KSID, ref string strOutputLog) {
            bool result = false;
            string strResponse = "";
            string strMessage = "";
            strOutputLog = "";
            string KEY_COMMAND = "";
            // One 4096-byte buffer is passed by ref to every device command in this flow. Its
            // contents at return are converted to hex for the next post.
            byte[] sResult = new byte[4096];
            IDTechSDK.RETURN_CODE returncode = IDTechSDK.IDTechComm.sendCommand(Common.getByteArray("4A01"),
                                        ref sResult, true, "");
            if (returncode != RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                strMessage = "Symmetric RKI Failed. Issue getting serial number: " +
                                String.Format("0x{0:X4}", (UInt16)returncode) + "/" +
                                        IDTechSDK.errorCode.getErrorString(returncode) +
                                            "\r\n";
                strOutputLog = strOutputLog + strMessage + "\r\n";
                return false;
            }

            strResponse = Common.getHexStringFromBytes(sResult);
            KEY_COMMAND = "";
            strMessage = "";
            // The device's hex answer follows the serial number with no separator. A non-empty
            // KSID is appended after it, and null or empty leaves it off.
            strMessage = "4901" + serialnum + strResponse;
            if (!string.IsNullOrEmpty(KSID)) {
                strMessage = "4901" + serialnum + strResponse + KSID;
            }
            // The arguments follow ProcessSymmetricRKI's order (postData, ref postIP, ref
            // responseText). strResponse therefore receives the service address and strMessage the
            // server reply, which is why the next line logs strResponse as the website.
            result = ProcessSymmetricRKI(isTest, strMessage, ref strResponse, ref strMessage);
            // Puts the address in front of whatever the log holds, so the log's first line has the
            // form "Web website, <address>".
            strOutputLog = "Web website, " + strResponse + "\r\n" + strOutputLog + "\r\n";
            // An empty reply counts as failure. ProcessSymmetricRKI can return an empty error
            // body, and the Substring below needs at least two characters.
            if (!result || string.IsNullOrEmpty(strMessage)) {
                strOutputLog = strOutputLog + strMessage + "\r\n";
                return false;
            }

            // The reply is uppercased and unquoted on success, so the status is its first two
            // characters.
            if (strMessage.Substring(0, 2) != SuccessCode) {
                strOutputLog = strOutputLog + strMessage + "\r\n";
                return false;

            }

            strOutputLog = strOutputLog + "1. Received Symmetric KTK Key Request Successfully. . .\r\n";
            // Everything after the two-character status becomes the device payload under prefix
            // "4C02". For example, reply "89AB12" sends the hex "4C02AB12".
            returncode = IDTechSDK.IDTechComm.sendCommand(Common.getByteArray("4C02" + strMessage.Substring(2, strMessage.Length - 2)),
                                        ref sResult, true, "");
            if (returncode != RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                strMessage = "Symmetric RKI Failed. Issue receiving key request response: " +
                                String.Format("0x{0:X4}", (UInt16)returncode) + "/" +
                                        IDTechSDK.errorCode.getErrorString(returncode) +
                                            "\r\n";
                strOutputLog = strOutputLog + strMessage + "\r\n";
                return false;
            }
            strResponse = Common.getHexStringFromBytes(sResult);
            KEY_COMMAND = "";
            strMessage = "";
            strOutputLog = strOutputLog + "Sending Key Request Response Data to Host. . .\r\n";
            // The second body reuses the "4C02" prefix ahead of the serial number and the device
            // answer.
            strMessage = "4C02" + serialnum + strResponse;
            result = ProcessSymmetricRKI(isTest, strMessage, ref strResponse, ref strMessage);
            if (!result || string.IsNullOrEmpty(strMessage)) {
                strOutputLog = strOutputLog + strMessage + "\r\n";
                return false;
            }

            // At this step a non-89 status is logged only as a timeout message, and the server
            // text is not kept.
            if (strMessage.Substring(0, 2) != SuccessCode) {
                strOutputLog = strOutputLog + "Server timeout. Try again...\r\n";
                return false;

            }
            strOutputLog = strOutputLog + "3. Received Symmetric Key Request Successfully. . .\r\n";
            // The payload of the second reply goes to the device under "4903". The device answer
            // is then posted under the same prefix.
            returncode = IDTechSDK.IDTechComm.sendCommand(Common.getByteArray("4903" + strMessage.Substring(2, strMessage.Length - 2)),
            ref sResult, true, "");
            if (returncode != RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                strMessage = "Symmetric RKI Failed. Issue receiving verification response: " +
                                String.Format("0x{0:X4}", (UInt16)returncode) + "/" +
                                        IDTechSDK.errorCode.getErrorString(returncode) +
                                            "\r\n";
                strOutputLog = strOutputLog + strMessage + "\r\n";
                return false;
            }
            strResponse = Common.getHexStringFromBytes(sResult);
            KEY_COMMAND = "";
            strMessage = "";
            strOutputLog = strOutputLog + "Sending Verification Response Data to Host. . .\r\n";
            strMessage = "4903" + serialnum + strResponse;
            result = ProcessSymmetricRKI(isTest, strMessage, ref strResponse, ref strMessage);
            if (!result || string.IsNullOrEmpty(strMessage)) {
                strOutputLog = strOutputLog + strMessage + "\r\n";
                return false;
            }

            // At the last step the server text after the status is logged instead of a fixed
            // message.
            if (strMessage.Substring(0, 2) != SuccessCode) {
                strOutputLog = strOutputLog + strMessage.Substring(2, strMessage.Length - 2) + "\r\n";
                return false;

            }
            strOutputLog = strOutputLog + "4. Received Symmetric Verify Key Request Successfully. . .\r\n";
            // result is true here, because every false case has already returned.
            return result;
        }

        /// <summary>
        /// Same three round trips and argument handling as ProcessRKISYM_NGA, with a different
        /// command set. The device is asked with "5001", the first post still uses "4901", and the
        /// later device commands and posts use "5002" and then "5003".
        /// </summary>
        public static bool ProcessRKISYM(bool isTest, string serialnum, string KSID, ref string strOutputLog) {
            bool result = false;
            string strResponse = "";
            string strMessage = "";
            strOutputLog = "";
            string KEY_COMMAND = "";
            byte[] sResult = new byte[4096];
            IDTechSDK.RETURN_CODE returncode = IDTechSDK.IDTechComm.sendCommand(Common.getByteArray("5001"),
                                        ref sResult, true, "");
            if (returncode != RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                strMessage = "Symmetric RKI Failed. Issue getting serial number: " +
                                String.Format("0x{0:X4}", (UInt16)returncode) + "/" +
                                        IDTechSDK.errorCode.getErrorString(returncode) +
                                            "\r\n";
                strOutputLog = strOutputLog + strMessage + "\r\n";
                return false;
            }

            strResponse = Common.getHexStringFromBytes(sResult);
            KEY_COMMAND = "";
            strMessage = "";
            strMessage = "4901" + serialnum + strResponse;
            if (!string.IsNullOrEmpty(KSID)) {
                strMessage = "4901" + serialnum + strResponse + KSID;
            }
            // As in ProcessRKISYM_NGA, strResponse receives the service address and strMessage the
            // server reply, because of ProcessSymmetricRKI's parameter order.
            result = ProcessSymmetricRKI(isTest, strMessage, ref strResponse, ref strMessage);
            strOutputLog = "Web website, " + strResponse + "\r\n" + strOutputLog + "\r\n";
            if (!result || string.IsNullOrEmpty(strMessage)) {
                strOutputLog = strOutputLog + strMessage + "\r\n";
                return false;
            }

            if (strMessage.Substring(0, 2) != SuccessCode) {
                strOutputLog = strOutputLog + strMessage + "\r\n";
                return false;

            }

            strOutputLog = strOutputLog + "1. Received Symmetric KTK Key Request Successfully. . .\r\n";
            // The payload after the status goes to the device under "5002". The next post then
            // sends "5002", the serial and the device answer.
            returncode = IDTechSDK.IDTechComm.sendCommand(Common.getByteArray("5002" + strMessage.Substring(2, strMessage.Length - 2)),
                                        ref sResult, true, "");
            if (returncode != RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                strMessage = "Symmetric RKI Failed. Issue receiving key request response: " +
                                String.Format("0x{0:X4}", (UInt16)returncode) + "/" +
                                        IDTechSDK.errorCode.getErrorString(returncode) +
                                            "\r\n";
                strOutputLog = strOutputLog + strMessage + "\r\n";
                return false;
            }
            strResponse = Common.getHexStringFromBytes(sResult);
            KEY_COMMAND = "";
            strMessage = "";
            strOutputLog = strOutputLog + "Sending Key Request Response Data to Host. . .\r\n";
            strMessage = "5002" + serialnum + strResponse;
            result = ProcessSymmetricRKI(isTest, strMessage, ref strResponse, ref strMessage);
            if (!result || string.IsNullOrEmpty(strMessage)) {
                strOutputLog = strOutputLog + strMessage + "\r\n";
                return false;
            }

            if (strMessage.Substring(0, 2) != SuccessCode) {
                strOutputLog = strOutputLog + "Server timeout. Try again...\r\n";
                return false;

            }
            strOutputLog = strOutputLog + "3. Received Symmetric Key Request Successfully. . .\r\n";
            // The payload of the second reply goes to the device under "5003". Its answer is
            // posted back as "5003" with the serial number.
            returncode = IDTechSDK.IDTechComm.sendCommand(Common.getByteArray("5003" + strMessage.Substring(2, strMessage.Length - 2)),
            ref sResult, true, "");
            if (returncode != RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                strMessage = "Symmetric RKI Failed. Issue receiving verification response: " +
                                String.Format("0x{0:X4}", (UInt16)returncode) + "/" +
                                        IDTechSDK.errorCode.getErrorString(returncode) +
                                            "\r\n";
                strOutputLog = strOutputLog + strMessage + "\r\n";
                return false;
            }
            strResponse = Common.getHexStringFromBytes(sResult);
            KEY_COMMAND = "";
            strMessage = "";
            strOutputLog = strOutputLog + "Sending Verification Response Data to Host. . .\r\n";
            strMessage = "5003" + serialnum + strResponse;
            result = ProcessSymmetricRKI(isTest, strMessage, ref strResponse, ref strMessage);
            if (!result || string.IsNullOrEmpty(strMessage)) {
                strOutputLog = strOutputLog + strMessage + "\r\n";
                return false;
            }

            if (strMessage.Substring(0, 2) != SuccessCode) {
                strOutputLog = strOutputLog + strMessage.Substring(2, strMessage.Length - 2) + "\r\n";
                return false;

            }
            strOutputLog = strOutputLog + "4. Received Symmetric Verify Key Request Successfully. . .\r\n";
            return result;
        }

        /// <summary>
        /// Symmetric legacy exchange through ProcessRKI_LegacyAPI using device data commands.
        /// "5101" goes to the device, and its hex is posted as "5102" with the serial. The reply
        /// payload goes to the device after "5103", whose answer is posted as "5104". That reply's
        /// payload goes after "5105", and the answer is posted as "5106". Exceptions are caught and
        /// their message appended.
        /// </summary>
        public static bool ProcessRKI_Legacy(bool isTest, string serialnum, ref string strOutputLog) {
            bool result = false;
            try {
                IDTechSDK.IDT_Device.getDeviceType();
                var prottype = IDTechSDK.IDT_Device.getProtocolType();
                String msgnoneheader = "";
                // The log is reset here, so any text the caller had in strOutputLog is lost.
                strOutputLog = "\n";
                strOutputLog = strOutputLog + "KRI secure update\n";
                String msgheader = "";
                String msgdata = "";
                byte[] data = new byte[4096];
                byte[] dataEncrypt = new byte[32768];
                byte[] output = new byte[4096];
                bool IsNextLRC = false;

                // These static flags on IDTechComm stay in effect for later commands from any
                // caller, so this flow resets them before choosing its own values.
                IDTechSDK.IDTechComm.calcNextITP = false;
                IDTechSDK.IDTechComm.calcNextNGA = false;
                int kMaxDelay = 10000;

                var devtype = IDTechSDK.IDT_Device.getDeviceType();
                // ID_AUTO devices get calcNextITP true and calcNextNGA false, since IsNextLRC is
                // false. Any other protocol leaves both flags false. The inner branch for
                // non-SPECTRUMPRO devices only sets the values they already have.
                if (prottype == IDTechSDK.DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_ID_AUTO) {
                    IDTechSDK.IDTechComm.calcNextITP = true;
                    IDTechSDK.IDTechComm.calcNextNGA = IsNextLRC;
                }
                else {
                    if (devtype != IDTechSDK.IDT_DEVICE_Types.IDT_DEVICE_SPECTRUMPRO) {
                        IsNextLRC = false;
                        kMaxDelay = 10000;
                        IDTechSDK.IDTechComm.calcNextITP = false;
                        IDTechSDK.IDTechComm.calcNextNGA = IsNextLRC;
                    }
                }

                msgnoneheader = "5101";
                RETURN_CODE returncode;
                data = new byte[4096];
                int ssMessageLength = 0;
                // The fourth argument is ssMessageLength, which stays 0 throughout this flow. data
                // receives the device answer.
                returncode = IDTechSDK.IDT_Device.SharedController.device_sendDataCommand_ext(msgnoneheader, IsNextLRC, ref data, ssMessageLength, true, "");
                if (returncode != RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                    strOutputLog += "RKI Syymetric Failed. Need to check the connection: " +
                                String.Format("0x{0:X4}", (UInt16)returncode) + "/" +
                                        IDTechSDK.errorCode.getErrorString(returncode) +
                                            "\r\n";
                    return false;
                }
                msgheader = Common.getHexStringFromBytes(data);
                msgheader = msgheader.ToUpper();

                // The answer must give at least four hex characters, that is two bytes. A shorter
                // one returns false without adding anything to the log.
                if (msgheader.Length < 4) {
                    return false;
                }

                msgdata = "";
                string strCom = "";
                string strCustomerID = "";
                strCom = "51" + "02";
                strCustomerID = serialnum;
                // Body layout: "5102", the serial number, then the uppercase hex answer, with no
                // separators.
                msgnoneheader = strCom + strCustomerID + msgheader;
                result = ProcessRKI_LegacyAPI(isTest, msgnoneheader, ref msgdata);

                if (!result) {
                    strOutputLog += msgdata;
                    return false;
                }

                // ProcessRKI_LegacyAPI has already stripped the quotes, so the status is at index 0.
                if (msgdata.Substring(0, 2) != SuccessCode) {
                    strOutputLog += "Server timeout. Try again...\r\n";
                    return false;
                }

                strOutputLog += "Received Symmetric KTK Key Request Successfully. . .\r\n";


                // Keeps everything after the two status characters, so the reader receives the
                // body.
                msgdata = msgdata.Substring(2, msgdata.Length - 2);

                msgnoneheader = "5103";

                data = new byte[4096];
                ssMessageLength = 0;
                // The device receives "5103" followed by the server payload, which arrived
                // uppercased from the poster. A fresh 4096-byte buffer takes the answer.
                returncode = IDTechSDK.IDT_Device.SharedController.device_sendDataCommand_ext(msgnoneheader + msgdata, IsNextLRC, ref data, ssMessageLength, true, "");
                if (returncode != RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                    strOutputLog += "RKI Symmetric Failed. Need to check the connection: " +
                                String.Format("0x{0:X4}", (UInt16)returncode) + "/" +
                                        IDTechSDK.errorCode.getErrorString(returncode) +
                                            "\r\n";
                    return false;
                }
                msgheader = Common.getHexStringFromBytes(data);
                msgheader = msgheader.ToUpper();

                // This check and the one after "5105" log the return code, which is
                // RETURN_CODE_DO_SUCCESS at this point, because only the answer length was wrong.
                if (msgheader.Length < 4) {
                    strOutputLog += "RKI Symmetric Failed. Need to check the connection: " +
                                String.Format("0x{0:X4}", (UInt16)returncode) + "/" +
                                        IDTechSDK.errorCode.getErrorString(returncode) +
                                            "\r\n";
                    return false;
                }

                msgdata = "";
                strOutputLog += "Sending Key Request Response Data to Host. . .\r\n";
                strCom = "51" + "04";
                strCustomerID = serialnum;
                msgnoneheader = strCom + strCustomerID + msgheader;
                result = ProcessRKI_LegacyAPI(isTest, msgnoneheader, ref msgdata);

                if (!result) {
                    // When a post fails, the body that was sent is logged before the error text,
                    // so the message can be matched against the server side.
                    strOutputLog += msgnoneheader + "\r\n";
                    strOutputLog += msgdata;
                    return false;
                }

                if (msgdata.Substring(0, 2) != SuccessCode) {
                    strOutputLog += "Server timeout. Try again...\r\n";
                    return false;
                }

                strOutputLog += "Received Symmetric Key Request Successfully. . .\r\n";

                // This payload is uppercased again before being sent with "5105". The data buffer
                // from the previous command is reused without reallocation.
                msgdata = msgdata.Substring(2, msgdata.Length - 2).ToUpper();
                msgnoneheader = "5105";
                returncode = IDTechSDK.IDT_Device.SharedController.device_sendDataCommand_ext(msgnoneheader + msgdata, IsNextLRC, ref data, ssMessageLength, true, "");
                if (returncode != RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                    strOutputLog += "RKI Symmetric Failed. Need to check the connection: " +
                                String.Format("0x{0:X4}", (UInt16)returncode) + "/" +
                                        IDTechSDK.errorCode.getErrorString(returncode) +
                                            "\r\n";
                    return false;
                }
                // Unlike the two earlier answers, this hex is not uppercased before it is posted
                // with "5106".
                msgheader = Common.getHexStringFromBytes(data);


                if (msgheader.Length < 4) {
                    strOutputLog += "RKI Symmetric Failed. Issue with verification string= " +
                                String.Format("0x{0:X4}", (UInt16)returncode) + "/" +
                                        IDTechSDK.errorCode.getErrorString(returncode) +
                                            "\r\n" + msgheader;
                    return false;
                }

                msgdata = "";
                strOutputLog += "Sending Verification Response Data to Host. . .\r\n";

                strCom = "51" + "06";
                strCustomerID = serialnum;
                msgnoneheader = strCom + strCustomerID + msgheader;
                result = ProcessRKI_LegacyAPI(isTest, msgnoneheader, ref msgdata);

                if (!result) {
                    strOutputLog += msgnoneheader + "\r\n";
                    strOutputLog += msgdata;
                    return false;
                }

                // On the last step a non-89 status logs the server text after the status instead
                // of the timeout message.
                if (msgdata.Substring(0, 2) != SuccessCode) {
                    strOutputLog += msgdata.Substring(2, msgdata.Length - 2) + "\r\n";
                    return false;
                }
                strOutputLog += "Received Symmetric Verify Key Request Successfully. . .\r\n";
                strOutputLog += "Symmetric RKI Process Finished!\r\n";
            }
            catch (System.Exception e) {
                // One such exception is Substring on a reply shorter than two characters. The
                // method then returns whatever result held when the exception was thrown.
                strOutputLog += e.Message;
            }

            return result;
        }

        /// <summary>
        /// Two-round-trip legacy exchange. "56" fetches a device certificate, which is posted as
        /// "5101" with the serial. The reply payload goes to the device after "5103", and the
        /// device answer is posted as "5104". Unlike ProcessRKI_Legacy, the log is appended to
        /// rather than reset, and the data commands pass kMaxDelay, 10000, as their fourth
        /// argument.
        /// </summary>
        public static bool ProcessRKILegacySecureMag(bool isTest, string serialnum, ref string strOutputLog) {
            bool result = false;
            string msgdata, msgcom;
            try {
                var devtype = IDTechSDK.IDT_Device.getDeviceType();
                var prottype = IDTechSDK.IDT_Device.getProtocolType();
                msgdata = "";
                strOutputLog += "Starting Secure Mag\r\n";
                string strMessage = "";
                string strResponse = "";
                byte[] recvdata = new byte[4096];
                byte[] dataEncrypt = new byte[32768];
                byte[] data = new byte[4096];
                byte[] output = new byte[0];

                // The static IDTechComm flags are cleared here and again just before the first
                // command. Both times they end false, and they stay false for later callers.
                IDTechSDK.IDTechComm.calcNextITP = false;
                IDTechSDK.IDTechComm.calcNextNGA = false;

                int kMaxDelay = 10000;

                IDTechSDK.IDT_DEVICE_Types getDevType = IDTechSDK.IDT_Device.getDeviceType();


                string strCommand = "56";
                // output starts as an empty array and is passed by ref to receive the certificate.
                output = new byte[0];
                IDTechSDK.IDTechComm.calcNextITP = false;
                IDTechSDK.IDTechComm.calcNextNGA = false;

                RETURN_CODE returncode = IDTechSDK.IDT_Device.SharedController.device_sendDataCommand_ext(strCommand, false, ref output, kMaxDelay, true, "");
                if (returncode != RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                    strMessage = "SecureMSR Failed. Issue getting device certificate: " +
                                        String.Format("0x{0:X4}", (UInt16)returncode) + "/" +
                                            IDTechSDK.errorCode.getErrorString(returncode) +
                                                "\r\n";


                    strOutputLog += strMessage + "\r\n";
                    result = false;
                    return result;
                }

                strResponse = Common.getHexStringFromBytes(output);
                strResponse = strResponse.ToUpper();


                // Fewer than four hex characters counts as no certificate. The raw answer is
                // logged with the failure.
                if (strResponse.Length < 4) {
                    strOutputLog += "SecureMSR Failed. Invalid response: " + strResponse + "\r\n";
                    result = false;
                    return result;
                }

                strMessage = "";
                msgdata = "";
                // Body layout: "5101", the serial number, then the certificate in uppercase hex.
                strMessage = "51" + "01" + serialnum + strResponse;
                strOutputLog += "Sending Certificate to MAX Servers. . .\r\n";

                result = ProcessRKI_LegacyAPI(isTest, strMessage, ref msgdata);

                if (!result) {
                    strOutputLog += msgdata;
                    return false;
                }

                // The legacy service's status is at index 0; the quotes were stripped.
                if (msgdata.Substring(0, 2) != SuccessCode) {
                    strOutputLog += msgdata.Substring(2, msgdata.Length - 2) + "\r\n";
                    return false;
                }
                strOutputLog += "Received Certificate Host Response. . .\r\n";

                // Drops the two-character status and uppercases the payload for the device
                // command.
                msgcom = msgdata.Substring(2, msgdata.Length - 2).ToUpper();

                strMessage = "5103";
                returncode = IDTechSDK.IDT_Device.SharedController.device_sendDataCommand_ext(strMessage + msgcom, false, ref recvdata, kMaxDelay, true, "");
                if (returncode != RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                    strMessage = "SecureMSR Failed. Issue executing key request command: " +
                                        String.Format("0x{0:X4}", (UInt16)returncode) + "/" +
                                            IDTechSDK.errorCode.getErrorString(returncode) +
                                                "\r\n";
                    strOutputLog += strMessage + "\r\n";
                    result = false;
                    return result;
                }

                // This answer is not uppercased before it is posted with "5104".
                strResponse = Common.getHexStringFromBytes(recvdata);


                if (strResponse.Length < 4) {
                    strOutputLog += "SecureMSR Failed. Issue with verification string= " +
                                        String.Format("0x{0:X4}", (UInt16)returncode) + "/" +
                                            IDTechSDK.errorCode.getErrorString(returncode) +
                                                "\r\n" + strResponse;
                    result = false;
                    return result;
                }

                strMessage = "";
                strOutputLog += "Sending Verification Response Data to Host. . .\r\n";
                msgdata = "";
                strMessage = "51" + "04" + serialnum + strResponse;
                result = ProcessRKI_LegacyAPI(isTest, strMessage, ref msgdata);
                if (!result) {
                    strOutputLog += msgdata;
                    return false;
                }

                if (msgdata.Substring(0, 2) != SuccessCode) {
                    strOutputLog += msgdata.Substring(2, msgdata.Length - 2) + "\r\n";
                    return false;
                }
                strOutputLog += "Received Symmetric Verify Key Request Successfully. . .\r\n";
                strOutputLog += "Symmetric RKI Process Finished!\r\n";


                // result is true here. The final return below is reached only through the catch.
                return result;


            }
            catch (System.Exception e) {
                strOutputLog += e.Message;
            }

            return result;
        }


        /// <summary>
        /// Three-round-trip version built on IDTechComm.sendCommand instead of data commands. "56"
        /// goes to the device, then the steps alternate between server and device with "5101",
        /// "5103", "5104", "5105" and "5106". KSID is appended to the first post when it is
        /// non-empty. The log is reset at the start, and strResponse holds each server reply.
        /// </summary>
        public static bool ProcessRKILegacySecureMags(bool isTest, string serialnum, string KSID, ref string strOutputLog) {
            bool result = false;
            string strResponse = "";
            string strMessage = "";
            strOutputLog = "";
            string KEY_COMMAND = "";
            byte[] sResult = new byte[4096];
            IDTechSDK.RETURN_CODE returncode = IDTechSDK.IDTechComm.sendCommand(Common.getByteArray("56"),
                                        ref sResult, true, "");
            if (returncode != RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                strMessage = "Symmetric RKI Failed. Issue getting serial number: " +
                                String.Format("0x{0:X4}", (UInt16)returncode) + "/" +
                                        IDTechSDK.errorCode.getErrorString(returncode) +
                                            "\r\n";
                strOutputLog = strOutputLog + strMessage + "\r\n";
                return false;
            }

            strResponse = Common.getHexStringFromBytes(sResult);
            KEY_COMMAND = "";
            strMessage = "";
            // The certificate hex follows the serial number directly. KSID, when present, is
            // appended after it.
            strMessage = "5101" + serialnum + strResponse;
            if (!string.IsNullOrEmpty(KSID)) {
                strMessage = "5101" + serialnum + strResponse + KSID;
            }
            // strResponse already went into strMessage, so it is free to be the ref target that
            // receives the reply.
            result = ProcessRKI_LegacyAPI(isTest, strMessage, ref strResponse);
            if (!result || string.IsNullOrEmpty(strResponse)) {
                strOutputLog = strOutputLog + strResponse + "\r\n";
                return false;
            }

            // The status is read at index 0, as in the other legacy flows.
            if (strResponse.Substring(0, 2) != SuccessCode) {
                strOutputLog = strOutputLog + strResponse + "\r\n";
                return false;

            }

            strOutputLog = strOutputLog + "1. Received Symmetric KTK Key Request Successfully. . .\r\n";
            // The payload after the status is sent with prefix "5103". For example, reply
            // "89AB12CD" sends "5103AB12CD".
            returncode = IDTechSDK.IDTechComm.sendCommand(Common.getByteArray("5103" + strResponse.Substring(2, strResponse.Length - 2)),
                                        ref sResult, true, "");
            if (returncode != RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                strMessage = "Symmetric RKI Failed. Issue receiving key request response: " +
                                String.Format("0x{0:X4}", (UInt16)returncode) + "/" +
                                        IDTechSDK.errorCode.getErrorString(returncode) +
                                            "\r\n";
                strOutputLog = strOutputLog + strMessage + "\r\n";
                return false;
            }
            strResponse = Common.getHexStringFromBytes(sResult);
            KEY_COMMAND = "";
            strMessage = "";
            strOutputLog = strOutputLog + "Sending Key Request Response Data to Host. . .\r\n";
            strMessage = "5104" + serialnum + strResponse;
            result = ProcessRKI_LegacyAPI(isTest, strMessage, ref strResponse);
            if (!result || string.IsNullOrEmpty(strResponse)) {
                strOutputLog = strOutputLog + strResponse + "\r\n";
                return false;
            }

            if (strResponse.Substring(0, 2) != SuccessCode) {
                strOutputLog = strOutputLog + strResponse + "\r\n";
                return false;

            }
            strOutputLog = strOutputLog + "3. Received Symmetric Key Request Successfully. . .\r\n";
            // The second reply's payload goes to the device under "5105", and the answer is posted
            // as "5106".
            returncode = IDTechSDK.IDTechComm.sendCommand(Common.getByteArray("5105" + strResponse.Substring(2, strResponse.Length - 2)),
            ref sResult, true, "");
            if (returncode != RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                strMessage = "Symmetric RKI Failed. Issue receiving verification response: " +
                                String.Format("0x{0:X4}", (UInt16)returncode) + "/" +
                                        IDTechSDK.errorCode.getErrorString(returncode) +
                                            "\r\n";
                strOutputLog = strOutputLog + strMessage + "\r\n";
                return false;
            }
            strResponse = Common.getHexStringFromBytes(sResult);
            KEY_COMMAND = "";
            strMessage = "";
            strOutputLog = strOutputLog + "Sending Verification Response Data to Host. . .\r\n";
            strMessage = "5106" + serialnum + strResponse;
            result = ProcessRKI_LegacyAPI(isTest, strMessage, ref strResponse);
            if (!result || string.IsNullOrEmpty(strResponse)) {
                strOutputLog = strOutputLog + strResponse + "\r\n";
                return false;
            }

            // At the last step the server text after the status is logged, while earlier steps log
            // the whole reply.
            if (strResponse.Substring(0, 2) != SuccessCode) {
                strOutputLog = strOutputLog + strResponse.Substring(2, strResponse.Length - 2) + "\r\n";
                return false;

            }
            strOutputLog = strOutputLog + "4. Received Symmetric Verify Key Request Successfully. . .\r\n";
            return result;
        }

        /// <summary>
        /// Three-post certificate exchange with ProcessRKI. It posts "1", serial and CSK, then
        /// sends the reply's certificate to the device with 0x4D/0x41. It sends a key request with
        /// 0x4D/0x24 and posts the answer as "2". It sends a verification command with 0x4D/0x29
        /// and posts the answer as "3". Transport failures return RETURN_CODE_ERROR, refused
        /// statuses RETURN_CODE_RECEIVED_TIMEOUT, and device failures the device code.
        /// </summary>
        private static RETURN_CODE ProcessRKI_IDG(bool isTest, bool isMfg, String serialnum, string stringCSK, 
            ref string rkmsBB, ref string strOutputLog) {

            RETURN_CODE ret_code;
            string KEY_COMMAND = FC_ServerSessionKey;
            string PostData = "";
            string strResponse = "";

            byte[] byteMessageToSend;
            byte[] responseData = new byte[2048];
            byte[] data = null;
            string strMessage = "";
            string modelMsg = "";
            rkmsBB = "";

            int RESPONSE_PARSE_LENGTH = 100;

            // The body is positional: "1", then the serial number, then the CSK hex, with no
            // separators.
            PostData = "1" + serialnum + stringCSK;
            string modelInfo="";
            bool command_result = ProcessRKI(isTest, isMfg, PostData, ref strResponse);
            if (!command_result) {
                // This is an assignment, not an append, so a failure here replaces any log text
                // the caller already had.
                strOutputLog = strResponse + "\r\n";
                return RETURN_CODE.RETURN_CODE_ERROR;
            }

            string saCode = strResponse.Substring(0, 2);
            if (saCode != SuccessCode) {
                strOutputLog = strResponse + "\r\n";
                return RETURN_CODE.RETURN_CODE_RECEIVED_TIMEOUT;
            }

            RESPONSE_PARSE_LENGTH = 100;

            // The certificate section starts at index 100. In manufacturing mode a two-digit
            // decimal length there is followed by that many characters of model info. For example,
            // "05" then "ABCDE" gives modelInfo "ABCDE" and moves the offset to 107. Int32.Parse
            // throws on non-digits, and the exception is not caught here.
            int offset = RESPONSE_PARSE_LENGTH;
            int optionsize = 0;
            if (isMfg) {
                optionsize = Int32.Parse(strResponse.Substring(offset, 2));
                modelInfo = strResponse.Substring(offset + 2, optionsize);
                offset = offset + optionsize + 2;
            }
            strOutputLog += "Device identified for IDG Device\r\n";

            strResponse = strResponse.Substring(offset, strResponse.Length - offset);

            responseData = new byte[2048];
            // Within the section, characters 0-1 are skipped, characters 2-3 give KEY_COMMAND, and
            // the rest is the certificate hex sent to the device.
            KEY_COMMAND = strResponse.Substring(2, 2);
            string certCKDstring = strResponse.Substring(4, strResponse.Length - 4);

            byte[] certCKDBytes = Common.getByteArray(certCKDstring);
            data = certCKDBytes;
            int timeout = 0;
            ret_code = IDTechSDK.IDT_Device.SharedController.device_sendVivoCommandP2_ext(0x4D, 0x41,
                                                certCKDBytes, ref responseData, timeout, isTest, "");
            if (ret_code != RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                strOutputLog += "Certificate exchange unsuccessful. . .\r\n";
                strOutputLog += "          validation response = " + String.Format("0x{0:X4}", (UInt16)ret_code) + "\r\n";
                return ret_code;
            }
            string strMessageSeparator = "  --------======= END Device's Certificate Exchange ============";
            // The whole section, including the certificate hex, is written to the log.
            strOutputLog += strResponse +"\r\n"+ strMessageSeparator + "\r\n";
            if (isMfg) {
                strOutputLog += "ModelInfo: " + modelInfo + "\r\n";
            }

            modelMsg = "";
            // KEY_COMMAND from the first reply drives the key request. The CEK argument is empty
            // in this single-certificate flow.
            ret_code = IDTechPKI.RKI.Create_KeyRequestCommandString(KEY_COMMAND, "", ref modelMsg);
            if (ret_code != RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                strOutputLog += "Failed to create KeyRequest command. . .\r\n";
                strOutputLog += "          request response   = " + String.Format("0x{0:X4}", (UInt16)ret_code) + "\r\n";
                return ret_code;
            }

            byteMessageToSend = Common.getByteArray(modelMsg);
            data = byteMessageToSend;
            ret_code = IDTechSDK.IDT_Device.SharedController.device_sendVivoCommandP2_ext(0x4D, 0x24,
                                                byteMessageToSend, ref responseData, timeout, isTest, "");

            // The answer is converted before the return code is checked. On failure the converted
            // text is not used.
            string stringResponse = Common.getHexStringFromBytes(responseData);
            modelMsg = stringResponse.ToUpper();

            if (ret_code != RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                strOutputLog += "Failed to receive request response. . .\r\n";
                strOutputLog += "          request response       = " + String.Format("0x{0:X4}", (UInt16)ret_code) + "\r\n";

                return ret_code;
            }


            strOutputLog += "Received request from the device.\r\n";
            strMessage = "";
            // Second body: "2", the serial number, and the device answer in uppercase hex.
            PostData = "2" + serialnum + modelMsg;
            if (!ProcessRKI(isTest, isMfg, PostData, ref strResponse)) {
                strOutputLog += strResponse; 
                return RETURN_CODE.RETURN_CODE_ERROR;
            }


            saCode = strResponse.Substring(0, 2);
            if (saCode != SuccessCode) {
                strOutputLog += strResponse + "\r\n";
                return RETURN_CODE.RETURN_CODE_RECEIVED_TIMEOUT;
            }


            RESPONSE_PARSE_LENGTH = 100;

            // The key section again starts at index 100. Its first two characters are
            // KEY_COMMAND_2, the next two PAD_METHOD, and the rest is keyData, taken to the end of
            // the reply.
            strResponse = strResponse.Substring(RESPONSE_PARSE_LENGTH, strResponse.Length - RESPONSE_PARSE_LENGTH);


            command_result = true;

            string KEY_COMMAND_2 = strResponse.Substring(0, 2);
            strMessageSeparator = "  --------===== END Key Request Response Exchange ===========";
            strOutputLog += strResponse + "\r\n" + strMessageSeparator + "\r\n";
            string PAD_METHOD = strResponse.Substring(2, 2);
            string keyData = strResponse.Substring(4, strResponse.Length - 4);
            modelMsg = "";

            ret_code = IDTechPKI.RKI.Create_KeyVerificationCommandString(KEY_COMMAND_2, keyData, ref modelMsg);
            if (ret_code != RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                strOutputLog += "Failed to create KeyVerification command. . .\r\n";
                strOutputLog += "          verify response   = " + String.Format("0x{0:X4}", (UInt16)ret_code) + "\r\n";
                return ret_code;
            }

            byteMessageToSend = Common.getByteArray(modelMsg);
            data = byteMessageToSend;

            ret_code = IDTechSDK.IDT_Device.SharedController.device_sendVivoCommandP2_ext(0x4D, 0x29,
                                                    byteMessageToSend, ref responseData, timeout, isTest, "");


            // Only a successful load produces the hex answer for the third post. Any other code is
            // logged and returned unchanged.
            if (ret_code == RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                strOutputLog += "Device successfully loaded the key.\r\n";
                stringResponse = Common.getHexStringFromBytes(responseData);
                modelMsg = stringResponse.ToUpper();
            }
            else {
                strOutputLog += "Device failed to load the key.\r\n";
                strOutputLog += "          verify response   = " + String.Format("0x{0:X4}", (UInt16)ret_code) + "\r\n";
                return ret_code;
            }



            strMessage = "";

            // Third body: "3", the serial number, and the verification answer in uppercase hex.
            PostData = "3" + serialnum + modelMsg;

            strOutputLog += "Sending key verification response data to host.\r\n";

            command_result = ProcessRKI(isTest, isMfg, PostData, ref strResponse);
            if (!command_result) {
                strOutputLog += strResponse;
                return RETURN_CODE.RETURN_CODE_ERROR;
            }

            saCode = strResponse.Substring(0, 2);
            if (saCode != SuccessCode) {
                // A reply of 100 characters or fewer has no reference block to cut and is logged
                // whole.
                strOutputLog += RefusalText(strResponse, RESPONSE_PARSE_LENGTH) + "\r\n";
                return RETURN_CODE.RETURN_CODE_RECEIVED_TIMEOUT;
            }

            RESPONSE_PARSE_LENGTH = 100;
            // After index 100, "98" means re-initialization. rkmsBB is set to a marker text, the
            // secure task is ended, and RETURN_CODE_ERROR is returned. Anything other than "99" is
            // logged as a device verification failure.
            strResponse = strResponse.Substring(RESPONSE_PARSE_LENGTH, strResponse.Length - RESPONSE_PARSE_LENGTH);

            if (strResponse.Substring(0, 2) == "98") {
                strOutputLog += strResponse + "\r\n";
                rkmsBB = "Re Initialization Process";

                ret_code = IDTechPKI.UMFG.EndSecureTask(ref strResponse);
                return RETURN_CODE.RETURN_CODE_ERROR;
            }

            if (strResponse.Substring(0, 2) != "99") {
                strOutputLog += strResponse + "\r\n";
                strOutputLog += "Device failed on key verification command.\r\n";
                return RETURN_CODE.RETURN_CODE_RECEIVED_TIMEOUT;
            }


            // Skips four more characters, so rkmsBB is characters 2 to 49 of what remains. Overall
            // it starts at original index 106, from 100 + 4 + 2.
            strResponse = strResponse.Substring(4, strResponse.Length - 4);

            rkmsBB = strResponse.Substring(2, 48);

            ret_code = IDTechPKI.UMFG.EndSecureTask(ref strResponse);
            // The flow returns EndSecureTask's code, so a failure there fails the whole flow even
            // after the key was loaded.
            return ret_code;
        }

        /// <summary>
        /// Same steps and offsets as ProcessRKI_IDG, except for three points. The first two posts
        /// go through ProcessRKI_URL, which records their address in webURL. keyData leaves out the
        /// final two characters of its section. The third post uses ProcessRKI and does not update
        /// webURL.
        /// </summary>
        private static RETURN_CODE ProcessRKI_IDG_URL(bool isTest, bool isMfg, String serialnum, string stringCSK, 
            ref string rkmsBB, ref string strOutputLog, ref string webURL) {

            RETURN_CODE ret_code;
            string KEY_COMMAND = FC_ServerSessionKey;
            string PostData = "";
            string strResponse = "";

            byte[] byteMessageToSend;
            byte[] responseData = new byte[2048];
            byte[] data = null;
            string strMessage = "";
            string modelMsg = "";
            rkmsBB = "";

            int RESPONSE_PARSE_LENGTH = 100;
            
            PostData = "1" + serialnum + stringCSK;
            string modelInfo = "";
            bool command_result = ProcessRKI_URL(isTest, isMfg, PostData, ref strResponse, ref webURL);
            if (!command_result) {
                strOutputLog = strResponse + "\r\n";
                return RETURN_CODE.RETURN_CODE_ERROR;
            }

            string saCode = strResponse.Substring(0, 2);
            if (saCode != SuccessCode) {
                strOutputLog = strResponse + "\r\n";
                return RETURN_CODE.RETURN_CODE_RECEIVED_TIMEOUT;
            }

            RESPONSE_PARSE_LENGTH = 100;

            int offset = RESPONSE_PARSE_LENGTH;
            int optionsize = 0;
            // Same model-info rule as ProcessRKI_IDG: a two-digit decimal length at index 100
            // followed by that many characters, parsed only in manufacturing mode.
            if (isMfg) {
                optionsize = Int32.Parse(strResponse.Substring(offset, 2));
                modelInfo = strResponse.Substring(offset + 2, optionsize);
                offset = offset + optionsize + 2;
            }
            strOutputLog += "Device identified for IDG Device\r\n";

            strResponse = strResponse.Substring(offset, strResponse.Length - offset);

            responseData = new byte[2048];
            KEY_COMMAND = strResponse.Substring(2, 2);
            string certCKDstring = strResponse.Substring(4, strResponse.Length - 4);

            byte[] certCKDBytes = Common.getByteArray(certCKDstring);
            data = certCKDBytes;
            int timeout = 0;
            ret_code = IDTechSDK.IDT_Device.SharedController.device_sendVivoCommandP2_ext(0x4D, 0x41,
                                                certCKDBytes, ref responseData, timeout, isTest, "");
            if (ret_code != RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                strOutputLog += "Certificate exchange unsuccessful. . .\r\n";
                strOutputLog += "          validation response = " + String.Format("0x{0:X4}", (UInt16)ret_code) + "\r\n";
                return ret_code;
            }
            string strMessageSeparator = "  --------======= END Device's Certificate Exchange ============";
            strOutputLog += strResponse + "\r\n" + strMessageSeparator + "\r\n";
            if (isMfg) {
                strOutputLog += "ModelInfo: " + modelInfo + "\r\n";
            }

            modelMsg = "";
            ret_code = IDTechPKI.RKI.Create_KeyRequestCommandString(KEY_COMMAND, "", ref modelMsg);
            if (ret_code != RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                strOutputLog += "Failed to create KeyRequest command. . .\r\n";
                strOutputLog += "          request response   = " + String.Format("0x{0:X4}", (UInt16)ret_code) + "\r\n";
                return ret_code;
            }

            byteMessageToSend = Common.getByteArray(modelMsg);
            data = byteMessageToSend;
            ret_code = IDTechSDK.IDT_Device.SharedController.device_sendVivoCommandP2_ext(0x4D, 0x24,
                                                byteMessageToSend, ref responseData, timeout, isTest, "");

            string stringResponse = Common.getHexStringFromBytes(responseData);
            modelMsg = stringResponse.ToUpper();

            if (ret_code != RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                strOutputLog += "Failed to receive request response. . .\r\n";
                strOutputLog += "          request response       = " + String.Format("0x{0:X4}", (UInt16)ret_code) + "\r\n";

                return ret_code;
            }


            strOutputLog += "Received request from the device.\r\n";
            strMessage = "";
            PostData = "2" + serialnum + modelMsg;
            if (!ProcessRKI_URL(isTest, isMfg, PostData, ref strResponse, ref webURL)) {
                strOutputLog += strResponse;
                return RETURN_CODE.RETURN_CODE_ERROR;
            }


            saCode = strResponse.Substring(0, 2);
            if (saCode != SuccessCode) {
                strOutputLog += strResponse + "\r\n";
                return RETURN_CODE.RETURN_CODE_RECEIVED_TIMEOUT;
            }


            RESPONSE_PARSE_LENGTH = 100;

            strResponse = strResponse.Substring(RESPONSE_PARSE_LENGTH, strResponse.Length - RESPONSE_PARSE_LENGTH);


            command_result = true;

            string KEY_COMMAND_2 = strResponse.Substring(0, 2);
            strMessageSeparator = "  --------===== END Key Request Response Exchange ===========";
            strOutputLog += strResponse + "\r\n" + strMessageSeparator + "\r\n";
            string PAD_METHOD = strResponse.Substring(2, 2);
            // Substring(4, Length - 6) stops two characters early. For example, a 60-character
            // section yields indices 4 to 57, while ProcessRKI_IDG would take keyData to the end.
            string keyData = strResponse.Substring(4, strResponse.Length - 6);
            modelMsg = "";

            ret_code = IDTechPKI.RKI.Create_KeyVerificationCommandString(KEY_COMMAND_2, keyData, ref modelMsg);
            if (ret_code != RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                strOutputLog += "Failed to create KeyVerification command. . .\r\n";
                strOutputLog += "          verify response   = " + String.Format("0x{0:X4}", (UInt16)ret_code) + "\r\n";
                return ret_code;
            }

            byteMessageToSend = Common.getByteArray(modelMsg);
            data = byteMessageToSend;

            ret_code = IDTechSDK.IDT_Device.SharedController.device_sendVivoCommandP2_ext(0x4D, 0x29,
                                                    byteMessageToSend, ref responseData, timeout, isTest, "");


            if (ret_code == RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                strOutputLog += "Device successfully loaded the key.\r\n";
                stringResponse = Common.getHexStringFromBytes(responseData);
                modelMsg = stringResponse.ToUpper();
            }
            else {
                strOutputLog += "Device failed to load the key.\r\n";
                strOutputLog += "          verify response   = " + String.Format("0x{0:X4}", (UInt16)ret_code) + "\r\n";
                return ret_code;
            }



            strMessage = "";

            PostData = "3" + serialnum + modelMsg;

            strOutputLog += "Sending key verification response data to host.\r\n";

            // This post uses ProcessRKI, so webURL still holds the address of the second post.
            command_result = ProcessRKI(isTest, isMfg, PostData, ref strResponse);
            if (!command_result) {
                strOutputLog += strResponse;
                return RETURN_CODE.RETURN_CODE_ERROR;
            }

            saCode = strResponse.Substring(0, 2);
            if (saCode != SuccessCode) {
                strOutputLog += RefusalText(strResponse, RESPONSE_PARSE_LENGTH) + "\r\n";
                return RETURN_CODE.RETURN_CODE_RECEIVED_TIMEOUT;
            }

            RESPONSE_PARSE_LENGTH = 100;
            strResponse = strResponse.Substring(RESPONSE_PARSE_LENGTH, strResponse.Length - RESPONSE_PARSE_LENGTH);

            // The "98" and "99" handling matches ProcessRKI_IDG, including the marker text in
            // rkmsBB for "98".
            if (strResponse.Substring(0, 2) == "98") {
                strOutputLog += strResponse + "\r\n";
                rkmsBB = "Re Initialization Process";

                ret_code = IDTechPKI.UMFG.EndSecureTask(ref strResponse);
                return RETURN_CODE.RETURN_CODE_ERROR;
            }

            if (strResponse.Substring(0, 2) != "99") {
                strOutputLog += strResponse + "\r\n";
                strOutputLog += "Device failed on key verification command.\r\n";
                return RETURN_CODE.RETURN_CODE_RECEIVED_TIMEOUT;
            }


            strResponse = strResponse.Substring(4, strResponse.Length - 4);

            rkmsBB = strResponse.Substring(2, 48);

            ret_code = IDTechPKI.UMFG.EndSecureTask(ref strResponse);
            return ret_code;
        }

        /// <summary>
        /// Two-certificate version of ProcessRKI_IDG. The first body appends "1" and the CEK hex
        /// after the CSK, and the key request is built with stringCEK instead of an empty string.
        /// Status handling and return codes follow ProcessRKI_IDG, and keyData omits the final two
        /// characters of its section.
        /// </summary>
        private static RETURN_CODE ProcessRKI_IDG2(bool isTest, bool isMfg, 
            String serialnum, string stringCSK, string stringCEK, ref string rkmsBB, ref string strOutputLog) {

            RETURN_CODE ret_code;
            string KEY_COMMAND = FC_ServerSessionKey;
            string PostData = "";
            string strResponse = "";

            byte[] byteMessageToSend;
            byte[] responseData = new byte[2048];
            byte[] data = null;
            string strMessage = "";
            string modelMsg = "";
            rkmsBB = "";

            int RESPONSE_PARSE_LENGTH = 100;

            // Example layout: serial S, CSK C and CEK K give "1" + S + C + "1" + K, with no
            // separators.
            PostData = "1" + serialnum + stringCSK + "1" + stringCEK;

            bool command_result = ProcessRKI(isTest, isMfg, PostData, ref strResponse);
            if (!command_result) {
                strOutputLog = strResponse + "\r\n";
                return RETURN_CODE.RETURN_CODE_ERROR;
            }

            string saCode = strResponse.Substring(0, 2);
            if (saCode != SuccessCode) {
                strOutputLog = strResponse + "\r\n";
                return RETURN_CODE.RETURN_CODE_RECEIVED_TIMEOUT;
            }

            RESPONSE_PARSE_LENGTH = 100;

            strOutputLog += "Device identified for RKI.\r\n";

            string modelInfo = "";
            int offset = RESPONSE_PARSE_LENGTH;
            int optionSize = 0;
            if (isMfg) {
                // In manufacturing mode the model info is read from the two-digit length at index
                // 100, as in ProcessRKI_IDG. Otherwise the certificate section starts right at
                // 100.
                optionSize = Int32.Parse(strResponse.Substring(offset, 2));
                modelInfo = strResponse.Substring(offset + 2, optionSize);
                offset = offset + optionSize + 2;
            }

            
            strResponse = strResponse.Substring(offset, strResponse.Length - offset);

            responseData = new byte[2048];
            KEY_COMMAND = strResponse.Substring(2, 2);
            string certCKDstring = strResponse.Substring(4, strResponse.Length - 4);

            byte[] certCKDBytes = Common.getByteArray(certCKDstring);
            data = certCKDBytes;
            int timeout = 0;
            ret_code = IDTechSDK.IDT_Device.SharedController.device_sendVivoCommandP2_ext(0x4D, 0x41,
                                                    certCKDBytes, ref responseData, timeout, isTest, "");
            if (ret_code != RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                strOutputLog += "Certificate exchange unsuccessful. . .\r\n";
                strOutputLog += "          validation response = " + String.Format("0x{0:X4}", (UInt16)ret_code) + "\r\n";
                return ret_code;
            }
            string strMessageSeparator = "  --------======= END Device's Certificate Exchange ============";
            strOutputLog += strResponse +
                "\r\n" + strMessageSeparator + "\r\n";

            if (isMfg) {
                strOutputLog += "ModelInfo: " + modelInfo + "\r\n";
            }

            
            modelMsg = "";
            // Passing stringCEK, the second certificate, is what separates this key request from
            // the one in ProcessRKI_IDG.
            ret_code = IDTechPKI.RKI.Create_KeyRequestCommandString(KEY_COMMAND, stringCEK, ref modelMsg);
            if (ret_code != RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                strOutputLog += "Failed to create KeyRequest command. . .\r\n";
                strOutputLog += "          request response   = " + String.Format("0x{0:X4}", (UInt16)ret_code) + "\r\n";
                return ret_code;
            }

            byteMessageToSend = Common.getByteArray(modelMsg);
            data = byteMessageToSend;
            ret_code = IDTechSDK.IDT_Device.SharedController.device_sendVivoCommandP2_ext(0x4D, 0x24,
                                                    byteMessageToSend, ref responseData, timeout, isTest, "");

            string stringResponse = Common.getHexStringFromBytes(responseData);
            modelMsg = stringResponse.ToUpper();

            if (ret_code != RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                strOutputLog += "Failed to receive request response. . .\r\n";
                strOutputLog += "          request response       = " + String.Format("0x{0:X4}", (UInt16)ret_code) + "\r\n";

                return ret_code;
            }


            strOutputLog += "Received key request response from the device.\r\n";
            strOutputLog += "Next step - Send the key request response to PELLAZA.\r\n";

            strMessage = "";
            PostData = "2" + serialnum + modelMsg;
            if (!ProcessRKI(isTest, isMfg, PostData, ref strResponse)) {
                strOutputLog += strResponse;
                return RETURN_CODE.RETURN_CODE_ERROR;
            }


            saCode = strResponse.Substring(0, 2);
            if (saCode != SuccessCode) {
                strOutputLog += strResponse + "\r\n";
                return RETURN_CODE.RETURN_CODE_RECEIVED_TIMEOUT;
            }


            RESPONSE_PARSE_LENGTH = 100;

            // Uses the literal 100, the same value RESPONSE_PARSE_LENGTH holds at this point.
            strResponse = strResponse.Substring(100, strResponse.Length - 100);

            command_result = true;

            string KEY_COMMAND_2 = strResponse.Substring(0, 2);
            strMessageSeparator = "  --------===== END Key Request Response Exchange ===========";
            strOutputLog += strResponse + "\r\n" + strMessageSeparator + "\r\n";
            string PAD_METHOD = strResponse.Substring(2, 2);
            // Leaves out the final two characters, as ProcessRKI_IDG2_URL does. For a 60-character
            // body, that gives 54 characters of key data.
            string keyData = strResponse.Substring(4, strResponse.Length - 6);
            modelMsg = "";

            strOutputLog = strOutputLog + "\r\nParsing key data and CBC-MAC data received.\r\n";
            ret_code = IDTechPKI.RKI.Create_KeyVerificationCommandString(KEY_COMMAND_2, keyData, ref modelMsg);
            if (ret_code != RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                strOutputLog += "Failed to create KeyVerification command. . .\r\n";
                strOutputLog += "          verify response   = " + String.Format("0x{0:X4}", (UInt16)ret_code) + "\r\n";
                return ret_code;
            }

            byteMessageToSend = Common.getByteArray(modelMsg);
            data = byteMessageToSend;

            ret_code = IDTechSDK.IDT_Device.SharedController.device_sendVivoCommandP2_ext(0x4D, 0x29,
                                                    byteMessageToSend, ref responseData, timeout, isTest, "");




            if (ret_code == RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                strOutputLog += "Device successfully loaded the key.\r\n";
                stringResponse = Common.getHexStringFromBytes(responseData);
                modelMsg = stringResponse.ToUpper();
            }
            else {
                strOutputLog += "Device failed to load the key.\r\n";
                strOutputLog += "          verify response   = " + String.Format("0x{0:X4}", (UInt16)ret_code) + "\r\n";
                return ret_code;
            }



            strMessage = "";

            PostData = "3" + serialnum + modelMsg;

            strOutputLog += "Sending key verification response data to host.\r\n";

            command_result = ProcessRKI(isTest, isMfg, PostData, ref strResponse);
            if (!command_result) {
                strOutputLog += strResponse;
                return RETURN_CODE.RETURN_CODE_ERROR;
            }

            saCode = strResponse.Substring(0, 2);
            if (saCode != SuccessCode) {
                strOutputLog += RefusalText(strResponse, RESPONSE_PARSE_LENGTH) + "\r\n";
                return RETURN_CODE.RETURN_CODE_RECEIVED_TIMEOUT;
            }

            RESPONSE_PARSE_LENGTH = 100;
            strResponse = strResponse.Substring(RESPONSE_PARSE_LENGTH, strResponse.Length - RESPONSE_PARSE_LENGTH);

            // The same "98" re-initialization and "99" success codes are checked after index 100
            // of the third reply.
            if (strResponse.Substring(0, 2) == "98") {
                strOutputLog += strResponse + "\r\n";
                rkmsBB = "Re Initialization Process";

                ret_code = IDTechPKI.UMFG.EndSecureTask(ref strResponse);
                return RETURN_CODE.RETURN_CODE_ERROR;
            }

            if (strResponse.Substring(0, 2) != "99") {
                strOutputLog += strResponse + "\r\n";
                strOutputLog += "Device failed on key verification command.\r\n";
                return RETURN_CODE.RETURN_CODE_RECEIVED_TIMEOUT;
            }

            strResponse = strResponse.Substring(4, strResponse.Length - 4);


            strOutputLog = strOutputLog + "Success Continue to Finished Process.\r\n";
            // As in ProcessRKI_IDG, rkmsBB starts at original index 106 of the third reply and is
            // 48 characters long.
            rkmsBB = strResponse.Substring(2, 48);

            ret_code = IDTechPKI.UMFG.EndSecureTask(ref strResponse);
            return ret_code;
        }

        /// <summary>
        /// Same as ProcessRKI_IDG2, but every post, including the third, goes through
        /// ProcessRKI_URL. webURL therefore ends up holding the address of the last post that was
        /// made.
        /// </summary>
        private static RETURN_CODE ProcessRKI_IDG2_URL(bool isTest, bool isMfg, 
            String serialnum, string stringCSK, string stringCEK, 
            ref string rkmsBB, ref string strOutputLog, ref string webURL) {

            RETURN_CODE ret_code;
            string KEY_COMMAND = FC_ServerSessionKey;
            string PostData = "";
            string strResponse = "";

            byte[] byteMessageToSend;
            byte[] responseData = new byte[2048];
            byte[] data = null;
            string strMessage = "";
            string modelMsg = "";
            rkmsBB = "";

            int RESPONSE_PARSE_LENGTH = 100;


            // Same positional layout as ProcessRKI_IDG2: "1", serial, CSK hex, "1", CEK hex.
            PostData = "1" + serialnum + stringCSK + "1" + stringCEK;

            bool command_result = ProcessRKI_URL(isTest, isMfg, PostData, ref strResponse, ref webURL);
            if (!command_result) {
                strOutputLog = strResponse + "\r\n";
                return RETURN_CODE.RETURN_CODE_ERROR;
            }

            string saCode = strResponse.Substring(0, 2);
            if (saCode != SuccessCode) {
                strOutputLog = strResponse + "\r\n";
                return RETURN_CODE.RETURN_CODE_RECEIVED_TIMEOUT;
            }

            RESPONSE_PARSE_LENGTH = 100;

            strOutputLog += "Device identified for RKI.\r\n";

            string modelInfo = "";
            int offset = RESPONSE_PARSE_LENGTH;
            int optionSize = 0;
            if (isMfg) {
                optionSize = Int32.Parse(strResponse.Substring(offset, 2));
                modelInfo = strResponse.Substring(offset + 2, optionSize);
                offset = offset + optionSize + 2;
            }


            strResponse = strResponse.Substring(offset, strResponse.Length - offset);

            responseData = new byte[2048];
            KEY_COMMAND = strResponse.Substring(2, 2);
            string certCKDstring = strResponse.Substring(4, strResponse.Length - 4);

            byte[] certCKDBytes = Common.getByteArray(certCKDstring);
            data = certCKDBytes;
            int timeout = 0;
            ret_code = IDTechSDK.IDT_Device.SharedController.device_sendVivoCommandP2_ext(0x4D, 0x41,
                                                    certCKDBytes, ref responseData, timeout, isTest, "");
            if (ret_code != RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                strOutputLog += "Certificate exchange unsuccessful. . .\r\n";
                strOutputLog += "          validation response = " + String.Format("0x{0:X4}", (UInt16)ret_code) + "\r\n";
                return ret_code;
            }
            string strMessageSeparator = "  --------======= END Device's Certificate Exchange ============";
            strOutputLog += strResponse +
                "\r\n" + strMessageSeparator + "\r\n";

            if (isMfg) {
                strOutputLog += "ModelInfo: " + modelInfo + "\r\n";
            }


            modelMsg = "";
            ret_code = IDTechPKI.RKI.Create_KeyRequestCommandString(KEY_COMMAND, stringCEK, ref modelMsg);
            if (ret_code != RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                strOutputLog += "Failed to create KeyRequest command. . .\r\n";
                strOutputLog += "          request response   = " + String.Format("0x{0:X4}", (UInt16)ret_code) + "\r\n";
                return ret_code;
            }

            byteMessageToSend = Common.getByteArray(modelMsg);
            data = byteMessageToSend;
            ret_code = IDTechSDK.IDT_Device.SharedController.device_sendVivoCommandP2_ext(0x4D, 0x24,
                                                    byteMessageToSend, ref responseData, timeout, isTest, "");

            string stringResponse = Common.getHexStringFromBytes(responseData);
            modelMsg = stringResponse.ToUpper();

            if (ret_code != RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                strOutputLog += "Failed to receive request response. . .\r\n";
                strOutputLog += "          request response       = " + String.Format("0x{0:X4}", (UInt16)ret_code) + "\r\n";

                return ret_code;
            }


            strOutputLog += "Received key request response from the device.\r\n";
            strOutputLog += "Next step - Send the key request response to PELLAZA.\r\n";

            strMessage = "";
            PostData = "2" + serialnum + modelMsg;
            if (!ProcessRKI_URL(isTest, isMfg, PostData, ref strResponse, ref webURL)) {
                strOutputLog += strResponse;
                return RETURN_CODE.RETURN_CODE_ERROR;
            }


            saCode = strResponse.Substring(0, 2);
            if (saCode != SuccessCode) {
                strOutputLog += strResponse + "\r\n";
                return RETURN_CODE.RETURN_CODE_RECEIVED_TIMEOUT;
            }


            RESPONSE_PARSE_LENGTH = 100;

            strResponse = strResponse.Substring(100, strResponse.Length - 100);

            string KEY_COMMAND_2 = strResponse.Substring(0, 2);
            strMessageSeparator = "  --------===== END Key Request Response Exchange ===========";
            strOutputLog += strResponse + "\r\n" + strMessageSeparator + "\r\n";
            string PAD_METHOD = strResponse.Substring(2, 2);
            // As in ProcessRKI_IDG2, keyData drops the final two characters of the section.
            string keyData = strResponse.Substring(4, strResponse.Length - 6);
            modelMsg = "";

            strOutputLog = strOutputLog + "\r\nParsing key data and CBC-MAC data received.\r\n";
            ret_code = IDTechPKI.RKI.Create_KeyVerificationCommandString(KEY_COMMAND_2, keyData, ref modelMsg);
            if (ret_code != RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                strOutputLog += "Failed to create KeyVerification command. . .\r\n";
                strOutputLog += "          verify response   = " + String.Format("0x{0:X4}", (UInt16)ret_code) + "\r\n";
                return ret_code;
            }

            byteMessageToSend = Common.getByteArray(modelMsg);
            data = byteMessageToSend;

            ret_code = IDTechSDK.IDT_Device.SharedController.device_sendVivoCommandP2_ext(0x4D, 0x29,
                                                    byteMessageToSend, ref responseData, timeout, isTest, "");




            if (ret_code == RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                strOutputLog += "Device successfully loaded the key.\r\n";
                stringResponse = Common.getHexStringFromBytes(responseData);
                modelMsg = stringResponse.ToUpper();
            }
            else {
                strOutputLog += "Device failed to load the key.\r\n";
                strOutputLog += "          verify response   = " + String.Format("0x{0:X4}", (UInt16)ret_code) + "\r\n";
                return ret_code;
            }



            strMessage = "";

            PostData = "3" + serialnum + modelMsg;

            strOutputLog += "Sending key verification response data to host.\r\n";

            // Unlike ProcessRKI_IDG_URL, the third post also updates webURL.
            command_result = ProcessRKI_URL(isTest, isMfg, PostData, ref strResponse, ref webURL);
            if (!command_result) {
                strOutputLog += strResponse;
                return RETURN_CODE.RETURN_CODE_ERROR;
            }

            saCode = strResponse.Substring(0, 2);
            if (saCode != SuccessCode) {
                strOutputLog += RefusalText(strResponse, RESPONSE_PARSE_LENGTH) + "\r\n";
                return RETURN_CODE.RETURN_CODE_RECEIVED_TIMEOUT;
            }

            RESPONSE_PARSE_LENGTH = 100;
            strResponse = strResponse.Substring(RESPONSE_PARSE_LENGTH, strResponse.Length - RESPONSE_PARSE_LENGTH);

            if (strResponse.Substring(0, 2) == "98") {
                strOutputLog += strResponse + "\r\n";
                rkmsBB = "Re Initialization Process";

                ret_code = IDTechPKI.UMFG.EndSecureTask(ref strResponse);
                return RETURN_CODE.RETURN_CODE_ERROR;
            }

            if (strResponse.Substring(0, 2) != "99") {
                strOutputLog += strResponse + "\r\n";
                strOutputLog += "Device failed on key verification command.\r\n";
                return RETURN_CODE.RETURN_CODE_RECEIVED_TIMEOUT;
            }

            strResponse = strResponse.Substring(4, strResponse.Length - 4);


            strOutputLog = strOutputLog + "Success Continue to Finished Process.\r\n";
            rkmsBB = strResponse.Substring(2, 48);

            ret_code = IDTechPKI.UMFG.EndSecureTask(ref strResponse);
            return ret_code;
        }

        /// <summary>
        /// Certificate flow for DEVICE_PROTOCOL_ID_AUTO devices, using raw IDTechComm commands
        /// whose bytes come from the server. It posts "3D", serial and CSK, sends the command from
        /// the reply, and builds a key request with cmdStringKeyRequestWithFunctionID. That answer
        /// is posted as "4E", the verification command from the reply goes to the device, and its
        /// answer is posted as "4F". The log is cleared first.
        /// </summary>
        private static RETURN_CODE ProcessRKI_NGA(
                            bool isTest, bool isMfg,
                            String serialnum, string stringCSK,
                            ref string rkmsBB, ref string strOutputLog) {
            RKIUtility.RKI parser = new RKIUtility.RKI();
            // Function ID passed to the key request builder. SPECTRUMPRO devices use a different
            // one and also receive the verification command through IDT_SpectrumPro.
            string FUNCTION_ID = "4858000400010002";
            bool isSPECTRUMPRO = false;
            var devtype = IDTechSDK.IDT_Device.getDeviceType();
            switch (devtype) {
                case IDTechSDK.IDT_DEVICE_Types.IDT_DEVICE_SPECTRUMPRO:
                    FUNCTION_ID = "4858000500010005";
                    isSPECTRUMPRO = true;
                    break;
            }


            string PostData = "";
            string strResponse = "";
            string modelMsg = "";
            byte[] responseData = new byte[2048];

            string certCKDstring = "";
            byte[] byteMessageToSend;
            string strMessage = "";
            rkmsBB = "";
            strOutputLog = "";


            string CommandIds = "3D";
            string PAD_METHOD = "02";
            string KEY_COMMAND = "00";

            // Body layout: "3D", the serial number, then the CSK hex, with no separators.
            PostData = CommandIds + serialnum + stringCSK;

            bool command_result = ProcessRKI(isTest, isMfg, PostData, ref strResponse);
            if (!command_result) {

                strOutputLog = strOutputLog + strResponse + "\r\n";
                return RETURN_CODE.RETURN_CODE_ERROR;

            }

            // The status is read after any quote. Successful replies are unquoted, so IndexOf
            // gives -1 and the read starts at index 0.
            string saCode = strResponse.Substring(strResponse.IndexOf("\"") + 1, 2);
            if (saCode != SuccessCode) {
                // A refused reply is logged without its last 12 characters, not the 100 used in
                // the other flows. For example, a 40-character refusal logs 28.
                strOutputLog = strOutputLog + RefusalText(strResponse, 12) + "\r\n";
                strOutputLog = strOutputLog + "Failed";

                return RETURN_CODE.RETURN_CODE_RECEIVED_TIMEOUT;

            }

            int RESPONSE_PARSE_LENGTH = 100;

            // The section after index 100 gives PAD_METHOD at 0-1, KEY_COMMAND at 2-3, and the raw
            // device command in hex from index 4.
            strResponse = strResponse.Substring(RESPONSE_PARSE_LENGTH, (strResponse.Length - RESPONSE_PARSE_LENGTH));

            PAD_METHOD = strResponse.Substring(0, 2);
            KEY_COMMAND = strResponse.Substring(2, 2);
            certCKDstring = strResponse.Substring(4, (strResponse.Length - 4));


            byteMessageToSend = Common.getByteArray(certCKDstring);
            byte[] data = byteMessageToSend;

            // isClearInstallation is the constant true, so ssMessageLength is always 512 here.
            int ssMessageLength = 0;
            if (isClearInstallation) {
                ssMessageLength = 512;
            }
            RETURN_CODE returncode = IDTechSDK.IDTechComm.sendCommand(byteMessageToSend,
                                        ref responseData, isClearInstallation, ssMessageLength, "");

            // A success from sendCommand stands only if the answer starts with byte 0x89 and has
            // at least 5 bytes. Otherwise a 6-, 8- or 9-byte answer with 0x00 at index 2 gives a
            // big-endian code from bytes 3 and 4. For example, 0x01 0x02 gives 0x0102. Any other
            // shape becomes RETURN_CODE_ERROR.
            if (returncode == RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                if (responseData[0] != 0x89 || responseData.Length < 5) {
                    if ((responseData.Length == 6 || responseData.Length == 8 || responseData.Length == 9)
                        && responseData[2] == 0x00) {
                        returncode = (RETURN_CODE)((responseData[3] << 8) + responseData[4]);
                    }
                    else {
                        returncode = RETURN_CODE.RETURN_CODE_ERROR;
                    }
                }

            }

            if (returncode != RETURN_CODE.RETURN_CODE_DO_SUCCESS) {


                strOutputLog = strOutputLog + "Device Updated ACM with Certificate Key. . .\r\n" +
                   "ERROR: " + string.Format("0x{0:X4}", (UInt16)returncode) +
                    IDTechSDK.errorCode.getErrorString(returncode) + "\r\n";
                return returncode;

            }

            strOutputLog = strOutputLog + "2. Parsing certificate response...";
            strMessage = "";
            // If the builder fails, the logged code is the previous device result, which is
            // success at this point.
            command_result = parser.cmdStringKeyRequestWithFunctionID(KEY_COMMAND, FUNCTION_ID, ref strMessage);
            if (!command_result) {
                strOutputLog = strOutputLog + "ERROR: " + string.Format("0x{0:X4}", (UInt16)returncode) +
                    IDTechSDK.errorCode.getErrorString(returncode) + "...\r\n";
                return RETURN_CODE.RETURN_CODE_ERROR;
            }

            byteMessageToSend = Common.getByteArray(strMessage);
            data = byteMessageToSend;
            ssMessageLength = 0;
            if (isClearInstallation) {
                ssMessageLength = 512;
            }
            returncode = IDTechSDK.IDTechComm.sendCommand(byteMessageToSend,
                                        ref responseData, isClearInstallation, ssMessageLength, "");

            // The hex is taken before the check so the failure log below can show it as stringCFD.
            string sResult = Common.getHexStringFromBytes(responseData);

            if (returncode != RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                strOutputLog = strOutputLog + "2a. Parsing certificate response..." + "ERROR: " + string.Format("0x{0:X4}", (UInt16)returncode) +
                    IDTechSDK.errorCode.getErrorString(returncode) + "\r\n";


                // On failure the answer is read as after the first command to recover a device
                // code. Here an unrecognised shape keeps the sendCommand code instead of becoming
                // RETURN_CODE_ERROR, and a success is not checked for the 0x89 byte.
                if (responseData[0] != 0x89 || responseData.Length < 5) {
                    if (responseData.Length == 6 || responseData.Length == 8 || responseData.Length == 9) {
                        if (responseData[2] == 0x00) {
                            returncode = (RETURN_CODE)((responseData[3] << 8) + responseData[4]);
                        }
                    }


                    strOutputLog = strOutputLog + "2b. Parsing certificate response..." + "ERROR: " + string.Format("0x{0:X4}", (UInt16)returncode) +
                        IDTechSDK.errorCode.getErrorString(returncode) + "\r\n";
                }

            }

            if (returncode != RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                strOutputLog = strOutputLog + "3. Parsing device certificate for HOST/PCI ONLY. . .\r\n";
                strOutputLog = strOutputLog + "                    serialnum = " + serialnum + "\r\n";
                strOutputLog = strOutputLog + "                     stringCFD = " + sResult + "\r\n";
                strOutputLog = strOutputLog + "                    Error: " + string.Format("0x{0:X4}", (UInt16)returncode) +
                    IDTechSDK.errorCode.getErrorString(returncode) + "\r\n";


                return returncode;

            }

            sResult = Common.getHexStringFromBytes(responseData);

            strOutputLog = strOutputLog + "Success\r\n";
            modelMsg = "";
            string msgbase = "4E";
            strOutputLog = strOutputLog + "4. Sending device certificate for RKI key verification. . .\r\n";
            // Fourth body: "4E", the serial number, then the key request answer in hex.
            strMessage = msgbase + serialnum + sResult;

            command_result = ProcessRKI(isTest, isMfg, strMessage, ref modelMsg);

            if (!command_result) {

                strOutputLog = strOutputLog + modelMsg + "\r\n";
                return RETURN_CODE.RETURN_CODE_ERROR;

            }

            // This status is read at index 0, while the first and last replies are read after any
            // quote. For unquoted replies both give the same two characters.
            saCode = modelMsg.Substring(0, 2);
            if (saCode != SuccessCode) {
                strOutputLog = strOutputLog + "Web website, " + modelMsg + "\r\n";
                return RETURN_CODE.RETURN_CODE_RECEIVED_TIMEOUT;
            }


            // The section after index 100 holds PAD_METHOD, KEY_COMMAND and then symKCV, the hex
            // command sent to the device.
            string strHostVerifyResult = modelMsg.Substring(RESPONSE_PARSE_LENGTH, (modelMsg.Length - RESPONSE_PARSE_LENGTH));

            strOutputLog = strOutputLog + "5. Validating RKI key verification. . .\r\n";
            PAD_METHOD = strHostVerifyResult.Substring(0, 2);
            KEY_COMMAND = strHostVerifyResult.Substring(2, 2);
            string symKCV = strHostVerifyResult.Substring(4, strHostVerifyResult.Length - 4);


            // SPECTRUMPRO devices get symKCV as a hex string through IDT_SpectrumPro's data
            // command, with ssMessageLength still 512 from the earlier step. Other devices get the
            // converted bytes through IDTechComm.sendCommand.
            if (isSPECTRUMPRO) {
                returncode = IDTechSDK.IDT_SpectrumPro.SharedController.device_sendDataCommand_ext(symKCV,
                                             isClearInstallation, ref responseData, ssMessageLength, true);

            }
            else {

                ssMessageLength = 512;
                byteMessageToSend = Common.getByteArray(symKCV);
                returncode = IDTechSDK.IDTechComm.sendCommand(byteMessageToSend, ref responseData,
                    isClearInstallation, ssMessageLength, "");

            }
            ssMessageLength = 512;

            if (returncode != RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                strOutputLog = strOutputLog + "6. Verification response received. . .\r\n";
                strOutputLog = strOutputLog + "                    serialnum = " + serialnum + "\r\n";
                strOutputLog = strOutputLog + "                   symKCV = " + symKCV + "\r\n";
                strOutputLog = strOutputLog + "                   Error: " + string.Format("0x{0:X4}", (UInt16)returncode) +
                       IDTechSDK.errorCode.getErrorString(returncode) + "\r\n";
                return returncode;

            }


            modelMsg = Common.getHexStringFromBytes(responseData);
            modelMsg = modelMsg.ToUpper();

            strOutputLog = strOutputLog + "Success\r\n";
            strOutputLog = strOutputLog + "7. Sending verification response. . .\r\n";

            // Fifth body: "4F", the serial number, then the device answer in uppercase hex.
            modelMsg = "4F" + serialnum + modelMsg;
            strMessage = modelMsg;

            command_result = ProcessRKI(isTest, isMfg, modelMsg, ref strHostVerifyResult);
            if (!command_result) {
                strOutputLog = strOutputLog + strHostVerifyResult + "\r\n";
                return RETURN_CODE.RETURN_CODE_ERROR;
            }

            saCode = strHostVerifyResult.Substring(strHostVerifyResult.IndexOf("\"") + 1, 2);
            if (saCode != SuccessCode) {
                strOutputLog = strOutputLog + "Funtion ID, webservice, " + strHostVerifyResult + "\r\n";
                return RETURN_CODE.RETURN_CODE_RECEIVED_TIMEOUT;
            }

            // rkmsBB is the 48 characters at offset 50 after the first 100 are dropped, which are
            // original indices 150 to 197.
            strHostVerifyResult = strHostVerifyResult.Substring(RESPONSE_PARSE_LENGTH, strHostVerifyResult.Length - RESPONSE_PARSE_LENGTH);

            strHostVerifyResult = strHostVerifyResult.Substring(50, 48);
            rkmsBB = strHostVerifyResult;


            return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
        }

        /// <summary>
        /// Two-certificate variant of ProcessRKI_NGA that always uses the non-SPECTRUMPRO function
        /// ID. The first body joins the CSK and CEK hex with "010", and both certificates are
        /// written to the log. The verification command always goes through IDT_SpectrumPro's data
        /// command, and symKCV omits the final two characters of its section.
        /// </summary>
        private static RETURN_CODE ProcessRKI_NGA2(
                                    bool isTest, bool isMfg,
                                    String serialnum, string stringCSK,
                                    string stringCEK,
                                    ref string rkmsBB, ref string strOutputLog) {
            RKIUtility.RKI parser = new RKIUtility.RKI();
            string FUNCTION_ID = "4858000400010002";
            string PostData = "";
            string strResponse = "";
            string modelMsg = "";
            byte[] responseData = new byte[2048];

            string certCKDstring = "";
            byte[] byteMessageToSend;
            string strMessage = "";
            rkmsBB = "";
            strOutputLog = "";
            int RESPONSE_PARSE_LENGTH = 100;

            string CommandIds = "3D";

            string PAD_METHOD = "02";


            // Example layout: serial S, CSK C and CEK K give "3D" + S + C + "010" + K, with no
            // separators.
            PostData = CommandIds + serialnum + stringCSK + "010" + stringCEK;
            strOutputLog = strOutputLog + "Converted Data: " + stringCSK + " and " + stringCEK + "\r\n" +
                PostData + "\r\n";

            bool command_result = ProcessRKI(isTest, isMfg, PostData, ref strResponse);

            if (!command_result) {

                strOutputLog = strOutputLog + strResponse + "\r\n";
                return RETURN_CODE.RETURN_CODE_ERROR;

            }

            string saCode = strResponse.Substring(strResponse.IndexOf("\"") + 1, 2);

            if (saCode != SuccessCode) {
                // Unlike ProcessRKI_NGA, a refused first reply is trimmed by 100 characters,
                // through RefusalText.
                strOutputLog = strOutputLog + RefusalText(strResponse, RESPONSE_PARSE_LENGTH) + "\r\n";
                strOutputLog = strOutputLog + "Failed";
                return RETURN_CODE.RETURN_CODE_RECEIVED_TIMEOUT;
            }

            strResponse = strResponse.Substring(RESPONSE_PARSE_LENGTH, (strResponse.Length - RESPONSE_PARSE_LENGTH));

            // Here the section after index 100 is read from index 4: PAD_METHOD at 4-5,
            // KEY_COMMAND at 6-7, and the device command from 8. The first four characters are
            // skipped.
            PAD_METHOD = strResponse.Substring(4, 2);
            string KEY_COMMAND = strResponse.Substring(6, 2);
            certCKDstring = strResponse.Substring(8, (strResponse.Length - 8));

            byteMessageToSend = Common.getByteArray(certCKDstring);
            byte[] data = byteMessageToSend;

            int ssMessageLength = 0;
            if (isClearInstallation) {
                ssMessageLength = 512;
            }
            RETURN_CODE returncode = IDTechSDK.IDTechComm.sendCommand(byteMessageToSend,
                                        ref responseData, isClearInstallation, ssMessageLength, "");

            // The device answer is judged with the same rule as in ProcessRKI_NGA: byte 0x89 and
            // at least 5 bytes, or else a code recovered from bytes 3 and 4 of a 6-, 8- or 9-byte
            // answer.
            if (returncode == RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                if (responseData[0] != 0x89 || responseData.Length < 5) {
                    if ((responseData.Length == 6 || responseData.Length == 8 || responseData.Length == 9)
                        && responseData[2] == 0x00) {
                        returncode = (RETURN_CODE)((responseData[3] << 8) + responseData[4]);
                    }
                    else {
                        returncode = RETURN_CODE.RETURN_CODE_ERROR;
                    }
                }
            }

            if (returncode != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                strOutputLog = strOutputLog + "ERROR: Could not send certificate. SPECTRUMPRO, " +
                    "  ssMessageLength = " + ssMessageLength + ", " +
                       string.Format("0x{0:X4}", (UInt16)returncode) +
                    IDTechSDK.errorCode.getErrorString(returncode) + "\r\n";
                return returncode;
            }



            strOutputLog = strOutputLog + "Parsing device certificate for RKI key verification. . .\r\n";
            strMessage = "";
            command_result = parser.cmdStringKeyRequestWithFunctionID(KEY_COMMAND, FUNCTION_ID, ref strMessage);
            byteMessageToSend = Common.getByteArray(strMessage);
            data = byteMessageToSend;

            // Set to 512 directly rather than through isClearInstallation. It stays 512 for the
            // SpectrumPro command below.
            ssMessageLength = 512;
            returncode = IDTechSDK.IDTechComm.sendCommand(byteMessageToSend,
                                        ref responseData, isClearInstallation, ssMessageLength, "");
            string sResult = Common.getHexStringFromBytes(responseData);
            if (returncode != RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                strOutputLog = strOutputLog + "ERROR: " + string.Format("0x{0:X4}", (UInt16)returncode) +
                    IDTechSDK.errorCode.getErrorString(returncode) + "\r\n";

                // The same code-recovery rule as in ProcessRKI_NGA: an unrecognised answer shape
                // keeps the sendCommand code.
                if (responseData[0] != 0x89 || responseData.Length < 5) {
                    if (responseData.Length == 6 || responseData.Length == 8 || responseData.Length == 9) {
                        if (responseData[2] == 0x00) {
                            returncode = (RETURN_CODE)((responseData[3] << 8) + responseData[4]);

                        }
                    }

                    strOutputLog = strOutputLog + "ERROR: " + string.Format("0x{0:X4}", (UInt16)returncode) +
                        IDTechSDK.errorCode.getErrorString(returncode) + "\r\n";
                }

            }

            if (returncode != RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                strOutputLog = strOutputLog + "4. Parsing device certificate for RKI key verification. . .\r\n";
                strOutputLog = strOutputLog + "                    serialnum = " + serialnum + "\r\n";
                strOutputLog = strOutputLog + "                     stringCFD = " + sResult + "\r\n";
                strOutputLog = strOutputLog + "                     Error: " + string.Format("0x{0:X4}", (UInt16)returncode) +
                    IDTechSDK.errorCode.getErrorString(returncode) + "\r\n";

                return returncode;

            }

            sResult = Common.getHexStringFromBytes(responseData);

            strOutputLog = strOutputLog + strMessageDeviceKeyRequest + "\r\n";
            modelMsg = "";
            string msgbase = "4E";
            PostData = msgbase + serialnum + sResult;
            strOutputLog = strOutputLog + "Posting certificate for RKI key verification. . .\r\n";
            // strMessage, which held the built key request, is reused to receive the server reply.
            command_result = ProcessRKI(isTest, isMfg, PostData, ref strMessage);

            if (!command_result) {
                strOutputLog = strOutputLog + strMessage + "\r\n";
                return RETURN_CODE.RETURN_CODE_ERROR;
            }

            // The status is read after any quote, and the payload from index 100.
            saCode = strMessage.Substring(strMessage.IndexOf("\"") + 1, 2);
            if (saCode != SuccessCode) {
                strOutputLog = strOutputLog + strMessage + "\r\n";
                return RETURN_CODE.RETURN_CODE_RECEIVED_TIMEOUT;
            }


            string strHostVerifyResult = strMessage.Substring(RESPONSE_PARSE_LENGTH, (strMessage.Length - RESPONSE_PARSE_LENGTH));


            strOutputLog = strOutputLog + "Validating RKI key verification response. . .\r\n";

            command_result = true;

            PAD_METHOD = strHostVerifyResult.Substring(0, 2);
            KEY_COMMAND = strHostVerifyResult.Substring(2, 2);
            // symKCV stops two characters before the end of its section. For example, a
            // 40-character section yields indices 4 to 37.
            string symKCV = strHostVerifyResult.Substring(4, strHostVerifyResult.Length - 6);

            // Sent through IDT_SpectrumPro for every device type in this flow, with
            // ssMessageLength 512.
            returncode = IDTechSDK.IDT_SpectrumPro.SharedController.device_sendDataCommand_ext(symKCV,
                                         isClearInstallation, ref responseData, ssMessageLength, true);

            if (returncode == RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                string sResult2 = Common.getHexStringFromBytes(responseData);
                modelMsg = sResult2.ToUpper();
            }
            else {
                strOutputLog = strOutputLog + "6. Verification response received. . .\r\n";
                strOutputLog = strOutputLog + "                    serialnum = " + serialnum + "\r\n";
                strOutputLog = strOutputLog + "                    symKCV = " + symKCV + "\r\n";
                strOutputLog = strOutputLog + "                     Error: " + string.Format("0x{0:X4}", (UInt16)returncode) +
                    IDTechSDK.errorCode.getErrorString(returncode) + "\r\n";

                return returncode;
            }


            strMessage = "";

            strOutputLog = strOutputLog + "Sending key verification response data to host. . .\r\n";
            PostData = "4F" + serialnum + modelMsg;

            strHostVerifyResult = "";
            command_result = ProcessRKI(isTest, isMfg, PostData, ref strHostVerifyResult);
            if (!command_result) {
                strOutputLog = strOutputLog + "Host Validation Failed\r\n";
                strOutputLog = strOutputLog + strHostVerifyResult + "\r\n";
                return RETURN_CODE.RETURN_CODE_ERROR;
            }

            // The final status is read after any quote. A refused reply is logged whole and rkmsBB
            // stays empty.
            saCode = strHostVerifyResult.Substring(strHostVerifyResult.IndexOf("\"") + 1, 2);

            if (saCode != SuccessCode) {
                strOutputLog = strOutputLog + "Host website, " + strHostVerifyResult + "\r\n";
                return RETURN_CODE.RETURN_CODE_RECEIVED_TIMEOUT;
            }

            strHostVerifyResult = strHostVerifyResult.Substring(RESPONSE_PARSE_LENGTH, strHostVerifyResult.Length - RESPONSE_PARSE_LENGTH);

            // rkmsBB is original indices 150 to 197 of the final reply, as in ProcessRKI_NGA.
            strHostVerifyResult = strHostVerifyResult.Substring(50, 48);
            rkmsBB = strHostVerifyResult;


            return RETURN_CODE.RETURN_CODE_DO_SUCCESS;

        }
    }
}
