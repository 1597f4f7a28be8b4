/*
 * Declares the values shared by the SDK and the demo: enums for device, connection, callback,
 * poll, key, PIN, display and CVM choices, one TLV tag constant, a card-data holder and four
 * callback delegates. Most of the enums have a member at 0, so an unset field of those types holds
 * that member; DeviceState, CARD_ACTION and TERMINAL_MAJOR_VERSION have no 0 member. Only
 * IDTTransactionData has a constructor; the other types carry values only.
 */
using System;
using System.Collections.Generic;

namespace IDTechSDK
{
    /// <summary>The reader families the SDK knows; the demo's reader is the UniPay I V.</summary>
    public enum IDT_DEVICE_Types
    {
        IDT_DEVICE_NONE = 0,
        IDT_DEVICE_UNIPAYI_V = 1,
        IDT_DEVICE_AUGUSTA = 2,
        IDT_DEVICE_SPECTRUMPRO = 3
    }

    public enum DEVICE_INTERFACE_Types
    {
        USB = 0,
        RS232 = 1,
        INTERFACE_BLUETOOTH_LE = 2
    }

    public enum DEVICE_PROTOCOL_Types
    {
        NONE = 0,
        DEVICE_PROTOCOL_NGA = 1,
        DEVICE_PROTOCOL_ID_AUTO = 2
    }

    public enum IDT_DEVICE_Connections
    {
        DEVICE_USB = 0,
        DEVICE_SERIAL = 1
    }

    /// <summary>What a device callback reports.</summary>
    public enum DeviceState
    {
        DEVICE_CARD_ACT = 1,
        DEVICE_DATA_SENT = 2,
        DEVICE_FIRMWARE_UPDATE = 3
    }

    public enum CARD_ACTION
    {
        CARD_ACTION_MSR_START = 0x0E
    }

    /// <summary>Device sub-commands; a command's sub-command is DeviceCommand | the command.</summary>
    public enum Vivopay_Protocol : byte
    {
        /// <summary>
        /// Every other member is even, so OR-ing DeviceCommand in only sets the low bit:
        /// DeviceCommand | GetVersionCmd gives 0x11, and DeviceCommand | SetPollModeCmd gives 0x01,
        /// the same value as DeviceCommand itself.
        /// </summary>
        DeviceCommand = 0x01,
        SetPollModeCmd = 0x00,
        GetPollModeCmd = 0x02,
        SendBeepCmd = 0x04,
        GetVersionCmd = 0x10,
        OpenSessionCmd = 0x20,
        SetUID = 0x30,
        BeforeUpdateCmd = 0x40,
        EnableFWUpdateCmd = 0x42,
        BlkOffset0xFFEE = 0x44,
        AfterUpdateCmd = 0x46,
        GetDRSCmd = 0x50,
        SelfCheckCmd = 0x52,
        RebootCmd = 0x54,
        PingCmd = 0x56,
        GetSerialNumberCmd = 0x58,
        PassthroughCmd = 0x5A
    }

    public enum POLL_MODE : byte
    {
        PASSTHROUGH = 0x00,
        HOLD = 0x01
    }

    public enum POLLING_STATUS
    {
        POLLING_DISABLED = 0x00,
        POLLING_ENABLED = 0x01
    }

    public enum Encryption_Key
    {
        ALL_KEYS = 0,
        IPEK_KEY = 1
    }

    public enum EMV_PIN_MODE
    {
        OFFLINE_PIN_ENTRY = 0,
        ONLINE_PIN_ENTRY_TDES = 1,
        ONLINE_PIN_ENTRY_AES_128 = 2,
        ONLINE_PIN_ENTRY_AES_256 = 3
    }

    public enum EMV_LCD_DISPLAY_MODE
    {
        DISPLAY_MESSAGE = 0,
        DISPLAY_MENU_SELECT = 1
    }

    public enum CVM_CODE
    {
        OFFLINE_PIN_VERIFIED = 0,
        ONLINE_PIN_ENTERED = 1,
        CARD_SIGNED = 2
    }

    /// <summary>The terminal major configurations 1 to 5.</summary>
    public enum TERMINAL_MAJOR_VERSION
    {
        /// <summary>
        /// Only the two ends of the range are named; casting 2, 3 or 4 to this type is still legal
        /// C# and gives an unnamed value.
        /// </summary>
        SPDH_CONTACT_ONLY = 1,
        UNASSIGNED_HIGHEST = 5
    }

    public static class TLV_Tags
    {
        /// <summary>Poll mode (poll configuration) tag.</summary>
        public const string PCT = "DF7E";
    }

    public class SpectrumInfo
    {
    }

    /// <summary>Card data of a swipe or an EMV transaction.</summary>
    public class IDTTransactionData
    {
        public string Track1;
        public string Track2;
        public string Track3;
        public byte msr_cardType;
        public byte[] msr_rawData;
        public byte[] emv_rawData;
        /// <summary>
        /// Created together with the object, so it starts empty rather than null; both keys and
        /// values are strings.
        /// </summary>
        public Dictionary<string, string> emv_unencryptedTags = new Dictionary<string, string>();

        public IDTTransactionData(byte[] raw)
        {
            // Keeps the caller's array itself, not a copy, so later changes to that array show
            // here; the track strings and emv_rawData stay null until something sets them.
            msr_rawData = raw;
        }
    }

    public delegate void SwipeCallback(IDTTransactionData card);
    public delegate void TimeoutCallback();
    public delegate void FailureCallback(RETURN_CODE rt);
    public delegate void DeviceCallback(DeviceState state, byte[] data, RETURN_CODE rt);
}
