/*
 * Plain data holding one mail address and four flags; instances are kept in MailItemContainer.
 */
namespace ZallaDor.ClonetLib
{
	public class MailItem
	{
		public string m_Address;
		public bool m_OnSend;
		public bool m_OnRcv;
		public bool m_OnError;
		public bool m_OnMessage;
	}
}
