/*
 * Tests ConfigData loading in a fresh temporary folder. Load1 reads the tag file cp_cli.in1, and
 * Load23 reads the server configuration from cp_cli.in2 or cp_cli.in3, written through
 * ServiceRun.WriteServerConfig. xUnit creates an instance per test, so each test gets its own
 * folder, and Dispose deletes it.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;
using ZallaDor.ClonetLib;

namespace ClonetTests {
	public class ConfigTests : IDisposable {
		private readonly string m_Dir = Path.Combine(Path.GetTempPath(), "clonet-config-" + Guid.NewGuid().ToString("N"));
		private readonly ConfigData m_Config = new ConfigData();

		public ConfigTests() {
			Directory.CreateDirectory(m_Dir);
			// Keeps the trailing separator, since the worker appends file names to m_DefaultPath
			// directly.
			m_Config.m_DefaultPath = m_Dir + "/";
			m_Config.m_IniFilePathAndName = Path.Combine(m_Dir, "cp_cli.in1");
		}

		public void Dispose() {
			Directory.Delete(m_Dir, true);
		}

		/// <summary>
		/// Null text writes no file, which tests the missing-file path. Otherwise each call
		/// overwrites the file, so only the latest text counts.
		/// </summary>
		private bool Load1(string text, out bool notFound) {
			if (text != null) {
				File.WriteAllText(m_Config.m_IniFilePathAndName, text);
			}
			return m_Config.Load1(out notFound);
		}

		[Fact]
		public void MissingTagFileGivesDefaults() {
			bool notFound;
			// A missing file counts as success, with notFound set and the defaults applied.
			Assert.True(Load1(null, out notFound));
			Assert.True(notFound);
			Assert.True(m_Config.m_UseManual);
			Assert.True(m_Config.m_SendAfterStart);
			Assert.Equal(new DateTime(1999, 1, 1, 0, 30, 0), m_Config.m_AutoTime);
			Assert.EndsWith("\\prenos\\out", m_Config.m_OutDir);
		}

		[Fact]
		public void TagFileIsParsedAndBadLinesRefused() {
			bool notFound;
			// The mail_send flags are positional after the address: send, receive, error, message.
			// "X" sets a flag and "-" clears it.
			Assert.True(Load1("<in_dir>/x/in/</in_dir>\n<mail_send>a@b.cz,X,-,X,-</mail_send>\n<usencts>1</usencts>\n<auto_time>01:02:03</auto_time>", out notFound));
			Assert.False(notFound);
			Assert.Equal("/x/in/", m_Config.m_InDir);
			Assert.Equal("a@b.cz", m_Config.m_MailList[0].m_Address);
			Assert.True(m_Config.m_MailList[0].m_OnSend && m_Config.m_MailList[0].m_OnError);
			Assert.False(m_Config.m_MailList[0].m_OnRcv || m_Config.m_MailList[0].m_OnMessage);
			Assert.False(m_Config.m_UseNCTS); // NCTS is off unless the server configuration enables it
			Assert.Equal(new DateTime(1999, 1, 1, 1, 2, 3), m_Config.m_AutoTime);

			// A mismatched closing tag, an unknown tag and a mail_send with too few fields each
			// make Load1 return false.
			Assert.False(Load1("<in_dir>/x</out_dir>", out notFound));
			Assert.False(Load1("<unknown>1</unknown>", out notFound));
			Assert.False(Load1("<mail_send>a@b.cz,X</mail_send>", out notFound));
		}

		[Fact]
		public void ServerConfigurationPrefersIn3OverIn2() {
			JObject config = JObject.Parse(File.ReadAllText(Path.Combine(ServiceRun.RepoDir, "stubs", "cloport.json")));
			// Fails while neither cp_cli.in2 nor cp_cli.in3 exists.
			Assert.False(m_Config.Load23());

			config["a"]["host"] = "server-two";
			ServiceRun.WriteServerConfig(config, Path.Combine(m_Dir, "cp_cli.in2"));
			Assert.True(m_Config.Load23());
			Assert.Equal("server-two", m_Config.m_HTTPS.Host);
			Assert.Equal("cgi-bin/send.cgi", m_Config.m_HTTPS.SendScript);
			Assert.Equal("/to_van", m_Config.m_CuDirMap[0].m_FTPDir);

			config["a"]["host"] = "server-three";
			ServiceRun.WriteServerConfig(config, Path.Combine(m_Dir, "cp_cli.in3"));
			// With both files present, cp_cli.in3 takes precedence.
			Assert.True(m_Config.Load23());
			Assert.Equal("server-three", m_Config.m_HTTPS.Host);
		}
	}
}
