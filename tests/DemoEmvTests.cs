/*
 * Runs EMV reader commands by name through the demo window and compares the text each one writes
 * to the output box. The commands act on the reader started by StubFixture, whose stored lists
 * outlive each test, so any exact count is checked only after a Remove All. Each test is a save,
 * readback, list and remove cycle, or a transaction started, advanced and then read back through
 * Retrieve Tags. The last two tests skip the window and call the SDK's shared controllers
 * directly. They check that amounts are sent in minor units under a comma-decimal culture, and
 * that a completion TLV is kept unchanged.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using IDTechSDK;
using Xunit;

namespace Security.Tests
{
    // The demo's EMV commands against the reader stand-in, and the rules they rest on.
    [Collection("stubs")]
    public class DemoEmvTests : IDisposable
    {
        /// <summary>
        /// A new window for each test, because xUnit builds a fresh class instance per test;
        /// Dispose closes and disposes it.
        /// </summary>
        private readonly FormDriver form;

        public DemoEmvTests(StubFixture fixture)
        {
            form = new FormDriver();
        }

        public void Dispose()
        {
            form.Dispose();
        }

        /// <summary>
        /// The kernel checksum and the CAPK check value are both compared with this digest, so both
        /// sides must hash exactly the same bytes.
        /// </summary>
        private static string Sha1Hex(byte[] data)
        {
            using (SHA1 sha = SHA1.Create())
                return Common.getHexStringFromBytes(sha.ComputeHash(data));
        }

        [Fact]
        public void KernelVersionAndChecksumsComeFromTheReader()
        {
            // Stripping the success prefix leaves only the reader's kernel string, and the
            // expected checksum is then the SHA-1 of that string's ASCII bytes.
            string version = form.Run("Kernel Version").Replace("Get Kernel Version Successful: ", "").Trim();
            Assert.StartsWith("EMV", version);
            Assert.Equal("Get Kernel Checksum Successful: " + Sha1Hex(Encoding.ASCII.GetBytes(version)) + "\r\n", form.Run("Kernel Checksum"));

            string before = form.Run("Config Checksum");
            Assert.Matches("^Get Config Checksum Successful: [0-9A-F]{40}\r\n$", before);
            // Masking the ticks to 32 bits and printing them with X8 gives exactly eight hex
            // digits, four bytes, to match the 04 length after the tag. A different value each run
            // makes sure the config checksum changes from the one read just before.
            Assert.Contains("Successful", form.Run("Save Terminal Data", "tbTerm", "9F1C04" + (DateTime.Now.Ticks & 0xFFFFFFFF).ToString("X8")));
            Assert.NotEqual(before, form.Run("Config Checksum"));
        }

        [Fact]
        public void AidsAreSavedListedReadBackAndRemoved()
        {
            const string aid = "A0000000999090", tlv = "9F0607A00000009990909F09020001";
            Assert.Equal("Save AID Successful: " + aid + "\r\n", form.Run("Save AID", "tbAIDName", aid, "tbAIDValue", tlv));
            Assert.Contains("Retrieve AID Successful- TLV: " + tlv + "\r\n", form.Run("Retrieve AID", "tbAIDName", aid));
            Assert.Contains(aid + "\r\n", form.Run("List AID"));

            Assert.Contains("Successful", form.Run("Remove AID", "tbAIDName", aid));
            // Once removed, the AID can't be read back (reader code 0x305) and no longer appears
            // in the list.
            Assert.Contains("Retrieve AID failed Error Code: 0x305", form.Run("Retrieve AID", "tbAIDName", aid));
            Assert.DoesNotContain(aid, form.Run("List AID"));

            // Load Default AID writes one success line per default it stores; five lines are
            // expected, and one of them is the AID checked on the next line.
            Assert.Equal(5, form.Run("Load Default AID").Split('\n').Count(l => l.StartsWith("Load Default AID Successful")));
            Assert.Contains("A0000000031010\r\n", form.Run("List AID"));
            form.Run("Remove All AID");
            // After Remove All the list reports a count of zero and has no AID lines.
            Assert.Equal("List AID Successful: 0 AID(s)\r\n", form.Run("List AID"));
        }

        [Fact]
        public void CapksAreSavedListedReadBackAndRemoved()
        {
            // Forty-eight bytes 05, 0A, ... F0: i*5 is at most 240, so each value fits in two hex
            // digits and the modulus is 96 digits long.
            string modulus = string.Concat(Enumerable.Range(1, 48).Select(i => (i * 5).ToString("X2")));
            // The check value is the SHA-1 over the record's first twelve hex digits, the modulus
            // and a trailing 03. The saved record therefore carries a hash that agrees with its
            // own fields.
            string check = Sha1Hex(Common.getByteArray("A00000099901" + modulus + "03"));
            string record = "A000000999010101" + check + "000000030030" + modulus;
            Assert.Equal("Save CAPK Successful\r\n", form.Run("Save CAPK", "tbCAPK", record));
            Assert.Equal("Retrieve CAPK Successful: " + record + "\r\n", form.Run("Retrieve CAPK", "tbCAPK", "A00000099901"));
            Assert.Contains("A00000099901\r\n", form.Run("List CAPK"));

            Assert.Contains("Successful", form.Run("Remove CAPK", "tbCAPK", "A00000099901"));
            Assert.Contains("failed", form.Run("Retrieve CAPK", "tbCAPK", "A00000099901"));

            form.Run("Remove All CAPK");
            // Clearing first means the listed count is exactly the two loaded defaults, in the
            // order shown below.
            Assert.Equal(2, form.Run("Load Default CAPK").Split('\n').Count(l => l.StartsWith("Load Default CAPK Successful")));
            Assert.Equal("List CAPK Successful: 2 CAPK(s)\r\nA00000000392\r\nA000000004FA\r\n", form.Run("List CAPK"));
        }

        [Fact]
        public void CrlEntriesAreSavedListedAndRemoved()
        {
            // Each entry is 18 hex digits. Save CRL takes both joined into one string, and List
            // writes them back one per line.
            const string first = "A00000000392001122", second = "A000000004FA334455";
            form.Run("Remove All CRL");
            Assert.Equal("Save CRL Successful\r\n", form.Run("Save CRL", "tbCRL", first + second));
            Assert.Equal("List CRL Successful: 2 entries\r\n" + first + "\r\n" + second + "\r\n", form.Run("List CRL"));
            Assert.Contains("Successful", form.Run("Remove CRL", "tbCRL", first));
            Assert.Equal("List CRL Successful: 1 entries\r\n" + second + "\r\n", form.Run("List CRL"));
            form.Run("Remove All CRL");
            Assert.Equal("List CRL Successful: 0 entries\r\n", form.Run("List CRL"));
        }

        [Fact]
        public void TerminalDataIsSavedAndReadBack()
        {
            // The readback may hold more tags than were saved, so only the presence of the two
            // saved ones is checked.
            Assert.Equal("Save Terminal Data Successful\r\n", form.Run("Save Terminal Data", "tbTerm", "9F1A0201249F4005F000F0A001"));
            string read = form.Run("Get Terminal Data");
            Assert.StartsWith("Retrieve Terminal Data Successful- TLV: ", read);
            Assert.Contains("9F1A020124", read);
            Assert.Contains("9F4005F000F0A001", read);
        }

        [Fact]
        public void TransactionTagsComeFromTheStartedTransaction()
        {
            // The amount 12.34 must come back as twelve digits of minor units, 000000001234. The
            // empty other amount must come back as all zeros.
            Assert.Equal("Start EMV Transaction Successful\r\n", form.Run("Start EMV Trans", "tbAmount", "12.34", "tbAmtOther", "", "tbType", "00", "tbTimeout", "30", "tbTags", ""));
            // The three tags are requested joined together and come back as one TLV string in the
            // same order.
            Assert.Contains("TLV: 9F0206000000001234" + "9F0306000000000000" + "9C0100\r\n", form.Run("Retrieve Tags", "tbRetrieveTags", "9F029F039C"));

            Assert.Equal("Authenticate EMV Transaction Successful\r\n", form.Run("Authenticate EMV Trans"));
            // The auth code text 00 is sent as ASCII, so it returns as 3030 with length 02 under
            // the first tag. The last tag only has to hold eight bytes of any hex.
            Assert.Equal("Complete EMV Transaction Successful\r\n", form.Run("Complete EMV Trans", "tbAuthCode", "00"));
            string tags = form.Run("Retrieve Tags", "tbRetrieveTags", "8A9F279F26");
            Assert.Matches("TLV: 8A0230309F2701409F2608[0-9A-F]{16}\r\n", tags);
        }

        [Fact]
        public void CancelEndsTheTransaction()
        {
            form.Run("Start EMV Trans", "tbAmount", "1.00", "tbTags", "");
            Assert.Equal("Cancel EMV Transaction Successful\r\n", form.Run("Cancel EMV Trans"));
            // With the transaction cancelled, authenticating it is reported as failed.
            Assert.Contains("Authenticate EMV Transaction failed", form.Run("Authenticate EMV Trans"));
        }

        [Fact]
        public void WholeAndOtherAmountsAreSentInMinorUnits()
        {
            IDT_UniPayI_V reader = IDT_UniPayI_V.SharedController;
            CultureInfo culture = CultureInfo.CurrentCulture;
            // Under a culture whose decimal separator is a comma, 5 must still arrive as
            // 000000000500 and 0.07 as 000000000007. The finally block restores the culture even
            // if the start throws.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal(RETURN_CODE.SUCCESS, reader.emv_startTransaction(5, 0.07, 2, 0x20, 30, null, false));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
            IDTTransactionData result = null;
            Assert.Equal(RETURN_CODE.SUCCESS, reader.emv_retrieveTransactionResult(Common.getByteArray("9F029F039C"), ref result));
            // The values come back in the requested tag order, and the transaction type 0x20
            // appears as 20.
            Assert.Equal(new[] { "000000000500", "000000000007", "20" }, result.emv_unencryptedTags.Values);
            // Ends the transaction started by this test.
            IDT_Device.SharedController.device_cancelTransaction();
        }

        [Fact]
        public void CompletionTlvReachesTheReaderUnchanged()
        {
            IDT_UniPayI_V reader = IDT_UniPayI_V.SharedController;
            Assert.Equal(RETURN_CODE.SUCCESS, reader.emv_startTransaction(1, 0, 2, 0, 30, null, false));
            // The last argument is a TLV that must be readable afterwards under its own tag with
            // the same value.
            Assert.Equal(RETURN_CODE.SUCCESS, reader.emv_completeTransaction(false, Encoding.ASCII.GetBytes("00"), null, null, Common.getByteArray("9F1A020710")));
            IDTTransactionData result = null;
            Assert.Equal(RETURN_CODE.SUCCESS, reader.emv_retrieveTransactionResult(Common.getByteArray("9F1A"), ref result));
            Assert.Equal(new[] { "0710" }, result.emv_unencryptedTags.Values);
        }
    }
}
