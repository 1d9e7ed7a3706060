/*
 * Byte queue that keeps held bytes contiguous from index 0: appends go at m_writePos, growing the
 * array to exactly the needed size, and RemoveData shifts the remainder to the front.
 */
using System;

namespace ValnoZa.Communication
{
    public class DataFifo
    {
		private byte[] m_buffer;
		private int m_writePos;

		public DataFifo(int maxSize)
		{
			m_buffer = new byte[maxSize];
			m_writePos = 0;
		}
		public void Purge()
		{
			m_writePos = 0;
		}
		public void AppendData(byte[] newData)
		{
			if (newData.Length > m_buffer.Length - m_writePos)
			{
				// Example: 65530 bytes held in a 65536-byte array plus 10 new bytes give a
				// 65540-byte array.
				byte[] newBuffer = new byte[m_writePos + newData.Length];
				Buffer.BlockCopy(m_buffer, 0, newBuffer, 0, m_writePos);
				m_buffer = newBuffer;
			}
			Buffer.BlockCopy(newData, 0, m_buffer, m_writePos, newData.Length);
			m_writePos = m_writePos + newData.Length;
		}
		public byte[] GetData()
		{
            Byte[] retval = new byte[m_writePos];
            Buffer.BlockCopy(m_buffer, 0, retval, 0, m_writePos);
			return retval;
		}
		public void RemoveData(int numBytes)
		{
			// A request for more bytes than are held is ignored.
			if(numBytes <= m_writePos)
			{
				int newWritePos = m_writePos - numBytes;
				if (newWritePos > 0)
				{
					Buffer.BlockCopy(m_buffer, numBytes, m_buffer, 0, newWritePos);
				}
				m_writePos = newWritePos;
			}
		}
	} 
}
