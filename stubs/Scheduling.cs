// Stand-in for the CMS host: its scheduler. Runs the [ScheduledPlugIn] jobs of the add-ons on their
// interval and, as the host's admin page does, lists them at /admin/scheduledjobs with their last
// result and runs one by hand. Not the real host.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Routing;
using EPiServer.BaseLibrary.Scheduling;
using EPiServer.DataAbstraction;
using EPiServer.Framework.Localization;
using EPiServer.PlugIn;

namespace EPiServer.StandIn
{
	/// <summary>A [ScheduledPlugIn] job, its timer and its last run.</summary>
	public class ScheduledJob
	{
		private readonly Timer _timer;

		public ScheduledJob(Type type)
		{
			Type = type;
			Attribute = (ScheduledPlugInAttribute)type.GetCustomAttributes(typeof(ScheduledPlugInAttribute), false)[0];
			_timer = new Timer(_ => { Run(); Schedule(); });
		}

		/// <summary>The jobs found by Start.</summary>
		public static IList<ScheduledJob> All { get; private set; } = new List<ScheduledJob>();

		public Type Type { get; private set; }
		public ScheduledPlugInAttribute Attribute { get; private set; }
		public DateTime? NextRun { get; private set; }
		public DateTime? LastRun { get; private set; }
		public string LastResult { get; private set; }
		public bool LastFailed { get; private set; }

		public string Name
		{
			get { return Text("displayname", Attribute.DisplayName ?? Type.Name); }
		}

		public string Description
		{
			get { return Text("description", string.Empty); }
		}

		/// <summary>Finds the jobs in the assemblies, times the enabled ones and serves the jobs page.</summary>
		public static void Start(IEnumerable<Type> types)
		{
			All = types
				.Where(t => !t.IsAbstract && typeof(JobBase).IsAssignableFrom(t) && t.IsDefined(typeof(ScheduledPlugInAttribute), false))
				.Select(t => new ScheduledJob(t)).ToList();
			foreach (var job in All.Where(j => j.Attribute.DefaultEnabled))
			{
				job.Schedule();
			}
			RouteTable.Routes.Add(new ScheduledJobsPage());
		}

		/// <summary>Runs the job now; keeps its result, or the exception's message when it throws.</summary>
		public void Run()
		{
			lock (this)
			{
				LastRun = DateTime.Now;
				try
				{
					LastResult = ((JobBase)Activator.CreateInstance(Type)).Execute();
					LastFailed = false;
				}
				catch (Exception ex)
				{
					LastResult = ex.Message;
					LastFailed = true;
				}
			}
		}

		/// <summary>The first run is at InitialTime after midnight today, the next ones an interval apart; the timer waits for the first still to come.</summary>
		private void Schedule()
		{
			var interval = Interval(Attribute.IntervalType, Attribute.IntervalLength);
			if (interval <= TimeSpan.Zero)
			{
				return;
			}
			var next = DateTime.Today + TimeSpan.Parse(Attribute.InitialTime ?? "0", CultureInfo.InvariantCulture);
			while (next <= DateTime.Now)
			{
				next += interval;
			}
			NextRun = next;
			_timer.Change(Math.Max(0L, (long)(next - DateTime.Now).TotalMilliseconds), Timeout.Infinite);
		}

		private static TimeSpan Interval(ScheduledIntervalType type, int length)
		{
			switch (type)
			{
				case ScheduledIntervalType.Seconds: return TimeSpan.FromSeconds(length);
				case ScheduledIntervalType.Minutes: return TimeSpan.FromMinutes(length);
				case ScheduledIntervalType.Hours: return TimeSpan.FromHours(length);
				case ScheduledIntervalType.Days: return TimeSpan.FromDays(length);
				case ScheduledIntervalType.Weeks: return TimeSpan.FromDays(7 * length);
				default: return TimeSpan.Zero;
			}
		}

		private string Text(string key, string fallback)
		{
			return Attribute.LanguagePath == null ? fallback : LocalizationService.Current.GetString(Attribute.LanguagePath + "/" + key, fallback);
		}
	}

	/// <summary>The jobs page: GET lists the jobs, POST with a job's type name runs it now and shows its result.</summary>
	public class ScheduledJobsPage : RouteBase, IRouteHandler, IHttpHandler
	{
		public bool IsReusable
		{
			get { return true; }
		}

		public override RouteData GetRouteData(HttpContextBase httpContext)
		{
			return httpContext.Request.AppRelativeCurrentExecutionFilePath == "~/admin/scheduledjobs" ? new RouteData(this, this) : null;
		}

		public override VirtualPathData GetVirtualPath(RequestContext requestContext, RouteValueDictionary values)
		{
			return null;
		}

		public IHttpHandler GetHttpHandler(RequestContext requestContext)
		{
			return this;
		}

		public void ProcessRequest(HttpContext context)
		{
			var html = new StringBuilder("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Scheduled jobs</title></head><body><h1>Scheduled jobs</h1>");
			if (context.Request.HttpMethod == "POST")
			{
				var job = ScheduledJob.All.FirstOrDefault(j => j.Type.FullName == context.Request.Form["job"]);
				if (job == null)
				{
					throw new HttpException(404, "No such job");
				}
				job.Run();
				html.AppendFormat("<p class=\"{0}\">{1}: {2}</p>", job.LastFailed ? "failed" : "succeeded", HttpUtility.HtmlEncode(job.Name), HttpUtility.HtmlEncode(job.LastResult));
			}
			html.Append("<table><tr><th>Name</th><th>Description</th><th>Next run</th><th>Last run</th><th>Last result</th><th></th></tr>");
			foreach (var job in ScheduledJob.All)
			{
				html.AppendFormat("<tr><td>{0}</td><td>{1}</td><td>{2}</td><td>{3}</td><td>{4}{5}</td><td><form method=\"post\"><input type=\"hidden\" name=\"job\" value=\"{6}\"><button>Run now</button></form></td></tr>",
					HttpUtility.HtmlEncode(job.Name), HttpUtility.HtmlEncode(job.Description), job.NextRun, job.LastRun,
					job.LastFailed ? "Failed: " : string.Empty, HttpUtility.HtmlEncode(job.LastResult), HttpUtility.HtmlAttributeEncode(job.Type.FullName));
			}
			context.Response.ContentType = "text/html; charset=utf-8";
			context.Response.Write(html.Append("</table></body></html>").ToString());
		}
	}
}
