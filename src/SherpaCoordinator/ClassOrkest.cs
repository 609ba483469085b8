/*
 * Talks to the REST server named in OrkestServer, with a 10-second timeout. GetUnattendedJobs
 * fetches this robot's job list and AddLog posts a log entry. Errors go to ProcessLog.txt and are
 * not thrown. The job list falls back to empty, so a polling caller gets nothing that round and
 * tries again later.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using RestSharp;

namespace SherpaCoordinator
{
	public class ClassOrkest
	{
		public class UnattendedJobData
		{
			public string JobGUID { get; set; } = "";
			public string MachineIP { get; set; } = "";
			public string MachineLogin { get; set; } = "";
			public string MachinePassword { get; set; } = "";
			public string MachineHeartbeat { get; set; } = "";

			public string WindowTitle()
			{
				return Regex.Replace($"Sherpa_{MachineIP}_{MachineLogin}", @"[^\w.-]", "_");
			}
		}

		private RestClient client;
		private string robotGUID;

		public int TimeResetHungSessions { get; set; }

		public ClassOrkest()
		{
			client = new RestClient(new RestClientOptions(App.cSetting.GetString("OrkestServer", "")) { Timeout = TimeSpan.FromSeconds(10) });
			robotGUID = App.cSetting.GetString("OrkestRobotGUID", "");
			// Defaults to 30 when the setting is missing or is not an integer.
			TimeResetHungSessions = App.cSetting.GetInt32("TimeResetHungSessions", 30);
		}

		internal List<UnattendedJobData> GetUnattendedJobs()
		{
			try
			{
				RestRequest request = new RestRequest("unattended-jobs").AddQueryParameter("robotGUID", robotGUID);
				RestResponse<List<UnattendedJobData>> response = client.Execute<List<UnattendedJobData>>(request);
				if (response.IsSuccessful && response.Data != null)
				{
					App.cLog.WriteProcessLog($"Unattended jobs received: {response.Data.Count}");
					return response.Data;
				}
				// Logs the response body if there is one, otherwise the transport error message.
				App.cLog.WriteProcessLog($"Orkest GetUnattendedJobs error: {(String.IsNullOrEmpty(response.Content) ? response.ErrorMessage : response.Content)}");
			}
			catch (Exception ex)
			{
				App.cLog.WriteProcessLog(ex);
			}
			return new List<UnattendedJobData>();
		}

		internal void AddLog(string text, string level)
		{
			try
			{
				RestRequest request = new RestRequest("log", Method.Post).AddJsonBody(new { robotGUID, text, level });
				RestResponse response = client.Execute(request);
				if (!response.IsSuccessful)
				{
					App.cLog.WriteProcessLog($"Orkest AddLog error: {(String.IsNullOrEmpty(response.Content) ? response.ErrorMessage : response.Content)}");
				}
			}
			catch (Exception ex)
			{
				App.cLog.WriteProcessLog(ex);
			}
		}
	}
}
