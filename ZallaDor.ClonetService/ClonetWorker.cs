/*
 * Runs the transfer service. Init loads the JSON settings, copies the proxy and mail values into
 * the engine's configuration, and can start the scheduler before it opens the OWIN web API. Run
 * then checks every 500 ms whether an automatic transfer is due and falls in working time.
 * TransferNow runs one transfer at a time under a lock: it clears the engine's session logs, runs
 * the optional before and after programs around the engine call, and stores a Transmission built
 * from the logs and the engine summary. Init must come before Run, because Run reads ServerConfig.
 * Cleanup sets the stop event that ends Run's loop.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Owin.Hosting;
using Newtonsoft.Json;
using ZallaDor.Clonet.DomainClasses;
using ZallaDor.ClonetLib;
using ZallaDor.ClonetService.Service;
using ZallaDor.ClonetService.WebApi.models;

namespace ZallaDor.ClonetService {
	public class ClonetWorker : ISimpleServiceWorker {
		/// <summary>
		/// Init sets this to the running instance, and it stays null until then.
		/// </summary>
		public static ClonetWorker SelfReference;
		public static NLog.Logger _Logger = NLog.LogManager.GetCurrentClassLogger();

		public const string SettingsFileName = "ClonetSettings.json";

		private ClonetEngine m_Engine;
		private IDisposable m_WebApp;
		/// <summary>
		/// Cleanup sets this event. Run's loop waits on it with a 500 ms timeout, so the loop
		/// notices the stop within about half a second unless a transfer is running.
		/// </summary>
		private readonly ManualResetEvent m_StopEvent = new ManualResetEvent(false);
		/// <summary>
		/// Makes TransferNow calls run one after another, so a scheduled transfer and one requested
		/// through the API never overlap. A second caller waits rather than skipping.
		/// </summary>
		private readonly object m_TransferLock = new object();
		private bool m_TransfersOn;
		/// <summary>
		/// True only while TransferNow holds the lock; CommunicationModule reports its negation as
		/// CanTransfer.
		/// </summary>
		private bool m_TransferRunning;
		/// <summary>
		/// Due time of the next automatic transfer. StartTransfers sets it, and Run moves it
		/// forward before each attempt.
		/// </summary>
		private DateTime m_NextTransfer;
		private DateTime? m_StartDate;
		private DateTime? m_StopDate;
		private DateTime? m_LastConnection;

		public SettingsData ServerConfig { get; private set; }

		/// <summary>
		/// Resolved against the application base directory, so the location does not depend on the
		/// process's current directory.
		/// </summary>
		private static string SettingsFilePath {
			get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SettingsFileName); }
		}

		public void Init() {
			SelfReference = this;
			_Logger.Info("Spouštění služby Clonet");

			// The default object stays in place when the file is missing or deserialization
			// throws. If DecryptData throws instead, the deserialized object is kept.
			ServerConfig = new SettingsData();
			if (File.Exists(SettingsFilePath)) {
				try {
					ServerConfig = JsonConvert.DeserializeObject<SettingsData>(File.ReadAllText(SettingsFilePath));
					ServerConfig.DecryptData();
				} catch (Exception ex) {
					_Logger.Error(String.Format("Nastavení nelze načíst: {0}", ex));
				}
			}

			m_Engine = new ClonetEngine();
			// A failed engine init is only logged, and start-up continues.
			if (!m_Engine.Init()) {
				_Logger.Error("Inicializace přenosového modulu selhala");
			}
			// Must follow the engine's creation, because ApplySettings writes into
			// m_Engine.m_ConfigData.
			ApplySettings();
			if (ServerConfig.Communication.AutoStart) {
				StartTransfers();
			}

			string url = ConfigurationManager.AppSettings["WebApiUrl"];
			m_WebApp = WebApp.Start<WebApiStartup>(url);
			_Logger.Info(String.Format("Webové API naslouchá na {0}", url));
		}

		public void Run() {
			while (!m_StopEvent.WaitOne(500)) {
				if (m_TransfersOn && ServerConfig.Times.CommunicationType == "automatic" && DateTime.Now >= m_NextTransfer) {
					// The due time moves forward before the working-time check. A tick outside
					// working hours is therefore dropped, and the next attempt comes a full
					// interval later.
					m_NextTransfer = DateTime.Now + DataHelper.GetTimeIntervalTicks(ServerConfig.Times.CommunicationInterval);
					if (IsWorkingTime(DateTime.Now)) {
						// Runs on this thread, so the loop and its stop check wait until the
						// transfer ends.
						TransferNow();
					}
				}
			}
		}

		public void Cleanup() {
			// SimpleService joins the Run thread after this call, so a transfer in progress
			// finishes before the stop completes.
			m_StopEvent.Set();
			if (m_WebApp != null) {
				m_WebApp.Dispose();
				m_WebApp = null;
			}
			_Logger.Info("Služba Clonet zastavena");
		}

		public void StartTransfers() {
			m_TransfersOn = true;
			m_StartDate = DateTime.Now;
			// The first automatic transfer comes one interval after start, not at once. The
			// console test expects between 1 and 300000 ms to remain.
			m_NextTransfer = DateTime.Now + DataHelper.GetTimeIntervalTicks(ServerConfig.Times.CommunicationInterval);
		}

		public void StopTransfers() {
			// Only clears the flag and does not interrupt a running transfer.
			m_TransfersOn = false;
			m_StopDate = DateTime.Now;
		}

		public void TransferNow() {
			lock (m_TransferLock) {
				m_TransferRunning = true;
				try {
					Transmission transmission = new Transmission();
					// Built by concatenation, so m_DefaultPath must end with a separator.
					string sendLog = m_Engine.m_ConfigData.m_DefaultPath + "send.log";
					string receiveLog = m_Engine.m_ConfigData.m_DefaultPath + "receive.log";
					// Deleting the old logs first means StoreTransmission sees only this session's
					// entries. File.Delete does not throw for a missing file.
					File.Delete(sendLog);
					File.Delete(receiveLog);

					// Blocks until the program exits. If starting it throws, the engine call is
					// skipped and only the error is logged.
					RunExternalApp(ServerConfig.Other.RunBeforePath);
					m_Engine.TryConnectToFTP();
					// EndTime and the last-connection time share one timestamp, taken after the
					// engine call returns.
					m_LastConnection = transmission.EndTime = DateTime.Now;
					// Stored before the after-program runs, so a failing after-program does not
					// lose the record.
					StoreTransmission(transmission, sendLog, receiveLog);
					RunExternalApp(ServerConfig.Other.RunAfterPath);
				} catch (Exception ex) {
					_Logger.Error(String.Format("Přenos selhal: {0}", ex));
				} finally {
					m_TransferRunning = false;
				}
			}
		}

		/// <summary>
		/// Builds a fresh snapshot on each read, and it includes a database query for the newest
		/// transmission.
		/// </summary>
		public CommunicationModule CommunicationModule {
			get {
				CommunicationModule module = new CommunicationModule();
				module.ModuleState = m_TransfersOn ? "running" : "stopped";
				module.CanRun = !m_TransfersOn;
				module.CanStop = m_TransfersOn;
				module.CanTransfer = !m_TransferRunning;
				if (m_TransfersOn && ServerConfig.Times.CommunicationType == "automatic") {
					// Clamped to zero when the due time has passed but Run has not ticked yet.
					module.TimeToNextTransfer = Math.Max(0, (long)(m_NextTransfer - DateTime.Now).TotalMilliseconds);
				}
				module.IsOutOfWorkingTime = !IsWorkingTime(DateTime.Now);
				module.StartDate = DataHelper.GetJSDateTime(m_StartDate);
				module.StopDate = DataHelper.GetJSDateTime(m_StopDate);
				module.LastConnection = DataHelper.GetJSDateTime(m_LastConnection);
				int total;
				// Page 0 of size 1 is the newest row. It is empty when the database is
				// unreachable, because errors are swallowed there.
				List<TransmissionInfo> last = GetTransmissionsPage(0, 1, out total);
				if (last.Count > 0) {
					module.LastTransmission = last[0];
				}
				return module;
			}
		}

		public void SaveSettingsData(SettingsData data) {
			// Encrypted in place for writing and decrypted again in finally, so the object holds
			// plain values afterwards even when the write throws.
			data.EncryptData();
			try {
				File.WriteAllText(SettingsFilePath, JsonConvert.SerializeObject(data, Formatting.Indented));
			} finally {
				data.DecryptData();
			}
			// Reached only after a successful write. On failure the exception propagates and the
			// old settings stay.
			ServerConfig = data;
			ApplySettings();
		}

		public void SendTestEmail(string address) {
			Notifications notifications = ServerConfig.Notifications;
			// SmtpServer is passed here as stored, while ApplySettings splits it into host and
			// port.
			System.Net.Mail.SmtpClient client = MailProvider.GetEmailClient(notifications.SmtpServer, notifications.Login, notifications.SmtpServerPassword);
			MailProvider.SendMessage(client, "CloNet: Testovací zpráva", "Testovací zpráva modulu Clonet.",
				new List<string> { address }, notifications.Sender, false);
		}

		/// <summary>
		/// pageIndex is zero-based: pageIndex 2 with 10 per page skips the 20 newest rows. Equal
		/// StartTimes are ordered by descending id so pages do not shift. If the count fails, total
		/// stays 0 and the page is empty.
		/// </summary>
		public List<TransmissionInfo> GetTransmissionsPage(int pageIndex, int itemsPerPage, out int total) {
			List<TransmissionInfo> page = new List<TransmissionInfo>();
			total = 0;
			try {
				using (ClonetContext context = new ClonetContext()) {
					total = context.Transmissions.Count();
					foreach (Transmission t in context.Transmissions.OrderByDescending(m => m.StartTime).ThenByDescending(m => m.TransmissionId)
						.Skip(pageIndex * itemsPerPage).Take(itemsPerPage).ToList()) {
						TransmissionInfo info = new TransmissionInfo();
						info.StartTime = DataHelper.GetJSDateTime(t.StartTime);
						info.EndTime = DataHelper.GetJSDateTime(t.EndTime);
						// Lists are copied while the context is still open.
						info.SentFiles = t.SentFiles.ToList();
						info.SentFilesErrors = t.SentFilesErrors.ToList();
						info.ReceivedFiles = t.ReceivedFiles.ToList();
						info.ReceivedFilesErrors = t.ReceivedFilesErrors.ToList();
						info.SentFilesCount = info.SentFiles.Count;
						info.SentFilesErrorsCount = info.SentFilesErrors.Count;
						info.ReceivedFilesCount = info.ReceivedFiles.Count;
						info.ReceivedFilesErrorsCount = info.ReceivedFilesErrors.Count;
						page.Add(info);
					}
				}
			} catch (Exception ex) {
				_Logger.Error(String.Format("Databáze přenosů není dostupná: {0}", ex.Message));
			}
			return page;
		}

		/// <summary>
		/// A drive whose listing throws still appears, with Children left as constructed.
		/// </summary>
		public static DriveTreeNode GetDrivesData(bool foldersOnly) {
			DriveTreeNode root = new DriveTreeNode();
			foreach (DriveInfo drive in DriveInfo.GetDrives()) {
				DriveTreeNode node = new DriveTreeNode { Type = "drive", Label = drive.Name, Path = drive.RootDirectory.FullName };
				try {
					// Not recursive, so only the drive's first level is listed.
					node.Children = GetDirectoryContent(node.Path, foldersOnly, false, 0);
				} catch (Exception) {
				}
				root.Children.Add(node);
			}
			return root;
		}

		/// <summary>
		/// Folders come first, then files unless foldersOnly is set; each group is ordered by full
		/// path. With recursive set, depth counts the levels filled below path: depth 0 lists only
		/// path itself, and depth 1 also fills each folder's children.
		/// </summary>
		public static List<DriveTreeNode> GetDirectoryContent(string path, bool foldersOnly, bool recursive, int depth) {
			List<DriveTreeNode> content = new List<DriveTreeNode>();
			foreach (string folder in Directory.GetDirectories(path).OrderBy(m => m)) {
				DriveTreeNode node = new DriveTreeNode { Type = "folder", Label = Path.GetFileName(folder), Path = folder };
				if (recursive && depth > 0) {
					node.Children = GetDirectoryContent(folder, foldersOnly, true, depth - 1);
				}
				content.Add(node);
			}
			if (!foldersOnly) {
				foreach (string file in Directory.GetFiles(path).OrderBy(m => m)) {
					content.Add(new DriveTreeNode { Type = "file", Label = Path.GetFileName(file), Path = file });
				}
			}
			return content;
		}

		private bool IsWorkingTime(DateTime now) {
			Times times = ServerConfig.Times;
			// Checked first, so WorkingNonstop does not override a weekend off.
			if ((now.DayOfWeek == DayOfWeek.Saturday || now.DayOfWeek == DayOfWeek.Sunday) && !times.WorkingWeekend) {
				return false;
			}
			if (times.WorkingNonstop) {
				return true;
			}
			// Both bounds are inclusive and are parsed on every call: with 07:00 to 17:00,
			// 17:00:00 counts but 17:00:01 does not.
			return now.TimeOfDay >= TimeSpan.Parse(times.WorkingFrom) && now.TimeOfDay <= TimeSpan.Parse(times.WorkingTo);
		}

		private void RunExternalApp(string path) {
			// Needs both the master switch and a non-empty path.
			if (ServerConfig.Other.RunExternalApps && !String.IsNullOrEmpty(path)) {
				using (Process process = Process.Start(path)) {
					process.WaitForExit();
				}
			}
		}

		/// <summary>
		/// Proxy and notices reach the engine only from a saved settings file; without one the engine keeps cp_cli.in1.
		/// </summary>
		private void ApplySettings() {
			if (!File.Exists(SettingsFilePath)) {
				return;
			}
			ConfigData config = m_Engine.m_ConfigData;
			Proxy proxy = ServerConfig.Proxy;
			// Any type other than "direct" enables the proxy. With "direct", the previous proxy
			// fields are left untouched.
			config.m_UseProxy = proxy.ConnectionType != "direct";
			if (config.m_UseProxy) {
				config.m_ProxyAddress = proxy.ServerUrl;
				config.m_ProxyPort = proxy.Port.ToString();
				config.m_ProxyName = proxy.Login;
				config.m_ProxyPassword = proxy.Password;
			}

			Notifications notifications = ServerConfig.Notifications;
			// "host:port" is split, and a missing port becomes 25, so "mail:587" gives "mail" and
			// "587" while null gives "" and 25. The profile joins host, port, sender, machine
			// name, 1 or 0 for whether a login is set, and the login with ';'.
			string[] server = (notifications.SmtpServer ?? "").Split(':');
			config.m_SMTP_ProfileName = String.Join(";", server[0], server.Length > 1 ? server[1] : "25", notifications.Sender,
				Environment.MachineName, String.IsNullOrEmpty(notifications.Login) ? "0" : "1", notifications.Login);
			config.m_SMTP_ProfilePassword = notifications.SmtpServerPassword;
			// Rebuilt from scratch, so removed contacts drop out.
			config.m_MailList.Clear();
			foreach (Contact contact in notifications.Contacts) {
				config.m_MailList.Add(new MailItem {
					m_Address = contact.Address,
					m_OnSend = contact.Events.Contains("send"),
					m_OnRcv = contact.Events.Contains("receive"),
					m_OnError = contact.Events.Contains("error"),
					m_OnMessage = contact.Events.Contains("message")
				});
			}
			// Mail is enabled only when there is at least one contact.
			config.m_MailStart = notifications.Contacts.Count > 0;
		}

		/// <summary>
		/// Reads the engine's session logs, where each line is "dd.MM.yyyy HH:mm:ss source -> target".
		/// </summary>
		private static IEnumerable<string[]> ReadSessionLog(string path) {
			// A missing log yields no entries, so no files are recorded.
			if (!File.Exists(path)) {
				return new string[0][];
			}
			// The first 20 characters are the timestamp and its trailing space, and shorter lines
			// are skipped. The rest is split at the first " -> " only, so a target that contains
			// the arrow stays whole.
			return File.ReadAllLines(path).Where(m => m.Length > 20)
				.Select(m => m.Substring(20).Split(new string[] { " -> " }, 2, StringSplitOptions.None));
		}

		private void StoreTransmission(Transmission transmission, string sendLog, string receiveLog) {
			// Sent files are recorded by target (part 1), received files by source (part 0).
			transmission.SentFiles = ReadSessionLog(sendLog).Select(m => new SentFile { FileName = m[1] }).ToList();
			transmission.ReceivedFiles = ReadSessionLog(receiveLog).Select(m => new ReceivedFile { FileName = m[0] }).ToList();
			transmission.SentFilesErrors = new List<SentFileError>();
			transmission.ReceivedFilesErrors = new List<ReceivedFileError>();
			Summary summary = m_Engine.m_Summary;
			// The summary error is recorded once: as a send error when m_ErrorCount is non-zero,
			// otherwise as a receive error.
			if (summary.m_ErrorValid != 0) {
				if (summary.m_ErrorCount != 0) {
					transmission.SentFilesErrors.Add(new SentFileError { ErrorDescription = summary.m_Error });
				} else {
					transmission.ReceivedFilesErrors.Add(new ReceivedFileError { ErrorDescription = summary.m_Error });
				}
			}
			// A database failure is only logged, and the transfer still counts as done. A service
			// test looks for this message.
			try {
				using (ClonetContext context = new ClonetContext()) {
					context.Transmissions.Add(transmission);
					context.SaveChanges();
				}
			} catch (Exception ex) {
				_Logger.Error(String.Format("Přenos nelze uložit do databáze: {0}", ex.Message));
			}
		}
	}
}
