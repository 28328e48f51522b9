// Stand-in for the CMS host: its localization API. Reads language files in the host's XML form
// (languages/language with name and id, keys as nested elements). Not the real host.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using EPiServer.ServiceLocation;

namespace EPiServer.Framework.Localization
{
	public class ResourceItem
	{
		public ResourceItem(string key, string value)
		{
			Key = key;
			Value = value;
		}

		public string Key { get; private set; }
		public string Value { get; private set; }
	}

	public class ResourceKeyHandler
	{
		/// <summary>Turns a key such as "livemonitor" into the root key "/livemonitor".</summary>
		public string TransformResourceKey(string resourceKey)
		{
			return "/" + resourceKey.Trim('/').ToLowerInvariant();
		}
	}

	public class LocalizationService
	{
		private readonly Dictionary<string, Dictionary<string, string>> _strings = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

		public LocalizationService(IEnumerable<XDocument> languageFiles, CultureInfo fallbackCulture)
		{
			FallbackCulture = fallbackCulture;
			foreach (var language in languageFiles.SelectMany(d => d.Root.Elements("language")))
			{
				Dictionary<string, string> texts;
				var id = (string)language.Attribute("id");
				if (!_strings.TryGetValue(id, out texts))
				{
					_strings[id] = texts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
				}
				foreach (var leaf in language.Descendants().Where(e => !e.HasElements))
				{
					var key = "/" + string.Join("/", leaf.AncestorsAndSelf().TakeWhile(e => e != language).Reverse().Select(e => e.Name.LocalName.ToLowerInvariant()));
					texts[key] = leaf.Value;
				}
			}
		}

		public static LocalizationService Current
		{
			get { return ServiceLocator.Current.GetInstance<LocalizationService>(); }
		}

		public CultureInfo FallbackCulture { get; private set; }

		public static IEnumerable<XDocument> LoadFiles(string folder)
		{
			return Directory.Exists(folder)
				? Directory.GetFiles(folder, "*.xml").OrderBy(f => f, StringComparer.Ordinal).Select(XDocument.Load)
				: Enumerable.Empty<XDocument>();
		}

		public string GetString(string resourceKey)
		{
			// A key with no text gives the key itself in this stub, unlike the host's service,
			// which gives a text saying that the text is missing.
			return GetString(resourceKey, resourceKey);
		}

		public string GetString(string resourceKey, string fallback)
		{
			string value;
			return TryGetString(resourceKey, CultureInfo.CurrentUICulture, out value) ? value : fallback;
		}

		/// <summary>All texts below the key for the culture; a text missing there comes from the fallback culture.</summary>
		public IEnumerable<ResourceItem> GetAllStringsByCulture(string resourceKey, CultureInfo culture)
		{
			var prefix = resourceKey.TrimEnd('/') + "/";
			var items = new Dictionary<string, ResourceItem>(StringComparer.OrdinalIgnoreCase);
			foreach (var source in Cultures(FallbackCulture).Reverse().Concat(Cultures(culture).Reverse()))
			{
				Dictionary<string, string> texts;
				if (_strings.TryGetValue(source.Name, out texts))
				{
					foreach (var text in texts.Where(t => t.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
					{
						items[text.Key] = new ResourceItem(text.Key, text.Value);
					}
				}
			}
			return items.Values;
		}

		private bool TryGetString(string resourceKey, CultureInfo culture, out string value)
		{
			value = null;
			var key = resourceKey.ToLowerInvariant();
			foreach (var source in Cultures(culture).Concat(Cultures(FallbackCulture)))
			{
				Dictionary<string, string> texts;
				if (_strings.TryGetValue(source.Name, out texts) && texts.TryGetValue(key, out value))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>The culture and its parents, most specific first.</summary>
		private static IEnumerable<CultureInfo> Cultures(CultureInfo culture)
		{
			for (var c = culture; c != null && !Equals(c, CultureInfo.InvariantCulture); c = c.Parent)
			{
				yield return c;
			}
		}
	}
}
