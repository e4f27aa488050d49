/*
 * Exercises the web console and API over HTTP against one running service that IClassFixture
 * shares across this class. Saved settings and the start/stop state carry over between tests, and
 * test order is not fixed, so each test sets what it needs.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ClonetTests {
	public class ConsoleRun : ServiceRun {
		/// <summary>
		/// Unchanged stub configuration, no extra tags, service started.
		/// </summary>
		public ConsoleRun() : base(null, "", true) {
		}
	}

	public class ConsoleTests : IClassFixture<ConsoleRun> {
		private readonly ServiceRun m_Run;

		public ConsoleTests(ConsoleRun run) {
			m_Run = run;
		}

		[Fact]
		public void ConsolePageAndResources() {
			HttpResponseMessage page = m_Run.Send(HttpMethod.Get, "ClonetConsole");
			Assert.Equal(HttpStatusCode.OK, page.StatusCode);
			// The page must reference the console script.
			Assert.Contains("/res/scripts/console.js", page.Content.ReadAsStringAsync().Result);

			Assert.Equal("text/html", m_Run.Send(HttpMethod.Get, "res/views/Index.html").Content.Headers.ContentType.MediaType);
			HttpResponseMessage script = m_Run.Send(HttpMethod.Get, "res/scripts/console.js");
			Assert.Equal("application/javascript", script.Content.Headers.ContentType.MediaType);
			Assert.Contains("GetServiceState", script.Content.ReadAsStringAsync().Result);
			// An unknown extension gives 501 and a missing file of a known type gives 404.
			Assert.Equal(HttpStatusCode.NotImplemented, m_Run.Send(HttpMethod.Get, "res/views/Index.unknown").StatusCode);
			Assert.Equal(HttpStatusCode.NotFound, m_Run.Send(HttpMethod.Get, "res/views/missing.css").StatusCode);
		}

		[Fact]
		public void StartAndStopSwitchAutomaticTransfers() {
			JToken state = m_Run.Post("api/Start");
			Assert.Equal("running", (string)state["moduleState"]);
			Assert.False((bool)state["canRun"]);
			Assert.True((bool)state["canStop"]);
			// The remaining time must lie between 1 ms and 5 minutes.
			Assert.InRange((long)state["timeToNextTransfer"], 1, 300000);

			state = m_Run.Post("api/Stop");
			Assert.Equal("stopped", (string)state["moduleState"]);
			Assert.True((bool)state["canRun"]);
			// The stop time comes back as a non-zero JavaScript timestamp once set.
			Assert.NotEqual(0, (long)state["stopDate"]);
		}

		[Fact]
		public void StartedWorkerTransfersEveryInterval() {
			// Nonstop and weekend working make every moment working time, so Run transfers once
			// the one-minute interval passes.
			m_Run.Post("api/SaveSettings", new { times = new { communicationType = "automatic", communicationInterval = "00:01", workingNonstop = true, workingWeekend = true } });
			m_Run.Post("api/Start");
			m_Run.Put("prenos/out/data", "SCHEDULED.TXT", "on time");
			string sent = Path.Combine(m_Run.Store, "to_van", "SCHEDULED.TXT");
			// Polls for up to 75 s (750 tries of 100 ms).
			for (int i = 0; i < 750 && !File.Exists(sent); i++) {
				Thread.Sleep(100);
			}
			// Stops before the assert, so later tests sharing the service find the scheduler off.
			m_Run.Post("api/Stop");
			Assert.True(File.Exists(sent));
		}

		[Fact]
		public void PathChecks() {
			string file = m_Run.Put("local", "exists.txt", "x");
			Assert.True((bool)m_Run.Post("api/ValidateLocalFilePath", new { FilePath = file })["success"]);
			Assert.False((bool)m_Run.Post("api/ValidateLocalFilePath", new { FilePath = file + ".missing" })["success"]);
			Assert.True((bool)m_Run.Post("api/ValidateLocalDirectoryPath", new { DirectoryPath = m_Run.Root })["success"]);
			Assert.False((bool)m_Run.Post("api/ValidateLocalDirectoryPath", new { DirectoryPath = file })["success"]);
		}

		[Fact]
		public void ExecuteApplicationRunsProgramOrTellsWhyNot() {
			string marker = Path.Combine(m_Run.Root, "executed.txt");
			// The shell script writes the marker file, and chmod makes it executable.
			string script = m_Run.Put("local", "run.sh", "#!/bin/sh\necho done > " + marker + "\n");
			ServiceRun.Run("/bin/chmod", "+x " + script);
			Assert.True((bool)m_Run.Post("api/ExecuteApplication", new { FilePath = script })["success"]);
			// Polls up to 10 s for the marker.
			for (int i = 0; i < 100 && !File.Exists(marker); i++) {
				Thread.Sleep(100);
			}
			Assert.True(File.Exists(marker));

			JToken missing = m_Run.Post("api/ExecuteApplication", new { FilePath = script + ".missing" });
			Assert.False((bool)missing["success"]);
			// A missing program is reported with a Czech "not found" message.
			Assert.Contains("nebyl nalezen", (string)missing["responseMessage"]);
		}

		[Fact]
		public void DirectoryDataListsDrivesAndFolders() {
			m_Run.Put("browse/sub", "inner.txt", "x");
			m_Run.Put("browse", "top.txt", "x");
			// An empty path returns the drive list, where "/" is a drive on this system.
			JToken drives = m_Run.Post("api/GetDirectoryData", new { DirectoryPath = "", FoldersOnly = true })["responseData"];
			Assert.Contains(drives["children"], m => (string)m["type"] == "drive" && (string)m["path"] == "/");

			string browse = Path.Combine(m_Run.Root, "browse");
			JToken all = m_Run.Post("api/GetDirectoryData", new { DirectoryPath = browse, FoldersOnly = false })["responseData"];
			// Folders come before files.
			Assert.Equal(new[] { "folder:sub", "file:top.txt" }, all.Select(m => (string)m["type"] + ":" + (string)m["label"]));
			JToken folders = m_Run.Post("api/GetDirectoryData", new { DirectoryPath = browse, FoldersOnly = true })["responseData"];
			// FoldersOnly drops top.txt, leaving only sub.
			Assert.Equal(Path.Combine(browse, "sub"), (string)folders.Single()["path"]);
		}
	}
}
