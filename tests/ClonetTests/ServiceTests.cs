/*
 * Each test builds its own ServiceRun and drives the service through installutil, mono-service,
 * SIGTERM and HTTP. The tests cover installation, a send at start-up and a manual transfer while
 * the database is unreachable, and the engine's own timer. A ScriptedServer checks that the engine
 * never has two requests in hand at once.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using Xunit;

namespace ClonetTests {
	public class ServiceTests {
		[Fact]
		public void InstallerRunsThroughInstallutil() {
			using (ServiceRun run = new ServiceRun(null, "", false)) {
				// Runs installutil in the Bin copy, and its output must mention OnAfterInstall.
				string output = ServiceRun.Run("/usr/bin/mono", "/usr/lib/mono/4.5/installutil.exe ClonetService.exe", run.Bin);
				Assert.Contains("OnAfterInstall", output);
			}
		}

		[Fact]
		public void ServiceSendsAfterStartTransfersWithoutDatabaseAndStopsOnTerm() {
			// A freed port with nothing listening, so database connections fail.
			string closedDatabasePort = ServiceRun.FreePort().ToString();
			using (ServiceRun run = new ServiceRun(null, "<sendafterstart>1</sendafterstart>", false, closedDatabasePort)) {
				run.Put("prenos/out/data", "S1.TXT", "sent after start");
				run.Start();
				// Read right after Start returns, with no polling.
				Assert.Equal("sent after start", File.ReadAllText(Path.Combine(run.Store, "to_van", "S1.TXT")));

				HttpResponseMessage response = run.Send(HttpMethod.Get, "api/GetServiceState");
				Assert.Equal("*", response.Headers.GetValues("Access-Control-Allow-Origin").Single());
				// The worker's scheduler is stopped because no settings file enables AutoStart.
				Assert.Equal("stopped", (string)ServiceRun.Json(response)["moduleState"]);

				run.Put("prenos/out/data", "T1.TXT", "database down");
				run.Post("api/Transfer");
				// The transfer completes even though storing it fails.
				Assert.True(File.Exists(Path.Combine(run.Store, "to_van", "T1.TXT")));
				Assert.True(run.Stop());
				string log = File.ReadAllText(Path.Combine(run.Bin, "logs", "clonet.log"));
				Assert.Contains("Přenos nelze uložit do databáze", log);
				Assert.Contains("Služba Clonet zastavena", log);
			}
		}

		[Fact]
		public void EngineTimerSendsInAutomaticMode() {
			// The engine's automatic mode with a 1 s interval and working time all day, weekends
			// included.
			string in1 = "<use_manual>0</use_manual>\n<auto_time>00:00:01</auto_time>\n<run_time_start>00:00:00</run_time_start>\n" +
				"<run_time_end>23:59:59</run_time_end>\n<weekend_stop>0</weekend_stop>";
			using (ServiceRun run = new ServiceRun(null, in1, true)) {
				run.Put("prenos/out/data", "AUTO.TXT", "timer");
				string sent = Path.Combine(run.Store, "to_van", "AUTO.TXT");
				// Polls up to 15 s.
				for (int i = 0; i < 150 && !File.Exists(sent); i++) {
					Thread.Sleep(100);
				}
				Assert.True(File.Exists(sent));
			}
		}

		[Fact]
		public void EngineTimerWaitsForRunningTransfer() {
			// Every connection test takes 4 s; after a transfer that sent, the Bi timer (1 s) and the auto timer (2 s) are armed.
			string in1 = "<use_manual>0</use_manual>\n<auto_time>00:00:02</auto_time>\n<bi_time>00:00:01</bi_time>\n<send_empty>0</send_empty>\n" +
				"<run_time_start>00:00:00</run_time_start>\n<run_time_end>23:59:59</run_time_end>\n<weekend_stop>0</weekend_stop>";
			// Only test.htm is delayed. Every other script gets the default answer.
			using (ScriptedServer server = new ScriptedServer((script, body) => {
				if (script == "test.htm") {
					Thread.Sleep(4000);
				}
				return null;
			}))
			using (ServiceRun run = new ServiceRun(c => c["a"]["port"] = c["b"]["port"] = server.Port.ToString(), in1, false)) {
				run.Put("prenos/out/data", "F1.TXT", "first");
				run.Start();
				for (int i = 0; i < 200 && !server.Requests.Any(m => m.Contains("F1.TXT")); i++) {
					Thread.Sleep(100);
				}
				run.Put("prenos/out/data", "F2.TXT", "second");
				for (int i = 0; i < 200 && !server.Requests.Any(m => m.Contains("F2.TXT")); i++) {
					Thread.Sleep(100);
				}
				Assert.Contains(server.Requests, m => m.Contains("F2.TXT"));
				Assert.Equal(1, server.MaxConcurrent);
			}
		}
	}
}
