using System;
using System.Net;
using System.Net.Sockets;
using Xamarin.Forms;
using ValnoZa.General;

namespace ValnoZa.Communication
{
    /// <summary>
    /// Base for async sockets; subclasses get received data, send completions and remote closes on
    /// the dispatcher thread.
    /// </summary>
    public abstract class AsyncSocket : IDisposable
    {
        protected bool       m_useNagle;
        protected IPEndPoint m_localEndpoint;
        protected Socket     m_socket;

        protected const int  ReceiveBufferSize = 4096;

        protected MessageDispatcher m_messageDispatcher;

        protected byte[] m_receiveBuffer       = new byte[ReceiveBufferSize];

        public AsyncSocket()
        {
            m_useNagle        = true;
            m_localEndpoint   = null;
            m_socket          = null;

            // Instantiate a message dispatcher that allows us to make calls
            // from the main thread. This is necessary, because some backgrond threads
            // may handle the receiving of data, but we don't want any of the
            // resulting events or message handling to occur on background threads.
            //
            m_messageDispatcher = new MessageDispatcher(GetType().Name + "_MessageDispatcher");
            m_messageDispatcher.Start();
        }

        ~AsyncSocket()
        {
            Dispose();
        }

        public void UseNagleAlgorithm(bool useNagle)
        {
            m_useNagle = useNagle;

            if (m_socket != null)
            {
                // NoDelay is the inverse of Nagle. With no socket yet, only the flag is recorded.
                m_socket.NoDelay = !m_useNagle;
            }
        }

        public nint GetSocketHandle()
        {
            // Throws if no socket has been assigned or after Close.
            return m_socket.Handle;
        }

        public void Dispose()
        {
            // Shutdown our message dispatcher
            //
            if (m_messageDispatcher != null)
            {
                // Nulling the field makes a second Dispose, such as the finalizer's, a no-op. The
                // socket itself is not closed here.
                m_messageDispatcher.Stop();
                m_messageDispatcher = null;
            }
        }

        public IPEndPoint GetLocalEndPoint()
        {
            return m_localEndpoint;
        }

        // Formally close the socket.
        public virtual void Close()
        {
            // Have to use a sync lock here to avoid a race condition with
            // other code that checks the socket.
            //
            lock (this)
            {
                try
                {
                    if (m_socket != null)
                    {
                        // Do a formal nice shutdown of both ends of the socket.
                        //
                        m_socket.Shutdown(SocketShutdown.Both);
                        m_socket.Close();
                    }

                    m_socket = null;
                }
                catch (Exception e)
                {
                    Logger.GetInstance().Error("Exception: AsyncSocket.Close(): " + e.ToString());
                    // Shutdown throws on a connection that was already dropped; the socket is
                    // closed and released all the same.
                    m_socket.Close();
                    m_socket = null;
                }
            }
        }

        protected void QueueDeferredFunctionCall(MessageDispatcher.MessageDispatcherCallBack callBack, object param1 = null, object param2 = null)
        {
            // After Dispose, queued calls are silently dropped.
            if (m_messageDispatcher != null)
            {
                m_messageDispatcher.QueueDeferredFunctionCall(callBack, param1, param2);
            }
        }

        protected void AsyncSocket_MessageDispatcherCallback_HandleSendCompletion(object param1, object param2)
        {
            // param1 must be a boxed int, or the cast throws.
            int bytesSent = (int)param1;
            HandleSendCompletion(bytesSent);
        }

        protected abstract void HandleSendCompletion(int bytesSent);

        protected void AsyncSocket_MessageDispatcherCallback_ProcessIncomingData(object param1, object param2)
        {
            // param1 must be the received bytes and param2 the sender endpoint.
            byte[]     newData  = (byte[])param1;
            IPEndPoint endpoint = (IPEndPoint)param2;

            ProcessIncomingData(newData, endpoint);
        }

        // Called by AsyncSocket_MessageDispatcherCallback_ProcessIncomingData()
        //
        protected virtual void ProcessIncomingData(byte[] newData, IPEndPoint sender)
        {
            HandleIncomingData(newData, sender);
        }

        protected abstract void HandleIncomingData(byte[] data, IPEndPoint remoteEndpoint);

        protected void AsyncSocket_MessageDispatcherCallback_HandleRemoteClose(object param1, object param2)
        {
            HandleRemoteClose();
        }

        protected abstract void HandleRemoteClose();

        // This trick obtains the local IP address by connecting a temporary
        // datagram socket towards the destination address.
        //
        public static IPAddress GetLocalIpAddress(IPAddress destinationAddress)
        {
            IPAddress localIPAddress;

            // Now we have to temporarily make a connection to the destination address to get the local address...
            //

            // Create temporary socket
            //
            using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.IP))
            {
                // Connecting a datagram socket sends nothing. It only makes the OS pick a route,
                // which fixes the local address. The socket is IPv4-only, so the destination must
                // be IPv4.
                socket.Connect(destinationAddress, 0);
                localIPAddress = (socket.LocalEndPoint as IPEndPoint).Address;
            }

            return localIPAddress;
        }
    }
}
