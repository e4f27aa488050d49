/*
 * Integration tests that run transfer cycles through api/Transfer and check where files land in
 * the exchange (prenos) and store folders, plus mail notices, the monthly log and the transmission
 * history. The first test chains two transfers, in which a configuration file received in the
 * first changes the server login for the second. The second test uses ScriptedServer, whose
 * callback returns a status, a content type and a body per script, to feed hand-built multipart
 * replies. The third test makes the login fail from the start.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ClonetTests {
	public class TransferTests {
		private static string Text(ServiceRun run, params string[] path) {
			// Path segments are joined first and then placed under run.Root, so callers pass
			// folder names one by one.
			return File.ReadAllText(Path.Combine(run.Root, Path.Combine(path)));
		}

		[Fact]
		public void TransferSendsReceivesTakesNewConfigurationAndRecordsHistory() {
			// Server A is down, server B is the CloPort stand-in; cp_cli.in1 mails the receive, error and VAN message notices.
			using (MailServer mail = new MailServer())
			using (ServiceRun run = new ServiceRun(c => c["a"]["port"] = ServiceRun.FreePort().ToString(),
				"<mail_start>1</mail_start>\n<mail_profile>127.0.0.1;" + mail.Port + ";clonet@example.com;clonet;0;</mail_profile>\n" +
				"<mail_send>ops@example.com,-,X,X,X</mail_send>\n<mail_send>ops@example.com;,-,X,-,-</mail_send>", true)) {
				// The count is taken first, so the later check is relative (two more transfers)
				// and does not depend on earlier history.
				int before = (int)run.Post("api/GetTransmissionsPage", new { PageIndex = 0, ItemsPerPage = 1 })["totalDataCount"];
				run.Put("prenos/out/data", "A1.TXT", "first");
				run.Put("prenos/out/data", "A2.TXT", "second");
				run.Put("prenos/ncts/Out", "N1.XML", "<ncts/>");
				run.Put("store/from_van", "R1.TXT", "incoming");
				run.Put("store/from_van", "R1.E01", "receipt");
				run.Put("store/from_van", "M1.MSG", "van message");
				run.Put("store/from_van", "WARNING.@@@", "warning text");
				// DeepClone leaves run.Cloport untouched; only the copy with the wrong password is
				// delivered as a received CP_CLI.IN3.
				JObject rejected = (JObject)run.Cloport.DeepClone();
				rejected["password"] = "wrong";
				ServiceRun.WriteServerConfig(rejected, Path.Combine(run.Store, "from_van", "CP_CLI.IN3"));

				run.Post("api/Transfer");
				Assert.Contains("TestHTTPSConnection", run.MonthlyLog());
				Assert.Equal("first", Text(run, "store", "to_van", "A1.TXT"));
				Assert.Equal("second", Text(run, "store", "to_van", "A2.TXT"));
				Assert.Equal("<ncts/>", Text(run, "store", "ncts", "sent", "N1.XML"));
				// A sent file leaves the outgoing folders, and a copy stays under prenos/backup.
				Assert.Empty(Directory.GetFiles(Path.Combine(run.Prenos, "out", "data")));
				Assert.Empty(Directory.GetFiles(Path.Combine(run.Prenos, "ncts", "Out")));
				Assert.Equal("first", Text(run, "prenos", "backup", "data", "A1.TXT"));
				Assert.Equal("incoming", Text(run, "prenos", "in", "data", "R1.TXT"));
				Assert.Equal("receipt", Text(run, "prenos", "delivery", "data", "R1.E01"));
				Assert.Equal("van message", File.ReadAllText(Directory.GetFiles(Path.Combine(run.Prenos, "message"), "MSG*").Single()));
				// The received WARNING.@@@ text becomes bin/cloport.ini, yet WARNING.@@@ is the
				// only file left in from_van, as the check two lines down shows.
				Assert.Equal("warning text", File.ReadAllText(Path.Combine(run.Bin, "cloport.ini")));
				Assert.True(File.Exists(Path.Combine(run.Bin, "cp_cli.in3")));
				Assert.Equal(new[] { "WARNING.@@@" }, Directory.GetFiles(Path.Combine(run.Store, "from_van")).Select(Path.GetFileName));
				// Each message is mapped to the first marker it contains and the list is sorted,
				// so exactly three notices must arrive, one of each kind.
				Assert.Equal(new[] { "MSG", "Prijate soubory.txt", "Upozorneni.txt" }, mail.Messages()
					.Select(m => new[] { "Prijate soubory.txt", "Upozorneni.txt", "MSG" }.First(m.Contains)).OrderBy(m => m));
				// Czech subject and text arrive whole; the server refuses the empty second address of "ops@example.com;".
				string notice = mail.Messages().Single(m => m.Contains("Prijate soubory.txt"));
				// The subject must be an RFC 2047 UTF-8 base64 encoded word, built here from the
				// expected text, so only an exact match passes.
				Assert.Contains("Subject: =?utf-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes("CloNet: Zpráva o přijetí souborů")) + "?=", notice);
				// The pattern allows either CRLF or LF and keeps line breaks inside the body;
				// Convert.FromBase64String skips that whitespace.
				string text = Regex.Match(notice, "charset=utf-8\r?\nContent-Transfer-Encoding: base64\r?\n\r?\n([A-Za-z0-9+/=\r\n]+)").Groups[1].Value;
				Assert.Contains("Byl(y) přijat(y) soubor(y) ze serveru.", Encoding.UTF8.GetString(Convert.FromBase64String(text)));
				Assert.DoesNotContain("na ops@example.com;", run.MonthlyLog());

				// The received CP_CLI.IN3 is the server configuration now, and the server refuses its password.
				run.Put("prenos/out/data", "A3.TXT", "third");
				run.Post("api/Transfer");
				Assert.Contains("CloPort: odmitnuto prihlaseni uzivatele", run.MonthlyLog());
				Assert.Contains("Chyba odeslani: Chybne jmeno nebo heslo uzivatele", run.MonthlyLog());
				// The failed send leaves A3.TXT in the outgoing folder.
				Assert.True(File.Exists(Path.Combine(run.Prenos, "out", "data", "A3.TXT")));
				Assert.Contains(mail.Messages(), m => m.Contains("Chybne jmeno nebo heslo uzivatele"));

				// With one item per page, page 0 holds the newest transmission (the failed one)
				// and page 1 the earlier successful one.
				JToken page0 = run.Post("api/GetTransmissionsPage", new { PageIndex = 0, ItemsPerPage = 1 });
				JToken page1 = run.Post("api/GetTransmissionsPage", new { PageIndex = 1, ItemsPerPage = 1 });
				Assert.Equal(before + 2, (int)page0["totalDataCount"]);
				JToken failed = page0["transmissionPage"].Single();
				Assert.Equal("Chybne jmeno nebo heslo uzivatele", (string)failed["sentFilesErrors"].Single()["errorDescription"]);
				Assert.Equal(0, (int)failed["sentFilesCount"]);
				JToken good = page1["transmissionPage"].Single();
				Assert.Equal(new[] { "A1.TXT", "A2.TXT", "N1.XML" }, good["sentFiles"].Select(m => (string)m["fileName"]).OrderBy(m => m));
				Assert.Equal(new[] { "R1.E01", "R1.TXT" }, good["receivedFiles"].Select(m => (string)m["fileName"]).OrderBy(m => m));
				Assert.Equal(0, (int)good["sentFilesErrorsCount"] + (int)good["receivedFilesErrorsCount"]);
				Assert.True((long)good["endTime"] >= (long)good["startTime"]);
				// lastTransmission must be the same record as the newest history entry.
				Assert.Equal((long)failed["startTime"], (long)run.Get("api/GetServiceState")["lastTransmission"]["startTime"]);
			}
		}

		[Fact]
		public void ReceiveSkipsForeignPartsAndFilesThatCannotBeStoredAndReadsUnquotedNctsBoundary() {
			// NOTE.TXT is declared as text/plain rather than application/X-Cloport, so the receive
			// skips it. The final empty string adds a CRLF after the closing delimiter.
			string files = String.Join("\r\n", "--part", "Content-Type: text/plain", "Content-Disposition: attachment; filename=\"NOTE.TXT\"", "", "not a file",
				"--part", "Content-Type: application/X-Cloport", "Content-Disposition: attachment; filename=\"BUSY.TXT\"", "X-File-Flags: None", "", "YnVzeQ==",
				"--part", "Content-Type: application/X-Cloport", "Content-Disposition: attachment; filename=\"GOOD.TXT\"", "X-File-Flags: None", "", "Z29vZA==",
				"--part--", "");
			// This boundary is unquoted in the content type, unlike "part" above, and the filename
			// is also unquoted.
			string ncts = String.Join("\r\n", "--ncts", "Content-Type: application/X-Cloport", "Content-Disposition: attachment; filename=N1.XML",
				"X-File-Flags: None", "", "PG5jdHMvPg==", "--ncts--", "");
			// The callback returns null for any other script, including confirm.cgi, whose request
			// is still recorded in Requests.
			using (ScriptedServer server = new ScriptedServer((script, body) =>
				script == "cgi-bin/send.cgi" ? new[] { "200", "multipart/mixed; boundary=\"part\"", files } :
				script == "cgi-bin/ncts_send.cgi" ? new[] { "200", "multipart/mixed; boundary=ncts", ncts } : null))
			using (ServiceRun run = new ServiceRun(c => c["a"]["port"] = c["b"]["port"] = server.Port.ToString(), "", true)) {
				// A folder of the same name keeps BUSY.TXT from being stored.
				Directory.CreateDirectory(Path.Combine(run.Prenos, "in", "data", "BUSY.TXT"));
				run.Post("api/Transfer");
				Assert.Equal("good", Text(run, "prenos", "in", "data", "GOOD.TXT"));
				Assert.Equal("<ncts/>", Text(run, "prenos", "ncts", "In", "N1.XML"));
				// The confirmation must list only files that were actually stored, so GOOD.TXT
				// appears and BUSY.TXT does not.
				string confirm = server.Requests.Single(m => m.StartsWith("cgi-bin/confirm.cgi"));
				Assert.Contains("filename=\"GOOD.TXT\"", confirm);
				Assert.DoesNotContain("BUSY.TXT", confirm);
			}
		}

		[Fact]
		public void RefusedReceiveIsRecordedAsReceivedFileError() {
			// With no files queued to send, the refused login can only show up on the receive
			// side, so the sent error count stays zero.
			using (ServiceRun run = new ServiceRun(c => c["password"] = "wrong", "", true)) {
				run.Post("api/Transfer");
				JToken last = run.Get("api/GetServiceState")["lastTransmission"];
				Assert.Equal("Chybne jmeno nebo heslo uzivatele", (string)last["receivedFilesErrors"].Single()["errorDescription"]);
				Assert.Equal(0, (int)last["sentFilesErrorsCount"]);
				Assert.Contains("Chyba prijmu: Chybne jmeno nebo heslo uzivatele", run.MonthlyLog());
			}
		}
	}
}
