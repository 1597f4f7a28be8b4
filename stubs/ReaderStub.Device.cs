// Reader stand-in, device group: stands in for the reader's own commands (poll mode, USB
// interface mode, DRS, self check, firmware version and update, serial number, ping, reboot,
// pass-through, the raw data commands), its contact card slot with an inserted chip card, and its
// swipe reader. Each reply is built in the layout that the calling SDK method reads, from this
// state and the command.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using IDTechSDK;

namespace Stubs
{
    public partial class ReaderStub
    {
        private static readonly bool deviceAnswers = register((stub, m) => stub.answerDevice(m));

        private const byte BadParameter = 0x05, CommandNotAllowed = 0x0B;
        private const byte STX = 0x02, ETX = 0x03, ACK = 0x06, NAK = 0x15;

        private byte pollMode = (byte)POLL_MODE.HOLD;
        private bool usbKeyboard;
        private bool passthrough;
        private string firmwareVersion = "UniPay I V FW v1.00.037";
        private readonly string serialNumber = "UP5V1912160421";
        private bool iccPowered;
        private string selectedAid;
        private Timer pendingSwipe;
        // Firmware update: 0 none, 1 prepared, 2 in the boot loader, 3 taking records.
        private int firmwareState;
        private readonly List<byte[]> firmwareRecords = new List<byte[]>();
        private int firmwareBlocks;
        // Settings of the raw (STX ... ETX LRC) command set, by setting number.
        private readonly Dictionary<byte, byte[]> dataSettings = new Dictionary<byte, byte[]>();

        private byte[] answerDevice(ReaderMessage m)
        {
            if (!m.IsFrame)
                return answerRaw(m.Raw);
            byte[] d = m.Data;
            switch ((m.Command << 8) | m.SubCommand)
            {
                // device_setPollMode and device_getPollMode read the status at 6 and 7, the data length at 8.
                case 0x0101:
                    if (d.Length != 1 || d[0] > 1)
                        return ReplyFrame(BadParameter, BadParameter, null);
                    pollMode = d[0];
                    return ReplyFrame(0, 0, null);
                case 0x0103: return ReplyFrame(0, 0, Common.getByteArray("DF7E01" + pollMode.ToString("X2")));
                // device_getVersion: header, the module asked for, then the version text.
                case 0x0111:
                    if (d.Length != 1 || d[0] != 0x00)
                        return Common.P2_HEADER.Take(5).Concat(new byte[] { BadParameter, d.FirstOrDefault() }).ToArray();
                    return Common.P2_HEADER.Concat(d).Concat(Encoding.ASCII.GetBytes(firmwareVersion)).ToArray();
                case 0x0141:
                    firmwareState = 1;
                    firmwareRecords.Clear();
                    return ReplyFrame(m.Command, 0, null);
                case 0x0143: return firmwareStep(m, 1, 2);
                case 0x0145: return firmwareStep(m, 2, 3);
                case 0x0147:
                    // The update ends: every record between the start and header records and the
                    // end record is a block. The image's header record names the new version.
                    if (firmwareState != 3 || firmwareRecords.Count < 3)
                        return ReplyFrame(m.Command, CommandNotAllowed, null);
                    firmwareBlocks = firmwareRecords.Count - 3;
                    string header = Encoding.ASCII.GetString(firmwareRecords[1].Skip(2).ToArray());
                    if (header.Length > 0 && header.All(c => c >= ' ' && c < 0x7F))
                        firmwareVersion = header;
                    firmwareState = 0;
                    return ReplyFrame(m.Command, 0, null);
                // DRS: poll mode, USB keyboard mode, pass-through, card slot status, blocks of the last update.
                case 0x0151: return ReplyFrame(m.Command, 0, new byte[] { pollMode, (byte)(usbKeyboard ? 1 : 0), (byte)(passthrough ? 1 : 0), iccStatus(), (byte)(firmwareBlocks >> 8), (byte)firmwareBlocks });
                // The self check fails while a firmware update is unfinished.
                case 0x0153: return ReplyFrame(m.Command, firmwareState == 0 ? (byte)0 : (byte)0x0A, null);
                case 0x0155:
                    iccPowered = false;
                    selectedAid = null;
                    passthrough = false;
                    firmwareState = 0;
                    cancelSwipe();
                    return ReplyFrame(m.Command, 0, null);
                case 0x0157: return ReplyFrame(m.Command, 0, d);
                case 0x0159: return ReplyFrame(m.Command, 0, Encoding.ASCII.GetBytes(serialNumber));
                case 0x015B:
                    if (d.Length != 1 || d[0] > 1)
                        return ReplyFrame(m.Command, BadParameter, null);
                    passthrough = d[0] == 1;
                    return ReplyFrame(m.Command, 0, null);
                // The swipe reader's commands (msr_switchUSBInterfaceMode, msr_startMSRSwipe,
                // msr_cancelMSRSwipe) read a result byte at 10 and the status at 11.
                case 0x80C9:
                    usbKeyboard = d.Length > 0 && d[0] == 0x14;
                    return msrReply(m.Command, 0);
                case 0x8002:
                    cancelSwipe();
                    if (CardTracks.Any(t => !string.IsNullOrEmpty(t)))
                    {
                        Timer swipe = null;
                        swipe = new Timer(state => swipeCard(swipe), null, 600, Timeout.Infinite);
                        pendingSwipe = swipe;
                    }
                    return msrReply(m.Command, 0);
                case 0x8003:
                    cancelSwipe();
                    return msrReply(m.Command, 0);
                // icc_getICCReaderStatus: a status flag at 5, the error pair at 6 and 7, the slot status at 8.
                case 0x3504: return Common.P2_HEADER.Take(5).Concat(new byte[] { 0, m.Command, 0, iccStatus() }).ToArray();
                // icc_powerOnICC, icc_powerOffICC, icc_exchangeAPDU: status at 0, the error pair at 1 and 2.
                case 0x2F01:
                    iccPowered = true;
                    selectedAid = null;
                    byte[] atr = answerToReset();
                    return new byte[] { 0, m.Command, 0, 0, (byte)atr.Length }.Concat(atr).ToArray();
                case 0x3000:
                    iccPowered = false;
                    selectedAid = null;
                    return new byte[] { 0, m.Command, 0 };
                case 0x3600:
                    if (!iccPowered)
                        return new byte[] { 1, m.Command, CommandNotAllowed };
                    byte[] reply = exchangeAPDU(d.Skip(1).ToArray());
                    return new byte[] { 0, m.Command, 0, (byte)reply.Length }.Concat(reply).ToArray();
            }
            return null;
        }

        private byte[] firmwareStep(ReaderMessage m, int from, int to)
        {
            if (firmwareState != from)
                return ReplyFrame(m.Command, CommandNotAllowed, null);
            firmwareState = to;
            return ReplyFrame(m.Command, 0, null);
        }

        private static byte[] msrReply(byte command, byte status)
        {
            return ReplyFrame(command, status, new byte[] { (byte)(status == 0 ? 0 : 1), status });
        }

        // Slot status: 0x01 a card is seated (the card stays inserted), 0x02 it is powered, 0x04 pass-through.
        private byte iccStatus()
        {
            return (byte)(0x01 | (iccPowered ? 0x02 : 0) | (passthrough ? 0x04 : 0));
        }

        // The chip card's applications follow the card's number: 4 Visa, 5 Mastercard, 3 American Express.
        private string[] cardApplications()
        {
            string track = CardTracks.FirstOrDefault(t => !string.IsNullOrEmpty(t)) ?? "";
            char brand = track.TrimStart('%', ';', 'B').FirstOrDefault();
            if (brand == '4')
                return new[] { "A0000000031010", "A0000000032010" };
            if (brand == '5')
                return new[] { "A0000000041010" };
            if (brand == '3')
                return new[] { "A00000002501" };
            return new string[0];
        }

        // Direct convention, TB1 and TC1 present, the card's first registered application provider as the historical bytes.
        private byte[] answerToReset()
        {
            byte[] rid = Common.getByteArray(cardApplications().Select(a => a.Substring(0, 10)).FirstOrDefault() ?? "");
            return new byte[] { 0x3B, (byte)(0x60 | rid.Length), 0x00, 0x00 }.Concat(rid).ToArray();
        }

        // The card's reply (data and status word) to one APDU.
        private byte[] exchangeAPDU(byte[] apdu)
        {
            if (apdu.Length < 4)
                return new byte[] { 0x67, 0x00 };
            if (apdu[0] != 0x00)
                return new byte[] { 0x6E, 0x00 };
            byte ins = apdu[1], p1 = apdu[2], p2 = apdu[3];
            byte[] body = apdu.Length > 5 ? apdu.Skip(5).Take(apdu[4]).ToArray() : new byte[0];
            if (ins == 0xA4 && p1 == 0x04)
            {
                string wanted = Common.getHexStringFromBytes(body);
                string aid = cardApplications().FirstOrDefault(a => wanted.Length >= 10 && a.StartsWith(wanted));
                if (aid == null)
                    return new byte[] { 0x6A, 0x82 };
                selectedAid = aid;
                byte[] label = Encoding.ASCII.GetBytes(aid.StartsWith("A000000003") ? "VISA" : aid.StartsWith("A000000004") ? "MASTERCARD" : "AMEX");
                byte[] a5 = Der.Tlv(0x50, label);
                byte[] fci = Der.Tlv(0x6F, Der.Tlv(0x84, Common.getByteArray(aid)), Der.Tlv(0xA5, a5));
                return fci.Concat(new byte[] { 0x90, 0x00 }).ToArray();
            }
            if (ins == 0xB2)
            {
                // READ RECORD: record 1 of SFI 1 holds the card's track 2 equivalent data.
                if (selectedAid == null)
                    return new byte[] { 0x69, 0x85 };
                string track2 = (CardTracks.Length > 1 ? CardTracks[1] : "").Trim(';', '?').Replace('=', 'D');
                if (p1 != 1 || p2 != 0x0C || track2.Length == 0)
                    return new byte[] { 0x6A, 0x83 };
                byte[] record = Der.Tlv(0x70, Der.Tlv(0x57, Common.getByteArray(track2.Length % 2 == 0 ? track2 : track2 + "F")));
                return record.Concat(new byte[] { 0x90, 0x00 }).ToArray();
            }
            return new byte[] { 0x6D, 0x00 };
        }

        private void cancelSwipe()
        {
            if (pendingSwipe != null)
                pendingSwipe.Dispose();
            pendingSwipe = null;
        }

        // The swipe, unless cancelled: STX, length (2 bytes, little-endian), card type, track
        // status, the three track lengths, the tracks, LRC, ETX.
        private void swipeCard(Timer swipe)
        {
            lock (this)
            {
                if (pendingSwipe != swipe)
                    return;
                pendingSwipe = null;
                swipe.Dispose();
            }
            byte[][] tracks = Enumerable.Range(0, 3).Select(i => Encoding.ASCII.GetBytes(i < CardTracks.Length && CardTracks[i] != null ? CardTracks[i] : "")).ToArray();
            byte status = (byte)Enumerable.Range(0, 3).Where(i => tracks[i].Length > 0).Sum(i => 1 << i);
            byte[] body = new byte[] { 0x80, status, (byte)tracks[0].Length, (byte)tracks[1].Length, (byte)tracks[2].Length }.Concat(tracks.SelectMany(t => t)).ToArray();
            byte[] swipeData = new byte[] { STX, (byte)body.Length, (byte)(body.Length >> 8) }.Concat(body).ToArray();
            Push(swipeData.Concat(new byte[] { lrc(swipeData), ETX }).ToArray());
        }

        private static byte lrc(IEnumerable<byte> data)
        {
            return data.Aggregate((byte)0, (x, b) => (byte)(x ^ b));
        }

        // Raw messages: firmware records while an update takes them, and the raw command set:
        // STX, command, data, ETX, LRC (XOR of all before it). 'S' n value sets setting n, 'R' n
        // reads it back; the answer is ACK, then STX, the value, ETX and LRC.
        private byte[] answerRaw(byte[] raw)
        {
            if (firmwareState == 3)
            {
                firmwareRecords.Add(raw);
                return new byte[] { ACK };
            }
            if (raw.Length < 4 || raw[0] != STX || raw[raw.Length - 2] != ETX)
                return null;
            if (lrc(raw.Take(raw.Length - 1)) != raw[raw.Length - 1])
                return new byte[] { NAK, 0x01 };
            byte[] body = raw.Skip(1).Take(raw.Length - 3).ToArray();
            if (body.Length >= 2 && body[0] == (byte)'S')
            {
                dataSettings[body[1]] = body.Skip(2).ToArray();
                return new byte[] { ACK };
            }
            if (body.Length == 2 && body[0] == (byte)'R')
            {
                byte[] value;
                if (!dataSettings.TryGetValue(body[1], out value))
                    return new byte[] { NAK, BadParameter };
                byte[] frame = new byte[] { STX }.Concat(value).Concat(new byte[] { ETX }).ToArray();
                return new byte[] { ACK }.Concat(frame).Concat(new byte[] { lrc(frame) }).ToArray();
            }
            return new byte[] { NAK, 0x02 };
        }
    }
}
