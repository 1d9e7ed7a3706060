/*
 * Finds devices on the local network over UDP. A single shared instance binds a socket to the
 * discovery port, broadcasts a "DISCO" request and keeps one asynchronous receive pending. Each
 * reply of three space-separated words that starts with "MERCURY" and carries an unknown MAC
 * address becomes a new MraDevice. That device is stored in a mutex-guarded list and then asked
 * for its description, channel state and lighting configuration. Callers poll the changed flag
 * with GetDiscoveredDevicesHaveChangedAndClear and read a copy of the list with
 * GetDiscoveredDevices. Socket exceptions are caught and ignored throughout.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace MercuryApp
{
    public class DiscoveryClient
    {
        //singleton class
        private static DiscoveryClient the_discoveryClient = null;

        /// <summary>
        /// The first call builds the instance, which binds the socket and sends the first
        /// broadcast. Every later call returns that same instance.
        /// </summary>
        public static DiscoveryClient GetInstance()
        {
            if (the_discoveryClient == null)
            {
                the_discoveryClient = new DiscoveryClient();
            }
            return (the_discoveryClient);
        }

        /// <summary>
        /// The socket is bound to this port and the default broadcast goes to it too, so devices
        /// answering the sender's port reach this socket.
        /// </summary>
        readonly UInt16 DiscoveryServicePort = 30303;

        private DiscoveryClient()
        {
            // All UdpState fields are set before StartListening, because that call hands a copy of
            // the struct to the receive callback.
            m_udpState = new UdpState();
            m_udpState.discoveryClient = this;
            m_discoveredDevices = new DiscoveredDeviceList();
            try
            {
                m_udpState.ipEndPoint = new IPEndPoint(IPAddress.Any, DiscoveryServicePort);
                m_udpState.udpClient = new UdpClient(m_udpState.ipEndPoint);
                // The receive is already pending when the first broadcast goes out.
                StartListening();
                SendDiscoveryMsg();
            }
            catch (SocketException)
            {
            }
        }

        public void SendDiscoveryMsg()
        {
            byte[] data = Encoding.ASCII.GetBytes("DISCO");
            try
            {
                IPEndPoint remoteEndpoint = new IPEndPoint(IPAddress.Broadcast, DiscoveryServicePort);
                // MERCURY_DISCOVERY_ENDPOINT ("address:port") sends DISCO there instead, e.g. to a
                // device on this machine; the local bind stays as it is.
                string discoveryEndpoint = Environment.GetEnvironmentVariable("MERCURY_DISCOVERY_ENDPOINT");
                if (!string.IsNullOrEmpty(discoveryEndpoint))
                {
                    // A malformed value makes IPEndPoint.Parse throw FormatException, which the
                    // SocketException handler below does not catch.
                    remoteEndpoint = IPEndPoint.Parse(discoveryEndpoint);
                }
                m_udpState.udpClient.Send(data, data.Length, remoteEndpoint);
            }
            catch (SocketException)
            {
            }
        }

        private static void ReceiveCallback(IAsyncResult ar)
        {
            DiscoveryClient me = ((UdpState)(ar.AsyncState)).discoveryClient;
            UdpClient u = ((UdpState)(ar.AsyncState)).udpClient;

            // This is only a placeholder, because EndReceive overwrites it with the sender's
            // endpoint.
            IPEndPoint e = new IPEndPoint(IPAddress.Any, 0);
            try
            {
                // The sender's address filled into e becomes the address of the new MraDevice.
                Byte[] receiveBytes = u.EndReceive(ar, ref e);

                me.HandleData(e, receiveBytes);
            }
            catch (SocketException)
            {
            }
            // Only one receive is outstanding at a time; it is started again after each datagram
            // is handled, or after a receive that failed, or no further replies would be read.
            me.StartListening();
        }

        private void StartListening()
        {
            try
            {
                m_udpState.udpClient.BeginReceive(new AsyncCallback(ReceiveCallback), m_udpState);
            }

            catch (SocketException)
            {
            }
        }

        private void HandleData(IPEndPoint remoteEndpoint, byte[] data)
        {
            // For example, "MERCURY 1 001122334455" splits into exactly three words. A trailing
            // space would add an empty fourth word, so that reply would be ignored.
            string[] words = Encoding.ASCII.GetString(data).Split(' ');
            if (words.Length == 3)
            {
                string mercury = words[0];
                string discoVersion = words[1];
                string macAddress = words[2];

                if (mercury == "MERCURY")
                {
                    // A device that answers repeated broadcasts is created only once, keyed by its
                    // MAC address.
                    if (IsDeviceInDeviceList(macAddress) == false)
                    {
                        MraDevice mraDevice = new MraDevice(remoteEndpoint.Address);
                        mraDevice.DiscoName = mercury;
                        mraDevice.DiscoVersion = discoVersion;
                        mraDevice.DiscoMacAddress = macAddress;
                        // The device is added to the list before its queries go out, so it appears
                        // even before it answers them.
                        m_discoveredDevices.AddDevice(mraDevice);
                        mraDevice.GetDeviceDescription();
                        mraDevice.Audio.GetChannelState();
                        mraDevice.Lighting.GetDeviceLightingCfg();
                    }
                }
            }
        }

        private bool IsDeviceInDeviceList(string discoMacAddress)
        {
            return m_discoveredDevices.IsDeviceInDeviceList(discoMacAddress);
        }

        public void AddDevice(MraDevice mraDevice)
        {
            m_discoveredDevices.AddDevice(mraDevice);
        }

        public List<MraDevice> GetDiscoveredDevices()
        {
           return(m_discoveredDevices.GetDiscoveredDevices());
        }

        public void SetDiscoveredDevicesHaveChanged()
        {
            m_discoveredDevices.SetListHasChanged();
        }

        public bool GetDiscoveredDevicesHaveChangedAndClear()
        {
            return (m_discoveredDevices.GetListHasChangedAndClear());
        }

        //thread safe container for discovered mercury devices
        class DiscoveredDeviceList
        {
            List<MraDevice> m_deviceList;
            bool m_listHasChanged;
            Mutex m_deviceListMutex;

            public DiscoveredDeviceList()
            {
                m_deviceListMutex = new Mutex();
                m_deviceList = new List<MraDevice>();
                m_listHasChanged = false;
            }

            public void AddDevice(MraDevice mraDevice)
            {
                // This check takes and releases the mutex on its own, so it runs before WaitOne.
                if (IsDeviceInDeviceList(mraDevice.DiscoMacAddress) == false)
                {
                    m_deviceListMutex.WaitOne();
                    bool found = false;
                    //could be replacing one which was found at a different IP address - cover this off
                    for (int i = 0; i < m_deviceList.Count; i++)
                    {
                        if (m_deviceList[i].DiscoMacAddress == mraDevice.DiscoMacAddress)
                        {
                            m_deviceList[i] = mraDevice;
                            found = true;
                            break;
                        }
                    }
                    if (found == false)
                    {
                        m_deviceList.Add(mraDevice);
                    }
                    // A Mutex is re-entrant for the thread that owns it, so this nested WaitOne
                    // and ReleaseMutex pair succeeds while the lock is already held here.
                    SetListHasChanged();
                    m_deviceListMutex.ReleaseMutex();
                }
            }

            /// <summary>
            /// Only the entries are cleared; the changed flag keeps its value.
            /// </summary>
            public void PurgeList()
            {
                m_deviceListMutex.WaitOne();
                m_deviceList.Clear();
                m_deviceListMutex.ReleaseMutex();
            }

            public void SetListHasChanged()
            {
                m_deviceListMutex.WaitOne();
                m_listHasChanged = true;
                m_deviceListMutex.ReleaseMutex();
            }

            /// <summary>
            /// The read and the reset happen under one lock, so a change flagged in between is not
            /// lost. Each change is reported to exactly one caller.
            /// </summary>
            public bool GetListHasChangedAndClear()
            {
                m_deviceListMutex.WaitOne();
                bool b = m_listHasChanged;
                m_listHasChanged = false;
                m_deviceListMutex.ReleaseMutex();
                return (b);
            }

            public bool IsDeviceInDeviceList(string discoMacAddress)
            {
                m_deviceListMutex.WaitOne();
                bool b = false;
                foreach (MraDevice mraDevice in m_deviceList)
                {
                    if (mraDevice.DiscoMacAddress == discoMacAddress)
                    {
                        b = true;
                        break;
                    }
                }
                m_deviceListMutex.ReleaseMutex();
                return (b);
            }

            /// <summary>
            /// The new list holds the same device references. Callers can therefore iterate it
            /// without the lock while discovery keeps adding devices, but the devices themselves
            /// are shared.
            /// </summary>
            public List<MraDevice> GetDiscoveredDevices()
            {
                m_deviceListMutex.WaitOne();
                List<MraDevice> l = new List<MraDevice>();
                foreach (MraDevice mraDevice in m_deviceList)
                {
                    l.Add(mraDevice);
                }
                m_deviceListMutex.ReleaseMutex();
                return(l);
            }

        }

        /// <summary>
        /// This is boxed as the BeginReceive state, which is how the static callback finds both the
        /// instance and its socket.
        /// </summary>
        private struct UdpState
        {
            public DiscoveryClient discoveryClient;
            public IPEndPoint ipEndPoint;
            public UdpClient udpClient;
        }

        //******************************************Member Variables ********************************        
        private UdpState m_udpState;
        private DiscoveredDeviceList m_discoveredDevices;
    }
}
