/*
 * Scheduled daily job that asks the activity tracker to purge old visit data and reports the
 * outcome as a localized message.
 */
using EPiServer.BaseLibrary.Scheduling;
using EPiServer.DataAbstraction;
using EPiServer.LiveMonitor.Helpers;
using EPiServer.LiveMonitor.Services;
using EPiServer.PlugIn;
using System;

namespace EPiServer.LiveMonitor
{
	[ScheduledPlugIn(LanguagePath = "/livemonitor/plugin/maintenancejob", DefaultEnabled = true, InitialTime = "0", IntervalLength = 1, IntervalType = ScheduledIntervalType.Days)]
	public class LiveMonitorMaintenanceJob : JobBase
	{
		public const string LanguagePath = "/livemonitor/plugin/maintenancejob";

		public override string Execute()
		{
			var hasErrorResult = false;

			string clearingResult;
			try
			{
				ActivityTracker.Instance.CleanOldData();
				clearingResult = (LanguagePath + "/cleartargetok").Translate();
			}
			catch (Exception ex)
			{
				hasErrorResult = true;
				clearingResult = (LanguagePath + "/cleartargetfailed").Translate((object)ex.Message);
			}

			var result = (LanguagePath + "/cleanupcompleted").Translate() + clearingResult;
			// On failure the full message, including the exception text, is thrown instead of
			// returned, so the run ends with an exception that carries the localized text.
			if (hasErrorResult)
			{
				throw new Exception(result);
			}

			return result;
		}
	}
}
