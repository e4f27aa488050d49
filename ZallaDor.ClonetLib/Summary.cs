/*
 * Holds send, receive and error counts, an error text and received messages; the constructor
 * creates the message list.
 */
using System;
using System.Collections;

namespace ZallaDor.ClonetLib
{
	public class Summary
	{
		public int m_SendValid;
		public int m_RcvValid;
		public int m_ErrorValid;
		public int m_ErrorCountValid;
		public int m_SendCount;
		public int m_RcvCount;
		public int m_ErrorCount;
		public String m_Error;
		public ArrayList m_ReceivedMessages;
		
		public Summary()
		{
			m_ReceivedMessages = new ArrayList();
		}
	}
}
