/*
 * Sends one plain-text mail, or one mail with one attachment, per call over a raw SMTP TCP
 * connection. All connection state lives in static fields, so only one send can run at a time.
 * Each send runs Connect, reads the greeting, then Login (HELO, or EHLO plus AUTH LOGIN when
 * UseAuth is set), MAIL FROM, one RCPT TO per recipient, DATA, headers and body, and the
 * terminating dot line, then reads a final reply; Disconnect runs in finally. Each command's reply
 * is read before the next command, and WaitForResponse throws on codes above 354, so any rejection
 * aborts the send with ApplicationException.
 */
using System;
using System.Collections;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace ZallaDor.ClonetLib
{
	/// <summary>
	/// Parsed form of one reply line, filled by WaitForResponse(SMTPResponse). ContinueChar is the
	/// character after the code: '-' on every line of a multi-line reply except the last.
	/// </summary>
	public class SMTPResponse
	{
		public int Code;
		public bool HaveCode;
		public String Text;
		public char ContinueChar;
	}
	
	public class SMTP
	{
		
		/// <summary>
		/// Settings the caller must set before sending; they are read again on every send.
		/// </summary>
		public static String ClientName;
		public static String ServerAddr;
		public static int ServerPort;
		public static String FromAddr;
		public static String UserName;
		public static String Password;
		public static bool UseAuth;
		
		private static TcpClient m_client = null;
		private static NetworkStream m_stream = null;
		/// <summary>
		/// Holds one incoming line. WaitForLine writes into it from index 0, so a reply line must
		/// fit in 2048 bytes.
		/// </summary>
		private static byte[] m_buffer = new byte[2048];
		
		/// <summary>
		/// Holds the EHLO reply lines; it is refilled on each authenticated login.
		/// </summary>
		private static ArrayList m_extensions = new ArrayList();
		
		private static void Login()
		{
			if (UseAuth == false)
			{
				SendText("HELO " + ClientName, true);
				WaitForResponse();
				return;
			}
			
			SMTPResponse response = new SMTPResponse();
			
			SendText("EHLO " + ClientName, true);
			
			m_extensions.Clear();
			WaitForResponse(response);
			// Collects the EHLO lines. '250-SIZE' continues the loop; '250 AUTH LOGIN PLAIN'
			// stores 'AUTH LOGIN PLAIN' and stops it. An empty line (Text null) also ends the
			// loop.
			while (response.Text != null)
			{
				if (response.Code != 250)
					throw new ApplicationException("Neočekávaná odezva serveru");
				
				m_extensions.Add(response.Text);

				if (response.ContinueChar != '-')
					break;
				
				WaitForResponse(response);
			}
			
			bool hasLogin = false;
			// Only the first line starting with 'AUTH ' is checked; if that line does not list
			// LOGIN, the send fails at once.
			foreach (String item in m_extensions)
			{
				String s = item.ToUpper();
				if (s.StartsWith("AUTH "))
				{
					if (s.IndexOf("LOGIN") == -1)
						throw new ApplicationException("Server nepodporuje metodu přihlášení " + "LOGIN");
					hasLogin = true;
					break;
				}
			}
			if (hasLogin == false)
				throw new ApplicationException("Server nepodporuje metodu přihlášení " + "LOGIN");
			
			SendText("AUTH LOGIN", true);
			WaitForResponse(response);
			// The server must answer 334 with exactly the expected prompt text; any other reply
			// stops the exchange.
			if (response.Code != 334 || response.Text != "VXNlcm5hbWU6")
				throw new ApplicationException("Neočekávaná odezva serveru na AUTH LOGIN");
			
			byte[] buf = System.Text.Encoding.UTF8.GetBytes(UserName);
			// Credentials are sent base64-encoded with logLine false, so the log shows asterisks
			// instead of them.
			SendText(Convert.ToBase64String(buf, 0, buf.Length), true, false);
			
			WaitForResponse(response);
			if (response.Code != 334 || response.Text != "UGFzc3dvcmQ6")
				throw new ApplicationException("Neočekávaná odezva serveru na AUTH LOGIN " + "(username)");
			
			buf = System.Text.Encoding.UTF8.GetBytes(Password);
			SendText(Convert.ToBase64String(buf, 0, buf.Length), true, false);
			
			WaitForResponse(response);
			// Only 235 is accepted as successful authentication.
			if (response.Code != 235)
				throw new ApplicationException("Neproběhla autentizace uživatele");
		}

		/// <summary>
		/// Splits on ';' and trims each part: 'a@x; b@y' becomes 'a@x' and 'b@y'. A trailing ';'
		/// yields an empty recipient, which is still sent.
		/// </summary>
		public static void SetRecipients(String to)
		{
			String[] list = to.Split(new Char[] {';'});
			ArrayList recips = new ArrayList();
			
			foreach (String s in list)
				recips.Add(s.Trim());
			
			SetRecipients(recips);
		}
		
		public static void SetRecipients(ArrayList list)
		{
			foreach (String s in list)
			{
				// Addresses are sent exactly as given. Each RCPT reply is checked, so one rejected
				// address aborts the whole send.
				SendText(String.Format("RCPT TO:{0}", s), true);
				WaitForResponse();
			}
		}
		
		/// <summary>
		/// to must be an ArrayList of strings or a ';'-separated string. Any other type throws
		/// after MAIL FROM has been sent, and the finally block still disconnects.
		/// </summary>
		public static void SendMessage(Object to, String subject, String text)
		{
			try
			{
				if (!Connect())
					throw new ApplicationException(String.Format("Nelze se připojit k poštovnímu serveru {0}:{1}", ServerAddr, ServerPort));
				// Reads the server greeting before sending any command.
				WaitForResponse();
				Login();
				
				SendText(String.Format("MAIL FROM:{0}", FromAddr), true);
				WaitForResponse();
				
				if (to is ArrayList) SetRecipients((ArrayList)to);
				else if (to is String) SetRecipients((String)to);
				else throw new ApplicationException("Ve volání byl předán nesprávný objekt");
				
				SendText("DATA", true);
				WaitForResponse();

				SendText(String.Format("From: {0}", FromAddr), true);
				// An ArrayList is joined with ', ' for the header; a string is written as passed,
				// ';' separators included.
				SendText(String.Format("To: {0}", to is ArrayList ? String.Join(", ", ((ArrayList)to).ToArray()) : to), true);
				// Encodes the subject as a UTF-8 base64 encoded-word, so non-ASCII text can travel
				// in the header.
				SendText(String.Format("Subject: =?utf-8?B?{0}?=", Convert.ToBase64String(Encoding.UTF8.GetBytes(subject))), true);
				
				DateTime now = DateTime.Now;
				// The 'r' format prints RFC 1123 text with a literal 'GMT', so the time is
				// converted to UTC first to make that suffix true.
				SendText(String.Format("Date: {0:r}", now.ToUniversalTime()), true);
				SendText("MIME-Version: 1.0", true);
				SendText("Content-Type: text/plain; charset=utf-8", true);
				SendText("Content-Transfer-Encoding: 8bit", true);

				// A blank line ends the headers.
				SendText("", true);
				// Dot-stuffing: a line starting with '.' gets a second dot, so 'a\n.b' is sent as
				// 'a\n..b' and cannot end DATA early. The body is sent without CRLF because the
				// terminator below begins with one.
				SendText((text.StartsWith(".") ? "." : "") + text.Replace("\n.", "\n.."), false);
				
				// Ends DATA; the reply read after it tells whether the server accepted the
				// message.
				SendText("\r\n.\r\n", false);
				
				WaitForResponse();
			}
			catch(Exception e)
			{
				throw e;
			}
			finally
			{
				Disconnect();
			}
		}
		
		/// <summary>
		/// Runs the same exchange as SendMessage, but sends a multipart/mixed message with a base64
		/// text part and the whole file att_filename as a base64 attachment named att_name.
		/// </summary>
		public static void SendMessageAndAttachment(Object to, String subject, String text, 
			String att_name, String att_filename)
		{
			try
			{
				if (!Connect())
					throw new ApplicationException(String.Format("Nelze se připojit k poštovnímu serveru {0}:{1}", ServerAddr, ServerPort));
				WaitForResponse();
				Login();
				
				SendText(String.Format("MAIL FROM:{0}", FromAddr), true);
				WaitForResponse();
				
				if (to is ArrayList) SetRecipients((ArrayList)to);
				else if (to is String) SetRecipients((String)to);
				else throw new ApplicationException("Ve volání byl předán nesprávný objekt");
				
				SendText("DATA", true);
				WaitForResponse();

				SendText(String.Format("From: {0}", FromAddr), true);
				SendText(String.Format("To: {0}", to is ArrayList ? String.Join(", ", ((ArrayList)to).ToArray()) : to), true);
				SendText(String.Format("Subject: =?utf-8?B?{0}?=", Convert.ToBase64String(Encoding.UTF8.GetBytes(subject))), true);
				
				DateTime now = DateTime.Now;
				SendText(String.Format("Date: {0:r}", now.ToUniversalTime()), true);

				SendText("MIME-Version: 1.0", true);
				// Parts are separated by '--' followed by the boundary value, which is why the
				// separator lines below carry two more dashes than this parameter.
				SendText("Content-Type: multipart/mixed;\r\n" + 
						"\tboundary=\"----=_NextPart_000_003F_01C52C77.5B4C13D0\"", true);
				SendText("", true);
				SendText("This is a multi-part message in MIME format.", true);
				SendText("", true);
				SendText("------=_NextPart_000_003F_01C52C77.5B4C13D0", true);
				SendText("Content-Type: text/plain; charset=utf-8", true);
				SendText("Content-Transfer-Encoding: base64", true);
				SendText("", true);
				
				byte[] buf_text = System.Text.Encoding.UTF8.GetBytes(text);
				// InsertLineBreaks splits the base64 output into 76-character lines. Base64 never
				// contains '.', so this message needs no dot-stuffing.
				SendText(Convert.ToBase64String(buf_text, 0, buf_text.Length, Base64FormattingOptions.InsertLineBreaks), true);
				SendText("", true);
				
				SendText("------=_NextPart_000_003F_01C52C77.5B4C13D0", true);
				SendText("Content-Type: text/html;\r\n\tname=\"" + att_name + "\"", true);
				SendText("Content-Transfer-Encoding: base64", true);
				SendText("Content-Disposition: attachment; filename=\"" + att_name + "\"", true);
				SendText("", true);
				
				// Reads the entire attachment into memory before sending it.
				FileStream file = File.OpenRead(att_filename);
				byte[] buf = new byte[file.Length];
				file.Read(buf, 0, (int)file.Length);
				file.Close();
				file = null;
				SendText(Convert.ToBase64String(buf, 0, buf.Length, Base64FormattingOptions.InsertLineBreaks), true);
				SendText("", true);

				// The closing delimiter ends with an extra '--' and is sent without CRLF, because
				// the terminator supplies it.
				SendText("------=_NextPart_000_003F_01C52C77.5B4C13D0--", false);
				
				SendText("\r\n.\r\n", false);
				
				WaitForResponse();
			}
			catch(Exception e)
			{
				throw e;
			}
			finally
			{
				Disconnect();
			}
		}

		/// <summary>
		/// Reads one single-line reply. '250 OK' returns 'OK', '354 Start input' passes, and '550
		/// No such user' throws with the reason. A line such as '250-SIZE' has no space at index 3
		/// and throws as malformed.
		/// </summary>
		private static String WaitForResponse()
		{
			String line = WaitForLine();
			Logger.Log("<" + line);
			
			line = line.Trim();
			int spacepos = line.IndexOf(' ');
			
			String reason = "";
			if (spacepos != -1)
				reason = line.Substring(spacepos + 1);
			
			if (spacepos == 3) {
				int code;
				
				try
				{
					code = Convert.ToInt32(line.Substring(0, 3));
				}
				catch
				{
					throw new ApplicationException("Nesprávný formát odezvy při odesílání pošty");
				}
				
				// Codes up to 354 count as success here, which covers 2xx replies and the 334 and
				// 354 intermediate replies.
				if (code > 354)
					throw new ApplicationException(
						String.Format("Chyba při odesílání pošty: {0}", reason));
				return reason;
			}

			throw new ApplicationException("Nesprávná odezva při odesílání pošty");
		}

		/// <summary>
		/// Fills response instead of throwing on error codes; the caller decides which codes are
		/// acceptable.
		/// </summary>
		private static void WaitForResponse(SMTPResponse response)
		{
			String line = WaitForLine();
			Logger.Log("<" + line);
			
			line = line.Trim();
			
			// An empty line means no more text; Login's loop stops when Text is null.
			if (line == "") {
				response.HaveCode = false;
				response.Code = 0;
				response.Text = null;
				return;
			}

			// Too short to hold a code plus a separator, so Text keeps the raw line and Code is 0.
			if (line.Length < 4) {
				response.HaveCode = false;
				response.Code = 0;
				response.Text = line;
				return;
			}

			response.ContinueChar = line[3];
			
			int code;
			try
			{
				code = Convert.ToInt32(line.Substring(0, 3));
			}
			catch
			{
				throw new ApplicationException("Nesprávný formát odezvy při odesílání pošty");
			}

			response.HaveCode = true;
			response.Code = code;
			// Text is everything after the separator: '250-PIPELINING' gives Code 250,
			// ContinueChar '-' and Text 'PIPELINING'.
			response.Text = line.Substring(4);
		}

		/// <summary>
		/// Reads one byte at a time up to and including LF, or until the stream ends, and returns
		/// the bytes as ASCII with CR and LF removed. A closed connection yields whatever was read,
		/// possibly an empty string.
		/// </summary>
		private static String WaitForLine()
		{
			int len = 0;
			int ch = 0;
			
			while((ch = m_stream.ReadByte()) != -1)
			{
				m_buffer[len++] = (byte)ch;
				
				if (ch == '\n')
					break;
			}

			return Encoding.ASCII.GetString(m_buffer, 0, len).Replace("\r", "").Replace("\n", "");
		}
		
		/// <summary>
		/// Writes the line as UTF-8, then CRLF when sendCRLF is true; logLine false masks the
		/// logged text.
		/// </summary>
		private static void SendText(String line, bool sendCRLF, bool logLine = true)
		{
			Logger.Log(logLine ? ">" + line : ">********");
			
			byte[] buffer = Encoding.UTF8.GetBytes(line);
			
			m_stream.Write(buffer, 0, buffer.Length);
			
			if (sendCRLF) {
				m_stream.WriteByte((byte)'\r');
				m_stream.WriteByte((byte)'\n');
			}
		}

		/// <summary>
		/// Returns false instead of throwing and closes a partly created client; SendMessage turns
		/// false into an ApplicationException.
		/// </summary>
		private static bool Connect()
		{
			try
			{
				m_client = new TcpClient(ServerAddr, ServerPort);
				m_stream = m_client.GetStream();
			}
			catch
			{
				if (m_client != null) {
					m_client.Close();
					m_client = null;
				}
				return false;
			}
			return true;
		}
		
		/// <summary>
		/// Closes and clears the stream and the client, skipping whichever is already null, so it
		/// also works after a failed Connect.
		/// </summary>
		private static void Disconnect()
		{
			if (m_stream != null) {
				m_stream.Close();
				m_stream = null;
			}
			if (m_client != null) {
				m_client.Close();
				m_client = null;
			}
		}
	}
}
