/*
 * Wraps each smart-card (ICC) operation of the reader as one static method that returns a
 * RETURN_CODE. Most methods follow the same path: build a command frame with Common.grsiP2Command,
 * send it with IDTechComm.sendCommand, check the reply's status bytes, then copy fields out of the
 * reply into ref parameters. Two reply styles are parsed. Power and APDU calls read a zero status
 * byte, which may sit after a three-byte prefix. Settings calls expect 0xFF in the first byte and
 * map a 0x26 error reply to a RETURN_CODE built from its bytes 2 and 3. The status queries send
 * through the comm object's insertCommand while it is listening for EMV, and
 * icc_setReadingCharacteristics updates that comm object's burst and auto-poll flags and restarts
 * its listening.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using IDTechSDK;

namespace UniPayI_V_icc
{
    /// <summary>
    /// Holds only static methods and declares no fields, so all shared state lives in Profile,
    /// IDT_Device and the comm object they return.
    /// </summary>
    class IDTech_icc
    {
        /// <summary>
        /// The constructor does nothing, since every method is static.
        /// </summary>
        public IDTech_icc()
        {
        }

        /// <summary>
        /// Returns the product name and file version of the executing assembly, read from its file
        /// on disk, as "Name vVersion".
        /// </summary>
        public static string DLL_Version()
        {
            // The version info is read twice, once for each field, from the same assembly
            // location.
            string product = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductName;
            string version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
            return string.Format("{0} v{1}", product, version);
        }

        /// <summary>
        /// Powers on the card and, on success, replaces ATR with the answer-to-reset bytes taken
        /// from the reply.
        /// </summary>
        public static RETURN_CODE icc_powerOnICC(ref byte[] ATR, byte interfaces)
        {
            byte[] response = new byte[0];
            byte[] data = new byte[0];
            // The payload is six bytes long; the first five stay zero and only the last carries
            // the interfaces argument.
            byte[] custData = new byte[6];
            custData[5] = interfaces;

            data = Common.grsiP2Command(0x2F, 0x01, custData);
            // A frame shorter than three bytes means the command could not be built, so nothing is
            // sent.
            if (data.Length < 3)
            {
                return RETURN_CODE.PARAM_ERR;
            }

            RETURN_CODE rt = IDTechSDK.IDTechComm.sendCommand(data, ref response, Profile.isEmvVas(), "");
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }

            // A reply of a single zero byte is treated as a general error before any offset or
            // status parsing.
            if ((response.Length == 1) && (response[0] == 0))
            {
                // unknown err (not possible for returned err to be 0)
                return RETURN_CODE.GEN_ERR;
            }

            // When the reply is longer than three bytes and byte 0 or byte 3 equals
            // IDG_COMMAND_MAGIC_CHAR, the fields start three bytes later; otherwise they start at
            // index 0.
            int offset = 0;
            if (response.Length > 3)
            {
                if( (response[0] == IDTechSDK.Common.IDG_COMMAND_MAGIC_CHAR) ||	// NEW or Procced response
                    (response[3] == IDTechSDK.Common.IDG_COMMAND_MAGIC_CHAR) )	// supports custom cmd over IDG connection also
                {
                    offset = 3;
                }
            }

            // A nonzero status byte ends the call, and the two bytes after it are mapped to a
            // RETURN_CODE by Common.getIDGError.
            if (response[0 + offset] != 0x00)
            {
                return Common.getIDGError(response[1 + offset], response[2 + offset]);
            }

            // The ATR length is a big-endian pair at offset+3 and offset+4; for example 0x00,0x0B
            // gives 11 bytes, copied from index 5+offset. Array.Copy throws if the reply holds
            // fewer bytes than that length claims.
            ATR = new byte[(response[3 + offset] * 256) + response[4 + offset]];
            Array.Copy(response, 5 + offset, ATR, 0, ATR.Length);

            return rt;
        }

        /// <summary>
        /// Queries the reading-characteristics setting and, for a five-byte reply, returns byte 2
        /// as a one-character string in mode.
        /// </summary>
        public static RETURN_CODE icc_getReadingCharacteristics(ref string mode)
        {
            byte[] response = new byte[0];
            byte[] data = new byte[0];

            data = Common.grsiP2Command(0x34, 0x15, new byte[0]);
            if (data.Length < 3)
            {
                return RETURN_CODE.PARAM_ERR;
            }

            RETURN_CODE rt = IDTechSDK.IDTechComm.sendCommand(data, ref response, Profile.isEmvVas(), "");
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }

            // This is the shared settings-reply check: only a reply starting with 0xFF and at
            // least three bytes long counts as success.
            if ((response[0] != 0xFF) || (response.Length < 3))
            {
                // A five- or six-byte reply starting with 0x26 carries an error code as a
                // big-endian pair in bytes 2 and 3; for example 0x01,0x02 becomes RETURN_CODE 258.
                if(response.Length == 5 || response.Length == 6)
                {
                    if(response[0] == 0x26)
                    {
                        return (RETURN_CODE)((response[2] << 8) + response[3]);
                    }
                }

                return RETURN_CODE.GEN_ERR;
            }

            // valid response
            if (response.Length == 5)
            {
                char[] charArray = new char[1];
                charArray[0] = (char)response[2];
                mode = new string(charArray);
            }
            
            return rt;
        }

        /// <summary>
        /// Sets the reading characteristic to 0, 1 or 2 on the device, then updates the comm
        /// object's burst and auto-poll flags to match.
        /// </summary>
        public static RETURN_CODE icc_setReadingCharacteristics(int mode)
        {
            // Values outside 0 to 2 are rejected before anything is sent.
            if (mode < 0 || mode > 2)
            {
                return RETURN_CODE.PARAM_ERR;
            }

            byte[] response = new byte[0];
            byte[] data = new byte[0];

            data = Common.grsiP2Command(0x35, 0x15, new byte[] { (byte)mode });
            if (data.Length < 3)
            {
                return RETURN_CODE.PARAM_ERR;
            }

            RETURN_CODE rt = IDTechSDK.IDTechComm.sendCommand(data, ref response, Profile.isEmvVas(), "");
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }

            // Unlike the getters, this check looks only at the first byte and not at the reply
            // length.
            if (response[0] != 0xFF)
            {
                if (response.Length == 5 || response.Length == 6)
                {
                    if (response[0] == 0x26)
                    {
                        return (RETURN_CODE)((response[2] << 8) + response[3]);
                    }
                }

                return RETURN_CODE.GEN_ERR;
            }

            // Mode 0 clears both burstMode and autoPoll; modes 1 and 2 set both.
            bool burstMode = true;
            bool autoPoll = true;

            if (mode == 0x00)
            {
                burstMode = false;
                autoPoll = false;
            }

            // The comm object is looked up by the current device and connection type, and the
            // flags are written only if one is found.
            IDTechComm comm = Profile.getComm(
                        IDT_Device.getDeviceType(),
                        IDT_Device.getConnectionType(),
                        "");

            if (null != comm)
            {
                comm.burstMode = burstMode;
                comm.autoPoll = autoPoll;
            }

            // Pausing and then resuming makes the listener start again with the new flags.
            Profile.pauseListen(comm); // Restart listening
            Profile.resumeListen(comm);

            return rt;
        }

        /// <summary>
        /// Powers off the card and returns only the status; the payload passed to grsiP2Command is
        /// Common.getByteArray("2").
        /// </summary>
        public static RETURN_CODE icc_powerOffICC()
        {
            byte[] response = new byte[0];
            byte[] data = new byte[0];

            data = Common.grsiP2Command(0x30, 0x00, Common.getByteArray("2"));
            if (data.Length < 3)
            {
                return RETURN_CODE.PARAM_ERR;
            }

            RETURN_CODE rt = IDTechSDK.IDTechComm.sendCommand(data, ref response, Profile.isEmvVas(), "");
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }

            // The single-zero-byte rule, the three-byte offset rule and the status check match
            // icc_powerOnICC.
            if ((response.Length == 1) && (response[0] == 0))
            {
                return RETURN_CODE.GEN_ERR;
            }

            int offset = 0;
            if (response.Length > 3)
            {
                if( (response[0] == IDTechSDK.Common.IDG_COMMAND_MAGIC_CHAR) ||	// NEW
                    (response[3] == IDTechSDK.Common.IDG_COMMAND_MAGIC_CHAR ) )	// supports custom cmd over IDG connection also
                {
                    offset = 3;
                }
            }
            if (response[0 + offset] != 0x00)
            {
                return Common.getIDGError(response[1 + offset], response[2 + offset]);
            }

            return rt;
        }

        
         /// <summary>
         /// Sends a status query and returns the status code of the reply.
         /// </summary>
         public static RETURN_CODE icc_getICCStatus(ref byte[] status, ref byte[] atr)
         {
            byte[] response = new byte[0];
            byte[] data = new byte[0];

            data = Common.grsiP2Command(0x35, 0x01, new byte[0]);
            if (data.Length < 3)
            {
                return RETURN_CODE.PARAM_ERR;
            }

            // CFG_CASE_UNHANDLED is only a starting value; one of the two branches below always
            // replaces it.
            RETURN_CODE rt = RETURN_CODE.CFG_CASE_UNHANDLED;
					
			// While the comm object is listening for EMV, the command goes through its
			// insertCommand instead of the static sendCommand.
			if (Profile.getComm(IDT_Device._deviceType, IDT_Device._connectionType, "").isListeningForEMV())
            {
                rt = Profile.getComm(IDT_Device._deviceType, IDT_Device._connectionType, "").insertCommand(data, ref response, Profile.isEmvVas());
            }
            else
			{
                rt = IDTechSDK.IDTechComm.sendCommand(data, ref response, Profile.isEmvVas(), "");
			}
			
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }

            // The reply is judged by the same 0xFF and 0x26 rules as the settings calls.
            if (response[0] != 0xFF || response.Length < 3)
            {
                if(response.Length == 5 || response.Length == 6)
                {
                    if(response[0] == 0x26)
                    {
                        return (RETURN_CODE)((response[2] << 8) + response[3]);
                    }
                }

                return RETURN_CODE.GEN_ERR;
            }
            return rt;
        }
         

        /// <summary>
        /// Queries the reader status with payload byte 0x33 and returns the status byte in status.
        /// </summary>
        public static RETURN_CODE icc_getICCReaderStatus(ref byte status)
        {
            byte[] response = new byte[0];
            byte[] data = new byte[0];

            byte[] custData = new byte[1];
            custData[0] = 0x33;
            data = Common.grsiP2Command(0x35, 0x04, custData);
            if (data.Length < 3)
            {
                return RETURN_CODE.PARAM_ERR;
            }

            RETURN_CODE rt = RETURN_CODE.CFG_CASE_UNHANDLED;
					
			// The command is routed the same way as in icc_getICCStatus, depending on whether the
			// comm object is listening for EMV.
			if (Profile.getComm(IDT_Device._deviceType, IDT_Device._connectionType, "").isListeningForEMV())
            {
                rt = Profile.getComm(IDT_Device._deviceType, IDT_Device._connectionType, "").insertCommand(data, ref response, Profile.isEmvVas());
            }
            else
			{
                rt = IDTechSDK.IDTechComm.sendCommand(data, ref response, Profile.isEmvVas(), "");
			}
			
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }

            // A null reply maps to POINTER_ERR and an empty one to BUFFER_NULL, so these two cases
            // stay apart from GEN_ERR.
            if (response == null)
            {
                return RETURN_CODE.POINTER_ERR;
            }

            if (response.Length == 0)
            {
                return RETURN_CODE.BUFFER_NULL;
            }

            // A reply shorter than three bytes, or exactly three bytes with byte 2 zero, is a
            // general error.
            if ((response.Length == 3 && response[2] == 0x00) || response.Length < 3)
            {
                return RETURN_CODE.GEN_ERR;
            }

            // A nonzero byte at index 5 marks a device error, and bytes 6 and 7 then hold the IDG
            // error pair; a reply too short to hold the pair is a general error.
            if (response.Length > 5 && response[5] != 0)
            {
                return response.Length > 7 ? Common.getIDGError(response[6], response[7]) : RETURN_CODE.GEN_ERR;
            }

            // The status byte is read from index 8 only when the reply is long enough; a shorter
            // successful reply leaves status unchanged.
            if(response.Length > 8)
            {
                status = response[8];
            }

            return rt;
        }

        /// <summary>
        /// Sends one APDU to the card and returns the card's reply bytes in reData.
        /// </summary>
        public static RETURN_CODE icc_exchangeAPDU(String c_APDU, ref byte[] reData)
        {
            byte[] response = new byte[0];
            byte[] data = new byte[0];

            // The APDU string is prefixed with "2" before Common.getByteArray turns it into the
            // payload.
            data = Common.grsiP2Command(0x36, 0x00, Common.getByteArray("2" + c_APDU));
            if (data.Length < 3)
            {
                return RETURN_CODE.PARAM_ERR;
            }

            RETURN_CODE rt = IDTechSDK.IDTechComm.sendCommand(data, ref response, Profile.isEmvVas(), "");
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }

            if ((response.Length == 1) && (response[0] == 0))
            {
                return RETURN_CODE.GEN_ERR;
            }

            // The offset rule matches icc_powerOnICC, and the status byte is checked the same way.
            int offset = 0;
            if (response.Length > 3)
            {
                if( (response[0] == IDTechSDK.Common.IDG_COMMAND_MAGIC_CHAR) ||	// NEW
                    (response[3] == IDTechSDK.Common.IDG_COMMAND_MAGIC_CHAR ) )	// supports custom cmd over IDG connection also
                {
                    offset = 3;
                }
            }

            if (response[0 + offset] != 0x00)
            {
                return Common.getIDGError(response[1 + offset], response[2 + offset]);
            }
            // The data starts four bytes past the offset and runs to the end; for example, a
            // 12-byte reply with offset 3 gives 5 bytes copied from index 7.
            reData = new byte[response.Length - (4 + offset)];
            Array.Copy(response, 4 + offset, reData, 0, reData.Length);

            return rt;
        }

        /// <summary>
        /// Passes an APDU exchange to sendCommand and returns the whole reply in reData when it
        /// succeeds.
        /// </summary>
        public static RETURN_CODE icc_exchangeEncryptedAPDU(String c_APDU, ref byte[] reData)
        {
            byte[] response = new byte[0];
            byte[] data = new byte[0];

            if (data.Length < 3)
            {
                return RETURN_CODE.PARAM_ERR;
            }

            RETURN_CODE rt = IDTechSDK.IDTechComm.sendCommand(data, ref response, Profile.isEmvVas(), "");
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }

            // Here success is a reply starting with 0x06, not 0xFF; the 0x26 error pair is read
            // the same way as elsewhere.
            if (response[0] != 0x06)
            {
                if (response.Length == 5 || response.Length == 6)
                {
                    if (response[0] == 0x26)
                    {
                        return (RETURN_CODE)((response[2] << 8) + response[3]);
                    }
                }

                return RETURN_CODE.GEN_ERR;
            }

            reData = response;

            return rt;
        }

        /// <summary>
        /// Reads the KSN and returns it at the front of a 20-byte array.
        /// </summary>
        public static RETURN_CODE icc_getAPDU_KSN(ref byte[] ksn)
        {
            byte[] response = new byte[0];
            byte[] data = new byte[0];

            data = Common.grsiP2Command(0x36, 0x01, new byte[0]);
            if (data.Length < 3)
            {
                return RETURN_CODE.PARAM_ERR;
            }

            RETURN_CODE rt = IDTechSDK.IDTechComm.sendCommand(data, ref response, Profile.isEmvVas(), "");
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }

            if (response[0] != 0xFF || response.Length < 3)
            {
                if(response.Length == 5 || response.Length == 6)
                {
                    if(response[0] == 0x26)
                    {
                        return (RETURN_CODE)((response[2] << 8) + response[3]);
                    }
                }

                return RETURN_CODE.GEN_ERR;
            }

            int len = response.Length;
            // ksn is replaced with a zeroed 20-byte array before the length check, so the caller's
            // array is replaced even when KSN_ERR is returned.
            ksn = new byte[20];

            // The reply must be exactly 15 bytes: a five-byte header and ten KSN bytes.
            if ((len - 5) != 10)
            {
                return RETURN_CODE.KSN_ERR;
            }

            // The 10 KSN bytes at response indexes 5 to 14 are copied into ksn indexes 0 to 9.
            // Indexes 10 to 19 stay zero.
            for (int j = 5; j < len; j = j + 1)
            {
                ksn[j - 5] = response[j];
            }

            return rt;
        }

        /// <summary>
        /// Reads the expiry-date option and hands back the whole reply, header included, in reData.
        /// </summary>
        public static RETURN_CODE icc_getExpiryDateOption(ref byte[] reData)
        {
            byte[] response = new byte[0];
            byte[] data = new byte[0];

            data = Common.grsiP2Command(0x34, 0x01, new byte[0]);
            if (data.Length < 3)
            {
                return RETURN_CODE.PARAM_ERR;
            }

            RETURN_CODE rt = IDTechSDK.IDTechComm.sendCommand(data, ref response, Profile.isEmvVas(), "");
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }

            // Only the first byte is checked, so any reply starting with 0xFF is returned as is.
            if (response[0] != 0xFF)
            {
                if(response.Length == 5 || response.Length == 6)
                {
                    if(response[0] == 0x26)
                    {
                        return (RETURN_CODE)((response[2] << 8) + response[3]);
                    }
                }

                return RETURN_CODE.GEN_ERR;
            }

            reData = response;
            return rt;
        }

        /// <summary>
        /// Configures the reader for ICC DUKPT Traditional or AES
        /// </summary>
        /// <param name="encryption">ICC DUKPT encryption algorithm (AES:0x01 or Traditional:0x00)</param>
        /// <returns>RETURN_CODE of the operation.</returns>
        public static RETURN_CODE icc_setKeyTypeForICCDUKPT(byte encryption)
        {
            byte[] response = new byte[0];
            byte[] data = new byte[0];

            // Any value other than 0x00 or 0x01 returns BAD_ARGUMENT_USED before a command is
            // built.
            if (encryption != 0x00 && encryption != 0x01)
            {
                return RETURN_CODE.BAD_ARGUMENT_USED;
            }

            data = Common.grsiP2Command(0x38, 0x00, new byte[] { encryption });
            if (data.Length < 3)
            {
                return RETURN_CODE.PARAM_ERR;
            }

            RETURN_CODE rt = IDTechSDK.IDTechComm.sendCommand(data, ref response, Profile.isEmvVas(), "");
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }

            if (response[0] != 0xFF)
            {
                if(response.Length == 5 || response.Length == 6)
                {
                    if(response[0] == 0x26)
                    {
                        return (RETURN_CODE)((response[2] << 8) + response[3]);
                    }
                }

                return RETURN_CODE.GEN_ERR;
            }

            return rt;
        }

        /// <summary>
        /// Gets the ICC DUKPT encryption algorithm
        /// </summary>
        /// <param name="type">Variable to be pass-by-reference holding ICC DUKPT encryption algorithm</param>
        /// <returns>RETURN_CODE of the operation.</returns>
        public static RETURN_CODE icc_getKeyTypeForICCDUKPT(ref byte type)
        {
            byte[] response = new byte[0];
            byte[] data = new byte[0];

            data = Common.grsiP2Command(0x36, 0x06, new byte[0]);
            if (data.Length < 3)
            {
                return RETURN_CODE.PARAM_ERR;
            }

            RETURN_CODE rt = IDTechSDK.IDTechComm.sendCommand(data, ref response, Profile.isEmvVas(), "");
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }

            if (response[0] != 0xFF || response.Length < 3)
            {
                if(response.Length == 5 || response.Length == 6)
                {
                    if(response[0] == 0x26)
                    {
                        return (RETURN_CODE)((response[2] << 8) + response[3]);
                    }
                }

                return RETURN_CODE.GEN_ERR;
            }

            // The algorithm byte is read from index 5 of the reply.
            type = response[5];

            return rt;
        }

        /// <summary>
        /// Gets the ICC DUKPT format
        /// </summary>
        /// <param name="format">Variable to be pass-by-reference holding ICC DUKPT format</param>
        /// <returns>RETURN_CODE of the operation.</returns>
        public static RETURN_CODE icc_getKeyFormatForICCDUKPT(ref byte format)
        {
            byte[] response = new byte[0];
            byte[] data = new byte[0];

            data = Common.grsiP2Command(0x34, 0x06, new byte[0]);
            if (data.Length < 3)
            {
                return RETURN_CODE.PARAM_ERR;
            }

            RETURN_CODE rt = IDTechSDK.IDTechComm.sendCommand(data, ref response, Profile.isEmvVas(), "");
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }

            if (response[0] != 0xFF || response.Length < 3)
            {
                if(response.Length == 5 || response.Length == 6)
                {
                    if(response[0] == 0x26)
                    {
                        return (RETURN_CODE)((response[2] << 8) + response[3]);
                    }
                }

                return RETURN_CODE.GEN_ERR;
            }

            // The format byte is read from index 5, as in icc_getKeyTypeForICCDUKPT.
            format = response[5];

            return rt;
        }

        /// <summary>
        /// Configures the reader for ICC DUKPT Variant or TDES
        /// </summary>
        /// <param name="encryption">ICC DUKPT format (TDES:0x00 or AES:0x01)</param>
        /// <returns>RETURN_CODE of the operation.</returns>
        public static RETURN_CODE icc_setKeyFormatForICCDUKPT(byte encryption)
        {
            byte[] response = new byte[0];
            byte[] data = new byte[0];

            // The same 0x00 or 0x01 rule as icc_setKeyTypeForICCDUKPT applies here.
            if (encryption != 0x00 && encryption != 0x01)
            {
                return RETURN_CODE.BAD_ARGUMENT_USED;
            }

            data = Common.grsiP2Command(0x38, 0x06, new byte[] { encryption });
            if (data.Length < 3)
            {
                return RETURN_CODE.PARAM_ERR;
            }

            RETURN_CODE rt = IDTechSDK.IDTechComm.sendCommand(data, ref response, Profile.isEmvVas(), "");
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }

            if (response[0] != 0xFF)
            {
                if(response.Length == 5 || response.Length == 6)
                {
                    if(response[0] == 0x26)
                    {
                        return (RETURN_CODE)((response[2] << 8) + response[3]);
                    }
                }

                return RETURN_CODE.GEN_ERR;
            }

            return rt;
        }
        /// <summary>
        /// set PAN ID for use in CardData - "CALCULATE LRC"
        /// </summary>
        /// <param name="prePan">clear text data leading digits in card</param>
        /// <param name="postPan">clear text data trailing digits in card</param>
        /// <returns></returns>
        public static RETURN_CODE icc_setClearPANID(byte prePan, byte postPan)
        {
            byte[] response = new byte[0];
            byte[] data = new byte[0];

            // Both bytes are sent as given, with no range check.
            data = Common.grsiP2Command(0x35, 0x31, new byte[] {prePan, postPan});
            if (data.Length < 3)
            {
                return RETURN_CODE.PARAM_ERR;
            }

            RETURN_CODE rt = IDTechSDK.IDTechComm.sendCommand(data, ref response, Profile.isEmvVas(), "");
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }

            if (response[0] != 0xFF)
            {
                if(response.Length == 5 || response.Length == 6)
                {
                    if(response[0] == 0x26)
                    {
                        return (RETURN_CODE)((response[2] << 8) + response[3]);
                    }
                }

                return RETURN_CODE.GEN_ERR;
            }

            return rt;
        }
        /// <summary>
        /// Gets the return Clear Text PAN ID Prefix and Postfix
        /// </summary>
        /// <param name="prePan">clear text data leading digits</param>
        /// <param name="postPan">clear text data trailing digits</param>
        /// <returns></returns>
        public static RETURN_CODE icc_getClearPANID(ref byte prePan, ref byte postPan)
        {
            byte[] response = new byte[0];
            byte[] data = new byte[0];

            data = Common.grsiP2Command(0x34, 0x31, new byte[0]);
            if (data.Length < 3)
            {
                return RETURN_CODE.PARAM_ERR;
            }

            RETURN_CODE rt = IDTechSDK.IDTechComm.sendCommand(data, ref response, Profile.isEmvVas(), "");
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }

            if (response[0] != 0xFF || response.Length < 3)
            {
                if (response.Length == 5 || response.Length == 6)
                {
                    if (response[0] == 0x26)
                    {
                        return (RETURN_CODE)((response[2] << 8) + response[3]);
                    }
                }

                return RETURN_CODE.GEN_ERR;
            }

            // prePan is read four bytes from the end of the reply and postPan six bytes from the
            // end; for an 8-byte reply these are indexes 4 and 2.
            prePan = response[response.Length - 4];
            postPan = response[response.Length - 6];
            return rt;
        }

        /// <summary>
        /// turns on or off the return of the EMV SCR_INSERT (0x27)  and SCR_REMOVE (0x60) notificications
        /// </summary>
        /// <param name="turnOn">True to turn the notifications on</param>
        public static RETURN_CODE icc_setICCNotification(bool turnOn)
        {
            byte[] response = new byte[0];
            byte[] data = new byte[0];

            // Convert.ToByte maps true to 1 and false to 0, and that single byte is the payload.
            data = Common.grsiP2Command(0x34, 0x03, new byte[] { Convert.ToByte( turnOn ) } );
            if (data.Length < 3)
            {
                return RETURN_CODE.PARAM_ERR;
            }

            RETURN_CODE rt = IDTechSDK.IDTechComm.sendCommand(data, ref response, Profile.isEmvVas(), "");
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }

            if (response[0] != 0xFF)
            {
                if(response.Length == 5 || response.Length == 6)
                {
                    if(response[0] == 0x26)
                    {
                        return (RETURN_CODE)((response[2] << 8) + response[3]);
                    }
                }

                return RETURN_CODE.GEN_ERR;
            }

            return rt;
        }

        /// <summary>
        /// Sends its command with false as the third argument to sendCommand instead of
        /// Profile.isEmvVas(), and checks the reply with the 0xFF and 0x26 rules.
        /// </summary>
        public static RETURN_CODE icc_enable(bool withNotification)
        {
            byte[] response = new byte[0];
            byte[] data = new byte[0];

            if (data.Length < 3)
            {
                return RETURN_CODE.PARAM_ERR;
            }

            RETURN_CODE rt = IDTechSDK.IDTechComm.sendCommand(data, ref response, false, "");
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }

            // The reply rules match the other setters: 0xFF means success, and a five- or six-byte
            // 0x26 reply is decoded into an error code.
            if (response[0] != 0xFF)
            {
                if(response.Length == 5 || response.Length == 6)
                {
                    if(response[0] == 0x26)
                    {
                        return (RETURN_CODE)((response[2] << 8) + response[3]);
                    }
                }

                return RETURN_CODE.GEN_ERR;
            }

            return rt;
        }

        /// <summary>
        /// Mirrors icc_enable: false is passed instead of Profile.isEmvVas(), and the same reply
        /// rules apply.
        /// </summary>
        public static RETURN_CODE icc_disable()
        {
            byte[] response = new byte[0];
            byte[] data = new byte[0];

            if (data.Length < 3)
            {
                return RETURN_CODE.PARAM_ERR;
            }

            RETURN_CODE rt = IDTechSDK.IDTechComm.sendCommand(data, ref response, false, "");
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }

            if (response[0] != 0xFF)
            {
                if(response.Length == 5 || response.Length == 6)
                {
                    if(response[0] == 0x26)
                    {
                        return (RETURN_CODE)((response[2] << 8) + response[3]);
                    }
                }

                return RETURN_CODE.GEN_ERR;
            }

            return rt;
        }

        /// <summary>
        /// gets the status of the ICC EMV Insert Card (0x27) notification
        /// </summary>
        /// <param name="enabled">true = enabled; false = disabled</param>
        /// <param name="withNotification">true = notification enabled; false = disabled</param>
        /// <returns>RETURN_CODE of the operation.</returns>
        public static RETURN_CODE icc_getFunctionStatus(ref bool enabled, ref bool withNotification)
        {
            byte[] response = new byte[0];
            byte[] data = new byte[0];

            data = Common.grsiP2Command(0xE2, 0x01, new byte[0]);
            if (data.Length < 3)
            {
                return RETURN_CODE.PARAM_ERR;
            }

            RETURN_CODE rt = IDTechSDK.IDTechComm.sendCommand(data, ref response, Profile.isEmvVas(), "");
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }

            if (response[0] != 0xFF || response.Length < 3)
            {
                if(response.Length == 5 || response.Length == 6)
                {
                    if(response[0] == 0x26)
                    {
                        return (RETURN_CODE)((response[2] << 8) + response[3]);
                    }
                }

                return RETURN_CODE.GEN_ERR;
            }

            // Byte 4 picks the reply layout. Layout 1 sets only enabled from byte 5. Layout 2 also
            // reads withNotification from byte 9, and layouts 3 and 4 read it from byte 6. Any
            // other value leaves both ref arguments unchanged.
            byte status = response[4];
            if (status == 0x01)
            {
                enabled = response[5] == 0x01;
            }
            if (status == 0x02)
            {
                enabled = response[5] == 0x01;
                withNotification = response[9] == 0x01;
            }
            if (status == 0x03 || status == 0x04)
            {
                enabled = response[5] == 0x01;
                withNotification = response[6] == 0x01;
            }

            return rt;
        }
    }
}
