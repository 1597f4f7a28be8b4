/*
 * Runs RKIWeb's key-injection flows while the collection's stubs run, and judges each flow by its
 * result, the key id it returns and the step log it writes. The certificates are built in code and
 * differ only in issuer and subject, and those names decide which URL the URL variants return.
 * Each test starts with empty id and log, and AssertIssued checks both after a flow. Refused and
 * unknown-protocol cases check that a flow stops with false and leaves the server's text or its
 * own message in log. The last test runs a flow from the demo window through FormDriver.
 */
using System;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using IDTechSDK;
using RKIWeb;
using Stubs;
using Xunit;

namespace Security.Tests
{
    // RKIWeb's key injection flows between the reader stand-in and the key server stand-in.
    [Collection("stubs")]
    public class RkiWebTests
    {
        private const string Serial = "UP5V0001";
        /// <summary>
        /// Built once for the class and reused by every flow that needs a test-issued certificate.
        /// </summary>
        private static readonly byte[] TestCert = Cert("Test Device CA", "UP5V0001");
        private static readonly byte[] Cek = Cert("Test Encryption CA", "UP5V0001 CEK");
        /// <summary>
        /// xUnit makes a new instance for each test, so every test starts with both empty.
        /// </summary>
        private string id = "", log = "";


        // A device certificate from the given issuer (the key server and isTestCert read the names).
        private static byte[] Cert(string issuer, string subject)
        {
            DateTime now = DateTime.UtcNow;
            using (RSA rsa = new RSACryptoServiceProvider(1024))
            {
                // Fields in order: a [0]-tagged version 2, serial 7, the algorithm, the issuer,
                // validity from a day ago to a year ahead, the subject, and the new key's public
                // part.
                byte[] tbs = Der.Sequence(Der.Tlv(0xA0, Der.Integer(new byte[] { 2 })), Der.Integer(new byte[] { 7 }), Der.Sha256WithRsa, Der.Name(issuer),
                    Der.Sequence(Der.Time(now.AddDays(-1)), Der.Time(now.AddYears(1))), Der.Name(subject), Der.RsaPublicKeyInfo(rsa.ExportParameters(false)));
                return Der.Sequence(tbs, Der.Sha256WithRsa, Der.Tlv(0x03, new byte[] { 0, 1 }));
            }
        }

        private void AssertIssued(bool result)
        {
            Assert.True(result, log);
            // The key id must be 48 upper-case hex digits, which is 24 bytes.
            Assert.Matches("^[0-9A-F]{48}$", id);
        }

        [Fact]
        public void GetCustomKeysListsTheUsersKeySets()
        {
            string text = "";
            Assert.True(API.GetCustomKeys(true, false, "operator", ref text));
            Assert.Matches("^\\{STATUS:89,USERNAME:OPERATOR,KEYS:\\[\\{KSID:KS[0-9A-F]{8},NAME:DATA KEY\\}", text);
        }

        [Fact]
        public void PkiIdgFlowLoadsWithOneCertificateAndWithCskAndCek()
        {
            AssertIssued(API.ProcessRKIPKI(DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_NGA, Serial, TestCert, ref id, ref log));
            // log is not cleared between these two calls, so the loaded-key text is checked right
            // after the first one.
            Assert.Contains("Device successfully loaded the key.", log);
            AssertIssued(API.ProcessRKIPKI2(DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_NGA, Serial, TestCert, Cek, ref id, ref log));
            string url = "";
            log = "";
            // Clearing log shows what this call alone writes. The URL returned follows the
            // certificate's issuer: the test issuer gives the first address, Device CA the second.
            AssertIssued(API.ProcessRKIPKI2_URL(DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_NGA, Serial, TestCert, Cek, ref id, ref log, ref url));
            Assert.Equal("https://test.keyserver-partner.example/AuthorizationServer/AKOWebservice.svc/AKO", url);
            AssertIssued(API.ProcessRKIPKI2_URL(DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_NGA, Serial, Cert("Device CA", Serial), Cek, ref id, ref log, ref url));
            Assert.Equal("https://uat.keyserver.example/AuthorizationServer/AKOWebservice.svc/AKO", url);
        }

        [Fact]
        public void PkiNgaFlowLoadsThroughRawCommands()
        {
            AssertIssued(API.ProcessRKIPKI(DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_ID_AUTO, Serial, TestCert, ref id, ref log));
            Assert.Contains("7. Sending verification response", log);
        }

        // A manufacturing certificate gets the model block; MFG2 (isMfg false) runs the NGA2 flow.
        [Fact]
        public void MfgFlowsReadTheModelBlock()
        {
            AssertIssued(API.ProcessRKIMFG(DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_NGA, Serial, Cert("Test MFG CA", "UniPay I V"), ref id, ref log));
            Assert.StartsWith("TEST CERTIFICATE - Max-Test Url", log);
            Assert.Contains("ModelInfo: UNIPAY I V\r\n", log);
            // url starts non-empty so the final assertion shows that MFG2 set it to empty.
            string url = "x";
            AssertIssued(API.ProcessRKIMFG_URL(DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_NGA, Serial, Cert("Test MFG CA", "UniPay I V"), ref id, ref log, ref url));
            Assert.Equal("https://test.keyserver-partner.example/AuthorizationServer/AKOWebservice.svc/AKO", url);
            AssertIssued(API.ProcessRKIMFG2_URL(DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_ID_AUTO, Serial, TestCert, new byte[0], ref id, ref log, ref url));
            Assert.Equal("", url);
        }

        [Fact]
        public void CaleGatewayFlowsLoadTheKey()
        {
            AssertIssued(API.ProcessRKICALE(true, Serial, TestCert, ref id, ref log));
            AssertIssued(API.ProcessRKICALE2(true, Serial, TestCert, Cek, ref id, ref log));
            Assert.Contains("Device successfully loaded the key.", log);
        }

        [Fact]
        public void SymmetricFlowsLoadWithAndWithoutKsid()
        {
            string keys = "";
            API.GetCustomKeys(true, false, "demo", ref keys);
            // Uses the first key set id that the server lists for the demo user.
            string ksid = Regex.Match(keys, "KS[0-9A-F]{8}").Value;
            Assert.True(API.ProcessRKISYM(true, Serial, ksid, ref log), log);
            Assert.Contains("4. Received Symmetric Verify Key Request Successfully", log);
            // An empty key set id still lets the NGA form finish.
            Assert.True(API.ProcessRKISYM_NGA(true, Serial, "", ref log), log);
        }

        [Fact]
        public void LegacyFlowsLoadTheKey()
        {
            Assert.True(API.ProcessRKI_Legacy(true, Serial, ref log), log);
            Assert.Contains("Symmetric RKI Process Finished!", log);
            log = "";
            Assert.True(API.ProcessRKILegacySecureMag(true, Serial, ref log), log);
            Assert.Contains("Received Certificate Host Response", log);
            Assert.True(API.ProcessRKILegacySecureMags(true, Serial, "", ref log), log);
        }

        [Fact]
        public void RefusedStepEndsTheFlowWithTheServersText()
        {
            // A refused step returns false and leaves the server's own message in log.
            Assert.False(API.ProcessRKISYM(true, Serial, "KS00000000", ref log));
            Assert.Contains("97 UNKNOWN KEY SET KS00000000.", log);
            Assert.False(API.ProcessRKICALE(true, Serial, new byte[0], ref id, ref log));
            Assert.StartsWith("95 A SERIAL NUMBER AND A CERTIFICATE ARE REQUIRED.\r\n", log);
        }

        [Fact]
        public void UnknownProtocolFailsWithoutAPost()
        {
            // Preset so the check below shows that the failing call clears id.
            id = "x";
            Assert.False(API.ProcessRKIPKI(DEVICE_PROTOCOL_Types.NONE, Serial, TestCert, ref id, ref log));
            Assert.Equal("Failed, unknow protocol.", log);
            Assert.Equal("", id);
        }

        [Fact]
        public void DemoExecuteRkiRunsTheLegacyFlow()
        {
            using (var d = new FormDriver())
            {
                // The serial in the reported result is UP5V followed by ten digits.
                string text = d.Run("Execute RKI");
                Assert.Contains("Received Symmetric Verify Key Request Successfully. . .\r\n", text);
                Assert.Matches("Execute RKI Successful for serial UP5V\\d{10}", text);
            }
        }
    }
}
