/*
 * Reads key=value lines into a dictionary; a missing file leaves it empty, so every getter returns
 * its default.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SherpaCoordinator
{
	public class ClassSetting
	{
		private Dictionary<string, string> values = new Dictionary<string, string>();

		public ClassSetting(string file)
		{
			if (!File.Exists(file))
			{
				return;
			}
			foreach (string line in File.ReadAllLines(file))
			{
				int n = line.IndexOf('=');
				if (n > 0)
				{
					// Splits at the first '=', so a value may itself contain '='. Lines with no
					// key are skipped, and a repeated key keeps its last value.
					values[line.Substring(0, n).Trim()] = line.Substring(n + 1).Trim();
				}
			}
		}

		public string GetString(string name, string defaultValue)
		{
			return values.TryGetValue(name, out string value) ? value : defaultValue;
		}

		public int GetInt32(string name, int defaultValue)
		{
			return Int32.TryParse(GetString(name, ""), out int value) ? value : defaultValue;
		}
	}
}
