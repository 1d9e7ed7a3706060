// Stand-in MRA controller (the real device cannot be had here): it answers the app's UDP discovery and
// speaks its TCP protocol, computing each reply from the state it keeps. Written from the app's side of
// the protocol (src/MercuryApp/MraDevice.cs and DiscoveryClient.cs). Tests start and stop it in-process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace MraDeviceStandIn
{
    /// <summary>
    /// TcpPort is fixed, so controllers that run together need different addresses.
    /// </summary>
    public class MraController
    {
        public const int TcpPort = 4001;
        /// <summary>
        /// The header is signature (bytes 0-1), type (2-3), whole frame length including the header
        /// (4-5) and data (6-7), in BitConverter's host byte order, and the payload follows.
        /// </summary>
        private const int HeaderLen = 8;
        private const ushort Signature = 0x5658;

        /// <summary>
        /// These names are used only in the log, and a type missing here prints as hex.
        /// </summary>
        private static readonly Dictionary<ushort, string> TypeNames = new Dictionary<ushort, string>
        {
            { 0x0001, "Ack" }, { 0x0004, "TxSerial" }, { 0x0016, "SetChannel" }, { 0x0017, "SetChvol" },
            { 0x0019, "SetChbass" }, { 0x001A, "SetChtrbl" }, { 0x001B, "SetMuteOn" }, { 0x001C, "SetMuteOff" },
            { 0x001D, "SetBalance" }, { 0x0021, "DockMessage" }, { 0x0039, "SetAmpOutput" },
            { 0x003A, "DockGetCurrentMetaData" }, { 0x0040, "SetInputGain" }, { 0x0060, "DabNext" },
            { 0x0061, "DabPrev" }, { 0x0063, "DabScan" }, { 0x0064, "DabStore" }, { 0x0065, "DabPreset" },
            { 0x0066, "DabDls" }, { 0x0067, "DabId" }, { 0x0068, "DabScanComplete" }, { 0x006C, "SetDabOrFm" },
            { 0x006E, "SetFmLocal" }, { 0x007F, "SkyIrtx" }, { 0x0080, "DockResp" }, { 0x0083, "GetMraCfgResponse" },
            { 0x0084, "GetMraCfg" }, { 0x0085, "SetMraCfg" }, { 0x0087, "HwType" }, { 0x0090, "FmFreqUpdate" },
            { 0x0096, "FmRt" }, { 0x0097, "FmPs" }, { 0x0100, "ChannelState" }, { 0x0101, "GetChannelState" },
            { 0x0208, "LightGetNumCircuits" }, { 0x0209, "LightGetNumZones" }, { 0x020A, "LightGetCircuitInfo" },
            { 0x020B, "LightGetZoneInfo" }, { 0x020C, "LightSaveCircuit" }, { 0x020D, "LightSaveZone" },
            { 0x020E, "LightDiscoverResp" }, { 0x0210, "LightCircuitInfo" }, { 0x0211, "LightZoneInfo" },
            { 0x0212, "LightNumCircuits" }, { 0x0213, "LightNumZones" }, { 0x0214, "LightDeleteCircuit" },
            { 0x0215, "LightDeleteZone" }
        };

        private readonly IPAddress m_address;
        private readonly int m_discoveryPort;
        private readonly List<string> m_log = new List<string>();
        private readonly List<TcpClient> m_clients = new List<TcpClient>();
        private UdpClient m_udpClient;
        private TcpListener m_listener;
        /// <summary>
        /// This is when the dock position was last stored, and DockPositionMs adds the play time
        /// since then.
        /// </summary>
        private DateTime m_dockClock;

        public MraController(IPAddress address, int discoveryPort, string stateFile)
        {
            m_address = address;
            m_discoveryPort = discoveryPort;
            // A missing state file or JSON that does not fit DeviceState throws here, before
            // Start.
            State = JsonSerializer.Deserialize<DeviceState>(File.ReadAllText(stateFile));
        }

        /// <summary>
        /// Lock it while reading; every message is handled under the same lock.
        /// </summary>
        public DeviceState State { get; }

        /// <summary>
        /// The lines printed so far: one per message received ("&lt;- ") and sent ("-&gt; ").
        /// </summary>
        public string[] GetLog()
        {
            lock (m_log)
            {
                return m_log.ToArray();
            }
        }

        public void Start()
        {
            // Binding on the caller's thread makes a port already in use throw from Start, not
            // inside a loop.
            m_udpClient = new UdpClient(new IPEndPoint(m_address, m_discoveryPort));
            m_listener = new TcpListener(m_address, TcpPort);
            m_listener.Start();
            StartThread(DiscoveryLoop);
            StartThread(AcceptLoop);
        }

        public void Stop()
        {
            // Closing the sockets makes the blocked Receive, AcceptTcpClient and Read calls throw,
            // which ends each loop thread.
            m_udpClient.Close();
            m_listener.Stop();
            lock (m_clients)
            {
                foreach (TcpClient client in m_clients)
                {
                    client.Close();
                }
            }
        }

        private static void StartThread(ThreadStart loop)
        {
            // These are background threads, so the test process can exit even if Stop is never
            // called.
            new Thread(loop) { IsBackground = true }.Start();
        }

        private void Print(string line)
        {
            lock (m_log)
            {
                m_log.Add(line);
            }
            Console.WriteLine(m_address + " " + line);
        }

        private void DiscoveryLoop()
        {
            try
            {
                while (true)
                {
                    IPEndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                    byte[] data = m_udpClient.Receive(ref sender);
                    if (Encoding.ASCII.GetString(data) == "DISCO")
                    {
                        string reply = "MERCURY " + State.Version + " " + State.Mac;
                        Print("<- DISCO from " + sender + ", -> " + reply);
                        byte[] replyBytes = Encoding.ASCII.GetBytes(reply);
                        m_udpClient.Send(replyBytes, replyBytes.Length, sender);
                    }
                }
            }
            catch (Exception)
            {
                // Closed by Stop.
            }
        }

        private void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    TcpClient client = m_listener.AcceptTcpClient();
                    lock (m_clients)
                    {
                        // Clients are recorded so Stop can close them, and ServeClient removes its
                        // own when it ends.
                        m_clients.Add(client);
                    }
                    StartThread(() => ServeClient(client));
                }
            }
            catch (Exception)
            {
                // Closed by Stop.
            }
        }

        /// <summary>
        /// Frames may arrive split or joined: bytes are buffered until a whole frame is there.
        /// </summary>
        private void ServeClient(TcpClient client)
        {
            NetworkStream stream = client.GetStream();
            List<byte> buffer = new List<byte>();
            byte[] readBuffer = new byte[4096];
            try
            {
                int read;
                while ((read = stream.Read(readBuffer, 0, readBuffer.Length)) > 0)
                {
                    buffer.AddRange(readBuffer.Take(read));
                    while (buffer.Count >= HeaderLen)
                    {
                        // Bytes 4-5 give the whole frame length, and a value below 8 is taken as
                        // 8, so a zero length still consumes the header instead of looping. For
                        // example, length 12 takes the 8 header bytes and 4 payload bytes.
                        int len = Math.Max(HeaderLen, (int)BitConverter.ToUInt16(buffer.ToArray(), 4));
                        // A partial frame stays in the buffer until the next read completes it.
                        if (buffer.Count < len)
                        {
                            break;
                        }
                        byte[] frame = buffer.Take(len).ToArray();
                        buffer.RemoveRange(0, len);
                        ushort type = BitConverter.ToUInt16(frame, 2);
                        ushort data = BitConverter.ToUInt16(frame, 6);
                        byte[] payload = frame.Skip(HeaderLen).ToArray();
                        Print("<- " + Describe(type, data, payload));
                        List<byte[]> replies;
                        // Frames from all clients change State one at a time under this lock, and
                        // the replies are written after it is released.
                        lock (State)
                        {
                            replies = HandleMessage(type, data, payload);
                        }
                        foreach (byte[] reply in replies)
                        {
                            Print("-> " + Describe(BitConverter.ToUInt16(reply, 2), BitConverter.ToUInt16(reply, 6), reply.Skip(HeaderLen).ToArray()));
                            stream.Write(reply, 0, reply.Length);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // The app closed the connection, or Stop did.
            }
            // This runs after an error too, so Stop never closes a connection that has already
            // ended.
            lock (m_clients)
            {
                m_clients.Remove(client);
            }
            client.Close();
        }

        private static string Describe(ushort type, ushort data, byte[] payload)
        {
            string name;
            if (!TypeNames.TryGetValue(type, out name))
            {
                name = "0x" + type.ToString("X4");
            }
            string text = name + " data=0x" + data.ToString("X4");
            if (payload.Length > 0)
            {
                // The payload prints as text when every byte is printable ASCII, CR or NUL, and
                // otherwise as hex pairs such as 01-2F.
                bool printable = payload.All(b => (b >= 0x20 && b < 0x7F) || b == '\r' || b == 0);
                text += printable
                    ? " \"" + Encoding.ASCII.GetString(payload).TrimEnd('\0').Replace("\r", "\\r") + "\""
                    : " " + BitConverter.ToString(payload);
            }
            return text;
        }

        private static byte[] Frame(ushort type, ushort data, byte[] payload = null)
        {
            payload = payload ?? new byte[0];
            byte[] frame = new byte[HeaderLen + payload.Length];
            BitConverter.GetBytes(Signature).CopyTo(frame, 0);
            BitConverter.GetBytes(type).CopyTo(frame, 2);
            // The length counts the header, so a 4-byte payload gives 12.
            BitConverter.GetBytes((ushort)frame.Length).CopyTo(frame, 4);
            BitConverter.GetBytes(data).CopyTo(frame, 6);
            payload.CopyTo(frame, HeaderLen);
            return frame;
        }

        private static byte[] Ack()
        {
            return Frame(0x0001, 0);
        }

        /// <summary>
        /// Longer text is cut at length bytes, possibly inside a UTF-8 character. Shorter text is
        /// padded with zeros, and text of exactly length bytes gets no terminator.
        /// </summary>
        private static byte[] ZeroPadded(string text, int length)
        {
            byte[] bytes = new byte[length];
            byte[] textBytes = Encoding.UTF8.GetBytes(text ?? string.Empty);
            Array.Copy(textBytes, bytes, Math.Min(length, textBytes.Length));
            return bytes;
        }

        /// <summary>
        /// Reading stops at the first NUL or after length bytes, whichever comes first.
        /// </summary>
        private static string FromZeroPadded(byte[] payload, int offset, int length)
        {
            int end = offset;
            while (end < offset + length && payload[end] != 0)
            {
                end++;
            }
            return Encoding.UTF8.GetString(payload, offset, end - offset);
        }

        /// <summary>
        /// Returns the frames to send: any reports first, then the one reply the request waits for.
        /// </summary>
        private List<byte[]> HandleMessage(ushort type, ushort data, byte[] payload)
        {
            List<byte[]> replies = new List<byte[]>();
            switch (type)
            {
                // GetMraCfg gets the config and then HwType with the hardware type in the data
                // field, and no Ack follows either of them.
                case 0x0084:
                    replies.Add(Frame(0x0083, 0, ConfigPayload()));
                    replies.Add(Frame(0x0087, State.HardwareType));
                    return replies;
                case 0x0085:
                    // Any other length is ignored but still acknowledged. The layout is system
                    // name at 0, room names at 32, 64, 96 and 128, source types at 160-163 and the
                    // lighting flag at 164.
                    if (payload.Length == 165)
                    {
                        State.SystemName = FromZeroPadded(payload, 0, 32);
                        for (int room = 0; room < 4; room++)
                        {
                            State.RoomNames[room] = FromZeroPadded(payload, 32 * (room + 1), 32);
                        }
                        for (int input = 0; input < 4; input++)
                        {
                            State.SourceTypes[input] = payload[160 + input];
                        }
                        State.HasLighting = payload[164] == 1;
                    }
                    break;
                case 0x0101:
                    replies.Add(Frame(0x0100, 0, ChannelStatePayload()));
                    return replies;
                case 0x0016:
                    // The room is in the high byte and the 1-based input in the low byte, so
                    // 0x0203 sets room 2 to input 2 counted from 0.
                    Room(data >> 8).Input = (data & 0xFF) - 1;
                    break;
                case 0x0017:
                    Room(data).Volume = payload[0];
                    break;
                case 0x0019:
                    Room(data).Bass = payload[0];
                    break;
                case 0x001A:
                    Room(data).Treble = payload[0];
                    break;
                case 0x001D:
                    Room(data).Balance = payload[0];
                    break;
                case 0x001B:
                case 0x001C:
                    // Mute commands carry a 0-based room, unlike the others, hence data + 1.
                    Room(data + 1).Muted = type == 0x001B;
                    break;
                case 0x0039:
                    // The room is in the high byte, and a low byte of 1 switches the amp on while
                    // any other value switches it off.
                    Room(data >> 8).AmpOn = (data & 0xFF) == 1;
                    break;
                case 0x0040:
                    // Here the room is the low byte and the gain the high byte, the other way
                    // round from SetChannel.
                    Room(data & 0xFF).InputGain = data >> 8;
                    break;
                case 0x0060:
                case 0x0061:
                    // DabNext steps forward and DabPrev steps back, wrapping round the current
                    // band's list, and the new station is reported before the Ack.
                    StepStation(type == 0x0060 ? 1 : -1);
                    replies.AddRange(StationReports(true, true));
                    break;
                case 0x0063:
                    State.DabIndex = 0;
                    replies.AddRange(StationReports(true, true));
                    replies.Add(Frame(0x0068, 0));
                    break;
                case 0x0064:
                    // The preset number is the data field, and storing to it again overwrites the
                    // old preset.
                    State.Presets[data] = new Preset { Fm = State.RadioFm, Index = State.RadioFm ? State.FmIndex : State.DabIndex };
                    break;
                case 0x0065:
                    Preset preset;
                    // For an unknown preset nothing changes and only the Ack is sent.
                    if (State.Presets.TryGetValue(data, out preset))
                    {
                        State.RadioFm = preset.Fm;
                        if (preset.Fm)
                        {
                            State.FmIndex = preset.Index;
                        }
                        else
                        {
                            State.DabIndex = preset.Index;
                        }
                        replies.AddRange(StationReports(true, true));
                    }
                    break;
                case 0x006C:
                    State.RadioFm = data == 1;
                    replies.AddRange(StationReports(true, true));
                    break;
                case 0x006E:
                    State.FmLocal = data == 1;
                    break;
                case 0x0021:
                    replies.AddRange(HandleDockCommand(Encoding.ASCII.GetString(payload)));
                    break;
                case 0x003A:
                    replies.AddRange(TrackReports());
                    break;
                case 0x007F:
                    // For example, payload bytes 1, 2 and 3 give 256 + 32 + 3 = 291. Byte 0 is not
                    // used.
                    int code = payload[1] << 8 | payload[2] << 4 | payload[3];
                    Print("Sky IR room " + data + " code " + code);
                    break;
                case 0x020D:
                    // A saved zone replaces any zone with the same zone number and is appended, so
                    // the list keeps save order. The payload is name 0-31, id 32-35, zone 36 and
                    // area 37.
                    State.Zones.RemoveAll(z => z.Zone == payload[36]);
                    State.Zones.Add(new ZoneConfig { Name = FromZeroPadded(payload, 0, 32), Id = BitConverter.ToUInt32(payload, 32), Zone = payload[36], Area = payload[37] });
                    break;
                case 0x020C:
                    // A saved circuit replaces any circuit with the same zone and circuit number.
                    // The payload is name 0-31, id 32-35, circuit 36, zone 37 and area 38.
                    State.Circuits.RemoveAll(c => c.Zone == payload[37] && c.Circuit == payload[36]);
                    State.Circuits.Add(new CircuitConfig { Name = FromZeroPadded(payload, 0, 32), Id = BitConverter.ToUInt32(payload, 32), Circuit = payload[36], Zone = payload[37], Area = payload[38] });
                    break;
                case 0x0215:
                    // Only the low 16 bits of each id are compared with data, so every entry
                    // matching in those bits is deleted.
                    State.Zones.RemoveAll(z => (z.Id & 0xFFFF) == data);
                    break;
                case 0x0214:
                    State.Circuits.RemoveAll(c => (c.Id & 0xFFFF) == data);
                    break;
                case 0x0209:
                    replies.Add(Frame(0x0213, (ushort)State.Zones.Count));
                    return replies;
                case 0x020B:
                    // Zone info is asked for by list index, not zone number, and an index past the
                    // end gets the reply with no payload.
                    replies.Add(Frame(0x0211, data, data < State.Zones.Count ? ZonePayload(State.Zones[data]) : null));
                    return replies;
                case 0x0208:
                    replies.Add(Frame(0x0212, (ushort)State.Circuits.Count));
                    return replies;
                case 0x020A:
                    replies.Add(Frame(0x0210, data, data < State.Circuits.Count ? CircuitPayload(State.Circuits[data]) : null));
                    return replies;
                case 0x0004:
                    // Serial commands build their whole reply list, with the Ack where one is due.
                    return HandleSerial(Encoding.ASCII.GetString(payload));
            }
            // Every other type, including unknown ones, gets an Ack after any reports.
            replies.Add(Ack());
            return replies;
        }

        /// <summary>
        /// Room numbers are 1-based, so Room(1) is Channels[0]. Room 0 or a room past the list
        /// throws, which ends that client's connection.
        /// </summary>
        private ChannelState Room(int room)
        {
            return State.Channels[room - 1];
        }

        private byte[] ConfigPayload()
        {
            byte[] payload = new byte[165];
            ZeroPadded(State.SystemName, 32).CopyTo(payload, 0);
            for (int room = 0; room < 4; room++)
            {
                ZeroPadded(State.RoomNames[room], 32).CopyTo(payload, 32 * (room + 1));
            }
            for (int input = 0; input < 4; input++)
            {
                payload[160 + input] = (byte)State.SourceTypes[input];
            }
            payload[164] = State.HasLighting ? (byte)1 : (byte)0;
            return payload;
        }

        /// <summary>
        /// Six bytes a room: input (0-based), input gain, volume as attenuation 0-47, bass and
        /// treble as tone codes, balance.
        /// </summary>
        private byte[] ChannelStatePayload()
        {
            List<byte> payload = new List<byte>();
            foreach (ChannelState channel in State.Channels)
            {
                payload.Add((byte)channel.Input);
                payload.Add((byte)channel.InputGain);
                // Volume 0-255 becomes attenuation 47-0, rounded. For example, 255 gives 0, 0
                // gives 47, and 128 gives 47 - 24 = 23.
                payload.Add((byte)(47 - (channel.Volume * 47 + 127) / 255));
                payload.Add(ToneCode(channel.Bass));
                payload.Add(ToneCode(channel.Treble));
                payload.Add((byte)channel.Balance);
            }
            return payload.ToArray();
        }

        /// <summary>
        /// Steps 0-14 of the 0-255 scale: 0-7 as they are, 8-14 as the codes 14 down to 8 with the
        /// sign bit, the codes the app turns back into (code ^ 7) - 1.
        /// </summary>
        private static byte ToneCode(int value)
        {
            // For example, value 128 gives step 7 and code 7. Value 255 gives step 14 and code 15
            // ^ 7 = 8, and the app turns that back into (8 ^ 7) - 1 = 14.
            int step = (value * 14 + 127) / 255;
            return (byte)(step <= 7 ? step : (step + 1) ^ 7);
        }

        private List<Station> Stations => State.RadioFm ? State.FmStations : State.DabStations;

        private Station CurrentStation => Stations[State.RadioFm ? State.FmIndex : State.DabIndex];

        private void StepStation(int step)
        {
            // Adding Count before the modulo turns a step back from index 0 into the last station
            // instead of -1. An empty list throws.
            int index = ((State.RadioFm ? State.FmIndex : State.DabIndex) + step + Stations.Count) % Stations.Count;
            if (State.RadioFm)
            {
                State.FmIndex = index;
            }
            else
            {
                State.DabIndex = index;
            }
        }

        private List<byte[]> StationReports(bool name, bool text)
        {
            List<byte[]> reports = new List<byte[]>();
            Station station = CurrentStation;
            if (State.RadioFm)
            {
                if (name)
                {
                    // FM reports the frequency, then the name, then the radio text, and DAB has no
                    // frequency report.
                    reports.Add(Frame(0x0090, 0, BitConverter.GetBytes(station.Frequency)));
                    reports.Add(Frame(0x0097, 0, Encoding.UTF8.GetBytes(station.Name)));
                }
                if (text)
                {
                    reports.Add(Frame(0x0096, 0, Encoding.UTF8.GetBytes(station.Text)));
                }
            }
            else
            {
                if (name)
                {
                    reports.Add(Frame(0x0067, 0, Encoding.UTF8.GetBytes(station.Name)));
                }
                if (text)
                {
                    reports.Add(Frame(0x0066, 0, Encoding.UTF8.GetBytes(station.Text)));
                }
            }
            return reports;
        }

        private int DockPositionMs()
        {
            int position = State.DockPositionMs;
            if (State.DockPlaying)
            {
                // A playing track advances with the clock time since m_dockClock and is capped at
                // the track length.
                position += (int)(DateTime.Now - m_dockClock).TotalMilliseconds;
            }
            return Math.Min(position, State.DockTracks[State.DockTrack].LengthMs);
        }

        private List<byte[]> HandleDockCommand(string command)
        {
            // The position is stored and the clock restarted before every command, so the play
            // time before a pause or a track change is kept.
            State.DockPositionMs = DockPositionMs();
            m_dockClock = DateTime.Now;
            switch (command)
            {
                case "p":
                    State.DockPlaying = true;
                    return new List<byte[]>();
                case " ":
                    State.DockPlaying = false;
                    return new List<byte[]>();
                case "P":
                case "N":
                    int step = command == "N" ? 1 : -1;
                    // This wraps both ways, and the position is reset before TrackReports, so the
                    // new track reports a position near 0.
                    State.DockTrack = (State.DockTrack + step + State.DockTracks.Count) % State.DockTracks.Count;
                    State.DockPositionMs = 0;
                    return TrackReports();
            }
            return new List<byte[]>();
        }

        private List<byte[]> TrackReports()
        {
            Track track = State.DockTracks[State.DockTrack];
            // Each tag goes in its own DockResp frame ending in CR, for example "$PMS:215000\r".
            return new[]
            {
                "$ART:" + track.Artist, "$ALB:" + track.Album, "$TTL:" + track.Title,
                "$PMS:" + track.LengthMs, "$POS:" + DockPositionMs()
            }.Select(tag => Frame(0x0080, 0, Encoding.UTF8.GetBytes(tag + "\r"))).ToList();
        }

        private static byte[] ZonePayload(ZoneConfig zone)
        {
            byte[] payload = new byte[38];
            ZeroPadded(zone.Name, 32).CopyTo(payload, 0);
            BitConverter.GetBytes(zone.Id).CopyTo(payload, 32);
            payload[36] = (byte)zone.Zone;
            payload[37] = (byte)zone.Area;
            return payload;
        }

        private static byte[] CircuitPayload(CircuitConfig circuit)
        {
            byte[] payload = new byte[39];
            ZeroPadded(circuit.Name, 32).CopyTo(payload, 0);
            BitConverter.GetBytes(circuit.Id).CopyTo(payload, 32);
            payload[36] = (byte)circuit.Circuit;
            payload[37] = (byte)circuit.Zone;
            payload[38] = (byte)circuit.Area;
            return payload;
        }

        private static byte[] LightingAnswer(string text, int length)
        {
            return Frame(0x020E, 0, ZeroPadded(text, length));
        }

        private static byte[] CircuitReport(BusCircuit circuit)
        {
            // For example, area 1, zone 2, circuit 3 and level 45 give "R0102030045\r", padded
            // with zeros to 16 bytes.
            return LightingAnswer(string.Format("R{0:D2}{1:D2}{2:D2}00{3:D2}\r", circuit.Area, circuit.Zone, circuit.Circuit, circuit.Level), 16);
        }

        private IEnumerable<BusCircuit> ZoneCircuits(int zone)
        {
            return State.Bus.Where(c => c.Zone == zone).OrderBy(c => c.Circuit);
        }

        /// <summary>
        /// Lighting and radio commands in the app's ASCII serial protocol; area, zone, scene,
        /// circuit, level and seconds are two digits each.
        /// </summary>
        private List<byte[]> HandleSerial(string command)
        {
            List<byte[]> replies = new List<byte[]>();
            // This reads the two digits at a 0-based offset, and non-digits there throw, which
            // ends the connection.
            Func<int, int> number = start => int.Parse(command.Substring(start, 2));
            // The command is $S, area, zone, scene, then GO to recall or SV to save, for example
            // "$S010203GO". The area digits are not used.
            if (command.StartsWith("$S") && command.Length >= 10)
            {
                int zone = number(4);
                int scene = number(6);
                string key = zone + "/" + scene;
                if (command.Substring(8, 2) == "GO")
                {
                    Dictionary<int, int> levels;
                    State.Scenes.TryGetValue(key, out levels);
                    foreach (BusCircuit circuit in ZoneCircuits(zone))
                    {
                        int level = 0;
                        // Scene 0 turns every circuit of the zone off. Circuits missing from a
                        // saved scene, and scenes never saved, also go to 0.
                        if (scene != 0 && levels != null)
                        {
                            levels.TryGetValue(circuit.Circuit, out level);
                        }
                        circuit.Level = level;
                    }
                    State.CurrentScenes[zone] = scene;
                }
                else if (command.Substring(8, 2) == "SV")
                {
                    // This stores the zone's current levels by circuit number under a key such as
                    // "2/3", which leaves out the area.
                    State.Scenes[key] = ZoneCircuits(zone).ToDictionary(c => c.Circuit, c => c.Level);
                }
            }
            else if (command.StartsWith("$C") && command.Length >= 12)
            {
                // Area, zone and circuit are at 2, 4 and 6 and the level at 10, and digits 8-9 are
                // not read. An unknown circuit is ignored.
                BusCircuit circuit = State.Bus.FirstOrDefault(c => c.Area == number(2) && c.Zone == number(4) && c.Circuit == number(6));
                if (circuit != null)
                {
                    circuit.Level = number(10);
                }
            }
            else if (command.StartsWith("$B") && command.Length >= 10)
            {
                int zone = number(4);
                switch (command.Substring(8, 2))
                {
                    case "SP":
                        int scene;
                        State.CurrentScenes.TryGetValue(zone, out scene);
                        // The reply is the zone's current scene, 0 if none was recalled, then one
                        // report per circuit of the zone.
                        replies.Add(LightingAnswer(string.Format("SS{0:D2}{1:D2}{2:D2}00\r", number(2), zone, scene), 11));
                        replies.AddRange(ZoneCircuits(zone).Select(CircuitReport));
                        break;
                    case "AL":
                        replies.AddRange(State.Bus.Select(CircuitReport));
                        break;
                    case "CN":
                        BusCircuit circuit = State.Bus.FirstOrDefault(c => c.Area == number(2) && c.Zone == zone && c.Circuit == number(6));
                        byte[] answer = new byte[22];
                        Encoding.ASCII.GetBytes("CN").CopyTo(answer, 0);
                        // The name is 19 bytes at offset 2 with CR at 21, and an unknown circuit
                        // gets an empty name.
                        ZeroPadded(circuit == null ? string.Empty : circuit.Name, 19).CopyTo(answer, 2);
                        answer[21] = (byte)'\r';
                        replies.Add(Frame(0x020E, 0, answer));
                        // The name is the reply the query waits for: no Ack follows.
                        return replies;
                }
            }
            else if (command == "$T1QR\r")
            {
                // QR reports only the station name and QM only the station text.
                replies.AddRange(StationReports(true, false));
            }
            else if (command == "$T1QM\r")
            {
                replies.AddRange(StationReports(false, true));
            }
            replies.Add(Ack());
            return replies;
        }
    }
}
