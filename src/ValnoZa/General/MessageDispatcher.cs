using System;
using System.Collections.Generic;
using System.Threading;

namespace ValnoZa.General
{
    /// <summary>
    /// Runs queued callbacks one at a time, in queue order, on a single background thread.
    /// </summary>
    public class MessageDispatcher
    {
        public delegate void MessageDispatcherCallBack(object param1, object param2);

        private class DeferredFunctionCall
        {
            public MessageDispatcherCallBack CallBack { get; set; }
            public object Param1 { get; set; }
            public object Param2 { get; set; }

        }
        private string m_name;
        private Queue<object> m_messageQueue;
        private AutoResetEvent m_messageQueuedEvent;
        private Thread m_thread = null;
        private Boolean m_runThread;

        public MessageDispatcher(string name)
        {
            m_name = name;
            m_messageQueue = new Queue<object>();
            m_messageQueuedEvent = new AutoResetEvent(false);
             m_runThread = false;
        }

        public void Start()
        {
            // Set before the thread starts, so a Stop that comes before the thread runs is kept.
            m_runThread = true;
            m_thread = new Thread(DispatcherThreadLoop);
            m_thread.Name = m_name;
            // Background, so the thread does not keep the process alive.
            m_thread.IsBackground = true;
            m_thread.Start();
        }

        public void Stop()
        {
            // Set wakes a loop blocked in WaitOne so it sees the cleared flag, or that it is no longer
            // the dispatcher's thread after a new Start. A callback already running finishes first.
            m_runThread = false;
            m_messageQueuedEvent.Set();
            m_thread = null;
        }

        public void QueueMessage(object message)
        {
            lock (m_messageQueue)
            {
                m_messageQueue.Enqueue(message);
            }
             // Signalled after the lock is released. AutoResetEvent holds one signal until a
             // waiter takes it, so an enqueue just before WaitOne is not missed.
             m_messageQueuedEvent.Set();
        }
        public void QueueDeferredFunctionCall(MessageDispatcherCallBack callBack, object param1 = null, object param2 = null)
        {
            DeferredFunctionCall deferredFunctionCall = new DeferredFunctionCall()
            {
                CallBack = callBack,
                Param1 = param1,
                Param2 = param2
            };
            QueueMessage(deferredFunctionCall);
        }

        private void HandleMessage(object messageParam)
        {
            if (messageParam != null)
            {
                // Only DeferredFunctionCall objects are run; any other queued object is dropped.
                DeferredFunctionCall deferredFunctionCall = messageParam as DeferredFunctionCall;
                if (deferredFunctionCall != null && deferredFunctionCall.CallBack != null)
                {
                    deferredFunctionCall.CallBack(deferredFunctionCall.Param1, deferredFunctionCall.Param2);
                }
            }
        }

        private void DispatcherThreadLoop()
        {
            // A thread left over from before a Stop and a new Start ends, so only one runs callbacks.
            while (m_runThread && m_thread == Thread.CurrentThread)
            {
                Boolean mqEmpty = true;
                lock (m_messageQueue)
                {
                    mqEmpty = m_messageQueue.Count == 0;
                }

                if (!mqEmpty)
                {
                    object message = null;
                    lock (m_messageQueue)
                    {
                        message = m_messageQueue.Dequeue();
                    }
                    if (message != null)
                    {
                        HandleMessage(message);
                    }
                }
                else
                {
                    // Blocks until the next enqueue or Stop. One signal may cover several queued
                    // items, since the loop drains the queue before waiting again.
                    m_messageQueuedEvent.WaitOne(); 
                }
            }
        }
    }
}
