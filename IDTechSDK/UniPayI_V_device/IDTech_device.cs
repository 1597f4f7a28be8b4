/*
 * Sends device-level commands to the reader and checks the framed replies: setting and reading the
 * poll mode, sounding a beep, reading a module version, opening a session, and streaming a
 * firmware image. Each command frame is built with Common.grsiP2Command and sent through
 * IDTechComm.sendCommand, and a built frame shorter than 6 bytes is reported as INVALID_PARAMETERS
 * before anything is sent. device_setPollMode calls device_getPollMode first to decide whether to
 * wait after switching, then updates the autoPoll flag on the current comm profile.
 * updateFirmwareIDG splits the text image in firmwareFile into start, header, data and end blocks
 * by line prefix, sends them in that order between before-update and after-update commands, and
 * reports each stage through sendFirmwareUpdateCallback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using IDTechSDK;

namespace UniPayI_V_device
{
    partial class IDTech_device
    {
        #region Device Commands
        /* Device */

        ///<summary>
        /// This command sets the device poll mode. In poll mode PASSTHROUGH when a card is swiped the data will be immediately sent to the 
        /// host. In poll mode HOLD it is assumed the host reads the data from the reader when ready.
        /// Burst reader can be set to poll mode and burst mode, where the card is detected instantly, with faster transaction times using Audio or HID-USB.
        /// </summary>
        /// <returns>RETURN_CODE Result of the command</returns>
        public static RETURN_CODE device_setPollMode(byte mode)
        {
            // If device_getPollMode fails, its result code is overwritten below and oldMode keeps
            // this HOLD default, so a later switch to PASSTHROUGH still counts as a change and
            // waits.
            byte[] response = new byte[0];
            byte[] command = new byte[0];
            bool delay = false;
            byte oldMode = (byte)POLL_MODE.HOLD;

            //get old poll mode
            RETURN_CODE rt = device_getPollMode(ref oldMode);
            // delay is set only when the mode moves into PASSTHROUGH from HOLD, or out of
            // PASSTHROUGH to any other value; an old mode that is neither HOLD nor PASSTHROUGH
            // never triggers the wait when moving into PASSTHROUGH.
            if (mode == (byte)POLL_MODE.PASSTHROUGH)
            {
                if (oldMode == (byte)POLL_MODE.HOLD)
                {
                    delay = true;
                }
            }

            if (mode != (byte)POLL_MODE.PASSTHROUGH && oldMode == (byte)POLL_MODE.PASSTHROUGH)
            {
                delay = true;
            }
			
            // The payload is the single mode byte, and the subcommand byte is DeviceCommand ORed
            // with SetPollModeCmd.
            command = Common.grsiP2Command((byte)Vivopay_Protocol.DeviceCommand, (byte)(Vivopay_Protocol.DeviceCommand | Vivopay_Protocol.SetPollModeCmd), new byte[]{mode});
            
            if (command.Length < 6)
            {
                return RETURN_CODE.INVALID_PARAMETERS;
            }

            rt = IDTechComm.sendCommand(command, ref response, false, "");

            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }

            // A one-byte 0x00 reply is reported as a NAK before any status byte is read.
            if (response.Length == 1 && response[0] == 0x00)//return for device USB3_FF
            {    		
                return RETURN_CODE.DEVICE_RESPONSE_NAK;
            }

            // When either of the first two reply bytes is 0x02, every later field shifts by two,
            // so for a reply starting 0x02 the status byte is read from index 8 instead of 6.
            int offset = 0;
            if (response.Length > 1)
            {
                if (response[0] == 0x02 || response[1] == 0x02)
                {
                    offset = 2;
                }
            }
            // A nonzero status byte is turned into a RETURN_CODE by getIDGError, with byte 5
            // passed as the first argument.
            if (response != null && response.Length > 6 + offset && response[6 + offset] != 0x00)
            {
                return Common.getIDGError(response[5], response[6 + offset]);
            }

            //Set device values
            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), "");
            if (comm != null)
            {
                // In burst mode, a raw mode of 0x00 clears autoPoll and 0x02 sets it while the
                // listener is paused, and the method returns straight away, skipping the delay
                // below.
                if (comm.burstMode && comm.autoPoll && mode == 0x00)
                {
                    Profile.pauseListen(comm);

                    comm.autoPoll = false;

                    Profile.resumeListen(comm);
                    return rt;
                }
                else if (comm.burstMode && !comm.autoPoll && mode == 0x02)
                {
                    Profile.pauseListen(comm);

                    comm.autoPoll = true;

                    Profile.resumeListen(comm);
                    return rt;
                }
                else if (mode == (byte)POLL_MODE.HOLD)
                {
                    comm.autoPoll = false;
                }
                else
                {
                    comm.autoPoll = true;
                }

            }

            // The loop steps i by 2 up to 1000, so Common.pause(2) is called 500 times.
            if (delay)
            {
                for (int i = 0; i < 1000; i = i + 2)
                {
                    Common.pause(2);
                }
            }
            return rt;
        }

        ///<summary>
        /// This command gets the device poll mode. If in poll mode PASSTHROUGH when a card is swiped the data will be immediately sent to the 
        /// host. If in poll mode HOLD it is assumed the host reads the data from the reader when ready.
        /// Burst reader can be set to poll mode and burst mode, where the card is detected instantly, with faster transaction times using Audio or HID-USB.
        /// </summary>
        /// <returns>RETURN_CODE Result of the command</returns>
        public static RETURN_CODE device_getPollMode(ref byte mode)
        {
            byte[] response = new byte[0];
            byte[] command = new byte[0];
            // The get command carries no payload.
            command = Common.grsiP2Command((byte)Vivopay_Protocol.DeviceCommand, (byte)(Vivopay_Protocol.DeviceCommand | Vivopay_Protocol.GetPollModeCmd));
            
            if (command.Length < 6)
            {
                return RETURN_CODE.INVALID_PARAMETERS;
            }

            RETURN_CODE rt = IDTechComm.sendCommand(command, ref response, false, "");

            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }

            if (response.Length == 1 && response[0] == 0x00)//return for device USB3_FF
            {
                return RETURN_CODE.DEVICE_RESPONSE_NAK;
            }

            int offset = 0;
            if (response.Length > 1)
            {
                if (response[0] == 0x02 || response[1] == 0x02)
                {
                    offset = 2;
                }
            }
            // The reply must reach at least index 7+offset, because a failure reads its error code
            // from that byte.
            if (response.Length < 8 + offset)
            {
                return RETURN_CODE.INVALID_DATA_RETURNED;
            }

            if (response[6 + offset] != 0x00)
            {
                return Common.getIDGError(response[5], response[7 + offset]);
            }

            if (response.Length < 10 + offset)
            {
                return RETURN_CODE.INVALID_DATA_RETURNED;
            }

            // The payload length is big-endian in bytes 8+offset and 9+offset; for example 0x00,
            // 0x05 means 5 payload bytes starting at 10+offset, and a length that runs past the
            // reply is rejected.
            int dataLength = response[9 + offset] + response[8 + offset] * 256;
            if (dataLength > response.Length - (10 + offset))
            {
                return RETURN_CODE.INVALID_DATA_RETURNED;
            }

            byte[] data = new byte[dataLength];
            Array.Copy(response, 10 + offset, data, 0, data.Length);

            // The payload is parsed as TLV into a tag-to-hex-string map, and only the PCT tag is
            // used.
            Dictionary<string, string> dict = Common.processTLVUnencrypted(data);

            if (!dict.ContainsKey(TLV_Tags.PCT))
            {
                return RETURN_CODE.RETURN_CODE_DO_FAILURE;
            }

            string str = dict[TLV_Tags.PCT];

            // The PCT value must be exactly two hex characters, one byte; for example "02" gives
            // mode 0x02. mode is written only here, so every failure path leaves the caller's
            // value unchanged.
            if (str.Length != 2)
            {
                return RETURN_CODE.RETURN_CODE_DO_FAILURE;
            }

            byte[] barr = Common.getByteArray(str);
            mode = barr[0];

            return rt;
        }

        ///<summary>
        /// This command sends a short tone to the reader. The frequency and duration of that tone are variable dependent on the input. 
        /// Used to indicate to the user different device states.
        /// </summary>
        /// <returns>RETURN_CODE Result of the command</returns>
        public static RETURN_CODE device_sendBeep(int time)
        {
            byte[] response = new byte[0];
            byte[] command = new byte[0];
            // The duration is sent big-endian in two bytes; for example 300 becomes 0x01, 0x2C,
            // and bits above 16 are dropped.
            command = Common.grsiP2Command((byte)Vivopay_Protocol.DeviceCommand, (byte)(Vivopay_Protocol.DeviceCommand | Vivopay_Protocol.SendBeepCmd), new byte[] { (byte)(time >> 8 & 255), (byte)(time & 255) });

            if (command.Length < 6)
            {
                return RETURN_CODE.INVALID_PARAMETERS;
            }

            // The reply timeout grows with the tone length as time*1000+1000; for example time 2
            // gives 3000.
            RETURN_CODE rt = IDTechComm.sendCommand(command, ref response, false, time * 1000 + 1000, "");

            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }

            // Unlike the poll-mode methods, the status is read at fixed index 5 with no 0x02
            // offset. On failure, a reply longer than 8 bytes with byte 6 zero yields a code built
            // big-endian from bytes 7 and 8, for example 0x70, 0x07 gives 0x7007.
            if (response.Length < 6 || response[5] != 0x00)
            {
                if (response.Length > 8)
                {
                    if (response[6] == 0x00)
                    {
                        return (RETURN_CODE)((response[7] << 8) + response[8]);
                    }
                }
                else if (response.Length == 1 && response[0] == 0x00)//return for device USB3_FF
                {
                    // A one-byte 0x00 reply maps to 0x7001 (28673), and any other failed reply
                    // maps to INVALID_DATA_RETURNED.
                    return (RETURN_CODE)(0x7001 + response[0]);//return 28673
                }

                return RETURN_CODE.INVALID_DATA_RETURNED;
            }
            else
            {
                return rt;
            }
        }

        ///<summary>
        /// This command gets the version of a particular system module. Certain modules are non-functional in an unencrypted state, 
        /// and will return an error code if not secured.
        /// </summary>
        /// <returns>RETURN_CODE Result of the command</returns>
        public static RETURN_CODE device_getVersion(byte version, ref string response)
        {
            byte[] data = new byte[0];
            byte[] command = new byte[0];
            command = Common.grsiP2Command((byte)Vivopay_Protocol.DeviceCommand, (byte)(Vivopay_Protocol.DeviceCommand | Vivopay_Protocol.GetVersionCmd), new byte[] { version });

            if (command.Length < 6)
            {
                return RETURN_CODE.INVALID_PARAMETERS;
            }

            RETURN_CODE rt = IDTechComm.sendCommand(command, ref data, false, "");

            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }

            // A successful reply needs at least 7 bytes and a zero status byte at index 5;
            // failures are decoded the same way as in device_sendBeep.
            if (data.Length < 7 || data[5] != 0x00)
            {
                if (data.Length > 8)
                {
                    if (data[6] == 0x00)
                    {
                        return (RETURN_CODE)((data[7] << 8) + data[8]);
                    }
                }
                else if (data.Length == 1 && data[0] == 0x00)//return for device USB3_FF
                {
                    return (RETURN_CODE)(0x7001 + data[0]);//return 28673
                }

                return RETURN_CODE.INVALID_DATA_RETURNED;
            }

            // Everything after the first 7 bytes is decoded as ASCII; for example a 12-byte reply
            // gives a 5-character string, and a 7-byte reply gives an empty one.
            byte[] result = new byte[data.Length - 7];

            Array.Copy(data, 7, result, 0, result.Length);

            response = Encoding.ASCII.GetString(result);

            return rt;
        }

        ///<summary>
        /// This command sets the KSN to use for the session opened.
        /// </summary>
        /// <returns>RETURN_CODE Result of the command</returns>
        public static RETURN_CODE device_setUID(String UID, int keyType, ref SpectrumInfo info, int sessionTimeout)
        {
            // UID must be exactly 16 characters; a null UID throws on the Length access before any
            // check returns.
            if (UID.Length != 16)
            {
                return RETURN_CODE.INVALID_PARAMETERS;
            }

            if (keyType < (int)Encryption_Key.ALL_KEYS || keyType > (int)Encryption_Key.IPEK_KEY)
            {
                return RETURN_CODE.INVALID_PARAMETERS;
            }

            byte[] response = new byte[0];
            byte[] command = new byte[0];
            // The session timeout goes low byte first, the opposite byte order to the beep
            // duration; for example 30 becomes 0x1E, 0x00.
            byte[] sessionData = { (byte)Vivopay_Protocol.SetUID, (byte)(sessionTimeout & 0xFF), (byte)(sessionTimeout >> 8 & 0xFF) };
            command = Common.grsiP2Command((byte)Vivopay_Protocol.DeviceCommand, (byte)(Vivopay_Protocol.DeviceCommand | Vivopay_Protocol.OpenSessionCmd), sessionData);	

            if (command.Length < 6)
            {
                return RETURN_CODE.INVALID_PARAMETERS;
            }

            // The reply timeout is sessionTimeout*1000+1000, and the send result is returned
            // without inspecting the reply.
            RETURN_CODE rt = IDTechComm.sendCommand(command, ref response, false, sessionTimeout*1000 + 1000, "");

            return rt;
        }
		
		private static void updateFirmwareIDG()
		{
            // comm can be null, so every write to firmwareUpdate below is guarded.
            IDTechComm comm = IDTechComm.currentComm("");
			string connection_string = IDT_Device._ip;
			int recordCount = 0;

			// The image is decoded as UTF-8 and split on CRLF, CR or LF, with empty lines dropped.
			String str = Encoding.UTF8.GetString(firmwareFile);

			String[] firmware = str.Split(new string[]{"\r\n","\r","\n"}, StringSplitOptions.RemoveEmptyEntries);

			// S2 lines are the data records in the usual layout, and this first pass only counts
			// them so the record array can be sized.
			foreach (String s in firmware)
			{
				if (s.StartsWith("S2"))
				{
					recordCount = recordCount + 1;
				}
			}

			bool delAvail = false;
			int indexMod = 0;
			// With no S2 lines, S0 lines become the data records instead; more than one S0 line
			// switches to the alternate layout (delAvail, indexMod 1), where the length is the
			// single byte at index 0 and every fifth source byte is skipped when copying.
			if (recordCount == 0)
			{
				foreach (String s in firmware)
				{
					if (s.StartsWith("S0"))
					{
						recordCount = recordCount + 1;
					}
				}
				if (recordCount > 1)
				{
					delAvail = true;
					indexMod = 1;
				}
			}

            // An image with no data records ends the update with a failure callback and null
            // indexes.
            if (recordCount == 0)
            {
				if(comm != null)
				{
					comm.firmwareUpdate = false;
				}

				IDT_Device.sendFirmwareUpdateCallback(IDT_Device._deviceType, null, RETURN_CODE.RETURN_CODE_DO_FAILURE,connection_string);
                return;
            }

			byte[][] data = new byte[recordCount][];
			byte[] start = null, header = null, end = null;

			// recordCount is reused from here as the write index into data.
			recordCount = 0;

			foreach (String s in firmware)
			{ 
				if (s.StartsWith("S2") || s.StartsWith("S0"))
				{
					int bytecount;
					byte[] tempBuffer = Common.getByteArray(s.Substring(2));

					// With indexMod 0 the length is big-endian from bytes 0 and 1, so 0x01, 0x04
					// gives 260 and a 262-byte record; with indexMod 1 it is byte 0 alone.
					bytecount = (indexMod == 0 ? tempBuffer[0] * 256 : 0) + tempBuffer[1 - indexMod];

					data[recordCount] = new byte[bytecount + 2];

					if (delAvail)
					{
						// In the alternate layout the record is filled from index 2, reading
						// source bytes 4, 6, 7, 8, 9, 11 and so on, skipping indexes that are
						// multiples of 5, and the first two record bytes stay zero.
						int iterator = 2;
						int iterator2 = 4;

						while (iterator < data[recordCount].Length)
						{
							if ((iterator2 % 5) != 0)
							{
								data[recordCount][iterator++] = tempBuffer[iterator2];
							}
							iterator2++;
						}
					}
					else
					{
						// In the usual layout the first length+2 decoded bytes are copied,
						// including the length bytes themselves.
						Array.Copy(tempBuffer, data[recordCount], data[recordCount].Length);
					}

					recordCount = recordCount + 1;
				}
				else if (s.StartsWith("S8") || s.StartsWith("S3"))
				{
					byte[] tempBuffer = Common.getByteArray(s.Substring(2));

					// S8 or S3 lines give the header block with the same layout rules; a later
					// such line replaces an earlier one.
					header = new byte[(indexMod == 0 ? tempBuffer[0] * 256 : 0) + tempBuffer[1 - indexMod] + 2];

					if (delAvail)
					{
						int iterator = 2;
						int iterator2 = 4;
						while (iterator < header.Length)
						{
							if ((iterator2 % 5) != 0)
							{
								header[iterator++] = tempBuffer[iterator2];
							}
							iterator2++;
						}
					}
					else
					{
						Array.Copy(tempBuffer, header, header.Length);
					}
				}
				else if (s.StartsWith("S7") || s.StartsWith("S9"))
				{
					byte[] tempBuffer = Common.getByteArray(s.Substring(2));

					// S7 or S9 lines give the start block, length+5 bytes copied from just past
					// the length field, so the length bytes are not included.
					start = new byte[(indexMod == 0 ? tempBuffer[0] * 256 : 0) + tempBuffer[1 - indexMod] + 5];

					Array.Copy(tempBuffer, 2 - indexMod, start, 0, start.Length);
				}
				else if (s.StartsWith("S1") || s.StartsWith("S5"))
				{
					byte[] tempBuffer = Common.getByteArray(s.Substring(2));

					// S1 or S5 lines give the end block in the same way, but with length+6 bytes.
					end = new byte[(indexMod == 0 ? tempBuffer[0] * 256 : 0) + tempBuffer[1 - indexMod] + 6];

					Array.Copy(tempBuffer, 2 - indexMod, end, 0, end.Length);
				}
			}
			int packetTotal = data.Length;
			// indexes starts as the last record index big-endian followed by two zero bytes; for
			// example 300 records give 0x01, 0x2B, 0, 0.
			byte[] indexes = { (byte)((packetTotal - 1) >> 8 & 255), (byte)(packetTotal - 1 & 255), 0, 0 };

		    RETURN_CODE tempRt = RETURN_CODE.NULL;
			IDT_DEVICE_Types temp_deviceType = IDT_Device._deviceType;
			DEVICE_INTERFACE_Types temp_connectionType = IDT_Device._connectionType;

            byte[] data_null = null;

            if (data.Length > 0)
            {
				if(comm != null)
				{
					comm.firmwareUpdate = false;
				}
                // A first success callback carrying indexes is sent before any update command goes
                // to the device.
                IDT_Device.sendFirmwareUpdateCallback(temp_deviceType, indexes, RETURN_CODE.RETURN_CODE_DO_SUCCESS,connection_string);

				// The device type, interface and protocol are saved so a Bluetooth LE reconnect
				// can restore them with setDeviceType.
				IDT_DEVICE_Types temp_type = IDT_Device.getDeviceType();
				DEVICE_INTERFACE_Types temp_interface = IDT_Device.getConnectionType();
				DEVICE_PROTOCOL_Types temp_protocol = IDT_Device.getProtocolType();
 			    // If the before-update command fails, the enable step is skipped but the flow
 			    // still continues to the block-offset command.
 			    tempRt = device_sendVivoCommandP2((byte)Vivopay_Protocol.DeviceCommand, (byte)(Vivopay_Protocol.DeviceCommand | Vivopay_Protocol.BeforeUpdateCmd), data_null, ref data_null, "");

                Common.pause(20);
				
				if (tempRt == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
				{
					// Success, already in bootloader and already updated to SHA256 all let the
					// update continue; any other code ends it with a callback.
					tempRt = device_sendVivoCommandP2_ext((byte)Vivopay_Protocol.DeviceCommand, (byte)(Vivopay_Protocol.DeviceCommand | Vivopay_Protocol.EnableFWUpdateCmd), null, ref data_null, 500, false, "");
					
					if (tempRt != RETURN_CODE.RETURN_CODE_DO_SUCCESS && tempRt != RETURN_CODE.RETURN_ALREADY_IN_BOOTLOADER && tempRt != RETURN_CODE.RETURN_ALREADY_UPDATED_TO_SHA256 )
					{
						if(comm != null)
						{
							comm.firmwareUpdate = false;
						}
						IDT_Device.sendFirmwareUpdateCallback(temp_deviceType, indexes, tempRt, connection_string);
						return;
					}
					else
					{
						// Over Bluetooth LE every device is closed and rediscovered before the
						// saved type is restored; other interfaces wait with Common.pause(2000)
						// instead.
						if (IDT_Device._connectionType == DEVICE_INTERFACE_Types.INTERFACE_BLUETOOTH_LE)
						{
							Profile.closeAllDevices();
							Common.pause(100);
							Profile.discoverDevice();

							//Wait for device to discover and re-exchange challenge/response and PCT
							IDT_Device.setDeviceType(temp_type,temp_interface,temp_protocol, "");
							Common.pause(500);
						}
						else
						{
							Common.pause(2000);
						}
					}
				}

                Common.pause(50);

				// The BlkOffset0xFFEE command must succeed before the start block is sent;
				// otherwise the update ends with its code.
				tempRt = device_sendVivoCommandP2((byte)Vivopay_Protocol.DeviceCommand, (byte)(Vivopay_Protocol.DeviceCommand | Vivopay_Protocol.BlkOffset0xFFEE), data_null, ref data_null, "");

                if (tempRt == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                {
					Common.pause(50);

					// The start and end blocks are sent with the fifth argument true, while the
					// data records use false.
					tempRt = device_sendDataCommand_ext(Common.getHexStringFromBytes(start), false, ref data_null, 0x00, true, "");
					
					if (tempRt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
					{
						if(comm != null)
						{
							comm.firmwareUpdate = false;
						}
						IDT_Device.sendFirmwareUpdateCallback(temp_deviceType, indexes, tempRt, connection_string);
						return;
					}
                }
                else
                {
					if(comm != null)
					{
						comm.firmwareUpdate = false;
					}
					IDT_Device.sendFirmwareUpdateCallback(temp_deviceType, indexes, tempRt, connection_string);
                    return;
                }

				Common.pause(50);

				// The header goes through the plain device_sendDataCommand rather than the _ext
				// variant.
				tempRt = device_sendDataCommand(Common.getHexStringFromBytes(header), false, ref data_null, "");
                if (tempRt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                {
					if(comm != null)
					{
						comm.firmwareUpdate = false;
					}
					IDT_Device.sendFirmwareUpdateCallback(temp_deviceType, indexes, tempRt, connection_string);
					return;
                }

				Common.pause(50);

				for (int i = 0; i < data.Length; i++)
				{
					// Before each send, indexes holds the current record and the last record
					// index, both big-endian; for example record 5 of 300 gives 0x00, 0x05, 0x01,
					// 0x2B.
					indexes[0] = (byte)(i >> 8 & 255);
					indexes[1] = (byte)(i & 255);

					indexes[2] = (byte)((packetTotal - 1) >> 8 & 255);
					indexes[3] = (byte)(packetTotal - 1 & 255);

					tempRt = device_sendDataCommand_ext(Common.getHexStringFromBytes(data[i]), false, ref data_null, 0x00, false, "");
                    // A result of 28679 gets one resend after pause(1000). If the result is still
                    // not success, it is sent again after another pause(1000), plus a final resend
                    // after pause(20) if that gives 28679, so one record can be sent up to four
                    // times.
                    if ((int)tempRt == 28679) 
					{
						Common.pause(1000);
						tempRt = device_sendDataCommand_ext(Common.getHexStringFromBytes(data[i]), false, ref data_null, 0x00, false, "");
					}
					if (tempRt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
					{
                        Common.pause(1000);
                        tempRt = device_sendDataCommand_ext(Common.getHexStringFromBytes(data[i]), false, ref data_null, 0x00, false, "");
                        if ((int)tempRt == 28679) 
                        {
                            Common.pause(20);
                            tempRt = device_sendDataCommand_ext(Common.getHexStringFromBytes(data[i]), false, ref data_null, 0x00, false, "");
                        }
                        if (tempRt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                        {
							if(comm != null)
							{
								comm.firmwareUpdate = false;
							}
                            // The failure callback carries the failing code and the indexes of the
                            // record that failed; a Bluetooth LE link is then rebuilt, with the
                            // saved type restored.
                            IDT_Device.sendFirmwareUpdateCallback(temp_deviceType, indexes, tempRt, connection_string);
							if (IDT_Device._connectionType == DEVICE_INTERFACE_Types.INTERFACE_BLUETOOTH_LE)
							{
                                Profile.closeAllDevices();
                                Common.pause(50);
                                Profile.discoverDevice();

                                 //Wait for device to discover and re-exchange challenge/response and PCT
                                Common.pause(500);
                                IDT_Device.setDeviceType(temp_type, temp_interface, temp_protocol, "");
							}
							else
							{
								Common.pause(10);
							}
                           return;
                        }
					}
					 // A progress callback follows each record that succeeds.
					 IDT_Device.sendFirmwareUpdateCallback(temp_deviceType, indexes, RETURN_CODE.DO_FIRMWARE_PROGRESS, connection_string);
                }

                 // The 100 percent progress callback is sent after the last record but before the
                 // end block.
                 IDT_Device.sendFirmwareUpdateCallback(temp_deviceType, indexes, RETURN_CODE.DO_FIRMWARE_PROGRESS_100, connection_string);

				tempRt = device_sendDataCommand_ext(Common.getHexStringFromBytes(end), false, ref data_null, 0x00, true, "");
                if (tempRt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                {
					if(comm != null)
					{
						comm.firmwareUpdate = false;
					}
                    IDT_Device.sendFirmwareUpdateCallback(temp_deviceType, indexes, tempRt, connection_string);
					if (IDT_Device._connectionType == DEVICE_INTERFACE_Types.INTERFACE_BLUETOOTH_LE)
					{
                        Profile.closeAllDevices();
                        Common.pause(50);
                        Profile.discoverDevice();

                        //Wait for device to discover and re-exchange challenge/response and PCT	
                        Common.pause(500);
                        IDT_Device.setDeviceType(temp_type,temp_interface,temp_protocol, "");
					}
					else
					{
						Common.pause(10);
					}
                    return;
                }
 
				Common.pause(50);
				
				// The after-update command's result is not checked.
				device_sendVivoCommandP2((byte)Vivopay_Protocol.DeviceCommand, (byte)(Vivopay_Protocol.DeviceCommand | Vivopay_Protocol.AfterUpdateCmd), data_null, ref data_null, "");

                Common.pause(50);
				
				// The device type is set again with protocol NONE before the completion callback.
				IDT_Device.setDeviceType(temp_deviceType, temp_connectionType, DEVICE_PROTOCOL_Types.NONE, "");

             	if(comm != null)
				{
					comm.firmwareUpdate = false;
				}

                IDT_Device.sendFirmwareUpdateCallback(temp_deviceType, indexes, RETURN_CODE.DO_FIRMWARE_COMPLETE, connection_string);
                
            }
            else
            {
				if(comm != null)
				{
					comm.firmwareUpdate = false;
				}
                IDT_Device.sendFirmwareUpdateCallback(temp_deviceType, indexes, tempRt, connection_string);
            }
			
		}
        #endregion
    }
}
