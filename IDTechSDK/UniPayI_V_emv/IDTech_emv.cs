/*
 * Wraps EMV reader commands as static calls that build a frame, send it through
 * IDTechComm.sendCommand, and turn the reply frame into a return code plus optional output data.
 * Most methods build the frame with Common.grsiP2Command from two command bytes and an optional
 * payload, and refuse any frame under 12 bytes. After sending, they treat a two-byte reply that
 * starts with 0x00 as no response, and shift later reply offsets by one when byte 2 is 0xFF or
 * 0x51. They map a nonzero status byte in replies longer than 0x40 bytes through
 * Common.getIDGError. The transaction methods share state with the comm layer and IDT_Device:
 * emv_startTransaction or emv_activateTransaction store the force-online flag and timeout that
 * emv_authenticateTransaction sends later, and they raise processingEMV and emvEvent on the
 * connection. The LCD, PIN and MSR callback responses answer a transaction in progress, either by
 * injecting a command or by writing it directly while the EMV listener is paused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;  
using System.Reflection;  

using IDTechSDK;

namespace UniPayI_V_emv
{
	/// <summary>
	/// Every member is static, so the fields below are shared by all callers in the process and no
	/// instance is ever needed.
	/// </summary>
	class IDTech_emv
	{
		private static int tempCounter = 0;
		/// <summary>
		/// Set to DateTime.Now whenever a start, activate, authenticate or complete command gets a
		/// successful send result, before the reply status byte is examined.
		/// </summary>
		private static DateTime emvStart;

		public static string DLL_Version()
		{
			var versionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
			string ret = String.Format("{0} V{1}", versionInfo.ProductName, versionInfo.FileVersion);

			return ret;
		}

		/// <summary>
		/// This command requests the Terminal ID from the device.
		/// Return: STATUS_SUCCESS: Status of Operation.
		/// </summary>
		public static RETURN_CODE emv_getTerminalID(ref string response)
		{
			byte[] data = new byte[0];
			byte[] cmd = new byte[4];
			if (cmd.Length < 8)
				return RETURN_CODE.FAIL_GENERAL_ERROR;

			RETURN_CODE ret = IDTechComm.sendCommand(cmd, ref data, false);
			if (ret != RETURN_CODE.SUCCESS)
				return ret;

			// Reply layout with 0xFF in byte 0: byte 3 gives the payload length and the payload
			// starts at byte 4, so a length of 8 needs at least 12 bytes. The length comparison
			// keeps the copy inside the buffer, and at least 7 bytes are required in any case.
			if (data.Length >= 7 && data[0] == 0xFF && data.Length - 4 >= data[3])
			{
				byte[] temp = new byte[data[3]];
				Array.Copy(data, 4, temp, 0, temp.Length);

				response = Encoding.UTF8.GetString(temp);
				return ret;
			}

			// Short status replies of 7, 8 or 11 bytes with 0x21 in byte 2 carry a code in bytes 4
			// and 5, high byte first: 0x01 and 0x02 give 0x0102, cast directly to RETURN_CODE. Any
			// other reply shape falls through to FAIL_GENERAL_ERROR.
			if (data.Length == 7 || data.Length == 8 || data.Length == 11)
			{
				if (data[2] == 0x21)
				{
					return (RETURN_CODE)((data[4] << 8) + data[5]);
				}
			}

			return RETURN_CODE.FAIL_GENERAL_ERROR;
		}

		/// <summary>
		/// Is the EMV Kernel Check Value (KCV). This check value a unique, but not exclusive fingerprint.
		/// Return: STATUS_SUCCESS: Status of Operation. 
		/// </summary>
		public static RETURN_CODE emv_getEMVKernelCheckValue(ref string response)
		{
			byte[] data = new byte[0];
			byte[] cmd = new byte[0];
			// Request with no payload, using command bytes 0xDF and 0x85; the reply is read at
			// fixed offsets below.
			cmd = Common.grsiP2Command(0xDF, 0x85);
			// A frame under 12 bytes is refused before sending and reported as invalid parameter
			// data rather than as a general error.
			if( cmd.Length < 12)
				return RETURN_CODE.FAIL_INVALID_PARAMETER_DATA;

			RETURN_CODE ret = IDTechComm.sendCommand(cmd, ref data, false);
			if (ret != RETURN_CODE.SUCCESS)
				return ret;

			// A two-byte reply beginning with 0x00 counts as the device not answering, so nothing
			// further is parsed.
			if (data.Length == 2 && data[0]==0x00)
				return RETURN_CODE.FAIL_NO_RESPONSE;

			// index absorbs a one-byte shift in the reply layout: when byte 2 is 0xFF or 0x51,
			// every offset that adds index moves up by one. Replies of three bytes or fewer keep
			// index at 0.
			int index = 0;
			if (data.Length > 3)
			{
				if (data[2]==0xFF || data[2] == 0x51)
					index = 1;
			}

			// The status byte at 4+index is examined only for replies longer than 0x40 (64) bytes,
			// so shorter replies skip this test. The error is built from byte 5, which is not
			// shifted, and byte 6+index.
			if (data != null && data.Length > 0x40 && data[4 + index] != 0x00)
				return Common.getIDGError(data[5], data[6 + index]);

			// A second status byte at the fixed, unshifted offset 7 is checked for replies over 9
			// bytes, and bytes 8 and 9 are passed to getIDGError.
			if (data.Length > 9 && data[7] != 0x00)
				return Common.getIDGError(data[8], data[9]);

			// The value starts at 20+index, so a shorter reply cannot hold even an empty value.
			if (data.Length < 20 + index)
				return RETURN_CODE.FAIL_GENERAL_ERROR;

			// The value length is two bytes, high first, at 16+index and 17+index. The bytes 0x00
			// and 0x10 give 16 bytes taken from offset 20+index, so with index 1 the reply needs
			// at least 37 bytes.
			int length = data[16 + index] * 256 + data[17 + index];
			if (data.Length - (20 + index) < length)
				return RETURN_CODE.FAIL_GENERAL_ERROR;

			byte[] temp = new byte[length];
			Array.Copy(data, 20 + index, temp, 0, temp.Length);

			// The check value comes back as the hex string Common.getHexStringFromBytes makes from
			// the copied bytes; response is left untouched on every earlier return.
			response = Common.getHexStringFromBytes(temp);
			return ret;
		}

		/// <summary>
		/// This command requests the EMV Configuration Check value (KCV) from the SDK.
		/// Return: STATUS_SUCCESS: Status of Operation. 
		/// </summary>
		public static RETURN_CODE emv_getEMVConfigurationCheckValue(ref string response)
		{
			byte[] data = new byte[0];
			byte[] cmd = new byte[0];
			// Same request and reply layout as emv_getEMVKernelCheckValue with command bytes 0xDF
			// and 0x86, except that there is no second status check at offset 7 before the length
			// is read.
			cmd = Common.grsiP2Command(0xDF, 0x86);
			if (cmd.Length < 12)
				return RETURN_CODE.FAIL_INVALID_PARAMETER_DATA;

			RETURN_CODE ret = IDTechComm.sendCommand(cmd, ref data, false);
			if (ret != RETURN_CODE.SUCCESS)
				return ret;

			if (data.Length == 2 && data[0] == 0x00)
				return RETURN_CODE.FAIL_NO_RESPONSE;

			int index = 0;
			if (data.Length > 3)
			{
				if (data[2] == 0xFF || data[2] == 0x51)
					index = 1;
			}

			if (data != null && data.Length > 0x40 && data[4 + index] != 0x00)
				return Common.getIDGError(data[5], data[6 + index]);

			if (data.Length < 20 + index)
				return RETURN_CODE.FAIL_GENERAL_ERROR;

			// Length high byte at 16+index, low byte at 17+index; 0x00 and 0x08 copy eight bytes
			// starting at 20+index.
			int length = data[16 + index] * 256 + data[17 + index];
			if (data.Length - (20 + index) < length)
				return RETURN_CODE.FAIL_GENERAL_ERROR;

			byte[] temp = new byte[length];
			Array.Copy(data, 20 + index, temp, 0, temp.Length);

			response = Common.getHexStringFromBytes(temp);
			return ret;
		}

		/// <summary>
		/// This command requests the EMV Kernal version on your device.
		/// Return: STATUS_SUCCESS: Status of Operation. 
		/// </summary>
		public static RETURN_CODE emv_getEMVKernelVersion(ref string response)
		{
			byte[] data = new byte[0];
			byte[] cmd = new byte[0];
			// Command bytes 0xDF and 0xBE. The reply uses the same length-at-16+index layout as
			// the two check-value requests, but the value is returned as text.
			cmd = Common.grsiP2Command(0xDF, 0xBE);
			if (cmd.Length < 12)
				return RETURN_CODE.FAIL_INVALID_PARAMETER_DATA;
			
			RETURN_CODE ret = IDTechComm.sendCommand(cmd, ref data, false);
			if (ret != RETURN_CODE.SUCCESS)
				return ret;

			if (data.Length == 2 && data[0] == 0x00)
				return RETURN_CODE.FAIL_NO_RESPONSE;

			int index = 0;
			if (data.Length > 3)
			{
				if (data[2] == 0xFF || data[2] == 0x51)
					index = 1;
			}

			if (data != null && data.Length > 0x40 && data[4 + index] != 0x00)
				return Common.getIDGError(data[5], data[6 + index]);

			if (data.Length < 20 + index)
				return RETURN_CODE.FAIL_GENERAL_ERROR;

			int length = data[16 + index] * 256 + data[17 + index];
			if (data.Length - (20 + index) < length)
				return RETURN_CODE.FAIL_GENERAL_ERROR;

			byte[] temp = new byte[length];
			Array.Copy(data, 20 + index, temp, 0, temp.Length);

			// Decoded as ASCII, so under the default .NET ASCII decoder any byte above 0x7F
			// becomes '?'.
			response = Encoding.ASCII.GetString(temp);
			return ret;
		}

		/// <summary>
		/// This command requests removed the Application Data from the SDK from specific AID.
		/// Return: STATUS_SUCCESS: Status of Operation. 
		/// </summary>
		private static RETURN_CODE ctls_removeApplicationData(byte[] AID)
		{
			// Null and empty AIDs are refused before any frame is considered.
			if (AID == null)
				return RETURN_CODE.FAIL_INVALID_PARAMETER_DATA;
			if (AID.Length == 0)
				return RETURN_CODE.FAIL_INVALID_PARAMETER_DATA;

			byte[] data = new byte[4];
			byte[] cmd = new byte[4];
			if (cmd.Length < 12)
				return RETURN_CODE.FAIL_GENERAL_ERROR;

			RETURN_CODE ret = IDTechComm.sendCommand(cmd, ref data, false);
			if (ret != RETURN_CODE.SUCCESS)
				return ret;

			if (data.Length == 2 && data[0] == 0x00)
				return RETURN_CODE.FAIL_NO_RESPONSE;

			int index = 0;
			if (data.Length > 3)
			{
				if (data[2] == 0xFF || data[2] == 0x51)
					index = 1;
			}

			if (data != null && data.Length > 0x40 && data[4 + index] != 0x00)
				return Common.getIDGError(data[5], data[6 + index]);

			return ret;
		}

		/// <summary>
		/// This command requests removed the Application Data from the SDK from specific AID.
		/// Return: STATUS_SUCCESS: Status of Operation. 
		/// </summary>
		public static RETURN_CODE emv_removeApplicationData(byte[] AID)
		{
			if (AID == null)
				return RETURN_CODE.FAIL_INVALID_PARAMETER_DATA;
			if (AID.Length == 0)
				return RETURN_CODE.FAIL_INVALID_PARAMETER_DATA;

			byte[] data = new byte[0];
			byte[] cmd = new byte[0];
			// The AID goes out unchanged as the payload of command 0xDF, 0x82. Only null and empty
			// input are rejected here, so the device decides whether the AID length is acceptable.
			cmd = Common.grsiP2Command(0xDF, 0x82, AID);
			if (cmd.Length < 12)
				return RETURN_CODE.FAIL_INVALID_PARAMETER_DATA;

			RETURN_CODE ret = IDTechComm.sendCommand(cmd, ref data, false);
			if (ret != RETURN_CODE.SUCCESS)
				return ret;

			if (data.Length == 2 && data[0] == 0x00)
				return RETURN_CODE.FAIL_NO_RESPONSE;

			int index = 0;
			if (data.Length > 3)
			{
				if (data[2] == 0xFF || data[2] == 0x51)
					index = 1;
			}

			if (data != null && data.Length > 0x40 && data[4 + index] != 0x00)
				return Common.getIDGError(data[5], data[6 + index]);

			// A second status byte at the fixed, unshifted offset 8 is tested on every reply that
			// reaches this point, not only on long ones; a nonzero value maps bytes 9 and 10
			// through getIDGError.
			if (data[8] != 0x00)
				return Common.getIDGError(data[9], data[10]);

			return ret;
		}

		/// <summary>
		/// This command requests removed the specific Configuration Authority Public Key (CAPK).
		/// Return: STATUS_SUCCESS: Status of Operation. 
		/// </summary>
		public static RETURN_CODE emv_removeCAPKIDG(byte[] capk)
		{
			if (capk == null)
				return RETURN_CODE.FAIL_INVALID_PARAMETER_DATA;
			// This private variant accepts exactly six bytes, while emv_removeCAPK accepts any
			// non-empty array.
			if (capk.Length != 6)
				return RETURN_CODE.FAIL_INVALID_PARAMETER_DATA;

			byte[] data = new byte[4];
			byte[] cmd = new byte[4];
			if (cmd.Length < 12)
				return RETURN_CODE.FAIL_GENERAL_ERROR;

			RETURN_CODE ret = IDTechComm.sendCommand(cmd, ref data, false);
			if (ret != RETURN_CODE.SUCCESS)
				return ret;

			if (data.Length == 2 && data[0] == 0x00)
				return RETURN_CODE.FAIL_NO_RESPONSE;

			int index = 0;
			if (data.Length > 3)
			{
				if (data[2] == 0xFF || data[2] == 0x51)
					index = 1;
			}

			if (data != null && data.Length > 0x40 && data[4 + index] != 0x00)
				return Common.getIDGError(data[5], data[6 + index]);

			return ret;
		}

		/// <summary>
		/// This command requests removed the specific Configuration Authority Public Key (CAPK).
		/// Return: STATUS_SUCCESS: Status of Operation. 
		/// </summary>
		public static RETURN_CODE emv_removeCAPK(byte[] capk)
		{
			if (capk == null)
				return RETURN_CODE.FAIL_INVALID_PARAMETER_DATA;
			if(capk.Length == 0)
				return RETURN_CODE.FAIL_INVALID_PARAMETER_DATA;

			byte[] data = new byte[0];
			byte[] cmd = new byte[0];
			// Command 0xDF, 0x84 carries the caller's bytes as its payload. The result is success
			// unless the reply is the two-byte no-response form or a long reply with a nonzero
			// status byte.
			cmd = Common.grsiP2Command(0xDF, 0x84, capk);
			if (cmd.Length < 12)
				return RETURN_CODE.FAIL_INVALID_PARAMETER_DATA;

			RETURN_CODE ret = IDTechComm.sendCommand(cmd, ref data, false);
			if (ret != RETURN_CODE.SUCCESS)
				return ret;

			if (data.Length == 2 && data[0] == 0x00)
				return RETURN_CODE.FAIL_NO_RESPONSE;

			int index = 0;
			if (data.Length > 3)
			{
				if (data[2] == 0xFF || data[2] == 0x51)
					index = 1;
			}

			if (data != null && data.Length > 0x40 && data[4 + index] != 0x00)
				return Common.getIDGError(data[5], data[6 + index]);

			return ret;
		}

		/// <summary>
		/// This command requests removed the CRL with the specified information.
		/// Note: the value of all 0x00 is valid, each parameter has to be exactly 7 bytes.
		/// Return: STATUS_SUCCESS: Status of Operation. 
		/// </summary>
		public static RETURN_CODE emv_removeCRL(byte[] crlList)
		{
			if (crlList == null)
				return RETURN_CODE.FAIL_INVALID_PARAMETER_DATA;
			if (crlList.Length == 0)
				return RETURN_CODE.FAIL_INVALID_PARAMETER_DATA;

			byte[] data = new byte[0];
			byte[] cmd = new byte[0];
			// This method checks only for null and empty input; the list is sent unchanged as the
			// payload of command 0xDF, 0x92, in whatever entry layout the caller built.
			cmd = Common.grsiP2Command(0xDF, 0x92, crlList);
			if (cmd.Length < 12)
				return RETURN_CODE.FAIL_INVALID_PARAMETER_DATA;
			
			RETURN_CODE ret = IDTechComm.sendCommand(cmd, ref data, false);
			if (ret != RETURN_CODE.SUCCESS)
				return ret;

			if (data.Length == 2 && data[0] == 0x00)
				return RETURN_CODE.FAIL_NO_RESPONSE;

			int index = 0;
			if (data.Length > 3)
			{
				if (data[2] == 0xFF || data[2] == 0x51)
					index = 1;
			}

			if (data != null && data.Length > 0x40 && data[4 + index] != 0x00)
				return Common.getIDGError(data[5], data[6 + index]);

			return ret;
		}

		/// <summary>
		/// This command requests removed all the CRL.
		/// Return: STATUS_SUCCESS: Status of Operation. 
		/// </summary>
		public static RETURN_CODE emv_removeAllCRL()
		{
			byte[] data = new byte[0];
			byte[] cmd = new byte[0];
			// Command 0xDF, 0x94 with no payload. Only the no-response form and a long reply with
			// a nonzero status byte count as failure.
			cmd = Common.grsiP2Command(0xDF, 0x94);
			if (cmd.Length < 12)
				return RETURN_CODE.FAIL_INVALID_PARAMETER_DATA;
			
			RETURN_CODE ret = IDTechComm.sendCommand(cmd, ref data, false);
			if (ret != RETURN_CODE.SUCCESS)
				return ret;

			if (data.Length == 2 && data[0] == 0x00)
				return RETURN_CODE.FAIL_NO_RESPONSE;

			int index = 0;
			if (data.Length > 3)
			{
				if (data[2] == 0xFF || data[2] == 0x51)
					index = 1;
			}

			if (data != null && data.Length > 0x40 && data[4 + index] != 0x00)
				return Common.getIDGError(data[5], data[6 + index]);

			return ret;
		}

		/// <summary>
		/// This command requests removed the Transaction Amount Log from the SDK.
		/// Return: STATUS_SUCCESS: Status of Operation. 
		/// </summary>
		public static RETURN_CODE emv_removeTransactionAmountLog()
		{
			byte[] data = new byte[4];
			byte[] cmd = new byte[4];
			if (cmd.Length < 8)
				return RETURN_CODE.FAIL_GENERAL_ERROR;

			RETURN_CODE ret = IDTechComm.sendCommand(cmd, ref data, false);
			if (ret != RETURN_CODE.SUCCESS)
				return ret;

			if (data.Length == 2 && data[0] == 0x00)
				return RETURN_CODE.FAIL_NO_RESPONSE;

			int index = 0;
			if (data.Length > 3)
			{
				if (data[2] == 0xFF || data[2] == 0x51)
					index = 1;
			}

			if (data != null && data.Length > 0x40 && data[4 + index] != 0x00)
				return Common.getIDGError(data[5], data[6 + index]);

			return ret;
		}

		/// <summary>
		/// This command requests removed the all the Transaction Data from the SDK.
		/// Return: STATUS_SUCCESS: Status of Operation. 
		/// </summary>
		public static RETURN_CODE emv_removeTerminalData()
		{
			byte[] data = new byte[0];
			byte[] cmd = new byte[0];
			cmd = Common.grsiP2Command(0xDF, 0x96);
			// Requires a frame of at least 0x84 (132) bytes before command 0xDF, 0x96 is sent, a
			// larger minimum than the 12 used by most other requests.
			if (cmd.Length < 0x84)
				return RETURN_CODE.FAIL_INVALID_PARAMETER_DATA;

			RETURN_CODE ret = IDTechComm.sendCommand(cmd, ref data, false);
			if (ret != RETURN_CODE.SUCCESS)
				return ret;

			if (data.Length == 2 && data[0] == 0x00)
				return RETURN_CODE.FAIL_NO_RESPONSE;

			int index = 0;
			if (data.Length > 3)
			{
				if (data[2] == 0xFF || data[2] == 0x51)
					index = 1;
			}

			if (data != null && data.Length > 0x40 && data[4 + index] != 0x00)
				return Common.getIDGError(data[5], data[6 + index]);

			return ret;
		}

		/// <summary>
		/// This command requests removed the all the Configuration Authority Public Keys (CAPKs).
		/// Return: STATUS_SUCCESS: Status of Operation. 
		/// </summary>
		private static RETURN_CODE emv_removeAllCAPKIDG()
		{
			byte[] data = new byte[4] { 0x06, 0xFF, 0x02, 0x00 };
			byte[] cmd = new byte[4];
			if (cmd.Length < 12)
				return RETURN_CODE.FAIL_GENERAL_ERROR;

			RETURN_CODE ret = IDTechComm.sendCommand(cmd, ref data, false);
			if (ret != RETURN_CODE.SUCCESS)
				return ret;

			if (data.Length == 2 && data[0] == 0x00)
				return RETURN_CODE.FAIL_NO_RESPONSE;

			int index = 0;
			if (data.Length > 3)
			{
				if (data[2] == 0xFF || data[2] == 0x51)
					index = 1;
			}

			if (data != null && data.Length > 0x40 && data[4 + index] != 0x00)
				return Common.getIDGError(data[5], data[6 + index]);

			return ret;
		}

		/// <summary>
		/// This command requests removed the all the Configuration Authority Public Keys (CAPKs).
		/// Return: STATUS_SUCCESS: Status of Operation. 
		/// </summary>
		public static RETURN_CODE emv_removeAllCAPK()
		{
			byte[] data = new byte[0];
			byte[] cmd = new byte[0];
			// Command 0xDF, 0x88 with no payload, checked like the other remove-all requests.
			cmd = Common.grsiP2Command(0xDF, 0x88);
			if (cmd.Length < 12)
				return RETURN_CODE.FAIL_INVALID_PARAMETER_DATA;

			RETURN_CODE ret = IDTechComm.sendCommand(cmd, ref data, false);
			if (ret != RETURN_CODE.SUCCESS)
				return ret;

			if (data.Length == 2 && data[0] == 0x00)
				return RETURN_CODE.FAIL_NO_RESPONSE;

			int index = 0;
			if (data.Length > 3)
			{
				if (data[2] == 0xFF || data[2] == 0x51)
					index = 1;
			}

			if (data != null && data.Length > 0x40 && data[4 + index] != 0x00)
				return Common.getIDGError(data[5], data[6 + index]);

			return ret;
		}

		/// <summary>
		/// This command requests removed the Application Data from the SDK from specific AID.
		/// Return: STATUS_SUCCESS: Status of Operation. 
		/// </summary>
		public static RETURN_CODE emv_removeAllApplicationData()
		{
			byte[] data = new byte[0];
			byte[] cmd = new byte[0];
			// Takes no AID: command 0xDF, 0x8C is sent with no payload, so the command code alone
			// selects what is removed.
			cmd = Common.grsiP2Command(0xDF, 0x8C);
			if (cmd.Length < 12)
				return RETURN_CODE.FAIL_INVALID_PARAMETER_DATA;

			RETURN_CODE ret = IDTechComm.sendCommand(cmd, ref data, false);
			if (ret != RETURN_CODE.SUCCESS)
				return ret;

			if (data.Length == 2 && data[0] == 0x00)
				return RETURN_CODE.FAIL_NO_RESPONSE;

			int index = 0;
			if (data.Length > 3)
			{
				if (data[2] == 0xFF || data[2] == 0x51)
					index = 1;
			}

			if (data != null && data.Length > 0x40 && data[4 + index] != 0x00)
				return Common.getIDGError(data[5], data[6 + index]);

			return ret;
		}

		/// <summary>
		/// Builds one record for each FFE4 group in the reply whose TAG_9F06 entry has
		/// IDTECH_9F06_01 equal to 1, and returns those records in a response array sized to
		/// exactly the number found.
		/// </summary>
		private static RETURN_CODE emv_retrieveAIDListIDG(ref byte[][] response)
		{
			byte[] data = new byte[0];
			byte[] cmd = new byte[4];
			if (cmd.Length < 12)
				return RETURN_CODE.FAIL_GENERAL_ERROR;

			RETURN_CODE ret = IDTechComm.sendCommand(cmd, ref data, false, 2500);
			if (ret != RETURN_CODE.SUCCESS)
				return ret;

			if (data.Length == 2 && data[0] == 0x00)
				return RETURN_CODE.FAIL_NO_RESPONSE;

			int index = 0;
			if (data.Length > 3)
			{
				if (data[2] == 0xFF || data[2] == 0x51)
					index = 1;
			}

			if (data != null && data.Length > 0x40 && data[4 + index] != 0x00)
				return Common.getIDGError(data[5], data[6 + index]);

			byte[] temp = new byte[data.Length - (8 + index)];
			Array.Copy(data, 12 + index, temp, 0, temp.Length);
			// Each array element is a dictionary whose TAG_9F06 entry is itself a dictionary of
			// named string values, which the loop reads by key.
			Dictionary<string, Dictionary<string, string>>[] resp = Common.processTLVByFFE4(temp);

			if (resp.Count() > 0)
			{
				response = new byte[resp.Count()][];
				int counter = 0;

				foreach (var base_Dict in resp)
				{
					Dictionary<string, string> base_Custom = null;
					if (base_Dict.TryGetValue("TAG_9F06", out base_Custom))
					{
						string val = null;
						if (base_Custom.TryGetValue("IDTECH_9F06_01", out val))
						{
							if (val == null)
								val = "";

							// The flag is parsed as hex, so "01" and "1" both qualify and any
							// other value skips the group.
							if (Convert.ToInt32(val, 16) == 1)
							{
								string aid = null;
								if (base_Custom.TryGetValue("TAG_4F", out aid))
								{
									base_Custom.TryGetValue("TAG_FFEE39", out val);

									// A record is the FFEE39 value, a 0x00 byte, then the AID
									// bytes, and byte 1 is then overwritten with the AID length in
									// bytes. FFEE39 "05" with AID "A0000000011234" (14 hex digits)
									// gives 05 07 A0 00 00 00 01 12 34. Byte 1 is the zero
									// placeholder only when FFEE39 holds a single byte.
									byte[] tmp = Common.getByteArray(val + "00" + aid);
									tmp[1] = (byte)(aid.Length / 2);

									response[counter++] = tmp;
								}
							}
						}
					}
				}

				// response was first sized for every group, so the filled slots are copied out and
				// response is rebuilt with exactly counter entries: five groups with three
				// qualifying give an array of three.
				byte[][] aidList = new byte[counter][];
				for (int key=0; key<counter;key++)
				{
					aidList[key] = response[key];
				}
				response = new byte[counter][];
				for (int key = 0; key < counter; key++)
				{
					response[key] = aidList[key];
				}
			}

			return ret;
			
		}

		/// <summary>
		/// This command requests the EMV AID list from your device.
		/// Return: STATUS_SUCCESS: Status of Operation. 
		/// </summary>
		public static RETURN_CODE emv_retrieveAIDList(ref byte[][] response)
		{
			byte[] data = new byte[0];
			byte[] cmd = new byte[0];
			// Command 0xDF, 0x80 with no payload; the reply carries a counted list of AIDs, each
			// prefixed by its length.
			cmd = Common.grsiP2Command(0xDF, 0x80);
			if (cmd.Length < 12)
				return RETURN_CODE.FAIL_INVALID_PARAMETER_DATA;

			RETURN_CODE ret = IDTechComm.sendCommand(cmd, ref data, false);
			if (ret != RETURN_CODE.SUCCESS)
				return ret;

			if (data.Length == 2 && data[0] == 0x00)
				return RETURN_CODE.FAIL_NO_RESPONSE;

			int index = 0;
			if (data.Length > 3)
			{
				if (data[2] == 0xFF || data[2] == 0x51)
					index = 1;
			}
			
			if (data != null && data.Length > 0x40 && data[4 + index] != 0x00)
				return Common.getIDGError(data[5], data[6 + index]);

			// The entry count sits at 7+index, so the reply must extend past that byte.
			if (data.Length <= 7 + index)
				return RETURN_CODE.FAIL_GENERAL_ERROR;

			// One slot for each entry named by the count byte; a count of 0 yields an empty array.
			byte[][] list = new byte[data[7 + index]][];

			/** Copy values from the buffer into the array **/
			int counter = 9 + index;

			// Entries start at 9+index, one byte after the count, and each is a length byte
			// followed by that many bytes. A count of 2 with entries 05 plus five bytes and 07
			// plus seven bytes consumes 14 bytes. Running out of bytes at a length byte or inside
			// an entry returns FAIL_GENERAL_ERROR and leaves response unchanged, because response
			// is assigned only after the loop.
			for (int key = 0; key < list.Length; key++)
			{
				if (counter >= data.Length)
					return RETURN_CODE.FAIL_GENERAL_ERROR;

				list[key] = new byte[data[counter]];
				counter++;

				if (data.Length - counter < list[key].Length)
					return RETURN_CODE.FAIL_GENERAL_ERROR;

				for (int keyIndex = 0; keyIndex < list[key].Length; keyIndex++)
				{
					list[key][keyIndex] = data[counter++];
				}
			}

			response = list;

			return ret;
		}

		/// <summary>
		/// This command requests retrieves a transaction result from the SDK.
		/// Return: STATUS_SUCCESS: Status of Operation. 
		/// </summary>
		public static RETURN_CODE emv_retrieveTransactionResult(byte[] tags, ref IDTTransactionData tlv)
		{
			if (tags == null)
				return RETURN_CODE.FAIL_INVALID_PARAMETER_DATA;
			if (tags.Length == 0)
				return RETURN_CODE.FAIL_INVALID_PARAMETER_DATA;

			byte[] data = new byte[4];
			byte[] cmd = new byte[0];
			// The requested tag list is the payload of command 0x82, 0x04, and the TLV data in the
			// reply begins at 12+index.
			cmd = Common.grsiP2Command(0x82, 0x04, tags);
			if (cmd.Length < 12)
				return RETURN_CODE.FAIL_INVALID_PARAMETER_DATA;

			RETURN_CODE ret = IDTechComm.sendCommand(cmd, ref data, false);
			if (ret != RETURN_CODE.SUCCESS)
				return ret;

			byte[] temp = null;
			if (data.Length == 2 && data[0] == 0x00)
				return RETURN_CODE.FAIL_NO_RESPONSE;

			int index = 0;
			if (data.Length > 3)
			{
				if (data[2] == 0xFF || data[2] == 0x51)
					index = 1;
			}

			if (data != null && data.Length > 0x40 && data[4 + index] != 0x00)
				return Common.getIDGError(data[5], data[6 + index]);

			temp = new byte[data.Length - (12 + index)];
			Array.Copy(data, 12 + index, temp, 0, temp.Length);

			// tlv is replaced with a fresh IDTTransactionData before parsing, so values from an
			// earlier call are not mixed in.
			tlv = new IDTTransactionData(null);

			if (temp == null)
				return ret;

			// When IDT_Device.allowEncrypt is set, each byte at an even position is XORed with
			// 0x10 before parsing, so 0x9F at position 0 becomes 0x8F. Bytes at odd positions stay
			// as received.
			if (IDT_Device.allowEncrypt)
			{
				for (int key = 0; key < temp.Length; key += 2)
				{
					temp[key] = (byte)(temp[key] ^ 0x10);
				}
			}

			Common.processTLVStream(temp, ref tlv, true);

			// Both buffers are zeroed after parsing, so the raw reply bytes do not remain in these
			// arrays.
			Array.Clear(data, 0, data.Length);
			Array.Clear(temp, 0, temp.Length);

			return ret;
		}

		/// <summary>
		/// This command requests to set and overwrite a specific Application Identifier (AID) Data.
		/// Return: STATUS_SUCCESS: Status of Operation. 
		/// </summary>
		public static RETURN_CODE emv_setApplicationData(byte[] name, byte[] tlv)
		{
			if (name == null || tlv == null)
				return RETURN_CODE.FAIL_INVALID_PARAMETER_DATA;
			if (name.Length == 0 || tlv.Length == 0)
				return RETURN_CODE.FAIL_INVALID_PARAMETER_DATA;

			byte[] data = new byte[0];
			byte[] cmd = new byte[0];

			Dictionary<string, string> dict = new Dictionary<string, string>();
			// The TLV is parsed only to validate it and count its tags; a null or empty result
			// refuses the call. The original bytes, not the parsed form, are what get sent.
			dict = Common.processTLVUnencrypted(tlv, false);
			if (dict == null)
				return RETURN_CODE.FAIL_INVALID_PARAMETER_DATA;
			if (dict.Count == 0)
				return RETURN_CODE.FAIL_INVALID_PARAMETER_DATA;

			// Payload layout: name length as one byte, 0x00, the name, the tag count as one byte,
			// 0x00, then the TLV. A 3-byte name and a TLV holding 5 tags give 03 00 <name> 05 00
			// <tlv>.
			cmd = Common.grsiP2Command(0x84, 0x84, 
				Common.getByteArray(
					name.Length.ToString("X2") +
					"00" + Common.getHexStringFromBytes(name) +
					dict.Count.ToString("X2") + "00" + Common.getHexStringFromBytes(tlv)));

			if (cmd.Length < 12)
				return RETURN_CODE.FAIL_INVALID_PARAMETER_DATA;

			// Passes 2500 as the extra sendCommand argument, unlike the three-argument calls most
			// requests here use.
			RETURN_CODE ret = IDTechComm.sendCommand(cmd, ref data, false, 2500);
			if (ret != RETURN_CODE.SUCCESS)
				return ret;

			if (data.Length == 2 && data[0] == 0x00)
				return RETURN_CODE.FAIL_NO_RESPONSE;

			int index = 0;
			if (data.Length > 3)
			{
				if (data[2] == 0xFF || data[2] == 0x51)
					index = 1;
			}

			if (data != null && data.Length > 0x40 && data[4 + index] != 0x00)
				return Common.getIDGError(data[5], data[6 + index]);

			return ret;
		}

		/// <summary>
		/// This command set the Terminal ID that was assigned from the merchant processing institution.
		/// Return: STATUS_SUCCESS: Status of Operation.
		/// </summary>
		public static RETURN_CODE emv_setTerminalID(string terminalID)
		{
			if (terminalID == null)
				return RETURN_CODE.FAIL_INVALID_PARAMETER_DATA;
			// Only an eight-character ID is accepted; null or any other length returns invalid
			// parameter data.
			if (terminalID.Length != 8)
				return RETURN_CODE.FAIL_INVALID_PARAMETER_DATA;

			byte[] data = new byte[4];
			byte[] cmd = new byte[4];
			if (cmd.Length < 8)
				return RETURN_CODE.FAIL_GENERAL_ERROR;

			RETURN_CODE ret = IDTechComm.sendCommand(cmd, ref data, false);
			if (ret != RETURN_CODE.SUCCESS)
				return ret;

			if (data[2] != 0x21)
			{
				if (data.Length == 7 || data.Length == 8 || data.Length == 11)
				{
					if (data[2] == 0x21)
					{
						return (RETURN_CODE)((data[4] << 8) + data[5]);
					}
				}
				return RETURN_CODE.FAIL_GENERAL_ERROR;
			}

			return ret;
		}

		/// <summary>
		/// This command request the major EMV Terminal Configuration.
		/// </summary>
		public static RETURN_CODE emv_getTerminalMajorConfiguration(ref int configuration)
		{
			byte[] data = new byte[0];
			byte[] cmd = new byte[0];
			// Command 0x83, 0x00 with no payload, held to the same 0x84-byte frame minimum as
			// emv_removeTerminalData.
			cmd = Common.grsiP2Command(0x83, 0x00);
			if (cmd.Length < 0x84)
				return RETURN_CODE.FAIL_INVALID_PARAMETER_DATA;

			RETURN_CODE ret = IDTechComm.sendCommand(cmd, ref data, false);
			if (ret != RETURN_CODE.SUCCESS)
				return ret;

			if (data.Length == 2 && data[0] == 0x00)
				return RETURN_CODE.FAIL_NO_RESPONSE;

			int index = 0;
			if (data.Length > 3)
			{
				if (data[2] == 0xFF || data[2] == 0x51)
					index = 1;
			}

			if (data != null && data.Length > 0x40 && data[4 + index] != 0x00)
				return Common.getIDGError(data[5], data[6 + index]);

			// The configuration is the single byte at 11+index, so the value returned lies between
			// 0 and 255.
			configuration = data[11 + index];

			return ret;
		}

		/// <summary>
		/// This command set the major EMV Terminal Configuration.
		/// </summary>
		public static RETURN_CODE emv_setTerminalMajorConfiguration(int configuration)
		{
			// The value must lie between the SPDH_CONTACT_ONLY and UNASSIGNED_HIGHEST enum values,
			// both included, compared as integers.
			if ((configuration < (int)TERMINAL_MAJOR_VERSION.SPDH_CONTACT_ONLY ||
				configuration > (int)TERMINAL_MAJOR_VERSION.UNASSIGNED_HIGHEST))
			{
				return RETURN_CODE.FAIL_INVALID_PARAMETER_DATA;
			}

			// The payload is four bytes: the configuration as a byte followed by three zeros. The
			// same array is handed to sendCommand as the reply buffer after grsiP2Command has
			// taken it as payload.
			byte[] data = new byte[4] { (byte)configuration, 0x00, 0x00, 0x00 };
			byte[] cmd = new byte[4];
			cmd = Common.grsiP2Command(0x84, 0x00, data);
			if (cmd.Length < 12)
				return RETURN_CODE.FAIL_INVALID_PARAMETER_DATA;

			RETURN_CODE ret = IDTechComm.sendCommand(cmd, ref data, false);
			if (ret != RETURN_CODE.SUCCESS)
				return ret;

			if (data.Length == 2 && data[0] == 0x00)
				return RETURN_CODE.FAIL_NO_RESPONSE;

			int index = 0;
			if (data.Length > 3)
			{
				if (data[2] == 0xFF || data[2] == 0x51)
					index = 1;
			}

			// Unlike most methods here, the status byte at 4+index is checked on every reply that
			// reaches this line, with no 0x40-byte length guard.
			if (data[4 + index] != 0x00)
				return Common.getIDGError(data[5], data[6 + index]);


			return ret;
		}

		/// <summary>
		/// This command requests removed all the Certificate Revocation Lists (CRLs) present on the SDK.
		/// Return: STATUS_SUCCESS: Status of Operation. 
		/// </summary>
		private static RETURN_CODE emv_removeAllCRLIDG()
		{
			byte[] data = new byte[4];
			byte[] cmd = new byte[4];
			if (cmd.Length < 12)
				return RETURN_CODE.FAIL_GENERAL_ERROR;

			RETURN_CODE ret = IDTechComm.sendCommand(cmd, ref data, false);
			if (ret != RETURN_CODE.SUCCESS)
				return ret;

			if (data.Length == 2 && data[0] == 0x00)
				return RETURN_CODE.FAIL_NO_RESPONSE;

			int index = 0;
			if (data.Length > 3)
			{
				if (data[2] == 0xFF || data[2] == 0x51)
					index = 1;
			}

			if (data != null && data.Length > 0x40 && data[4 + index] != 0x00)
				return Common.getIDGError(data[5], data[6 + index]);

			return ret;
		}

		/// <summary>
		/// This command requests the CRL file with the specified information.
		/// Return: STATUS_SUCCESS: Status of Operation. 
		/// </summary>
		private static RETURN_CODE emv_removeCRLIDG(byte[] crl)
		{
			if (crl == null)
				return RETURN_CODE.FAIL_INVALID_PARAMETER_DATA;
			// A CRL entry of 7 or 16 bytes is accepted; any other length is refused.
			if (crl.Length != 7 && crl.Length != 16)
				return RETURN_CODE.FAIL_INVALID_PARAMETER_DATA;

			byte[] data = new byte[4];
			byte[] cmd = new byte[4];
			if (cmd.Length < 12)
				return RETURN_CODE.FAIL_GENERAL_ERROR;

			RETURN_CODE ret = IDTechComm.sendCommand(cmd, ref data, false);
			if (ret != RETURN_CODE.SUCCESS)
				return ret;

			if (data.Length == 2 && data[0] == 0x00)
				return RETURN_CODE.FAIL_NO_RESPONSE;

			int index = 0;
			if (data.Length > 3)
			{
				if (data[2] == 0xFF || data[2] == 0x51)
					index = 1;
			}

			if (data != null && data.Length > 0x40 && data[4 + index] != 0x00)
				return Common.getIDGError(data[5], data[6 + index]);

			return ret;
		}

		/// <summary>
		/// This command request the SDK exception entry in the SDK's database must be created before the 
		/// transaction record can be created.
		/// Return: STATUS_SUCCESS: Status of Operation. 
		/// </summary>
		public static RETURN_CODE emv_setException(byte[] exception)
		{
			if (exception == null)
				return RETURN_CODE.FAIL_INVALID_PARAMETER_DATA;
			// An exception entry must be exactly seven bytes; emv_removeException applies the same
			// rule.
			if (exception.Length != 7)
				return RETURN_CODE.FAIL_INVALID_PARAMETER_DATA;

			byte[] data = new byte[4];
			byte[] cmd = new byte[4];
			if (cmd.Length < 12)
				return RETURN_CODE.FAIL_GENERAL_ERROR;

			RETURN_CODE ret = IDTechComm.sendCommand(cmd, ref data, false);
			if (ret != RETURN_CODE.SUCCESS)
				return ret;

			if (data.Length == 2 && data[0] == 0x00)
				return RETURN_CODE.FAIL_NO_RESPONSE;

			int index = 0;
			if (data.Length > 3)
			{
				if (data[2] == 0xFF || data[2] == 0x51)
					index = 1;
			}

			if (data != null && data.Length > 0x40 && data[4 + index] != 0x00)
				return Common.getIDGError(data[5], data[6 + index]);

			return ret;
		}

		/// <summary>
		/// This command request the SDK exception entry from the database.
		/// You should be do not attempt to create a transaction record before calling this function.
		/// Return: STATUS_SUCCESS: Status of Operation. 
		/// </summary>
		public static RETURN_CODE emv_removeException(byte[] exception)
		{
			if (exception == null)
				return RETURN_CODE.FAIL_INVALID_PARAMETER_DATA;
			if (exception.Length != 7)
				return RETURN_CODE.FAIL_INVALID_PARAMETER_DATA;

			byte[] data = new byte[4];
			byte[] cmd = new byte[4];
			if (cmd.Length < 12)
				return RETURN_CODE.FAIL_GENERAL_ERROR;
			
			RETURN_CODE ret = IDTechComm.sendCommand(cmd, ref data, false);
			if (ret != RETURN_CODE.SUCCESS)
				return ret;

			if (data.Length == 2 && data[0] == 0x00)
				return RETURN_CODE.FAIL_NO_RESPONSE;

			int index = 0;
			if (data.Length > 3)
			{
				if (data[2] == 0xFF || data[2] == 0x51)
					index = 1;
			}

			if (data != null && data.Length > 0x40 && data[4 + index] != 0x00)
				return Common.getIDGError(data[5], data[6 + index]);

			return ret;
		}

		/// <summary>
		/// This command requests removed all the SDK exceptions from the database.
		/// Return: STATUS_SUCCESS: Status of Operation. 
		/// </summary>
		public static RETURN_CODE emv_removeAllExceptions()
		{
			byte[] data = new byte[4];
			byte[] cmd = new byte[4];
			if (cmd.Length < 12)
				return RETURN_CODE.FAIL_GENERAL_ERROR;
			
			RETURN_CODE ret = IDTechComm.sendCommand(cmd, ref data, false);
			if (ret != RETURN_CODE.SUCCESS)
				return ret;

			if (data.Length == 2 && data[0] == 0x00)
				return RETURN_CODE.FAIL_NO_RESPONSE;

			int index = 0;
			if (data.Length > 3)
			{
				if (data[2] == 0xFF || data[2] == 0x51)
					index = 1;
			}

			if (data != null && data.Length > 0x40 && data[4 + index] != 0x00)
				return Common.getIDGError(data[5], data[6 + index]);

			return ret;
		}

		/// <summary>
		/// This command requests the CRL with the specified information.
		/// Return: STATUS_SUCCESS: Status of Operation. 
		/// </summary>
		private static RETURN_CODE emv_setCRLIDG(byte[] crl)
		{
			if (crl == null)
				return RETURN_CODE.FAIL_INVALID_PARAMETER_DATA;
			// Only 16-byte entries pass, a narrower rule than the 7-or-16 check in
			// emv_removeCRLIDG.
			if (crl.Length != 16)
				return RETURN_CODE.FAIL_INVALID_PARAMETER_DATA;

			byte[] data = new byte[4];
			byte[] cmd = new byte[4];
			if (cmd.Length < 12)
				return RETURN_CODE.FAIL_GENERAL_ERROR;
			
			RETURN_CODE ret = IDTechComm.sendCommand(cmd, ref data, false);
			if (ret != RETURN_CODE.SUCCESS)
				return ret;

			if (data.Length == 2 && data[0] == 0x00)
				return RETURN_CODE.FAIL_NO_RESPONSE;

			int index = 0;
			if (data.Length > 3)
			{
				if (data[2] == 0xFF || data[2] == 0x51)
					index = 1;
			}

			if (data != null && data.Length > 0x40 && data[4 + index] != 0x00)
				return Common.getIDGError(data[5], data[6 + index]);

			return ret;
		}

		/// <summary>
		/// This command request the current list of SDK exceptions from the database.
		/// Return: STATUS_SUCCESS: Status of Operation. 
		/// </summary>
		public static RETURN_CODE emv_retrieveExceptionList(ref byte[ ] list)
		{
			byte[] data = new byte[4] { 0x0A, 0xFF, 0x4D, 0x00 };
			byte[] cmd = new byte[4];
			if (cmd.Length < 12)
				return RETURN_CODE.FAIL_GENERAL_ERROR;
			
			RETURN_CODE ret = IDTechComm.sendCommand(cmd, ref data, false);
			if (ret != RETURN_CODE.SUCCESS)
				return ret;

			if (data.Length == 2 && data[0] == 0x00)
				return RETURN_CODE.FAIL_NO_RESPONSE;

			int index = 0;
			if (data.Length > 3)
			{
				if (data[2] == 0xFF || data[2] == 0x51)
					index = 1;
			}

			if (data != null && data.Length > 0x40 && data[4 + index] != 0x00)
				return Common.getIDGError(data[5], data[6 + index]);

			if (data[8] != 0x00)
				return Common.getIDGError(data[9], data[10]);

			if (data.Length > (12 + index))
			{
				list = new byte[data.Length - (16 + index)];
				Array.Copy(data, 20 + index, list, 0, list.Length);
			}
			return ret;
		}

		/// <summary>
		/// This command requests the list of Certificate Revocation Lists known to the SDK 
		/// and returns them in a Constructed TLV format with root tag DF91.
		/// Return: STATUS_SUCCESS: Status of Operation. 
		/// </summary>
		private static RETURN_CODE emv_retrieveCRLListIDG(ref byte[] record)
		{
			byte[] data = new byte[4] { 0x09, 0xFF, 0x4E, 0x00 };
			byte[] cmd = new byte[4];
			if (cmd.Length < 12)
				return RETURN_CODE.FAIL_GENERAL_ERROR;

			RETURN_CODE ret = IDTechComm.sendCommand(cmd, ref data, false);
			if (ret != RETURN_CODE.SUCCESS)
				return ret;

			if (data.Length == 2 && data[0] == 0x00)
				return RETURN_CODE.FAIL_NO_RESPONSE;

			int index = 0;
			if (data.Length > 3)
			{
				if (data[2] == 0xFF || data[2] == 0x51)
					index = 1;
			}

			if (data != null && data.Length > 0x40 && data[4 + index] != 0x00)
				return Common.getIDGError(data[5], data[6 + index]);

			if (data.Length > (12 + index))
			{
				record = new byte[data.Length - (16 + index)];
				Array.Copy(data, 20 + index, record, 0, record.Length);
			}
			return ret;
		}

		/// <summary>
		/// This command request a single of SDK transaction log record along with the amount 
		/// of records in the log.The length of the data field is returned first followed by 
		/// the actual data in the log.
		/// </summary>
		public static RETURN_CODE emv_getTransactionLogRecord(ref byte[] record, ref int remaining)
		{
			byte[] data = new byte[7] { 0x09, 0xFF, 0x4A, 0x00, 0x00, 0x01, 0x00 };
			byte[] cmd = new byte[4];
			if (cmd.Length < 12)
				return RETURN_CODE.FAIL_GENERAL_ERROR;

			RETURN_CODE ret = IDTechComm.sendCommand(cmd, ref data, false);
			if (ret != RETURN_CODE.SUCCESS)
				return ret;

			if (data.Length == 2 && data[0] == 0x00)
				return RETURN_CODE.FAIL_NO_RESPONSE;

			int index = 0;
			if (data.Length > 3)
			{
				if (data[2] == 0xFF || data[2] == 0x51)
					index = 1;
			}

			if (data != null && data.Length > 0x40 && data[4 + index] != 0x00)
				return Common.getIDGError(data[5], data[6 + index]);

			// remaining is reset to 0 first, so a reply too short to hold a record reports none
			// left.
			remaining = 0;
			if (data.Length > (14 + index))
			{
				record = new byte[data.Length - 18];
				Array.Copy(data, 22 + index, record, 0, record.Length);

				// The remaining count is four bytes, least significant first, starting at
				// 14+index: 03 01 00 00 gives 3 + 1×256 = 259.
				remaining = data[14 + index] + data[15 + index] * 256 + data[16 + index] * (256 * 256) + data[17 + index] * (256 * 256 * 256);
			}
			return ret;
		}

		/// <summary>
		/// This command request the SDK CRL log record along with the amount of records in the log. 
		/// The length of the data field is returned first followed by the actual data in the log.
		/// </summary>
		public static RETURN_CODE emv_getCRLStatus(ref byte[] status)
		{
			byte[] data = new byte[4];
			byte[] cmd = new byte[4];
			if (cmd.Length < 12)
				return RETURN_CODE.FAIL_GENERAL_ERROR;

			RETURN_CODE ret = IDTechComm.sendCommand(cmd, ref data, false);
			if (ret != RETURN_CODE.SUCCESS)
				return ret;

			if (data.Length == 2 && data[0] == 0x00)
				return RETURN_CODE.FAIL_NO_RESPONSE;

			int index = 0;
			if (data.Length > 3)
			{
				if (data[2] == 0xFF || data[2] == 0x51)
					index = 1;
			}

			if (data != null && data.Length > 0x40 && data[4 + index] != 0x00)
				return Common.getIDGError(data[5], data[6 + index]);

			status = new byte[data.Length - (8 + index)];
			Array.Copy(data, 12 + index, status, 0, status.Length);
			return ret;
		}

		/// <summary>
		/// This command request the SDK transaction log record along with the amount 
		/// of records in the log.The length of the data field is returned first followed 
		/// by the actual data in the log.
		/// </summary>
		public static RETURN_CODE emv_getTransactionLogStatus(ref byte[] status)
		{
			byte[] data = new byte[4];
			byte[] cmd = new byte[4];
			if (cmd.Length < 12)
				return RETURN_CODE.FAIL_GENERAL_ERROR;

			RETURN_CODE ret = IDTechComm.sendCommand(cmd, ref data, false);
			if (ret != RETURN_CODE.SUCCESS)
				return ret;

			if (data.Length == 2 && data[0] == 0x00)
				return RETURN_CODE.FAIL_NO_RESPONSE;

			int index = 0;
			if (data.Length > 3)
			{
				if (data[2] == 0xFF || data[2] == 0x51)
					index = 1;
			}

			if (data != null && data.Length > 0x40 && data[4 + index] != 0x00)
				return Common.getIDGError(data[5], data[6 + index]);

			status = new byte[data.Length - (8 + index)];
			Array.Copy(data, 12 + index, status, 0, status.Length);
			return ret;
		}

		/// <summary>
		/// This command requests the SDK exception log record along with the amount 
		/// of records in the log.The length of the data field is returned first followed 
		/// by the actual data in the log.
		/// </summary>
		public static RETURN_CODE emv_getExemptionLogStatus(ref byte[] status)
		{
			byte[] data = new byte[4];
			byte[] cmd = new byte[4];
			if (cmd.Length < 12)
				return RETURN_CODE.FAIL_GENERAL_ERROR;

			RETURN_CODE ret = IDTechComm.sendCommand(cmd, ref data, false);
			if (ret != RETURN_CODE.SUCCESS)
				return ret;

			if (data.Length == 2 && data[0] == 0x00)
				return RETURN_CODE.FAIL_NO_RESPONSE;

			int index = 0;
			if (data.Length > 3)
			{
				if (data[2] == 0xFF || data[2] == 0x51)
					index = 1;
			}

			if (data != null && data.Length > 0x40 && data[4 + index] != 0x00)
				return Common.getIDGError(data[5], data[6 + index]);

			status = new byte[data.Length - (8 + index)];
			Array.Copy(data, 12 + index, status, 0, status.Length);
			return ret;
		}

		/// <summary>
		/// This command clears the SDK transaction log. The Transaction Log contains some transaction details 
		/// useful to merchants such as date and time, transaction values, transaction type, and outcome.
		/// Return: STATUS_SUCCESS: Status of Operation. 
		/// </summary>
		public static RETURN_CODE emv_clearTransactionLog()
		{
			byte[] data = new byte[4];
			byte[] cmd = new byte[4];
			if (cmd.Length < 8)
				return RETURN_CODE.FAIL_GENERAL_ERROR;

			RETURN_CODE ret = IDTechComm.sendCommand(cmd, ref data, false);
			if (ret != RETURN_CODE.SUCCESS)
				return ret;

			if (data[2] != 0x21)
			{
				if (data.Length == 7 || data.Length == 8 || data.Length == 11)
				{
					if (data[2] == 0x21)
					{
						return (RETURN_CODE)((data[4] << 8) + data[5]);
					}
				}
				return RETURN_CODE.FAIL_GENERAL_ERROR;
			}

			return ret;
			
		}

		/// <summary>
		/// This command requests to set the Transaction data. 
		/// Return: STATUS_SUCCESS: Status of Operation. 
		/// </summary>
		public static RETURN_CODE emv_setTerminalData(byte[] tlv)
		{
			if (tlv == null)
				return RETURN_CODE.FAIL_INVALID_PARAMETER_DATA;
			if (tlv.Length == 0)
				return RETURN_CODE.FAIL_INVALID_PARAMETER_DATA;

			byte[] data = new byte[4];
			byte[] cmd = new byte[0];

			Dictionary<string, string> dict = new Dictionary<string, string>();
			// Validated like emv_setApplicationData: the TLV must parse to at least one tag, and
			// that tag count becomes the prefix.
			dict = Common.processTLVUnencrypted(tlv, false);
			if (dict == null)
				return RETURN_CODE.FAIL_INVALID_PARAMETER_DATA;
			if (dict.Count == 0)
				return RETURN_CODE.FAIL_INVALID_PARAMETER_DATA;

			// Payload is the tag count as one byte, 0x00, then the TLV unchanged; four tags give
			// 04 00 followed by the TLV.
			cmd = Common.grsiP2Command(0x80, 0x00, 
				Common.getByteArray(
					dict.Count.ToString("X2") +	"00" + 
					Common.getHexStringFromBytes(tlv)
					)
				);

			if (cmd.Length < 12)
				return RETURN_CODE.FAIL_INVALID_PARAMETER_DATA;

			RETURN_CODE ret = IDTechComm.sendCommand(cmd, ref data, false);
			if (ret != RETURN_CODE.SUCCESS)
				return ret;

			if (data.Length == 2 && data[0] == 0x00)
				return RETURN_CODE.FAIL_NO_RESPONSE;

			int index = 0;
			if (data.Length > 3)
			{
				if (data[2] == 0xFF || data[2] == 0x51)
					index = 1;
			}

			if (data != null && data.Length > 0x40 && data[4 + index] != 0x00)
				return Common.getIDGError(data[5], data[6 + index]);

			return ret;
		}

		/// <summary>
		/// This command requests the Receive Application Data from the SDK.
		/// Return: STATUS_SUCCESS: Status of Operation. 
		/// </summary>
		private static RETURN_CODE emv_setCAPKIDG(byte[] key)
		{
			if (key == null)
				return RETURN_CODE.FAIL_INVALID_PARAMETER_DATA;
			// Keys shorter than 16 bytes are refused; no upper limit is set here.
			if (key.Length < 16)
				return RETURN_CODE.FAIL_INVALID_PARAMETER_DATA;

			byte[] data = new byte[4];
			byte[] cmd = new byte[4];
			if (cmd.Length < 12)
				return RETURN_CODE.FAIL_GENERAL_ERROR;

			RETURN_CODE ret = IDTechComm.sendCommand(cmd, ref data, false);
			if (ret != RETURN_CODE.SUCCESS)
				return ret;

			if (data.Length == 2 && data[0] == 0x00)
				return RETURN_CODE.FAIL_NO_RESPONSE;

			int index = 0;
			if (data.Length > 3)
			{
				if (data[2] == 0xFF || data[2] == 0x51)
					index = 1;
			}

			if (data != null && data.Length > 0x40 && data[4 + index] != 0x00)
				return Common.getIDGError(data[5], data[6 + index]);

			return ret;
		}

		/// <summary>
		/// This command request is used to set and overwrite a specific Configuration Authority Public Key (CAPK).
		/// Return: STATUS_SUCCESS: Status of Operation. 
		/// </summary>
		public static RETURN_CODE emv_setCAPK(byte[] key)
		{
			if (key == null)
				return RETURN_CODE.FAIL_INVALID_PARAMETER_DATA;
			if (key.Length == 0)
				return RETURN_CODE.FAIL_INVALID_PARAMETER_DATA;

			byte[] data = new byte[4];
			byte[] cmd = new byte[0];
			// The key passes through a hex string and back into bytes and becomes the payload of
			// command 0x83, 0x00, the same code pair that emv_getTerminalMajorConfiguration sends
			// with no payload.
			cmd = Common.grsiP2Command(0x83, 0x00, Common.getByteArray(Common.getHexStringFromBytes(key)));
			if (cmd.Length < 12)
				return RETURN_CODE.FAIL_INVALID_PARAMETER_DATA;

			RETURN_CODE ret = IDTechComm.sendCommand(cmd, ref data, false);
			if (ret != RETURN_CODE.SUCCESS)
				return ret;

			if (data.Length == 2 && data[0] == 0x00)
				return RETURN_CODE.FAIL_NO_RESPONSE;

			int index = 0;
			if (data.Length > 3)
			{
				if (data[2] == 0xFF || data[2] == 0x51)
					index = 1;
			}

			if (data != null && data.Length > 0x40 && data[4 + index] != 0x00)
				return Common.getIDGError(data[5], data[6 + index]);

			return ret;
		}

		/// <summary>
		/// This command sets the Certificate Revocation Lists (CRL) known to the SDK and accepts them in the 
		/// same format as the response of command. 
		/// Return: STATUS_SUCCESS: Status of Operation.
		/// </summary>
		public static RETURN_CODE emv_setCRL(byte[] list)
		{
			if (list == null)
				return RETURN_CODE.FAIL_INVALID_PARAMETER_DATA;
			if (list.Length == 0)
				return RETURN_CODE.FAIL_INVALID_PARAMETER_DATA;

			byte[] data = new byte[4];
			byte[] cmd = new byte[0];

			// The list length goes first as two bytes, low byte then high: a 300-byte list
			// (0x012C) is prefixed with 2C 01. The masks keep only the low 16 bits of the length.
			int length = list.Length;
			int lengthLow = length & 0x00FF;
			int lengthHigh = (length >> 8) & 0x00FF;

			// Command 0x85, 0x00 with this payload sets the list; emv_retrieveCRLList sends the
			// same code pair with no payload.
			cmd = Common.grsiP2Command(0x85, 0x00, 
				Common.getByteArray(
					lengthLow.ToString("X2") +
					lengthHigh.ToString("X2") +
					Common.getHexStringFromBytes(list)
					)
				);

			if (cmd.Length < 12)
				return RETURN_CODE.FAIL_INVALID_PARAMETER_DATA;

			RETURN_CODE ret = IDTechComm.sendCommand(cmd, ref data, false);
			if (ret != RETURN_CODE.SUCCESS)
				return ret;

			if (data.Length == 2 && data[0] == 0x00)
				return RETURN_CODE.FAIL_NO_RESPONSE;

			int index = 0;
			if (data.Length > 3)
			{
				if (data[2] == 0xFF || data[2] == 0x51)
					index = 1;
			}

			if (data != null && data.Length > 0x40 && data[4 + index] != 0x00)
				return Common.getIDGError(data[5], data[6 + index]);

			return ret;
		}

		/// <summary>
		/// This command requests a list of all the AIDs on the SDK and returns the information only about one AID.
		/// Return: STATUS_SUCCESS: Status of Operation. 
		/// </summary>
		private static RETURN_CODE emv_retrieveApplicationDataVP8800(byte[] AID, ref byte[] tlv)
		{
			if (AID == null || AID.Length == 0)
				return RETURN_CODE.FAIL_INVALID_PARAMETER_DATA;

			byte[] data = Common.getByteArray("05FF23" + Common.getHexStringFromBytes(AID) + "00");
			data[3] = (byte)(AID.Length);

			byte[] cmd = new byte[0];
			if (cmd.Length < 12)
				return RETURN_CODE.FAIL_GENERAL_ERROR;

			RETURN_CODE ret = IDTechComm.sendCommand(cmd, ref data, false, 2500);
			if (ret != RETURN_CODE.SUCCESS)
				return ret;

			if (data.Length == 2 && data[0] == 0x00)
				return RETURN_CODE.FAIL_NO_RESPONSE;

			int index = 0;
			if (data.Length > 3)
			{
				if (data[2] == 0xFF || data[2] == 0x51)
					index = 1;
			}

			if (data != null && data.Length > 0x40 && data[4 + index] != 0x00)
				return Common.getIDGError(data[5], data[6 + index]);

			tlv = new byte[data.Length - (8 + index)];
			Array.Copy(data, 12 + index, tlv, 0, tlv.Length);

			return RETURN_CODE.SUCCESS;
		}

		/// <summary>
		/// Fetches one AID's configuration as TLV, using the length field in the reply to decide
		/// how many bytes to return.
		/// </summary>
		public static RETURN_CODE emv_retrieveApplicationData(byte[] AID, ref byte[] tlv)
		{
			if (AID == null)
				return RETURN_CODE.FAIL_INVALID_PARAMETER_DATA;
			if (AID.Length == 0)
				return RETURN_CODE.FAIL_INVALID_PARAMETER_DATA;

			byte[] data = new byte[4];
			byte[] cmd = new byte[0];
			// The AID is the payload of command 0x82, 0x03.
			cmd = Common.grsiP2Command(0x82, 0x03, AID);
			if (cmd.Length < 12)
				return RETURN_CODE.FAIL_INVALID_PARAMETER_DATA;

			RETURN_CODE ret = IDTechComm.sendCommand(cmd, ref data, false);
			if (ret != RETURN_CODE.SUCCESS)
				return ret;

			if (data.Length == 2 && data[0] == 0x00)
				return RETURN_CODE.FAIL_NO_RESPONSE;

			int index = 0;
			if (data.Length > 3)
			{
				if (data[2] == 0xFF || data[2] == 0x51)
					index = 1;
			}

			if (data != null && data.Length > 0x40 && data[4 + index] != 0x00)
				return Common.getIDGError(data[5], data[6 + index]);

			if (data.Length < 12 + index)
				return RETURN_CODE.FAIL_GENERAL_ERROR;

			// The value length is two bytes, high first, at 8+index and 9+index, minus 4: 0x00
			// 0x24 gives 36 − 4 = 32 bytes copied from 12+index. A negative result or one longer
			// than the remaining bytes returns FAIL_GENERAL_ERROR and leaves tlv unchanged.
			int length = data[8 + index] * 256 + data[9 + index] - 4;
			if (length < 0 || data.Length - (12 + index) < length)
				return RETURN_CODE.FAIL_GENERAL_ERROR;

			tlv = new byte[length];
			Array.Copy(data, 12 + index, tlv, 0, tlv.Length);

			return ret;
		}

		/// <summary>
		/// This command requests the Receive SDK CAPK InfoIDG.
		/// Return: STATUS_SUCCESS: Status of Operation.
		/// </summary>
		private static RETURN_CODE emv_retrieveCAPKIDG(byte[] capk, ref byte[] key)
		{
			if (capk == null)
				return RETURN_CODE.FAIL_INVALID_PARAMETER_DATA;
			if (capk.Length != 6)
				return RETURN_CODE.FAIL_INVALID_PARAMETER_DATA;
			byte[] data = new byte[4];
			byte[] cmd = new byte[4];
			if (cmd.Length < 12)
				return RETURN_CODE.FAIL_GENERAL_ERROR;

			RETURN_CODE ret = IDTechComm.sendCommand(cmd, ref data, false);
			if (ret != RETURN_CODE.SUCCESS)
				return ret;

			if (data.Length == 2 && data[0] == 0x00)
				return RETURN_CODE.FAIL_NO_RESPONSE;

			int index = 0;
			if (data.Length > 3)
			{
				if (data[2] == 0xFF || data[2] == 0x51)
					index = 1;
			}

			if (data != null && data.Length > 0x40 && data[4 + index] != 0x00)
				return Common.getIDGError(data[5], data[6 + index]);

			key = new byte[data.Length - (8 + index)];
			Array.Copy(data, 12 + index, key, 0, key.Length);

			byte temp = key[27];
			key[27] = key[28];
			key[28] = temp;

			return ret;
		}

		/// <summary>
		/// This command requests the Receive Application Data from the SDK.
		/// Return: STATUS_SUCCESS: Status of Operation. 
		/// </summary>
		public static RETURN_CODE emv_retrieveCAPK(byte[] capk, ref byte[] key)
		{
			if (capk == null)
				return RETURN_CODE.FAIL_INVALID_PARAMETER_DATA;
			// The CAPK identifier must be exactly six bytes; it is sent as the payload of command
			// 0x83, 0x03.
			if (capk.Length != 6)
				return RETURN_CODE.FAIL_INVALID_PARAMETER_DATA;

			byte[] data = new byte[4];
			byte[] cmd = new byte[4];
			cmd = Common.grsiP2Command(0x83, 0x03, capk);
			if (cmd.Length < 12)
				return RETURN_CODE.FAIL_INVALID_PARAMETER_DATA;

			RETURN_CODE ret = IDTechComm.sendCommand(cmd, ref data, false);
			if (ret != RETURN_CODE.SUCCESS)
				return ret;

			if (data.Length == 2 && data[0] == 0x00)
				return RETURN_CODE.FAIL_NO_RESPONSE;

			int index = 0;
			if (data.Length > 3)
			{
				if (data[2] == 0xFF || data[2] == 0x51)
					index = 1;
			}

			if (data != null && data.Length > 0x40 && data[4 + index] != 0x00)
				return Common.getIDGError(data[5], data[6 + index]);

			// Every byte from 12+index to the end of the reply is returned as the key; no length
			// field is consulted.
			key = new byte[data.Length - (12 + index)];
			Array.Copy(data, 12 + index, key, 0, key.Length);
			return ret;
		}

		/// <summary>
		/// This command requests the Receive SDK CAPK RID index Information.
		/// Return: STATUS_SUCCESS: Status of Operation.
		/// </summary>
		private static RETURN_CODE ctls_retrieveCAPKRIDIndexes(byte[] RID, ref byte[] indexes)
		{
			byte[] data = new byte[4];
			byte[] cmd = new byte[4];

			if (RID == null)
				return RETURN_CODE.FAIL_INVALID_PARAMETER_DATA;
			if (RID.Length != 5)
				return RETURN_CODE.FAIL_INVALID_PARAMETER_DATA;
			if (cmd.Length < 12)
				return RETURN_CODE.FAIL_GENERAL_ERROR;

			RETURN_CODE ret = IDTechComm.sendCommand(cmd, ref data, false);
			if (ret != RETURN_CODE.SUCCESS)
				return ret;

			if (data.Length == 2 && data[0] == 0x00)
				return RETURN_CODE.FAIL_NO_RESPONSE;

			int index = 0;
			if (data.Length > 3)
			{
				if (data[2] == 0xFF || data[2] == 0x51)
					index = 1;
			}

			if (data != null && data.Length > 0x40 && data[4 + index] != 0x00)
				return Common.getIDGError(data[5], data[6 + index]);

			if (data[8] != 0x00)
				return Common.getIDGError(data[9], data[10]);

			indexes = new byte[data[10 + index] * 256 + data[11 + index] - 4];
			if (data.Length > (12 + index))
			{
				for (int key=0; key<indexes.Length; key +=2)
				{
					indexes[key] = data[key + 12 + index + 4];
				}
			}
			else
			{
				indexes = new byte[2];
			}

			return ret;
		}

		/// <summary>
		/// This command requests the Receive Application's Data from the VP5300 & ID-USB SP.
		/// The returned Only contains the information on the AIDs supported only in Contactless Mode.
		/// Return: STATUS_SUCCESS: Status of Operation.
		/// </summary>
		private static RETURN_CODE ctls_retrieveCAPKRIDList(ref byte[] keys)
		{
			byte[] data = new byte[4];
			byte[] cmd = new byte[4];
			if (cmd.Length < 12)
				return RETURN_CODE.FAIL_GENERAL_ERROR;

			RETURN_CODE ret = IDTechComm.sendCommand(cmd, ref data, false);
			if (ret != RETURN_CODE.SUCCESS)
				return ret;

			if (data.Length == 2 && data[0] == 0x00)
				return RETURN_CODE.FAIL_NO_RESPONSE;

			int index = 0;
			if (data.Length > 3)
			{
				if (data[2] == 0xFF || data[2] == 0x51)
					index = 1;
			}

			if (data != null && data.Length > 0x40 && data[4 + index] != 0x00)
				return Common.getIDGError(data[5], data[6 + index]);

			keys = new byte[data.Length - 8];
			Array.Copy(data, 12 + index, keys, 0, keys.Length);

			return ret;
		}

		/// <summary>
		/// This command requests the Receive SDK CAPK ListIDG.
		/// Return: STATUS_SUCCESS: Status of Operation.
		/// </summary>
		private static RETURN_CODE emv_retrieveCAPKListIDG(ref byte[] keys)
		{
			return RETURN_CODE.FAIL_GENERAL_ERROR;
		}

		/// <summary>
		/// This command requests the Receive SDK CAPK ListIDG.
		/// Return: STATUS_SUCCESS: Status of Operation.
		/// </summary>
		public static RETURN_CODE emv_retrieveCAPKList(ref byte[] keys)
		{
			byte[] data = new byte[4];
			byte[] cmd = new byte[4];
			// Command 0x85, 0x03 with no payload; the key list is every byte from 12+index to the
			// end.
			cmd = Common.grsiP2Command(0x85, 0x03);
			if (cmd.Length < 12)
				return RETURN_CODE.FAIL_INVALID_PARAMETER_DATA;

			RETURN_CODE ret = IDTechComm.sendCommand(cmd, ref data, false);
			if (ret != RETURN_CODE.SUCCESS)
				return ret;

			if (data.Length == 2 && data[0] == 0x00)
				return RETURN_CODE.FAIL_NO_RESPONSE;

			int index = 0;
			if (data.Length > 3)
			{
				if (data[2] == 0xFF || data[2] == 0x51)
					index = 1;
			}

			if (data != null && data.Length > 0x40 && data[4 + index] != 0x00)
				return Common.getIDGError(data[5], data[6 + index]);

			keys = new byte[data.Length - (12 + index)];
			Array.Copy(data, 12 + index, keys, 0, keys.Length);
			return ret;
		}

		/// <summary>
		/// This command requests the ReceiveCRL status from the SDK and returns them as TLV info.
		/// Return: STATUS_SUCCESS: Status of Operation. 
		/// </summary>
		public static RETURN_CODE emv_retrieveCRLList(ref byte[] list)
		{
			byte[] data = new byte[4];
			byte[] cmd = new byte[4];
			cmd = Common.grsiP2Command(0x85, 0x00);
			if (cmd.Length < 12)
				return RETURN_CODE.FAIL_INVALID_PARAMETER_DATA;

			RETURN_CODE ret = IDTechComm.sendCommand(cmd, ref data, false);
			if (ret != RETURN_CODE.SUCCESS)
				return ret;

			if (data.Length == 2 && data[0] == 0x00)
				return RETURN_CODE.FAIL_NO_RESPONSE;

			int index = 0;
			if (data.Length > 3)
			{
				if (data[2] == 0xFF || data[2] == 0x51)
					index = 1;
			}

			if (data != null && data.Length > 0x40 && data[4 + index] != 0x00)
				return Common.getIDGError(data[5], data[6 + index]);

			if (data.Length < 12 + index)
				return RETURN_CODE.FAIL_GENERAL_ERROR;

			// Here the length is two bytes, high first, at 7+index and 8+index, minus 4, one
			// position earlier than in emv_retrieveApplicationData: 0x00 0x14 gives 16 bytes
			// starting at 12+index.
			int length = data[7 + index] * 256 + data[8 + index] - 4;
			if (length < 0 || data.Length - (12 + index) < length)
				return RETURN_CODE.FAIL_GENERAL_ERROR;

			list = new byte[length];
			Array.Copy(data, 12 + index, list, 0, list.Length);

			return ret;
		}

		/// <summary>
		/// This command requests the Receive Application Data from the VP5300 & ID-USB SP.
		/// </summary>
		public static RETURN_CODE emv_retrieveTerminalData(ref byte[] tlv)
		{
			byte[] data = new byte[4];
			byte[] cmd = new byte[0];
			// Command 0x82, 0x00 with no payload; the terminal TLV is every byte from 12+index on.
			cmd = Common.grsiP2Command(0x82, 0x00);
			if (cmd.Length < 12)
				return RETURN_CODE.FAIL_INVALID_PARAMETER_DATA;

			RETURN_CODE ret = IDTechComm.sendCommand(cmd, ref data, false);
			if (ret != RETURN_CODE.SUCCESS)
				return ret;

			if (data.Length == 2 && data[0] == 0x00)
				return RETURN_CODE.FAIL_NO_RESPONSE;

			int index = 0;
			if (data.Length > 3)
			{
				if (data[2] == 0xFF || data[2] == 0x51)
					index = 1;
			}

			if (data != null && data.Length > 0x40 && data[4 + index] != 0x00)
				return Common.getIDGError(data[5], data[6 + index]);

			tlv = new byte[data.Length - (12 + index)];
			Array.Copy(data, 12 + index, tlv, 0, tlv.Length);

			return ret;
		}

		/// <summary>
		/// This command requests to continue the current contactless transaction processing.
		/// Return: STATUS_SUCCESS: Status of Operation. 
		/// </summary>
		public static RETURN_CODE emv_continueTransactionForCV(int result, byte[] pinblock)
		{
			// The result code must fall in the CVM_CODE range from OFFLINE_PIN_VERIFIED to
			// CARD_SIGNED, compared as integers.
			if (result < (int)CVM_CODE.OFFLINE_PIN_VERIFIED ||
				result > (int)CVM_CODE.CARD_SIGNED)
			{
				return RETURN_CODE.FAIL_INVALID_PARAMETER_DATA;
			}

			// For an online PIN result, a PIN block that is present but not eight bytes is
			// rejected; the next block applies the same eight-byte rule to any non-empty PIN
			// block.
			if (result == (int)CVM_CODE.ONLINE_PIN_ENTERED &&
				pinblock != null && pinblock.Length != 8)
			{
				return RETURN_CODE.FAIL_INVALID_PARAMETER_DATA;
			}

			byte[] data = new byte[4];
			// The command starts as two zero bytes and the result code; a PIN block, when given,
			// is appended to make 11 bytes.
			byte[] cmd = new byte[3] { 0x00, 0x00, (byte)result };

			if (pinblock != null && pinblock.Length != 0)
			{
				if (pinblock.Length != 8)
					return RETURN_CODE.FAIL_INVALID_PARAMETER_DATA;

				cmd = new byte[11] { 0x00, 0x00, (byte)result, pinblock[0], pinblock[1], pinblock[2], pinblock[3], pinblock[4], pinblock[5], pinblock[6], pinblock[7] };
			}

			if (data.Length < 12)
				return RETURN_CODE.FAIL_GENERAL_ERROR;

			RETURN_CODE ret = RETURN_CODE.STATUS_GENERIC_ERROR;
			if (data.Length < 12)
				return RETURN_CODE.FAIL_GENERAL_ERROR;

			ret = IDTechComm.sendCommand(data, ref cmd, false, 60000, "");
			if (ret == RETURN_CODE.SUCCESS)
			{
				if (cmd != null)
				{
					new IDTech_parse().processReceivedData(IDT_DEVICE_Types.IDT_DEVICE_UNIPAYI_V, cmd, IDTechComm.currentComm());
					Array.Clear(cmd, 0, cmd.Length);
				}

				if (cmd != null)
				{
					if (IDT_Device.clearArrays)
						Array.Clear(cmd, 0, cmd.Length);
				}

				return RETURN_CODE.SUCCESS;
			}

			if (ret == RETURN_CODE.FAIL_NOT_CONNECTED)
			{
				ret = RETURN_CODE.FAIL_TIMEOUT;
			}
			int index = 0;
			if (cmd.Length > 3)
			{
				if (cmd[2] == 0xFF || cmd[2] == 0x51)
					index = 1;
			}

			if (cmd != null && cmd.Length > 0x40 && cmd[4 + index] != 0x00)
				return Common.getIDGError(cmd[5], cmd[6 + index]);


			if (ret != RETURN_CODE.SUCCESS)
				return ret;


			IDTechComm idtComm = IDTechComm.currentComm();
			if (idtComm != null)
				idtComm.emvEvent = true;

			return ret;
		}

		/// <summary>
		/// Starts a transaction. Amount, other-amount and type tags are added when the caller did
		/// not supply them, and command 0x46 is sent with the fallback flag and timeout.
		/// processingEMV is left raised on success.
		/// </summary>
		public static RETURN_CODE emv_startTransaction(Double amount, Double amtOther, int exponent, int type, int timeout, byte[] tags, bool forceOnline, bool isFastEMV = false)
		{
			// Both amounts must lie between 0 and 9999999999, which keeps the whole part at ten
			// digits or fewer before it is padded to twelve.
			if (amount < 0.00 || amount > 9999999999)
			{
				return RETURN_CODE.FAIL_INVALID_PARAMETER_DATA;
			}

			if (amtOther < 0 || amtOther > 9999999999)
			{
				return RETURN_CODE.FAIL_INVALID_PARAMETER_DATA;
			}

			// Fast EMV mode is set on the comm layer before any command is built.
			IDTechComm.setFastEMV(isFastEMV);

			// emvEvent stays set while the command goes out. It is cleared again before the
			// timeout-rejection, send-failure, status-rejection and success returns.
			IDTechComm idtComm = IDTechComm.currentComm();
			if (idtComm != null)
				idtComm.emvEvent = true;

			RETURN_CODE ret;
			byte[] data = new byte[4];
			byte[] cmd = new byte[4];

			// The listener waits ten seconds longer than the transaction timeout, in milliseconds:
			// a 30-second timeout gives 40000.
			IDTechComm.setListenTimeout((timeout + 10) * 1000);

			// Stored on IDT_Device because emv_authenticateTransaction reads them later; without a
			// prior start or activate call, it sends whatever values IDT_Device already held.
			IDT_Device._forceOnline = forceOnline;
			IDT_Device._timeout = timeout;

			// The fallback setting becomes the first payload byte: 01 when fallback is allowed, 00
			// otherwise.
			string allowFallback = IDT_Device._allowFallback ? "01" : "00";

			IDTechComm idtechComm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType());
			// processingEMV stays true after a successful start; in this method only the
			// timeout-rejection and send-failure paths reset it.
			if (idtechComm != null)
				idtechComm.processingEMV = true;

			// The timeout is encoded by Common.getTimeout, and both copies sit back to back in the
			// payload after the fallback byte.
			string timeoutValue = Common.getTimeout(timeout);
			string timeoutValue2 = Common.getTimeout(timeout);

			if (tags == null) tags = new byte[0];
			// Caller tags take precedence: 9F02, 9F03 and 9C are added only when the parsed tag
			// list lacks them.
			Dictionary<string, string> dict = Common.processTLVUnencrypted(tags, false);
			char[] decimalPoint = new char[1] { (char)0x2E };
			string temp;
			if (!dict.TryGetValue("9F02", out temp))
			{
				// Converts the amount to 12 digits with an implied exponent. The invariant-culture
				// string is split at '.', fraction digits fill the exponent places, and the whole
				// part sits just to their left. For 12.5 with exponent 2, whole "12" and fraction
				// "5" give "50", and the result is 000000001250.
				String[] substr = amount.ToString(System.Globalization.CultureInfo.InvariantCulture).Split(decimalPoint);
				char[] num = new char[] { '0' };
				if (substr.Length == 2)
					num = substr[1].ToCharArray();

				char[] exp = new char[exponent];
				char[] whole = substr[0].ToCharArray();

				for (int key = 0; key < exponent; key += 1)
				{
					exp[key] = (char)0x30;
				}

				// Only as many fraction digits as the exponent allows are copied. For 1.239 with
				// exponent 2, "23" is kept and the result is 000000000123; missing places stay
				// '0'.
				int length = exp.Length;
				if (num.Length < length)
					length = num.Length;
				for (int key = 0; key < length; key += 1)
					exp[key] = num[key];

				char[] amountDigits = new char[12];
				for (int key = 0; key < amountDigits.Length; key += 1)
					amountDigits[key] = (char)0x30;

				int e = 0;
				int start = 12 - whole.Length - exp.Length;
				while (e < whole.Length)
				{
					amountDigits[start++] = whole[e++];
				}

				e = 0;
				start = 12 - exp.Length;
				while (e < exp.Length)
				{
					amountDigits[start++] = exp[e++];
				}

				dict.Add("9F02", new string(amountDigits));
			}

			if (!dict.TryGetValue("9F03", out temp))
			{
				// The other amount goes through the same conversion into tag 9F03; an amount of 0
				// gives twelve zeros.
				String[] substr = amtOther.ToString(System.Globalization.CultureInfo.InvariantCulture).Split(decimalPoint);
				char[] num = new char[] { '0' };
				if (substr.Length == 2)
					num = substr[1].ToCharArray();

				char[] exp = new char[exponent];
				char[] whole = substr[0].ToCharArray();

				for (int key = 0; key < exponent; key += 1)
				{
					exp[key] = (char)0x30;
				}

				int length = exp.Length;
				if (num.Length < length)
					length = num.Length;
				for (int key = 0; key < length; key += 1)
					exp[key] = num[key];

				char[] amountDigits = new char[12];
				for (int key = 0; key < amountDigits.Length; key += 1)
					amountDigits[key] = (char)0x30;

				int e = 0;
				int start = 12 - whole.Length - exp.Length;
				while (e < whole.Length)
				{
					amountDigits[start++] = whole[e++];
				}

				e = 0;
				start = 12 - exp.Length;
				while (e < exp.Length)
				{
					amountDigits[start++] = exp[e++];
				}

				dict.Add("9F03", new string(amountDigits));
			}

			if (!dict.TryGetValue("9C", out temp))
			{
				// The transaction type is written as two uppercase hex digits: 0 gives "00" and 32
				// gives "20".
				dict.Add("9C", type.ToString("X2"));
			}

			Common.encodeTags(dict);

			// The timeout is checked only after the comm flags are raised. So before refusing a
			// value outside 0 to 60, this path lowers processingEMV, resumes listening and clears
			// emvEvent.
			if (timeout < 0 || timeout > 60)
			{
				if (idtechComm != null)
					idtechComm.processingEMV = false;

				Profile.resumeListen(idtComm);
				if (idtComm != null)
					idtComm.emvEvent = false;

				return RETURN_CODE.FAIL_GENERAL_ERROR;
			}
			// Payload of command 0x46, 0x00: the fallback byte, both timeout copies, then the
			// encoded tags, which include the amounts and type added above.
			cmd = Common.grsiP2Command(0x46, 0x00, Common.getByteArray(allowFallback + timeoutValue + timeoutValue2 + Common.getHexStringFromBytes(Common.encodeTags(dict))));

			// When an Augusta RS232 connection exists with isAlternate equal to 1,
			// auto-authentication is switched on. The frame is then rebuilt with tag 9F1E and
			// eight 0xFF bytes appended to the tags.
			if (Profile.getComm(IDT_DEVICE_Types.IDT_DEVICE_AUGUSTA, DEVICE_INTERFACE_Types.RS232) != null)
			{
				if (Profile.getComm(IDT_DEVICE_Types.IDT_DEVICE_AUGUSTA, DEVICE_INTERFACE_Types.RS232).isAlternate == 1)
				{
					IDT_Device._autoAuthenticate = true;
					string autoTags = Common.getHexStringFromBytes(Common.encodeTags(dict)) + "9F1E08FFFFFFFFFFFFFF";
					cmd = Common.grsiP2Command(0x46, 0x00, Common.getByteArray(allowFallback + timeoutValue + timeoutValue2 + autoTags));
				}
			}

			if (cmd.Length < 12)
				return RETURN_CODE.FAIL_GENERAL_ERROR;

			IDTechComm.waitForAdditionalData(true);
			ret = IDTechComm.sendCommand(cmd, ref data, false);
			if (ret != RETURN_CODE.SUCCESS)
			{
				if (idtechComm != null)
					idtechComm.processingEMV = false;

				Profile.resumeListen(idtComm);
				if (idtComm != null)
					idtComm.emvEvent = false;

				return ret;
			}

			emvStart = DateTime.Now;

			int index = 0;
			if (data.Length > 3)
			{
				if (data[2] == 0xFF || data[2] == 0x51)
					index = 1;
			}

			// The device accepts when the status byte at 4+index is 0x00 or the byte at 5+index is
			// 0xFF. Otherwise the transaction is cancelled and the code at 6+index is returned
			// offset by ERROR_MODE_FLAG; the cancel result is overwritten by that return value.
			if (data[4 + index] == 0x00 || data[5 + index] == 0xFF)
			{
				ret = RETURN_CODE.SUCCESS;
			}
			else
			{
				if (idtComm != null)
					idtComm.emvEvent = false;

				ret = emv_cancelTransaction();

				return (RETURN_CODE)(data[6 + index] + RETURN_CODE.ERROR_MODE_FLAG);
			}

			if (idtComm != null)
				idtComm.emvEvent = false;

			return ret;
		}

		/// <summary>
		/// This command request to activate contactless card without amount.
		/// Return: STATUS_SUCCESS: Status of Operation. 
		/// </summary>
		public static RETURN_CODE emv_activateTransaction(int timeout, byte[] tags, bool forceOnline, bool isFastEMV = false)
		{
			// Follows emv_startTransaction without building amount or type tags: caller tags pass
			// through as parsed. The same flags, stored IDT_Device values, 0 to 60 timeout range,
			// Augusta handling and status test apply.
			IDTechComm.setFastEMV(isFastEMV);

			IDTechComm idtComm = IDTechComm.currentComm();
			if (idtComm != null)
				idtComm.emvEvent = true;

			RETURN_CODE ret;
			byte[] data = new byte[4];
			byte[] cmd = new byte[4];

			IDTechComm.setListenTimeout((timeout + 10) * 1000);

			IDT_Device._forceOnline = forceOnline;
			IDT_Device._timeout = timeout;

			string allowFallback = IDT_Device._allowFallback ? "01" : "00";

			IDTechComm idtechComm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType());
			if (idtechComm != null)
				idtechComm.processingEMV = true;

			string timeoutValue = Common.getTimeout(timeout);
			string timeoutValue2 = Common.getTimeout(timeout);

			if (tags == null) tags = new byte[0];
			Dictionary<string, string> dict = Common.processTLVUnencrypted(tags, false);
			byte[] encodedTLV = Common.encodeTags(dict);

			if (timeout < 0 || timeout > 60)
			{
				if (idtechComm != null)
					idtechComm.processingEMV = false;

				Profile.resumeListen(idtComm);
				if (idtComm != null)
					idtComm.emvEvent = false;

				return RETURN_CODE.FAIL_GENERAL_ERROR;
			}
			cmd = Common.grsiP2Command(0x46, 0x00, Common.getByteArray(allowFallback + timeoutValue + timeoutValue2 + Common.getHexStringFromBytes(Common.encodeTags(dict))));

			if (Profile.getComm(IDT_DEVICE_Types.IDT_DEVICE_AUGUSTA, DEVICE_INTERFACE_Types.RS232) != null)
			{
				if (Profile.getComm(IDT_DEVICE_Types.IDT_DEVICE_AUGUSTA, DEVICE_INTERFACE_Types.RS232).isAlternate == 1)
				{
					IDT_Device._autoAuthenticate = true;
					string autoTags = Common.getHexStringFromBytes(Common.encodeTags(dict)) + "9F1E08FFFFFFFFFFFFFF";
					cmd = Common.grsiP2Command(0x46, 0x00, Common.getByteArray(allowFallback + timeoutValue + timeoutValue2 + autoTags));
				}
			}

			if (cmd.Length < 12)
				return RETURN_CODE.FAIL_GENERAL_ERROR;

			IDTechComm.waitForAdditionalData(true);
			ret = IDTechComm.sendCommand(cmd, ref data, false);
			if (ret != RETURN_CODE.SUCCESS)
			{
				if (idtechComm != null)
					idtechComm.processingEMV = false;

				Profile.resumeListen(idtComm);
				if (idtComm != null)
					idtComm.emvEvent = false;

				return ret;
			}

			emvStart = DateTime.Now;

			int index = 0;
			if (data.Length > 3)
			{
				if (data[2] == 0xFF || data[2] == 0x51)
					index = 1;
			}

			if (data[4 + index] == 0x00 || data[5 + index] == 0xFF)
			{
				ret = RETURN_CODE.SUCCESS;
			}
			else
			{
				if (idtComm != null)
					idtComm.emvEvent = false;

				// The cancel result is not kept; the device status at 6+index, offset by
				// ERROR_MODE_FLAG, is what gets returned.
				emv_cancelTransaction();

				return (RETURN_CODE)(data[6 + index] + RETURN_CODE.ERROR_MODE_FLAG);
			}

			if (idtComm != null)
				idtComm.emvEvent = false;

			return ret;
		}

		/// <summary>
		/// This command is used to select an application.
		/// Return: STATUS_SUCCESS: Status of Operation. 
		/// </summary>
		public static RETURN_CODE emv_callbackResponseLCD(EMV_LCD_DISPLAY_MODE type, byte selection)
		{
			// The connection is looked up from the stored device and connection types; the PIN and
			// MSR responses use the same lookup.
			IDTechComm idtComm = Profile.getComm(IDT_Device._deviceType, IDT_Device._connectionType);
			// A plain message display needs no answer frame. An acknowledgement packet is written,
			// the data-sent callback gets an empty array, listening resumes, and SUCCESS is
			// returned.
			if (type == EMV_LCD_DISPLAY_MODE.DISPLAY_MESSAGE)
			{
				idtComm.writeARResponsePacket();
				IDT_Device.sendDataSentCallback(idtComm.getDeviceType(), Common.getByteArray(""), idtComm.IP);
				idtComm.resumeEMVListen();
				return RETURN_CODE.SUCCESS;
			}

			byte[] lcdCommand = new byte[0];
			byte[] cmd = new byte[0];
			StringBuilder builder = new StringBuilder();
			string selectionHex = selection.ToString("X2");
			string typeHex = ((int)type).ToString("X2");

			if (type == EMV_LCD_DISPLAY_MODE.DISPLAY_MENU_SELECT)
			{
				builder.Append(":27"+typeHex);
			}
			else
			{
				builder.Append(":28"+typeHex+":27" + selectionHex);
			}

			// A menu selection sends command 0x82, 0x05 with only the mode. Every other mode sends
			// 0x82, 0x06 with a string of the mode, ":27" and the selection's hex digits,
			// converted by getByteArray.
			if (type == EMV_LCD_DISPLAY_MODE.DISPLAY_MENU_SELECT)
			{
				cmd = Common.grsiP2Command(0x82, 0x05, Common.getByteArray(typeHex));
			}
			else
			{
				cmd = Common.grsiP2Command(0x82, 0x06, Common.getByteArray(typeHex + ":27" + selectionHex));
			}
			if (cmd.Length < 12)
				return RETURN_CODE.FAIL_GENERAL_ERROR;

			// If the connection takes the frame through injectEMVCommand, nothing more is written.
			// Otherwise the EMV listener is paused, the frame is written directly and reported
			// through the data-sent callback, and listening resumes; SUCCESS is returned whatever
			// the write reports.
			if (idtComm.injectEMVCommand(cmd))
				return RETURN_CODE.SUCCESS;

			idtComm.pauseEMVListen();
			UInt32 retu = idtComm.usb_com_Write(cmd);
			IDT_Device.sendDataSentCallback(idtComm.getDeviceType(), cmd, idtComm.IP);
			idtComm.resumeEMVListen();

			return RETURN_CODE.SUCCESS;
		}

		/// <summary>
		/// Answers a PIN request during a transaction with command 0x82, 0x07, carrying the mode
		/// and, for online modes, the KSN and PIN block.
		/// </summary>
		public static RETURN_CODE emv_callbackResponsePIN(EMV_PIN_MODE type, byte[] KSN, byte[] PIN)
		{
			byte[] cmd;
			byte[] data = new byte[12];

			// Every mode except offline PIN entry needs a non-empty PIN.
			if (type != EMV_PIN_MODE.OFFLINE_PIN_ENTRY)
			{
				if (PIN == null)
					return RETURN_CODE.FAIL_INVALID_PARAMETER_DATA;
				if (PIN.Length == 0)
					return RETURN_CODE.FAIL_INVALID_PARAMETER_DATA;
			}

			StringBuilder builder = new StringBuilder();

			int tlvLength = 1;

			if (type == EMV_PIN_MODE.OFFLINE_PIN_ENTRY)
			{
				builder.Append("033040");
			}
			else if (type == EMV_PIN_MODE.ONLINE_PIN_ENTRY_TDES ||
					type == EMV_PIN_MODE.ONLINE_PIN_ENTRY_AES_128 || type == EMV_PIN_MODE.ONLINE_PIN_ENTRY_AES_256)
			{
				tlvLength = 3 + PIN.Length;

				builder.Append(tlvLength.ToString("X2") + "00");

				builder.Append(((int)type).ToString("X2"));
				builder.Append(":21");
				builder.Append(PIN.Length.ToString("X2") + "00" + Common.getHexStringFromBytes(PIN));
			}
			else
			{
				tlvLength = 1 + 2 + KSN.Length + 2 + PIN.Length;

				builder.Append(tlvLength.ToString("X2") + "00");
				builder.Append(((int)type).ToString("X2"));

				builder.Append(KSN.Length.ToString("X2") + "00" + Common.getHexStringFromBytes(KSN));

				builder.Append(PIN.Length.ToString("X2") + "00" + Common.getHexStringFromBytes(PIN));
			}

			cmd = Common.getByteArray("0A" + builder.ToString());

			builder = new StringBuilder();

			// Builds the payload that is sent. It starts with the mode as one byte. Online modes
			// then add the KSN as a length byte, 0x00 and the KSN bytes, or ":21" when the KSN is
			// null or empty, followed by the PIN in the same form. A 10-byte KSN and 8-byte PIN
			// give mode, 0A 00 <KSN>, 08 00 <PIN>; offline PIN entry sends the mode alone.
			builder.Append(((int)type).ToString("X2"));
			if (type != EMV_PIN_MODE.OFFLINE_PIN_ENTRY)
			{
				if (KSN == null)
					builder.Append(":21");
				else if (KSN.Length == 0)
					builder.Append(":21");
				else
				{
					builder.Append(KSN.Length.ToString("X2") + "00" + Common.getHexStringFromBytes(KSN));
				}

				builder.Append(PIN.Length.ToString("X2") + "00" + Common.getHexStringFromBytes(PIN));
			}

			data = Common.getByteArray(builder.ToString());

			cmd = Common.grsiP2Command(0x82, 0x07, data);
			if (cmd.Length < 12)
				return RETURN_CODE.FAIL_GENERAL_ERROR;

			IDTechComm idtComm = Profile.getComm(IDT_Device._deviceType, IDT_Device._connectionType);
			// Unlike the LCD response, a missing connection returns FAIL_NOT_CONNECTED here.
			if (idtComm == null)
				return RETURN_CODE.FAIL_NOT_CONNECTED;

			if (idtComm.injectEMVCommand(cmd))
				return RETURN_CODE.SUCCESS;

			bool ret = idtComm.pauseEMVListen();

			var res = idtComm.usb_com_Write(cmd);
			IDT_Device.sendDataSentCallback(idtComm.getDeviceType(), cmd, idtComm.IP);

			idtComm.resumeEMVListen();

			return RETURN_CODE.SUCCESS;
		}

		/// <summary>
		/// Passes swiped card data into a running transaction as command 0x84, 0x03, either by
		/// injection or by sending it and feeding the reply to the connection's parser.
		/// </summary>
		public static RETURN_CODE emv_callbackResponseMSR(byte[] MSR)
		{
			byte[] data = new byte[4];
			byte[] cmd = new byte[4];
			StringBuilder builder = new StringBuilder();

			// The MSR length is written as two bytes, low first: 300 bytes (0x012C) give 2C 01.
			// The block is prefixed with 04 FF and then framed.
			int len = MSR.Length;
			byte lenHigh = (byte)((len >> 8) & 0xFFFF);
			byte lenLow = (byte)(len & 0xFFFF);

			builder.Append(lenLow.ToString("X2"));
			builder.Append(lenHigh.ToString("X2"));

			builder.Append(Common.getHexStringFromBytes(MSR));

			cmd = Common.getByteArray("04FF" + builder.ToString());

			cmd = Common.grsiP2Command(0x84, 0x03, cmd);
			if (cmd.Length < 12)
				return RETURN_CODE.FAIL_GENERAL_ERROR;

			IDTechComm idtComm = Profile.getComm(IDT_Device._deviceType, IDT_Device._connectionType);
			if (idtComm != null)
			{
				// An injected command ends the call. The frame is sent and its reply parsed
				// locally only when there is no connection or injection declines.
				if (idtComm.injectEMVCommand(cmd))
					return RETURN_CODE.SUCCESS;
			}

			RETURN_CODE ret = IDTechComm.sendCommand(cmd, ref data, false);
			if (ret != RETURN_CODE.SUCCESS)
				return ret;

			ret = RETURN_CODE.SUCCESS;

			// The reply is rebuilt by Common.makeCommand; when the result is longer than 25 bytes
			// and byte 1 is 0xFF, that byte becomes 0x51 before the connection parses it.
			byte[] temp = Common.makeCommand(data);
			if (temp.Length > 25 && temp[1] == 0xFF) temp[1] = 0x51;

			Profile.getComm(IDT_Device._deviceType, IDT_Device._connectionType).parseData(temp);

			// A fixed frame is then passed to the connection's EMV callback parser. Its result is
			// not used, and SUCCESS is returned.
			bool ret2 = Profile.getComm(IDT_Device._deviceType, IDT_Device._connectionType).parserEMVCallback(Common.getByteArray("0000000002FF0000"));

			return ret;
		}

		/// <summary>
		/// Sends command 0x47 to continue a started transaction, using the force-online flag and
		/// timeout stored by the last start or activate call.
		/// </summary>
		public static RETURN_CODE emv_authenticateTransaction(Byte[] updatedTLV)
		{
			// With auto-authentication on (set by the Augusta alternate path in start or activate)
			// and stored tags present, the caller's TLV is replaced by a copy of
			// IDT_Device._autoAuthenticateTags.
			if (IDT_Device._autoAuthenticate)
			{
				if (IDT_Device._autoAuthenticateTags != null)
				{
					updatedTLV = new byte[IDT_Device._autoAuthenticateTags.Length];
					Array.Copy(IDT_Device._autoAuthenticateTags, updatedTLV, updatedTLV.Length);
				}
			}
			IDTechComm idtComm = IDTechComm.currentComm();
			if (idtComm != null)
				idtComm.emvEvent = true;

			RETURN_CODE ret;
			byte[] data = new byte[4];
			byte[] cmd = new byte[4];

			IDTechComm idtechComm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType());
			if (idtechComm != null)
				idtechComm.processingEMV = true;

			// A null TLV becomes an empty array, so the hex conversion below always has an array
			// to read.
			if (updatedTLV == null)
				updatedTLV = new byte[0];

			IDTechComm.waitForAdditionalData(true);

			string forceOnline = IDT_Device._forceOnline ? "01" : "00";
			string timeout = Common.getTimeout(IDT_Device._timeout);
			byte[] tempCommand = Common.getByteArray("05ff3d" + forceOnline + timeout + Common.getHexStringFromBytes(updatedTLV));

			// Payload of command 0x47, 0x00: the force-online byte (01 or 00), the timeout, then
			// the TLV. The Augusta alternate path appends tag 9F1E with eight 0xFF bytes.
			cmd = Common.grsiP2Command(0x47, 0x00, Common.getByteArray(forceOnline + timeout + Common.getHexStringFromBytes(updatedTLV)));

			if (Profile.getComm(IDT_DEVICE_Types.IDT_DEVICE_AUGUSTA, DEVICE_INTERFACE_Types.RS232) != null)
			{
				if (Profile.getComm(IDT_DEVICE_Types.IDT_DEVICE_AUGUSTA, DEVICE_INTERFACE_Types.RS232).isAlternate == 1)
				{
					updatedTLV = Common.getByteArray(Common.getHexStringFromBytes(updatedTLV) + "9F1E08FFFFFFFFFFFFFF");
					cmd = Common.grsiP2Command(0x47, 0x00, Common.getByteArray(forceOnline + timeout + Common.getHexStringFromBytes(updatedTLV)));
				}
			}

			if (cmd.Length < 12)
				return RETURN_CODE.FAIL_GENERAL_ERROR;

			// The EMV listener is paused before the send; the send-failure path hands it back
			// through Profile.resumeListen and lowers processingEMV.
			bool pause = Profile.getComm(IDT_Device._deviceType, IDT_Device._connectionType).pauseEMVListen();

			IDTechComm.waitForAdditionalData(true);
			ret = IDTechComm.sendCommand(cmd, ref data, false);
			if (ret != RETURN_CODE.SUCCESS)
			{
				if (idtechComm != null)
					idtechComm.processingEMV = false;

				Profile.resumeListen(idtComm);
				return ret;
			}

			emvStart = DateTime.Now;

			int index = 0;
			if (data.Length > 3)
			{
				if (data[2] == 0xFF || data[2] == 0x51)
					index = 1;
			}

			// Same acceptance rule as the start command: 0x00 at 4+index or 0xFF at 5+index.
			// Otherwise the transaction is cancelled and the code at 6+index plus ERROR_MODE_FLAG
			// is returned.
			if (data[4 + index] == 0x00 || data[5 + index] == 0xFF)
			{
				ret = RETURN_CODE.SUCCESS;
			}
			else
			{
				ret = emv_cancelTransaction();
				return (RETURN_CODE)(data[6 + index] + RETURN_CODE.ERROR_MODE_FLAG);
			}

			if (idtComm != null)
				idtComm.emvEvent = false;

			return ret;
		}

		/// <summary>
		/// Delegates to the shared device controller; the start, activate, authenticate and
		/// complete methods call it when the device rejects their command.
		/// </summary>
		public static RETURN_CODE emv_cancelTransaction()
		{
			return IDT_Device.sharedController.device_cancelTransaction();
		}

		/// <summary>
		/// Finishes a transaction with command 0x8A, reporting the host result and, when there was
		/// no communication error, the auth code, IAD and scripts.
		/// </summary>
		public static RETURN_CODE emv_completeTransaction(bool commError, byte[] authCode, byte[] iad, byte[] tlvScripts, byte[] tlv)
		{
			byte[] data = new byte[4];
			byte[] cmd = new byte[4];

			IDTechComm idtechComm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType());
			if (idtechComm != null)
				idtechComm.processingEMV = true;

			// onlineResult is 00 when communication with the host failed and 01 otherwise; on a
			// communication error the auth code, IAD and scripts are all left out.
			string onlineResult = (commError) ? "00" : "01";
			string authResponse = "";
			string iadData = "";
			string scriptData = "";

			if (!commError)
			{
				// Each value is wrapped as a TLV whose one-byte length is written as two hex
				// digits: a 2-byte auth code 3030 becomes 8A023030. The IAD goes under 9F10 the
				// same way, and scripts are appended as given.
				if (authCode != null)
					authResponse = "8A" + authCode.Length.ToString("X2") + Common.getHexStringFromBytes(authCode);

				if (iad != null)
					iadData = "9F10" + iad.Length.ToString("X2") + Common.getHexStringFromBytes(iad);

				if (tlvScripts != null)
					scriptData = Common.getHexStringFromBytes(tlvScripts);
			}

			// The extra TLV is turned into upper-case hex, so the search below compares against
			// uniform digits.
			string tlvData = (tlv != null) ? Common.getHexStringFromBytes(tlv).ToUpper() : "";

			// IDT_Device._bypassCompletion is set when the hex text contains the characters 71
			// anywhere. The search runs on the text, not on parsed tag boundaries.
			if(tlvData.Contains("71"))	
			{
				IDT_Device._bypassCompletion = true;
			}

			byte[] tlvHex = Common.getByteArray("05ff8a" + onlineResult + authResponse + iadData + scriptData + tlvData);

			// Payload of command 0x8A, 0x00: the online result, the auth code TLV, the IAD TLV,
			// the scripts, then the extra TLV. The Augusta alternate path adds tag 9F1E with eight
			// 0xFF bytes to the end.
			cmd = Common.grsiP2Command(0x8A, 0x00, Common.getByteArray(onlineResult + authResponse + iadData + scriptData + tlvData));

			if (Profile.getComm(IDT_DEVICE_Types.IDT_DEVICE_AUGUSTA, DEVICE_INTERFACE_Types.RS232) != null)
			{
				if (Profile.getComm(IDT_DEVICE_Types.IDT_DEVICE_AUGUSTA, DEVICE_INTERFACE_Types.RS232).isAlternate == 1)
				{
					tlvData += "9F1E08FFFFFFFFFFFFFF";
					cmd = Common.grsiP2Command(0x8A, 0x00, Common.getByteArray(onlineResult + authResponse + iadData + scriptData + tlvData));
				}
			}

			if (cmd.Length < 12)
				return RETURN_CODE.FAIL_GENERAL_ERROR;

			// The EMV listener is paused before the send; the send-failure path resumes it through
			// Profile.resumeListen and lowers processingEMV.
			Profile.getComm(IDT_Device._deviceType, IDT_Device._connectionType).pauseEMVListen();

			IDTechComm.waitForAdditionalData(true);

			RETURN_CODE ret = IDTechComm.sendCommand(cmd, ref data, false);
			IDTechComm idtComm = IDTechComm.currentComm();
			if (ret != RETURN_CODE.SUCCESS)
			{
				if (idtechComm != null)
					idtechComm.processingEMV = false;

				Profile.resumeListen(idtComm);
				return ret;
			}

			emvStart = DateTime.Now;

			int index = 0;
			if (data.Length > 3)
			{
				if (data[2] == 0xFF || data[2] == 0x51)
					index = 1;
			}

			// Acceptance and rejection follow the same status rule as the other transaction
			// commands; emvEvent is cleared only on the accepted path.
			if (data[4 + index] == 0x00 || data[5 + index] == 0xFF)
			{
				ret = RETURN_CODE.SUCCESS;
			}
			else
			{
				ret = emv_cancelTransaction();
				return (RETURN_CODE)(data[6 + index] + RETURN_CODE.ERROR_MODE_FLAG);
			}

			if (idtComm != null)
				idtComm.emvEvent = false;

			return ret;
		}
	}
}
