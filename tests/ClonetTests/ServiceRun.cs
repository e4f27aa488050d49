using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ClonetTests {
	/// <summary>
	/// One service as a user runs it: a copy of the built service in a temporary folder with the cp_cli files of
	/// stubs/, the CloPort stand-in on its own port, and mono-service started on the copy.
	/// </summary>
	public class ServiceRun : IDisposable {
		private static readonly string TestsDir = Path.GetDirectoryName(typeof(ServiceRun).Assembly.Location);
		public static readonly string RepoDir = FindRepoDir();
		public readonly string Root = Path.Combine(Path.GetTempPath(), "clonet-test-" + Guid.NewGuid().ToString("N"));
		public readonly string Bin, Store, Prenos;
		public readonly int Port = FreePort(), StubPort = FreePort();
		public readonly JObject Cloport;
		private Process m_Stub;
		private int m_Pid;

		/// <param name="cloport">changes to stubs/cloport.json for cp_cli.in2 only; the stand-in keeps the file as it is</param>
		/// <param name="in1">tags that replace or join those of stubs/cp_cli.in1</param>
		/// <param name="start">false leaves the start to the test</param>
		public ServiceRun(Action<JObject> cloport, string in1, bool start, string connectionPort = "3306") {
			Bin = Path.Combine(Root, "bin");
			Store = Path.Combine(Root, "store");
			Prenos = Path.Combine(Root, "prenos");
			string configuration = new DirectoryInfo(TestsDir).Parent.Name;
			CopyDirectory(Path.Combine(RepoDir, "ZallaDor.ClonetService", "bin", configuration, "net48"), Bin);
			Directory.CreateDirectory(Store);
			foreach (string f in new[] { "ClonetSettings.json", "cp_cli.in3", "cloport.ini", "send.log", "receive.log" }) {
				File.Delete(Path.Combine(Bin, f));
			}

			Cloport = JObject.Parse(File.ReadAllText(Path.Combine(RepoDir, "stubs", "cloport.json")));
			Cloport["a"]["port"] = Cloport["b"]["port"] = StubPort.ToString();
			File.WriteAllText(Path.Combine(Root, "cloport.json"), Cloport.ToString());
			if (cloport != null) {
				cloport(Cloport);
			}
			WriteServerConfig(Cloport, Path.Combine(Bin, "cp_cli.in2"));

			string[] tags = File.ReadAllLines(Path.Combine(RepoDir, "stubs", "cp_cli.in1")).Select(m => m.Replace("@RUN@", Root)).ToArray();
			string[] extra = in1.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
			File.WriteAllLines(Path.Combine(Bin, "cp_cli.in1"),
				tags.Where(t => !extra.Any(e => e.Substring(0, e.IndexOf('>')) == t.Substring(0, t.IndexOf('>')))).Concat(extra));

			string exeConfig = Path.Combine(Bin, "ClonetService.exe.config");
			File.WriteAllText(exeConfig, File.ReadAllText(exeConfig).Replace("http://+:8787/", String.Format("http://+:{0}/", Port))
				.Replace("Port=3306", "Port=" + connectionPort));

			m_Stub = Background(String.Format("/usr/bin/python3 {0} {1} {2} {3}",
				Path.Combine(RepoDir, "stubs", "cloport_server.py"), Path.Combine(Root, "cloport.json"), Store, StubPort), Path.Combine(Root, "stub.log"));
			WaitForPort(StubPort);
			if (start) {
				Start();
			}
		}

		public static void WriteServerConfig(JObject config, string target) {
			string json = Path.GetTempFileName();
			File.WriteAllText(json, config.ToString());
			Run("/usr/bin/python3", String.Format("{0} {1} {2}", Path.Combine(RepoDir, "stubs", "write_cp_cli_in2.py"), json, target));
		}

		public void Start() {
			string lockFile = Path.Combine(Root, "clonet.lock");
			Run("/usr/bin/mono-service", String.Format("-l:{0} -d:{1} {2}", lockFile, Bin, Path.Combine(Bin, "ClonetService.exe")));
			for (int i = 0; i < 600 && m_Pid == 0; i++) {
				try {
					Get("api/GetServiceState");
					m_Pid = int.Parse(File.ReadAllText(lockFile).Trim());
				} catch (Exception) {
					Thread.Sleep(100);
				}
			}
			Assert.NotEqual(0, m_Pid);
		}

		/// <summary>
		/// Stops the service as the service manager does (SIGTERM to mono-service) and waits until it has exited.
		/// </summary>
		public bool Stop() {
			Run("/bin/kill", "-TERM " + m_Pid);
			for (int i = 0; i < 300 && Directory.Exists("/proc/" + m_Pid); i++) {
				Thread.Sleep(100);
			}
			bool stopped = !Directory.Exists("/proc/" + m_Pid);
			m_Pid = 0;
			return stopped;
		}

		public HttpResponseMessage Send(HttpMethod method, string path, string json = null) {
			using (HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(120) }) {
				HttpRequestMessage request = new HttpRequestMessage(method, String.Format("http://127.0.0.1:{0}/{1}", Port, path));
				request.Content = new StringContent(json ?? "", Encoding.UTF8, "application/json");
				if (method == HttpMethod.Get) {
					request.Content = null;
				}
				return client.SendAsync(request).Result;
			}
		}

		/// <summary>
		/// The controller answers most calls with JSON text wrapped once more as a JSON string.
		/// </summary>
		public static JToken Json(HttpResponseMessage response) {
			Assert.Equal(HttpStatusCode.OK, response.StatusCode);
			JToken token = JToken.Parse(response.Content.ReadAsStringAsync().Result);
			return token.Type == JTokenType.String ? JToken.Parse((string)token) : token;
		}

		public JToken Get(string path) {
			return Json(Send(HttpMethod.Get, path));
		}

		public JToken Post(string path, object data = null) {
			return Json(Send(HttpMethod.Post, path, data == null ? "" : JObject.FromObject(data).ToString()));
		}

		public string MonthlyLog() {
			string file = Path.Combine(Prenos, "log", String.Format("Log{0:00}{1:0000}.txt", DateTime.Now.Month, DateTime.Now.Year));
			return File.Exists(file) ? File.ReadAllText(file) : "";
		}

		public string Put(string folder, string name, string text) {
			string dir = Path.Combine(Root, folder);
			Directory.CreateDirectory(dir);
			File.WriteAllText(Path.Combine(dir, name), text);
			return Path.Combine(dir, name);
		}

		public void Dispose() {
			if (m_Pid != 0) {
				Stop();
			}
			if (!m_Stub.HasExited) {
				m_Stub.Kill();
			}
			Directory.Delete(Root, true);
		}

		public static string Run(string file, string arguments, string workingDirectory = null) {
			ProcessStartInfo info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
			info.WorkingDirectory = workingDirectory ?? Directory.GetCurrentDirectory();
			info.EnvironmentVariables["MONO_IOMAP"] = "all";
			using (Process process = Process.Start(info)) {
				string output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				Assert.True(process.ExitCode == 0, file + " " + arguments + ": " + output);
				return output;
			}
		}

		/// <summary>
		/// Starts a program in the background with its messages going to a log file.
		/// </summary>
		public static Process Background(string command, string log) {
			return Process.Start(new ProcessStartInfo("/bin/sh", String.Format("-c \"exec {0} >>{1} 2>&1\"", command, log)) { UseShellExecute = false });
		}

		public static int FreePort() {
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		public static void WaitForPort(int port) {
			for (int i = 0; i < 100; i++) {
				try {
					using (new TcpClient("127.0.0.1", port)) {
						return;
					}
				} catch (SocketException) {
					Thread.Sleep(100);
				}
			}
			throw new TimeoutException("port " + port);
		}

		private static void CopyDirectory(string source, string target) {
			foreach (string dir in Directory.GetDirectories(source, "*", SearchOption.AllDirectories)) {
				Directory.CreateDirectory(dir.Replace(source, target));
			}
			Directory.CreateDirectory(target);
			foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories)) {
				File.Copy(file, file.Replace(source, target));
			}
		}

		private static string FindRepoDir() {
			string dir = TestsDir;
			while (!File.Exists(Path.Combine(dir, "Clonet.slnx"))) {
				dir = Path.GetDirectoryName(dir.TrimEnd('/'));
			}
			return dir;
		}
	}

	/// <summary>
	/// A CloPort server for answers that the stand-in never gives: each request is answered on its own thread by
	/// a function of its script and body (null: test.htm 200, uploads 202, downloads 204, confirms 200).
	/// It keeps every request as "script\nbody" and the most requests it had in hand at once.
	/// </summary>
	public class ScriptedServer : IDisposable {
		public readonly int Port = ServiceRun.FreePort();
		public readonly ConcurrentQueue<string> Requests = new ConcurrentQueue<string>();
		public int MaxConcurrent;
		private int m_Concurrent;
		private readonly HttpListener m_Listener = new HttpListener();
		private readonly Func<string, string, string[]> m_Answer;

		/// <param name="answer">status, content type and body for a script and request body, or null</param>
		public ScriptedServer(Func<string, string, string[]> answer) {
			m_Answer = answer;
			m_Listener.Prefixes.Add(String.Format("http://127.0.0.1:{0}/", Port));
			m_Listener.Start();
			new Thread(() => {
				try {
					while (true) {
						HttpListenerContext context = m_Listener.GetContext();
						ThreadPool.QueueUserWorkItem(_ => Answer(context));
					}
				} catch (Exception) {
					// closed by Dispose
				}
			}) { IsBackground = true }.Start();
		}

		private void Answer(HttpListenerContext context) {
			int concurrent = Interlocked.Increment(ref m_Concurrent);
			lock (Requests) {
				MaxConcurrent = Math.Max(MaxConcurrent, concurrent);
			}
			string script = context.Request.Url.AbsolutePath.Trim('/');
			string body = new StreamReader(context.Request.InputStream).ReadToEnd();
			Requests.Enqueue(script + "\n" + body);
			string[] answer = m_Answer(script, body) ?? new[] {
				script == "test.htm" || script.EndsWith("confirm.cgi") ? "200" : script.EndsWith("receive.cgi") ? "202" : "204", "text/plain", "" };
			Interlocked.Decrement(ref m_Concurrent);
			byte[] data = Encoding.UTF8.GetBytes(answer[2]);
			context.Response.StatusCode = int.Parse(answer[0]);
			context.Response.ContentType = answer[1];
			try {
				context.Response.OutputStream.Write(data, 0, data.Length);
				context.Response.Close();
			} catch (Exception) {
				// the client went away
			}
		}

		public void Dispose() {
			m_Listener.Close();
		}
	}

	/// <summary>
	/// Debian's aiosmtpd storing each message in a Maildir, on its own port.
	/// </summary>
	public class MailServer : IDisposable {
		public readonly int Port = ServiceRun.FreePort();
		public readonly string Maildir = Path.Combine(Path.GetTempPath(), "clonet-mail-" + Guid.NewGuid().ToString("N"));
		private readonly Process m_Process;

		public MailServer() {
			foreach (string sub in new[] { "tmp", "new", "cur" }) {
				Directory.CreateDirectory(Path.Combine(Maildir, sub));
			}
			m_Process = ServiceRun.Background(String.Format("/usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:{0} -c aiosmtpd.handlers.Mailbox {1}",
				Port, Maildir), Maildir + ".log");
			ServiceRun.WaitForPort(Port);
		}

		public string[] Messages() {
			return Directory.GetFiles(Path.Combine(Maildir, "new")).Select(File.ReadAllText).ToArray();
		}

		public void Dispose() {
			m_Process.Kill();
			Directory.Delete(Maildir, true);
			File.Delete(Maildir + ".log");
		}
	}
}
