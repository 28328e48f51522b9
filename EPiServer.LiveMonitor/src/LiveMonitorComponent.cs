using EPiServer.LiveMonitor.Configuration;
using EPiServer.LiveMonitor.Helpers;
using EPiServer.Shell.ViewComposition;

namespace EPiServer.LiveMonitor
{
	[Component]
	public class LiveMonitorComponent : ComponentDefinitionBase
	{
		private string _title;
		private string _description;

		public LiveMonitorComponent()
			: base("epi-livemonitor.component.livemonitor")
		{
			LanguagePath = "/livemonitor/gadget";
			Categories = new[] { "cms" };

			// Avoid hard code path same like: /modules/EPiServer.LiveMonitor/
			Settings.Add(new Setting("modulePath", ModuleHelper.ToResource(string.Empty)));

			// Avoid hard code path same like: /modules/EPiServer.LiveMonitor/_protected/ClientResources/
			Settings.Add(new Setting("moduleClientResourcesPath", ModuleHelper.ToClientResource("ClientResources")));

			if (!LiveMonitorSection.Instance.EnableGadget)
			{
				AllowedRoles.Clear();
				AllowedRoles.Add("none");
			}
		}

		/// <summary>
		/// Gets or sets the title of the component.
		/// </summary>
		public override string Title
		{
			get { return LanguagePath != null ? LocalizationService.GetString(LanguagePath + "/title") : _title; }
			set { _title = value; }
		}

		/// <summary>
		/// Gets or sets the description of the component.
		/// </summary>
		public override string Description
		{
			get { return LanguagePath != null ? LocalizationService.GetString(LanguagePath + "/description") : _description; }
			set { _description = value; }
		}
	}
}
