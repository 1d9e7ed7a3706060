/*
 * Adds TCP sending and receiving to AsyncSocket, with optional framing where each message carries
 * a 4-byte header holding version 3, a reserved zero byte and a big-endian total length. Sends
 * prepend that header; received chunks are collected in a DataFifo and split back into payloads
 * before HandleIncomingData sees them. Socket completions run under lock(this) and pass their
 * results on through QueueDeferredFunctionCall. The receive callback starts the next read itself,
 * so one StartAsyncReceive keeps reading until the peer closes or an error occurs.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using ValnoZa.General;

namespace ValnoZa.Communication
{
    public abstract class AsyncTcpSocket : AsyncSocket
    {
        /// <summary>
        /// Sequential layout with Pack = 1 makes the struct exactly 4 bytes in field order, so
        /// marshalling maps it byte for byte onto the wire header.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
        private struct TpktHeader
        {
            public const int TpktHeaderSize = 4;
            private byte m_version;
            private byte m_reserved;
            /// <summary>
            /// Held in network byte order, and it counts the header too.
            /// </summary>
            private UInt16 m_packetLength;

            public TpktHeader(int payloadLength)
            {
                m_version = 3;
                m_reserved = 0;
                // Example: a 10-byte payload gives 14, stored so that the wire bytes are 0x00
                // 0x0E.
                m_packetLength = (UInt16)IPAddress.HostToNetworkOrder((Int16)(TpktHeaderSize + payloadLength));
            }
            public Boolean IsValid()
            {
                // A zero length is rejected, but a length of 1 to 3, shorter than the header
                // itself, still passes.
                return m_version == 3 && m_reserved == 0 && m_packetLength > 0;
            }
            public UInt16 GetPacketLength()
            {
                return (UInt16)IPAddress.NetworkToHostOrder((Int16)m_packetLength);
            }
            public UInt16 GetPayloadLength()
            {
                UInt16 retval = 0;
                UInt16 packetLength = GetPacketLength();
                if (packetLength >= TpktHeaderSize)
                {
                    retval = (UInt16)(packetLength - TpktHeaderSize);
                }
                return retval;
            }
            /// <summary>
            /// Reads the 4 bytes starting at startIndex through unmanaged memory into the struct;
            /// the caller must ensure that many bytes are present, or Marshal.Copy throws.
            /// </summary>
            public static TpktHeader DecodeTpktHeader(Byte[] data, int startIndex)
            {
                TpktHeader tpktHeader = new TpktHeader();

                IntPtr dataPtr = Marshal.AllocHGlobal(TpktHeader.TpktHeaderSize);
                Marshal.Copy(data, startIndex, dataPtr, TpktHeader.TpktHeaderSize);
                tpktHeader = (TpktHeader)Marshal.PtrToStructure(dataPtr, tpktHeader.GetType());
                Marshal.FreeHGlobal(dataPtr);

                return tpktHeader;
            }
            public static Byte[] EncodeTpktHeader(TpktHeader tpktHeader)
            {
                Byte[] outData = new Byte[TpktHeaderSize];

                IntPtr dataPtr = Marshal.AllocHGlobal(TpktHeaderSize);
                Marshal.StructureToPtr(tpktHeader, dataPtr, true);
                Marshal.Copy(dataPtr, outData, 0, TpktHeaderSize);
                Marshal.FreeHGlobal(dataPtr);
                
                return outData;
            }
        }

        protected Boolean m_useTpkt;
        /// <summary>
        /// Exists only while framing is on, and holds received bytes of frames that are not yet
        /// complete.
        /// </summary>
        protected DataFifo m_rxData;

        public AsyncTcpSocket()
        {
            m_useTpkt = false;
            m_rxData = null;
        }
        public void UseTpkt(Boolean useTpkt)
        {
            m_useTpkt = useTpkt;
            if(m_useTpkt)
            {
                // Each call with true starts an empty buffer, discarding any partial frame already
                // held; 65536 is only the starting size, as DataFifo grows when needed.
                m_rxData = new DataFifo(65536);
            }
            else
            {
                m_rxData = null;
            }
        }

        public Boolean IsConnected()
        {
            return m_socket != null && m_socket.Connected;
        }

        public IPEndPoint GetRemoteEndPoint()
        {
            IPEndPoint endPoint = null;
            if (m_socket != null)
            {
			    endPoint = (IPEndPoint)m_socket.RemoteEndPoint;
            }
            return endPoint;
        }

        public void StartAsyncSend(Byte[] data)
        {
            lock (this)
            {
                try
                {
                    if (m_socket != null)
                    {
                        // The caller's array is left untouched and a framed copy is built, so 10
                        // bytes become a 14-byte array starting with the header. With no socket
                        // the call does nothing and no completion follows.
                        if (m_useTpkt)
                        {
                            Byte[] tpktHeader = TpktHeader.EncodeTpktHeader(new TpktHeader(data.Length));
                            Byte[] orgData = data;
                            data = new Byte[TpktHeader.TpktHeaderSize + orgData.Length];
                            Buffer.BlockCopy(tpktHeader, 0, data, 0, TpktHeader.TpktHeaderSize);
                            Buffer.BlockCopy(orgData, 0, data, TpktHeader.TpktHeaderSize, orgData.Length);
                        }
                        // Completion is reported through SendCallback. A send that fails to start is
                        // logged and rethrown, so the caller knows no completion will come.
                        m_socket.BeginSend(data, 0, data.Length, SocketFlags.None, new AsyncCallback(SendCallback), this);                 
                    }
                }
                catch (Exception ex)
                {
                    Logger.GetInstance().Error("Exception: AsyncTcpSocket.StartAsyncSend(): " + ex.ToString());
                    throw;
                }
            }
        }
        public void StartAsyncSend(String str)
        {
            Byte[] data = System.Text.Encoding.UTF8.GetBytes(str);
            StartAsyncSend(data);
        }

        private void SendCallback(IAsyncResult ar)
        {
            lock (this)
            {
                try
                {
                    Socket socket = ((AsyncTcpSocket)ar.AsyncState).m_socket;
                    int bytesSent = socket.EndSend(ar);
                    // bytesSent counts what went on the wire, so with framing it includes the 4
                    // header bytes.
                    QueueDeferredFunctionCall(AsyncSocket_MessageDispatcherCallback_HandleSendCompletion, bytesSent);
                }
                catch (Exception ex)
                {
                    // Nothing is queued on failure, so the send handler is not told about it.
                    Logger.GetInstance().Error("Exception: AsyncTcpSocket.SendCallback(): " + ex.ToString());
                }
            }
        }

        protected void StartAsyncReceive()
        {
            lock (this)
            {
                try
                {
                    if (m_socket != null)
                    {
                        // The whole shared m_receiveBuffer is offered; ReceiveCallback copies the
                        // bytes out before starting the next read, so a later read cannot
                        // overwrite data still in use.
                        m_socket.BeginReceive(m_receiveBuffer, 0, ReceiveBufferSize, SocketFlags.None, new AsyncCallback(ReceiveCallback), this);
                    }
                }
                catch (Exception ex)
                {
                    Logger.GetInstance().Error("Exception: AsyncTcpSocket.StartAsyncReceive(): " + ex.ToString());
                }
            }
        }

        private void ReceiveCallback(IAsyncResult ar) 
        {
            Byte[] rcvData = null;
            lock (this)
            {
                try
                {
                    AsyncTcpSocket rcvSocket = (AsyncTcpSocket)ar.AsyncState;
                    if (rcvSocket != null)
                    {
                        Socket s = rcvSocket.m_socket;
                        if(s != null)
                        { 
                            int rcvBytes = s.EndReceive(ar);

                            if (s.IsBound)
                            {
                                if(s != null)
                                {
                                    // EndReceive returns 0 when the peer has closed its side,
                                    // which is reported as a remote close.
                                    if (rcvBytes == 0)
                                    {
                                        QueueDeferredFunctionCall(AsyncSocket_MessageDispatcherCallback_HandleRemoteClose);
                                    }
                                    if (rcvBytes > 0)
                                    {
                                        rcvData = new Byte[rcvBytes];
                                        // A fresh array is needed because m_receiveBuffer is
                                        // reused by the next read.
                                        Buffer.BlockCopy(m_receiveBuffer, 0, rcvData, 0, rcvBytes);
                                    }
                                }
                            }

                            if (rcvData != null)
                            {
                                QueueDeferredFunctionCall(AsyncSocket_MessageDispatcherCallback_ProcessIncomingData, rcvData);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.GetInstance().Error("Exception: AsyncTcpSocket.ReceiveCallback(): " + ex.ToString());
                    // Any failure, such as a reset connection or a socket closed locally, is
                    // reported the same way as an orderly close.
                    QueueDeferredFunctionCall(AsyncSocket_MessageDispatcherCallback_HandleRemoteClose);
                }                               
            }

            // Called after the lock is released, and only after data arrived: a zero-byte read or
            // a failure has been reported as a remote close, and reading on would repeat it.
            if (rcvData != null)
            {
                StartAsyncReceive();
            }
        }
        protected override void ProcessIncomingData(byte[] newData, IPEndPoint sender)
        {
            if(m_useTpkt)
            {
                // Chunks arrive with no regard to frame boundaries, so they are accumulated and
                // only complete frames are taken off the front. Example: 20 bytes holding a
                // 14-byte frame plus 6 bytes of a next frame that declares 12 deliver one 10-byte
                // payload, leave 6 bytes, then stop and wait for more.
                m_rxData.AppendData(newData);
                Byte[] data = m_rxData.GetData();
                while (data.Length >= TpktHeader.TpktHeaderSize)
                {
                    TpktHeader tpktHeader = TpktHeader.DecodeTpktHeader(data, 0);
                    if (!tpktHeader.IsValid())
                    {
                        // A bad header drops everything buffered, and parsing starts again with
                        // the next data received.
                        m_rxData.Purge();
                        break;
                    }
                    if (data.Length >= tpktHeader.GetPacketLength())
                    {
                        UInt16 payloadLength = tpktHeader.GetPayloadLength();
                        Byte[] payload = new Byte[payloadLength];
                        Buffer.BlockCopy(data, TpktHeader.TpktHeaderSize, payload, 0, payloadLength);
                        HandleIncomingData(payload, sender);
                        m_rxData.RemoveData(tpktHeader.GetPacketLength());
                        // GetData returns a copy, so it is fetched again after the consumed frame
                        // is removed.
                        data = m_rxData.GetData();
                    }
                    else
                    {
                        break;
                    }
                }
            }
            else
            {
                // Without framing each received chunk is passed on as is, so one chunk may hold
                // part of a message or several.
                HandleIncomingData(newData, sender);
            }
        }
    }
}
