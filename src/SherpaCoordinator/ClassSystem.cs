/*
 * Holds shared helpers and small result types: string checks, password masking, an error value
 * that logs itself when it carries an error, a pairing of that error with a DataTable, and a
 * display item for lists.
 */
using System;
using System.Data;

namespace SherpaCoordinator
{
	public static class ClassSystem
	{
		public static bool IsNotEmpty(string value)
		{
			return !String.IsNullOrEmpty(value);
		}

		/// <summary>
		/// Returns eight asterisks whatever the password's length, so the length is hidden; null or
		/// empty gives an empty string.
		/// </summary>
		public static string MaskPassword(string password)
		{
			return String.IsNullOrEmpty(password) ? "" : "********";
		}
	}

	public struct Error
	{
		private bool _YesError;
		public string Value;
		public string Caption;
		public string Tag;
		public bool YesError
		{
			get { return _YesError; }
		}
		/// <summary>
		/// Sets only the flag and writes no log.
		/// </summary>
		public Error(bool error)
		{
			Tag = "";
			Value = "";
			Caption = "SherpaAssistantConsole";
			_YesError = error;
		}

		/// <summary>
		/// Expects a non-null string. An empty one means no error and logs nothing; any other text
		/// marks an error and is logged when App.cLog is set.
		/// </summary>
		public Error(string _Value)
		{
			Tag = "";
			Value = _Value;
			Caption = "SherpaAssistantConsole";
			if (_Value.Length == 0)
				_YesError = false;
			else
				_YesError = true;
			if (YesError)
			{
				if (App.cLog != null) App.cLog.WriteLog(Caption + ", " + Value);
			}
		}

		public Error(Exception ex)
		{
			Tag = "";
			Value = "Ошибка: " + Environment.NewLine + ex.ToString();
			Caption = "SherpaAssistantConsole";
			_YesError = true;
			if (App.cLog != null) App.cLog.WriteLog(Caption + ", " + Value);
		}
		public static void Log(string caption, string value)
		{
			if (App.cLog != null) App.cLog.WriteLog(caption + ", " + value);
		}

		public static void Log(Exception ex)
		{
			if (App.cLog != null) App.cLog.WriteLog(ex.ToString());
		}

		internal void Log()
		{
			if (App.cLog != null) App.cLog.WriteLog(Caption + ", " + Value);
		}
	}

	public struct ErrorDataTable
	{
		public Error error;

		public DataTable table;

		public ErrorDataTable(string strerror)
		{
			error = new Error(strerror);
			table = null;
		}

		public ErrorDataTable(Exception ex)
		{
			error = new Error(ex);
			table = null;
		}

		/// <summary>
		/// A successful result: the error part is a non-error with an empty Value.
		/// </summary>
		public ErrorDataTable(DataTable _table)
		{
			error = new Error(false);
			table = _table;
		}
	}

	public class ComboItem
	{
		public Object Id;

		public string Value;

		public ComboItem() { }

		public ComboItem(Object id, string value)
		{
			Id = id;
			Value = value;
		}

		/// <summary>
		/// Returns Value so that list controls show the text while Id holds the key.
		/// </summary>
		public override string ToString()
		{
			return Value;
		}
	}
}
