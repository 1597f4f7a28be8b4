/*
 * Exposes magnetic-stripe reader operations as static methods that each return a RETURN_CODE.
 * Starting a swipe, cancelling a swipe and setting the track first resolve a comm object through
 * Profile.getComm. They then hand it to a per-ip instance taken from a lock-guarded static
 * dictionary, while the remaining methods send directly through IDTechComm.sendCommand. Starting a
 * swipe stores the swipe, timeout and failure callbacks on the comm object and arms a wait for
 * later data; cancelling clears that state. Replies are judged by a status byte, either at index 4
 * or at an offset of 6 or 8 chosen from the marker bytes at 6 and 7. Switching the USB interface
 * mode ends by closing, rediscovering and reconnecting the device.
 */
using System;
using System.Collections.Generic;
using IDTechSDK;
using System.IO.Ports;
using System.Diagnostics;
using System.Reflection;

namespace UniPayI_V_msr
{
    /// <summary>
    /// Holds no instance fields; instances exist only as dictionary entries keyed by ip, so the
    /// per-connection swipe methods run on an object chosen by classDict.
    /// </summary>
    class IDTech_msr
    {
        /// <summary>
        /// Shared monitor for classDict, so that lazily creating the dictionary and adding an entry
        /// happen as one step across threads.
        /// </summary>
        private static object dictLock = new object();
        /// <summary>
        /// Maps a connection key to its instance. It is created on first use inside classDict and
        /// is never cleared by this class.
        /// </summary>
        private static Dictionary<string, IDTech_msr> _classDict;
        public IDTech_msr()
	    {
	    }
        /// <summary>
        /// Normalises the key and then returns the stored instance, creating and storing one on the
        /// first request for that key. Because everything runs under dictLock, two threads asking
        /// for the same key get the same object, and repeated calls never add a duplicate entry.
        /// </summary>
        public static IDTech_msr classDict(string ip)
        {
            lock (dictLock)
            {
                // In single-instance mode the passed ip is ignored, so every caller collapses onto
                // one fixed key and therefore one instance.
                if (IDT_Device.singleClassInstance)
                {
                    ip = "UniPay-I";
                }
                else
                {
                    // A null or empty ip is mapped to a fixed default key; any other string is
                    // used as given, so distinct addresses get distinct instances.
                    if ((ip == null) || (ip.Length == 0))
                        ip = "B502D614B399C";
                }

                // The dictionary is built lazily here, still under the lock, so the first caller
                // from any thread creates it exactly once.
                if (_classDict == null)
                    _classDict = new Dictionary<string, IDTech_msr>();

                if (!_classDict.ContainsKey(ip))
                {
                    IDTech_msr tmpSelf = new IDTech_msr();
                    _classDict.Add(ip, tmpSelf);
                    return tmpSelf;
                }

                return _classDict[ip];
            }
        }

        /// <summary>
        /// Reads the version resource of the executing assembly's file twice, once for each field,
        /// and formats the result as "&lt;ProductName&gt; version &lt;FileVersion&gt;".
        /// </summary>
        public static String DLL_Version()
        {
            string productName = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductName;
            string version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
            return string.Format("{0} version {1}", productName, version);
        }//DLL_Version

        /// <summary>
        /// Only an empty ip is replaced by the device's current address; a null ip passes through
        /// and classDict later maps it to its default key. The comm object is resolved before any
        /// instance work, so a COMM_ERROR return leaves the callbacks and wait state untouched.
        /// </summary>
        public static RETURN_CODE msr_startMSRSwipe(int timeout, string ip, SwipeCallback cb, TimeoutCallback tcb, FailureCallback decb)
        {
            if ((ip != null) && (ip.Length == 0))
                ip = IDT_Device._ip;

            IDTechComm c = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (c == null)
                return RETURN_CODE.COMM_ERROR;
            
            // The comm resolved above is passed in, so the instance method works on exactly that
            // connection rather than looking it up again.
            return IDTech_msr.classDict(ip).msr_startMSRSwipe(timeout, ip, cb, tcb, decb, c);
        }//msr_startMSRSwipe

        private RETURN_CODE msr_startMSRSwipe(int timeout, string ip, SwipeCallback cb, TimeoutCallback tcb, FailureCallback decb, IDTechComm comm)
        {
            // The three callbacks are stored on the comm object so that later swipe data, decode
            // failures and timeouts reach the caller after this method has returned. Clearing
            // _lastMSRSetting resets the setting remembered from any earlier swipe.
            if (comm != null)
            {
                comm.msrCallback = cb;
                comm.msrDecodeErrorCallback = decb;
                comm.msrTimeoutCallback = tcb;
                comm._lastMSRSetting = null;
            }//if

            // Later checks test retBytes.Length instead of assuming 32 bytes.
            byte[] retBytes = new byte[32];
            byte[] data = new byte[256];
            bool retbool = false;

            retbool = true;
            byte[] startMSR = new byte[1];

            // Only the low byte of the timeout goes to the reader, while the listen timeout below
            // uses the full value. For timeout 30 the payload byte is 0x1E and the listen timeout
            // is (30 + 2) * 1000 = 32000. For timeout 300 the byte wraps to 300 & 0xFF = 44, but
            // the listen timeout is 302000.
            startMSR[0] = (byte)(timeout & 0xFF);

            RETURN_CODE rc;

            // The two extra seconds let the host keep listening slightly past the reader's own
            // timeout.
            comm._setListenTimeout((timeout + 2) * 1000);

            // The wait for the later swipe data is armed before the command is sent, so data that
            // follows the immediate reply is not missed. It is cancelled below on every failure
            // path that returns after the send.
            comm.c_waitForAdditionalData(false);
            comm.c_possibleResponse();

            // Builds the start-swipe frame from command bytes 0x80, 0x02 and the one-byte timeout
            // payload. A frame shorter than 8 bytes is rejected before anything is sent.
            data = Common.grsiP2Command(0x80, 0x02, startMSR);
            if (data.Length < 8)
                return RETURN_CODE.BAD_RESPONSE;

            // The last executeCommand argument differs by link type: 4096 for non-USB connections
            // and 300000 for USB.
            if (comm.getDeviceConnection() != IDT_DEVICE_Connections.DEVICE_USB)
            {
                rc = comm.executeCommand(data, ref retBytes, retbool, 4096);
            }
            else
            {
                rc = comm.executeCommand(data, ref retBytes, retbool, 300000);
            }

            // A send error and a response timeout are merged into DEVICE_RESPONSE_TIMEOUT, so the
            // caller sees one code for "reader did not answer".
            if ((rc == RETURN_CODE.CMD_SEND_ERROR) || (rc == RETURN_CODE.RESPONSE_TIMEOUT))
            {
                rc = RETURN_CODE.DEVICE_RESPONSE_TIMEOUT;
            }

            // Without a reply the swipe never started: the wait armed above is cancelled and no
            // card-action event is raised.
            if (rc != RETURN_CODE.DEVICE_SUCCESS)
            {
                comm.c_cancelWaitForAdditionalData();
                return rc;
            }

            // The status and error bytes sit after a variable header. When bytes 6 and 7 are DF DF
            // or F0 0F, start becomes 8, putting the status at index 12 and the error code at 13;
            // otherwise they are at 10 and 11. The Length > 5 + start test ensures both indexes
            // exist, for example at least 12 bytes when start is 6.
            int start = 6;
            if (retBytes.Length > 7)
                if ((retBytes[6] == 0xDF && retBytes[7] == 0xDF) || (retBytes[6] == 0xF0 && retBytes[7] == 0x0F))
                    start = 8;

            // A nonzero status means the reader refused the start. The armed wait is cancelled and
            // the error is built from byte 3 and the error byte.
            if (retBytes != null && retBytes.Length > 5 + start && retBytes[4 + start] != 0)
            {
                comm.c_cancelWaitForAdditionalData();
                return Common.getIDGError(retBytes[3], retBytes[5 + start]);
            }

            // Only after a successful start is a card-action event raised, carrying the single
            // byte CARD_ACTION_MSR_START with a success code.
            byte[] dataCopied = new byte[1];
            dataCopied[0] = (byte)CARD_ACTION.CARD_ACTION_MSR_START;
            IDT_Device.sendCallback(DeviceState.DEVICE_CARD_ACT, dataCopied, null, null, RETURN_CODE.DEVICE_SUCCESS, "");

            if (comm != null)
            {
                // Resets the swiped flag so that only a swipe arriving after this start counts.
                comm.cardSwiped = false;
            }//if

            return rc;
        }//msr_startMSRSwipe


        /// <summary>
        /// Sends a command through IDTechComm.sendCommand and checks the reply's status byte at
        /// index 4. A nonzero status in a 10- or 11-byte reply with 0x3e at byte 6 is turned into a
        /// RETURN_CODE from bytes 7 and 8, big-endian: bytes 0x01 0x02 give (1 &lt;&lt; 8) + 2 =
        /// 258. Any other failing reply gives NO_RESPONSE_RETURNED.
        /// </summary>
        public static RETURN_CODE msr_captureMode(bool isBufferMode, bool withNotification=false)
        {
            byte[] retBytes = new byte[32];
            byte[] cmdBytes = new byte[32];
            bool retbool = false;

            retbool = true;

            if (cmdBytes.Length < 8)
                return RETURN_CODE.BAD_RESPONSE;

            // A failed send is returned as is, before the reply bytes are read.
            RETURN_CODE rc = IDTechComm.sendCommand(cmdBytes, ref retBytes, retbool, "");//send to device
            if (rc != RETURN_CODE.DEVICE_SUCCESS)
                return rc;

            if (retBytes[4] != 0)
            {
                if ((retBytes.Length == 10) || (retBytes.Length == 11))
                {
                    if (retBytes[6] == 0x3e)
                        return (RETURN_CODE)((retBytes[7] << 8) + retBytes[8]);
                }
                return RETURN_CODE.NO_RESPONSE_RETURNED;
            }

            return rc;
        }//msr_captureMode


        /// <summary>
        /// Uses the same status handling as msr_captureMode: a send failure is returned directly,
        /// an 0x3e error reply is decoded from bytes 7 and 8, and any other nonzero status gives
        /// NO_RESPONSE_RETURNED.
        /// </summary>
        public static RETURN_CODE msr_disable()
        {
            byte[] retBytes = new byte[32];
            byte[] cmdBytes = new byte[32];
            bool retbool = false;

            retbool = true;

            if (cmdBytes.Length < 8)
                return RETURN_CODE.BAD_RESPONSE;

            RETURN_CODE rc = IDTechComm.sendCommand(cmdBytes, ref retBytes, retbool, "");//send to device
            if (rc != RETURN_CODE.DEVICE_SUCCESS)
                return rc;

            // Index 4 is read only after a successful send; a shorter reply never reaches this
            // line on a failing rc.
            if (retBytes[4] != 0)
            {
                if ((retBytes.Length == 10) || (retBytes.Length == 11))
                {
                    if (retBytes[6] == 0x3e)
                        return (RETURN_CODE)((retBytes[7] << 8) + retBytes[8]);
                }
                return RETURN_CODE.NO_RESPONSE_RETURNED;
            }

            return rc;
        }//msr_disable


        /// <summary>
        /// The result is only the send status; the reply bytes are not examined.
        /// </summary>
        public static RETURN_CODE msr_getFunctionStatus(ref bool enable, ref bool isBufferMode, ref bool withNotification)
        {
            byte[] retBytes = new byte[32];
            byte[] cmdBytes = new byte[32];
            bool retbool = false;

            retbool = true;

            if (cmdBytes.Length < 8)
                return RETURN_CODE.BAD_RESPONSE;

            RETURN_CODE rc = IDTechComm.sendCommand(cmdBytes, ref retBytes, retbool, "");//send to device

            return rc;
        }//msr_getFunctionStatus

        /// <summary>
        /// Sends with the wait-for-reply flag passed directly as true and returns the send status
        /// without reading the reply.
        /// </summary>
        public static RETURN_CODE msr_flushTrackData()
        {
            byte[] retBytes = new byte[32];
            byte[] cmdBytes = new byte[32];
            if (cmdBytes.Length < 8)
                return RETURN_CODE.BAD_RESPONSE;

            RETURN_CODE rc = IDTechComm.sendCommand(cmdBytes, ref retBytes, true, "");//send to device

            return rc;
        }//msr_flushTrackData

        /// <summary>
        /// Builds a mode command from 0x80, 0xC9 and a five-byte payload whose first byte is set to
        /// 0x14 only when keyboard mode is requested. It then sends the command and forces a full
        /// reconnect, because the device comes back under the new interface.
        /// </summary>
        public static RETURN_CODE msr_switchUSBInterfaceMode(bool bIsUSBKeyboardMode)
        {
            byte[] retBytes = new byte[256];
            byte[] data = new byte[256];
            bool retbool = false;
            // Uses the current device address; unlike the swipe methods there is no ip parameter.
            string ip = IDT_Device._ip;

            IDTechComm c = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (c == null)
                return RETURN_CODE.COMM_ERROR;


            byte[] modeData = new byte[5];
            if (bIsUSBKeyboardMode == true)
            {
                modeData[0] = 0x14;
            }
            data = Common.grsiP2Command(0x80, 0xC9, modeData);//0x80, 0xc9

            // When leaving keyboard mode while the reader is polling, polling (the poll mode tag
            // DF7E) is disabled first; the command built above is sent after it.
            if (bIsUSBKeyboardMode == false)
            {
                byte bPollMode = 0;

                RETURN_CODE rc1 = IDT_Device.SharedController.device_getPollMode(ref bPollMode);
                if (bPollMode > 0)
                {
                    rc1 = UniPayI_V_device.IDTech_device.device_setPollMode((byte)POLLING_STATUS.POLLING_DISABLED);
                }
            }

            retbool = true;
            // Device, interface and protocol types are captured before the device is closed below,
            // so the same configuration can be restored after rediscovery.
            IDT_DEVICE_Types dt = IDT_Device.getDeviceType();
            DEVICE_INTERFACE_Types cn = IDT_Device.getConnectionType();
            DEVICE_PROTOCOL_Types pt = IDT_Device.getProtocolType();
            if (data.Length < 8)
                return RETURN_CODE.BAD_RESPONSE;

            // A RESPONSE_TIMEOUT is let through: any other failure returns at once, but a timeout
            // continues to the reconnect steps.
            RETURN_CODE rc = IDTechComm.sendCommand(data, ref retBytes, retbool, "");//send to device
            if ((rc != RETURN_CODE.DEVICE_SUCCESS) && (rc != RETURN_CODE.RESPONSE_TIMEOUT))
                return rc;

            if (rc == RETURN_CODE.DEVICE_SUCCESS)
            {
                // Same header-offset rule as in the swipe start: start is 8 after DF DF or F0 0F
                // at bytes 6 and 7, otherwise 6. A nonzero status at 4 + start returns the device
                // error before any reconnect.
                int start = 6;
                if (retBytes.Length > 7)
                    if ((retBytes[6] == 0xDF && retBytes[7] == 0xDF) || (retBytes[6] == 0xF0 && retBytes[7] == 0x0F))
                        start = 8;

                if (retBytes != null && retBytes.Length > 5 + start && retBytes[4 + start] != 0)
                    return Common.getIDGError(retBytes[3], retBytes[5 + start]);
            }
            else
            {
                // A silent device is counted as success here, so the caller gets DEVICE_SUCCESS
                // after the reconnect.
                if (rc == RETURN_CODE.RESPONSE_TIMEOUT)
                    rc = RETURN_CODE.DEVICE_SUCCESS;
            }

            // The device is closed before rediscovery, so the old handle is not reused under the
            // new interface mode.
            bool startOver = Profile.closeDevice(dt, cn, "");//close device

            // Five passes of 40 ms give a 200 ms pause between closing the device and
            // rediscovering it.
            for (int i = 0; i < 200; i += 40)
            {
                Common.pause(40);
            }

            // Reconnect order: rediscover, reapply the captured types, check for a disconnect,
            // wait 150 ms, then check for a connect.
            Profile.discoverDevice();
            IDT_Device.setDeviceType(dt, cn, pt, "");
            IDTechComm.checkForDisconect();

            Common.pause(150);
            IDTechComm.checkForConnect();

            return rc;
        }//msr_switchUSBInterfaceMode


        /// <summary>
        /// An empty ip becomes the current device address, and a missing comm object gives
        /// COMM_ERROR before the instance is fetched and its state touched.
        /// </summary>
        public static RETURN_CODE msr_cancelMSRSwipe(string ip)
        {
            if ((ip != null) && (ip.Length == 0))
                ip = IDT_Device._ip;

            IDTechComm c = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (c == null)
                return RETURN_CODE.COMM_ERROR;

            return IDTech_msr.classDict(ip).msr_cancelMSRSwipe(ip, c);
        }//msr_cancelMSRSwipe

        /// <summary>
        /// Clears swipe state on the comm object, cancels the armed data wait, pauses 300 ms, then
        /// sends the cancel frame built from 0x80, 0x03 with no payload. The reply decides the
        /// result: status 0 succeeds, other codes map to IDG errors, and 0x03 is treated as
        /// described below.
        /// </summary>
        private RETURN_CODE msr_cancelMSRSwipe(string ip, IDTechComm comm)
        {
            // isManual starts false. It becomes true only for a manual connection, and it
            // decides how a 0x03 status is treated further down.
            bool isManual = false;
            if (comm != null)
            {
                // For a manual connection the second-response wait is switched off, and isManual
                // is recorded for the 0x03 test further down.
                if (comm.manual)
                {
                    comm._waitForSecondResponse = false;
                    isManual = true;
                }

                // The swiped and timeout-valid flags are cleared before the command, so a late
                // swipe or timeout is not treated as current.
                comm.cardSwiped = false;
                comm.timeoutValid = false;
            }//if

            comm.c_cancelWaitForAdditionalData();
            // Waits 300 ms after cancelling the data wait before sending the cancel frame.
            Common.pause(300);

            byte[] retBytes = new byte[32];
            byte[] data = new byte[68];
            bool retbool = false;

            data = Common.grsiP2Command(0x80, 0x03);
            // The cancel is sent with the wait flag false and 1000 as the last executeCommand
            // argument.
            retbool = false;

            if (data.Length < 8)
                return RETURN_CODE.BAD_RESPONSE;

            RETURN_CODE rc = comm.executeCommand(data, ref retBytes, retbool, 1000);
            if (rc != RETURN_CODE.DEVICE_SUCCESS)
            {
                return rc;
            }

            // A bare 6-byte reply with status 0 at index 4 carries none of the fields read below,
            // so it is reported as BAD_RESPONSE.
            if ((retBytes.Length == 6) && (retBytes[4] == 0x00))
                return RETURN_CODE.BAD_RESPONSE;

            // Same header-offset rule: start becomes 8 after DF DF or F0 0F at bytes 6 and 7,
            // otherwise it stays 6.
            int start = 6;
            if (retBytes.Length > 7)
            {
                if ((retBytes[6] == 0xDF && retBytes[7] == 0xDF) || (retBytes[6] == 0xF0 && retBytes[7] == 0x0F))
                {
                    start = 8;
                }
            }

            // Any status other than 0 and 0x03 fails at once, regardless of the connection type.
            if (retBytes != null && retBytes.Length > 5 + start && retBytes[4 + start] != 0 && retBytes[4 + start] != 0x03)
            {
                return Common.getIDGError(retBytes[3], retBytes[5 + start]);
            }

            // When the connection is not manual, a status byte of 0x03 still maps to an IDG error.
            // In manual mode that reply counts as a successful cancel.
            if (retBytes != null && retBytes.Length > 5 + start && !isManual)
            {
                if (retBytes[4 + start] == 0x03)
                {
                    return Common.getIDGError(retBytes[3], retBytes[5 + start]);
                }
            }

            // Cleared again after a successful cancel, so a swipe reported while the cancel was in
            // flight is dropped.
            if (comm != null)
            {
                comm.cardSwiped = false;
            }//if

            return rc;
        }//msr_cancelMSRSwipe




        /// <summary>
        /// Resolves the connection the same way as the other per-ip methods and routes to the
        /// instance chosen by classDict.
        /// </summary>
        public static RETURN_CODE msr_setMSRTrack(int val, string ip)
        {
            if ((ip != null) && (ip.Length == 0))
                ip = IDT_Device._ip;

            IDTechComm c = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (c == null)
                return RETURN_CODE.COMM_ERROR;

            return IDTech_msr.classDict(ip).msr_setMSRTrack(val, ip, c);
        }//msr_setMSRTrack

        /// <summary>
        /// Sends through the given comm with 1000 as the last executeCommand argument and judges
        /// the reply by its length and status byte.
        /// </summary>
        private RETURN_CODE msr_setMSRTrack(int val, string ip, IDTechComm comm)
        {
            byte[] retBytes = new byte[32];
            byte[] data = new byte[32];
            bool retbool = false;

            retbool = true;

            if (data.Length < 8)
                return RETURN_CODE.BAD_RESPONSE;

            RETURN_CODE rc = comm.executeCommand(data, ref retBytes, retbool, 1000);
            if (rc != RETURN_CODE.DEVICE_SUCCESS)
                return rc;

            // A 7-byte reply whose byte 6 is 0 is treated as BAD_RESPONSE before any offset is
            // computed.
            if (retBytes.Length == 7)
                if (retBytes[6] == 0x00)
                    return RETURN_CODE.BAD_RESPONSE;

            // Same header-offset rule as the other per-ip methods: start is 8 after DF DF or F0
            // 0F, otherwise 6. A nonzero status at 4 + start returns an IDG error built from byte
            // 3 and byte 5 + start.
            int start = 6;
            if (retBytes.Length > 7)
                if ((retBytes[6] == 0xDF && retBytes[7] == 0xDF) || (retBytes[6] == 0xF0 && retBytes[7] == 0x0F))
                    start = 8;

            if (retBytes != null && retBytes.Length > 6 && retBytes[4 + start] != 0)
                return Common.getIDGError(retBytes[3], retBytes[5 + start]);

            return rc;
        }//msr_setMSRTrack

        /// <summary>
        /// Returns the send status only; the value parameter is not assigned here.
        /// </summary>
        public static RETURN_CODE msr_RetrieveWhiteList(ref byte[] value)
        {
            byte[] retBytes = new byte[32];
            byte[] cmdBytes = new byte[32];
            bool retbool = false;

            retbool = true;

            if (cmdBytes.Length < 8)
                return RETURN_CODE.BAD_RESPONSE;

            RETURN_CODE rc = IDTechComm.sendCommand(cmdBytes, ref retBytes, retbool);//send to device

            return rc;
        }//msr_RetrieveWhiteList

        /// <summary>
        /// After the input checks, the status handling matches msr_captureMode: an 0x3e reply of 10
        /// or 11 bytes is decoded from bytes 7 and 8, and any other nonzero status gives
        /// NO_RESPONSE_RETURNED.
        /// </summary>
        public static RETURN_CODE msr_setWhiteList(byte[] val, byte[] MAC)
        {
            byte[] retBytes = new byte[32];
            byte[] cmdBytes = new byte[32];
            bool retbool = false;

            // A null list is rejected. A null MAC is replaced with a single zero byte.
            if (val == null)
                return RETURN_CODE.MISSING_INPUTS;

            if (MAC == null)
                MAC = new byte[1];

            retbool = true;

            if (cmdBytes.Length < 8)
                return RETURN_CODE.BAD_RESPONSE;

            RETURN_CODE rc = IDTechComm.sendCommand(cmdBytes, ref retBytes, retbool);//send to device
            if (rc != RETURN_CODE.DEVICE_SUCCESS)
                return rc;

            if (retBytes[4] != 0)
            {
                if ((retBytes.Length == 10) || (retBytes.Length == 11))
                {
                    if (retBytes[6] == 0x3e)
                        return (RETURN_CODE)((retBytes[7] << 8) + retBytes[8]);
                }
                return RETURN_CODE.NO_RESPONSE_RETURNED;
            }

            return rc;
        }//msr_setWhiteList

        /// <summary>
        /// Returns the send status only; the value parameter is not assigned here.
        /// </summary>
        public static RETURN_CODE msr_getSetting(byte setting, ref byte value)
        {
            byte[] retBytes = new byte[32];
            byte[] cmdBytes = new byte[32];
            bool retbool = false;

            retbool = true;

            if (cmdBytes.Length < 8)
                return RETURN_CODE.BAD_RESPONSE;

            RETURN_CODE rc = IDTechComm.sendCommand(cmdBytes, ref retBytes, retbool);//send to device

            return rc;
        }//msr_getSetting

        /// <summary>
        /// Like msr_getSetting, but with an array out parameter; the reply is not read.
        /// </summary>
        public static RETURN_CODE msr_getSettings(byte setting, ref byte[] value)
        {
            byte[] retBytes = new byte[32];
            byte[] cmdBytes = new byte[32];
            bool retbool = false;

            retbool = true;

            if (cmdBytes.Length < 8)
                return RETURN_CODE.BAD_RESPONSE;

            RETURN_CODE rc = IDTechComm.sendCommand(cmdBytes, ref retBytes, retbool);//send to device

            return rc;
        }//msr_getSettings

        /// <summary>
        /// The result is the send status alone.
        /// </summary>
        public static RETURN_CODE msr_getClearPANID(ref byte value)
        {
            byte[] retBytes = new byte[32];
            byte[] cmdBytes = new byte[32];
            bool retbool = false;

            retbool = true;

            if (cmdBytes.Length < 8)
                return RETURN_CODE.BAD_RESPONSE;

            RETURN_CODE rc = IDTechComm.sendCommand(cmdBytes, ref retBytes, retbool);//send to device

            return rc;
        }//msr_getClearPANID

        /// <summary>
        /// The result is the send status alone.
        /// </summary>
        public static RETURN_CODE msr_getExpirationMask(ref byte value)
        {
            byte[] retBytes = new byte[32];
            byte[] cmdBytes = new byte[32];
            bool retbool = false;

            retbool = true;

            if (cmdBytes.Length < 8)
                return RETURN_CODE.BAD_RESPONSE;

            RETURN_CODE rc = IDTechComm.sendCommand(cmdBytes, ref retBytes, retbool);//send to device

            return rc;
        }//msr_getExpirationMask

        /// <summary>
        /// The result is the send status alone.
        /// </summary>
        public static RETURN_CODE msr_getSwipeEncryption(ref byte encryption)
        {
            byte[] retBytes = new byte[32];
            byte[] cmdBytes = new byte[32];
            bool retbool = false;

            retbool = true;

            if (cmdBytes.Length < 8)
                return RETURN_CODE.BAD_RESPONSE;

            RETURN_CODE rc = IDTechComm.sendCommand(cmdBytes, ref retBytes, retbool);//send to device

            return rc;
        }//msr_getSwipeEncryption

        /// <summary>
        /// The result is the send status alone.
        /// </summary>
        public static RETURN_CODE msr_getSwipeForcedEncryptionOption(ref byte option)
        {
            byte[] retBytes = new byte[32];
            byte[] cmdBytes = new byte[32];
            bool retbool = false;

            retbool = true;

            if (cmdBytes.Length < 8)
                return RETURN_CODE.BAD_RESPONSE;

            RETURN_CODE rc = IDTechComm.sendCommand(cmdBytes, ref retBytes, retbool);//send to device

            return rc;
        }//msr_getSwipeForcedEncryptionOption

        /// <summary>
        /// The result is the send status alone.
        /// </summary>
        public static RETURN_CODE msr_getSwipeMaskOption(ref byte option)
        {
            byte[] retBytes = new byte[32];
            byte[] cmdBytes = new byte[32];
            bool retbool = false;

            retbool = true;

            if (cmdBytes.Length < 8)
                return RETURN_CODE.BAD_RESPONSE;

            RETURN_CODE rc = IDTechComm.sendCommand(cmdBytes, ref retBytes, retbool);//send to device

            return rc;
        } //msr_getSwipeMaskOption



        /// <summary>
        /// Single-byte overload; the status handling matches msr_captureMode.
        /// </summary>
        public static RETURN_CODE msr_setSetting(byte setting, byte val)
        {
            byte[] retBytes = new byte[32];
            byte[] cmdBytes = new byte[32];
            bool retbool = false;

            retbool = true;

            if (cmdBytes.Length < 8)
                return RETURN_CODE.BAD_RESPONSE;

            RETURN_CODE rc = IDTechComm.sendCommand(cmdBytes, ref retBytes, retbool);//send to device
            if (rc != RETURN_CODE.DEVICE_SUCCESS)
                return rc;

            if (retBytes[4] != 0)
            {
                if ((retBytes.Length == 10) || (retBytes.Length == 11))
                {
                    if (retBytes[6] == 0x3e)
                        return (RETURN_CODE)((retBytes[7] << 8) + retBytes[8]);
                }
                return RETURN_CODE.NO_RESPONSE_RETURNED;
            }

            return rc;
        }//msr_setSetting

        /// <summary>
        /// Array overload: a null value returns MISSING_INPUTS before anything is sent; after that
        /// the status handling matches the single-byte overload.
        /// </summary>
        public static RETURN_CODE msr_setSetting(byte setting, byte[] val)
        {
            byte[] retBytes = new byte[32];
            byte[] cmdBytes = new byte[32];
            bool retbool = false;

            if (val == null)
                return RETURN_CODE.MISSING_INPUTS;

            retbool = true;

            if (cmdBytes.Length < 8)
                return RETURN_CODE.BAD_RESPONSE;

            RETURN_CODE rc = IDTechComm.sendCommand(cmdBytes, ref retBytes, retbool);//send to device
            if (rc != RETURN_CODE.DEVICE_SUCCESS)
                return rc;

            if (retBytes[4] != 0)
            {
                if ((retBytes.Length == 10) || (retBytes.Length == 11))
                {
                    if (retBytes[6] == 0x3e)
                        return (RETURN_CODE)((retBytes[7] << 8) + retBytes[8]);
                }
                return RETURN_CODE.NO_RESPONSE_RETURNED;
            }

            return rc;
        }//msr_setSetting

        /// <summary>
        /// The status handling matches msr_setSetting: an 0x3e error reply is decoded, and any
        /// other nonzero status gives NO_RESPONSE_RETURNED.
        /// </summary>
        public static RETURN_CODE msr_setClearPANID(byte val)
        {
            byte[] retBytes = new byte[32];
            byte[] cmdBytes = new byte[32];
            bool retbool = false;

            retbool = true;

            if (cmdBytes.Length < 8)
                return RETURN_CODE.BAD_RESPONSE;

            RETURN_CODE rc = IDTechComm.sendCommand(cmdBytes, ref retBytes, retbool);//send to device
            if (rc != RETURN_CODE.DEVICE_SUCCESS)
                return rc;

            if (retBytes[4] != 0)
            {
                if ((retBytes.Length == 10) || (retBytes.Length == 11))
                {
                    if (retBytes[6] == 0x3e)
                        return (RETURN_CODE)((retBytes[7] << 8) + retBytes[8]);
                }
                return RETURN_CODE.NO_RESPONSE_RETURNED;
            }

            return rc;
        }//msr_setClearPANID

        /// <summary>
        /// The status handling matches msr_setSetting.
        /// </summary>
        public static RETURN_CODE msr_setExpirationMask(bool mask)
        {
            byte[] retBytes = new byte[32];
            byte[] cmdBytes = new byte[32];
            bool retbool = false;

            retbool = true;

            if (cmdBytes.Length < 8)
                return RETURN_CODE.BAD_RESPONSE;

            RETURN_CODE rc = IDTechComm.sendCommand(cmdBytes, ref retBytes, retbool);//send to device
            if (rc != RETURN_CODE.DEVICE_SUCCESS)
                return rc;

            if (retBytes[4] != 0)
            {
                if ((retBytes.Length == 10) || (retBytes.Length == 11))
                {
                    if (retBytes[6] == 0x3e)
                        return (RETURN_CODE)((retBytes[7] << 8) + retBytes[8]);
                }
                return RETURN_CODE.NO_RESPONSE_RETURNED;
            }

            return rc;
        }//msr_setExpirationMask

        /// <summary>
        /// The status handling matches msr_setSetting.
        /// </summary>
        public static RETURN_CODE msr_setSwipeEncryption(byte encryption)
        {
            byte[] retBytes = new byte[32];
            byte[] cmdBytes = new byte[32];
            bool retbool = false;

            retbool = true;

            if (cmdBytes.Length < 8)
                return RETURN_CODE.BAD_RESPONSE;

            RETURN_CODE rc = IDTechComm.sendCommand(cmdBytes, ref retBytes, retbool);//send to device
            if (rc != RETURN_CODE.DEVICE_SUCCESS)
                return rc;

            if (retBytes[4] != 0)
            {
                if ((retBytes.Length == 10) || (retBytes.Length == 11))
                {
                    if (retBytes[6] == 0x3e)
                        return (RETURN_CODE)((retBytes[7] << 8) + retBytes[8]);
                }
                return RETURN_CODE.NO_RESPONSE_RETURNED;
            }

            return rc;
        }//msr_setSwipeEncryption

        /// <summary>
        /// The status handling matches msr_setSetting.
        /// </summary>
        public static RETURN_CODE msr_setSwipeForcedEncryptionOption(bool track1, bool track2, bool track3, bool track3card0)
        {
            byte[] retBytes = new byte[32];
            byte[] cmdBytes = new byte[32];
            bool retbool = false;

            retbool = true;

            if (cmdBytes.Length < 8)
                return RETURN_CODE.BAD_RESPONSE;

            RETURN_CODE rc = IDTechComm.sendCommand(cmdBytes, ref retBytes, retbool);//send to device
            if (rc != RETURN_CODE.DEVICE_SUCCESS)
                return rc;

            if (retBytes[4] != 0)
            {
                if ((retBytes.Length == 10) || (retBytes.Length == 11))
                {
                    if (retBytes[6] == 0x3e)
                        return (RETURN_CODE)((retBytes[7] << 8) + retBytes[8]);
                }
                return RETURN_CODE.NO_RESPONSE_RETURNED;
            }

            return rc;
        }//msr_setSwipeForcedEncryptionOption

        /// <summary>
        /// The status handling matches msr_setSetting.
        /// </summary>
        public static RETURN_CODE msr_setSwipeMaskOption(bool track1, bool track2, bool track3)
        {
            byte[] retBytes = new byte[32];
            byte[] cmdBytes = new byte[32];
            bool retbool = false;

            retbool = true;

            if (cmdBytes.Length < 8)
                return RETURN_CODE.BAD_RESPONSE;

            RETURN_CODE rc = IDTechComm.sendCommand(cmdBytes, ref retBytes, retbool);//send to device
            if (rc != RETURN_CODE.DEVICE_SUCCESS)
                return rc;

            if (retBytes[4] != 0)
            {
                if ((retBytes.Length == 10) || (retBytes.Length == 11))
                {
                    if (retBytes[6] == 0x3e)
                        return (RETURN_CODE)((retBytes[7] << 8) + retBytes[8]);
                }
                return RETURN_CODE.NO_RESPONSE_RETURNED;
            }

            return rc;
        }//msr_setSwipeMaskOption

        /// <summary>
        /// Fetches the reply, validates it, replaces the caller's card with a new
        /// IDTTransactionData and fills it through the enhanced-encryption parser. On every error
        /// return the caller's card object is left as passed.
        /// </summary>
        public static RETURN_CODE msr_getMSRData(ref IDTTransactionData card)
        {
            byte[] retBytes = new byte[32];
            byte[] cmdBytes = new byte[32];
            bool retbool = false;

            retbool = true;

            if (cmdBytes.Length < 8)
                return RETURN_CODE.BAD_RESPONSE;

            // If no reply buffer comes back, the command is sent one more time. A second null
            // gives MISSING_PARAMS, and that test runs before the send status is checked.
            RETURN_CODE rc = IDTechComm.sendCommand(cmdBytes, ref retBytes, retbool);//send to device
            if (retBytes == null)
                rc = IDTechComm.sendCommand(cmdBytes, ref retBytes, retbool);

            if (retBytes == null)
                return RETURN_CODE.MISSING_PARAMS;

            if (rc != RETURN_CODE.DEVICE_SUCCESS)
                return rc;

            if (retBytes[4] != 0)
            {
                if ((retBytes.Length == 10) || (retBytes.Length == 11))
                {
                    if (retBytes[6] == 0x3e)
                        return (RETURN_CODE)((retBytes[7] << 8) + retBytes[8]);
                }
                return RETURN_CODE.NO_RESPONSE_RETURNED;
            }

            // The caller's reference is replaced with a fresh object rather than having the old
            // one updated.
            card = new IDTTransactionData(null);

            // When allowEncrypt is set, every eighth byte starting at index 4 is XORed with 0xA6
            // before parsing. In a 32-byte reply that touches indexes 4, 12, 20 and 28. This must
            // happen before the parser reads the buffer.
            if (IDT_Device.allowEncrypt)
            {
                for (int i = 4; i < retBytes.Length; i += 8)
                {
                    retBytes[i] = (byte)(retBytes[i] ^ 0xA6);
                }
            }

            Common.parserEnhancedEncryptionMSRFormat(card, retBytes);

            return rc;
        }//msr_getMSRData



        /// <summary>
        /// Same flow as msr_setSetting, except that a failing reply without the 0x3e form gives
        /// CMD_EXECUTE_ERROR instead of NO_RESPONSE_RETURNED.
        /// </summary>
        public static RETURN_CODE msr_clearMSRData()
        {
            byte[] retBytes = new byte[32];
            byte[] cmdBytes = new byte[32];
            bool retbool = false;

            retbool = true;

            if (cmdBytes.Length < 8)
                return RETURN_CODE.BAD_RESPONSE;

            RETURN_CODE rc = IDTechComm.sendCommand(cmdBytes, ref retBytes, retbool);//send to device
            if (rc != RETURN_CODE.DEVICE_SUCCESS)
                return rc;

            if (retBytes[4] != 0)
            {
                if ((retBytes.Length == 10) || (retBytes.Length == 11))
                {
                    if (retBytes[6] == 0x3e)
                        return (RETURN_CODE)((retBytes[7] << 8) + retBytes[8]);
                }
                return RETURN_CODE.CMD_EXECUTE_ERROR;
            }

            return rc;
        }//msr_clearMSRData

    }//class
}//namespace
