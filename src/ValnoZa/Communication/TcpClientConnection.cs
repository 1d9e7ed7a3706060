using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Timers;
using System.Net;

using ValnoZa.General;

/// <summary>
/// This generic class allows TCP.
/// </summary>
namespace ValnoZa.Communication
{
  /// <summary>
  /// Base for one outgoing TCP connection. Outbound messages are queued and sent one at a time.
  /// Socket events run on one dispatcher thread and then call the abstract handlers.
  /// </summary>
  public abstract class TcpClientConnection : IDisposable
  {
    // object to be locked for thread coordination  //******************************
    private object m_lockObject;             // *
    // *
    private int                      m_timeout;              // idle timer timeout in milliseconds, 0 means no idle timer. *
    private IPEndPoint               m_remoteEndPoint;       // desired endpoint of the remote server.                     *
    private bool                     m_connectionInProgress; // connection is currently being established                  *
    // will be false if connection destroyed (disconnected)   * 
    private bool                     m_sendInProgress;       // true if data is currently being sent                       *
    private TcpConnectionClientSocket m_clientSocket;         // the actual client socket                                   *
    private Queue<byte[]>           m_outboundData;         // queue of remaining bytes to be sent.                       *
    private int                      m_outboundQueueLimit;   // Maximum number of messages to be queued                    *
    private Timer                    m_idleTimer;            // auto off if no socket traffic                              *
    private Timer                    m_retryConnectTimer;    // used to retry connection after the socket is closed.       *
    protected MessageDispatcher      m_messageDispatcher;    // serializes sends and socket callbacks on one thread        *
    //******************************************************************************************************************************

    protected abstract void HandleOutgoingConnectCompletion(bool connected); // derived objects must implement this
    /// <summary>
    /// Called only when a send completes and finds no further queued message.
    /// </summary>
    protected abstract void HandleSendCompletion(int bytesSent);             // derived objects must implement this
    protected abstract void HandleIncomingData(byte[] data);                 // derived objects must implement this
    /// <summary>
    /// Called before the one-second reconnect is scheduled.
    /// </summary>
    protected abstract void HandleRemoteClose();                             // derived objects must implement this

    //*************************************************************************
    // TcpClientConnection()
    // Class constructor
    //*************************************************************************
    public TcpClientConnection(IPEndPoint remoteEndPoint, int outboundQueueLimit = 100, int timeout = 0)
    {
      m_lockObject = new object();

      // The dispatcher must exist and be running before StartConnecting, because socket callbacks
      // are queued onto it. It serializes them with sends.
      m_messageDispatcher = new MessageDispatcher(GetType().Name + "_MessageDispatcher");
      m_messageDispatcher.Start();

      m_remoteEndPoint        = remoteEndPoint;
      m_timeout               = timeout;
      m_connectionInProgress  = false; 
      m_sendInProgress        = false;
      m_outboundData          = new Queue<byte[]>();
      m_outboundQueueLimit    = outboundQueueLimit;
      m_clientSocket          = null;
      m_idleTimer             = null;
      
      // A timeout of 0 or less means no idle timer. The start and stop helpers then do nothing.
      if(m_timeout > 0)
      {
        m_idleTimer = new Timer(m_timeout);
        m_idleTimer.Elapsed += new ElapsedEventHandler(IdleTimerExpired);
      }

      m_retryConnectTimer = null;

      // Connecting starts here, before any derived constructor body has run. The derived handlers
      // can be queued while the derived object is still being constructed.
      StartConnecting();
    }


    //*************************************************************************
    // ~TcpClientConnection()
    // Class destructor.
    //*************************************************************************
    ~TcpClientConnection()
    {
      Dispose();
    }


    //*************************************************************************
    // Dispose()
    // Closes the socket and frees the resources.
    //*************************************************************************
    public void Dispose()
    {
      // Close comes first so the socket is shut and the flags reset before the socket and
      // dispatcher are released.
      Close();

      // A reconnect pending from a remote close or ReConnect is stopped too; one that still fires
      // finds the dispatcher gone and builds no socket.
      StopRetryConnectTimer();

      if(m_clientSocket != null)
      {
        m_clientSocket.Dispose();
        m_clientSocket = null;
      }

      if(m_messageDispatcher != null)
      {
        m_messageDispatcher.Stop();
        m_messageDispatcher = null;
      }
    }

    //*************************************************************************
    // UseNagleAlgorithm()
    // Toggles the nagle algorithm.
    //*************************************************************************
    public void UseNagleAlgorithm(bool useNagle)
    {
      // Needs an existing socket object. It is null after ReConnect until the retry connects, and
      // after Dispose.
      m_clientSocket.UseNagleAlgorithm(useNagle);
    }
    
    //*************************************************************************
    // UseTpkt()
    // Toggles the use of TPKT headers on messages.
    //*************************************************************************
    public void UseTpkt(bool useTpkt)
    {
      // Same precondition as UseNagleAlgorithm: a socket object must exist.
      m_clientSocket.UseTpkt(useTpkt);
    }


    //*************************************************************************
    // Send()
    // This method sends data to the socket, reconnecting the socket if necessary.
    // If data is already being sent, the new data will be queued to be sent when
    // the current data has been fully sent. This method is called by the application.
    //*************************************************************************
    public void Send(byte[] data)
    {
      if(m_clientSocket == null && m_messageDispatcher != null)
      {
        // The socket is null after ReConnect or Dispose. After ReConnect this begins a new
        // connect, and the message below waits in the queue until it completes; after Dispose
        // nothing is connected.
        StartConnecting(); // try to reconnect
      }

      // Null or empty data is ignored. Data is only queued while the dispatcher exists, so after
      // Dispose it is not queued.
      if(m_messageDispatcher != null && data != null && data.Length > 0)
      {
        // coordinate with other threads (and do it right away with the message dispatcher thread)
        m_messageDispatcher.QueueDeferredFunctionCall(new MessageDispatcher.MessageDispatcherCallBack(TcpClientConnection_DeferredSend), data, null);
      }
    }

    
    //*************************************************************************
    // Close()
    // Stops the idle timer, resets the state flags and closes the socket.
    //*************************************************************************
    public virtual void Close()
    {
      lock(m_lockObject)
      {
        StopIdleTimer();
        m_sendInProgress       = false;
        m_connectionInProgress = false;

        // close the socket to abort any current receive and prevent new reception
        if(m_clientSocket != null)
        {
          // The socket object and the outbound queue are kept. A later connect reuses the socket
          // and sends what is still queued.
          m_clientSocket.Close();
        }    
      }
    }


    //*************************************************************************
    // ReConnect()
    // Closes and releases the socket and retries the connection later.
    //*************************************************************************
    public void ReConnect()
    {
      // Locked like the sends on the dispatcher thread, so none of them uses the socket as it goes.
      lock(m_lockObject)
      {
        if(m_clientSocket != null)
        {
          // Close comes before Dispose, and the field is cleared so StartConnecting builds a fresh
          // socket when the retry timer fires.
          m_clientSocket.Close();
          m_clientSocket.Dispose();
          m_clientSocket = null;
        }
      }

      StartRetryConnectTimer(); // retry in one second
    }
    
    //*************************************************************************
    // IsConnected()
    // Returns true if the client socket exists and is connected.
    //*************************************************************************
    public Boolean IsConnected()
    {
      if(m_clientSocket != null)
      {
        return m_clientSocket.IsConnected();
      }
      return false;
    }
    

    //*************************************************************************
    // StartConnecting()
    // Connects to the remote endpoint.
    //*************************************************************************
    private void StartConnecting()
    {
      lock(m_lockObject)
      {
        // Created lazily. The socket is null after ReConnect or Dispose, and is otherwise reused
        // for the new attempt.
        if(m_clientSocket == null)
        {
          m_clientSocket = new TcpConnectionClientSocket(this);
        }

        // The guard keeps a second StartAsyncConnect from starting while one is pending. The flag
        // goes back to false when the attempt completes, fails to start, or the connection closes.
        if(!m_connectionInProgress)
        {
          m_connectionInProgress = true; // don't set true until we start connecting

          try
          {
            m_clientSocket.StartAsyncConnect(m_remoteEndPoint);
          }
          catch(Exception e)
          {
            Logger.GetInstance().Error("Exception: TcpClientConnection.StartConnecting(): " + e.ToString());
            // Reset so a later Send or retry timer can try again. Otherwise the connection could
            // never be attempted again.
            m_connectionInProgress = false;
          }
        }
      }
    }


    //*************************************************************************
    // SendSomeOutboundData()
    // Sends the next outbound message, if any.
    // Returns false, if there was nothing to send.
    //*************************************************************************
    private bool SendSomeOutboundData()
    {
      lock(m_lockObject)
      {
        bool moreData = m_outboundData.Count > 0;

        // if there's data to be sent and no connection or other send in progress,
        if(moreData && !m_connectionInProgress && !m_sendInProgress && (m_clientSocket != null) && m_clientSocket.IsConnected())
        {
          try
          {
            // The message leaves the queue once the send has started, so it is not sent again on
            // the next completion, and a send that fails to start keeps it for the next attempt.
            byte[] dataToSend = m_outboundData.Peek();

            // don't set true until we start transmitting just in case an error occurred.
            m_sendInProgress = true;

            m_clientSocket.StartAsyncSend(dataToSend); // start the next send
            m_outboundData.Dequeue();
          }
          catch(Exception e)
          {
            Logger.GetInstance().Error("Exception: TcpClientConnection.SendSomeOutboundData(): " + e.ToString());
            // No send is running, so the next completion or connect can send again.
            m_sendInProgress = false;
          }

          // Restarted on every send attempt that passed the checks above. In this class nothing
          // else restarts it, so incoming data alone does not keep the connection open.
          StartIdleTimer();
        }
        // This is computed before the dequeue, so it is true whenever the queue was non-empty on
        // entry, even if nothing could be sent because a connect or send was still busy. Only an
        // empty queue returns false.
        return moreData;
      }
    }

    //*************************************************************************
    // StartIdleTimer()
    // Restarts the idle timer
    //*************************************************************************
    private void StartIdleTimer()
    {
      if(m_idleTimer != null)
      {
        // Stop followed by Start restarts the full interval instead of continuing the old
        // countdown.
        m_idleTimer.Stop();
        m_idleTimer.Start();
      }
    }


    //*************************************************************************
    // StopIdleTimer()
    // Stops the idle timer
    //*************************************************************************
    private void StopIdleTimer()
    {
      if(m_idleTimer != null)
      {
        m_idleTimer.Stop();
      }
    }
    

    //*************************************************************************
    // IdleTimerExpired()
    // Closes and disposes the connection when there was no traffic for the
    // idle timeout.
    //*************************************************************************
    private void IdleTimerExpired(System.Object sender, EventArgs e)
    {
      lock(m_lockObject)
      {
        Close();
        // Closes the socket, releases it and stops the dispatcher. Idle expiry ends the whole
        // connection, not just the socket.
        Dispose();
      }
    }


    //*************************************************************************
    // StartRetryConnectTimer()
    // Restarts the retry connect timer
    //*************************************************************************
    private void StartRetryConnectTimer()
    {
      if(m_retryConnectTimer == null)
      {
        // Created once on first use and reused afterwards.
        m_retryConnectTimer = new Timer(1000); // try one more time after 1 second.
        m_retryConnectTimer.Elapsed += new ElapsedEventHandler(RetryConnectTimerExpired);
        m_retryConnectTimer.Start();
      }
      else
      {
        // Restarting an existing retry timer pushes the attempt back to a full second from now.
        // Repeated calls do not stack attempts.
        m_retryConnectTimer.Stop();
        m_retryConnectTimer.Start();
      }
    }


    //*************************************************************************
    // StopRetryConnectTimer()
    // Stops the retry connect timer
    //*************************************************************************
    private void StopRetryConnectTimer()
    {
      if(m_retryConnectTimer != null)
      {
        m_retryConnectTimer.Stop();
      }
    }
    
    
    //*************************************************************************
    // RetryConnectTimerExpired()
    // try to reconnect.
    //*************************************************************************
    private void RetryConnectTimerExpired(System.Object sender, EventArgs e)
    {
      // System.Timers.Timer repeats by default. Stopping it first means one expiry gives one
      // connect attempt.
      StopRetryConnectTimer();
      if(m_messageDispatcher != null)
      {
        StartConnecting(); // try to reconnect
      }
    }
    

    //*************************************************************************
    // TcpClientConnection_DeferredSend()
    // Called by the message dispatcher. Called when the application has data
    // to send over the TCP connection. Queues any unsent bytes and sends any
    // queued bytes.
    //*************************************************************************
    private void TcpClientConnection_DeferredSend(Object param1, Object param2)
    {
      // first parameter is the data to be sent
      byte[] data = (byte[])param1; // first parameter is the buffer of bytes to send.

      if(data != null)
      {
        // lock data structures
        lock(m_lockObject)
        {
          // if the queue is full, remove the oldest message
          while(m_outboundData.Count >= m_outboundQueueLimit)
          {
            m_outboundData.Dequeue();
          }

          // queue the new message
          m_outboundData.Enqueue(data);

          // if the client socket is valid and not busy sending, send some of the queued data
          if((m_clientSocket != null) && m_clientSocket.IsConnected())
          {
            // if nothing was sent, it's because we're still sending previously queued data.
            SendSomeOutboundData(); // send the data

          }
        }
      }
    }
    
    //*************************************************************************
    // TcpClientConnection_MessageDispatcherCallback_HandleOutgoingConnectCompletion()
    // Called by the TcpClientConnection.HandleOutgoingConnectCompletion() to
    // coordinate the call with data access.
    //*************************************************************************
    private void TcpClientConnection_MessageDispatcherCallback_HandleOutgoingConnectCompletion(Object param1, Object param2)
    {
      // lock data structures first
      lock (m_lockObject)
      {
        // Cleared before sending because SendSomeOutboundData sends nothing while a connect is
        // marked in progress. Messages queued during the connect go out here.
        m_connectionInProgress = false; // allow applications to send messages.

        // if connection succeeded, try to some queued messages
        if((bool) param1)
        {
          SendSomeOutboundData(); // try to send some queued data
        }
        else // the connection timed out. Try again.
        {
          // A failed connect is retried after one second. This repeats until a connect succeeds.
          StartRetryConnectTimer(); // try again
        }
      }
      // Called outside the lock, after the flags and the retry timer have been updated, so the
      // derived class sees the settled state.
      HandleOutgoingConnectCompletion((bool) param1); // param1 is connection true if connection successful
    }

    //*************************************************************************
    // TcpClientConnection_MessageDispatcherCallback_HandleSendCompletion()
    // Called by the TcpClientConnection.HandleSendCompletion() to
    // coordinate the call with data access.
    //*************************************************************************
    private void TcpClientConnection_MessageDispatcherCallback_HandleSendCompletion(Object param1, Object param2)
    {
      // first parameter is the number of bytes sent.
      int bytesSent = (int)param1;
      // This must be cleared before SendSomeOutboundData, which refuses to start while a send is
      // marked in progress. Otherwise the queue would stall after the first message.
      m_sendInProgress = false; // we're not sending anymore.
      
      // Runs once per completed message. The derived handler hears only the completion that finds
      // the queue empty. With three queued messages, only the third completion reaches it, and
      // bytesSent is that last message's count.
      if(!SendSomeOutboundData()) // send more data if there is any
      {
        HandleSendCompletion(bytesSent);      // notify the application that all queued data has been sent
      }
    }

    //*************************************************************************
    // TcpClientConnection_MessageDispatcherCallback_HandleIncomingData()
    // Called by the TcpClientConnection.HandleIncomingData() to
    // coordinate the call with data access.
    //*************************************************************************
    private void TcpClientConnection_MessageDispatcherCallback_HandleIncomingData(Object param1, Object param2)
    {
      // first parameter is the buffer of bytes for the reply
      byte[] data = (byte[])param1;

      // second parameter is the Ipaddress and port of the sender of this data
      IPEndPoint sender = (IPEndPoint)param2;

      // The sender endpoint is not passed on. Derived classes get only the bytes, on the
      // dispatcher thread.
      HandleIncomingData(data);
    }


    //*************************************************************************
    // TcpClientConnection_MessageDispatcherCallback_HandleRemoteClose()
    // Called by the TcpClientConnection.HandleRemoteClose() to
    // coordinate the call with data access.
    //*************************************************************************
    private void TcpClientConnection_MessageDispatcherCallback_HandleRemoteClose(Object param1, Object param2)
    {
      // lock data structures
      lock(m_lockObject)
      {
        // Both flags are cleared so that StartConnecting will start a new attempt and
        // SendSomeOutboundData will not wait on a send that will never complete. The socket object
        // is kept and reused by the next connect.
        m_sendInProgress = false;
        m_connectionInProgress = false;
      }
      HandleRemoteClose();

      // A remote close always schedules a reconnect one second later. Queued outbound messages
      // stay in the queue for the new connection.
      StartRetryConnectTimer(); // try again
    }



    //*************************************************************************
    // class TcpConnectionClientSocket
    // This nested class is derived from an asynchronous TCP socket. It is
    // created in TcpClientConnection. m_tcpClientConnection contains a
    // pointer to the parent object.
    //*************************************************************************
    private class TcpConnectionClientSocket : AsyncTcpClientSocket
    {
      /// <summary>
      /// Back reference used to route each socket callback to the matching handler of the owning
      /// connection through the dispatcher.
      /// </summary>
      private TcpClientConnection m_tcpClientConnection;

      //-------------------------------------------------------------------------
      // TcpConnectionClientSocket()
      // Nested class constructor.
      //-------------------------------------------------------------------------
      public TcpConnectionClientSocket(TcpClientConnection tcpClientConnection)
      {
        m_tcpClientConnection = tcpClientConnection;
      }

      //********************************************************************************************
      // The following methods all get called by the client socket. They need to queue the message
      // for the message dispatcher to ensure that Close is synchronized and call the containing
      // object's same named methods with necessary interface details removed.
      //********************************************************************************************

      //-------------------------------------------------------------------------
      // HandleOutgoingConnectCompletion()
      // Must be implemented by derived classes.
      // Called when a Connect() operation completes successfully or not.
      //-------------------------------------------------------------------------
      protected override void HandleOutgoingConnectCompletion(bool connected)
      {
        // If the client needs to queue the messages to ensure thread synchronization,
        if(m_messageDispatcher != null)
        {
          // queue the actual process of handling the event
          m_messageDispatcher.QueueDeferredFunctionCall(
            new MessageDispatcher.MessageDispatcherCallBack(m_tcpClientConnection.TcpClientConnection_MessageDispatcherCallback_HandleOutgoingConnectCompletion),
            connected, // param1
            null);     // param2
        }
      }


      //-------------------------------------------------------------------------
      // HandleSendCompletion()
      // Must be implemented by derived classes.
      // Called when a Send() operation completes, either successfully or not
      //-------------------------------------------------------------------------
      protected override void HandleSendCompletion(int bytesSent)
      {
        // If the client needs to queue the messages to ensure thread synchronization,
        if(m_messageDispatcher != null)
        {
          // queue the actual process of handling the event
          m_messageDispatcher.QueueDeferredFunctionCall(
            new MessageDispatcher.MessageDispatcherCallBack(m_tcpClientConnection.TcpClientConnection_MessageDispatcherCallback_HandleSendCompletion),
            bytesSent, // param1
            null);     // param2
        }
      }


      //-------------------------------------------------------------------------
      // HandleIncomingData()
      // Must be implemented by derived classes.
      // Called when a Receive() operation completes with data.
      //-------------------------------------------------------------------------
      protected override void HandleIncomingData(byte[] data, IPEndPoint sender)
      {
        // If the client needs to queue the messages to ensure thread synchronization,
        if(m_messageDispatcher != null)
        {
          // queue the actual process of handling the event
          m_messageDispatcher.QueueDeferredFunctionCall(
            new MessageDispatcher.MessageDispatcherCallBack(m_tcpClientConnection.TcpClientConnection_MessageDispatcherCallback_HandleIncomingData),
            data,   // param1
            sender);// param2
        }
      }


      //-------------------------------------------------------------------------
      // HandleRemoteClose()
      // Must be implemented by derived classes.
      // Called when a receive operation returns no bytes.
      //-------------------------------------------------------------------------
      protected override void HandleRemoteClose()
      {
        // If the client needs to queue the messages to ensure thread synchronization,
        if(m_messageDispatcher != null)
        {
          // queue the actual process of handling the event
          m_messageDispatcher.QueueDeferredFunctionCall(
            new MessageDispatcher.MessageDispatcherCallBack(m_tcpClientConnection.TcpClientConnection_MessageDispatcherCallback_HandleRemoteClose),
            null,  // param1
            null); // param2
        }
      }
    }  // end of TCP client connection nested class
  }
}    // end of namespace
