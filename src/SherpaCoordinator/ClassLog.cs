/*
 * Appends timestamped lines to text files in one folder and echoes each line to the console; the
 * lock keeps threads from interleaving them.
 */
using System;
using System.IO;

namespace SherpaCoordinator
{
	public class ClassLog
	{
		private string path;
		private object lockWrite = new object();

		public ClassLog(string path)
		{
			this.path = path;
		}

		public void WriteLog(string text)
		{
			Write("Log.txt", text);
		}

		public void WriteProcessLog(string text)
		{
			Write("ProcessLog.txt", text);
		}

		public void WriteProcessLog(Exception ex)
		{
			Write("ProcessLog.txt", ex.ToString());
		}

		private void Write(string fileName, string text)
		{
			string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {text}";
			lock (lockWrite)
			{
				Console.WriteLine(line);
				try
				{
					// Write failures are swallowed so logging never throws, and the console line
					// is still printed.
					File.AppendAllText(Path.Combine(path, fileName), line + Environment.NewLine);
				}
				catch
				{
				}
			}
		}
	}
}
