using System;

namespace ValnoZa.General
{
    /// <summary>
    /// Writes error messages to standard error. There is one instance, shared by every caller.
    /// </summary>
    public class Logger
    {
        private static Logger m_instance = null;
        private static readonly object m_lockObject = new object();

        public static Logger GetInstance()
        {
            lock (m_lockObject)
            {
                if (m_instance == null)
                {
                    m_instance = new Logger();
                }
                return m_instance;
            }
        }

        /// <summary>
        /// With no arguments the message is written as it is, because exception text may hold
        /// braces that string.Format would reject.
        /// </summary>
        public void Error(string message, params object[] args)
        {
            if (args != null && args.Length > 0)
            {
                message = string.Format(message, args);
            }
            Console.Error.WriteLine(message);
        }
    }
}
