/*
 * Opens an outgoing IPv4 TCP connection asynchronously, on top of the send and receive handling in
 * AsyncTcpSocket. A connect request closes any previous socket, creates a new one and begins the
 * connect. The completion callback runs off the caller's thread, finishes the connect and starts
 * the receive loop when connected. It then queues the outcome as a deferred call that reaches
 * HandleOutgoingConnectCompletion. Socket replacement and callbacks are serialized with
 * lock(this), the same lock the base class's send and receive paths take.
 */
using System;
using System.Net;
using System.Net.Sockets;
using ValnoZa.General;

namespace ValnoZa.Communication
{
    public abstract class AsyncTcpClientSocket : AsyncTcpSocket
    {
        /// <summary>
        /// Set when a connect is begun and cleared in ConnectCallback or when starting fails; while
        /// it is set, further connect requests are ignored.
        /// </summary>
        private bool m_connectionInProgress;
        private IAsyncResult m_asyncResult;

        private IPEndPoint m_remoteEndPoint;

        public AsyncTcpClientSocket()
        {
            m_socket = null;
            m_connectionInProgress = false;
            m_asyncResult = null;
        }
        /// <summary>
        /// Subclasses get the connect outcome here through the deferred call, true only when the
        /// socket reports itself connected.
        /// </summary>
        protected abstract void HandleOutgoingConnectCompletion(bool connected);

        public void StartAsyncConnect(IPEndPoint ipEndPoint)
        {
            m_remoteEndPoint = ipEndPoint;

            // A request made while another connect is pending does nothing beyond updating
            // m_remoteEndPoint above, and no completion is reported for it.
            if (!m_connectionInProgress)
            {
                // An endpoint with IPAddress.Any is ignored silently, also without any completion
                // call.
                if (!ipEndPoint.Address.Equals(IPAddress.Any))
                {
                    try
                    {
                        lock (this)
                        {
                            m_connectionInProgress = true;
                            if (m_socket != null)				// Close open connection
                            {
                                m_socket.Close();
                                m_socket = null;
                            }
                            
                            m_socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                            // Nagle's algorithm is turned off unless m_useNagle is set.
                            m_socket.NoDelay = !m_useNagle;

                            m_asyncResult = m_socket.BeginConnect(ipEndPoint, new AsyncCallback(ConnectCallback), this);
                        }
                    }
                    catch(Exception ex)
                    {
                        Logger.GetInstance().Error("Exception: AsyncTcpClientSocket.StartAsyncConnect():" + ex.ToString());
                        // A connect that fails to start is reported as a failed connect, so a later
                        // attempt is not ignored and the owner can retry.
                        m_connectionInProgress = false;
                        QueueDeferredFunctionCall(AsyncTcpClientSocket_MessageDispatcherCallback_HandleOutgoingConnectCompletion, false);
                    }
                }
            }
        }

        public void StartAsyncConnect(IPAddress ipAddress, int port)
        {         
            m_remoteEndPoint = new IPEndPoint(ipAddress, port);
            StartAsyncConnect(m_remoteEndPoint);
        }
        /// <summary>
        /// Resolves synchronously, blocking the caller, and tries only the first address returned.
        /// A failed lookup or an empty list is only logged, so HandleOutgoingConnectCompletion is
        /// not called.
        /// </summary>
        public void StartAsyncConnect(string hostName, int port)
        {
            try
            {
                IPAddress[] addressList = Dns.GetHostEntry(hostName).AddressList;
                if(addressList.Length > 0)
                {
                    StartAsyncConnect(addressList[0], port);
                }
            }
            catch (Exception ex)
            {
                Logger.GetInstance().Error("Exception: AsyncTcpClientSocket.StartAsyncConnect(): " + ex.ToString());
            }
        }

        private void ConnectCallback(IAsyncResult ar)
        {
            lock (this)
            {
                try
                {
                    Socket socket = ((AsyncTcpClientSocket)ar.AsyncState).m_socket;
                    if (socket != null)
                    {
                        // Cleared before EndConnect because a refused or timed-out connect throws
                        // from EndConnect; clearing it afterwards would leave later requests
                        // ignored.
                        m_connectionInProgress = false;
                        socket.EndConnect(ar);

                        if (socket.IsBound)
                        {
                            if (IsConnected())
                            {                              
                                StartAsyncReceive();
                            }
                        
                        }
                            
                    }
                }
                catch (SocketException ex)
                {
                    // These two error codes are not logged; like any failure, they still lead to a
                    // false completion below.
                    if (ex.ErrorCode != 10060 && ex.ErrorCode != 10061)
                    {
                        Logger.GetInstance().Error("SocketException: AsyncTcpClientSocket.ConnectCallback(): " + ex.ToString());
                    }
                }
                catch (Exception ex)
                {
                    Logger.GetInstance().Error("Exception: AsyncTcpClientSocket.ConnectCallback(): " + ex.ToString());
                }
            }
            // Queued outside the lock with the state read from IsConnected, so a failed or thrown
            // connect reports false.
            QueueDeferredFunctionCall(AsyncTcpClientSocket_MessageDispatcherCallback_HandleOutgoingConnectCompletion, IsConnected());
        }

        private void AsyncTcpClientSocket_MessageDispatcherCallback_HandleOutgoingConnectCompletion(object param1, object param2)
        {
            bool connected = (bool)param1;
            HandleOutgoingConnectCompletion(connected);
        }
    }
}
