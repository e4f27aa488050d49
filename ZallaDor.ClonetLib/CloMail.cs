/*
 * Sends e-mail notifications about an exchange run described by the engine's summary.
 * SendAllByFTPEngine checks that mailing is enabled and that the summary holds an error, sent
 * files, received files or operator messages, and only then calls SendAllMailThread. That method
 * loads SMTP settings from a semicolon-separated profile, walks the mail list, and sends each
 * recipient only the kinds of notice they subscribed to, attaching log or message files from the
 * configured directories. The engine must be assigned through the ClonetEngine property first.
 */
using System;
using System.IO;

namespace ZallaDor.ClonetLib {
	public class CloMail {
		/// <summary>
		/// Assigned only through the write-only ClonetEngine property; both mailing methods
		/// dereference it, so it must be set before either runs.
		/// </summary>
		ClonetEngine m_engine;

		public CloMail() {}

		public ClonetEngine ClonetEngine {
			set { m_engine = value; }
		}

		int SendAllMailThread() {
			string[] profile = m_engine.m_ConfigData.m_SMTP_ProfileName.Split(';');

			// The profile needs exactly six fields (server, port, sender, client name, auth flag,
			// user name); otherwise it returns 1 before any mail is sent or any message list is
			// cleared.
			if (profile.Length != 6)
				return 1;

			SMTP.ServerAddr = profile[0];
			SMTP.ServerPort = Convert.ToInt32(profile[1]);
			SMTP.FromAddr = profile[2];
			SMTP.ClientName = profile[3];

			// Only the exact text "1" enables authentication; "true" or " 1" leaves it off.
			if (profile[4] == "1")
				SMTP.UseAuth = true;
			else
				SMTP.UseAuth = false;

			SMTP.UserName = profile[5];
			SMTP.Password = m_engine.m_ConfigData.m_SMTP_ProfilePassword;

			System.DateTime dt = System.DateTime.Now;
			// Prefix shaped like [dd.MM.yyyy HH:mm:ss] with zero padding, shared by all four
			// message bodies.
			string datetime = string.Format("[{0:00}.{1:00}.{2:0000} {3:00}:{4:00}:{5:00}] ", dt.Day, dt.Month, dt.Year,
				dt.Hour, dt.Minute, dt.Second);

			string message1 = datetime + m_engine.m_Summary.m_Error;
			string message2 = datetime +
				"Byl(y) odeslán(y) soubor(y) na server. Jejich jména naleznete v přiloze této zprávy.";
			string message3 = datetime +
				"Byl(y) přijat(y) soubor(y) ze serveru. Jejich jména naleznete v příloze této zprávy.";
			string message4 = datetime +
				"Byla přijata zpráva od VAN operátora. Její obsah naleznete v přiloze této zprávy.";

			string subject;

			for (int i = 0; i < m_engine.m_ConfigData.m_MailList.Count; i++) {
				string message = "";
				MailItem mi = m_engine.m_ConfigData.m_MailList[i];

				if (m_engine.m_Summary.m_ErrorValid != 0 && mi.m_OnError) {
					subject = "CloNet: Zpráva o chybě";
					SMTP.SendMessage(mi.m_Address, subject, message1);
					message = "Odeslána zpráva o chybě na ";
					message += mi.m_Address;
					m_engine.SendMsgToLog(message);
				}

				if (m_engine.m_Summary.m_SendValid != 0 && mi.m_OnSend) {
					subject = "CloNet: Zpráva o odeslání souborů";
					string attach = m_engine.m_ConfigData.m_DefaultPath;
					attach += "send.log";
					SMTP.SendMessageAndAttachment(mi.m_Address, subject, message2, "Odeslane soubory.txt", attach);
					message = "Odeslána zpráva o odeslání souborů na ";
					message += mi.m_Address;
					m_engine.SendMsgToLog(message);
				}

				if (m_engine.m_Summary.m_RcvValid != 0 && mi.m_OnRcv) {
					subject = "CloNet: Zpráva o přijetí souborů";
					string attach = m_engine.m_ConfigData.m_DefaultPath;
					attach += "receive.log";
					SMTP.SendMessageAndAttachment(mi.m_Address, subject, message3, "Prijate soubory.txt", attach);
					message = "Odeslána zpráva o přijetí souboru na ";
					message += mi.m_Address;
					m_engine.SendMsgToLog(message);
				}

				if (m_engine.m_Summary.m_ReceivedMessages.Count != 0 && mi.m_OnMessage) {
					for (int j = 0; j < m_engine.m_Summary.m_ReceivedMessages.Count; j++) {
						string msg = (string) m_engine.m_Summary.m_ReceivedMessages[j];
						subject = "CloNet: Zpráva od VAN operátora";
						string attach;
						string name;

						// The warning message takes cloport.ini as its attachment and is skipped
						// when that file can't be read or begins with "* NONE *".
						if (msg == "warning.@@@") {
							attach = m_engine.m_ConfigData.m_DefaultPath;
							attach += "cloport.ini";
							name = "Upozorneni.txt";

							bool isvalid = true;

							string test = "";

							// ochrana proti: "* NONE *"
							StreamReader streamReader = null;
							try {
								streamReader = File.OpenText(attach);
								test = streamReader.ReadToEnd();
							}
							catch { isvalid = false; }
							finally {
								if (streamReader != null)
									streamReader.Close();
							}
							if (isvalid && test.StartsWith("* NONE *"))
								isvalid = false;

							if (isvalid)
								SMTP.SendMessageAndAttachment(mi.m_Address, subject, message4, name, attach);
						}
						else {
							attach = m_engine.m_ConfigData.m_MessageDir;
							attach += msg;
							name = msg;
							name += ".txt";
							SMTP.SendMessageAndAttachment(mi.m_Address, subject, message4, name, attach);
						}
					}
				}
			}

			// Cleared only after every recipient was processed, so later runs won't resend the
			// same operator messages.
			m_engine.m_Summary.m_ReceivedMessages.Clear();
			m_engine.SendMsgToLog("Odpojení od poštovního klienta");
			return 0;
		}

		public int SendAllByFTPEngine() {
			int retval = 0;

			// Sums the three flags and the message count; any nonzero part triggers sending, and 0
			// is returned either way.
			if (m_engine.m_ConfigData.m_MailStart) {
				retval += m_engine.m_Summary.m_ErrorValid;
				retval += m_engine.m_Summary.m_SendValid;
				retval += m_engine.m_Summary.m_RcvValid;
				retval += m_engine.m_Summary.m_ReceivedMessages.Count;

				if (retval != 0) {
					SendAllMailThread();
				}
			}

			return 0;
		}
	}
}
