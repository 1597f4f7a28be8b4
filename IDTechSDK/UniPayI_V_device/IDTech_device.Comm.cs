using System;
using System.Text;
using IDTechSDK;

namespace UniPayI_V_device
{
    /// <summary>
    /// The general command paths of the device class. A command reply comes back in the frame
    /// that Common.grsiP2Command builds, with the reader's status byte in place of the
    /// sub-command: header (6 bytes), command, status, data length (2 bytes), data, CRC (2 bytes).
    /// </summary>
    partial class IDTech_device
    {
        /// <summary>The firmware file that updateFirmwareIDG sends.</summary>
        private static byte[] firmwareFile;

        public static RETURN_CODE device_sendVivoCommandP2(byte command, byte subCommand, byte[] data, ref byte[] response, string ip)
        {
            return device_sendVivoCommandP2_ext(command, subCommand, data, ref response, IDTechComm.DefaultTimeout, false, ip);
        }

        /// <summary>Sends a command frame and returns the reader's data in response and its status as the result.</summary>
        public static RETURN_CODE device_sendVivoCommandP2_ext(byte command, byte subCommand, byte[] data, ref byte[] response, int timeout, bool isAsync, string ip)
        {
            byte[] reply = null;
            RETURN_CODE rt = IDTechComm.sendCommand(Common.grsiP2Command(command, subCommand, data), ref reply, isAsync, timeout > 0 ? timeout : IDTechComm.DefaultTimeout, ip);
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;
            if (reply.Length < Common.P2_HEADER.Length + 6)
                return RETURN_CODE.INVALID_DATA_RETURNED;
            int length = (reply[8] << 8) + reply[9];
            if (reply.Length < 12 + length)
                return RETURN_CODE.INVALID_DATA_RETURNED;
            response = new byte[length];
            Array.Copy(reply, 10, response, 0, length);
            return Common.getIDGError(reply[6], reply[7]);
        }

        public static RETURN_CODE device_sendDataCommand(string command, bool calcLRC, ref byte[] response, string ip)
        {
            return device_sendDataCommand_ext(command, calcLRC, ref response, IDTechComm.DefaultTimeout, false, ip);
        }

        /// <summary>
        /// Sends raw command bytes (hex), with an LRC (XOR of all bytes) appended when calcLRC is set,
        /// and returns the reader's reply as it came. A NAK reply (0x15 and a code) gives 0x7000 + code.
        /// </summary>
        public static RETURN_CODE device_sendDataCommand_ext(string command, bool calcLRC, ref byte[] response, int timeout, bool isAsync, string ip)
        {
            byte[] cmd = Common.getByteArray(command);
            if (cmd.Length == 0)
                return RETURN_CODE.INVALID_PARAMETERS;
            if (calcLRC)
            {
                byte lrc = 0;
                foreach (byte b in cmd)
                    lrc ^= b;
                Array.Resize(ref cmd, cmd.Length + 1);
                cmd[cmd.Length - 1] = lrc;
            }
            byte[] reply = null;
            RETURN_CODE rt = IDTechComm.sendCommand(cmd, ref reply, isAsync, timeout > 0 ? timeout : IDTechComm.DefaultTimeout, ip);
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;
            response = reply;
            if (reply.Length == 2 && reply[0] == 0x15)
                return (RETURN_CODE)(0x7000 + reply[1]);
            return rt;
        }

        /// <summary>Starts updateFirmwareIDG on the file's records in the background; progress goes to the firmware callback.</summary>
        public static RETURN_CODE device_updateFirmware(byte[] file, string fileName)
        {
            if (file == null || file.Length == 0)
                return RETURN_CODE.INVALID_PARAMETERS;
            firmwareFile = file;
            IDTechComm comm = IDTechComm.currentComm("");
            if (comm != null)
                comm.firmwareUpdate = true;
            System.Threading.Thread update = new System.Threading.Thread(updateFirmwareIDG);
            update.IsBackground = true;
            update.Start();
            return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
        }
    }
}
