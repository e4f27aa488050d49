/*
 * Integration tests that drive a running service over its HTTP API through ServiceRun, with
 * MailServer catching the mail it sends. Each test first stores settings with api/SaveSettings and
 * then checks what those settings change. The checks cover passwords kept out of the settings file
 * yet returned after a restart, test emails, version checks against a local python http.server,
 * and external scripts with the working-time schedule. SaveSettings also takes partial objects, as
 * the later tests send only the sections they need.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ClonetTests {
	public class SettingsTests {
		/// <summary>
		/// Points the SMTP server at the MailServer port and the proxy at run.StubPort, so both
		/// mail and transfers hit local endpoints. The result is a JObject so callers can change
		/// single values before saving, as the test email test does with smtpServer.
		/// </summary>
		private static JObject Settings(MailServer mail, ServiceRun run) {
			return JObject.FromObject(new {
				communication = new { autoStart = true, maxSentFilesCount = 7 },
				declarants = new[] { new { name = "Deklarant", declarantID = "CZ42" } },
				notifications = new {
					contacts = new[] { new { name = "Ops", address = "ops@example.com", events = new[] { "send" } } },
					smtpServer = "127.0.0.1:" + mail.Port, sender = "clonet@example.com", login = "", smtpServerPassword = "smtp-heslo"
				},
				proxy = new { connectionType = "proxy", serverUrl = "127.0.0.1", port = run.StubPort, login = "proxy-user", password = "proxy-heslo" }
			});
		}

		[Fact]
		public void SavedSettingsSurviveRestartEncryptedAndDriveProxyAndNotices() {
			using (MailServer mail = new MailServer())
			using (ServiceRun run = new ServiceRun(c => { c["a"]["host"] = "cloport-a.invalid"; c["b"]["host"] = "cloport-b.invalid"; }, "", true)) {
				// JToken keys are case-sensitive: SaveSettings answers with "Success", while
				// SendTestEmail answers with "success".
				Assert.True((bool)run.Post("api/SaveSettings", Settings(mail, run))["Success"]);
				// Neither password may appear as plain text in the file on disk, although
				// GetSettings returns both after the restart.
				string file = File.ReadAllText(Path.Combine(run.Bin, "ClonetSettings.json"));
				Assert.DoesNotContain("smtp-heslo", file);
				Assert.DoesNotContain("proxy-heslo", file);

				// Stop must report success before Start, so the values read next come from the
				// saved file and not from memory.
				Assert.True(run.Stop());
				run.Start();
				JToken loaded = run.Get("api/GetSettings");
				Assert.Equal("smtp-heslo", (string)loaded["notifications"]["smtpServerPassword"]);
				Assert.Equal("proxy-heslo", (string)loaded["proxy"]["password"]);
				Assert.Equal("CZ42", (string)loaded["declarants"].Single()["declarantID"]);
				Assert.Equal(7, (int)loaded["communication"]["maxSentFilesCount"]);
				// autoStart was saved as true, so the module is expected to run again after the
				// restart without a separate start call.
				Assert.Equal("running", (string)run.Get("api/GetServiceState")["moduleState"]);

				run.Put("prenos/out/data", "P1.TXT", "via proxy");
				run.Post("api/Transfer");
				Assert.Equal("via proxy", File.ReadAllText(Path.Combine(run.Store, "to_van", "P1.TXT")));
				// Single throws on zero or several messages, so exactly one notice must come from
				// the contact subscribed to "send".
				string notice = mail.Messages().Single();
				Assert.Contains("To: ops@example.com", notice);
				Assert.Contains("Odeslane soubory.txt", notice);
			}
		}

		[Fact]
		public void TestEmailReachesServerOrTellsWhy() {
			using (MailServer mail = new MailServer())
			using (ServiceRun run = new ServiceRun(null, "", true)) {
				run.Post("api/SaveSettings", Settings(mail, run));
				Assert.True((bool)run.Post("api/SendTestEmail", new { EmailAddress = "test@example.com" })["success"]);
				Assert.Contains("To: test@example.com", mail.Messages().Single());

				JToken empty = run.Post("api/SendTestEmail", new { EmailAddress = "" });
				Assert.False((bool)empty["success"]);
				Assert.False(String.IsNullOrEmpty((string)empty["responseMessage"]));

				JObject nowhere = Settings(mail, run);
				// The test starts no listener on this port, so the connection fails, and the
				// failure must come back as success false with a message rather than as an error.
				nowhere["notifications"]["smtpServer"] = "127.0.0.1:" + ServiceRun.FreePort();
				run.Post("api/SaveSettings", nowhere);
				JToken refused = run.Post("api/SendTestEmail", new { EmailAddress = "test@example.com" });
				Assert.False((bool)refused["success"]);
				Assert.False(String.IsNullOrEmpty((string)refused["responseMessage"]));
			}
		}

		[Fact]
		public void NewVersionInfoComparesWithRunningVersion() {
			// The GUID gives each run its own served folder, and the python server's log goes next
			// to it.
			string folder = Path.Combine(Path.GetTempPath(), "clonet-version-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			int port = ServiceRun.FreePort();
			using (Process http = ServiceRun.Background(String.Format("/usr/bin/python3 -m http.server --bind 127.0.0.1 {0} -d {1}", port, folder), folder + ".log"))
			using (ServiceRun run = new ServiceRun(null, "", true)) {
				// The HTTP server must be listening before the service is told to fetch from it.
				ServiceRun.WaitForPort(port);
				run.Post("api/SaveSettings", new { newVersionInfoUrl = String.Format("http://127.0.0.1:{0}/version.txt", port) });
				// The file holds the version on its first line and the changes URL on its second;
				// it is rewritten below, and each GetNewVersionInfo call reads it again.
				File.WriteAllText(Path.Combine(folder, "version.txt"), "9.1.0.0\nhttp://example.com/changes\n");
				JToken newer = run.Get("api/GetNewVersionInfo");
				Assert.True((bool)newer["newVersionAvailable"]);
				Assert.Equal("9.1.0.0", (string)newer["newVersionNumber"]);
				Assert.Equal("http://example.com/changes", (string)newer["changesUrl"]);

				File.WriteAllText(Path.Combine(folder, "version.txt"), "0.9.0.0\nhttp://example.com/changes\n");
				Assert.False((bool)run.Get("api/GetNewVersionInfo")["newVersionAvailable"]);
				http.Kill();
			}
			// Runs after the using block ends, so the killed server no longer holds the folder.
			Directory.Delete(folder, true);
			File.Delete(folder + ".log");
		}

		[Fact]
		public void ExternalAppsRunAroundTransferAndTimesDriveSchedule() {
			using (ServiceRun run = new ServiceRun(null, "", true)) {
				// The before script writes MADE.TXT into the outgoing folder; finding it in
				// store/to_van proves the script ran before the send.
				string before = run.Put("apps", "before.sh", "#!/bin/sh\necho made > " + Path.Combine(run.Prenos, "out", "data", "MADE.TXT") + "\n");
				string after = run.Put("apps", "after.sh", "#!/bin/sh\ntouch " + Path.Combine(run.Root, "after.done") + "\n");
				ServiceRun.Run("/bin/chmod", "+x " + before + " " + after);
				// HH:mm wraps past midnight, for example 23:10 becomes 01:10, so the window still
				// opens two hours ahead by the clock and the current time falls outside it.
				string now = DateTime.Now.AddHours(2).ToString("HH:mm");
				run.Post("api/SaveSettings", new {
					other = new { runExternalApps = true, runBeforePath = before, runAfterPath = after },
					times = new { communicationType = "automatic", communicationInterval = "00:00", workingFrom = now, workingTo = now, workingWeekend = true }
				});
				run.Post("api/Transfer");
				Assert.Equal("made\n", File.ReadAllText(Path.Combine(run.Store, "to_van", "MADE.TXT")));
				Assert.True(File.Exists(Path.Combine(run.Root, "after.done")));

				JToken state = run.Post("api/Start");
				Assert.True((bool)state["isOutOfWorkingTime"]);
				Assert.InRange((long)state["timeToNextTransfer"], 50000, 60000);
				// Only the times section is sent; a nonstop window must clear isOutOfWorkingTime
				// right away.
				run.Post("api/SaveSettings", new { times = new { workingNonstop = true, workingWeekend = true } });
				Assert.False((bool)run.Get("api/GetServiceState")["isOutOfWorkingTime"]);
			}
		}
	}
}
