/*
 * Integration tests that start App in-process or as a separate dotnet process. They run it against
 * a Python Orkest server script, loopback freerdp-shadow-cli robot machines and xfreerdp. They
 * then check the logs, the server's output and /proc. Each test gets a fresh data folder through
 * XDG_CONFIG_HOME, and Dispose stops App and kills every process it started.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SherpaCoordinator.Tests
{
	// Runs App against the Orchestrator stand-in, the real xfreerdp and freerdp-shadow-cli (DISPLAY must be set).
	public class CoordinatorTests : IDisposable
	{
		private const string Guid = "6f1c2d3e-0000-4000-8000-000000000001";
		/// <summary>
		/// Walks five levels up from the test build output to the stubs folder.
		/// </summary>
		private static readonly string Stub = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/orchestrator.py"));
		private readonly string data;
		/// <summary>
		/// Collects the server script's stdout; tests search it for the AddLog lines it prints.
		/// </summary>
		private readonly StringBuilder orkest = new StringBuilder();
		private readonly List<Process> processes = new List<Process>();

		public CoordinatorTests()
		{
			// On Linux ApplicationData follows XDG_CONFIG_HOME, so App.PathData points into this
			// new temp folder.
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory().FullName);
			data = App.PathData;
			Directory.CreateDirectory(data);
		}

		public void Dispose()
		{
			// IsWork is cleared first because Stop joins the poll thread, which exits only once
			// the flag is false.
			if (App.IsWork)
			{
				App.IsWork = false;
				App.Stop();
			}
			foreach (Process process in processes)
			{
				process.Kill(true);
			}
		}

		private Process Run(string file, string args, StringBuilder output = null)
		{
			Process process = Process.Start(new ProcessStartInfo(file, args) { RedirectStandardOutput = output != null });
			processes.Add(process);
			if (output != null)
			{
				// Output arrives on other threads, hence the lock, which Text also takes.
				process.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
				process.BeginOutputReadLine();
			}
			return process;
		}

		private static string Text(StringBuilder output)
		{
			lock (output) return output.ToString();
		}

		private string Log(string name = "ProcessLog.txt")
		{
			string file = Path.Combine(data, name);
			return File.Exists(file) ? File.ReadAllText(file) : "";
		}

		private static void WaitFor(Func<bool> condition)
		{
			// At most 150 tries 200 ms apart, about 30 seconds; the final check makes a timeout
			// fail the test.
			for (int i = 0; i < 150 && !condition(); i++)
			{
				Thread.Sleep(200);
			}
			Assert.True(condition());
		}

		private static int FreePort()
		{
			// Port 0 lets the OS pick a free port, which is then released for the caller to bind.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		private static int Listening(int port)
		{
			WaitFor(() =>
			{
				try
				{
					using TcpClient client = new TcpClient("127.0.0.1", port);
					return true;
				}
				catch
				{
					return false;
				}
			});
			return port;
		}

		private int StartRobotMachine(string security = "-auth")
		{
			int port = FreePort();
			// Serves RDP on loopback only; the builder just drains its stdout.
			Run("freerdp-shadow-cli", $"/bind-address:127.0.0.1 /port:{port} {security}", new StringBuilder());
			return Listening(port);
		}

		private static string Robot(string job, string machine, string login, string heartbeat = "")
		{
			// The $$ raw string keeps single braces as JSON and interpolates {{...}}. Backslashes
			// in the login are doubled for JSON, so DOMAIN\robot is written as DOMAIN\\robot.
			return $$"""{"CoordinatorGUID": "{{Guid}}", "JobGUID": "{{job}}", "MachineIP": "{{machine}}", "MachineLogin": "{{login.Replace("\\", "\\\\")}}", "MachinePassword": "Secret1", "MachineHeartbeat": "{{heartbeat}}"}""";
		}

		// Starts the Orchestrator stand-in with these robots and writes setting.ini for it.
		private void Configure(string robot, string settings = "")
		{
			int port = FreePort();
			string robots = Path.Combine(data, "robots.json");
			File.WriteAllText(robots, $"[{robot}]");
			// -u makes Python unbuffered so each line reaches orkest at once.
			Run("python3", $"-u {Stub} {port} {robots}", orkest);
			Listening(port);
			File.WriteAllText(Path.Combine(data, "setting.ini"), $"OrkestServer=http://127.0.0.1:{port}\nOrkestRobotGUID={Guid}\n{settings}");
		}

		private static bool Alive(int pid)
		{
			string stat = $"/proc/{pid}/stat";
			// A zombie shows state Z after the parenthesised command name in stat, so it counts as
			// dead, like a missing entry.
			return File.Exists(stat) && !File.ReadAllText(stat).Contains(") Z ");
		}

		[Fact]
		public void StartWithoutSettings_PrintsErrorAndExits()
		{
			StringBuilder output = new StringBuilder();
			// The child inherits XDG_CONFIG_HOME, so it uses this test's empty data folder and is
			// expected to log the settings error and exit.
			Process coordinator = Run("dotnet", typeof(App).Assembly.Location, output);
			Assert.True(coordinator.WaitForExit(30000));
			coordinator.WaitForExit(); // and for the rest of its output
			Assert.Contains($"set OrkestServer and OrkestRobotGUID in {Path.Combine(data, "setting.ini")}", Text(output));

			File.WriteAllText(Path.Combine(data, "setting.ini"), "OrkestServer=http://127.0.0.1:1\nOrkestRobotGUID=\n");
			// An empty OrkestRobotGUID makes Start return before setting IsWork.
			App.Start();
			Assert.False(App.IsWork);
		}

		[Fact]
		public void Poll_OpensOneSessionForEachJob()
		{
			// The robot machine checks DOMAIN\robot's password by NLA: its NTLM hash of Secret1.
			string sam = Path.Combine(data, "sam");
			File.WriteAllText(sam, "robot:DOMAIN::ed50bdc9faa370e31ac4ee119fd51f48:::\n");
			int port = StartRobotMachine($"/sec:nla /sam-file:{sam}");
			Configure(Robot("job-1", $"127.0.0.1:{port}", "DOMAIN\\robot"), "DesktopWidth=1280\nDesktopHeight=720\n");
			App.Start();
			// Waiting for the "Session already exists" line means a later poll saw the job again,
			// so the single-creation check below covers repeated polls.
			WaitFor(() => Log().Contains("Session already exists"));
			// The password is expected masked as asterisks in the log.
			Match created = Regex.Match(Log(), $@"RdpSession 127\.0\.0\.1:{port}:robot:\*+ created with Id: (\d+)");
			// cmdline separates arguments with NUL bytes.
			string commandLine = File.ReadAllText($"/proc/{created.Groups[1].Value}/cmdline").Replace('\0', ' ');
			Assert.Contains($"/t:Sherpa_127.0.0.1_{port}_DOMAIN_robot /w:1280 /h:720 /d:DOMAIN /u:robot", commandLine);
			Assert.DoesNotContain("/p:", commandLine);
			Assert.Single(Regex.Matches(Log(), "created with Id"));
			Assert.DoesNotContain("Secret1", Log());
		}

		[Fact]
		public void Poll_ResetsHungSession()
		{
			// An old heartbeat with TimeResetHungSessions=0 makes the session count as hung on the
			// next poll.
			Configure(Robot("job-1", $"127.0.0.1:{StartRobotMachine()}", "robot", "2020-01-01 00:00:00"), "TimeResetHungSessions=0\n");
			App.Start();
			WaitFor(() => Text(orkest).Contains("AddLog Critical: The suspended session was reset. Preset reset time: 0 minutes"));
			int first = int.Parse(Regex.Match(Log(), @"created with Id: (\d+)").Groups[1].Value);
			Assert.Contains($"Session kill: WindowTitle: Sherpa_127.0.0.1_", Log());
			Assert.False(Alive(first));
			// After the reset, a later poll is expected to open a new session.
			WaitFor(() => Regex.Matches(Log(), "created with Id").Count >= 2);
		}

		[Fact]
		public void FailedConnection_IsReportedAndItsWlogRemoved()
		{
			// Nothing listens on this address and port, so the connection is expected to fail.
			Configure(Robot("job-failed", $"127.0.0.2:{FreePort()}", "robot"));
			App.Start();
			WaitFor(() => Text(orkest).Contains("AddLog Critical: Failed new RDP connection for job job-failed: 127.0.0.2:"));
			App.IsWork = false;
			App.Stop();
			// The failed session's WLOG file must be gone after Stop.
			Assert.Empty(Directory.GetFiles(App.PathWLOG));
		}

		[Fact]
		public void OrkestErrors_AreLoggedAndPollingGoesOn()
		{
			// Swapping the coordinator GUID in the robot data makes the server answer with an
			// error. Two such log lines prove that polling continued.
			Configure(Robot("job-1", "127.0.0.1", "robot").Replace(Guid, "another-coordinator"));
			App.Start();
			WaitFor(() => Regex.Matches(Log(), $"Unknown coordinator GUID: {Guid}").Count >= 2);
			App.IsWork = false;
			App.Stop();

			// A port with no listener gives connection refused on every poll while IsWork stays
			// true.
			File.WriteAllText(Path.Combine(data, "setting.ini"), $"OrkestServer=http://127.0.0.1:{FreePort()}\nOrkestRobotGUID={Guid}\n");
			App.Start();
			WaitFor(() => Regex.Matches(Log(), "GetUnattendedJobs error: Connection refused").Count >= 2);
			Assert.True(App.IsWork);
		}

		[Fact]
		public void Sigterm_StopsTheProgramAndKillsEverySession()
		{
			Configure(Robot("job-1", $"127.0.0.1:{StartRobotMachine()}", "robot"));
			StringBuilder output = new StringBuilder();
			Process coordinator = Run("dotnet", typeof(App).Assembly.Location, output);
			WaitFor(() => Text(output).Contains("created with Id"));
			int session = int.Parse(Regex.Match(Text(output), @"created with Id: (\d+)").Groups[1].Value);
			// SIGTERM reaches OnSignal; the process is then expected to exit after killing its
			// sessions.
			Process.Start("kill", $"-TERM {coordinator.Id}").WaitForExit();
			Assert.True(coordinator.WaitForExit(30000));
			coordinator.WaitForExit(); // and for the rest of its output
			Assert.Contains($"Session kill: WindowTitle: Sherpa_127.0.0.1_", Text(output));
			Assert.Contains("SherpaCoordinator stopped", Text(output));
			Assert.False(Alive(session));
		}

		[Fact]
		public void Logs_GoToTheirFilesAndTheConsole()
		{
			StringWriter console = new StringWriter();
			Console.SetOut(console);
			// With console output captured and no setting.ini yet, Start only logs the settings
			// error.
			App.Start();
			new Error("Disk full");
			Assert.Contains("Settings error", Log());
			Assert.Contains("SherpaAssistantConsole, Disk full", Log("Log.txt"));
			Assert.Contains("Settings error", console.ToString());
		}

		[Fact]
		public void DynamicXml_ReadsElementsAttributesAndLists()
		{
			dynamic xml = DynamicXml.Parse("<r xmlns=\"urn:r\" xmlns:a=\"urn:a\"><a:job id=\"7\"><name>One</name></a:job><item>x</item><item>y</item></r>");
			Assert.Equal("7", (string)xml.job.id);
			Assert.Equal("One", (string)xml.job.name);
			Assert.Equal(new List<object> { "x", "y" }, (List<object>)xml.item);
			// The asserts expect namespace prefixes to be ignored, attributes and children to be
			// read by local name, repeated elements to come back as a list and a missing member as
			// null.
			Assert.Null(xml.missing);
		}
	}
}
