/*
 * Exposes the UniPay I V reader as a singleton whose methods mostly forward their arguments
 * unchanged to IDTech_device, IDTech_emv, IDTech_icc and IDTech_msr. The device-level commands
 * (DRS, self check, serial number, ping, reboot, pass-through) go through deviceCommand instead,
 * which builds the command and sub-command bytes from Vivopay_Protocol values and sends them with
 * an empty ip. Two of those methods work on the reply: the serial number is decoded as ASCII, and
 * the ping compares the echo with the token it sent. IDTech_parse passes incoming transaction data
 * to the link's EMV event path.
 */
using System;
using UniPayI_V_device;
using UniPayI_V_emv;
using UniPayI_V_icc;
using UniPayI_V_msr;

namespace IDTechSDK
{
    /// <summary>
    /// The UniPay I V reader's controller: each method hands on to the static method of the SDK
    /// class (IDTech_device, IDTech_emv, IDTech_icc, IDTech_msr) that holds the command.
    /// </summary>
    public class IDT_UniPayI_V
    {
        /// <summary>
        /// Created eagerly and never replaced, so every caller shares this one controller.
        /// </summary>
        private static readonly IDT_UniPayI_V instance = new IDT_UniPayI_V();
        public static IDT_UniPayI_V SharedController { get { return instance; } }

        public RETURN_CODE device_setPollMode(byte mode)
        {
            return IDTech_device.device_setPollMode(mode);
        }

        public RETURN_CODE device_setTerminalData(byte[] tlv)
        {
            // device_setTerminalData and emv_setTerminalData call the same method; both names do
            // the same thing, as do the two retrieveTerminalData methods.
            return IDTech_emv.emv_setTerminalData(tlv);
        }

        public RETURN_CODE device_retrieveTerminalData(ref byte[] tlv)
        {
            return IDTech_emv.emv_retrieveTerminalData(ref tlv);
        }

        public RETURN_CODE emv_setTerminalMajorConfiguration(int configuration)
        {
            return IDTech_emv.emv_setTerminalMajorConfiguration(configuration);
        }

        public RETURN_CODE msr_switchUSBInterfaceMode(bool isUSBKeyboardMode)
        {
            return IDTech_msr.msr_switchUSBInterfaceMode(isUSBKeyboardMode);
        }

        /// <summary>Reads the reader's DRS (device status) record.</summary>
        public RETURN_CODE device_getDRS(ref byte[] drs)
        {
            // No data is sent; the reader's reply is returned through drs by reference.
            return deviceCommand(Vivopay_Protocol.GetDRSCmd, null, ref drs);
        }

        /// <summary>Runs the reader's self check; a failed check comes back as the reader's status.</summary>
        public RETURN_CODE device_selfCheck()
        {
            byte[] result = null;
            // The reply is discarded; the caller only learns the return code.
            return deviceCommand(Vivopay_Protocol.SelfCheckCmd, null, ref result);
        }

        public RETURN_CODE emv_getEMVKernelVersion(ref string version)
        {
            return IDTech_emv.emv_getEMVKernelVersion(ref version);
        }

        public RETURN_CODE emv_getEMVKernelCheckValue(ref string value)
        {
            return IDTech_emv.emv_getEMVKernelCheckValue(ref value);
        }

        public RETURN_CODE emv_getEMVConfigurationCheckValue(ref string value)
        {
            return IDTech_emv.emv_getEMVConfigurationCheckValue(ref value);
        }

        public RETURN_CODE emv_startTransaction(double amount, double amtOther, int exponent, int type, int timeout, byte[] tags, bool forceOnline)
        {
            return IDTech_emv.emv_startTransaction(amount, amtOther, exponent, type, timeout, tags, forceOnline);
        }

        public RETURN_CODE emv_authenticateTransaction(byte[] updatedTLV)
        {
            return IDTech_emv.emv_authenticateTransaction(updatedTLV);
        }

        public RETURN_CODE emv_completeTransaction(bool commError, byte[] authCode, byte[] iad, byte[] tlvScripts, byte[] tlv)
        {
            return IDTech_emv.emv_completeTransaction(commError, authCode, iad, tlvScripts, tlv);
        }

        public RETURN_CODE emv_retrieveTransactionResult(byte[] tags, ref IDTTransactionData tlv)
        {
            return IDTech_emv.emv_retrieveTransactionResult(tags, ref tlv);
        }

        public RETURN_CODE emv_retrieveApplicationData(byte[] aid, ref byte[] tlv)
        {
            return IDTech_emv.emv_retrieveApplicationData(aid, ref tlv);
        }

        public RETURN_CODE emv_setApplicationData(byte[] name, byte[] tlv)
        {
            return IDTech_emv.emv_setApplicationData(name, tlv);
        }

        public RETURN_CODE emv_removeApplicationData(byte[] aid)
        {
            return IDTech_emv.emv_removeApplicationData(aid);
        }

        public RETURN_CODE emv_removeAllApplicationData()
        {
            return IDTech_emv.emv_removeAllApplicationData();
        }

        public RETURN_CODE emv_retrieveAIDList(ref byte[][] list)
        {
            return IDTech_emv.emv_retrieveAIDList(ref list);
        }

        public RETURN_CODE emv_retrieveTerminalData(ref byte[] tlv)
        {
            return IDTech_emv.emv_retrieveTerminalData(ref tlv);
        }

        public RETURN_CODE emv_setTerminalData(byte[] tlv)
        {
            return IDTech_emv.emv_setTerminalData(tlv);
        }

        public RETURN_CODE emv_retrieveCAPK(byte[] capk, ref byte[] key)
        {
            return IDTech_emv.emv_retrieveCAPK(capk, ref key);
        }

        public RETURN_CODE emv_setCAPK(byte[] key)
        {
            return IDTech_emv.emv_setCAPK(key);
        }

        public RETURN_CODE emv_removeCAPK(byte[] capk)
        {
            return IDTech_emv.emv_removeCAPK(capk);
        }

        public RETURN_CODE emv_removeAllCAPK()
        {
            return IDTech_emv.emv_removeAllCAPK();
        }

        public RETURN_CODE emv_retrieveCAPKList(ref byte[] keys)
        {
            return IDTech_emv.emv_retrieveCAPKList(ref keys);
        }

        public RETURN_CODE emv_setCRL(byte[] list)
        {
            return IDTech_emv.emv_setCRL(list);
        }

        public RETURN_CODE emv_removeCRL(byte[] list)
        {
            return IDTech_emv.emv_removeCRL(list);
        }

        public RETURN_CODE emv_removeAllCRL()
        {
            return IDTech_emv.emv_removeAllCRL();
        }

        public RETURN_CODE emv_retrieveCRLList(ref byte[] list)
        {
            return IDTech_emv.emv_retrieveCRLList(ref list);
        }

        /// <summary>The version text of the reader's firmware (module 0).</summary>
        public RETURN_CODE device_getFirmwareVersion(ref string version)
        {
            // Module 0x00 selects the main firmware, as opposed to other modules the version
            // command can name.
            return IDTech_device.device_getVersion(0x00, ref version);
        }

        /// <summary>The reader's serial number, as text.</summary>
        public RETURN_CODE device_getSerialNumber(ref string serial)
        {
            byte[] data = null;
            // The serial number is read through the same device-command path as the other status
            // commands.
            RETURN_CODE rt = deviceCommand(Vivopay_Protocol.GetSerialNumberCmd, null, ref data);
            // serial is only overwritten on success; on any failure the caller's value is left as
            // it was.
            if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                serial = System.Text.Encoding.ASCII.GetString(data);
            return rt;
        }

        /// <summary>Pings the reader with a token that it must echo back.</summary>
        public RETURN_CODE device_pingDevice()
        {
            // The 4 token bytes follow the machine's byte order; for example, a TickCount of
            // 0x01020304 gives 04 03 02 01 on a little-endian machine.
            byte[] token = BitConverter.GetBytes(Environment.TickCount);
            byte[] echo = null;
            RETURN_CODE rt = deviceCommand(Vivopay_Protocol.PingCmd, token, ref echo);
            // Comparing the hex text checks both length and content; a null echo becomes an empty
            // string and so never matches the 4-byte token, and a successful send whose echo
            // differs is reported as INVALID_DATA_RETURNED.
            if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS && Common.getHexStringFromBytes(echo) != Common.getHexStringFromBytes(token))
                return RETURN_CODE.INVALID_DATA_RETURNED;
            return rt;
        }

        public RETURN_CODE device_rebootDevice()
        {
            byte[] response = null;
            return deviceCommand(Vivopay_Protocol.RebootCmd, null, ref response);
        }

        /// <summary>Turns the reader's pass-through mode on or off.</summary>
        public RETURN_CODE device_enablePassThrough(bool enable)
        {
            byte[] response = null;
            // The payload is a single byte: 0x01 turns pass-through on, 0x00 turns it off.
            return deviceCommand(Vivopay_Protocol.PassthroughCmd, new byte[] { (byte)(enable ? 0x01 : 0x00) }, ref response);
        }

        public RETURN_CODE device_sendVivoCommandP2(byte command, byte subCommand, byte[] data, ref byte[] response)
        {
            return IDTech_device.device_sendVivoCommandP2(command, subCommand, data, ref response, "");
        }

        public RETURN_CODE device_sendDataCommand(string command, bool calcLRC, ref byte[] response)
        {
            return IDTech_device.device_sendDataCommand(command, calcLRC, ref response, "");
        }

        public RETURN_CODE icc_getICCReaderStatus(ref byte status)
        {
            return IDTech_icc.icc_getICCReaderStatus(ref status);
        }

        /// <summary>Powers on the card in the contact slot; ATR receives its answer to reset.</summary>
        public RETURN_CODE icc_powerOnICC(ref byte[] ATR)
        {
            return IDTech_icc.icc_powerOnICC(ref ATR, 0x00);
        }

        public RETURN_CODE icc_powerOffICC()
        {
            return IDTech_icc.icc_powerOffICC();
        }

        public RETURN_CODE icc_exchangeAPDU(string apdu, ref byte[] response)
        {
            return IDTech_icc.icc_exchangeAPDU(apdu, ref response);
        }

        public RETURN_CODE msr_startMSRSwipe(int timeout, SwipeCallback cb, TimeoutCallback tcb, FailureCallback decb)
        {
            // The swipe is started with an empty ip, and all three callbacks are handed through
            // unchanged.
            return IDTech_msr.msr_startMSRSwipe(timeout, "", cb, tcb, decb);
        }

        public RETURN_CODE msr_cancelMSRSwipe()
        {
            return IDTech_msr.msr_cancelMSRSwipe("");
        }

        private static RETURN_CODE deviceCommand(Vivopay_Protocol command, byte[] data, ref byte[] response)
        {
            // The command byte is the DeviceCommand value itself; the sub-command combines the
            // DeviceCommand bits with the chosen command's bits, so each command value must only
            // set bits that survive that OR without clashing.
            return IDTech_device.device_sendVivoCommandP2((byte)Vivopay_Protocol.DeviceCommand, (byte)(Vivopay_Protocol.DeviceCommand | command), data, ref response, "");
        }
    }

    /// <summary>Hands reader data that arrives during a transaction on to the link's event path.</summary>
    public class IDTech_parse
    {
        public bool processReceivedData(IDT_DEVICE_Types type, byte[] data, IDTechComm comm)
        {
            // A null link gives false without any call; otherwise parserEMVCallback also returns
            // false for data shorter than 6 bytes.
            return comm != null && comm.parserEMVCallback(data);
        }
    }
}
