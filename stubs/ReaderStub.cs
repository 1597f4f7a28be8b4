// Reader stand-in (a device: a plain stand-in for the USB card reader). Listens on the
// ReaderAddress; each message on the link is preceded by its 2-byte length. A message is either a
// command frame as Common.grsiP2Command builds it, or raw command bytes (data commands). Each
// partial file of this class answers one group of commands from the reader's state, in the reply
// layout that the calling SDK method reads, and registers its answer method in `answers`.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using IDTechSDK;

namespace Stubs
{
    /// <summary>One message from the host: a command frame (IsFrame) or raw bytes.</summary>
    public class ReaderMessage
    {
        public byte[] Raw;
        public bool IsFrame;
        public byte Command;
        public byte SubCommand;
        public byte[] Data;

        public static ReaderMessage Parse(byte[] raw)
        {
            ReaderMessage m = new ReaderMessage { Raw = raw, Data = raw };
            int h = Common.P2_HEADER.Length;
            if (raw.Length >= h + 6 && raw.Take(h).SequenceEqual(Common.P2_HEADER))
            {
                int length = (raw[h + 2] << 8) + raw[h + 3];
                ushort crc = (ushort)((raw[raw.Length - 2] << 8) + raw[raw.Length - 1]);
                if (raw.Length == h + 6 + length && crc == Common.crc16(raw, raw.Length - 2))
                {
                    m.IsFrame = true;
                    m.Command = raw[h];
                    m.SubCommand = raw[h + 1];
                    m.Data = raw.Skip(h + 4).Take(length).ToArray();
                }
            }
            return m;
        }
    }

    public partial class ReaderStub
    {
        private static readonly List<Func<ReaderStub, ReaderMessage, byte[]>> answers = new List<Func<ReaderStub, ReaderMessage, byte[]>>();

        private readonly TcpListener listener;
        private NetworkStream client;

        /// <summary>The track data a swipe after Start MSR delivers (track 1, 2 and 3, any may be empty).</summary>
        public string[] CardTracks;

        public ReaderStub(string address, string[] cardTracks)
        {
            string[] parts = address.Split(':');
            listener = new TcpListener(IPAddress.Parse(parts[0]), int.Parse(parts[1]));
            CardTracks = cardTracks;
        }

        private static bool register(Func<ReaderStub, ReaderMessage, byte[]> answer)
        {
            answers.Add(answer);
            return true;
        }

        public void Start()
        {
            listener.Start();
            Thread accept = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient c = listener.AcceptTcpClient();
                        Thread serve = new Thread(() => serveClient(c));
                        serve.IsBackground = true;
                        serve.Start();
                    }
                }
                catch (SocketException)
                {
                }
            });
            accept.IsBackground = true;
            accept.Start();
        }

        public void Stop()
        {
            listener.Stop();
            if (client != null)
                client.Close();
        }

        private void serveClient(TcpClient c)
        {
            NetworkStream stream = c.GetStream();
            client = stream;
            try
            {
                while (true)
                {
                    byte[] reply = Answer(IDTechComm.readMessage(stream));
                    if (reply != null)
                        IDTechComm.writeMessage(stream, reply);
                }
            }
            catch (Exception)
            {
                c.Close();
            }
        }

        /// <summary>The reply to one message, from the first answer method that knows it; unknown commands get status 0x02.</summary>
        public byte[] Answer(byte[] message)
        {
            ReaderMessage m = ReaderMessage.Parse(message);
            lock (this)
            {
                foreach (Func<ReaderStub, ReaderMessage, byte[]> answer in answers)
                {
                    byte[] reply = answer(this, m);
                    if (reply != null)
                        return reply;
                }
            }
            return m.IsFrame ? ReplyFrame(m.Command, 0x02, null) : new byte[] { 0x15, 0x02 };
        }

        /// <summary>The general reply frame: header, command, status, data length, data, CRC.</summary>
        public static byte[] ReplyFrame(byte command, byte status, byte[] data)
        {
            return Common.grsiP2Command(command, status, data);
        }

        /// <summary>Sends unsolicited data (a swipe) to the connected host.</summary>
        public void Push(byte[] data)
        {
            NetworkStream stream = client;
            if (stream != null)
                IDTechComm.writeMessage(stream, data);
        }
    }
}
