/*
 * Keeps one static TCP link to the reader, opened from the ReaderAddress setting and reopened on
 * demand whenever it is found disconnected. Every message on the link carries a 2-byte big-endian
 * length prefix. A background listener thread reads messages: while executeCommand is waiting, the
 * first message fills the single reply slot under replyLock and wakes the sender, and any other
 * message is treated as swipe data and goes to parseData. sendLock allows only one command at a
 * time, so replies cannot be matched to the wrong command. A one-shot timer, armed by
 * c_possibleResponse, raises the swipe timeout callback unless a swipe arrives first or the wait
 * is cancelled.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace IDTechSDK
{
    /// <summary>
    /// The SDK's link to the reader. The reader is reached over TCP at the ReaderAddress setting
    /// (host:port); each message on the link is preceded by its 2-byte length. A message that
    /// arrives while a command waits is that command's reply; any other message is unsolicited
    /// reader data (a swipe) and goes to the callbacks the caller registered.
    /// </summary>
    public class IDTechComm
    {
        /// <summary>
        /// Milliseconds; this is the default for both the reply wait and the swipe timeout.
        /// </summary>
        public const int DefaultTimeout = 5000;

        /// <summary>
        /// current is the one open link; closed keeps the last link that was disconnected, so
        /// checkForDisconect can wait for it to go down.
        /// </summary>
        private static IDTechComm current;
        private static IDTechComm closed;
        public static bool calcNextITP;
        public static bool calcNextNGA;
        private static bool fastEMV;
        /// <summary>
        /// Stored by setListenTimeout; a newly opened link still starts with DefaultTimeout as its
        /// swipe timeout.
        /// </summary>
        private static int listenTimeout = DefaultTimeout;

        private TcpClient client;
        private NetworkStream stream;
        private readonly object sendLock = new object();
        private readonly object replyLock = new object();
        /// <summary>
        /// Single-slot hand-off from the listener thread to executeCommand, guarded by replyLock.
        /// </summary>
        private byte[] reply;
        /// <summary>
        /// Tells the listener whether the next message is a command reply or unsolicited data.
        /// </summary>
        private bool awaitingReply;
        private bool emvListenPaused;
        private Timer swipeTimer;
        private int swipeTimeout = DefaultTimeout;

        public string IP;
        public bool burstMode;
        public bool autoPoll;
        public bool firmwareUpdate;
        public bool emvEvent;
        public bool processingEMV;
        public bool manual;
        public bool cardSwiped;
        public bool timeoutValid;
        public bool _waitForSecondResponse;
        public int isAlternate;
        public byte[] _lastMSRSetting;
        public SwipeCallback msrCallback;
        public TimeoutCallback msrTimeoutCallback;
        public FailureCallback msrDecodeErrorCallback;

        private IDTechComm(string address)
        {
            // The address must be "host:port"; a missing or non-numeric port throws here, and
            // connect turns that into null.
            string[] parts = address.Split(':');
            client = new TcpClient(parts[0], int.Parse(parts[1]));
            // Turns off Nagle batching so short commands are sent at once rather than held back.
            client.NoDelay = true;
            stream = client.GetStream();
            IP = address;
            Thread listener = new Thread(listen);
            // A background thread does not keep the process alive after the rest of the program
            // ends.
            listener.IsBackground = true;
            listener.Start();
        }

        public static string ReaderAddress
        {
            // Falls back to a local default address when the setting is missing.
            get { return PKIWeb.ServiceUrl.Setting("ReaderAddress") ?? "127.0.0.1:5001"; }
        }

        /// <summary>Opens the link to the reader unless it is open; returns the link or null.</summary>
        internal static IDTechComm connect()
        {
            // Locking on the type serializes connect and disconnect across all callers.
            lock (typeof(IDTechComm))
            {
                // A link is only reused while its socket still reports connected; once the
                // listener has closed a dropped link, the next call opens a new one.
                if (current != null && current.client.Connected)
                    return current;
                try
                {
                    current = new IDTechComm(ReaderAddress);
                }
                catch (Exception)
                {
                    // Any failure to connect, such as a bad address or a refused connection,
                    // leaves no current link and returns null.
                    current = null;
                }
                return current;
            }
        }

        internal static void disconnect()
        {
            lock (typeof(IDTechComm))
            {
                if (current != null)
                    current.client.Close();
                // The old link is remembered even after it is closed, so checkForDisconect can
                // poll it.
                closed = current;
                current = null;
            }
        }

        public static IDTechComm currentComm()
        {
            return current;
        }

        /// <summary>
        /// The ip is ignored; there is only one link.
        /// </summary>
        public static IDTechComm currentComm(string ip)
        {
            return current;
        }

        public static RETURN_CODE sendCommand(byte[] command, ref byte[] response, bool isAsync)
        {
            return sendCommand(command, ref response, isAsync, DefaultTimeout, "");
        }

        public static RETURN_CODE sendCommand(byte[] command, ref byte[] response, bool isAsync, int timeout)
        {
            return sendCommand(command, ref response, isAsync, timeout, "");
        }

        public static RETURN_CODE sendCommand(byte[] command, ref byte[] response, bool isAsync, string ip)
        {
            return sendCommand(command, ref response, isAsync, DefaultTimeout, ip);
        }

        public static RETURN_CODE sendCommand(byte[] command, ref byte[] response, bool isAsync, int timeout, string ip)
        {
            // Calling connect on every send means a dropped link is reopened before the command
            // goes out.
            IDTechComm comm = connect();
            if (comm == null)
                return RETURN_CODE.FAIL_NOT_CONNECTED;
            return comm.executeCommand(command, ref response, isAsync, timeout);
        }

        /// <summary>
        /// Sends one command and waits up to timeout ms for its reply, which replaces response.
        /// </summary>
        public RETURN_CODE executeCommand(byte[] command, ref byte[] response, bool isAsync, int timeout)
        {
            if (command == null)
                return RETURN_CODE.BUFFER_NULL;
            // sendLock keeps a second command from writing until the first has its reply or has
            // timed out.
            lock (sendLock)
            {
                lock (replyLock)
                {
                    // The slot is cleared and the flag set before writing, so a reply that arrives
                    // very quickly is still taken as this command's reply rather than as
                    // unsolicited data.
                    reply = null;
                    awaitingReply = true;
                }
                try
                {
                    write(command);
                }
                catch (Exception)
                {
                    // Clearing the flag makes the listener treat later messages as unsolicited
                    // data again.
                    awaitingReply = false;
                    return RETURN_CODE.CMD_SEND_ERROR;
                }
                lock (replyLock)
                {
                    // The reply may already have arrived between the write and this lock; waiting
                    // only when the slot is empty avoids missing its pulse.
                    if (reply == null)
                        Monitor.Wait(replyLock, timeout);
                    awaitingReply = false;
                    // Monitor.Wait returns both on a pulse and on timeout, so the slot is checked
                    // again to tell which one happened.
                    if (reply == null)
                        return RETURN_CODE.RESPONSE_TIMEOUT;
                    // response is only replaced on success; after a timeout or send error the
                    // caller's value is left as it was.
                    response = reply;
                    reply = null;
                }
                return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            }
        }

        public RETURN_CODE insertCommand(byte[] command, ref byte[] response, bool isAsync)
        {
            // Same as executeCommand, with the default 5000 ms reply wait.
            return executeCommand(command, ref response, isAsync, DefaultTimeout);
        }

        private void write(byte[] data)
        {
            writeMessage(stream, data);
        }

        /// <summary>Writes one message of the TCP link: its 2-byte length, then the bytes.</summary>
        public static void writeMessage(Stream stream, byte[] data)
        {
            // Locking the stream keeps writes from executeCommand and usb_com_Write from
            // interleaving their bytes.
            lock (stream)
            {
                byte[] message = new byte[data.Length + 2];
                // Only the low 16 bits of the length fit, so a message must stay under 65536
                // bytes; for example, 300 bytes gives the prefix 01 2C.
                message[0] = (byte)(data.Length >> 8);
                message[1] = (byte)data.Length;
                Array.Copy(data, 0, message, 2, data.Length);
                stream.Write(message, 0, message.Length);
            }
        }

        /// <summary>Reads one message of the TCP link.</summary>
        public static byte[] readMessage(Stream stream)
        {
            byte[] length = readExactly(stream, 2);
            // The length is big-endian; a zero length yields an empty array.
            return readExactly(stream, (length[0] << 8) + length[1]);
        }

        private void listen()
        {
            try
            {
                while (true)
                {
                    // Blocks until a full message arrives; EndOfStreamException ends the loop when
                    // the reader closes the connection.
                    byte[] message = readMessage(stream);
                    lock (replyLock)
                    {
                        // Only the first message after a send is taken as the reply; when no
                        // command waits, or the slot is already full, the message goes on to
                        // parseData.
                        if (awaitingReply && reply == null)
                        {
                            reply = message;
                            Monitor.PulseAll(replyLock);
                            continue;
                        }
                    }
                    // parseData runs outside replyLock, so a slow swipe callback does not block a
                    // command waiting on the lock.
                    parseData(message);
                }
            }
            catch (Exception)
            {
                // Any failure, including an exception thrown by a callback inside parseData, ends
                // the listener and closes the socket; connect then sees the link as down and opens
                // a new one.
                client.Close();
            }
        }

        private static byte[] readExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                // Read may return fewer bytes than asked, so the loop continues until count bytes
                // are read; a return of 0 means the stream has closed.
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0)
                    throw new EndOfStreamException();
                read += n;
            }
            return buffer;
        }

        /// <summary>Unsolicited reader data: a swipe goes to the swipe callbacks.</summary>
        public void parseData(byte[] data)
        {
            SwipeCallback cb = msrCallback;
            // Without a registered swipe callback, unsolicited data is dropped.
            if (cb == null)
                return;
            // Stops the timeout first, so the timeout callback cannot fire after a swipe has been
            // received.
            stopSwipeTimer();
            IDTTransactionData card = new IDTTransactionData(null);
            Common.parserEnhancedEncryptionMSRFormat(card, data);
            // The parser leaves all tracks null when the data is too short, does not start with
            // STX, or a track length runs past the end; such data is reported as a decode error.
            if (card.Track1 == null && card.Track2 == null && card.Track3 == null)
            {
                if (msrDecodeErrorCallback != null)
                    msrDecodeErrorCallback(RETURN_CODE.INVALID_DATA_RETURNED);
                return;
            }
            cardSwiped = true;
            cb(card);
        }

        public void _setListenTimeout(int milliseconds)
        {
            // Only affects timers armed after this call; a timer that is already running keeps its
            // old delay.
            swipeTimeout = milliseconds;
        }

        public void c_waitForAdditionalData(bool wait)
        {
            _waitForSecondResponse = wait;
        }

        /// <summary>Arms the swipe timeout: with no swipe before it runs out, the timeout callback is called.</summary>
        public void c_possibleResponse()
        {
            stopSwipeTimer();
            timeoutValid = true;
            // Any earlier timer is disposed first; Timeout.Infinite as the period makes this timer
            // fire once, on a thread-pool thread.
            swipeTimer = new Timer(state =>
            {
                stopSwipeTimer();
                // The timeout is only reported while the wait is still valid and no card has been
                // swiped.
                if (!cardSwiped && timeoutValid && msrTimeoutCallback != null)
                    msrTimeoutCallback();
            }, null, swipeTimeout, Timeout.Infinite);
        }

        public void c_cancelWaitForAdditionalData()
        {
            // Clearing timeoutValid also silences a timer callback that is already running;
            // clearing msrCallback makes parseData drop any later swipe.
            timeoutValid = false;
            stopSwipeTimer();
            msrCallback = null;
        }

        private void stopSwipeTimer()
        {
            // The field is cleared before disposing, so a later call finds no timer to dispose.
            Timer t = swipeTimer;
            swipeTimer = null;
            if (t != null)
                t.Dispose();
        }

        public IDT_DEVICE_Types getDeviceType()
        {
            return IDT_Device.getDeviceType();
        }

        public IDT_DEVICE_Connections getDeviceConnection()
        {
            // Always reports USB, even though the link actually runs over TCP.
            return IDT_DEVICE_Connections.DEVICE_USB;
        }

        public bool isListeningForEMV()
        {
            // True only while an EMV transaction is marked as processing and listening has not
            // been paused.
            return processingEMV && !emvListenPaused;
        }

        public bool pauseEMVListen()
        {
            // Returns whether listening was active before this call, so a second pause in a row
            // returns false.
            bool wasListening = !emvListenPaused;
            emvListenPaused = true;
            return wasListening;
        }

        public void resumeEMVListen()
        {
            emvListenPaused = false;
        }

        /// <summary>Hands a command to a running EMV transaction; false when none is running.</summary>
        public bool injectEMVCommand(byte[] command)
        {
            if (!isListeningForEMV())
                return false;
            // Succeeds only when the whole command was written; a failed write reports 0 bytes,
            // which never matches.
            return usb_com_Write(command) == command.Length;
        }

        /// <summary>Writes bytes to the reader without waiting for a reply; returns the count written.</summary>
        public UInt32 usb_com_Write(byte[] data)
        {
            try
            {
                write(data);
                // The count is the payload length only; the 2-byte length prefix is not included.
                return (UInt32)data.Length;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>Acknowledges a reader display request.</summary>
        public void writeARResponsePacket()
        {
            // An acknowledgement frame with command 0x84, sub-command 0 and no data: a 6-byte
            // header, 4 bytes of command and length, and a 2-byte CRC, 12 bytes in all.
            usb_com_Write(Common.grsiP2Command(0x84, 0x00));
        }

        /// <summary>Passes an EMV event to the device callback; false when the data is too short to be one.</summary>
        public bool parserEMVCallback(byte[] data)
        {
            // Data shorter than 6 bytes is rejected; anything longer is passed on as a
            // card-activity event with DEVICE_SUCCESS.
            if (data == null || data.Length < 6)
                return false;
            IDT_Device.sendCallback(DeviceState.DEVICE_CARD_ACT, data, null, null, RETURN_CODE.DEVICE_SUCCESS, IP);
            return true;
        }

        public static void setFastEMV(bool isFast)
        {
            fastEMV = isFast;
        }

        public static void setListenTimeout(int milliseconds)
        {
            listenTimeout = milliseconds;
            // Both the stored value and the open link's swipe timeout are updated here.
            if (current != null)
                current._setListenTimeout(milliseconds);
        }

        public static void waitForAdditionalData(bool wait)
        {
            // Does nothing when no link is open.
            if (current != null)
                current.c_waitForAdditionalData(wait);
        }

        /// <summary>Waits until the link closed last is down (up to 5 s).</summary>
        public static void checkForDisconect()
        {
            // At most 50 polls 100 ms apart, about 5 s in all; it stops early once there is no
            // closed link or that link reports disconnected.
            for (int i = 0; i < 50 && closed != null && closed.client.Connected; i++)
                Common.pause(100);
        }

        /// <summary>Waits until the reader's link is open again (up to 5 s).</summary>
        public static void checkForConnect()
        {
            // Each attempt calls connect, which may itself block while a TCP connect is tried, so
            // the total wait can run past 5 s.
            for (int i = 0; i < 50 && connect() == null; i++)
                Common.pause(100);
        }
    }
}
