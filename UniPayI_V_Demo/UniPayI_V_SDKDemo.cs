/*
 * Runs a Windows Forms demo window that drives a card reader through the IDTechSDK shared
 * controllers. Picking a node in the command tree hides every input panel and shows the one for
 * that label, or for three labels runs the command at once; the Execute button then sends the same
 * label text to a handler. Each handler calls the SDK, waits for its return code and writes either
 * a success line or a hex error code with its text to the output box, and many failure paths then
 * check whether the reader can still be found. Swipe results, card actions and firmware update
 * progress arrive later through callbacks and reach the output box through print, which moves the
 * append onto the window's thread. The node labels must match exactly in the tree, in AfterSelect
 * and in the Execute dispatch.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Windows.Forms;
using IDTechSDK;

namespace UniPayI_V_Demo
{
    public partial class UniPayI_V_SDKDemo : System.Windows.Forms.Form
    {
        /// <summary>
        /// Designer container; Dispose releases it when disposing is true.
        /// </summary>
        private IContainer components;
        /// <summary>
        /// Shared log: every handler, and print for callback text, appends to this box, and nothing
        /// in this class clears it.
        /// </summary>
        private TextBox tbOutput;
        /// <summary>
        /// Hex TLV entry box read by the device-level save; the retrieve handlers write their
        /// results to tbOutput, not here.
        /// </summary>
        private TextBox tbTerm;
        /// <summary>
        /// Node texts in this tree are the keys that both AfterSelect and the Execute dispatch
        /// compare against, so a label changed in one place has to be changed in all three.
        /// </summary>
        private TreeView tvCommands;
        /// <summary>
        /// These nine panels are the per-command input areas; clearPanels hides all of them and
        /// AfterSelect then shows at most one.
        /// </summary>
        private Panel neoPanel;
        private Panel ngaPanel;
        private Panel panelAPDU;
        private Panel panelTrans;
        private Panel panelAID;
        private Panel panelTerm;
        private Panel panelCAPK;
        private Panel panelCRL;
        private Panel panelRetrieveTags;
        /// <summary>
        /// Firmware file dialog; its Filter is set again on each update click, and FileName and
        /// SafeFileName are read only after the user presses OK.
        /// </summary>
        private OpenFileDialog openFW;

        /// <summary>
        /// Runs the handler whose label matches the selected node's text exactly, so case and
        /// trailing spaces count. Each test is a separate if with no else, and text that matches no
        /// label does nothing.
        /// </summary>
        private void btnExecuteCommand_Click(object sender, EventArgs e)
        {
            // No selected node
            if (tvCommands.SelectedNode == null)
            {
                // With nothing selected, Execute does nothing and writes no output.
                return;
            }

            // The text is used as it stands, with no trimming, and string.Equals compares it
            // ordinally and case-sensitively. Each handler is called with a null sender and null
            // event arguments, so a handler reached from here must not read either.
            string selectedCommand = tvCommands.SelectedNode.Text;

            if (selectedCommand.Equals("Get ICC Reader Status"))
                btnGetICCReaderStatus_Click(null, null);
            if (selectedCommand.Equals("Reboot Device"))
                btnReboot_Click(null, null);
            if (selectedCommand.Equals("Start MSR"))
                btnTurnOnMSR_Click(null, null);
            if (selectedCommand.Equals("Cancel MSR"))
                btnTurnOffMSR_Click(null, null);
            if (selectedCommand.Equals("Send NEO Command"))
                btnP2_Click(null, null);
            if (selectedCommand.Equals("Send Data Command"))
                btnSendDataCommand_Click(null, null);
            if (selectedCommand.Equals("Firmware Version"))
                btnFirmware_Click(null, null);
            if (selectedCommand.Equals("Ping Device"))
                btnPingDevice_Click(null, null);
            if (selectedCommand.Equals("Get Serial Number"))
                btnGetSerialNumber_Click(null, null);
            if (selectedCommand.Equals("Power On ICC"))
                btnPowerOnICC_Click(null, null);
            if (selectedCommand.Equals("Power Off ICC"))
                btnPowerOffICC_Click(null, null);
            if (selectedCommand.Equals("Send APDU"))
                btnSendAPDU_Click(null, null);
            if (selectedCommand.Equals("Kernel Version"))
                btnKernelVersion_Click(null, null);
            if (selectedCommand.Equals("Kernel Checksum"))
                btnGetKernalCheckValue_Click(null, null);
            if (selectedCommand.Equals("Config Checksum"))
                btnGetConfigurationCV_Click(null, null);
            if (selectedCommand.Equals("Enable Passthrough"))
                btnEnablePassthrough_Click(null, null);
            if (selectedCommand.Equals("Disable Passthrough"))
                btnDisablePassthrough_Click(null, null);
            if (selectedCommand.Equals("Start EMV Trans"))
                btnEMVStart_Click(null, null);
            if (selectedCommand.Equals("Authenticate EMV Trans"))
                btnEMVAuthenticate_Click(null, null);
            if (selectedCommand.Equals("Complete EMV Trans"))
                btnEMVComplete_Click(null, null);
            if (selectedCommand.Equals("Cancel EMV Trans"))
                btnCancelTransaction_Click(null, null);
            if (selectedCommand.Equals("Retrieve AID"))
                btnRetrieveAid_Click(null, null);
            if (selectedCommand.Equals("Remove AID"))
                btnRemoveAid_Click(null, null);
            if (selectedCommand.Equals("List AID"))
                btnListAid_Click(null, null);
            if (selectedCommand.Equals("Save AID"))
                btnSaveAID_Click(null, null);
            if (selectedCommand.Equals("Remove All AID"))
                btnRemoveAids_Click(null, null);
            if (selectedCommand.Equals("Load Default AID"))
                btnDefaultAID_Click(null, null);
            if (selectedCommand.Equals("Get Terminal Data"))
                btnRetriveTerm_Click(null, null);
            if (selectedCommand.Equals("Save Terminal Data"))
                btnSaveTerm_Click(null, null);
            if (selectedCommand.Equals("Retrieve CAPK"))
                btnRetrieveCAPK_Click(null, null);
            if (selectedCommand.Equals("Remove CAPK"))
                btnRemoveCAPK_Click(null, null);
            if (selectedCommand.Equals("List CAPK"))
                btnListCAPK_Click(null, null);
            if (selectedCommand.Equals("Save CAPK"))
                btnSaveCAPK_Click(null, null);
            if (selectedCommand.Equals("Remove All CAPK"))
                btnRemoveAllCAPK_Click(null, null);
            if (selectedCommand.Equals("Load Default CAPK"))
                btnLoadDefaultCAPK_Click(null, null);
            if (selectedCommand.Equals("Remove CRL"))
                btnRemoveCRL_Click(null, null);
            if (selectedCommand.Equals("List CRL"))
                btnListCRL_Click(null, null);
            if (selectedCommand.Equals("Save CRL"))
                btnSaveCRL_Click(null, null);
            if (selectedCommand.Equals("Remove All CRL"))
                btnRemoveAllCRL_Click(null, null);
            if (selectedCommand.Equals("Retrieve Tags"))
                btnRetrieveTransactionResult_Click(null, null);
            if (selectedCommand.Equals("Execute RKI"))
                btnStartRKI_Click(null, null);

            // The number in the label is passed straight through as the configuration type.
            if (selectedCommand.Equals("Set Config #1"))
                setConfig(1);

            if (selectedCommand.Equals("Set Config #2"))
                setConfig(2);

            if (selectedCommand.Equals("Set Config #3"))
                setConfig(3);

            if (selectedCommand.Equals("Set Config #4"))
                setConfig(4);

            if (selectedCommand.Equals("Set Config #5"))
                setConfig(5);

            if (selectedCommand.Equals("USB KB Mode"))
                btnUSBKB_Click(null, null);
            if (selectedCommand.Equals("USB HID Mode"))
                btnUSBHID_Click(null, null);
            if (selectedCommand.Equals("Auto Poll"))
                btnAutoPoll_Click(null, null);
            if (selectedCommand.Equals("Poll On Demand"))
                btnPollOnDemand_Click(null, null);
            // Two trailing spaces set this label apart from "Get Terminal Data", which runs
            // btnRetriveTerm_Click. Removing the spaces in the tree or here would send the
            // device-level command to the other handler.
            if (selectedCommand.Equals("Get Terminal Data  "))
                btnRetriveTermDEVICE_Click(null, null);
            // As above: the two trailing spaces route to the device-level save, not
            // btnSaveTerm_Click.
            if (selectedCommand.Equals("Save Terminal Data  "))
                btnSaveTermDEVICE_Click(null, null);
        }

        // change the panel on Command Selection
        private void tvCommands_AfterSelect(object sender, TreeViewEventArgs e)
        {
            // get the selected node
            string commandName = e.Node.Text;

            // clear all panels
            clearPanels();

            // show the corresponding panel
            if (commandName.Equals("Save Terminal Data  "))
            {
                // The two-space label shows the same terminal panel as the one-space and no-space
                // labels. The entry box is shared, so text typed for one variant stays for the
                // others.
                panelTerm.Visible = true;
            }
            // This if starts a new else-if chain. "Get DRS", "Self Check" and "Update Firmware"
            // further down run at once when the node is picked, not through the Execute button.
            if (commandName.Equals("Retrieve Tags"))
            {
                panelRetrieveTags.Visible = true;
            }

            else if (commandName.Equals("Send NEO Command"))
                neoPanel.Visible = true;
            else if (commandName.Equals("Send Data Command"))
                ngaPanel.Visible = true;
            else if (commandName.Equals("Send APDU"))
                panelAPDU.Visible = true;

            else if (commandName.Equals("Start EMV Trans"))
                panelTrans.Visible = true;
            else if (commandName.Equals("Authenticate EMV Trans"))
                panelTrans.Visible = true;
            else if (commandName.Equals("Complete EMV Trans"))
                panelTrans.Visible = true;
            else if (commandName.Equals("Cancel EMV Trans"))
                panelTrans.Visible = true;
            else if (commandName.Equals("Start CTLS Trans"))
                panelTrans.Visible = true;
            else if (commandName.Equals("Cancel CTLS Trans"))
                panelTrans.Visible = true;
            else if (commandName.Equals("Retrieve AID"))
                panelAID.Visible = true;
            else if (commandName.Equals("Retrieve AID "))
                panelAID.Visible = true;
            else if (commandName.Equals("Remove AID"))
                panelAID.Visible = true;
            else if (commandName.Equals("Remove AID "))
                panelAID.Visible = true;
            else if (commandName.Equals("List AID"))
                panelAID.Visible = true;
            else if (commandName.Equals("List AID "))
                panelAID.Visible = true;
            else if (commandName.Equals("Save AID"))
                panelAID.Visible = true;
            else if (commandName.Equals("Save AID "))
                panelAID.Visible = true;
            else if (commandName.Equals("Remove All AID"))
                panelAID.Visible = true;
            else if (commandName.Equals("Remove All AID "))
                panelAID.Visible = true;
            else if (commandName.Equals("Load Default AID"))
                panelAID.Visible = true;
            else if (commandName.Equals("Load Default AID "))
                panelAID.Visible = true;
            else if (commandName.Equals("Get Terminal Data"))
                panelTerm.Visible = true;
            else if (commandName.Equals("Get Terminal Data "))
                panelTerm.Visible = true;
            else if (commandName.Equals("Save Terminal Data"))
                panelTerm.Visible = true;
            else if (commandName.Equals("Save Terminal Data "))
                panelTerm.Visible = true;
            else if (commandName.Equals("Get All Config Groups "))
                panelTerm.Visible = true;
            else if (commandName.Equals("Retrieve CAPK"))
                panelCAPK.Visible = true;
            else if (commandName.Equals("Retrieve CAPK "))
                panelCAPK.Visible = true;
            else if (commandName.Equals("Remove CAPK"))
                panelCAPK.Visible = true;
            else if (commandName.Equals("Remove CAPK "))
                panelCAPK.Visible = true;
            else if (commandName.Equals("List CAPK"))
                panelCAPK.Visible = true;
            else if (commandName.Equals("List CAPK "))
                panelCAPK.Visible = true;
            else if (commandName.Equals("Save CAPK"))
                panelCAPK.Visible = true;
            else if (commandName.Equals("Save CAPK "))
                panelCAPK.Visible = true;
            else if (commandName.Equals("Remove All CAPK"))
                panelCAPK.Visible = true;
            else if (commandName.Equals("Remove All CAPK "))
                panelCAPK.Visible = true;
            else if (commandName.Equals("Load Default CAPK"))
                panelCAPK.Visible = true;
            else if (commandName.Equals("Load Default CAPK "))
                panelCAPK.Visible = true;
            else if (commandName.Equals("Remove CRL"))
                panelCRL.Visible = true;
            else if (commandName.Equals("List CRL"))
                panelCRL.Visible = true;
            else if (commandName.Equals("Save CRL"))
                panelCRL.Visible = true;
            else if (commandName.Equals("Remove All CRL"))
                panelCRL.Visible = true;
            else if (commandName.Equals("Get DRS"))
                btnGet_DRS_Click(null, null);
            else if (commandName.Equals("Self Check"))
                btnSelfCheck_Click(null, null);
            else if (commandName.Equals("Update Firmware"))
                btnUpdateFirmware_Click(null, null);
        }

        /// <summary>
        /// Saves terminal data at the device level from the text in tbTerm. The text is parsed by
        /// Common.getByteArray with no try block, so if the parse throws, the exception leaves this
        /// handler before any device call is made.
        /// </summary>
        private void btnSaveTermDEVICE_Click(object sender, EventArgs e)
        {

            // Sends whatever the terminal box holds. Nothing in this handler checks the TLV before
            // it goes to the device.
            Byte[] tlv = Common.getByteArray(tbTerm.Text);

            // The call is made on the UI thread, so the window waits until the SDK returns a code.
            RETURN_CODE rt = IDT_UniPayI_V.SharedController.device_setTerminalData(tlv);
            if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                tbOutput.AppendText("Set Terminal Successful:  \r\n");
            }
            else
            {
                // The code is cast to UInt16 and shown as hex with no padding, so 5 prints "0x5"
                // and 419 prints "0x1A3". The extended error is looked up only after a failure.
                tbOutput.AppendText("Save Terminal failed Error Code: 0x" + String.Format("{0:X}", (UInt16)rt) + ": " + errorCode.getErrorString(rt) + "\r\n");
                // Runs after the error line is written, so any connection message appears beneath
                // it.
                checkLastExtendedErrorCode();
            }
        }
        /// <summary>
        /// Reads terminal data from the device and prints it twice, first as raw hex and then as
        /// tag and value lines from tlvToValues.
        /// </summary>
        private void btnRetriveTermDEVICE_Click(object sender, EventArgs e)
        {
            // Starts null and is filled by the device call. It is printed only when the call
            // returns success.
            Byte[] tlv = null;

            // The SDK fills tlv through the ref argument; after a failure it is not read.
            RETURN_CODE rt = IDT_UniPayI_V.SharedController.device_retrieveTerminalData(ref tlv);

            if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                // The doubled line break leaves one blank line between the hex dump and the Tag
                // Values heading.
                tbOutput.AppendText("Retrieve Terminal Successful- TLV:   \r\n" + Common.getHexStringFromBytes(tlv) + "  \r\n\r\n");

                // retrieve tags and values from TLVs
                tbOutput.AppendText("Tag Values\r\n");
                // Shows the same bytes a second time, split into tag values under the raw hex
                // dump.
                tbOutput.AppendText(tlvToValues(tlv));
            }
            else
            {
                tbOutput.AppendText("Retrieve Terminal failed Error Code: 0x" + String.Format("{0:X}", (UInt16)rt) + ": " + errorCode.getErrorString(rt) + "\r\n");
                checkLastExtendedErrorCode();
            }
        }
        /// <summary>
        /// Sets auto poll mode. The on-demand handler below follows the same flow and differs only
        /// in the mode byte and its messages.
        /// </summary>
        private void btnAutoPoll_Click(object sender, EventArgs e)
        {
            // 0x00 selects auto poll. The on-demand handler passes 0x01, and these two values are
            // the only ones used here.
            RETURN_CODE rt = IDT_UniPayI_V.SharedController.device_setPollMode(0x00);
            if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                tbOutput.AppendText("Set Poll Mode Auto Successful\r\n");
            }
            else
            {
                tbOutput.AppendText("Set Poll Mode Auto failed Error Code: 0x" + String.Format("{0:X}", (UInt16)rt) + ": " + errorCode.getErrorString(rt) + "\r\n");
                checkLastExtendedErrorCode();
            }
        }
        /// <summary>
        /// Same flow as auto poll; a failure also runs the connection check.
        /// </summary>
        private void btnPollOnDemand_Click(object sender, EventArgs e)
        {
            RETURN_CODE rt = IDT_UniPayI_V.SharedController.device_setPollMode(0x01);
            if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                tbOutput.AppendText("Poll On Demand Successful\r\n");
            }
            else
            {
                tbOutput.AppendText("Poll On Demand failed Error Code: 0x" + String.Format("{0:X}", (UInt16)rt) + ": " + errorCode.getErrorString(rt) + "\r\n");
                checkLastExtendedErrorCode();
            }
        }
        /// <summary>
        /// HID and keyboard mode share one SDK call and differ only in the flag and the messages.
        /// </summary>
        private void btnUSBHID_Click(object sender, EventArgs e)
        {
            // false selects HID mode. The keyboard handler below passes true to the same call.
            RETURN_CODE rt = IDT_UniPayI_V.SharedController.msr_switchUSBInterfaceMode(false);
            if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                tbOutput.AppendText("MSR Enter into USB HID Mode successfully\r\n");
            }
            else
            {
                tbOutput.AppendText("MSR Enter into USB HID Mode failed Error Code: 0x" + String.Format("{0:X}", (UInt16)rt) + ": " + errorCode.getErrorString(rt) + "\r\n");
                checkLastExtendedErrorCode();
            }
        }
        private void btnUSBKB_Click(object sender, EventArgs e)
        {
            // true selects USB keyboard mode.
            RETURN_CODE rt = IDT_UniPayI_V.SharedController.msr_switchUSBInterfaceMode(true);
            if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                tbOutput.AppendText("MSR Enter into USB KB Mode successfully\r\n");
            }
            else
            {
                tbOutput.AppendText("MSR Enter into USB KB Mode failed Error Code: 0x" + String.Format("{0:X}", (UInt16)rt) + ": " + errorCode.getErrorString(rt) + "\r\n");
                checkLastExtendedErrorCode();
            }
        }
        /// <summary>
        /// Picks a signed image, checks its stripped name, reads the whole file and starts the
        /// update through IDT_Device.
        /// </summary>
        private void btnUpdateFirmware_Click(object sender, EventArgs e)
        {
            // Only signed binaries matching *.bin.sig are offered in the dialog.
            openFW.Filter = "Signed Binary Files|*.bin.sig";

            // Cancelling or closing the dialog returns without writing anything.
            if (openFW.ShowDialog() == DialogResult.OK)
            {
                // SafeFileName has no folder part, and Replace removes every ".bin.sig" in the
                // name, not just the last one. The stripped name is what gets checked and passed
                // to the device.
                String fn = openFW.SafeFileName.Replace(".bin.sig", "");

                // A name is rejected only when it has neither prefix and is not 20 characters
                // long. A name that passes any one of these three tests is accepted, so a
                // 20-character name is allowed with any prefix.
                if (!fn.StartsWith("SP K21 APP V") && !fn.StartsWith("SP MAX APP V") && fn.Length != 20)
                {
                    // Example: "abc.bin.sig" strips to "abc", which has neither prefix and is 3
                    // characters long, so it stops here; "SP K21 APP V1.bin.sig" strips to "SP K21
                    // APP V1" and passes on its prefix.
                    tbOutput.AppendText("Invalid filename\r\n");
                    return;
                }

                // Reads the whole file into memory. Read errors are not caught in this handler.
                Byte[] fileContent = File.ReadAllBytes(openFW.FileName);

                // This call goes through IDT_Device, not IDT_UniPayI_V. Success here is shown only
                // as the update having started; progress and completion come through the device
                // callback.
                RETURN_CODE rt = IDT_Device.SharedController.device_updateFirmware(fileContent, fn, 0, null, "");
                if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                {
                    tbOutput.AppendText("Firmware Update Started...\r\n");
                }
                else
                {
                    // The failure line uses the same unpadded hex format as the other handlers,
                    // but no connection check follows it.
                    tbOutput.AppendText("Firmware Update Failed Error Code: 0x" + String.Format("{0:X}", (UInt16)rt) + ": " + errorCode.getErrorString(rt) + "\r\n");
                }
            }
        }
        /// <summary>
        /// Reads the DRS bytes from the device and, on success, prints them as one hex line under
        /// the success message.
        /// </summary>
        private void btnGet_DRS_Click(object sender, EventArgs e)
        {
            // Starts null; the SDK fills it through the ref argument.
            Byte[] drs = null;
            RETURN_CODE rt = IDT_UniPayI_V.SharedController.device_getDRS(ref drs);
            if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                tbOutput.AppendText("Get DRS successfully\r\n");
                // drs is read only after success, so it is not formatted while still null from a
                // failed call.
                tbOutput.AppendText(Common.getHexStringFromBytes(drs) + "\r\n");
            }
            else
            {
                tbOutput.AppendText("Get DRS failed Error Code: 0x" + String.Format("{0:X}", (UInt16)rt) + ": " + errorCode.getErrorString(rt) + "\r\n");
            }
        }
        /// <summary>
        /// Sends the major configuration type to the device; the success message does not repeat
        /// the type number, so the output does not show which of the five was set.
        /// </summary>
        private void setConfig(int type)
        {
            // type is 1 to 5, taken from the "Set Config #n" label in the command dispatch. No
            // other values reach this call from the shown code.
            RETURN_CODE rt = IDT_UniPayI_V.SharedController.emv_setTerminalMajorConfiguration(type);
            if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                tbOutput.AppendText("Set Configuration Success\r\n");
            }
            else
            {
                // Unlike the terminal and poll handlers, this failure path does not call
                // checkLastExtendedErrorCode. The same holds for DRS, self check and firmware
                // update.
                tbOutput.AppendText("Set Configuration failed Error Code: 0x" + String.Format("{0:X}", (UInt16)rt) + ": " + errorCode.getErrorString(rt) + "\r\n");
            }
        }
        /// <summary>
        /// Asks the device to run its self check; only the return code is shown, with no result
        /// data.
        /// </summary>
        private void btnSelfCheck_Click(object sender, EventArgs e)
        {
            RETURN_CODE rt = IDT_UniPayI_V.SharedController.device_selfCheck();
            if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                tbOutput.AppendText("Self Check successfully\r\n");
            }
            else
            {
                tbOutput.AppendText("Self Check failed Error Code: 0x" + String.Format("{0:X}", (UInt16)rt) + ": " + errorCode.getErrorString(rt) + "\r\n");
            }
        }
        private void decryptButton_Click(object sender, EventArgs e)
        {
            // Each click opens a new non-modal window, so several decrypt windows can be open at
            // once.
            USDKDemo.Decrypt frmDecrypt = new USDKDemo.Decrypt();
            frmDecrypt.Show();
        }
        /// <summary>
        /// Hides every input panel. AfterSelect calls this first, so a previous command's panel
        /// never stays on screen. Hiding does not clear the text in a panel, so values typed
        /// earlier are still there when it is shown again.
        /// </summary>
        private void clearPanels()
        {
            neoPanel.Visible = false;
            ngaPanel.Visible = false;
            panelAPDU.Visible = false;
            panelTrans.Visible = false;
            panelAID.Visible = false;
            panelTerm.Visible = false;
            panelCAPK.Visible = false;
            panelCRL.Visible = false;
            panelRetrieveTags.Visible = false;
        }
        // The SDK keeps no extended error of its own; after a failure what is left to check is
        // whether the reader can still be reached, so a lost link is reported and reopened.
        private void checkLastExtendedErrorCode()
        {
            // Prints nothing when discovery succeeds, so a failed command followed by no
            // connection line means the reader was found again. Discovery runs on the UI thread
            // here, so the window waits for it to finish.
            if (!Profile.discoverDevice())
                tbOutput.AppendText("Reader not connected at " + IDTechComm.ReaderAddress + "\r\n");
        }
        /// <summary>
        /// Turns a TLV byte array into one "tag: value" line per entry using
        /// Common.processTLVUnencrypted.
        /// </summary>
        private string tlvToValues(byte[] tlv)
        {
            Dictionary<string, string> tags = Common.processTLVUnencrypted(tlv);
            // A null result from the parser is the only case reported as invalid; an empty
            // dictionary gives an empty string and so prints nothing under the heading.
            if (tags == null)
                return "Not valid TLV\r\n";
            // Lines come in the dictionary's enumeration order. Example: an entry with key "DF01"
            // and value "01" becomes "DF01: 01" followed by a line break.
            return string.Concat(tags.Select(t => t.Key + ": " + t.Value + "\r\n"));
        }
        // Hex typed into a panel; null when it is not hex.
        private static byte[] hexInput(string text)
        {
            // Only FormatException is caught and turned into null; any other exception from the
            // conversion reaches the caller.
            try
            {
                return Common.getByteArray(text);
            }
            catch (FormatException)
            {
                return null;
            }
        }
        // At start: open the link to the reader at the ReaderAddress setting and print card events
        // and firmware update progress, which the SDK reports from its own threads.
        private void connectReader()
        {
            // The callback is registered on IDT_Device, the same shared controller the firmware
            // update uses, and it is set before discovery so it is already in place when the link
            // opens.
            IDT_Device.setCallback(deviceCallback);
            if (Profile.discoverDevice())
                tbOutput.AppendText("Reader connected at " + IDTechComm.ReaderAddress + "\r\n");
            else
                tbOutput.AppendText("Reader not connected at " + IDTechComm.ReaderAddress + "\r\n");
        }
        /// <summary>
        /// Handles two device states, card action and firmware update; every other state prints
        /// nothing. Output goes through print because this can run on an SDK thread.
        /// </summary>
        private void deviceCallback(DeviceState state, byte[] data, RETURN_CODE rt)
        {
            // A one-byte payload is shown as its CARD_ACTION enum value, which prints as a number
            // when that byte has no named member; any other payload, including a null one, goes to
            // the hex form.
            if (state == DeviceState.DEVICE_CARD_ACT)
                print(data != null && data.Length == 1 ? "Card Action: " + (CARD_ACTION)data[0] + "\r\n" : "Card Data: " + Common.getHexStringFromBytes(data) + "\r\n");
            // The card-action case does not return early; it falls through to this test, which
            // returns for every state except firmware update.
            if (state != DeviceState.DEVICE_FIRMWARE_UPDATE)
                return;
            // A four-byte payload holds two big-endian 16-bit counts; anything else gives 0 for
            // both. Example: bytes 00 05 00 63 give first = 5 and last = 99, so a progress code
            // prints "block 6 of 100 sent".
            int first = data != null && data.Length == 4 ? (data[0] << 8) + data[1] : 0;
            int last = data != null && data.Length == 4 ? (data[2] << 8) + data[3] : 0;
            // rt picks the message: success announces the block count, the two progress codes
            // report each block and the last block, complete ends the update, and any other code
            // is printed as a failure with its hex value.
            if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                print("Firmware Update: " + (first + 1) + " blocks to send\r\n");
            else if (rt == RETURN_CODE.DO_FIRMWARE_PROGRESS)
                print("Firmware Update: block " + (first + 1) + " of " + (last + 1) + " sent\r\n");
            else if (rt == RETURN_CODE.DO_FIRMWARE_PROGRESS_100)
                print("Firmware Update: all blocks sent\r\n");
            else if (rt == RETURN_CODE.DO_FIRMWARE_COMPLETE)
                print("Firmware Update Complete\r\n");
            else
                print("Firmware Update Failed Error Code: 0x" + String.Format("{0:X}", (UInt16)rt) + ": " + errorCode.getErrorString(rt) + "\r\n");
        }
        // Appends text from any thread, on the window's thread.
        private void print(string text)
        {
            // BeginInvoke queues the append and returns at once, so the calling thread never waits
            // for the window to draw.
            try
            {
                // Before the window handle exists or after disposal, the text is dropped rather
                // than queued.
                if (IsHandleCreated && !IsDisposed)
                    BeginInvoke(new Action(() => tbOutput.AppendText(text)));
            }
            catch (InvalidOperationException)
            {
                // The window closed while the reader was reporting.
            }
        }
        /// <summary>
        /// Called by the SDK after a swipe armed by btnTurnOnMSR_Click. A null track prints as
        /// nothing after its label, because string concatenation treats null as empty.
        /// </summary>
        private void msrSwipe(IDTTransactionData card)
        {
            print("MSR Swipe Data:\r\nTrack 1: " + card.Track1 + "\r\nTrack 2: " + card.Track2 + "\r\nTrack 3: " + card.Track3 + "\r\n");
        }
        /// <summary>
        /// Called by the SDK when the armed swipe ends without a card.
        /// </summary>
        private void msrTimeout()
        {
            print("MSR Swipe Timeout: no card was swiped\r\n");
        }
        /// <summary>
        /// Called by the SDK when the armed swipe fails; prints the code in the same hex form as
        /// the handlers.
        /// </summary>
        private void msrFailure(RETURN_CODE rt)
        {
            print("MSR Swipe failed Error Code: 0x" + String.Format("{0:X}", (UInt16)rt) + ": " + errorCode.getErrorString(rt) + "\r\n");
        }
        /// <summary>
        /// Arms a swipe and registers the three callbacks. The swiped data does not come back from
        /// this call; it arrives later through msrSwipe, msrTimeout or msrFailure.
        /// </summary>
        private void btnTurnOnMSR_Click(object sender, EventArgs e)
        {
            RETURN_CODE rt = IDT_UniPayI_V.SharedController.msr_startMSRSwipe(30, msrSwipe, msrTimeout, msrFailure);
            if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                tbOutput.AppendText("Start MSR Successful, please swipe a card\r\n");
            }
            else
            {
                tbOutput.AppendText("Start MSR failed Error Code: 0x" + String.Format("{0:X}", (UInt16)rt) + ": " + errorCode.getErrorString(rt) + "\r\n");
                checkLastExtendedErrorCode();
            }
        }
        /// <summary>
        /// Cancels an armed swipe; same success and failure flow as the start handler.
        /// </summary>
        private void btnTurnOffMSR_Click(object sender, EventArgs e)
        {
            RETURN_CODE rt = IDT_UniPayI_V.SharedController.msr_cancelMSRSwipe();
            if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                tbOutput.AppendText("Cancel MSR Successful\r\n");
            }
            else
            {
                tbOutput.AppendText("Cancel MSR failed Error Code: 0x" + String.Format("{0:X}", (UInt16)rt) + ": " + errorCode.getErrorString(rt) + "\r\n");
                checkLastExtendedErrorCode();
            }
        }
        private void btnFirmware_Click(object sender, EventArgs e)
        {
            // Starts empty because a ref argument must be assigned first; the version is printed
            // only on success.
            string version = "";
            RETURN_CODE rt = IDT_UniPayI_V.SharedController.device_getFirmwareVersion(ref version);
            if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                tbOutput.AppendText("Firmware Version Successful: " + version + "\r\n");
            }
            else
            {
                tbOutput.AppendText("Firmware Version failed Error Code: 0x" + String.Format("{0:X}", (UInt16)rt) + ": " + errorCode.getErrorString(rt) + "\r\n");
                checkLastExtendedErrorCode();
            }
        }
        private void btnGetSerialNumber_Click(object sender, EventArgs e)
        {
            // Starts empty for the ref argument; the serial is printed only on success.
            string serial = "";
            RETURN_CODE rt = IDT_UniPayI_V.SharedController.device_getSerialNumber(ref serial);
            if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                tbOutput.AppendText("Get Serial Number Successful: " + serial + "\r\n");
            }
            else
            {
                tbOutput.AppendText("Get Serial Number failed Error Code: 0x" + String.Format("{0:X}", (UInt16)rt) + ": " + errorCode.getErrorString(rt) + "\r\n");
                checkLastExtendedErrorCode();
            }
        }
        private void btnPingDevice_Click(object sender, EventArgs e)
        {
            // Ping reports only the return code, with no data.
            RETURN_CODE rt = IDT_UniPayI_V.SharedController.device_pingDevice();
            if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                tbOutput.AppendText("Ping Device Successful\r\n");
            }
            else
            {
                tbOutput.AppendText("Ping Device failed Error Code: 0x" + String.Format("{0:X}", (UInt16)rt) + ": " + errorCode.getErrorString(rt) + "\r\n");
                checkLastExtendedErrorCode();
            }
        }
        private void btnReboot_Click(object sender, EventArgs e)
        {
            // Only the return code of the reboot command is shown.
            RETURN_CODE rt = IDT_UniPayI_V.SharedController.device_rebootDevice();
            if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                tbOutput.AppendText("Reboot Device Successful\r\n");
            }
            else
            {
                tbOutput.AppendText("Reboot Device failed Error Code: 0x" + String.Format("{0:X}", (UInt16)rt) + ": " + errorCode.getErrorString(rt) + "\r\n");
                checkLastExtendedErrorCode();
            }
        }
        /// <summary>
        /// Enable and disable passthrough share one SDK call and differ only in the flag and the
        /// messages.
        /// </summary>
        private void btnEnablePassthrough_Click(object sender, EventArgs e)
        {
            RETURN_CODE rt = IDT_UniPayI_V.SharedController.device_enablePassThrough(true);
            if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                tbOutput.AppendText("Enable Passthrough Successful\r\n");
            }
            else
            {
                tbOutput.AppendText("Enable Passthrough failed Error Code: 0x" + String.Format("{0:X}", (UInt16)rt) + ": " + errorCode.getErrorString(rt) + "\r\n");
                checkLastExtendedErrorCode();
            }
        }
        private void btnDisablePassthrough_Click(object sender, EventArgs e)
        {
            RETURN_CODE rt = IDT_UniPayI_V.SharedController.device_enablePassThrough(false);
            if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                tbOutput.AppendText("Disable Passthrough Successful\r\n");
            }
            else
            {
                tbOutput.AppendText("Disable Passthrough failed Error Code: 0x" + String.Format("{0:X}", (UInt16)rt) + ": " + errorCode.getErrorString(rt) + "\r\n");
                checkLastExtendedErrorCode();
            }
        }
        /// <summary>
        /// Parses the three hex boxes, sends one NEO command built from the single command byte,
        /// the single sub-command byte and the data, and prints the response as hex.
        /// </summary>
        private void btnP2_Click(object sender, EventArgs e)
        {
            // Command and sub-command are one hex byte each; the data may be empty.
            byte[] command = hexInput(tbNeoCommand.Text);
            byte[] subCommand = hexInput(tbNeoSubCommand.Text);
            byte[] data = hexInput(tbNeoData.Text);
            byte[] response = null;
            // Starts as INVALID_PARAMETERS so bad input falls into the failure branch without any
            // device call; that branch still runs the connection check.
            RETURN_CODE rt = RETURN_CODE.INVALID_PARAMETERS;
            // Example: a command of "0A0B" parses to two bytes and fails the length test; text
            // whose parse throws FormatException gives null from hexInput and fails too.
            if (command != null && command.Length == 1 && subCommand != null && subCommand.Length == 1 && data != null)
                rt = IDT_UniPayI_V.SharedController.device_sendVivoCommandP2(command[0], subCommand[0], data, ref response);
            if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                tbOutput.AppendText("Send NEO Command Successful - Response: " + Common.getHexStringFromBytes(response) + "\r\n");
            }
            else
            {
                tbOutput.AppendText("Send NEO Command failed Error Code: 0x" + String.Format("{0:X}", (UInt16)rt) + ": " + errorCode.getErrorString(rt) + "\r\n");
                checkLastExtendedErrorCode();
            }
        }
        /// <summary>
        /// Checks that the box parses as hex but sends the original text, not the parsed bytes, so
        /// the string reaches the SDK exactly as typed.
        /// </summary>
        private void btnSendDataCommand_Click(object sender, EventArgs e)
        {
            // The reader's check byte (LRC) is appended by the SDK.
            byte[] response = null;
            // Starts as INVALID_PARAMETERS so text that fails the hex check skips the device call
            // and is reported as a failure.
            RETURN_CODE rt = RETURN_CODE.INVALID_PARAMETERS;
            if (hexInput(tbNGACommand.Text) != null)
                rt = IDT_UniPayI_V.SharedController.device_sendDataCommand(tbNGACommand.Text, true, ref response);
            if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                tbOutput.AppendText("Send Data Command Successful - Response: " + Common.getHexStringFromBytes(response) + "\r\n");
            }
            else
            {
                tbOutput.AppendText("Send Data Command failed Error Code: 0x" + String.Format("{0:X}", (UInt16)rt) + ": " + errorCode.getErrorString(rt) + "\r\n");
                checkLastExtendedErrorCode();
            }
        }
        private void btnGetICCReaderStatus_Click(object sender, EventArgs e)
        {
            // Status bits: 0x01 a card is seated, 0x02 it is powered, 0x04 pass-through is on.
            byte status = 0;
            RETURN_CODE rt = IDT_UniPayI_V.SharedController.icc_getICCReaderStatus(ref status);
            if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                // Example: status 0x05 prints "0x05", then Card Seated Yes, ICC Powered No and
                // Passthrough On.
                tbOutput.AppendText("Get ICC Reader Status Successful: 0x" + status.ToString("X2") + "\r\n");
                tbOutput.AppendText("Card Seated: " + ((status & 0x01) != 0 ? "Yes" : "No") + "\r\n");
                tbOutput.AppendText("ICC Powered: " + ((status & 0x02) != 0 ? "Yes" : "No") + "\r\n");
                tbOutput.AppendText("Passthrough: " + ((status & 0x04) != 0 ? "On" : "Off") + "\r\n");
            }
            else
            {
                tbOutput.AppendText("Get ICC Reader Status failed Error Code: 0x" + String.Format("{0:X}", (UInt16)rt) + ": " + errorCode.getErrorString(rt) + "\r\n");
                checkLastExtendedErrorCode();
            }
        }
        private void btnPowerOnICC_Click(object sender, EventArgs e)
        {
            // Starts null; the SDK fills the ATR through the ref argument, and it is printed only
            // on success.
            byte[] atr = null;
            RETURN_CODE rt = IDT_UniPayI_V.SharedController.icc_powerOnICC(ref atr);
            if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                tbOutput.AppendText("Power On ICC Successful - ATR: " + Common.getHexStringFromBytes(atr) + "\r\n");
            }
            else
            {
                tbOutput.AppendText("Power On ICC failed Error Code: 0x" + String.Format("{0:X}", (UInt16)rt) + ": " + errorCode.getErrorString(rt) + "\r\n");
                checkLastExtendedErrorCode();
            }
        }
        private void btnPowerOffICC_Click(object sender, EventArgs e)
        {
            // Only the return code of the power-off command is shown.
            RETURN_CODE rt = IDT_UniPayI_V.SharedController.icc_powerOffICC();
            if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                tbOutput.AppendText("Power Off ICC Successful\r\n");
            }
            else
            {
                tbOutput.AppendText("Power Off ICC failed Error Code: 0x" + String.Format("{0:X}", (UInt16)rt) + ": " + errorCode.getErrorString(rt) + "\r\n");
                checkLastExtendedErrorCode();
            }
        }
        /// <summary>
        /// Strips spaces, checks the hex, sends the APDU as a string and splits the reply into data
        /// and status word.
        /// </summary>
        private void btnSendAPDU_Click(object sender, EventArgs e)
        {
            // The card's reply ends with its two status word bytes.
            string apdu = tbAPDU.Text.Replace(" ", "");
            byte[] response = null;
            RETURN_CODE rt = RETURN_CODE.INVALID_PARAMETERS;
            // At least 8 hex digits, which is 4 bytes, and an even count are required. Example:
            // "1122 3344" becomes "11223344", 8 digits, and passes; "112233" has 6 and is rejected
            // with INVALID_PARAMETERS.
            if (apdu.Length >= 8 && apdu.Length % 2 == 0 && hexInput(apdu) != null)
                rt = IDT_UniPayI_V.SharedController.icc_exchangeAPDU(apdu, ref response);
            // The length test is only reached when rt is success, because && stops at the first
            // false operand.
            if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS && response.Length >= 2)
            {
                // Example: reply bytes 01 02 90 00 print data 01 02 and SW 90 00; a two-byte reply
                // prints empty data and just the SW.
                tbOutput.AppendText("Send APDU Successful - Response: " + Common.getHexStringFromBytes(response.Take(response.Length - 2).ToArray())
                    + " SW: " + Common.getHexStringFromBytes(response.Skip(response.Length - 2).ToArray()) + "\r\n");
            }
            else
            {
                // A success with fewer than two reply bytes is reported as INVALID_DATA_RETURNED,
                // since there is no status word to split off.
                if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                    rt = RETURN_CODE.INVALID_DATA_RETURNED;
                tbOutput.AppendText("Send APDU failed Error Code: 0x" + String.Format("{0:X}", (UInt16)rt) + ": " + errorCode.getErrorString(rt) + "\r\n");
                checkLastExtendedErrorCode();
            }
        }
        /// <summary>
        /// Reads the serial number first and passes it to RKIWeb.API.ProcessRKI_Legacy; when the
        /// serial cannot be read, ProcessRKI_Legacy is not called.
        /// </summary>
        private void btnStartRKI_Click(object sender, EventArgs e)
        {
            string serial = "";
            RETURN_CODE rt = IDT_UniPayI_V.SharedController.device_getSerialNumber(ref serial);
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                tbOutput.AppendText("Execute RKI failed Error Code: 0x" + String.Format("{0:X}", (UInt16)rt) + ": " + errorCode.getErrorString(rt) + "\r\n");
                checkLastExtendedErrorCode();
                return;
            }
            string log = "";
            bool result = RKIWeb.API.ProcessRKI_Legacy(true, serial, ref log);
            // Normalizes line breaks for the text box: CRLF is first folded to LF, then every LF
            // becomes CRLF, so mixed endings come out uniform with no doubling. Example:
            // "a\r\nb\nc" becomes "a\nb\nc" and then "a\r\nb\r\nc".
            tbOutput.AppendText(log.Replace("\r\n", "\n").Replace("\n", "\r\n") + "\r\n");
            // The result line is written after the log, so the outcome and the serial used are the
            // last line in the output.
            tbOutput.AppendText("Execute RKI " + (result ? "Successful" : "failed") + " for serial " + serial + "\r\n");
        }
        protected override void Dispose(bool disposing)
        {
            // Designer components are released only on an explicit dispose, not from the finalizer
            // path. The base call always runs.
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
