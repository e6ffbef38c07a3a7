/*
 * Runs the agent against a temporary data folder made for each test. The constructor makes a
 * Newrolert folder inside it, and Dispose deletes the whole tree. Start writes config.txt there,
 * points XDG_CONFIG_HOME at the folder and resets the agent's private static paths by reflection
 * before starting it. The tests check the single ServiceLog file under Logs. The two modem tests
 * run gsm_modem.py with a port path and an outbox file, call the private MainThread or SendSMS by
 * reflection, and compare the outbox lines.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// Start sets static paths and the data folder comes from the environment, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RalnoVel.CL.Tests
{
	public class AgentTests : IDisposable
	{
		/// <summary>
		/// A Guid in "N" form, 32 hex digits with no dashes, gives each test instance its own
		/// folder, so files from one test are never seen by another.
		/// </summary>
		string dataFolder = Path.Combine(Path.GetTempPath(), "newrolert_" + Guid.NewGuid().ToString("N"));
		string agentFolder;

		public AgentTests()
		{
			agentFolder = Directory.CreateDirectory(Path.Combine(dataFolder, "Newrolert")).FullName;
		}

		public void Dispose()
		{
			Directory.Delete(dataFolder, true);
		}

		internal static Recepients Recepient(string phNo, string daysFrom, string daysTo, string hrsFrom, string hrsTo)
		{
			return new Recepients { PhNo = phNo, DaysFrom = daysFrom, DaysTo = daysTo, HrsFrom = hrsFrom, HrsTo = hrsTo };
		}

		// Writes the config (none when portName is null), puts back the static paths that an earlier
		// Start prefixed, and starts the agent on this test's data folder.
		NewrolertAgentService Start(string portName, string alertFile, params Recepients[] recepients)
		{
			if (portName != null)
			{
				ConfigFileClass config = new ConfigFileClass { PortName = portName, alertConfig = new[] { new AlertFileConfig { alertFileName = alertFile, recepients = recepients } } };
				File.WriteAllText(Path.Combine(agentFolder, "config.txt"), JsonSerializer.Serialize(config));
			}
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dataFolder);
			SetStatic("NEWROLERT_DIR_PATH", "");
			SetStatic("CONFIG_FILE_PATH", Path.DirectorySeparatorChar + "config.txt");
			SetStatic("LICENSE_FILE_PATH", Path.DirectorySeparatorChar + "license.lsc");
			NewrolertAgentService service = new NewrolertAgentService();
			service.Start();
			return service;
		}

		static void SetStatic(string name, string value)
		{
			// GetField returns null for an unknown name, so a renamed field shows up here as a
			// NullReferenceException.
			typeof(NewrolertAgentService).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);
		}

		static Process StartModem(string port, string outbox)
		{
			Process modem = Process.Start("python3", new[] { Path.Combine(AppContext.BaseDirectory, "gsm_modem.py"), port, outbox });
			// SpinUntil returns false after 10000 ms, so the test fails here if the port never
			// appears, before the agent tries to open it.
			Assert.True(SpinWait.SpinUntil(() => File.Exists(port), 10000));
			return modem;
		}

		string Log()
		{
			// Single throws when there is no log file or more than one, so every log assertion
			// also checks that the agent wrote exactly one.
			return File.ReadAllText(Directory.GetFiles(Path.Combine(agentFolder, "Logs"), "ServiceLog_*.txt").Single());
		}

		[Fact]
		public void Start_WithoutLicence_LogsWritesBatchFilesAndSendsNothing()
		{
			string alert = Path.Combine(dataFolder, "alert.txt");
			File.WriteAllText(alert, "pending");
			using (Start("modem", alert))
			{
				// This gives the agent a second to act before the using block disposes it; the
				// missing MsgCount and the alert file still on disk then show that nothing was
				// sent.
				Thread.Sleep(1000);
			}
			string log = Log();
			Assert.Contains("SMS agent started", log);
			Assert.Contains("Product Activation Failed.", log);
			Assert.DoesNotContain("MsgCount", log);
			Assert.True(File.Exists(alert));
			string svc = Path.Combine(agentFolder, "SVC");
			// The batch files end in CRLF on every platform, so the expected text carries "\r\n".
			Assert.EndsWith("NewrolertAgent.exe\"\r\n", File.ReadAllText(Path.Combine(svc, "run.bat")));
			Assert.Equal("taskkill /f /im NewrolertAgent.exe\r\n", File.ReadAllText(Path.Combine(svc, "kill.bat")));
			Assert.Equal("wmic bios get serialnumber\r\n", File.ReadAllText(Path.Combine(svc, "srno.bat")));
		}

		[Fact]
		public void Start_WithoutConfig_LogsTheErrorAndThrows()
		{
			// With no config written, the agent's Start throws, but the log already names
			// config.txt, so the error is logged before the throw.
			Assert.Throws<FileNotFoundException>(() => Start(null, null));
			Assert.Contains("config.txt", Log());
		}

		// Needs the modem-line shim preloaded (see README); enters the loop behind the licence check.
		[Fact]
		public async Task SendingLoop_TextsEachPartToTheRecipientsScheduledNow_ThenDeletesTheAlert()
		{
			string port = Path.Combine(dataFolder, "modem");
			string outbox = Path.Combine(dataFolder, "outbox.txt");
			string alert = Path.Combine(dataFolder, "alert.txt");
			// 150 + 150 + 20 = 320 characters, which the agent is expected to send as three parts,
			// logged as "MsgCount: 3" and "SMS 3/3".
			string[] parts = { new string('a', 150), new string('b', 150), new string('c', 20) };
			File.WriteAllText(alert, string.Concat(parts));
			Process modem = StartModem(port, outbox);
			try
			{
				// The next hour wraps with % 24, so at 23 it gives "0". Recipient 9000000002 is
				// set to that same hour for both HrsFrom and HrsTo, so it is out of schedule now.
				// "9am" makes the schedule check fail to parse and log a Schedule Error for
				// 9000000003. Only 9000000001 should receive texts.
				string later = ((DateTime.Now.Hour + 1) % 24).ToString();
				using (NewrolertAgentService service = Start(port, alert, Recepient("9000000003", "ALL", "ALL", "9am", "5pm"), Recepient("9000000001", "ALL", "ALL", "ANY", "ANY"), Recepient("9000000002", "ALL", "ALL", later, later)))
				{
					// The loop first finds the config half-written, as during an edit.
					string config = Path.Combine(agentFolder, "config.txt");
					string json = File.ReadAllText(config);
					File.WriteAllText(config, json.Substring(0, json.Length / 2));
					MethodInfo mainThread = typeof(NewrolertAgentService).GetMethod("MainThread", BindingFlags.NonPublic | BindingFlags.Instance);
					Task loop = Task.Run(() => mainThread.Invoke(service, null));
					// Each wait also ends when the loop task completes, so a loop that stops early
					// fails fast instead of using up the whole timeout.
					Assert.True(SpinWait.SpinUntil(() => Log().Contains("Config Error") || loop.IsCompleted, 10000));
					File.WriteAllText(config, json);
					Assert.True(SpinWait.SpinUntil(() => !File.Exists(alert) || loop.IsCompleted, 120000));
					service.Stop();
					// WhenAny returns the loop task only if it finished within 20 s of Stop;
					// otherwise it returns the delay and Assert.Same fails.
					Assert.Same(loop, await Task.WhenAny(loop, Task.Delay(20000)));
				}
				// The outbox holds one line per part, with the number given a +91 prefix and a tab
				// before the text.
				Assert.Equal(parts.Select(part => "+919000000001\t" + part), File.ReadAllLines(outbox));
				string log = Log();
				Assert.Contains("MsgCount: 3", log);
				Assert.Contains("SMS 3/3", log);
				Assert.Contains("Schedule Error: 9000000003", log);
			}
			finally
			{
				// The script is killed in finally so it does not outlive a failed assertion.
				modem.Kill();
			}
		}

		// Needs the modem-line shim preloaded; the modem goes away while a message is being written.
		[Fact]
		public async Task SendSMS_AfterAFailedWrite_OpensThePortForTheNextMessage()
		{
			string port = Path.Combine(dataFolder, "modem");
			string outbox = Path.Combine(dataFolder, "outbox.txt");
			MethodInfo sendSMS = typeof(NewrolertAgentService).GetMethod("SendSMS", BindingFlags.NonPublic | BindingFlags.Instance);
			Process modem = StartModem(port, outbox);
			using (NewrolertAgentService service = Start(port, null))
			{
				// This SendSMS starts on a worker so the modem can be killed 250 ms later, while
				// the message is being written.
				Task lost = Task.Run(() => sendSMS.Invoke(service, new object[] { "9000000001", "lost" }));
				Thread.Sleep(250);
				modem.Kill();
				modem.WaitForExit();
				await lost;
				// The old port file is deleted, so StartModem's wait can only succeed once the new
				// script has made its port.
				File.Delete(port);
				modem = StartModem(port, outbox);
				sendSMS.Invoke(service, new object[] { "9000000002", "sent" });
			}
			modem.Kill();
			Assert.Contains("COM Port Error: 9000000001", Log());
			// Only the second message reaches the outbox, which shows the port was opened again
			// after the failed write.
			Assert.Equal(new[] { "+919000000002\tsent" }, File.ReadAllLines(outbox));
		}
	}
}
