/*
 * Default tracker that adds request details to a hit's monitoring data: the first active display
 * channel, a location label derived from the client IP, the host address and the referrer query
 * value. It leaves tracking URLs unchanged. The shorter constructor takes the geolocation provider
 * from the service locator.
 */
using System.Linq;
using EPiServer.Core;
using EPiServer.Framework;
using EPiServer.Framework.Localization;
using EPiServer.LiveMonitor.Services.Models;
using EPiServer.Personalization;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using System.Web;

namespace EPiServer.LiveMonitor.Services
{
	public class CommonTracker : ITracker
	{
		private readonly IClientIPAddressResolver _clientResolver;
		private readonly IDisplayChannelService _displayChannelService;
		private readonly LocalizationService _localizationService;
		private readonly GeolocationProviderBase _geolocationProvider;

		public CommonTracker(IDisplayChannelService displayChannelService,
			LocalizationService localizationService,
			IClientIPAddressResolver clientResolver)
			: this(displayChannelService, localizationService, clientResolver, ServiceLocator.Current.GetInstance<GeolocationProviderBase>())
		{
		}

		public CommonTracker(IDisplayChannelService displayChannelService,
			LocalizationService localizationService,
			IClientIPAddressResolver clientResolver,
			GeolocationProviderBase geolocationProvider)
		{
			Validator.ThrowIfNull("displayChannelService", displayChannelService);
			Validator.ThrowIfNull("localizationService", localizationService);

			_displayChannelService = displayChannelService;
			_localizationService = localizationService;
			_clientResolver = clientResolver;
			_geolocationProvider = geolocationProvider;
		}

		/// <summary>
		/// Returns the URL untouched, so when this is the only tracker, the script register finds
		/// the URL unchanged and emits no tracking markup.
		/// </summary>
		public string BuildTrackingUrl(string trackingUrl, ContentData contentData)
		{
			return trackingUrl;
		}

		/// <summary>
		/// Null data is ignored. Otherwise fields are overwritten on the existing object, and the
		/// ref parameter itself is not reassigned.
		/// </summary>
		public void ProcessTrackingRequest(ref MonitoringData monitoringData, HttpContextBase context)
		{
			if (monitoringData == null)
			{
				return;
			}

			// Process display channel.
			var activeDisplayChannel = GetActiveDisplayChannel(context);
			if (activeDisplayChannel != null)
			{
				monitoringData.PropertyBag[Definitions.Channel] = activeDisplayChannel.ChannelName;
			}

			// Process geolocation information.
			var ipAddress = GetRequestIp();
			var unknownText = _localizationService.GetString("/livemonitor/text/unknown");
			IGeolocationResult geolocationResult = null;
			// An address equal to IPAddress.None skips the lookup, which leaves the location as
			// the localized unknown text.
			if (ipAddress != System.Net.IPAddress.None)
			{
				geolocationResult = _geolocationProvider.Lookup(ipAddress);
			}
			// With a lookup result the label is "Region - Country". For example, a null region and
			// country code SE give the unknown text, a dash, and the translation stored under the
			// countries path ending in SE.
			monitoringData.PropertyBag[Definitions.Location] = geolocationResult != null ? string.Format("{0} - {1}", geolocationResult.Region ?? unknownText, _localizationService.GetString("/shell/cms/visitorgroups/criteria/geographiclocation/countries/" + geolocationResult.CountryCode)) : unknownText;

			// Process referrer website
			monitoringData.VisitorHostAddress = context.Request.UserHostAddress;

			monitoringData.Referrer = context.Request.QueryString["referrer"];
		}

		protected virtual System.Net.IPAddress GetRequestIp()
		{
			return _clientResolver.ResolveAddress(new HttpContextWrapper(HttpContext.Current));
		}

		private DisplayChannel GetActiveDisplayChannel(HttpContextBase context)
		{
			return _displayChannelService.GetActiveChannels(context).FirstOrDefault();
		}
	}
}
