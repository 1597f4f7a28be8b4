/*
 * Each test drives the demo window through its own FormDriver, clicking a command by its label
 * (optionally after filling named text boxes) and checking the text the window prints. A few tests
 * also read state back directly through IDT_Device.SharedController, or open child windows and
 * dialogs themselves. Some tests first run a command that sets the reader's state, so the
 * assertions don't depend on what an earlier test left behind. The Collection("stubs") attribute
 * puts the class in the xUnit collection named stubs, so it never runs in parallel with other
 * classes of that collection.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using IDTechSDK;
using Xunit;

namespace Security.Tests
{
    // The demo's reader, card slot and swipe commands, driven through the window against the
    // reader stand-in.
    [Collection("stubs")]
    public class DemoDeviceTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own FormDriver, and
        /// Dispose releases it when that test ends.
        /// </summary>
        private readonly FormDriver demo = new FormDriver();

        public void Dispose()
        {
            demo.Dispose();
        }

        [Fact]
        public void StartConnectsToTheReader()
        {
            Assert.Contains("Reader connected at 127.0.0.1:5001", demo.Output.Text);
        }

        [Fact]
        public void DecryptWindowShowsTheClearTextOrTheError()
        {
            demo.Find<Button>("decryptButton").PerformClick();
            // Last() takes the most recently opened Decrypt window, in case an earlier one is
            // still open.
            Form window = Application.OpenForms.OfType<USDKDemo.Decrypt>().Last();
            TextBox cipher = (TextBox)window.Controls.Find("tbCipher", false).Single();
            Button decrypt = (Button)window.Controls.Find("btnDecrypt", false).Single();
            Label result = (Label)window.Controls.Find("lblResult", false).Single();
            // The cipher text is made with CryptorEngine.Encrypt(..., true), so the window only
            // shows "clear text" if it decrypts with the matching setting.
            cipher.Text = PKIWeb.CryptorEngine.Encrypt("clear text", true);
            decrypt.PerformClick();
            Assert.Equal("clear text", result.Text);
            // The space and the '!' are not Base64 characters, so decrypting this text must fail
            // and show the failure prefix.
            cipher.Text = "not base64!";
            decrypt.PerformClick();
            Assert.StartsWith("Decrypt failed: ", result.Text);
            window.Close();
        }

        [Fact]
        public void AutoPollIsReadBack()
        {
            Assert.Contains("Set Poll Mode Auto Successful", demo.Run("Auto Poll"));
            // The mode starts at 0xFF so the test fails if the call leaves it untouched; Auto Poll
            // must read back as 0 and Poll On Demand as 1.
            byte mode = 0xFF;
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDT_Device.SharedController.device_getPollMode(ref mode));
            Assert.Equal(0, mode);
        }

        [Fact]
        public void PollOnDemandIsReadBack()
        {
            Assert.Contains("Poll On Demand Successful", demo.Run("Poll On Demand"));
            byte mode = 0xFF;
            IDT_Device.SharedController.device_getPollMode(ref mode);
            Assert.Equal(1, mode);
        }

        // DRS: poll mode, USB keyboard mode, pass-through, slot status, firmware blocks.
        [Fact]
        public void GetDrsShowsTheReadersState()
        {
            demo.Run("Poll On Demand");
            string output = demo.Run("Get DRS");
            Assert.Contains("Get DRS successfully", output);
            // The DRS line is six bytes in hex. The pattern fixes the first byte at 01 (poll on
            // demand, set just before) and leaves the other five bytes free.
            Assert.Matches("\r\n01[0-9A-F]{10}\r\n", output);
        }

        [Fact]
        public void UsbKeyboardModeShowsInTheDrs()
        {
            Assert.Contains("MSR Enter into USB KB Mode successfully", demo.Run("USB KB Mode"));
            // Here the second byte must be 01 after entering USB keyboard mode; the first byte is
            // left free.
            Assert.Matches("\r\n[0-9A-F]{2}01[0-9A-F]{8}\r\n", demo.Run("Get DRS"));
        }

        [Fact]
        public void UsbHidModeLeavesKeyboardMode()
        {
            demo.Run("Auto Poll");
            demo.Run("USB KB Mode");
            Assert.Contains("MSR Enter into USB HID Mode successfully", demo.Run("USB HID Mode"));
            // After USB HID Mode the second byte must read 00.
            Assert.Matches("\r\n[0-9A-F]{2}00[0-9A-F]{8}\r\n", demo.Run("Get DRS"));
            // From poll on demand, polling is turned off and the mode still switches.
            demo.Run("Poll On Demand");
            demo.Run("USB KB Mode");
            Assert.Contains("MSR Enter into USB HID Mode successfully", demo.Run("USB HID Mode"));
            // Both leading bytes must now be 00: leaving keyboard mode from poll on demand also
            // clears the poll byte that was 01.
            Assert.Matches("\r\n0000[0-9A-F]{8}\r\n", demo.Run("Get DRS"));
        }

        [Fact]
        public void SelfCheckPasses()
        {
            Assert.Contains("Self Check successfully", demo.Run("Self Check"));
        }

        [Fact]
        public void SetConfigSucceeds()
        {
            Assert.Contains("Set Configuration Success", demo.Run("Set Config #1"));
        }

        [Fact]
        public void TerminalDataIsReadBack()
        {
            // The label's trailing spaces are part of the text it must match. The value 9F1A020826
            // is tag 9F1A with length 02 and value 0826, which the read-back prints as "9F1A:
            // 0826".
            Assert.Contains("Set Terminal Successful", demo.Run("Save Terminal Data  ", "tbTerm", "9F1A020826"));
            string output = demo.Run("Get Terminal Data  ");
            Assert.Contains("Retrieve Terminal Successful", output);
            Assert.Contains("9F1A: 0826", output);
        }

        [Fact]
        public void FirmwareVersionIsTheReadersText()
        {
            Assert.Matches("Firmware Version Successful: UniPay I V FW v\\d", demo.Run("Firmware Version"));
        }

        [Fact]
        public void SerialNumberIsWhatTheReaderHolds()
        {
            // The serial is taken from the printed text. The raw NEO command 01/59 must then
            // return the serial's ASCII bytes in hex; for example, a serial "AB" would have to
            // appear as 4142.
            string serial = Regex.Match(demo.Run("Get Serial Number"), "Get Serial Number Successful: (\\w+)").Groups[1].Value;
            Assert.NotEmpty(serial);
            string hex = Common.getHexStringFromBytes(System.Text.Encoding.ASCII.GetBytes(serial));
            Assert.Contains("Send NEO Command Successful - Response: " + hex, demo.Run("Send NEO Command", "tbNeoCommand", "01", "tbNeoSubCommand", "59", "tbNeoData", ""));
        }

        [Fact]
        public void PingIsAcknowledged()
        {
            Assert.Contains("Ping Device Successful", demo.Run("Ping Device"));
        }

        [Fact]
        public void RebootPowersTheCardOff()
        {
            // The card is powered on first, so the test can show that the reboot powers it off.
            demo.Run("Power On ICC");
            Assert.Contains("Reboot Device Successful", demo.Run("Reboot Device"));
            Assert.Contains("ICC Powered: No", demo.Run("Get ICC Reader Status"));
        }

        [Fact]
        public void EnablePassthroughShowsInTheSlotStatus()
        {
            Assert.Contains("Enable Passthrough Successful", demo.Run("Enable Passthrough"));
            Assert.Contains("Passthrough: On", demo.Run("Get ICC Reader Status"));
        }

        [Fact]
        public void DisablePassthroughShowsInTheSlotStatus()
        {
            demo.Run("Enable Passthrough");
            Assert.Contains("Disable Passthrough Successful", demo.Run("Disable Passthrough"));
            Assert.Contains("Passthrough: Off", demo.Run("Get ICC Reader Status"));
        }

        [Fact]
        public void DataCommandSetsAndReadsASetting()
        {
            // The set command gets a bare 06, and the read that follows must return a reply
            // carrying the bytes 31 32 given in the set.
            Assert.Contains("Send Data Command Successful - Response: 06\r\n", demo.Run("Send Data Command", "tbNGACommand", "02 53 41 31 32 03"));
            Assert.Contains("Response: 060231320302\r\n", demo.Run("Send Data Command", "tbNGACommand", "02 52 41 03"));
        }

        [Fact]
        public void StartMsrPrintsTheSwipedCard()
        {
            Assert.Contains("Start MSR Successful", demo.Run("Start MSR"));
            // The swipe arrives after the command returns, so the test waits up to 5000 ms for
            // track 2. On failure the output text is passed as the assertion message.
            Assert.True(demo.WaitFor("Track 2: " + StubFixture.Card[1], 5000), demo.Output.Text);
            Assert.Contains("Track 1: " + StubFixture.Card[0], demo.Output.Text);
        }

        [Fact]
        public void CancelMsrIsAcknowledged()
        {
            demo.Run("Start MSR");
            Assert.Contains("Cancel MSR Successful", demo.Run("Cancel MSR"));
        }

        [Fact]
        public void IccReaderStatusShowsTheSeatedCard()
        {
            // After power off the card still reads as seated: seating and power are reported
            // separately.
            demo.Run("Power Off ICC");
            string output = demo.Run("Get ICC Reader Status");
            Assert.Contains("Card Seated: Yes", output);
            Assert.Contains("ICC Powered: No", output);
        }

        [Fact]
        public void PowerOnIccPrintsTheAtr()
        {
            Assert.Contains("Power On ICC Successful - ATR: 3B650000A000000003", demo.Run("Power On ICC"));
            Assert.Contains("ICC Powered: Yes", demo.Run("Get ICC Reader Status"));
        }

        [Fact]
        public void PowerOffIccIsShownInTheSlotStatus()
        {
            demo.Run("Power On ICC");
            Assert.Contains("Power Off ICC Successful", demo.Run("Power Off ICC"));
            Assert.Contains("ICC Powered: No", demo.Run("Get ICC Reader Status"));
        }

        [Fact]
        public void SendApduSelectsTheCardsApplicationsOnly()
        {
            demo.Run("Power On ICC");
            string held = demo.Run("Send APDU", "tbAPDU", "00A4040007A0000000031010");
            Assert.Contains("Response: 6F", held);
            Assert.Contains("8407A0000000031010", held);
            Assert.Contains("SW: 9000", held);
            // An AID the card doesn't hold gives no response data (hence the two spaces) and SW
            // 6A82.
            Assert.Contains("Send APDU Successful - Response:  SW: 6A82", demo.Run("Send APDU", "tbAPDU", "00A4040007A0000000041010"));
        }

        [Fact]
        public void ReaderStatusBecomesTheReturnCode()
        {
            demo.Run("Power Off ICC");
            // With the card powered off the APDU fails, and the printed text must carry both the
            // return code 0x30B and the reader status 0x0B with its description.
            Assert.Contains("Send APDU failed Error Code: 0x30B: Reader status 0x0B Command not allowed", demo.Run("Send APDU", "tbAPDU", "00A4040007A0000000031010"));
        }

        // Picks the Update Firmware node and, in the file dialog it opens, types the path and presses Open.
        private string updateFirmware(string fileName, string content)
        {
            // Each call gets a fresh temporary folder, so the file name under test is the only
            // file the dialog is pointed at.
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, fileName), content);
            // A Windows Forms timer ticks on the UI thread, so it can act while Run is blocked on
            // the dialog. Every 300 ms it looks for a form titled "Open" other than the demo
            // window. Once it finds one, it stops so it fills the dialog only once, types the path
            // into the empty combo box and presses Open.
            Timer timer = new Timer { Interval = 300 };
            timer.Tick += (sender, e) =>
            {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != demo.Form && f.Text == "Open");
                if (dialog == null)
                    return;
                timer.Stop();
                dialog.Controls.OfType<ComboBox>().Single(c => c.Text == "").Text = Path.Combine(dir, fileName);
                dialog.Controls.OfType<Button>().Single(b => b.Text == "Open").PerformClick();
            };
            timer.Start();
            string output = demo.Run("Update Firmware");
            // The timer is disposed only after Run returns, so it stays alive for as long as the
            // dialog can appear.
            timer.Dispose();
            return output;
        }

        [Fact]
        public void UpdateFirmwareSendsTheFilesBlocks()
        {
            // Start, header (the image's version text, over 256 bytes), three blocks, end.
            string version = "UniPay I V FW v2.00.001 " + new string('x', 240) + " end";
            // The version text is 24 + 240 + 4 = 268 characters, so it crosses 256. The S8 record
            // carries it in hex, between the S7 start record and the three S2 data blocks, and the
            // S1 record ends the image.
            string records = "S70000000000FFEE\nS8010C" + Common.getHexStringFromBytes(System.Text.Encoding.ASCII.GetBytes(version))
                + "\nS20004DEADBEEF\nS20004CAFEBABE\nS2000412345678\nS10000000000000000\n";
            Assert.Contains("Firmware Update Started...", updateFirmware("SP K21 APP V2.00.001.bin.sig", records));
            Assert.True(demo.WaitFor("Firmware Update Complete", 15000), demo.Output.Text);
            Assert.Contains("block 3 of 3 sent", demo.Output.Text);
            // The reader must now report the whole 268-character version, so the header is kept
            // intact past 256 bytes.
            Assert.Contains("Firmware Version Successful: " + version + "\r\n", demo.Run("Firmware Version"));
        }

        [Fact]
        public void UpdateFirmwareSendsAnImageOfS0Records()
        {
            // One-byte record lengths; the blocks' bytes follow a 4-byte prefix, every fifth byte dropped.
            string records = "S70000000000FFEE\nS8040000000000000000\nS004000000AAFFBBCCDD\nS004000000EEFF112233\nS10000000000000000\n";
            // The two S0 records give two blocks, hence "block 2 of 2".
            updateFirmware("SP K21 APP V2.00.002.bin.sig", records);
            Assert.True(demo.WaitFor("Firmware Update Complete", 15000), demo.Output.Text);
            Assert.Contains("block 2 of 2 sent", demo.Output.Text);
        }

        [Fact]
        public void UpdateFirmwareRefusesAnUnknownFileName()
        {
            // This name doesn't follow the pattern the accepted file names use, so the update is
            // refused before any block is sent.
            Assert.Contains("Invalid filename", updateFirmware("firmware.bin.sig", "S20004DEADBEEF\n"));
        }

        [Fact]
        public void WrongInputShowsTheErrorText()
        {
            // "0x1" is not accepted as command text, so the demo prints return code 0x10 with its
            // description.
            Assert.Contains("Send NEO Command failed Error Code: 0x10: Invalid parameters", demo.Run("Send NEO Command", "tbNeoCommand", "0x1", "tbNeoSubCommand", "59", "tbNeoData", ""));
        }
    }
}
