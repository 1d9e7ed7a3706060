/*
 * Talks to one networked audio and lighting controller over TCP port 4001. Every request is framed
 * as an 8-byte header (signature, type, total length, data word) plus an optional payload.
 * Outgoing requests pass through a single queue that sends one at a time and holds the rest until
 * a reply of the expected type arrives or a one-second timer expires; on the way it drops
 * superseded slider commands. Incoming bytes are buffered, cut into whole messages by the header
 * length, and dispatched by type to the device, its AudioControl or its LightingControl, and only
 * then used to release the queue. AudioControl and LightingControl keep local room, radio, dock,
 * zone, circuit and scene state that the handlers refresh and the setters send back, and one
 * re-entrant mutex guards the queue across the threads that call in.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Net;
using ValnoZa.Communication;
using System.Runtime.InteropServices;

namespace MercuryApp
{
    /// <summary>
    /// Derives from TcpClientConnection, whose overridden hooks below deliver received bytes and
    /// the remote close. Sending goes through Send, which is called only from the outgoing queue.
    /// </summary>
    public class MraDevice : TcpClientConnection
    {
        /// <summary>
        /// Sets up the endpoint on MraTcpPort and defaults that later replies overwrite: zero audio
        /// inputs and rooms until a hardware-type reply arrives, and placeholder names until the
        /// configuration reply. The queue is created before Audio and Lighting because both reach
        /// the device only through it.
        /// </summary>
        public MraDevice(IPAddress deviceIPAddress)
            : base(new IPEndPoint(deviceIPAddress, MraTcpPort), 20, 0)
        {
            UseNagleAlgorithm(false);
            // Lock and Unlock use this Mutex. It is owned by a thread and re-entrant, so
            // QueueSerialMessage, QueueMessage and SendNextQueuedMessage can each lock while
            // nested, as long as every Lock is matched by an Unlock on the same thread.
            m_mutex = new Mutex();
            // Null means there are no unconsumed received bytes; HandleIncomingData and
            // SplitMessages keep it null rather than an empty array.
            m_incomingDataBuffer = null;

            m_outgoingMessageQueue = new OutgoingMessageQueue(this);

            DiscoName = "Mercury Device";
            DiscoVersion = "1";
            DiscoMacAddress = "00-00-00-00-00-00";
            DeviceIPAddress = deviceIPAddress;

            MraConfigSystemName = "Mercury System";
            AudioNumInputs = 0;
            AudioNumRooms = 0;
            MraConfigHasLighting = false;

            Audio = new AudioControl(this);
            Lighting = new LightingControl(this);
        }

        // TcpClientConnection virtual functions

        protected override void HandleOutgoingConnectCompletion(bool connected)
        {
        }

        protected override void HandleSendCompletion(int bytesSent)
        {
        }

        /// <summary>
        /// Received chunks need not line up with message boundaries, so each chunk is joined to any
        /// leftover bytes before framing. For example, 5 leftover bytes plus a 10-byte chunk give a
        /// 15-byte buffer. SplitMessages slices whole messages off its front, and any incomplete
        /// tail waits for the next chunk.
        /// </summary>
        protected override void HandleIncomingData(byte[] newData)
        {
            // Append incoming data to buffer
            int skipBytes = 0;
            if (m_incomingDataBuffer != null)
            {
                skipBytes = m_incomingDataBuffer.Length;
            }
            var newBuf = new byte[skipBytes + newData.Length];
            if (m_incomingDataBuffer != null)
                Buffer.BlockCopy(m_incomingDataBuffer, 0, newBuf, 0, skipBytes);
            Buffer.BlockCopy(newData, 0, newBuf, skipBytes, newData.Length);
            m_incomingDataBuffer = newBuf;
            HandleResponses();
        }

        /// <summary>
        /// When the device closes its end, the local side is closed too; nothing here reconnects. A
        /// request still awaited at that point is released only by the reply timer.
        /// </summary>
        protected override void HandleRemoteClose()
        {
            Close();
        }

        // Mutex

        private void Lock()
        {
            // WaitOne blocks until this thread owns the mutex. A thread that already owns it gets
            // it again at once, which adds one level of ownership that needs its own Unlock.
            m_mutex.WaitOne();
        }

        private void Unlock()
        {
            // ReleaseMutex drops one level of ownership and throws if the calling thread does not
            // own the mutex, so Unlock may only follow a Lock on the same thread.
            m_mutex.ReleaseMutex();
        }

        // Message type - Get the description of the device (this is done immediately after
        // connection)

        public void GetDeviceDescription()
        {
            // The request has no payload and a data word of 0. Unlike most requests, it waits for
            // a hardware-type message rather than an ack, so anything queued after it stays held
            // until HandleMessageTypeHwType has set the input and room counts, or until the reply
            // timer expires.
            ushort data = 0;
            m_outgoingMessageQueue.QueueMessage(MessageTypeGetMraCfg,
                data, null, MessageTypeHwType);
        }

        // Message type - Get Config command - We save this off in order to get the number of inputs on each
        // device

        private void GetConfig()
        {
            // Waits for MessageTypeReplyToGetConfig. HandleResponseMsg has no handler for that
            // type, so the reply only releases the queue through its default branch.
            ushort data = 0;
            m_outgoingMessageQueue.QueueMessage(
                MessageTypeGetConfig, data, null, MessageTypeReplyToGetConfig);
        }

        // Handle incoming responses - split up into messages and call the dispatchers

        private void HandleResponses()
        {
            // Fewer bytes than a header cannot even give a length, so framing waits for more data.
            // All complete messages are cut out of the buffer before any handler runs.
            if (m_incomingDataBuffer.Length >= MraMessageHeaderLen)
            {
                List<byte[]> messages = SplitMessages();
                foreach (var message in messages)
                {
                    HandleResponseMsg(message);
                }
            }
        }

        /// <summary>
        /// Every incoming message is first passed to its handler and then offered to the queue as a
        /// possible awaited reply. Because of that order, a handler can queue follow-up requests
        /// (such as the per-zone info requests from HandleMessageTypeLightNumZones) while the queue
        /// is still held, and they line up behind requests queued earlier before the next one is
        /// sent.
        /// </summary>
        private void HandleResponseMsg(byte[] responseMsg)
        {
            // Extract message type and data
            MraMessageHeader msgHdr = GetMessageHdr(responseMsg);
            // Header-only messages give a null payload, which each handler checks before reading.
            byte[] msgPayload = GetMessagePayload(responseMsg);

            // Handle the individual message types

            switch (msgHdr.type)
            {
                
                // The hardware type is handled by the device itself because it sets the
                // device-wide input and room counts.
                case MessageTypeHwType:
                    HandleMessageTypeHwType(msgHdr.type, msgHdr.data, msgPayload);
                    break;
                case MessageTypeGetMraCfgResponse:
                    if (Audio != null)
                        Audio.HandleMessageTypeGetMraCfgResponse(msgHdr.type, msgHdr.data, msgPayload);
                    break;
                case MessageTypeChannelState:
                    if (Audio != null)
                        Audio.HandleMessageTypeChannelState(msgHdr.type, msgHdr.data, msgPayload);
                    break;

                // Radio message responses
                case MessageTypeDabPrev:
                case MessageTypeDabNext:
                case MessageTypeDabBand:
                case MessageTypeDabScan:
                case MessageTypeDabStore:
                    // Prev, next, band, scan and store replies carry nothing to store; breaking
                    // here still lets them reach HandleResponseFromMRA below.
                    break;

                // MessageTypeDabDls and MessageTypeFmRt both set the same text slot, and
                // MessageTypeDabId and MessageTypeFmPs both set the same station-name slot, so
                // both bands feed two shared display fields. Frequency updates carry a binary
                // number instead of text.
                case MessageTypeDabDls:
                case MessageTypeDabId:
                case MessageTypeDabScanComplete:
                case MessageTypeFmFreqUpdate:
                case MessageTypeFmRt:
                case MessageTypeFmPs:
                    if (Audio != null)
                        Audio.HandleRadioResponse(msgHdr.type, msgHdr.data, msgPayload);
                    break;

                // Dock message response

                case MessageTypeDockResp:
                    if (Audio != null)
                        Audio.HandleMessageTypeDockResp(msgHdr.type, msgHdr.data, msgPayload);
                    break;

                    
                // Handle responses to lighting interrogation

                case MessageTypeLightDiscoverResp:
                    // This reply type carries serial text for several kinds of lighting answer;
                    // HandleMessageTypeLightInterrogateResp tells them apart by payload length.
                    if (Lighting != null)
                        Lighting.HandleMessageTypeLightInterrogateResp(msgHdr.type, msgHdr.data, msgPayload);
                    break;

                // Handle responses to get circuit info

                case MessageTypeLightCircuitInfo:
                    if (Lighting != null)
                        Lighting.HandleMessageTypeLightCircuitInfo(msgHdr.type, msgHdr.data, msgPayload);
                    break;

                // Handle responses to get zone info

                case MessageTypeLightZoneInfo:
                    if (Lighting != null)
                        Lighting.HandleMessageTypeLightZoneInfo(msgHdr.type, msgHdr.data, msgPayload);
                    break;

                // Handle responses to get number circuits

                case MessageTypeLightNumCircuits:
                    if (Lighting != null)
                        Lighting.HandleMessageTypeLightNumCircuits(msgHdr.type, msgHdr.data, msgPayload);
                    break;

                // Handle responses to get number zones

                case MessageTypeLightNumZones:
                    if (Lighting != null)
                        Lighting.HandleMessageTypeLightNumZones(msgHdr.type, msgHdr.data, msgPayload);
                    break;

                // All of these messages are 'ack' messages, require no further action
                case MessageTypeAck:
                // Acks and unlisted types need no handling but still fall through to the queue
                // release. That is how most requests, which are queued with MessageTypeAck as
                // their reply, are completed.
                default:
                    break;
            }

            // Matching is by type only, so any message of the awaited type releases the queue,
            // even one not sent in answer to the request in flight.
            m_outgoingMessageQueue.HandleResponseFromMRA(msgHdr.type);
        }

        /// <summary>
        /// Encodes the string as UTF-8 into a fixed-size field: bytes past the field are cut and
        /// the rest is left as the zeros of the new array. For example, "Lounge" into 32 bytes
        /// gives 6 text bytes and 26 zeros. A string of 32 or more bytes fills the field with no
        /// zero at all, and ConvertZeroPaddedByteArrayToString then reads back the whole field.
        /// </summary>
        private static byte[] ConvertStringToZeroPaddedByteArray(string str, int length)
        {
            var allBytesInString = System.Text.Encoding.UTF8.GetBytes(str);
            var paddedBytes = new byte[length];
            Buffer.BlockCopy(allBytesInString, 0, paddedBytes, 0, Math.Min(allBytesInString.Length, length));
            return paddedBytes;
        }

        private static string ConvertZeroPaddedByteArrayToString(byte[] byteArray)
        {
            // The bytes before the first zero are decoded as UTF-8, the encoding that
            // ConvertStringToZeroPaddedByteArray writes.
            int length = Array.IndexOf(byteArray, (byte)0);
            // No zero byte means the text fills the whole field, as with a name exactly as long as
            // the field.
            if (length < 0)
                length = byteArray.Length;

            return System.Text.Encoding.UTF8.GetString(byteArray, 0, length);
        }

        // OutgoingMessageQueue 

        private class MraRequestResponse
        {
            /// <summary>
            /// Pairs a fully framed request with the reply type the queue must see before sending
            /// the next one. The request type is kept beside the bytes so OptimiseQueue can compare
            /// types without decoding the header.
            /// </summary>
            public MraRequestResponse(ushort requestMsgType, byte[] requestMsg,
                                      ushort requiredResponse)
            {
                RequestMsgType = requestMsgType;
                RequestMsg = requestMsg;
                RequiredResponse = requiredResponse;
            }

            public ushort RequestMsgType { get; }
            public byte[] RequestMsg { get; }
            public ushort RequiredResponse { get; }
        }

        /// <summary>
        /// Keeps at most one request in flight. A non-zero
        /// m_outgoingMessageQueueRequiredResponseMsgType means a request has been sent and its
        /// reply type not yet seen. Queued requests go out one per release: from QueueMessage when
        /// idle, from HandleResponseFromMRA on a matching reply, or from HandleReplyTimeout.
        /// </summary>
        private class OutgoingMessageQueue
        {
            public OutgoingMessageQueue(MraDevice mraDevice)
            {
                m_mraDevice = mraDevice;
                m_queue = new Queue<MraRequestResponse>();
                m_outgoingMessageQueueRequiredResponseMsgType = 0;
                // The reply timer is created stopped. SendNextQueuedMessage arms it once per send,
                // and Change resets the due time, so the timeout always counts from the latest
                // send.
                m_replyTimer = new System.Threading.Timer(HandleReplyTimeout, null, Timeout.Infinite, Timeout.Infinite);
            }

            public void QueueMessage(ushort msgType, ushort data, byte[] payload,
                                    ushort requiredResponseMsgType)
            {
                // Building, enqueuing, optimising and the possible send all run under the device
                // mutex. A reply or timeout on another thread therefore cannot send in between,
                // and two requests cannot be in flight at once.
                m_mraDevice.Lock();

                // Build up our new byte array
                ushort payloadLen = 0;
                if (payload != null)
                    payloadLen = (ushort)payload.Length;

                MraMessageHeader hdr = new MraMessageHeader();
                // The signature is a fixed value written into every outgoing header; incoming
                // headers are not checked against it.
                hdr.sig = 0x5658;
                hdr.type = msgType;
                // len counts the whole message, header included, which is what SplitMessages
                // relies on at the receiving end; a 1-byte volume payload gives 8 + 1 = 9.
                hdr.len = (ushort)(MraMessageHeaderLen + payloadLen);
                hdr.data = data;

                byte[] msg = new byte[MraMessageHeaderLen + payloadLen];
                // The header struct is marshalled into unmanaged memory and copied out, which
                // gives its four fields as consecutive 16-bit values in host byte order. The
                // unmanaged block is freed before anything else happens.
                IntPtr ptr = Marshal.AllocHGlobal(MraMessageHeaderLen);
                Marshal.StructureToPtr(hdr, ptr, true);
                Marshal.Copy(ptr, msg, 0, MraMessageHeaderLen);
                Marshal.FreeHGlobal(ptr);

                if (payloadLen > 0)
                    Buffer.BlockCopy(payload, 0, msg, MraMessageHeaderLen, payloadLen);

                MraRequestResponse requestResponse = new MraRequestResponse(msgType, msg,
                                                            requiredResponseMsgType);
                // A new request is always enqueued, even when the queue is idle, and sending
                // always takes from the head, so it never overtakes requests already waiting.
                m_queue.Enqueue(requestResponse);
                // Optimising runs before the send check, so the request that goes out has already
                // survived any collapsing.
                OptimiseQueue();
                // Zero means nothing is awaited, so the head of the queue can go at once;
                // otherwise it waits for HandleResponseFromMRA or the reply timer.
                if (m_outgoingMessageQueueRequiredResponseMsgType == 0)
                {
                    SendNextQueuedMessage();
                }

                m_mraDevice.Unlock();
            }
           
            /// <summary>
            /// Wraps text for the device's serial output as a TxSerial message with data word 0 and
            /// the ASCII bytes as payload; Encoding.ASCII turns characters outside ASCII into '?'.
            /// The outer Lock nests with the one in QueueMessage, which the re-entrant mutex
            /// allows.
            /// </summary>
            public void QueueSerialMessage(string serMsg, ushort requiredResponseMsgType)
            {
                m_mraDevice.Lock();
                // At the moment we only support ASCII protocol
                byte[] msgBytes = Encoding.ASCII.GetBytes(serMsg);
                QueueMessage(MessageTypeTxSerial, 0, msgBytes, requiredResponseMsgType);
                m_mraDevice.Unlock();
            }

            /// <summary>
            /// Clears the awaited type and sends the next request only on a match. A reply of
            /// another type, or any message while nothing is awaited, changes nothing: with an ack
            /// awaited, an incoming channel-state message is ignored here, and the ack that follows
            /// releases the queue.
            /// </summary>
            public void HandleResponseFromMRA(ushort msgType)
            {
                m_mraDevice.Lock();
                if (m_outgoingMessageQueueRequiredResponseMsgType != 0
                    && msgType == m_outgoingMessageQueueRequiredResponseMsgType)
                {
                    m_outgoingMessageQueueRequiredResponseMsgType = 0;
                    SendNextQueuedMessage();
                }
                m_mraDevice.Unlock();
            }

            private void HandleReplyTimeout(object state)
            {
                // An awaited reply that has not come in time, such as one lost with the
                // connection, releases the queue as the reply would, so later messages still go.
                m_mraDevice.Lock();
                // Passing the awaited type itself always counts as a match when something is
                // awaited. If the reply already came, the type is 0 and HandleResponseFromMRA does
                // nothing, so a timer left armed after an early reply is harmless.
                HandleResponseFromMRA(m_outgoingMessageQueueRequiredResponseMsgType);
                m_mraDevice.Unlock();
            }

            /// <summary>
            /// An empty queue leaves the awaited type at 0, so the next QueueMessage sends at once.
            /// The awaited type is set only after Send returns. If Send throws, the dequeued
            /// request is lost, the awaited type stays 0 and the timer is not armed, so the
            /// following QueueMessage starts sending again.
            /// </summary>
            private void SendNextQueuedMessage()
            {
                MraRequestResponse requestResponse = null;
                m_mraDevice.Lock();
                if (m_queue.Count > 0)
                {
                    requestResponse = m_queue.Dequeue();
                }
                if (requestResponse != null)
                {
                    try
                    {
                        m_mraDevice.Send(requestResponse.RequestMsg);
                        m_outgoingMessageQueueRequiredResponseMsgType = requestResponse.RequiredResponse;
                        // Timeout.Infinite as the period makes the timer fire once per send rather
                        // than repeatedly.
                        m_replyTimer.Change(ReplyTimeoutMs, Timeout.Infinite);
                    }
                    catch (Exception)
                    { }
                }
                m_mraDevice.Unlock();
            }

            /// <summary>
            /// Always examines m_queue.Last(), the request QueueMessage has just added. The request
            /// already in flight has been dequeued and is never removed here.
            /// </summary>
            private void OptimiseQueue()
            {
                // Examine the message we've just queued and consider whether we need to expunge earlier messages in the queue which
                // have been superseded by this later one.

                MraRequestResponse requestResponse = m_queue.Last();
                // Only the newest volume, bass, treble or balance command of a type for a room is
                // kept; earlier queued ones of the same type and room are dropped, so that slider
                // drags do not build a backlog.
                switch (requestResponse.RequestMsgType)
                {
                    case MessageTypeSetChvol:
                    case MessageTypeSetChbass:
                    case MessageTypeSetChtrbl:
                    case MessageTypeSetBalance:
                        RemoveEarlierMessagesInQueue(requestResponse);
                        break;
                    case MessageTypeTxSerial:
                        RemoveEarlierSerialMessagesInQueue(requestResponse);
                        break;
                    // Mute, channel and every other type are left alone, so each of them is sent
                    // in the order queued.
                    case MessageTypeSetMuteOn:
                    case MessageTypeSetMuteOff:
                    case MessageTypeSetChannel:
                    default:
                        break;
                }
            }

            /// <summary>
            /// Rebuilds the queue, keeping every other request in its order. The new request
            /// matches itself, so it is filtered out with the older ones and added back at the end.
            /// For example, [volume room 1 = 100, mute room 2, volume room 1 = 120] becomes [mute
            /// room 2, volume room 1 = 120].
            /// </summary>
            private void RemoveEarlierMessagesInQueue(MraRequestResponse mraRequestResponse)
            {
                Queue<MraRequestResponse> newQueue = new Queue<MraRequestResponse>();
                foreach (var item in m_queue)
                {
                    // The filter is by message type and by the header's data word (bytes 6-7),
                    // which holds the room, so a pending volume change for room 1 is kept when a
                    // volume change for room 2 is queued.
                    if (item.RequestMsgType != mraRequestResponse.RequestMsgType
                        || BitConverter.ToUInt16(item.RequestMsg, 6) != BitConverter.ToUInt16(mraRequestResponse.RequestMsg, 6))
                        newQueue.Enqueue(item);
                }
                newQueue.Enqueue(mraRequestResponse);
                // The queue is replaced only while QueueMessage holds the device mutex, so
                // SendNextQueuedMessage never sees it half-built.
                m_queue = newQueue; 
            }

            private void RemoveEarlierSerialMessagesInQueue(MraRequestResponse mraRequestResponse)
            {
            }

            private void RemoveEarlierSerialMessagesInQueue(MraRequestResponse mraRequestResponse, string pattern)
            {
            }

            private Queue<MraRequestResponse> m_queue;
            /// <summary>
            /// 0 while idle; otherwise it is the message type whose arrival lets the next request
            /// go. None of the QueueMessage calls pass 0 as a reply type, so 0 is free to mean
            /// idle.
            /// </summary>
            private ushort m_outgoingMessageQueueRequiredResponseMsgType;
            private System.Threading.Timer m_replyTimer;
            // How long a sent message waits for its reply before the next one goes.
            private const int ReplyTimeoutMs = 1000;
            private MraDevice m_mraDevice;
        }

        // Structure definition to allow us to deserialise message header
        private struct MraMessageHeader
        {
            /// <summary>
            /// The fields are laid out in order as four 16-bit values, 8 bytes in all: signature at
            /// offset 0, type at 2, total length at 4 and data word at 6. Reordering them changes
            /// the wire format and the offset-6 read in RemoveEarlierMessagesInQueue.
            /// </summary>
            public ushort sig;
            public ushort type;
            public ushort len;
            public ushort data;
        }

        /// <summary>
        /// The nested classes can reach this private method, so AudioControl, LightingControl and
        /// the lighting objects queue requests through their MraDevice reference without touching
        /// the queue object.
        /// </summary>
        private void QueueMessage(ushort msgType, ushort data, byte[] payload, ushort requiredResponseMsgType)
        {
            m_outgoingMessageQueue.QueueMessage(msgType, data, payload, requiredResponseMsgType);
        }

        private void QueueSerialMessage(string serMsg, ushort requiredResponseMsgType)
        {
            m_outgoingMessageQueue.QueueSerialMessage(serMsg, requiredResponseMsgType);
        }

        // Handle (partial) incoming buffer which may contain multiple messages

        private List<byte[]> SplitMessages()
        {
            // Cuts as many whole messages as the buffer holds from its front and leaves the rest.
            // For example, a 20-byte buffer whose first header says 9 yields one 9-byte message;
            // if the next header says 12, the remaining 11 bytes stay buffered until more data
            // arrives.
            List<byte[]> messages = new List<byte[]>();
            while (m_incomingDataBuffer != null
                && m_incomingDataBuffer.Length >= MraMessageHeaderLen)
            {
                // Extract message header from byte array- set len and data
                int len = GetMessageHdr(m_incomingDataBuffer).len;
                // A declared length below the header size is raised to the header size. Every pass
                // therefore consumes at least 8 bytes, and a zero length cannot stall the loop.
                if (len < MraMessageHeaderLen)
                    len = MraMessageHeaderLen;

                // Bail if buffer does not yet contain full message
                if (m_incomingDataBuffer.Length < len)
                    break;

                // Extract message
                var message = new byte[len];
                Buffer.BlockCopy(m_incomingDataBuffer, 0, message, 0,
                                 len);

                messages.Add(message);

                // Modify buffer contents to remove consumed data
                int copyBytes = m_incomingDataBuffer.Length - len;
                // Leftover bytes move into a new exact-size array. When nothing is left, the
                // buffer becomes null, which HandleIncomingData treats as empty.
                if (copyBytes > 0)
                {
                    var newBuf = new byte[copyBytes];
                    Buffer.BlockCopy(m_incomingDataBuffer, len, newBuf, 0,
                                     copyBytes);
                    m_incomingDataBuffer = newBuf;
                }
                else
                {
                    m_incomingDataBuffer = null;
                }
            }
            return messages;
        }

        // Utility functions

        private ushort htons(ushort hVal)
        {
            // Swaps the two bytes of a 16-bit value on a little-endian host. The ushort is widened
            // to int, HostToNetworkOrder reverses all four bytes, and the shift brings the swapped
            // pair back down: 0x1234 becomes 0x34120000 and then 0x3412.
            return (ushort)(IPAddress.HostToNetworkOrder(hVal) >> 16);
        }

        // Message handlers

        private void HandleMessageTypeHwType(ushort type, ushort data, byte[] payload)
        {
            // The data word selects the hardware variant. 0 gives full inputs and rooms, 1 and 3
            // give full inputs with two rooms, 2 gives no audio, and any other value leaves the
            // counts as they were. AudioGetSourceType and AudioSetSourceType check input numbers
            // against AudioNumInputs, so this decides which inputs are usable.
            switch (data)
            {
                case 0:
                    AudioNumInputs = MaxAudioInputs;
                    AudioNumRooms = AudioMaxRooms;
                    break;

                case 1:
                    AudioNumInputs = MaxAudioInputs;
                    AudioNumRooms = 2;
                    break;

                case 2:
                    AudioNumInputs = 0;
                    AudioNumRooms = 0;
                    break;

                case 3:
                    AudioNumInputs = MaxAudioInputs;
                    AudioNumRooms = 2;
                    break;
            }

			// The discovered-device list is flagged as changed only after the counts have been
			// updated.
			DiscoveryClient.GetInstance().SetDiscoveredDevicesHaveChanged();
        }

        // Utility functions

        private MraMessageHeader GetMessageHdr(byte[] msg)
        {
            // Pins the array so its address stays fixed while PtrToStructure reads the first 8
            // bytes as a header, then unpins it. The array must hold at least a header, and
            // HandleResponses and SplitMessages only pass buffers of that size or more.
            GCHandle gch = GCHandle.Alloc(msg, GCHandleType.Pinned);
            MraMessageHeader mraMsgHdr = (MraMessageHeader)Marshal.PtrToStructure(gch.AddrOfPinnedObject(),
                                                                           typeof(MraMessageHeader));
            gch.Free();
            return mraMsgHdr;
        }

        private byte[] GetMessagePayload(byte[] msg)
        {
            byte[] payload = null;
            // Returns a copy of everything after the header. A message that is exactly a header
            // gives null, never an empty array.
            if (msg.Length > MraMessageHeaderLen)
            {
                // There's something in this message other than the header
                int payloadLen = msg.Length - MraMessageHeaderLen;
                payload = new byte[payloadLen];
                Buffer.BlockCopy(msg, MraMessageHeaderLen, payload, 0, payloadLen);
            }

            return payload;
        }

        // Audio control

        public class AudioControl
        {
            /// <summary>
            /// Room state is held as four RoomInfo objects for rooms 1 to 4 at index room - 1, and
            /// input source types as four entries for inputs 1 to 4 at index input - 1.
            /// </summary>
            private RoomInfo[] m_roomInfo;
            private BuiltinRadio m_builtinRadio;
            private Dock m_dock;
            private MraDevice m_mraDevice;
            private MraAudioSourceType[] m_inputSources;

            /// <summary>
            /// These numeric values are the bytes stored per input in the device configuration
            /// payload, both when it is saved and when it is read back, so they must not be
            /// renumbered.
            /// </summary>
            public enum MraAudioSourceType
            {
                MraConfigSourceTypeError    = 0x0000,
                MraConfigSourceTypeIpod     = 0x0001,
                MraConfigSourceTypeCd       = 0x0002,
                MraConfigSourceTypeSky      = 0x0003,
                MraConfigSourceTypeRadio    = 0x0004,
                MraConfigSourceTypeDvd      = 0x0005,
                MraConfigSourceTypeAux      = 0x0006,
                MraConfigSourceTypeWiFi    = 0x0007,
                MraConfigSourceTypeBluetooth = 0x0008
            }

            /// <summary>
            /// Rooms start with default names and zero levels. Input sources start as
            /// MraConfigSourceTypeError, the enum's zero value, until a configuration reply fills
            /// them.
            /// </summary>
            public AudioControl(MraDevice mraDevice)
            {
                m_mraDevice = mraDevice;
                m_roomInfo = new RoomInfo[MaxAudioInputs];
                for (int i = 0; i < MaxAudioInputs; i++)
                {
                    m_roomInfo[i] = new RoomInfo((byte)(i + 1));
                }

                m_builtinRadio = new BuiltinRadio();
                m_dock = new Dock();
                m_inputSources = new MraAudioSourceType[MaxAudioInputs];
            }

            // Message type - Get Status of each channel - used to get initial state of volume/bass/trebles/mute/source selection
            // for each room

            public void GetChannelState()
            {
                // Waits for the channel-state message, which HandleMessageTypeChannelState turns
                // into stored room levels before the queue moves on.
                ushort data = 0;
                m_mraDevice.QueueMessage(MessageTypeGetChannelState,
                    data, null, MessageTypeChannelState);
            }

            /// <summary>
            /// Maps a display name to its source type by exact, case-sensitive match; any other
            /// name, including "Not Used", gives MraConfigSourceTypeError. For every listed type it
            /// is the inverse of GetMraAudioSourceTypeName.
            /// </summary>
            public static MraAudioSourceType GetMraAudioSourceType(string sourceTypeName)
            {
                MraAudioSourceType sourceType = MraAudioSourceType.MraConfigSourceTypeError;
                if (sourceTypeName == "USB Dock")
                    sourceType = MraAudioSourceType.MraConfigSourceTypeIpod;
                else if (sourceTypeName == "CD")
                    sourceType = MraAudioSourceType.MraConfigSourceTypeCd;
                else if (sourceTypeName == "Sky TV")
                    sourceType = MraAudioSourceType.MraConfigSourceTypeSky;
                else if (sourceTypeName == "Radio")
                    sourceType = MraAudioSourceType.MraConfigSourceTypeRadio;
                else if (sourceTypeName == "DVD")
                    sourceType = MraAudioSourceType.MraConfigSourceTypeDvd;
                else if (sourceTypeName == "Aux")
                    sourceType = MraAudioSourceType.MraConfigSourceTypeAux;
                else if (sourceTypeName == "AirPlay")
                    sourceType = MraAudioSourceType.MraConfigSourceTypeWiFi;
                else if (sourceTypeName == "Bluetooth")
                    sourceType = MraAudioSourceType.MraConfigSourceTypeBluetooth;
                return sourceType;
            }

            /// <summary>
            /// Error, and any value outside the enum such as an unknown byte read from the device,
            /// are shown as "Not Used".
            /// </summary>
            public static string GetMraAudioSourceTypeName(MraAudioSourceType sourceType)
            {
                string sourceTypeName = string.Empty;
                switch (sourceType)
                {
                    case MraAudioSourceType.MraConfigSourceTypeIpod:
                        sourceTypeName = "USB Dock";
                        break;
                    case MraAudioSourceType.MraConfigSourceTypeCd:
                        sourceTypeName = "CD";
                        break;
                    case MraAudioSourceType.MraConfigSourceTypeSky:
                        sourceTypeName = "Sky TV";
                        break;
                    case MraAudioSourceType.MraConfigSourceTypeRadio:
                        sourceTypeName = "Radio";
                        break;
                    case MraAudioSourceType.MraConfigSourceTypeDvd:
                        sourceTypeName = "DVD";
                        break;
                    case MraAudioSourceType.MraConfigSourceTypeAux:
                        sourceTypeName = "Aux";
                        break;
                    case MraAudioSourceType.MraConfigSourceTypeWiFi:
                        sourceTypeName = "AirPlay";
                        break;
                    case MraAudioSourceType.MraConfigSourceTypeBluetooth:
                        sourceTypeName = "Bluetooth";
                        break;
                    case MraAudioSourceType.MraConfigSourceTypeError:
                    default:
                        sourceTypeName = "Not Used";
                        break;
                }
                return sourceTypeName;
            }

            /// <summary>
            /// Inputs are numbered from 1. Input 0 or anything above AudioNumInputs gives
            /// MraConfigSourceTypeError, so before a hardware-type reply every input reads as
            /// Error.
            /// </summary>
            public MraAudioSourceType AudioGetSourceType(byte audioInputChannel)
            {
                MraAudioSourceType sourceType = MraAudioSourceType.MraConfigSourceTypeError;
                if (audioInputChannel >= 1 && audioInputChannel <= m_mraDevice.AudioNumInputs)
                {
                    sourceType = m_inputSources[audioInputChannel - 1];
                }
                return sourceType;
            }

            public void AudioSetSourceType(byte audioInputChannel, MraAudioSourceType sourceType)
            {
                if (audioInputChannel >= 1 && audioInputChannel <= m_mraDevice.AudioNumInputs)
                {
                    // Inputs are numbered from 1 and stored at index input - 1.
                    m_inputSources[audioInputChannel - 1] = sourceType;
                }
                else
                {
                    m_inputSources[audioInputChannel - 1] = MraAudioSourceType.MraConfigSourceTypeError;
                }
            }

            // Message type - Select audio input channel to listen to on given room

            public void AudioSetRoomSource(byte room, byte audioInputChannel)
            {
                // The data word packs the room in the high byte and the input channel in the low
                // byte: room 2, input 3 gives 0x0203. The local RoomInfo is updated before the
                // request is queued, so repeated calls with the same input send nothing.
                if (room >= 1 && room <= MaxAudioInputs)
                {
                    // The device constructor sets m_mraDevice.Audio to this AudioControl.
                    // GetRoomInfo returns the stored object, so the change is made in place and
                    // SetRoomInfo stores the same reference back.
                    var info = m_mraDevice.Audio.GetRoomInfo(room);

                    // Ignore this command if trying to set to current value
                    if (info.CurrentAudioInputChannel != audioInputChannel)
                    {
                        info.CurrentAudioInputChannel = audioInputChannel;
                        m_mraDevice.Audio.SetRoomInfo(room, info);
                        ushort data = (ushort)(room << 8 | audioInputChannel);
                        m_mraDevice.QueueMessage(MessageTypeSetChannel, data, null, MessageTypeAck);
                    }
                }
            }

            // Message type - Mute / Unmute output for given room

            public void AudioSetRoomOutputMuted(byte room, bool muted)
            {
                // Unlike the other room commands, the data word here is the zero-based room, so
                // room 1 sends 0. The request is queued even when the state is unchanged, and the
                // stored flag also gates AudioSetVolume.
                if (room >= 1 && room <= MaxAudioInputs)
                {
                    m_mraDevice.Audio.GetRoomInfo(room).RoomOutputMuted = muted;
                    ushort data = (ushort)(room - 1);
                    if (muted)
                        m_mraDevice.QueueMessage(MessageTypeSetMuteOn, data, null, MessageTypeAck);
                    else
                        m_mraDevice.QueueMessage(MessageTypeSetMuteOff, data, null, MessageTypeAck);
                }
            }

            // Message type - Power on / off output for given room

            public void AudioSetRoomOutputPoweredDown(byte room, bool state)
            {
                // The device value is inverted: powered down sends 0 and powered up sends 1,
                // packed under the room in the high byte, so powering down room 3 gives 0x0300.
                if (room >= 1 && room <= MaxAudioInputs)
                {
                    m_mraDevice.Audio.GetRoomInfo(room).RoomOutputPoweredDown = state;
                    int stateNum = 1;
                    if (state)
                        stateNum = 0;
                    ushort data = (ushort)(room << 8 | stateNum);
                    m_mraDevice.QueueMessage(MessageTypeSetAmpOutput, data, null, MessageTypeAck);
                }
            }

            // Message type - Set volume of given room

            public void AudioSetVolume(byte room, byte volume)
            {
                // Volume travels as a one-byte payload with the room as data word. OptimiseQueue
                // keys on that data word, so queued volume changes for one room collapse to the
                // latest. A one-step dead band skips small moves: with 100 stored, 99, 100 and 101
                // are ignored and 98 or 102 is sent. The bytes are compared as int, so at 0 the
                // lower bound is -1 and nothing wraps.
                if (room >= 1 && room <= MaxAudioInputs)
                {
                    var info = m_mraDevice.Audio.GetRoomInfo(room);

                    // Ignore this command if trying to set volume close to current value; this is to avoid
                    // repeated commands being sent to device when slising up and down slider

                    if (volume < info.Volume - 1 || volume > info.Volume + 1)
                    {
                        // A move while the room is muted or powered down is neither stored nor sent,
                        // so the slider that MuteVolumePowerControl re-sends on unmute or power-up
                        // passes the check above and reaches the MRA
                        if (!info.RoomOutputMuted && !info.RoomOutputPoweredDown)
                        {
                            // The stored volume changes only when a request is queued, so the next
                            // dead-band check compares against the value last sent or reported by
                            // the device.
                            info.Volume = volume;
                            m_mraDevice.Audio.SetRoomInfo(room, info);
                            ushort data = room;
                            byte[] payload = new byte[1];
                            payload[0] = volume;
                            m_mraDevice.QueueMessage(MessageTypeSetChvol, data, payload, MessageTypeAck);
                        }
                    }
                }
            }

            // Message type - Set treble of given room

            public void AudioSetTreble(byte room, byte treble)
            {
                // Uses the same one-step dead band and per-room collapsing as AudioSetVolume, but
                // without the mute and power checks, so treble moves are stored and sent in any
                // room state.
                if (room >= 1 && room <= MaxAudioInputs)
                {
                    var info = m_mraDevice.Audio.GetRoomInfo(room);

                    // Ignore this command if trying to set treble close to current value; this is to avoid
                    // repeated commands being sent to device when slising up and down slider

                    if (treble < info.Treble - 1 || treble > info.Treble + 1)
                    {
                        info.Treble = treble;
                        m_mraDevice.Audio.SetRoomInfo(room, info);
                        ushort data = room;
                        byte[] payload = new byte[1];
                        payload[0] = treble;
                        m_mraDevice.QueueMessage(MessageTypeSetChtrbl, data, payload, MessageTypeAck);
                    }
                }
            }

            // Message type - Set bass of given room

            public void AudioSetBass(byte room, byte bass)
            {
                // Same dead band and per-room collapsing as AudioSetTreble; the bass byte is sent
                // as the single payload byte.
                if (room >= 1 && room <= MaxAudioInputs)
                {
                    var info = m_mraDevice.Audio.GetRoomInfo(room);

                    // Ignore this command if trying to set bass close to current value; this is to avoid
                    // repeated commands being sent to device when slising up and down slider

                    if (bass < info.Bass - 1 || bass > info.Bass + 1)
                    {
                        info.Bass = bass;
                        m_mraDevice.Audio.SetRoomInfo(room, info);
                        ushort data = room;
                        byte[] payload = new byte[1];
                        payload[0] = bass;
                        m_mraDevice.QueueMessage(MessageTypeSetChbass, data, payload, MessageTypeAck);
                    }
                }
            }

            // Message type - Set balance of given room

            public void AudioSetBalance(byte room, byte balance)
            {
                // Same dead band and per-room collapsing as AudioSetTreble; balance is sent
                // unscaled, in the same form HandleMessageTypeChannelState stores it.
                if (room >= 1 && room <= MaxAudioInputs)
                {
                    var info = m_mraDevice.Audio.GetRoomInfo(room);

                    // Ignore this command if trying to set balance close to current value; this is to avoid
                    // repeated commands being sent to device when slising up and down slider

                    if (balance < info.Balance - 1 || balance > info.Balance + 1)
                    {
                        info.Balance = balance;
                        m_mraDevice.Audio.SetRoomInfo(room, info);
                        ushort data = room;
                        byte[] payload = new byte[1];
                        payload[0] = balance;
                        m_mraDevice.QueueMessage(MessageTypeSetBalance, data, payload, MessageTypeAck);
                    }
                }
            }

            // Message type - Set input gain of given room

            public void AudioSetInputGain(byte room, byte inputGain)
            {
                // Packs the gain in the high byte and the room in the low byte, the reverse of
                // AudioSetRoomSource: gain 5 for room 2 gives 0x0502, with no payload.
                // SetInputGain is not one of the types OptimiseQueue collapses, so every change
                // that passes the dead band is sent.
                if (room >= 1 && room <= MaxAudioInputs)
                {
                    var info = m_mraDevice.Audio.GetRoomInfo(room);

                    // Ignore this command if trying to set input gain close to current value; this is to avoid
                    // repeated commands being sent to device when slising up and down slider

                    if (inputGain < info.InputGain - 1 || inputGain > info.InputGain + 1)
                    {
                        info.InputGain = inputGain;
                        m_mraDevice.Audio.SetRoomInfo(room, info);
                        ushort data = (ushort)(inputGain << 8 | room);
                        m_mraDevice.QueueMessage(MessageTypeSetInputGain, data, null, MessageTypeAck);
                    }
                }
            }

            /// <summary>
            /// For rooms 1 to 4 this returns the stored object, so callers may change it in place.
            /// For any other room it returns a new default RoomInfo that is not stored, so changes
            /// to it are lost.
            /// </summary>
            public RoomInfo GetRoomInfo(byte room)
            {
                RoomInfo info = new RoomInfo(room);
                if (room >= 1 && room <= MaxAudioInputs)
                    info = m_roomInfo[room - 1];
                return info;
            }

            /// <summary>
            /// Rooms outside 1 to 4 are ignored.
            /// </summary>
            public void SetRoomInfo(byte room, RoomInfo roomInfo)
            {
                if (room >= 1 && room <= MaxAudioInputs)
                    m_roomInfo[room - 1] = roomInfo;
            }

            // Message type - Get Status of builtin radio - get the name (if DAB) or frequency (if FM)
            // of current radio station
            public void RadioGetMetaData()
            {
                // Sends two serial text commands through the queue, each waiting for an ack before
                // the next one goes.
                m_mraDevice.QueueSerialMessage("$T1QR\r", MessageTypeAck);
                m_mraDevice.QueueSerialMessage("$T1QM\r", MessageTypeAck);
            }

            public void RadioStartDabScan()
            {
                // Station name and text are cleared and the radio page refreshed before the
                // command is queued, so the old station's text is gone by the time the command is
                // sent.
                m_builtinRadio.PurgeRadioText();
                m_mraDevice.QueueMessage(MessageTypeDabScan, 0, null, MessageTypeAck);
            }

            public void RadioPrevStation()
            {
                m_builtinRadio.PurgeRadioText();
                m_mraDevice.QueueMessage(MessageTypeDabPrev, 0, null, MessageTypeAck);
            }

            public void RadioNextStation()
            {
                m_builtinRadio.PurgeRadioText();
                m_mraDevice.QueueMessage(MessageTypeDabNext, 0, null, MessageTypeAck);
            }

            public void RadioDabStoreStation(ushort preset)
            {
                // The preset number goes in the data word. Storing keeps the current station, so
                // the text is not cleared.
                m_mraDevice.QueueMessage(MessageTypeDabStore, preset, null, MessageTypeAck);
            }

            public void RadioDabSelectPresetStation(ushort preset)
            {
                m_builtinRadio.PurgeRadioText();
                m_mraDevice.QueueMessage(MessageTypeDabPreset, preset, null, MessageTypeAck);
            }

            public bool RadioGetDabOrFm()
            {
                // True means FM and false means DAB, matching the flag that RadioSetDabOrFm takes.
                return (m_builtinRadio.GetMode() == BuiltinRadio.Mode.FM);
            }

            public void RadioSetDabOrFm(bool setToFM)
            {
                // The local mode clears the display only when it actually changes, but the request
                // is sent every time, with data word 1 for FM and 0 for DAB.
                if (setToFM)
                    m_builtinRadio.SetMode(BuiltinRadio.Mode.FM);
                else
                    m_builtinRadio.SetMode(BuiltinRadio.Mode.DAB);

                ushort setBinary = 0;
                if (setToFM)
                    setBinary = 1;

                m_mraDevice.QueueMessage(MessageTypeSetDabOrFm, setBinary, null, MessageTypeAck);
            }

            public bool RadioGetFmLocal()
            {
                return m_builtinRadio.GetFmLocal();
            }

            public void RadioSetFmLocal(bool fmLocal)
            {
                // Unlike the band switch, the FM local setting is sent only when it differs from
                // the stored flag, with data word 1 when set.
                if (fmLocal != m_builtinRadio.GetFmLocal())
                {
                    m_builtinRadio.SetFmLocal(fmLocal);
                    ushort setBinary = 0;
                    if (fmLocal)
                        setBinary = 1;
                    m_mraDevice.QueueMessage(MessageTypeSetFmLocal, setBinary, null, MessageTypeAck);
                }
            }

            /// <summary>
            /// Text payloads are decoded as UTF-8. A missing payload becomes an empty string, which
            /// clears the matching display field.
            /// </summary>
            public void HandleRadioResponse(ushort type, ushort data, byte[] payload)
            {
                string str = string.Empty;
                if (payload != null)
                    str = System.Text.Encoding.UTF8.GetString(payload);

                switch (type)
                {
                    case MessageTypeDabDls:
                    case MessageTypeFmRt:
                        m_builtinRadio.SetDabDls(str);
                        break;

                    case MessageTypeDabId:
                    case MessageTypeFmPs:
                        m_builtinRadio.SetDabId(str);
                        break;

                    case MessageTypeFmFreqUpdate:
                        UpdateFmFrequency(payload);
                        break;

                    case MessageTypeDabScanComplete:
                    default:
                        break;
                }
            }

            /// <summary>
            /// Reads the first four payload bytes as an unsigned integer in host byte order and
            /// shows it as thousands with three decimals: 98500 becomes "98.500 MHz" and 87600
            /// becomes "87.600 MHz". Shorter payloads are ignored, and the last frequency stays on
            /// display.
            /// </summary>
            private void UpdateFmFrequency(byte[] payload)
            {
                if (payload == null || payload.Length < sizeof(UInt32))
                    return;
                UInt32 freq = BitConverter.ToUInt32(payload, 0);
                string strFreq = string.Format("{0:D}.{1:D3} MHz", freq / 1000, freq % 1000);
                m_builtinRadio.SetFmFrequency(strFreq);
            }

            public void UpdateRadioDisplay()
            {
                m_builtinRadio.UpdateDisplay();
            }

            // Message type - Get Status of dock - get the metadata for the currently played track
            public void AudioDockGetMetaData()
            {
                // Only an ack is awaited; track details are taken from MessageTypeDockResp
                // messages whenever they arrive.
                m_mraDevice.QueueMessage(MessageTypeDockGetCurrentMetaData, 0, null, MessageTypeAck);
            }

            // Message type - Play Track in dock
            public void AudioDockPlay()
            {
                // The local pause flag is set before the command is queued, so the position timer
                // stops or resumes at once.
                m_dock.SetPause(false);
                QueueDockMessage("p");
            }
            
            // Message type - Pause Track in dock
            public void AudioDockPause()
            {
                m_dock.SetPause(true);
                QueueDockMessage(" ");
            }

            // Message type - Prev Track in dock
            public void AudioDockPrevTrack()
            {
                // The local position returns to 0 for the new track; the length stays until a
                // length message replaces it.
                m_dock.SetTrackCurrentPosMs(0);
                QueueDockMessage("P");
            }

            // Message type - Next Track in dock
            public void AudioDockNextTrack()
            {
                m_dock.SetTrackCurrentPosMs(0);
                QueueDockMessage("N");
            }

            /// <summary>
            /// Sends the command characters as an ASCII payload with data word 0; each dock command
            /// waits only for an ack.
            /// </summary>
            private void QueueDockMessage(string dockCmd)
            {
                byte[] payload = System.Text.ASCIIEncoding.ASCII.GetBytes(dockCmd);
                m_mraDevice.QueueMessage(MessageTypeDockMessage, 0, payload, MessageTypeAck);
            }

            /// <summary>
            /// Only the local name changes. It reaches the device when SaveConfigToMRA sends the
            /// whole configuration.
            /// </summary>
            public void AudioSetRoomName(byte room, string roomName)
            {
                if (room > 0 && room <= MaxAudioInputs)
                {
                    RoomInfo info = GetRoomInfo(room);
                    info.RoomName = roomName;
                    SetRoomInfo(room, info);
                }
            }

            /// <summary>
            /// Builds the 165-byte configuration block: the system name in 32 bytes, room names 1
            /// to 4 in 32 bytes each, four input source bytes and one lighting flag byte, so 32 +
            /// 128 + 4 + 1 = 165. HandleMessageTypeGetMraCfgResponse reads the same layout, so a
            /// saved block read back gives the same names, sources and flag, apart from names cut
            /// at 32 bytes.
            /// </summary>
            public void SaveConfigToMRA()
            {
                byte[] payload = new byte[165];
                int idx = 0;
                System.Buffer.BlockCopy(MraDevice.ConvertStringToZeroPaddedByteArray(m_mraDevice.MraConfigSystemName, 32),
                    0, payload, idx, 32);
                idx += 32;
                System.Buffer.BlockCopy(MraDevice.ConvertStringToZeroPaddedByteArray(GetRoomInfo(1).RoomName, 32),
                    0, payload, idx, 32);
                idx += 32;
                System.Buffer.BlockCopy(MraDevice.ConvertStringToZeroPaddedByteArray(GetRoomInfo(2).RoomName, 32),
                    0, payload, idx, 32);
                idx += 32;
                System.Buffer.BlockCopy(MraDevice.ConvertStringToZeroPaddedByteArray(GetRoomInfo(3).RoomName, 32),
                    0, payload, idx, 32);
                idx += 32;
                System.Buffer.BlockCopy(MraDevice.ConvertStringToZeroPaddedByteArray(GetRoomInfo(4).RoomName, 32),
                    0, payload, idx, 32);
                idx += 32;
                // Source types for inputs 1 to 4 are written as their enum byte values.
                payload[idx++] = (byte)m_inputSources[0];
                payload[idx++] = (byte)m_inputSources[1];
                payload[idx++] = (byte)m_inputSources[2];
                payload[idx++] = (byte)m_inputSources[3];
                payload[idx++] = m_mraDevice.MraConfigHasLighting ? (byte)1 : (byte)0;

                m_mraDevice.QueueMessage(MessageTypeSetMraCfg, 0, payload, MessageTypeAck);
            }

            // Conversion for hi-tone and lo-tone:
            // Hi-tone/lo-tone represented by element in range [BUI_AMPTONE_MIN_SETTING, BUI_AMPTONE_MAX_SETTING]
            // which is mapped to [255, 0] in app.
            // Bit pattern for hitone/lotone setting is [signbit, 0, 0, bit2, bit1, bit0] where [bit2, bit1, bit0]
            // represents chip hard-coded value in range [0, BUI_AMPTONE_MAX_SETTING-BUI_AMPTONE_MIN_SETTING]
            private byte ConvertToneToU8Range(byte toneVal)
            {
                // Values with bit 3 clear pass through. Values with bit 3 set are folded by XOR 7
                // minus 1. The resulting 0 to 14 is then scaled to 0 to 255 with integer division:
                // 0 gives 0, 7 gives 7 * 255 / 14 = 127, 8 folds to 15 - 1 = 14 and gives 255, and
                // 9 folds to 13 and gives 236.
                int intToneVal = toneVal;
                if ((intToneVal & 8) != 0)
                {
                    intToneVal = (intToneVal ^ 7) - 1;
                }

                intToneVal = intToneVal * 255 / 14;

                return (byte)intToneVal;
            }

            // Handle Channel Status on/off
            public void HandleMessageTypeChannelState(ushort type, ushort data, byte[] payload)
            {
                // Only an exact 24-byte payload is accepted; anything else leaves the rooms
                // unchanged. The stored values are overwritten without sending anything, so they
                // become the baseline for the setters' dead-band and same-value checks.
                if (payload != null && payload.Length == 24)
                {
                    // 4 room entries of 6 bytes each 
                    int pos = 0;
                    for (byte room = 1; room <= MaxAudioInputs && pos < payload.Length; room++)
                    {
                        RoomInfo info = GetRoomInfo(room);
                        // The device counts inputs from 0 and the app from 1, so wire value 0 is
                        // stored as input 1.
                        info.CurrentAudioInputChannel = (byte)(payload[pos++] + 1);
                        info.InputGain = payload[pos++];
                        // The wire volume runs 0 to 47 and is flipped and scaled to 0 to 255: 0
                        // gives 255, 47 gives 0, and 20 gives 27 * 255 / 47 = 146.
                        int vol = ((47 - payload[pos++]) * 255) / 47;
                        info.Volume = (byte)vol;
                        info.Bass = ConvertToneToU8Range(payload[pos++]);
                        info.Treble = ConvertToneToU8Range(payload[pos++]);
                        // Balance is stored as sent, with no scaling.
                        info.Balance = payload[pos++];
                        SetRoomInfo(room, info);
                    }
                }
            }

            public void HandleMessageTypeGetMraCfgResponse(ushort type, ushort data, byte[] payload)
            {
                // Only the exact 165-byte layout that SaveConfigToMRA writes is accepted.
                if (payload != null && payload.Length == 165)
                {
                    // One 32-byte buffer is reused for all five names. Each copy overwrites all 32
                    // bytes, so nothing from the previous name remains.
                    byte[] name = new byte[32];
                    int idx = 0;

                    Buffer.BlockCopy(payload, idx, name, 0, 32);
                    m_mraDevice.MraConfigSystemName = MraDevice.ConvertZeroPaddedByteArrayToString(name);
                    idx += 32;

                    Buffer.BlockCopy(payload, idx, name, 0, 32);
                    var info = GetRoomInfo(1);
                    info.RoomName = MraDevice.ConvertZeroPaddedByteArrayToString(name);
                    SetRoomInfo(1, info);
                    idx += 32;

                    Buffer.BlockCopy(payload, idx, name, 0, 32);
                    info = GetRoomInfo(2);
                    info.RoomName = MraDevice.ConvertZeroPaddedByteArrayToString(name);
                    SetRoomInfo(2, info);
                    idx += 32;

                    Buffer.BlockCopy(payload, idx, name, 0, 32);
                    info = GetRoomInfo(3);
                    info.RoomName = MraDevice.ConvertZeroPaddedByteArrayToString(name);
                    SetRoomInfo(3, info);
                    idx += 32;

                    Buffer.BlockCopy(payload, idx, name, 0, 32);
                    info = GetRoomInfo(4);
                    info.RoomName = MraDevice.ConvertZeroPaddedByteArrayToString(name);
                    SetRoomInfo(4, info);
                    idx += 32;

                    // Source bytes are cast straight to the enum. An unknown byte is kept and
                    // later shown as "Not Used" by GetMraAudioSourceTypeName.
                    m_inputSources[0] = (MraAudioSourceType)payload[idx++];
                    m_inputSources[1] = (MraAudioSourceType)payload[idx++];
                    m_inputSources[2] = (MraAudioSourceType)payload[idx++];
                    m_inputSources[3] = (MraAudioSourceType)payload[idx++];
                    // Only a byte of exactly 1 counts as having lighting.
                    m_mraDevice.MraConfigHasLighting = (payload[idx++] == 1) ? true : false;

					// The discovered-device list is flagged as changed only after a complete
					// configuration has been stored.
					DiscoveryClient.GetInstance().SetDiscoveredDevicesHaveChanged();
                }
            }

            // Dock Message Response handler

            public void HandleMessageTypeDockResp(ushort type, ushort data, byte[] payload)
            {
                // Each dock message is one tagged line. Trailing CR, LF and NUL are trimmed, then
                // a five-character tag selects the field and the rest of the line is its value.
                // For example, "$TTL:Song" followed by CR LF sets the title to "Song"; untagged
                // lines and unknown tags are ignored.
                string str = string.Empty;
                if (payload != null)
                {
                    str = System.Text.Encoding.UTF8.GetString(payload);
                    str = str.TrimEnd(new char[] {'\r', '\n', '\0'});

                    if (str.StartsWith("$ART:", StringComparison.Ordinal))
                    {
                        string newArtist = str.Substring(5);
                        m_dock.SetArtist(newArtist);
                    }
                    else if (str.StartsWith("$ALB:", StringComparison.Ordinal))
                    {
                        string newAlbum = str.Substring(5);
                        m_dock.SetAlbum(newAlbum);
                    }
                    else if (str.StartsWith("$TTL:", StringComparison.Ordinal))
                    {
                        string newTitle = str.Substring(5);
                        m_dock.SetTrackTitle(newTitle);
                    }
                    else if (str.StartsWith("$PMS:", StringComparison.Ordinal))
                    {
                        string playableMs = str.Substring(5);
                        try
                        {
                            // A new length resets the position to 0 through SetTrackLenMs. Text
                            // that Int32.Parse rejects, as too large or not a number, is ignored
                            // and the old length is kept.
                            int trackLenMs = Int32.Parse(playableMs);
                            m_dock.SetTrackLenMs(trackLenMs);
                        }
                        catch
                        { }
                    }
                    else if (str.StartsWith("$POS:", StringComparison.Ordinal))
                    {
                        string posMs = str.Substring(5);
                        try
                        {
                            // A position that is not a number is ignored, as for the length.
                            int trackPosMs = Int32.Parse(posMs);
                            m_dock.SetTrackCurrentPosMs(trackPosMs);
                        }
                        catch
                        { }
                    }
                }
            }

            /// <summary>
            /// Splits the low 12 bits of the code into three 4-bit values after a leading 0, with
            /// the room as data word: 0x1A5 gives payload 0, 1, 10, 5. Bits above the low 12 are
            /// dropped.
            /// </summary>
            public void AudioSendSkyIrtx(byte room, int irCode)
            {
                ushort data = room;
                byte[] payload = new byte[4];
                payload[0] = 0;
                payload[1] = (byte)((irCode >> 8) & 0x0F);
                payload[2] = (byte)((irCode >> 4) & 0x0F);
                payload[3] = (byte)(irCode & 0x0F);
                m_mraDevice.QueueMessage(MessageTypeSkyIrtx, data, payload, MessageTypeAck);           
            }

            /// <summary>
            /// Local room state that the setters compare against before sending. All levels start
            /// at 0 and the name starts as "Room n".
            /// </summary>
            public class RoomInfo
            {
                public RoomInfo(byte room)
                {
                    RoomNumber = room;
                    RoomName = "Room " + room;
                    CurrentAudioInputChannel = 0;
                    InputGain = 0;
                    Volume = 0;
                    Bass = 0;
                    Treble = 0;
                    Balance = 0;
                    AudioInputFiltered = new bool[MaxAudioInputs];
                    RoomOutputPoweredDown = false;
                    RoomOutputMuted = false;
                }

                public byte RoomNumber { get; set; }
                public string RoomName { get; set; }
                public byte CurrentAudioInputChannel { get; set; }
                public byte InputGain { get; set; }
                public byte Volume { get; set; }
                public byte Bass { get; set; }
                public byte Treble { get; set; }
                public byte Balance { get; set; }
                public bool[] AudioInputFiltered { get; set; }
                public bool RoomOutputPoweredDown { get; set; }
                public bool RoomOutputMuted { get; set; }
            }
            
            /// <summary>
            /// Holds the three radio display strings plus the band and FM local flags. Every setter
            /// that changes a string pushes all three strings to the radio page, so the page always
            /// shows a matching set.
            /// </summary>
            private class BuiltinRadio
            {
                private Mode m_mode;
                private bool m_fmLocal;
                private string m_currentFmFrequency;
                private string m_currentRadioStationName;
                private string m_currentRadioText;

                public enum Mode
                {
                    DAB = 0,
                    FM = 1
                }

                public BuiltinRadio()
                {
                    m_mode = Mode.DAB;
                    // FM local starts as true, so RadioSetFmLocal(true) sends nothing until the
                    // setting has first been turned off.
                    m_fmLocal = true;
                    m_currentFmFrequency = string.Empty;
                    m_currentRadioStationName = string.Empty;
                    m_currentRadioText = string.Empty;
                }
                
                public void PurgeRadioText()
                {
                    m_currentRadioStationName = string.Empty;
                    m_currentRadioText = string.Empty;
                    UpdateDisplay();
                }

                public Mode GetMode()
                {
                    return m_mode;
                }

                public void SetMode(Mode newMode)
                {
                    // Switching band clears the frequency, station name and text; setting the band
                    // it already has keeps them.
                    if (newMode != m_mode)
                    {
                        m_currentFmFrequency = string.Empty;
                        m_currentRadioStationName = string.Empty;
                        m_currentRadioText = string.Empty;
                        m_mode = newMode;
                        UpdateDisplay();
                    }
                }

                public bool GetFmLocal()
                {
                    return m_fmLocal;
                }

                public void SetFmLocal(bool fmLocal)
                {
                    if (fmLocal != m_fmLocal)
                    {
                        m_fmLocal = fmLocal;
                    }
                }

                public void UpdateDisplay()
                {
                    // If GetInstance gives null, nothing is shown and the strings wait for the
                    // next update.
                    var radioPage = AudioRadioPage.GetInstance();
                    if (radioPage != null)
                    {
                        radioPage.SetFmFrequency(m_currentFmFrequency);
                        radioPage.SetDabId(m_currentRadioStationName);
                        radioPage.SetDabDls(m_currentRadioText);
                    }
                }

                public void SetFmFrequency(string fmFrequency)
                {
                    m_currentFmFrequency = fmFrequency;
                    UpdateDisplay();
                }

                public void SetDabId(string dabId)
                {
                    m_currentRadioStationName = dabId;
                    UpdateDisplay();
                }

                public void SetDabDls(string dabDls)
                {
                    m_currentRadioText = dabDls;
                    UpdateDisplay();
                }
            }

            /// <summary>
            /// Keeps dock track metadata and estimates the play position locally between position
            /// messages, advancing it once a second.
            /// </summary>
            private class Dock : IDisposable
            {
                private string m_artist;
                private string m_album;
                private string m_trackTitle;
                private int m_trackLenMs;
                private int m_trackCurrentPosMs;
                private bool m_paused;
                private System.Threading.Timer m_timer;

                public Dock()
                {
                    m_artist = string.Empty;
                    m_album = string.Empty;
                    m_trackTitle = string.Empty;
                    m_trackLenMs = 0;
                    m_trackCurrentPosMs = 0;
                    m_paused = false;
                    // The tick timer starts at creation with a one-second period and runs until
                    // Dispose; System.Threading.Timer calls HandleTimerTick on a thread-pool
                    // thread.
                    m_timer = new System.Threading.Timer(HandleTimerTick, null, 1000, 1000);
                }

                public void Dispose()
                {
                    m_timer.Dispose();
                    m_timer = null;
                }

                public void SetArtist(string artist)
                {
                    m_artist = artist;
                    UpdateDisplay();
                }

                public void SetAlbum(string album)
                {
                    m_album = album;
                    UpdateDisplay();
                }

                public void SetTrackTitle(string trackTitle)
                {
                    m_trackTitle = trackTitle;
                    UpdateDisplay();
                }

                public void SetTrackLenMs(int trackLenMs)
                {
                    m_trackLenMs = trackLenMs;
                    // A new length starts the position again at 0.
                    SetTrackCurrentPosMs(0);
                }

                public void SetTrackCurrentPosMs(int trackCurrentPosMs)
                {
                    m_trackCurrentPosMs = trackCurrentPosMs;
                }

                public void SetPause(bool paused)
                {
                    m_paused = paused;
                }

                private void HandleTimerTick(object state)
                {
                    // While playing, the position moves 1000 ms per tick and is clamped to the
                    // length, and the page is refreshed only when it moved. For a 2500 ms track
                    // the position goes 1000, 2000, then 3000 clamped to 2500, after which ticks
                    // change nothing. With a length of 0 the position never advances.
                    if(!m_paused)
                    {
                        bool changed = false;
                        if(m_trackCurrentPosMs < m_trackLenMs)
                        {
                            m_trackCurrentPosMs += 1000;
                            changed = true;
                        }
                        if (m_trackCurrentPosMs > m_trackLenMs)
                            m_trackCurrentPosMs = m_trackLenMs;

			            if(changed)
                            UpdateDisplay();
		            }
                }

                public void UpdateDisplay()
                {
                    // If there is no dock page, nothing is shown and the values wait for the next
                    // update.
                    var dockPage = AudioDockPage.GetInstance();
                    if (dockPage != null)
                    {
                        dockPage.SetArtist(m_artist);
                        dockPage.SetAlbum(m_album);
                        dockPage.SetTrackTitle(m_trackTitle);
                        dockPage.SetTrackPos(m_trackCurrentPosMs, m_trackLenMs);
                    }
                }
            }
        }

        // Lighting control

        public class LightingControl
        {
            /// <summary>
            /// Starts with an empty zone table and no discovery running. Zones fill in from the
            /// info replies that GetDeviceLightingCfg triggers, or from an accepted discovery.
            /// </summary>
            public LightingControl(MraDevice mraDevice)
            {
                m_mraDevice = mraDevice;
                LightingZones = new LightingZonesHashTable(mraDevice);
                m_autoZoneAndChannelDiscovery = null;
            }

            // Message type - Get number of lighting zones and circuits configured on the device

            public void GetDeviceLightingCfg()
            {
                // The zone-count request goes out first, with the circuit-count request queued
                // behind it. When the zone count arrives, its handler queues the zone info
                // requests behind the circuit-count request, and the circuit count that follows
                // queues circuit info requests behind all of those. Every zone is therefore known
                // before any circuit info is matched to its zone.
                m_mraDevice.QueueMessage(MessageTypeLightGetNumZones, 0, null, MessageTypeLightNumZones);
                m_mraDevice.QueueMessage(MessageTypeLightGetNumCircuits, 0, null, MessageTypeLightNumCircuits);
            }

            // Get name of channel

            public void GetChannelName(byte area, byte zone, byte channel)
            {
                // Area, zone and channel are formatted as two decimal digits each, so area 1, zone
                // 2, channel 3 gives "$B010203CN" plus CR. It waits for the lighting reply type
                // rather than an ack, so name requests go out one per reply.
                string msg = string.Format("$B{0:D2}{1:D2}{2:D2}CN\r",
                             area, zone, channel);
                m_mraDevice.QueueSerialMessage(msg, MessageTypeLightDiscoverResp);
            }

            /// <summary>
            /// A new discovery object replaces any previous reference and starts at once. Progress
            /// reaches the caller through guiUpdateFn, which is called from the discovery timer.
            /// </summary>
            public void StartAutoZoneAndChannelDiscovery(System.Action<string, int, int, int, bool> guiUpdateFn)
            {
                m_autoZoneAndChannelDiscovery = new AutoZoneAndChannelDiscovery(m_mraDevice, guiUpdateFn);
                m_autoZoneAndChannelDiscovery.StartDiscovery();
            }

            /// <summary>
            /// Stops the timer and drops the discovered zones; with the reference cleared, a later
            /// AcceptDiscoveredZones has nothing to accept.
            /// </summary>
            public void StopAutoZoneAndChannelDiscovery()
            {
                if(m_autoZoneAndChannelDiscovery != null)
                {
                    m_autoZoneAndChannelDiscovery.StopDiscovery();
                    m_autoZoneAndChannelDiscovery = null;
                }
            }

            /// <summary>
            /// True from start until stop, accept or reject, including after the discovery has
            /// reported Finished.
            /// </summary>
            public bool AutoZoneAndChannelDiscoveryInProgress()
            {
                return (m_autoZoneAndChannelDiscovery != null);
            }

            /// <summary>
            /// The device's existing zones and circuits are queued for deletion while LightingZones
            /// still points at the old table. The discovered table then takes its place, is flagged
            /// as changed and is saved, so all deletes are queued ahead of all saves. Swapping
            /// first would delete the new entries instead of the old ones.
            /// </summary>
            public void AcceptDiscoveredZones()
            {
                if (m_autoZoneAndChannelDiscovery != null)
                {
                    DeleteAllZonesAndCircuitsFromMRA();
                    LightingZones = m_autoZoneAndChannelDiscovery.GetDiscoveredZones();
                    LightingZones.SetLightingZonesHaveChanged();
                    SaveAllZonesAndCircuitsToMRA();
                }
                m_autoZoneAndChannelDiscovery = null;
            }

            public void RejectDiscoveredZones()
            {
                m_autoZoneAndChannelDiscovery = null;
            }

            // Status enquiry on list of circuits on each channel for a given MRA zone

            public void InterrogateZone(byte zone)
            {
                // Area is fixed at 1 and the last field at 00, so zone 3 gives "$B010300SP" plus
                // CR. Only an ack is awaited; the status comes back later as a lighting reply.
                int area = 1;
                string msg = "$B" + area.ToString("D2") + zone.ToString("D2") + "00SP\r";
                m_mraDevice.QueueSerialMessage(msg, MessageTypeAck);
            }

            public void HandleMessageTypeLightInterrogateResp(ushort type, ushort data, byte[] payload)
            {
                // The three reply kinds are told apart by payload length alone (11, 16 or 22
                // bytes) and then by their leading letters; any other length or letter is ignored.
                // Numeric fields are pairs of ASCII decimal digits parsed by Convert.ToByte.
                int payloadIdx = 0;

                if (payload == null)
                    return;

                // Response to interrogate circuit status
                //    0x02 $   S  S xx xx xx xx yy yy CR. <-- 
                // 0b000000 2472 5353 30 31 30 31 3030 3031 0d0a00000000000000000000000000000000
                if (payload.Length == 11)
                {
                    // Layout: 'S', 'S', then area, zone, scene and seconds as two digits each, in
                    // bytes 2 to 9.
                    if (payload[payloadIdx++] == 'S')
                    {
                        if (payload[payloadIdx++] == 'S')
                        {
                            byte[] bytes = new byte[2];

                            // Skip over area 
                            Buffer.BlockCopy(payload, payloadIdx, bytes, 0, 2);
                            payloadIdx += 2;
                            byte area = Convert.ToByte(Encoding.ASCII.GetString(bytes));

                            // Extract zone
                            Buffer.BlockCopy(payload, payloadIdx, bytes, 0, 2);
                            payloadIdx += 2;
                            byte zone = Convert.ToByte(Encoding.ASCII.GetString(bytes));

                            // Extract scene
                            Buffer.BlockCopy(payload, payloadIdx, bytes, 0, 2);
                            payloadIdx += 2;
                            byte scene = Convert.ToByte(Encoding.ASCII.GetString(bytes));

                            // Skip seconds
                            Buffer.BlockCopy(payload, payloadIdx, bytes, 0, 2);
                            payloadIdx += 2;
                            // When the reported scene differs from the stored one, the stored
                            // scene follows the device and the scene page is refreshed. An unknown
                            // zone reads as scene 0 and cannot be set, so it refreshes the page
                            // each time without changing anything.
                            byte seconds = Convert.ToByte(Encoding.ASCII.GetString(bytes));

                            // Retrieve the currently selected scene for this zone
                            Byte currScene = GetCurrentLightingScene(zone);

                            // If the scene retrieved from the MRA does not match the currently selected scene in the app, then update the app to reflect
                            // the true state of the lights
                            if (scene != currScene)
                            {
                                // Update the current scene based on the scene info retrieved from the MRA
                                SetCurrentLightingScene(zone, scene);

                                // Update the GUI
                                UpdateCurrentlySelectedSceneGui();
                            }
                        }
                    }
                }

                // Response to interrogating zone circuits
                // Note CM does not require a non-zero area
                // 02 24 52 20 01 10 04  <-- 
                // 25 00 00   24 52   2020 0010 0004 0000 0000 0000 0000 00000000 0D 
                else if (payload.Length == 16)
                {
                    // Layout: 'R', then area, zone, circuit, one further field and level as two
                    // digits each, in bytes 1 to 10.
                    if (payload[payloadIdx++] == 'R')
                    {
                        // Extract circuit info 
                        byte[] bytes = new byte[2];

                        Buffer.BlockCopy(payload, payloadIdx, bytes, 0, 2);
                        payloadIdx += 2;
                        byte area = Convert.ToByte(Encoding.ASCII.GetString(bytes));

                        Buffer.BlockCopy(payload, payloadIdx, bytes, 0, 2);
                        payloadIdx += 2;
                        byte zone = Convert.ToByte(Encoding.ASCII.GetString(bytes));

                        Buffer.BlockCopy(payload, payloadIdx, bytes, 0, 2);
                        payloadIdx += 2;
                        byte circuit = Convert.ToByte(Encoding.ASCII.GetString(bytes));

                        Buffer.BlockCopy(payload, payloadIdx, bytes, 0, 2);
                        payloadIdx += 2;
                        byte temp = Convert.ToByte(Encoding.ASCII.GetString(bytes));

                        Buffer.BlockCopy(payload, payloadIdx, bytes, 0, 2);
                        payloadIdx += 2;
                        byte level = Convert.ToByte(Encoding.ASCII.GetString(bytes));

                        // A zero area, zone or circuit is skipped. During discovery the circuit is
                        // added to the discovered table; otherwise, for a known zone, the level is
                        // stored for the zone's current scene and on the circuit, and the scene
                        // page is refreshed.
                        if (area > 0 && zone > 0 && circuit > 0)
                        {
                            if (m_autoZoneAndChannelDiscovery != null)
                            {
                                m_autoZoneAndChannelDiscovery.DiscoveredCircuit(area, zone, circuit, level);
                            }
                            else
                            {
                                // Retrieve the lighting zone in order to update the light levels of all the scenes that use this light
                                LightingZone lightingZone = LightingZones.GetLightingZone(zone);
                                if (lightingZone != null)
                                {
                                    // Update the light level for this circuit according to the currently selected scene
                                    Byte scene = lightingZone.GetCurrentScene();
                                    lightingZone.SetLightLevel(scene, circuit, level);

                                    // Update the GUI
                                    UpdateCurrentlySelectedSceneGui();
                                }
                            }
                        }
                    }
                }

                // 02 2A 52 20 01 10 04 30 30 30 31 30 4D  <-- 
                // 25 00 00 2A 52 2020 0010 0004 3031 ffff ffff ffff ffff ffffffff0D 
                else if (payload.Length == 22)
                {
                    // Layout: 'C', 'N', then 19 bytes of zero-padded name. Names are used only
                    // while a discovery is running; outside one, the reply just releases the
                    // queue.
                    if (payload[payloadIdx++] == 'C')
                    {
                        if (payload[payloadIdx++] == 'N')
                        {
                            byte[] name = new byte[19];
                            Buffer.BlockCopy(payload, payloadIdx, name, 0, 19);
                            var channelName = MraDevice.ConvertZeroPaddedByteArrayToString(name);
                            if (m_autoZoneAndChannelDiscovery != null)
                            {
                                m_autoZoneAndChannelDiscovery.HandleIncomingChannelName(channelName);
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Refreshes the scene list page, if one exists, after a scene or level has changed.
            /// </summary>
            private void UpdateCurrentlySelectedSceneGui()
            {
                var lightingPage = LightingSceneListPage.GetInstance();
                if (lightingPage != null)
                {
                    lightingPage.UpdateSelectedScene();
                    lightingPage.UpdateLightIcons();
                }
            }

		    /// <summary>
		    /// The zone count comes in the data word. One info request per zone index from 0 is
		    /// queued, each waiting for a zone info reply, so 3 zones queue indexes 0, 1 and 2, and
		    /// a count of 0 queues nothing.
		    /// </summary>
		    public void HandleMessageTypeLightNumZones(ushort type, ushort data, byte[] payload)
		    {
                ushort numZones = data;
                for (ushort i = 0; i < numZones; i++)
                {
                    m_mraDevice.QueueMessage(MessageTypeLightGetZoneInfo, i, null, MessageTypeLightZoneInfo);
                }
		    }

		    /// <summary>
		    /// Only the exact 38-byte layout (32 + 4 + 1 + 1) is accepted, and the id is read in
		    /// host byte order. Zones are keyed by zone number, and SetLightingZone keeps an
		    /// already known zone as it is, so a repeated reply does not rename it.
		    /// </summary>
		    public void HandleMessageTypeLightZoneInfo(ushort type, ushort data, byte[] payload)
		    {
                // Message contains the following
                // 32 char for zone name
                // 4 byte uniqueId
                // 1 byte for zone number
                // 1 byte for area

                if (payload != null && payload.Length == 38)
                {
                    int payloadIdx = 0;

                    // Extract zone name
                    byte[] name = new byte[32];
                    Buffer.BlockCopy(payload, payloadIdx, name, 0, 32);
                    var zoneName = MraDevice.ConvertZeroPaddedByteArrayToString(name);
                    payloadIdx += 32;

                    // Extract unique id
                    UInt32 uniqueId = BitConverter.ToUInt32(payload, payloadIdx);
                    payloadIdx += 4;

                    // Extract zone number
                    byte zoneNumber = payload[payloadIdx++];

                    // Extract area number
                    byte area = payload[payloadIdx++];

                    LightingZones.SetLightingZone(m_mraDevice, zoneName, uniqueId, area, zoneNumber);

                    DiscoveryClient.GetInstance().SetDiscoveredDevicesHaveChanged();
                }
            }

		    /// <summary>
		    /// The circuit count comes in the data word; one info request per circuit index from 0
		    /// is queued, each waiting for a circuit info reply.
		    /// </summary>
		    public void HandleMessageTypeLightNumCircuits(ushort type, ushort data, byte[] payload)
		    {
                ushort numCircuits = data;
                for (ushort i = 0; i < numCircuits; i++)
                {
                    m_mraDevice.QueueMessage(MessageTypeLightGetCircuitInfo, i, null, MessageTypeLightCircuitInfo);
                }
            }

		    /// <summary>
		    /// Only the exact 39-byte layout is accepted. A circuit whose zone is not yet in the
		    /// table is dropped, so zone info replies must be handled before these, which the
		    /// request order in GetDeviceLightingCfg gives. New circuits start at level 0; a known
		    /// circuit takes the new name, id and numbers but keeps its level.
		    /// </summary>
		    public void HandleMessageTypeLightCircuitInfo(ushort type, ushort data, byte[] payload)
		    {
                // Message contains the following
                // 32 char for channel name
                // 4 byte uniqueId
                // 1 byte for channel number
                // 1 byte for zone number
                // 1 byte for area

                if (payload != null && payload.Length == 39)
                {
                    int payloadIdx = 0;

                    // Extract channel name
                    byte[] name = new byte[32];
                    Buffer.BlockCopy(payload, payloadIdx, name, 0, 32);
                    var channelName = MraDevice.ConvertZeroPaddedByteArrayToString(name);
                    payloadIdx += 32;
                    
                    // Extract unique id
                    UInt32 uniqueId = BitConverter.ToUInt32(payload, payloadIdx);
                    payloadIdx += 4;

                    // Extract channel number
                    byte channelNumber = payload[payloadIdx++];

                    // Extract zone number
                    byte zoneNumber = payload[payloadIdx++];

                    // Extract area number
                    byte area = payload[payloadIdx++];

                    var lightingZone = LightingZones.GetLightingZone(zoneNumber);
                    if (lightingZone != null)
                    {
                        lightingZone.SetLightingCircuit(channelName, uniqueId, area, zoneNumber, channelNumber, 0);

                        DiscoveryClient.GetInstance().SetDiscoveredDevicesHaveChanged();
                    }
                }
                
            }

            // Message type - Save current channel setup to MRA

            public void SaveLightingSceneToMRA(byte zone, byte scene)
            {
                // Asks the device to save the current levels as the given scene in area 1: zone 2,
                // scene 3 gives "$S010203SV" plus CR. The local scene table is not changed.
                int area = 1;

                // Save all light levels for this scene in the MRA
                string msg = "$S" + area.ToString("D2") + zone.ToString("D2") + scene.ToString("D2") + "SV\r";
                m_mraDevice.QueueSerialMessage(msg, MessageTypeAck);
            }

            // Message type - Set scene

            public void SelectLightingScene(byte zone, byte scene)
            {
                // Save the scene number
                SetCurrentLightingScene(zone, scene);

                // Move the MRA to the scene indicated by the index
                int area = 1;
                // The local scene is set before the command is queued, so a later status reply
                // that reports the same scene leaves it alone. Zone 2, scene 1 with the two-second
                // fade gives "$S010201GO02" plus CR.
                int transitionTimeInSeconds = 2;
                string msg = "$S" + area.ToString("D2") + zone.ToString("D2") + scene.ToString("D2") + "GO" + transitionTimeInSeconds.ToString("D2") + "\r";
                m_mraDevice.QueueSerialMessage(msg, MessageTypeAck);
            }

            // Get the currently active scene for the given zone
            public byte GetCurrentLightingScene(Byte zone)
            {
                // Scenes run from 1 to 4, so 0 stands for an unknown zone or a zone with no scene
                // chosen yet.
                Byte scene = 0;
                LightingZone lightingZone = LightingZones.GetLightingZone(zone);
                if (lightingZone != null)
                {
                    scene = lightingZone.GetCurrentScene();
                }
                return scene;
            }

            // Set the currently active scene for the given zone
            public void SetCurrentLightingScene(Byte zone, Byte scene)
            {
                // Set the currently active scene for this zone
                LightingZone lightingZone = LightingZones.GetLightingZone(zone);
                if (lightingZone != null)
                {
                    lightingZone.SetCurrentScene(scene);
                }
            }

            // Get the lightlevel for the given zone in the scene and index
            public byte GetLightLevel(Byte zone, Byte scene, Byte channel)
            {
                // Unknown zones, and scenes or channels out of range, read as 0.
                Byte level = 0;
                LightingZone lightingZone = LightingZones.GetLightingZone(zone);
                if (lightingZone != null)
                {
                    level = lightingZone.GetLightLevel(scene, channel);
                }
                return level;
            }

            // Message type - Set light level for given area

            public void SetLightLevelAndSendToMRA(Byte zone, Byte scene, Byte channel, Byte lightLevel)
            {
                // Levels outside 0 to 99 and unknown zones are ignored. Unlike the audio setters
                // there is no dead band: a change of even one step is stored in the scene and on
                // the circuit, then sent.
                LightingZone lightingZone = LightingZones.GetLightingZone(zone);
                if (lightingZone != null && lightLevel >= MinLightLevel && lightLevel <= MaxLightLevel)
                {
                    byte oldLightLevel = lightingZone.GetLightLevel(scene, channel);

                    // Ignore this command if trying to set light to current value; this is to avoid
                    // repeated commands being sent to device when slising up and down slider
                    if (lightLevel != oldLightLevel)
                    {
                        lightingZone.SetLightLevel(scene, channel, lightLevel);
                        SendSetLightLevelCommandToMRA(zone, channel, lightLevel);
                    }
                }
            }

            // for the given zone ID, channel and level
            private void SendSetLightLevelCommandToMRA(byte zoneId, byte channel, int level)
            {
                // Area is fixed at 01 and every field is two decimal digits, so 99 is the largest
                // level that fits. Zone 2, channel 5, level 50 with the two-second fade gives
                // "$C010205GO5002" plus CR.
                if (level >= MinLightLevel && level <= MaxLightLevel)
                {
                    // Move the zone to this level
                    int transitionTimeInSeconds = 2;
                    String msg = "$C" + "01" + zoneId.ToString("D2") + channel.ToString("D2");

                    // append the GO (goto) command
                    msg += "GO";

                    // append the target light level and transition time in seconds
                    msg += level.ToString("D2") + transitionTimeInSeconds.ToString("D2") + "\r";

                    m_mraDevice.QueueSerialMessage(msg, MessageTypeAck);
                }
            }

            // Send $C01 GU msg
            private void SendStartFadeUpCommand(byte zoneId, byte circuit)
            {
                // Packs the zone in the high byte and the circuit in the low byte, so zone 2,
                // circuit 5 gives 0x0205.
                ushort data = (ushort)(zoneId << 8 | circuit);

                m_mraDevice.QueueMessage(MessageTypeLightFadeStart, data, null, MessageTypeAck);
            }

            public void DeleteAllZonesAndCircuitsFromMRA()
            {
                // Holding the device mutex for the whole walk keeps requests from other threads
                // from landing between these deletes. Zones are queued before circuits, and each
                // delete names its item by the low 16 bits of its unique id.
                m_mraDevice.Lock();

                var zones = LightingZones.GetLightingZones();
                if (zones != null)
                {
                    foreach (var zone in zones)
                    {
                        if (zone != null)
                            zone.DeleteConfigFromMRA();
                    }
                }

                var circuits = LightingZones.GetLightingCircuits();
                if (circuits != null)
                {
                    foreach (var circuit in circuits)
                    {
                        if (circuit != null)
                            circuit.DeleteConfigFromMRA();
                    }
                }

                m_mraDevice.Unlock();
            }

            public void SaveAllZonesAndCircuitsToMRA()
            {
                // Mirrors the delete: zones are saved before circuits under one hold of the mutex,
                // so each circuit's zone is queued ahead of it.
                m_mraDevice.Lock();

                var zones = LightingZones.GetLightingZones();
                if (zones != null)
                {
                    foreach (var zone in zones)
                    {
                        if (zone != null)
                            zone.SaveConfigToMRA();
                    }
                }

                var circuits = LightingZones.GetLightingCircuits();
                if (circuits != null)
                {
                    foreach (var circuit in circuits)
                    {
                        if (circuit != null)
                            circuit.SaveConfigToMRA();
                    }
                }

                m_mraDevice.Unlock();
            }

            /// <summary>
            /// Runs a two-phase discovery on a 100 ms timer. First comes a fixed listening window
            /// in which circuit status replies build a fresh zone table, then one name request per
            /// circuit found. The state moves from Idle through DiscoverZonesAndCircuits,
            /// GetChannelNames and Finished back to Idle, with progress sent to the GUI callback on
            /// ticks of the first two phases.
            /// </summary>
            private class AutoZoneAndChannelDiscovery : IDisposable
            {
                private enum State
                {
                    Idle,
                    DiscoverZonesAndCircuits,
                    GetChannelNames,
                    Finished
                }
            
                public AutoZoneAndChannelDiscovery(MraDevice mraDevice, Action<string, int, int, int, bool> guiUpdateFn)
                {
                    m_mraDevice = mraDevice;
                    m_autoDiscoveryTimer = null;
                    m_ticksRemaining = 0;
                    m_state = State.Idle;
                    m_guiUpdateFn = guiUpdateFn;
                    m_lightingCircuits = null;
                    m_getNameCircuitIdx = 0;
                }

                public void Dispose()
                {
                    m_autoDiscoveryTimer.Dispose();
                    m_autoDiscoveryTimer = null;
                }

                public void StartDiscovery()
                {
                    // Discovery only starts from Idle, so a second call while it runs does
                    // nothing. The window is DiscoveryTime * 10 = 50 ticks of 100 ms, five
                    // seconds. The serial request is sent once at the start, and circuits then
                    // arrive through DiscoveredCircuit.
                    if (m_state == State.Idle)
                    {
                        m_discoveredZones = new LightingZonesHashTable(m_mraDevice);
                        m_state = State.DiscoverZonesAndCircuits;
                        m_ticksRemaining = DiscoveryTime * 10;
                        m_autoDiscoveryTimer = new System.Threading.Timer(HandleTimerTick, null, 100, 100);

                        string msg = "$B000000AL\r";
                        m_mraDevice.QueueSerialMessage(msg, MessageTypeAck);
                    }
                }

                public void StopDiscovery()
                {
                    if(m_autoDiscoveryTimer != null)
                    {
                        m_autoDiscoveryTimer.Dispose();
                        m_autoDiscoveryTimer = null;
                    }
                    // With the table dropped, GetDiscoveredZones returns null from now on.
                    m_discoveredZones = null;
                }

                public LightingZonesHashTable GetDiscoveredZones()
                {
                    return m_discoveredZones;
                }

                // Query for circuit 

		        public void DiscoveredCircuit(byte area, byte zone, byte channel, byte level)
		        {
                    // A zone is created with its first circuit and kept after that. A new unique
                    // id is drawn on every call even when the zone exists, so ids stay unique but
                    // are not consecutive. A repeated report for the same circuit updates its name
                    // and id but keeps the level it was first reported with.
                    m_discoveredZones.SetLightingZone(m_mraDevice, "Zone " + zone, GetNextUniqueId(), area, zone);

			        LightingZone lightingZone = m_discoveredZones.GetLightingZone(zone);
                    if(lightingZone != null)
                    {
                        lightingZone.SetLightingCircuit(
				            "Circuit " + channel, GetNextUniqueId(), area, zone, channel, level);                    
			        }
                }

                private void HandleTimerTick(object state)
                {
                    if(m_autoDiscoveryTimer != null)
                    {
                        // Each tick counts down and reports progress, and the GUI callback runs on
                        // the timer's thread. In the listening phase the first tick gives (50 -
                        // 49) * 100 / 50 = 2 percent and 25 ticks left give 50 percent. When the
                        // count reaches 0 the phase changes and the name requests begin.
                        int numZones = m_discoveredZones.GetNumZones();
                        int numCircuits = m_discoveredZones.GetNumCircuits();

                        switch(m_state)
                        {
                            case State.DiscoverZonesAndCircuits:
                            
                                if(m_ticksRemaining > 0)
                                {
                                    m_ticksRemaining--;
                                    int percentageCompleted = (DiscoveryTime * 10 - m_ticksRemaining) * 100 / (DiscoveryTime * 10);
                                    m_guiUpdateFn("Please Wait", numZones, numCircuits, percentageCompleted, false);
                                }
                                else
                                {
                                    m_state = State.GetChannelNames;
                                    GetChannelNames();                                
                                }
                                break;

                            case State.GetChannelNames:
                                // Here the count is the one-second wait for the current name
                                // reply, and progress is names requested over circuits found, so 2
                                // of 8 gives 25 percent. If the wait runs out, the next name is
                                // requested anyway and the circuit keeps its "Circuit n" name.
                                if(m_ticksRemaining > 0)
                                {
                                    m_ticksRemaining--;
                                    int percentageCompleted = (m_getNameCircuitIdx * 100) / m_lightingCircuits.Length;
                                    m_guiUpdateFn("Getting Channel Names", numZones, numCircuits, percentageCompleted, false);
                                }
                                else
                                {
                                    GetNextChannelName();
                                }
                                break;

                            case State.Finished:
                                // Change(-1, -1) stops further ticks before the final report. The
                                // state returns to Idle, but the object stays until the caller
                                // accepts, rejects or stops.
                                m_autoDiscoveryTimer.Change(-1, -1);
                                m_autoDiscoveryTimer = null;
                                m_guiUpdateFn("Finished", numZones, numCircuits, 100, true);
                                m_state = State.Idle;
                                break;

                            default:
                                break;
                        }
						                        
                    }
                }

                private void GetChannelNames()
		        {
			        // Takes a snapshot of the discovered circuits and starts from index -1, so the
			        // first GetNextChannelName asks for index 0. When no circuits were found the
			        // snapshot is null and discovery finishes at once.
			        m_lightingCircuits = m_discoveredZones.GetLightingCircuits();
                    m_getNameCircuitIdx = -1;
			        GetNextChannelName();
		        }

                private void GetNextChannelName()
		        {
			        if(m_lightingCircuits != null)
			        {
                        // Each request resets the wait to 10 ticks, one second. Past the last
                        // circuit the state becomes Finished, and the next tick ends discovery.
                        if(++m_getNameCircuitIdx < m_lightingCircuits.Length)
                        {
                            LightingCircuit lightingCircuit = m_lightingCircuits[m_getNameCircuitIdx];
                            m_mraDevice.Lighting.GetChannelName(lightingCircuit.Area, lightingCircuit.ZoneNumber, lightingCircuit.CircuitNumber);
				            m_ticksRemaining = 10;
                        }
                        else
                        {
				            m_state = State.Finished;
                        }
			        }
                    else
                    {
                        m_state = State.Finished;
                    }
		        }

                /// <summary>
                /// A name reply ends the current wait early: the name is stored and the next name
                /// is requested without waiting for the tick count.
                /// </summary>
                public void HandleIncomingChannelName(string channelName)
                {
                    // Only update circuit if name has been received from MRA
                    if (m_getNameCircuitIdx >= 0 && m_getNameCircuitIdx < m_lightingCircuits.Length)
                    {
                        m_lightingCircuits[m_getNameCircuitIdx].CircuitName = channelName;
                    }

                    GetNextChannelName();
                }

                private MraDevice m_mraDevice;
                private System.Threading.Timer m_autoDiscoveryTimer;
                private int m_ticksRemaining;
                private State m_state;
                
                private Action<string, int, int, int, bool> m_guiUpdateFn;
                // Maximum time (in seconds) to wait for responses
                private const int DiscoveryTime = 5;

                private LightingZonesHashTable m_discoveredZones;
                private LightingCircuit[] m_lightingCircuits;
                private int m_getNameCircuitIdx;
            }

            /// <summary>
            /// Holds one zone's circuits in a Hashtable keyed by byte circuit number, plus the
            /// level tables of its four scenes. A boxed byte key matches only a byte lookup, not an
            /// int of the same value. All access goes through m_lockObject; because Monitor locks
            /// are re-entrant, SetLightLevel can hold it while calling the other locked getters.
            /// </summary>
            public class LightingZone : IDisposable
            {
                public const int MaxCircuitsPerZone = 16;

                public LightingZone(MraDevice mraDevice, string zoneName, UInt32 uniqueId, byte area, byte zoneNumber)
                {
                    m_mraDevice = mraDevice;
                    ZoneName = zoneName;
                    UniqueId = uniqueId;
                    Area = area;
                    ZoneNumber = zoneNumber;

                    m_lightingCircuits = new Hashtable();
                    // Scenes are numbered 1 to MaxLightingScenes, stored at index scene - 1 and
                    // named "Scene n".
                    m_lightingScenes = new LightingScene[MaxLightingScenes];

                    for (int i = 0; i < MaxLightingScenes; i++)
                    {
                        byte scene = (byte)(i + 1);
                        m_lightingScenes[i] = new LightingScene("Scene " + scene, scene);
                    }
                }

                public void Dispose()
                {
                }

                public int GetNumLightingCircuits()
                {
                    int count = 0;
                    lock (m_lockObject)
                    {
                        count = m_lightingCircuits.Count;
                    }
                    return count;
                }

                public LightingCircuit GetLightingCircuit(byte channel)
                {
                    LightingCircuit lightingChannel = null;
                    lock (m_lockObject)
                    {
                        lightingChannel = m_lightingCircuits[channel] as LightingCircuit;
                    }
                    return lightingChannel;
                }

                public void SetLightingCircuit(string circuitName, uint uniqueId, byte area, byte zoneNumber, byte circuitNumber, byte level)
                {
                    // Lookup and insert are separate locked steps. An existing circuit is updated
                    // in place and keeps its level, while a new one takes the given level.
                    LightingCircuit lightingCircuit = GetLightingCircuit(circuitNumber);

                    if (lightingCircuit == null)
                    {
                        lightingCircuit = new LightingCircuit(m_mraDevice, circuitName, uniqueId,
                            area, zoneNumber, circuitNumber, level);
                    }
                    else
                    {
                        lightingCircuit.CircuitName = circuitName;
                        lightingCircuit.UniqueId = uniqueId;
                        lightingCircuit.Area = area;
                        lightingCircuit.ZoneNumber = zoneNumber;
                        lightingCircuit.CircuitNumber = circuitNumber;
                    }

                    lock (m_lockObject)
                    {
                        m_lightingCircuits[circuitNumber] = lightingCircuit;
                    }
                }

                /// <summary>
                /// The device identifies the zone by the low 16 bits of its unique id, so id 70000
                /// is sent as 4464.
                /// </summary>
                public void DeleteConfigFromMRA()
                {
                    // For a given zone, erase it from the MRA
                    m_mraDevice.QueueMessage(MessageTypeLightDeleteZone,
                        (ushort)UniqueId, null, MessageTypeAck);
                }

                /// <summary>
                /// Writes the same 38-byte layout that HandleMessageTypeLightZoneInfo reads: a
                /// 32-byte name, a 4-byte id in host byte order, then the zone number and area.
                /// </summary>
                public void SaveConfigToMRA()
                {
                    byte[] msgPayload = new byte[38];
                    int idx = 0;
                    Buffer.BlockCopy(MraDevice.ConvertStringToZeroPaddedByteArray(ZoneName, 32), 0, msgPayload, idx, 32);
                    idx += 32;
                    Buffer.BlockCopy(BitConverter.GetBytes(UniqueId), 0, msgPayload, idx, 4);
                    idx += 4;
                    msgPayload[idx++] = ZoneNumber;
                    msgPayload[idx++] = Area;

                    m_mraDevice.QueueMessage(MessageTypeLightSaveZone, 0, msgPayload, MessageTypeAck);
                }

                public string ZoneName { get; set; }

                public uint UniqueId { get; set; }

                public byte Area { get; set; }

                public byte ZoneNumber { get; set; }

                public byte GetCurrentScene()
                {
                    byte scene = 0;
                    lock (m_lockObject)
                    {
                        scene = m_currentScene;
                    }
                    return scene;
                }

                public void SetCurrentScene(byte scene)
                {
                    lock (m_lockObject)
                    {
                        if (m_currentScene != scene)
                        {
                            m_currentScene = scene;
                        }
                    }
                }

                public byte GetLightLevel(byte scene, byte channel)
                {
                    byte lightLevel = 0;
                    lock (m_lockObject)
                    {
                        LightingScene lightingScene = GetLightingScene(scene);
                        if (lightingScene != null)
                        {
                            lightLevel = lightingScene.GetLightLevel(channel);
                        }
                    }
                    return lightLevel;
                }

                /// <summary>
                /// Sets the level on the circuit, whichever scene is given, and in that scene's
                /// table; an unknown circuit or scene skips only its own part.
                /// </summary>
                public void SetLightLevel(byte scene, byte channel, byte lightLevel)
                {
                    lock (m_lockObject)
                    {
                        LightingCircuit circuit = GetLightingCircuit(channel);
                        if (circuit != null)
                        {
                            circuit.LightLevel = lightLevel;
                        }

                        LightingScene lightingScene = GetLightingScene(scene);
                        if (lightingScene != null)
                        {
                            lightingScene.SetLightLevel(channel, lightLevel);
                        }
                    }
                }

                public LightingScene GetLightingScene(byte scene)
                {
                    // Scene 0, or anything above MaxLightingScenes, gives null.
                    int index = scene - 1;
                    LightingScene lightingScene = null;
                    lock (m_lockObject)
                    {
                        if (index >= 0 && index < MaxLightingScenes)
                        {
                            lightingScene = m_lightingScenes[index];
                        }
                    }
                    return lightingScene;
                }

                public LightingScene GetCurrentLightingScene()
                {
                    return GetLightingScene(m_currentScene);
                }

                private object m_lockObject = new object();
                private Hashtable m_lightingCircuits;
                private LightingScene[] m_lightingScenes;
                private MraDevice m_mraDevice;
                /// <summary>
                /// 0 until a scene is chosen or reported, and GetLightingScene maps 0 to no scene.
                /// </summary>
                public byte m_currentScene;
            }

            /// <summary>
            /// One circuit, identified by area, zone and circuit number, with its last known level
            /// and the unique id used to name it to the device.
            /// </summary>
            public class LightingCircuit
            {
                public LightingCircuit(MraDevice mraDevice, string circuitName, uint uniqueId, byte area, byte zoneNumber, byte circuitNumber, byte lightLevel)
                {
                    m_mraDevice = mraDevice;
                    CircuitName = circuitName;
					UniqueId = uniqueId;
                    Area = area;
                    ZoneNumber = zoneNumber;
                    CircuitNumber = circuitNumber;
                    LightLevel = lightLevel;
                }

                private MraDevice m_mraDevice;

                public string CircuitName { get; set; }

                public uint UniqueId { get; set; }
                
                public byte Area { get; set; }

                public byte ZoneNumber { get; set; }

                public byte CircuitNumber { get; set; }

                public byte LightLevel { get; set; }

                public void DeleteConfigFromMRA()
                {
                    // Deletion sends only the low 16 bits of the unique id, in the data word.
                    m_mraDevice.QueueMessage(MessageTypeLightDeleteCircuit,
                        (ushort)UniqueId, null, MessageTypeAck);
                }

                public void SaveConfigToMRA()
                {
                    // Same 39-byte layout that HandleMessageTypeLightCircuitInfo reads: a 32-byte
                    // name, a 4-byte id, then the circuit, zone and area numbers in that order.
                    byte[] msgPayload = new byte[39];
                    int idx = 0;
                    Buffer.BlockCopy(MraDevice.ConvertStringToZeroPaddedByteArray(CircuitName, 32), 0, msgPayload, idx, 32);
                    idx += 32;
                    Buffer.BlockCopy(BitConverter.GetBytes(UniqueId), 0, msgPayload, idx, 4);
                    idx += 4;
                    msgPayload[idx++] = CircuitNumber;
                    msgPayload[idx++] = ZoneNumber;
                    msgPayload[idx++] = Area;

                    m_mraDevice.QueueMessage(MessageTypeLightSaveCircuit, 0, msgPayload, MessageTypeAck);
                }
            }

            public class LightingScene
            {
                public LightingScene(string sceneName, byte sceneNumber)
                {
                    SceneName = sceneName;
                    SceneNumber = sceneNumber;
                    // One level per circuit 1 to 16, stored at index channel - 1. Other channels
                    // read as 0, and writes to them are ignored.
                    m_lightLevels = new byte[LightingZone.MaxCircuitsPerZone];
                }

                public string SceneName { get; set; }

                public byte SceneNumber { get; set; }

                public byte GetLightLevel(byte channel)
                {
                    byte lightLevel = 0;
                    if (channel > 0 && channel <= LightingZone.MaxCircuitsPerZone)
                    {
                        lightLevel = m_lightLevels[channel - 1];
                    }
                    return lightLevel;
                }

                public void SetLightLevel(byte channel, byte level)
                {
                    if (channel > 0 && channel <= LightingZone.MaxCircuitsPerZone)
                    {
                        m_lightLevels[channel - 1] = level;
                    }
                }

                private byte[] m_lightLevels;
            }

            /// <summary>
            /// Maps byte zone numbers to LightingZone objects under its own lock and records
            /// whether the zones have changed since the flag was last read.
            /// </summary>
            public class LightingZonesHashTable
            {
                public LightingZonesHashTable(MraDevice mraDevice)
                {
                    m_lockObject = new object();
                    m_mraDevice = mraDevice;
                    m_hashtable = new Hashtable();
                    m_lightingZonesHaveChanged = false;
                }

                public void PurgeHashTable()
                {
                    lock (m_lockObject)
                    {
                        m_hashtable.Clear();
                    }
                }

                public int GetNumLightingZones()
                {
                    int count = 0;
                    lock (m_lockObject)
                    {
                        count = m_hashtable.Count;
                    }
                    return count;
                }

                public void SetLightingZone(MraDevice mraDevice, string zoneName, UInt32 uniqueId, byte area, byte zoneNumber)
                {
                    lock (m_lockObject)
                    {
                        // An existing zone is kept unchanged, so the name, id and area of a repeat
                        // are ignored; either way the changed flag is raised.
                        LightingZone lightingZone = GetLightingZone(zoneNumber);

                        if (lightingZone == null)
                        {
                            lightingZone = new LightingZone(m_mraDevice, zoneName, uniqueId, area, zoneNumber);
                        }

                        m_hashtable[lightingZone.ZoneNumber] = lightingZone;
                        m_lightingZonesHaveChanged = true;
                    }
                }

                public LightingZone GetLightingZone(byte zone)
                {
                    LightingZone lightingZone = null;
                    lock (m_lockObject)
                    {
                        if (m_hashtable.Contains(zone))
                        {
                            lightingZone = m_hashtable[zone] as LightingZone;
                        }
                    }
                    return lightingZone;
                }

                public LightingCircuit GetLightingCircuit(byte zone, byte channel)
                {
		            LightingCircuit lightingCircuit = null;
                    LightingZone lightingZone = m_mraDevice.Lighting.LightingZones.GetLightingZone(zone);
                    if (lightingZone != null)
                    {
                        lightingCircuit = lightingZone.GetLightingCircuit(channel);
			        }
			        return lightingCircuit;
		        }

                public LightingZone[] GetLightingZones()
                {
                    LightingZone[] lightingZones = null;
                    lock (m_lockObject)
                    {
                        // An empty table gives null rather than an empty array, which each caller
                        // checks. The order is the Hashtable's, not zone order.
                        if (m_hashtable.Count > 0)
                        {
                            lightingZones = new LightingZone[m_hashtable.Count];
                            int i = 0;
                            foreach (DictionaryEntry de in m_hashtable)
                            {
                                LightingZone lightingZone = de.Value as LightingZone;
                                lightingZones[i++] = lightingZone;
                            }
                        }
                    }
                    return lightingZones;
                }

                public LightingCircuit[] GetLightingCircuits()
                {
                    LightingCircuit[] lightingCircuits = null;
                    lock (m_lockObject)
                    {
                        // Counting and copying happen under one hold of this lock, so no zone can
                        // be added in between. The i < numCircuits check keeps writes inside the
                        // array even if a zone gains circuits meanwhile. An empty result is null,
                        // and circuits come zone by zone in ascending circuit number.
                        int numCircuits = GetNumCircuits();
                        if (numCircuits > 0)
                        {
                            lightingCircuits = new LightingCircuit[numCircuits];
                            int i = 0;
                            foreach (DictionaryEntry de in m_hashtable)
                            {
                                LightingZone lightingZone = de.Value as LightingZone;
                                // Every circuit number is looked up, so a zone whose circuit
                                // numbers have gaps, such as 3 and 5, gives all its circuits and
                                // no null entries.
                                for (int circuitIdx = 0; circuitIdx <= byte.MaxValue; circuitIdx++)
                                {
                                    // The cast to byte is needed because the zone's keys are boxed
                                    // bytes, and an int key would never match.
                                    LightingCircuit lightingCircuit = lightingZone.GetLightingCircuit((byte)circuitIdx);
                                    if(i < numCircuits && lightingCircuit != null)
                                        lightingCircuits[i++] = lightingCircuit;
                                }
                            }
                        }
                    }
                    return lightingCircuits;
                }

                /// <summary>
                /// Reading and clearing under one lock means each change is reported to one caller
                /// only.
                /// </summary>
                public bool GetLightingZonesHaveChangedAndClear()
                {
                    bool lightingZonesHaveChanged = false;
                    lock (m_lockObject)
                    {
                        lightingZonesHaveChanged = m_lightingZonesHaveChanged;
                        m_lightingZonesHaveChanged = false;
                    }
                    return lightingZonesHaveChanged;
                }

                public void SetLightingZonesHaveChanged()
                {
                    m_lightingZonesHaveChanged = true;
                }

                public int GetNumZones()
                {
                    int count = 0;
                    lock (m_lockObject)
                    {
                        count = m_hashtable.Count;
                    }
                    return count;
                }

                public int GetNumCircuits()
                {
                    int numCircuits = 0;
                    lock (m_lockObject)
                    {
                        foreach (DictionaryEntry entry in m_hashtable)
                        {
                            LightingZone lightingZone = entry.Value as LightingZone;
                            numCircuits += lightingZone.GetNumLightingCircuits();
                        }
                    }
                    return numCircuits;
                }

                private MraDevice m_mraDevice;
                private object m_lockObject;
                private Hashtable m_hashtable;
                private bool m_lightingZonesHaveChanged;
            }

            // Constants
            public const int MaxZonesPerDevice = 15;
            private AutoZoneAndChannelDiscovery m_autoZoneAndChannelDiscovery;
            private MraDevice m_mraDevice;

            // Zones
            public LightingZonesHashTable LightingZones;

            // Scenes
            public const int MinLightLevel = 0;
            public const int MaxLightLevel = 99;
            public const int MaxLightingScenes = 4;
        }



        // Message type constants 

        private const ushort MraTcpPort = 4001;
        /// <summary>
        /// Computed from the struct's marshalled size (8 bytes for four 16-bit fields), so framing
        /// and header copies follow the struct definition.
        /// </summary>
        private static readonly int MraMessageHeaderLen = Marshal.SizeOf(typeof(MraMessageHeader));

        /// <summary>
        /// Every value here goes in the header's type field. Ack is the reply type most requests
        /// wait for.
        /// </summary>
        private const ushort MessageTypeAck = 0x0001;
        private const ushort MessageTypeGetConfig = 0x0002;
        private const ushort MessageTypeReplyToGetConfig = 0x8000;
        private const ushort MessageTypeTxSerial = 0x0004;
        private const ushort MessageTypeSetChannel = 0x0016;
        private const ushort MessageTypeSetChvol = 0x0017;
        private const ushort MessageTypeSetChbass = 0x0019;
        private const ushort MessageTypeSetChtrbl = 0x001A;
        private const ushort MessageTypeSetMuteOn = 0x001B;
        private const ushort MessageTypeSetMuteOff = 0x001C;
        private const ushort MessageTypeSetBalance = 0x001D;
        private const ushort MessageTypeDockMessage = 0x0021;
        private const ushort MessageTypeSetAmpOutput = 0x0039;
        private const ushort MessageTypeDockGetCurrentMetaData = 0x003A;
        private const ushort MessageTypeSetInputGain = 0x0040;

        private const ushort MessageTypeDabNext = 0x0060;
        private const ushort MessageTypeDabPrev = 0x0061;
        private const ushort MessageTypeDabBand = 0x0062;
        private const ushort MessageTypeDabScan = 0x0063;
        private const ushort MessageTypeDabStore = 0x0064;
        private const ushort MessageTypeDabPreset = 0x0065;
        private const ushort MessageTypeDabDls = 0x0066;
        private const ushort MessageTypeDabId = 0x0067;
        private const ushort MessageTypeDabScanComplete = 0x0068;
        private const ushort MessageTypeSetDabOrFm = 0x006C;
        private const ushort MessageTypeSetFmLocal = 0x006E;

        private const ushort MessageTypeDockResp = 0x0080;
        private const ushort MessageTypeGetMraCfgResponse = 0x0083;
        private const ushort MessageTypeGetMraCfg = 0x0084;
        private const ushort MessageTypeSetMraCfg = 0x0085;
        private const ushort MessageTypeHwType = 0x0087;

        private const ushort MessageTypeFmFreqUpdate = 0x0090;
        private const ushort MessageTypeFmRt = 0x0096;
        private const ushort MessageTypeFmPs = 0x0097;

        private const ushort MessageTypeSkyIrtx = 0x007F;

        private const ushort MessageTypeChannelState = 0x0100;
        private const ushort MessageTypeGetChannelState = 0x0101;

        private const ushort MessageTypeLightFadeStart = 0x0204;

        // Lighting message types

        private const ushort MessageTypeLightGetNumCircuits = 0x0208;
        private const ushort MessageTypeLightGetNumZones = 0x0209;
        private const ushort MessageTypeLightGetCircuitInfo = 0x020A;
        private const ushort MessageTypeLightGetZoneInfo = 0x020B;
        private const ushort MessageTypeLightSaveCircuit = 0x020C;
        private const ushort MessageTypeLightSaveZone = 0x020D;
        private const ushort MessageTypeLightDiscoverResp = 0x020E;
        private const ushort MessageTypeLightCircuitInfo = 0x0210;
        private const ushort MessageTypeLightZoneInfo = 0x0211;
        private const ushort MessageTypeLightNumCircuits = 0x0212;
        private const ushort MessageTypeLightNumZones = 0x0213;
        private const ushort MessageTypeLightDeleteCircuit = 0x0214;
        private const ushort MessageTypeLightDeleteZone = 0x0215;

        // Constants

        public const int MaxAudioInputs = 4;
        public const int AudioMaxRooms = 4;

        // Properties

        public string DiscoName { get; set; }
        public string DiscoVersion { get; set; }
        public string DiscoMacAddress { get; set; } 
        public string MraConfigSystemName { get; set; }
        /// <summary>
        /// 0 until a hardware-type reply sets it; input numbers above it are treated as unused.
        /// </summary>
        public byte AudioNumInputs { get; set; }
        public byte AudioNumRooms { get; set; }
        public bool MraConfigHasLighting { get; set; }
        public IPAddress DeviceIPAddress { get; set; }

        private static uint m_nextUniqueId = 0;        
        /// <summary>
        /// Shared by every device in the process; the pre-increment makes the first id 1.
        /// </summary>
        public static uint GetNextUniqueId()
        {
            return ++m_nextUniqueId;
        }

        // Instance variables

        public LightingControl Lighting { get; set; }
        public AudioControl Audio { get; set; }

        private Mutex m_mutex;
        private byte[] m_incomingDataBuffer;

        private OutgoingMessageQueue m_outgoingMessageQueue;
    }
}
