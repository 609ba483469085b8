/*
 * Launches and tracks FreeRDP client processes, one per job window title, for unattended jobs.
 * CreateSession builds the command line, passes the password through standard input and records a
 * SessionItem in the shared Sessions list. Refresh prunes entries whose process has ended and
 * reports transport failures found in each session's log file. CloseSession and CloseAllSession
 * kill entries and drop them. Each entry point calls Refresh first, so its decisions see only live
 * processes, and ResetHungSessionCache remembers when each title was last launched.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Globalization;
using System.Text;

namespace SherpaCoordinator
{
	public class ClassSherpaRdp
	{
		private SynchronizedCollection<SessionItem> Sessions = new SynchronizedCollection<SessionItem>();
		
		/// <summary>
		/// Maps a window title to the UTC time of its last launch; written by CreateSession and
		/// read by NeedResetHungSession so that a reset is not repeated sooner than the configured
		/// interval.
		/// </summary>
		private Dictionary<string, DateTime> ResetHungSessionCache = new Dictionary<string, DateTime>();

		public ClassSherpaRdp()
		{
		}

		internal void CloseAllSession()
		{
			try
			{
				Refresh();
				// Refresh runs first so that only live processes are killed; the list is cleared
				// once, after the loop.
				for (int i = 0; i < Sessions.Count; i++)
				{
					Sessions[i].Kill();
				}
				Sessions.Clear();
			}
			catch (Exception ex)
			{
				App.cLog.WriteProcessLog(ex);
			}
		}

		/// <summary>
		/// An existing session counts as hung only when both the UTC heartbeat and the last launch
		/// of the same title are at least TimeResetHungSessions minutes old. For example, with 30
		/// minutes, a heartbeat 40 minutes old but a launch 10 minutes ago gives false.
		/// </summary>
		private bool NeedResetHungSession(ClassOrkest.UnattendedJobData job)
		{
			try
			{
				if (String.IsNullOrEmpty(job.MachineHeartbeat))
				{
					return false;
				}
				DateTime now = DateTime.UtcNow;
				// The heartbeat must match this exact format; anything else throws and is caught
				// below, which returns false.
				DateTime endSessionDate = DateTime.ParseExact(job.MachineHeartbeat, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
				TimeSpan span = now - endSessionDate;
				if (span.TotalMinutes < App.cOrkest.TimeResetHungSessions)
				{
					return false;
				}
				string windowTitle = job.WindowTitle();
				// A title with no cache entry is judged by the heartbeat alone.
				if (ResetHungSessionCache.ContainsKey(windowTitle))
				{
					endSessionDate = ResetHungSessionCache[windowTitle];
					span = now - endSessionDate;
					if (span.TotalMinutes < App.cOrkest.TimeResetHungSessions)
					{
						return false;
					}
				}
				return true;
			}
			catch (Exception ex)
			{
				App.cLog.WriteProcessLog(ex);
				return false;
			}
		}

		/// <summary>
		/// Returns without launching when a live session with the same title exists and is not
		/// hung; a hung one is closed and then relaunched.
		/// </summary>
		internal void CreateSession(ClassOrkest.UnattendedJobData job)
		{
			try
			{
				Refresh();
				string windowTitle = job.WindowTitle();
				for (int i = 0; i < Sessions.Count; i++)
				{
					if (Sessions[i].WindowTitle == windowTitle)
					{
						if (NeedResetHungSession(job))
						{
							CloseSession(job);
							App.cLog.WriteProcessLog($"The suspended session was reset. Preset reset time: {App.cOrkest.TimeResetHungSessions} minutes. MachineIP: {job.MachineIP}, MachineLogin: {job.MachineLogin}, WindowTitle: {windowTitle}");
							App.cOrkest.AddLog($"The suspended session was reset. Preset reset time: {App.cOrkest.TimeResetHungSessions} minutes. MachineIP: {job.MachineIP}, MachineLogin: {job.MachineLogin}, WindowTitle: {windowTitle}", "Critical");
							// Stops the loop because CloseSession has already changed Sessions,
							// then falls through to launch a replacement.
							break;
						}
						App.cLog.WriteProcessLog($"Session already exists. MachineIP: {job.MachineIP}, MachineLogin: {job.MachineLogin}, WindowTitle: {windowTitle}");
						return;
					}
				}
				// Recorded before the launch, so the hung check counts from this attempt even if
				// the start fails below.
				ResetHungSessionCache[windowTitle] = DateTime.UtcNow;
				string domain = job.MachineIP;
				string user = job.MachineLogin;
				// A login such as CORP\bob splits into domain CORP and user bob; a login without a
				// backslash keeps the machine IP as the domain.
				if (job.MachineLogin.Contains("\\"))
				{
					int n = job.MachineLogin.IndexOf("\\");
					if (n > -1)
					{
						domain = job.MachineLogin.Substring(0, n);
						user = job.MachineLogin.Substring(n + 1);
					}
				}
				int width = App.cSetting.GetInt32("DesktopWidth", 1600);
				// Only negative settings fall back to the defaults; zero passes through unchanged.
				if (width < 0)
				{
					width = 1600;
				}
				int height = App.cSetting.GetInt32("DesktopHeight", 800);
				if (height < 0)
				{
					height = 800;
				}
				string cert = App.cSetting.GetString("CertificateNameFreeRdp", "");
				if (ClassSystem.IsNotEmpty(cert))
				{
					cert = " /cert:name:" + QuoteArgument(cert);
				}
				// /from-stdin:force makes the client read the password from standard input, which
				// is written after the start, so the password never appears in the arguments.
				string args = $"/audio-mode:2 /cert:ignore -clipboard -grab-keyboard -mouse-motion -decorations{cert} /t:{QuoteArgument(windowTitle)} /w:{width} /h:{height} /d:{QuoteArgument(domain)} /u:{QuoteArgument(user)} /from-stdin:force /v:{QuoteArgument(job.MachineIP)}";
				string logFile = Path.Combine(App.PathWLOG, windowTitle + ".log");
				// Removes the previous log for this title so that CheckExistsError later reads
				// only this run's output; a failed delete is ignored.
				try
				{
					File.Delete(logFile);
				}
				catch
				{
				}
				using Process proc = Process.Start(new ProcessStartInfo()
				{
					EnvironmentVariables =
					{
						["WLOG_APPENDER"] = "file",
						["WLOG_FILEAPPENDER_OUTPUT_FILE_NAME"] = windowTitle + ".log",
						["WLOG_FILEAPPENDER_OUTPUT_FILE_PATH"] = App.PathWLOG
					},
					WorkingDirectory = App.PathXFreeRdp,
					WindowStyle = ProcessWindowStyle.Hidden,
					UseShellExecute = false,
					CreateNoWindow = true,
					RedirectStandardInput = true,
					FileName = App.FileXFreeRdp,
					Arguments = args
				});
				Sessions.Add(new SessionItem(){WindowTitle = windowTitle, ProcId = proc.Id, SessionId = proc.SessionId, JobGUID = job.JobGUID, MachineIP = job.MachineIP, MachineLogin = job.MachineLogin });
				proc.StandardInput.WriteLine(job.MachinePassword);
				// Closing standard input ends the password input for the client.
				proc.StandardInput.Close();
				App.cLog.WriteProcessLog($"RdpSession {job.MachineIP}:{user}:{ClassSystem.MaskPassword(job.MachinePassword)} created with Id: {proc.Id}, SessionId: {proc.SessionId}. WindowTitle: {windowTitle}");
			}
			catch (Exception ex)
			{
				App.cLog.WriteProcessLog(ex);
			}
		}

		/// <summary>
		/// Quotes a value as one Windows command-line argument. Backslashes stay literal unless
		/// they come before a quote. For example, a"b becomes "a\"b" and dir\ becomes "dir\\". A
		/// null value gives an empty quoted argument.
		/// </summary>
		private static string QuoteArgument(string value)
		{
			if (value == null)
			{
				return "\"\"";
			}
			StringBuilder sb = new StringBuilder("\"");
			int backslashes = 0;
			foreach (char ch in value)
			{
				if (ch == '\\')
				{
					backslashes++;
					continue;
				}
				if (ch == '"')
				{
					// Backslashes before a quote are doubled, and one more backslash escapes the
					// quote itself.
					sb.Append('\\', backslashes * 2 + 1);
				}
				else
				{
					sb.Append('\\', backslashes);
				}
				sb.Append(ch);
				backslashes = 0;
			}
			// Trailing backslashes are doubled so that the closing quote still ends the argument.
			sb.Append('\\', backslashes * 2);
			sb.Append('"');
			return sb.ToString();
		}

		internal void Refresh()
		{
			try
			{
				for (int i = 0; i < Sessions.Count; i++)
				{
					bool procExists = false;
					try
					{
						if (Sessions[i].ProcId > 0)
						{
							using Process proc = Process.GetProcessById(Sessions[i].ProcId);
							// The name must match the FreeRDP executable, so an unrelated process
							// that reuses the id does not keep the entry.
							if (proc.ProcessName == Path.GetFileNameWithoutExtension(App.FileXFreeRdp))
							{
								Sessions[i].SessionId = proc.SessionId;
								procExists = true;
							}
						}
					}
					catch
					{
					}
					if (!procExists)
					{
						CheckExistsError(Sessions[i]);
						Sessions.RemoveAt(i);
						// Steps back so that the item shifted into slot i is not skipped.
						i--;
					}
				}
			}
			catch (Exception ex)
			{
				App.cLog.WriteProcessLog(ex);
			}
		}

		/// <summary>
		/// Kills and removes only the first entry with the job's title.
		/// </summary>
		internal void CloseSession(ClassOrkest.UnattendedJobData job)
		{
			try
			{
				Refresh();
				string windowTitle = job.WindowTitle();
				for (int i = 0; i < Sessions.Count; i++)
				{
					if (Sessions[i].WindowTitle == windowTitle)
					{
						Sessions[i].Kill();
						Sessions.RemoveAt(i);
						break;
					}
				}
			}
			catch (Exception ex)
			{
				App.cLog.WriteProcessLog(ex);
			}
		}

		/// <summary>
		/// Reports a transport failure found in the session's FreeRDP log as a Critical job entry,
		/// then deletes the log; any I/O error is ignored.
		/// </summary>
		private void CheckExistsError(SessionItem sessionItem)
		{
			try
			{
				string logFile = Path.Combine(App.PathWLOG, sessionItem.WindowTitle + ".log");
				if (!File.Exists(logFile))
				{
					return;
				}
				if (File.ReadAllText(logFile).Contains("ERRCONNECT_CONNECT_TRANSPORT_FAILED"))
				{
					App.cOrkest.AddLog($"Failed new RDP connection for job {sessionItem.JobGUID}: {sessionItem.MachineIP} : {sessionItem.MachineLogin}: ERRCONNECT_CONNECT_TRANSPORT_FAILED", "Critical");
				}
				File.Delete(logFile);
			}
			catch
			{
			}
		}
	}

	public class SessionItem
	{
		public int ProcId { get; set; }
		public int SessionId { get; set; }

		public string WindowTitle { get; set; } = "";
		public DateTime StartTime { get; set; } = DateTime.Now;

		public string JobGUID { get; set; } = "";
		public string MachineIP { get; set; } = "";
		public string MachineLogin { get; set; } = "";

		/// <summary>
		/// True once more than 10 minutes have passed since the item was created, measured in local
		/// time.
		/// </summary>
		public bool IsExpired
		{
			get
			{
				if ((DateTime.Now - StartTime).TotalMinutes > 10)
				{
					return true;
				}
				return false;
			}
		}

		/// <summary>
		/// Kills the process and zeroes ProcId so that later calls return early; a process that has
		/// already exited throws and the error is ignored.
		/// </summary>
		internal void Kill()
		{
			try
			{
				if (ProcId == 0)
				{
					return;
				}
				using Process proc = Process.GetProcessById(ProcId);
				App.cLog.WriteProcessLog($"Session kill: WindowTitle: {WindowTitle}; ProcId: {ProcId}");
				proc.Kill();
				ProcId = 0;
			}
			catch
			{
			}
		}
	}
}
