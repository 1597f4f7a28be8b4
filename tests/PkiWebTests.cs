/*
 * Exercises PKIWeb's certificate signing, manufacturing and secure-message signing, login and
 * certificate lookup calls while the collection's stubs run. MakeCsr builds certificate requests
 * locally with a fresh RSA key, and results are checked against that key. Issued certificates are
 * compared by subject and modulus. Signatures are verified with the service key that ServiceKey
 * takes from the CA certificate in a signing reply. AsciiHex spells out a serial's bytes, so the
 * expected signed data can be written as one hex string. The calls return labels, values and
 * response through ref arguments, and the tests read those after each call.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using IDTechSDK;
using PKIWeb;
using Stubs;
using Xunit;

namespace Security.Tests
{
    [Collection("stubs")]
    public class PkiWebTests
    {
        /// <summary>
        /// The success code expected from PKIWeb's signing and lookup calls.
        /// </summary>
        private const RETURN_CODE OK = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
        private const string Token = "user-token-1";


        // A PKCS#10 request for CN=serial, signed with the device key.
        private static byte[] MakeCsr(RSA key, string serial)
        {
            // The request body holds the version as an empty integer, the subject name, the public
            // key and an empty [0] attributes element. The signature below covers these exact
            // bytes.
            byte[] info = Der.Sequence(Der.Integer(new byte[0]), Der.Name(serial), Der.RsaPublicKeyInfo(key.ExportParameters(false)), Der.Tlv(0xA0));
            byte[] signature = key.SignData(info, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // The BIT STRING starts with a zero byte, meaning no unused bits, ahead of the
            // signature.
            return Der.Sequence(info, Der.Sha256WithRsa, Der.Tlv(0x03, new byte[] { 0 }.Concat(signature).ToArray()));
        }

        private static void AssertCertificateFor(byte[] deviceCert, RSA key, string serial)
        {
            X509Certificate2 certificate = new X509Certificate2(deviceCert);
            // Only subject and modulus are compared. That ties the issued certificate to the CSR's
            // key without depending on the issuer, serial or dates.
            Assert.Equal("CN=" + serial, certificate.Subject);
            Assert.Equal(key.ExportParameters(false).Modulus, ((RSA)certificate.PublicKey.Key).ExportParameters(false).Modulus);
        }

        // The stand-in's signing key, read from the CA certificate of a signing chain.
        private static RSA ServiceKey()
        {
            byte[] cert = null;
            string[] labels = null, values = null;
            string response = "";
            API.pki_SignCert(true, MakeCsr(new RSACryptoServiceProvider(1024), "PROBE"), "PROBE", ref cert, ref labels, ref values, ref response);
            // Labels and values are parallel arrays. The hex at the index of the <CA_Cert> label
            // is parsed as a certificate, and its public key is returned; the throwaway request
            // key plays no further part.
            return (RSA)new X509Certificate2(Common.getByteArray(values[Array.IndexOf(labels, "<CA_Cert>")])).PublicKey.Key;
        }

        private static void AssertSigned(RSA serviceKey, string signedHex, string response)
        {
            // The response is the signature in hex, and it is shown as the message if verification
            // fails.
            Assert.True(serviceKey.VerifyData(Common.getByteArray(signedHex), Common.getByteArray(response), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1), response);
        }

        private static string AsciiHex(string text)
        {
            // For example, SN2001 becomes 534E32303031.
            return BitConverter.ToString(Encoding.ASCII.GetBytes(text)).Replace("-", "");
        }

        [Fact]
        public void CryptorEngineEncryptsAndDecryptsBack()
        {
            string cipher = CryptorEngine.Encrypt("card data 123", true);
            Assert.Equal("card data 123", CryptorEngine.Decrypt(cipher, true));
            // This equality holds only if Encrypt gives the same output for the same text, because
            // EncryptHEX is a separate call.
            Assert.Equal(Common.getHexStringFromBytes(Convert.FromBase64String(cipher)), CryptorEngine.EncryptHEX("card data 123", true));
        }

        [Fact]
        public void SignCertFamilyReturnsTheCertificateMadeFromTheCsr()
        {
            RSA key = new RSACryptoServiceProvider(1024);
            byte[] csr = MakeCsr(key, "SN1001");
            string[] labels = null, values = null;
            string response = "";

            byte[] cert = null;
            // The same CSR goes through all four signing calls. cert is reset to null before each
            // one so a value left from the previous call can't pass.
            Assert.Equal(OK, API.pki_SignCert(true, csr, "SN1001", ref cert, ref labels, ref values, ref response));
            AssertCertificateFor(cert, key, "SN1001");
            cert = null;
            Assert.Equal(OK, API.pki_SignCert(false, csr, "SN1001", ref cert, ref labels, ref values, ref response));
            AssertCertificateFor(cert, key, "SN1001");
            cert = null;
            Assert.Equal(OK, API.pki_SignCertSingle(false, csr, "SN1001", ref cert, ref labels, ref values, ref response));
            AssertCertificateFor(cert, key, "SN1001");
            cert = null;
            Assert.Equal(OK, API.pki_SignCertProduction("operator", "secret", csr, "SN1001", ref cert, ref labels, ref values, ref response));
            AssertCertificateFor(cert, key, "SN1001");
        }

        [Fact]
        public void SignCertGivesErrorWithTheServiceMessage()
        {
            byte[] cert = null;
            string[] labels = null, values = null;
            string response = "";
            // Three arbitrary bytes are not a valid request. The call returns an error with the
            // service's error element in response, and cert stays null.
            Assert.Equal(RETURN_CODE.RETURN_CODE_ERROR, API.pki_SignCert(true, new byte[] { 1, 2, 3 }, "SN1002", ref cert, ref labels, ref values, ref response));
            Assert.Contains("<errormessage>", response);
            Assert.Null(cert);
            // An empty password is rejected with text that names the password.
            Assert.Equal(RETURN_CODE.RETURN_CODE_ERROR, API.pki_SignCertProduction("operator", "", new byte[] { 1, 2, 3 }, "SN1002", ref cert, ref labels, ref values, ref response));
            Assert.Contains("password", response);
        }

        [Fact]
        public void MfgCommandSigningSignsTheBuiltCommand()
        {
            RSA serviceKey = ServiceKey();
            byte[] nonce = { 0x11, 0x22, 0x33, 0x44 }, data = { 0xAB, 0xCD };
            string response = "";

            // The signed bytes are the nonce, the serial's ASCII, the two single-byte arguments
            // and the data, in that order: 11223344, 534E32303031, 05, 01, ABCD.
            Assert.Equal(OK, API.pki_SignMFGCommand(true, nonce, new byte[] { 0x05 }, new byte[] { 0x01 }, "SN2001", data, ref response));
            AssertSigned(serviceKey, "11223344" + AsciiHex("SN2001") + "0501ABCD", response);
            // With null data the signed bytes end after the second single-byte argument.
            Assert.Equal(OK, API.pki_SignMFGCommand(false, nonce, new byte[] { 0x05 }, new byte[] { 0x02 }, "SN2001", null, ref response));
            AssertSigned(serviceKey, "11223344" + AsciiHex("SN2001") + "0502", response);
            // The NGA form and SecureMFG sign only the data bytes.
            Assert.Equal(OK, API.pki_SignMFGCommand_NGA(true, "SN2001", data, ref response));
            AssertSigned(serviceKey, "ABCD", response);
            Assert.Equal(OK, API.pki_SecureMFG(false, data, "SN2001", ref response));
            AssertSigned(serviceKey, "ABCD", response);
        }

        [Fact]
        public void MfgCommandSigningRefusesOtherCommandBytes()
        {
            string response = "";
            // A first command byte of 06 here, and of 04 for a secure message, is refused with
            // text starting Error 88.
            Assert.Equal(RETURN_CODE.RETURN_CODE_ERROR, API.pki_SignMFGCommand(true, new byte[] { 1 }, new byte[] { 0x06 }, new byte[] { 1 }, "SN2002", null, ref response));
            Assert.StartsWith("Error 88", response);
            Assert.Equal(RETURN_CODE.RETURN_CODE_ERROR, API.pki_SignSecureMSG(true, new byte[] { 1 }, new byte[] { 0x04 }, new byte[] { 1 }, "SN2002", null, ref response));
            Assert.StartsWith("Error 88", response);
        }

        [Fact]
        public void SecureMessageSigningSignsTheBuiltMessage()
        {
            RSA serviceKey = ServiceKey();
            byte[] nonce = { 0x0A, 0x0B }, data = { 0x01, 0x02, 0x03 };
            string response = "";

            Assert.Equal(OK, API.pki_SignSecureMSG(false, nonce, new byte[] { 0x05 }, new byte[] { 0x10 }, "SN3001", data, ref response));
            // Same layout as the manufacturing command: nonce, serial ASCII, the two single bytes,
            // then the data.
            AssertSigned(serviceKey, "0A0B" + AsciiHex("SN3001") + "0510010203", response);
            Assert.Equal(OK, API.pki_SignSecureMSG_NGA(true, "SN3001", data, ref response));
            AssertSigned(serviceKey, "010203", response);
            Assert.Equal(OK, API.pki_SecureMSG(true, data, ref response));
            AssertSigned(serviceKey, "010203", response);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void LoginGivesLevelsAndSessionKeyForAKnownToken(bool isTest)
        {
            string sessionKey = "", supervisor = "", operatorLevel = "", response = "";
            // The session key comes back in hex and must decode to 16 bytes, and the levels
            // returned are the ones sent.
            Assert.True(AuthAPI.Login(isTest, Token, "S2", "O1", Token, ref sessionKey, ref supervisor, ref operatorLevel, ref response), response);
            Assert.Equal(new[] { "S2", "O1" }, new[] { supervisor, operatorLevel });
            Assert.Equal(16, Common.getByteArray(sessionKey).Length);

            string log = "";
            // PostLogin writes its new levels over the values left by Login in the same ref
            // variables.
            Assert.True(AuthAPI.PostLogin(isTest, Token, "S3", "O4", Token, ref sessionKey, ref supervisor, ref operatorLevel, ref log), log);
            Assert.Equal(new[] { "S3", "O4" }, new[] { supervisor, operatorLevel });

            string error = "";
            string payload = API.AuthenticateUser(new WebParamAuth { UserToken = Token, SupervisorSecurity = "S5", OperatorSecurity = "O6" }, isTest, ref error);
            // The payload opens with CryptorEngine.Decrypt(payload, true), and the decrypted text
            // holds the supervisor level followed by the session key element.
            Assert.Contains("<Supervisor>S5</Supervisor><Server_Session_Key>", CryptorEngine.Decrypt(payload, true));
        }

        [Fact]
        public void LoginFailsWithTheServiceErrorForAnUnknownToken()
        {
            string sessionKey = "", supervisor = "", operatorLevel = "", response = "";
            Assert.False(AuthAPI.Login(true, "nobody", "S", "O", "nobody", ref sessionKey, ref supervisor, ref operatorLevel, ref response));
            // The service's text is passed through unchanged, trailing space included.
            Assert.Equal("Unknown user token: nobody ", response);
            // For the non-test form only the false result is checked.
            Assert.False(AuthAPI.Login(false, "nobody", "S", "O", "nobody", ref sessionKey, ref supervisor, ref operatorLevel, ref response));
            Assert.False(AuthAPI.PostLogin(true, "nobody", "S", "O", "nobody", ref sessionKey, ref supervisor, ref operatorLevel, ref response));
            Assert.Equal("Unknown user token: nobody ", response);
        }

        [Fact]
        public void ConcurrentLoginsAndSigningsGetTheirOwnResults()
        {
            RSA serviceKey = ServiceKey();
            // Eight long-running tasks each run 20 rounds. Each task uses its index as its levels
            // and as its one-byte nonce, so results crossing between calls show up as a wrong
            // level or a failed signature. An assertion failing inside a task surfaces through
            // Task.WaitAll.
            Task.WaitAll(Enumerable.Range(0, 8).Select(i => Task.Factory.StartNew(() =>
            {
                for (int round = 0; round < 20; round++)
                {
                    string sessionKey = "", supervisor = "", operatorLevel = "", response = "";
                    Assert.True(AuthAPI.Login(true, Token, "S" + i, "O" + i, Token, ref sessionKey, ref supervisor, ref operatorLevel, ref response), response);
                    Assert.Equal("S" + i, supervisor);
                    Assert.Equal(OK, API.pki_SignMFGCommand(true, new byte[] { (byte)i }, new byte[] { 0x05 }, new byte[] { 0x01 }, "SN5001", null, ref response));
                    // i.ToString("X2") turns 3 into 03, the hex of the nonce byte.
                    AssertSigned(serviceKey, i.ToString("X2") + AsciiHex("SN5001") + "0501", response);
                }
            }, TaskCreationOptions.LongRunning)).ToArray());
        }

        [Fact]
        public void RemoveNamespacesKeepsPrefixedElementsOfAServiceReply()
        {
            string reply = "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><r:Result xmlns:r=\"http://tempuri.org/\" r:id=\"1\">ok</r:Result></soap:Body></soap:Envelope>";
            // Prefixes are dropped from both elements and attributes, along with the xmlns
            // declarations. DisableFormatting keeps the output on one line so the exact comparison
            // works.
            Assert.Equal("<Envelope><Body><Result id=\"1\">ok</Result></Body></Envelope>", Utils.RemoveNamespaces(reply).ToString(System.Xml.Linq.SaveOptions.DisableFormatting));
        }

        [Fact]
        public void DeviceClientCertsListsTheCertificatesIssuedForTheSerial()
        {
            byte[] cert = null;
            string[] labels = null, values = null;
            string response = "";
            // Issues a certificate for SN4001 first, so the lookup below has one to list.
            API.pki_SignCert(true, MakeCsr(new RSACryptoServiceProvider(1024), "SN4001"), "SN4001", ref cert, ref labels, ref values, ref response);

            Assert.Equal(OK, SMFG.DeviceClientCerts("SN4001", ref labels, ref values, ref response));
            // The labels come as an opening and closing tag pair, and the first value is the hex
            // of the certificate just issued.
            Assert.Equal(new[] { "<Client_Cert>", "</Client_Cert>" }, labels);
            Assert.Equal(cert, Common.getByteArray(values[0]));
            // A serial with no issued certificate returns NAK.
            Assert.Equal(RETURN_CODE.RETURN_CODE_NAK, SMFG.DeviceClientCerts("SN4999", ref labels, ref values, ref response));
        }
    }
}
