/*
 * Runs the EMV, AID, CAPK and CRL entries of the demo's command tree. Handlers that take input
 * turn their panel's text into bytes with Common.getByteArray, or parse it as numbers or ASCII,
 * and then make one call on a shared controller. On success they append the result to tbOutput. On
 * any other code they append the code in hex with errorCode.getErrorString's text and then call
 * checkLastExtendedErrorCode. The two load-default handlers repeat a save call for each table
 * entry, and returned TLV is printed as hex and then passed through tlvToValues.
 */
using System;
using System.Globalization;
using System.Text;
using IDTechSDK;

namespace UniPayI_V_Demo
{
    public partial class UniPayI_V_SDKDemo
    {
        // "Load Default AID": the payment AIDs (Visa, Mastercard, American Express, Discover, JCB),
        // each with its TLV: 9F06 the AID, 9F09 the application version, 9F1B the floor limit.
        private static readonly string[][] defaultAIDs =
        {
            new[] { "A0000000031010", "9F0607A00000000310109F0902008C9F1B0400001388" },
            new[] { "A0000000041010", "9F0607A00000000410109F090200029F1B0400001388" },
            new[] { "A00000002501", "9F0606A000000025019F090200019F1B0400001388" },
            new[] { "A0000001523010", "9F0607A00000015230109F090200019F1B0400001388" },
            new[] { "A0000000651010", "9F0607A00000006510109F090202009F1B0400001388" },
        };

        // "Load Default CAPK": two test keys made for the demo (not issued keys). Each record is RID,
        // index, hash and key algorithm, SHA-1 check, exponent (4 bytes), modulus length, modulus.
        private static readonly string[] defaultCAPKs =
        {
            "A00000000392010167576D23753A467C9AD7815A6AF008ECFE9903E5000000030040D306CEE9A572D0857DC9CE466D9D7E51E9DBC996DB194210E5754E2AC6039010CB5E0D43755C190BD38C70587298EA7468970B900AAC92AB1835E9FEF5B4160B",
            "A000000004FA010132C4D84C6E8FD5682AB0D4119DBCD6816287E808000000030040D767C27C8823FE80F56EDA1514437B82BEAE874CF461CD7C949AEDBBEFD8A5BF934B04CADF9B70FEE571A6A3D2DB812D261595E13E6F29A6C509CE0D9F37E115",
        };

        /// <summary>
        /// Reads no input; the version string starts empty, is filled through ref, and is printed
        /// only when the call returns success.
        /// </summary>
        private void btnKernelVersion_Click(object sender, EventArgs e)
        {
            string version = "";
            // Every EMV call below goes through this same shared controller; only the cancel
            // handler uses a different one.
            RETURN_CODE rt = IDT_UniPayI_V.SharedController.emv_getEMVKernelVersion(ref version);
            if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                tbOutput.AppendText("Get Kernel Version Successful: " + version + "\r\n");
            }
            else
            {
                // (UInt16) keeps the low 16 bits of the code, and {0:X} prints them in upper-case
                // hex with no leading zeros, so a code of 0x0B shows as 0xB; every failure line
                // below uses this same format.
                tbOutput.AppendText("Get Kernel Version failed Error Code: 0x" + String.Format("{0:X}", (UInt16)rt) + ": " + errorCode.getErrorString(rt) + "\r\n");
                // Runs only on the failure path, after the failure line has been appended.
                checkLastExtendedErrorCode();
            }
        }
        private void btnGetKernalCheckValue_Click(object sender, EventArgs e)
        {
            string value = "";
            // Same shape as the kernel version call: the value is filled through ref and shown
            // only on success.
            RETURN_CODE rt = IDT_UniPayI_V.SharedController.emv_getEMVKernelCheckValue(ref value);
            if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                tbOutput.AppendText("Get Kernel Checksum Successful: " + value + "\r\n");
            }
            else
            {
                tbOutput.AppendText("Get Kernel Checksum failed Error Code: 0x" + String.Format("{0:X}", (UInt16)rt) + ": " + errorCode.getErrorString(rt) + "\r\n");
                checkLastExtendedErrorCode();
            }
        }
        private void btnGetConfigurationCV_Click(object sender, EventArgs e)
        {
            string value = "";
            // Asks for the check value of the configuration rather than of the kernel; the output
            // and failure handling match the two handlers above.
            RETURN_CODE rt = IDT_UniPayI_V.SharedController.emv_getEMVConfigurationCheckValue(ref value);
            if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                tbOutput.AppendText("Get Config Checksum Successful: " + value + "\r\n");
            }
            else
            {
                tbOutput.AppendText("Get Config Checksum failed Error Code: 0x" + String.Format("{0:X}", (UInt16)rt) + ": " + errorCode.getErrorString(rt) + "\r\n");
                checkLastExtendedErrorCode();
            }
        }
        private void btnEMVStart_Click(object sender, EventArgs e)
        {
            // Amounts are in currency units with 2 decimals; the type is the hex 9C value; an empty
            // other amount or type counts as 0 and an empty timeout as 30 seconds.
            double amount, amtOther;
            int type, timeout;
            // The amount is the only input that must parse. With NumberStyles.Float and the
            // invariant culture, "12.50" gives 12.5, but "12,50" fails because thousands
            // separators are not allowed, and the handler then stops before calling the reader.
            if (!double.TryParse(tbAmount.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out amount))
            {
                tbOutput.AppendText("Invalid amount\r\n");
                return;
            }
            // The result is ignored, so any text that does not parse, not only an empty box,
            // leaves amtOther at 0.
            double.TryParse(tbAmtOther.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out amtOther);
            // Read as hex digits, so "09" gives 9 and "20" gives 32; text that does not parse
            // leaves type at 0.
            int.TryParse(tbType.Text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out type);
            // Decimal seconds; only text that does not parse falls back to 30, so 0 or a negative
            // number is passed on as typed.
            if (!int.TryParse(tbTimeout.Text, out timeout))
                timeout = 30;

            // The tag box is passed as the bytes of its hex text; the amounts go on as doubles,
            // and the handler does not scale them to minor units.
            RETURN_CODE rt = IDT_UniPayI_V.SharedController.emv_startTransaction(amount, amtOther, 2, type, timeout, Common.getByteArray(tbTags.Text), false);
            if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                tbOutput.AppendText("Start EMV Transaction Successful\r\n");
            }
            else
            {
                tbOutput.AppendText("Start EMV Transaction failed Error Code: 0x" + String.Format("{0:X}", (UInt16)rt) + ": " + errorCode.getErrorString(rt) + "\r\n");
                checkLastExtendedErrorCode();
            }
        }
        private void btnEMVAuthenticate_Click(object sender, EventArgs e)
        {
            // Takes no input from the window; the single argument is passed as null.
            RETURN_CODE rt = IDT_UniPayI_V.SharedController.emv_authenticateTransaction(null);
            if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                tbOutput.AppendText("Authenticate EMV Transaction Successful\r\n");
            }
            else
            {
                tbOutput.AppendText("Authenticate EMV Transaction failed Error Code: 0x" + String.Format("{0:X}", (UInt16)rt) + ": " + errorCode.getErrorString(rt) + "\r\n");
                checkLastExtendedErrorCode();
            }
        }
        private void btnEMVComplete_Click(object sender, EventArgs e)
        {
            // The authorisation response code (tag 8A) is text, e.g. "00" for approved.
            byte[] authCode = tbAuthCode.Text.Length > 0 ? Encoding.ASCII.GetBytes(tbAuthCode.Text) : null;
            RETURN_CODE rt = IDT_UniPayI_V.SharedController.emv_completeTransaction(false, authCode, null, null, null);
            if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                tbOutput.AppendText("Complete EMV Transaction Successful\r\n");
            }
            else
            {
                tbOutput.AppendText("Complete EMV Transaction failed Error Code: 0x" + String.Format("{0:X}", (UInt16)rt) + ": " + errorCode.getErrorString(rt) + "\r\n");
                checkLastExtendedErrorCode();
            }
        }
        private void btnCancelTransaction_Click(object sender, EventArgs e)
        {
            // Unlike the other handlers, this one calls IDT_Device.SharedController rather than
            // IDT_UniPayI_V.SharedController; only the message text names EMV.
            RETURN_CODE rt = IDT_Device.SharedController.device_cancelTransaction();
            if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                tbOutput.AppendText("Cancel EMV Transaction Successful\r\n");
            }
            else
            {
                tbOutput.AppendText("Cancel EMV Transaction failed Error Code: 0x" + String.Format("{0:X}", (UInt16)rt) + ": " + errorCode.getErrorString(rt) + "\r\n");
                checkLastExtendedErrorCode();
            }
        }
        private void btnRetrieveTransactionResult_Click(object sender, EventArgs e)
        {
            IDTTransactionData result = null;
            // The tag list is the hex in tbRetrieveTags. On success, result is used without a null
            // check.
            RETURN_CODE rt = IDT_UniPayI_V.SharedController.emv_retrieveTransactionResult(Common.getByteArray(tbRetrieveTags.Text), ref result);
            if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                // emv_rawData is shown twice: once as one hex string here, and then as the values
                // that tlvToValues extracts from it.
                tbOutput.AppendText("Retrieve Tags Successful- TLV: " + Common.getHexStringFromBytes(result.emv_rawData) + "\r\n");
                tbOutput.AppendText(tlvToValues(result.emv_rawData));
            }
            else
            {
                tbOutput.AppendText("Retrieve Tags failed Error Code: 0x" + String.Format("{0:X}", (UInt16)rt) + ": " + errorCode.getErrorString(rt) + "\r\n");
                checkLastExtendedErrorCode();
            }
        }
        private void btnRetrieveAid_Click(object sender, EventArgs e)
        {
            byte[] tlv = null;
            // The AID name box is hex, so "A0000000031010" is sent as 7 bytes; the TLV that comes
            // back is printed raw and then through tlvToValues.
            RETURN_CODE rt = IDT_UniPayI_V.SharedController.emv_retrieveApplicationData(Common.getByteArray(tbAIDName.Text), ref tlv);
            if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                tbOutput.AppendText("Retrieve AID Successful- TLV: " + Common.getHexStringFromBytes(tlv) + "\r\n");
                tbOutput.AppendText(tlvToValues(tlv));
            }
            else
            {
                tbOutput.AppendText("Retrieve AID failed Error Code: 0x" + String.Format("{0:X}", (UInt16)rt) + ": " + errorCode.getErrorString(rt) + "\r\n");
                checkLastExtendedErrorCode();
            }
        }
        private void btnRemoveAid_Click(object sender, EventArgs e)
        {
            // Uses the same hex name box as Retrieve AID; the success line echoes the box text as
            // typed, not the bytes that were sent.
            RETURN_CODE rt = IDT_UniPayI_V.SharedController.emv_removeApplicationData(Common.getByteArray(tbAIDName.Text));
            if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                tbOutput.AppendText("Remove AID Successful: " + tbAIDName.Text + "\r\n");
            }
            else
            {
                tbOutput.AppendText("Remove AID failed Error Code: 0x" + String.Format("{0:X}", (UInt16)rt) + ": " + errorCode.getErrorString(rt) + "\r\n");
                checkLastExtendedErrorCode();
            }
        }
        private void btnListAid_Click(object sender, EventArgs e)
        {
            byte[][] list = null;
            // The list is filled through ref and read only when the call succeeds.
            RETURN_CODE rt = IDT_UniPayI_V.SharedController.emv_retrieveAIDList(ref list);
            if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                // The count is the number of byte arrays returned, and each AID is then printed as
                // hex on its own line.
                tbOutput.AppendText("List AID Successful: " + list.Length + " AID(s)\r\n");
                foreach (byte[] aid in list)
                    tbOutput.AppendText(Common.getHexStringFromBytes(aid) + "\r\n");
            }
            else
            {
                tbOutput.AppendText("List AID failed Error Code: 0x" + String.Format("{0:X}", (UInt16)rt) + ": " + errorCode.getErrorString(rt) + "\r\n");
                checkLastExtendedErrorCode();
            }
        }
        private void btnSaveAID_Click(object sender, EventArgs e)
        {
            // Both boxes are hex: the name is the AID and the value is its TLV, in the layout of
            // the defaultAIDs entries.
            RETURN_CODE rt = IDT_UniPayI_V.SharedController.emv_setApplicationData(Common.getByteArray(tbAIDName.Text), Common.getByteArray(tbAIDValue.Text));
            if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                tbOutput.AppendText("Save AID Successful: " + tbAIDName.Text + "\r\n");
            }
            else
            {
                tbOutput.AppendText("Save AID failed Error Code: 0x" + String.Format("{0:X}", (UInt16)rt) + ": " + errorCode.getErrorString(rt) + "\r\n");
                checkLastExtendedErrorCode();
            }
        }
        private void btnRemoveAids_Click(object sender, EventArgs e)
        {
            // Takes no input and removes the AIDs in a single call; its output follows the same
            // success and failure pattern.
            RETURN_CODE rt = IDT_UniPayI_V.SharedController.emv_removeAllApplicationData();
            if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                tbOutput.AppendText("Remove All AID Successful\r\n");
            }
            else
            {
                tbOutput.AppendText("Remove All AID failed Error Code: 0x" + String.Format("{0:X}", (UInt16)rt) + ": " + errorCode.getErrorString(rt) + "\r\n");
                checkLastExtendedErrorCode();
            }
        }
        private void btnDefaultAID_Click(object sender, EventArgs e)
        {
            // Each table entry is saved by its own call. A failure is reported and the loop moves
            // on, so some AIDs can end up stored while others are not.
            foreach (string[] aid in defaultAIDs)
            {
                RETURN_CODE rt = IDT_UniPayI_V.SharedController.emv_setApplicationData(Common.getByteArray(aid[0]), Common.getByteArray(aid[1]));
                if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                {
                    // aid[0] is the table's hex string, so the line names the AID as it is written
                    // in defaultAIDs.
                    tbOutput.AppendText("Load Default AID Successful: " + aid[0] + "\r\n");
                }
                else
                {
                    tbOutput.AppendText("Load Default AID " + aid[0] + " failed Error Code: 0x" + String.Format("{0:X}", (UInt16)rt) + ": " + errorCode.getErrorString(rt) + "\r\n");
                    checkLastExtendedErrorCode();
                }
            }
        }
        private void btnRetriveTerm_Click(object sender, EventArgs e)
        {
            byte[] tlv = null;
            // Terminal data comes back as one TLV block, shown raw and then through tlvToValues.
            RETURN_CODE rt = IDT_UniPayI_V.SharedController.emv_retrieveTerminalData(ref tlv);
            if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                tbOutput.AppendText("Retrieve Terminal Data Successful- TLV: " + Common.getHexStringFromBytes(tlv) + "\r\n");
                tbOutput.AppendText(tlvToValues(tlv));
            }
            else
            {
                tbOutput.AppendText("Retrieve Terminal Data failed Error Code: 0x" + String.Format("{0:X}", (UInt16)rt) + ": " + errorCode.getErrorString(rt) + "\r\n");
                checkLastExtendedErrorCode();
            }
        }
        private void btnSaveTerm_Click(object sender, EventArgs e)
        {
            // The whole tbTerm box is sent as one hex TLV block in a single call.
            RETURN_CODE rt = IDT_UniPayI_V.SharedController.emv_setTerminalData(Common.getByteArray(tbTerm.Text));
            if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                tbOutput.AppendText("Save Terminal Data Successful\r\n");
            }
            else
            {
                tbOutput.AppendText("Save Terminal Data failed Error Code: 0x" + String.Format("{0:X}", (UInt16)rt) + ": " + errorCode.getErrorString(rt) + "\r\n");
                checkLastExtendedErrorCode();
            }
        }
        private void btnRetrieveCAPK_Click(object sender, EventArgs e)
        {
            // The CAPK box holds the RID and the key index, e.g. A00000000392.
            byte[] key = null;
            // On success the returned key bytes are printed as hex only, with no tlvToValues pass.
            RETURN_CODE rt = IDT_UniPayI_V.SharedController.emv_retrieveCAPK(Common.getByteArray(tbCAPK.Text), ref key);
            if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                tbOutput.AppendText("Retrieve CAPK Successful: " + Common.getHexStringFromBytes(key) + "\r\n");
            }
            else
            {
                tbOutput.AppendText("Retrieve CAPK failed Error Code: 0x" + String.Format("{0:X}", (UInt16)rt) + ": " + errorCode.getErrorString(rt) + "\r\n");
                checkLastExtendedErrorCode();
            }
        }
        private void btnRemoveCAPK_Click(object sender, EventArgs e)
        {
            RETURN_CODE rt = IDT_UniPayI_V.SharedController.emv_removeCAPK(Common.getByteArray(tbCAPK.Text));
            if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                tbOutput.AppendText("Remove CAPK Successful: " + tbCAPK.Text + "\r\n");
            }
            else
            {
                tbOutput.AppendText("Remove CAPK failed Error Code: 0x" + String.Format("{0:X}", (UInt16)rt) + ": " + errorCode.getErrorString(rt) + "\r\n");
                checkLastExtendedErrorCode();
            }
        }
        private void btnListCAPK_Click(object sender, EventArgs e)
        {
            // The list holds the RID and index of each key, 6 bytes each.
            byte[] keys = null;
            RETURN_CODE rt = IDT_UniPayI_V.SharedController.emv_retrieveCAPKList(ref keys);
            if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                // Integer division by the 6-byte entry size: 12 bytes give 2, and 13 bytes also
                // give 2, because a trailing partial entry is neither counted nor printed.
                tbOutput.AppendText("List CAPK Successful: " + keys.Length / 6 + " CAPK(s)\r\n");
                // The whole list is converted once, and the loop then cuts entries out of the
                // string.
                string hex = Common.getHexStringFromBytes(keys);
                // Each byte takes two hex characters, so entry i starts at character i * 2 and
                // spans 12 characters; for i = 6 that is characters 12 to 23.
                for (int i = 0; i + 6 <= keys.Length; i += 6)
                    tbOutput.AppendText(hex.Substring(i * 2, 12) + "\r\n");
            }
            else
            {
                tbOutput.AppendText("List CAPK failed Error Code: 0x" + String.Format("{0:X}", (UInt16)rt) + ": " + errorCode.getErrorString(rt) + "\r\n");
                checkLastExtendedErrorCode();
            }
        }
        private void btnSaveCAPK_Click(object sender, EventArgs e)
        {
            // The box holds a full record in the layout described at defaultCAPKs, sent as one
            // byte array.
            RETURN_CODE rt = IDT_UniPayI_V.SharedController.emv_setCAPK(Common.getByteArray(tbCAPK.Text));
            if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                tbOutput.AppendText("Save CAPK Successful\r\n");
            }
            else
            {
                tbOutput.AppendText("Save CAPK failed Error Code: 0x" + String.Format("{0:X}", (UInt16)rt) + ": " + errorCode.getErrorString(rt) + "\r\n");
                checkLastExtendedErrorCode();
            }
        }
        private void btnRemoveAllCAPK_Click(object sender, EventArgs e)
        {
            RETURN_CODE rt = IDT_UniPayI_V.SharedController.emv_removeAllCAPK();
            if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                tbOutput.AppendText("Remove All CAPK Successful\r\n");
            }
            else
            {
                tbOutput.AppendText("Remove All CAPK failed Error Code: 0x" + String.Format("{0:X}", (UInt16)rt) + ": " + errorCode.getErrorString(rt) + "\r\n");
                checkLastExtendedErrorCode();
            }
        }
        private void btnLoadDefaultCAPK_Click(object sender, EventArgs e)
        {
            // Each key record is saved by its own call; a failure is reported and the loop
            // continues with the next record.
            foreach (string key in defaultCAPKs)
            {
                RETURN_CODE rt = IDT_UniPayI_V.SharedController.emv_setCAPK(Common.getByteArray(key));
                if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                {
                    // The first 12 hex characters are the record's first 6 bytes, the RID and
                    // index, which are the same 6 bytes that List CAPK prints for each key.
                    tbOutput.AppendText("Load Default CAPK Successful: " + key.Substring(0, 12) + "\r\n");
                }
                else
                {
                    tbOutput.AppendText("Load Default CAPK " + key.Substring(0, 12) + " failed Error Code: 0x" + String.Format("{0:X}", (UInt16)rt) + ": " + errorCode.getErrorString(rt) + "\r\n");
                    checkLastExtendedErrorCode();
                }
            }
        }
        private void btnRemoveCRL_Click(object sender, EventArgs e)
        {
            // The CRL box holds entries of 9 bytes: RID, CAPK index, certificate serial number.
            RETURN_CODE rt = IDT_UniPayI_V.SharedController.emv_removeCRL(Common.getByteArray(tbCRL.Text));
            if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                tbOutput.AppendText("Remove CRL Successful\r\n");
            }
            else
            {
                tbOutput.AppendText("Remove CRL failed Error Code: 0x" + String.Format("{0:X}", (UInt16)rt) + ": " + errorCode.getErrorString(rt) + "\r\n");
                checkLastExtendedErrorCode();
            }
        }
        private void btnListCRL_Click(object sender, EventArgs e)
        {
            byte[] list = null;
            // The list is filled through ref and is read only when the call succeeds.
            RETURN_CODE rt = IDT_UniPayI_V.SharedController.emv_retrieveCRLList(ref list);
            if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                // Integer division by the 9-byte entry size: 27 bytes give 3 entries, and each is
                // printed as 18 hex characters starting at character i * 2.
                tbOutput.AppendText("List CRL Successful: " + list.Length / 9 + " entries\r\n");
                string hex = Common.getHexStringFromBytes(list);
                for (int i = 0; i + 9 <= list.Length; i += 9)
                    tbOutput.AppendText(hex.Substring(i * 2, 18) + "\r\n");
            }
            else
            {
                tbOutput.AppendText("List CRL failed Error Code: 0x" + String.Format("{0:X}", (UInt16)rt) + ": " + errorCode.getErrorString(rt) + "\r\n");
                checkLastExtendedErrorCode();
            }
        }
        private void btnSaveCRL_Click(object sender, EventArgs e)
        {
            // As with Remove CRL, the box is sent as one byte array made of 9-byte entries.
            RETURN_CODE rt = IDT_UniPayI_V.SharedController.emv_setCRL(Common.getByteArray(tbCRL.Text));
            if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                tbOutput.AppendText("Save CRL Successful\r\n");
            }
            else
            {
                tbOutput.AppendText("Save CRL failed Error Code: 0x" + String.Format("{0:X}", (UInt16)rt) + ": " + errorCode.getErrorString(rt) + "\r\n");
                checkLastExtendedErrorCode();
            }
        }
        private void btnRemoveAllCRL_Click(object sender, EventArgs e)
        {
            // Takes no input and makes a single call; its output follows the same success and
            // failure pattern as the handlers above.
            RETURN_CODE rt = IDT_UniPayI_V.SharedController.emv_removeAllCRL();
            if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                tbOutput.AppendText("Remove All CRL Successful\r\n");
            }
            else
            {
                tbOutput.AppendText("Remove All CRL failed Error Code: 0x" + String.Format("{0:X}", (UInt16)rt) + ": " + errorCode.getErrorString(rt) + "\r\n");
                checkLastExtendedErrorCode();
            }
        }
    }
}
