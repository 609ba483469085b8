/*
 * Runs the coordinator process. Start loads setting.ini from the per-user data folder, builds the
 * Orkest client and cSherpaRdp, hooks SIGINT and SIGTERM, and starts a background thread. That
 * thread asks Orkest for jobs every three seconds and passes each job to cSherpaRdp.CreateSession.
 * IsWork is the loop flag, cleared by the signal handler or a caller. Stop joins the poll thread
 * before closing all sessions, so IsWork must be cleared first.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace SherpaCoordinator
{
	public static class App
	{
		public static ClassLog cLog;
		public static ClassSetting cSetting;
		public static ClassOrkest cOrkest;
		public static ClassSherpaRdp cSherpaRdp;
		public static volatile bool IsWork;

		public const string FileXFreeRdp = "/usr/bin/xfreerdp";
		public static string PathXFreeRdp => Path.GetDirectoryName(FileXFreeRdp);
		public static string PathData => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "SherpaCoordinator");
		public static string PathWLOG => Path.Combine(PathData, "WLOG");

		private static Thread pollThread;
		private static PosixSignalRegistration sigInt, sigTerm;

		public static void Start()
		{
			// Creating WLOG also creates PathData, which ClassLog needs before it can append.
			Directory.CreateDirectory(PathWLOG);
			cLog = new ClassLog(PathData);
			try
			{
				string file = Path.Combine(PathData, "setting.ini");
				cSetting = new ClassSetting(file);
				if (!ClassSystem.IsNotEmpty(cSetting.GetString("OrkestServer", "")) || !ClassSystem.IsNotEmpty(cSetting.GetString("OrkestRobotGUID", "")))
				{
					cLog.WriteProcessLog($"Settings error: set OrkestServer and OrkestRobotGUID in {file}");
					return;
				}
				cOrkest = new ClassOrkest();
				cSherpaRdp = new ClassSherpaRdp();
				// ??= keeps one registration per process when Start runs more than once.
				sigInt ??= PosixSignalRegistration.Create(PosixSignal.SIGINT, OnSignal);
				sigTerm ??= PosixSignalRegistration.Create(PosixSignal.SIGTERM, OnSignal);
				IsWork = true;
				pollThread = new Thread(Poll) { IsBackground = true };
				pollThread.Start();
				cLog.WriteProcessLog($"SherpaCoordinator started. OrkestServer: {cSetting.GetString("OrkestServer", "")}");
			}
			catch (Exception ex)
			{
				cLog.WriteProcessLog(ex);
			}
		}

		private static void OnSignal(PosixSignalContext context)
		{
			// Cancel suppresses the default termination; the poll loop then ends after its current
			// pass.
			context.Cancel = true;
			IsWork = false;
		}

		private static void Poll()
		{
			while (IsWork)
			{
				foreach (ClassOrkest.UnattendedJobData job in cOrkest.GetUnattendedJobs())
				{
					cSherpaRdp.CreateSession(job);
				}
				Thread.Sleep(3000);
			}
		}

		public static void Stop()
		{
			pollThread?.Join();
			cSherpaRdp?.CloseAllSession();
			cLog.WriteProcessLog("SherpaCoordinator stopped");
		}
	}
}
