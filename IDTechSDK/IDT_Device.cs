/*
 * Keeps the process-wide reader settings (device type, interface, protocol, address and
 * transaction flags) in static fields and passes device events to a single registered callback.
 * Device commands are handed on to static methods of IDTech_device. Profile manages the one TCP
 * link through IDTechComm: each getComm overload ignores its type, connection and ip and returns
 * whatever IDTechComm.connect gives, which is the open link or a fresh one. The VAS check reads
 * the stored device type setting, not anything reported by the reader.
 */
using System;
using UniPayI_V_device;

namespace IDTechSDK
{
    /// <summary>
    /// The connected reader's settings and callbacks, and the device commands that any reader
    /// takes. SharedController hands on to the static methods of the SDK classes.
    /// </summary>
    public class IDT_Device
    {
        /// <summary>
        /// These defaults stay in place until setDeviceType replaces all four connection settings
        /// at once: a UniPay I V over USB using the NGA protocol.
        /// </summary>
        internal static IDT_DEVICE_Types _deviceType = IDT_DEVICE_Types.IDT_DEVICE_UNIPAYI_V;
        internal static DEVICE_INTERFACE_Types _connectionType = DEVICE_INTERFACE_Types.USB;
        internal static DEVICE_PROTOCOL_Types _protocolType = DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_NGA;
        internal static string _ip = "";
        internal static int _timeout;
        internal static bool _forceOnline;
        internal static bool _allowFallback = true;
        internal static bool _autoAuthenticate;
        internal static byte[] _autoAuthenticateTags;
        internal static bool _bypassCompletion;
        internal static bool allowEncrypt;
        internal static bool clearArrays = true;
        internal static bool singleClassInstance = true;

        /// <summary>
        /// Only one callback is held; registering another replaces it.
        /// </summary>
        private static DeviceCallback callback;
        /// <summary>
        /// Created eagerly, so SharedController and sharedController always return this same
        /// object.
        /// </summary>
        private static readonly IDT_Device instance = new IDT_Device();

        public static IDT_Device SharedController { get { return instance; } }
        internal static IDT_Device sharedController { get { return instance; } }

        /// <summary>Registers the callback that receives card events, data sent and firmware update progress.</summary>
        public static void setCallback(DeviceCallback cb)
        {
            // Passing null stops event delivery, because sendCallback checks for null before
            // calling.
            callback = cb;
        }

        public static IDT_DEVICE_Types getDeviceType() { return _deviceType; }
        public static DEVICE_PROTOCOL_Types getProtocolType() { return _protocolType; }
        public static DEVICE_INTERFACE_Types getConnectionType() { return _connectionType; }

        public static void setDeviceType(IDT_DEVICE_Types type, DEVICE_INTERFACE_Types connection, DEVICE_PROTOCOL_Types protocol, string ip)
        {
            _deviceType = type;
            _connectionType = connection;
            _protocolType = protocol;
            // A null ip is stored as an empty string, so later readers of _ip need no null check.
            _ip = ip ?? "";
        }

        internal static void sendCallback(DeviceState state, byte[] data, IDTTransactionData card, object info, RETURN_CODE rt, string ip)
        {
            // The callback is copied to a local first, so a concurrent setCallback(null) between
            // the check and the call cannot lead to calling null.
            DeviceCallback cb = callback;
            // Only state, data and rt reach the callback; card, info and ip are dropped here.
            if (cb != null)
                cb(state, data, rt);
        }

        internal static void sendDataSentCallback(IDT_DEVICE_Types type, byte[] data, string ip)
        {
            // A data-sent event is always reported with the success code, and the device type is
            // not passed on.
            sendCallback(DeviceState.DEVICE_DATA_SENT, data, null, null, RETURN_CODE.RETURN_CODE_DO_SUCCESS, ip);
        }

        /// <summary>Firmware progress: data holds the last block index (2 bytes) and the blocks sent (2 bytes).</summary>
        internal static void sendFirmwareUpdateCallback(IDT_DEVICE_Types type, byte[] indexes, RETURN_CODE rt, string ip)
        {
            sendCallback(DeviceState.DEVICE_FIRMWARE_UPDATE, indexes, null, null, rt, ip);
        }

        public RETURN_CODE device_updateFirmware(byte[] firmwareData, string firmwareName, int encryptionType, byte[] key, string ip)
        {
            // Only the firmware bytes and name are forwarded; encryptionType, key and ip are not
            // passed on.
            return IDTech_device.device_updateFirmware(firmwareData, firmwareName);
        }

        public RETURN_CODE device_sendVivoCommandP2_ext(byte command, byte subCommand, byte[] data, ref byte[] response, int timeout, bool isAsync, string ip)
        {
            return IDTech_device.device_sendVivoCommandP2_ext(command, subCommand, data, ref response, timeout, isAsync, ip);
        }

        public RETURN_CODE device_sendDataCommand_ext(string command, bool calcLRC, ref byte[] response, int timeout, bool isAsync, string ip)
        {
            return IDTech_device.device_sendDataCommand_ext(command, calcLRC, ref response, timeout, isAsync, ip);
        }

        public RETURN_CODE device_getPollMode(ref byte mode)
        {
            return IDTech_device.device_getPollMode(ref mode);
        }

        /// <summary>Cancels the running EMV transaction (command 05-01); IDTech_emv.emv_cancelTransaction comes here.</summary>
        public RETURN_CODE device_cancelTransaction()
        {
            byte[] response = null;
            // Sends no data and an empty ip; the reader's reply is discarded and only the return
            // code reaches the caller.
            return IDTech_device.device_sendVivoCommandP2(0x05, 0x01, null, ref response, "");
        }
    }

    /// <summary>The SpectrumPro reader's controller; data commands go the same way as for any reader.</summary>
    public class IDT_SpectrumPro
    {
        private static readonly IDT_SpectrumPro instance = new IDT_SpectrumPro();
        public static IDT_SpectrumPro SharedController { get { return instance; } }

        public RETURN_CODE device_sendDataCommand_ext(string command, bool calcLRC, ref byte[] response, int timeout, bool isAsync)
        {
            return IDTech_device.device_sendDataCommand_ext(command, calcLRC, ref response, timeout, isAsync, "");
        }
    }

    /// <summary>The reader link's lookup: one reader, reached through IDTechComm.</summary>
    public static class Profile
    {
        public static IDTechComm getComm(IDT_DEVICE_Types type, DEVICE_INTERFACE_Types connection)
        {
            return getComm(type, connection, "");
        }

        public static IDTechComm getComm(IDT_DEVICE_Types type, DEVICE_INTERFACE_Types connection, string ip)
        {
            // Returns null when the link cannot be opened, so callers must check the result before
            // using it.
            return IDTechComm.connect();
        }

        /// <summary>Connects to the reader at the ReaderAddress setting; true when connected.</summary>
        public static bool discoverDevice()
        {
            return IDTechComm.connect() != null;
        }

        public static void closeAllDevices()
        {
            IDTechComm.disconnect();
        }

        public static bool closeDevice(IDT_DEVICE_Types type, DEVICE_INTERFACE_Types connection, string ip)
        {
            // This reports whether a link object was held, not whether it was still connected, so
            // a link that had already dropped still yields true.
            bool wasOpen = IDTechComm.currentComm() != null;
            IDTechComm.disconnect();
            return wasOpen;
        }

        public static void pauseListen(IDTechComm comm)
        {
            if (comm != null)
                comm.pauseEMVListen();
        }

        public static void resumeListen(IDTechComm comm)
        {
            if (comm != null)
                comm.resumeEMVListen();
        }

        /// <summary>Whether the reader takes EMV and VAS (wallet) data together; this reader does not.</summary>
        public static bool isEmvVas()
        {
            // True only when setDeviceType selected SpectrumPro; with the default UniPay I V type
            // the result is false.
            return _deviceTypeIsVas(IDT_Device.getDeviceType());
        }

        private static bool _deviceTypeIsVas(IDT_DEVICE_Types type)
        {
            return type == IDT_DEVICE_Types.IDT_DEVICE_SPECTRUMPRO;
        }
    }
}
