// Stand-in for the CMS host: small host APIs the add-on calls (serialization, logging, dynamic
// data store, configuration bases, languages, scheduling, plug-ins). Not the real host.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EPiServer.Framework.Serialization
{
	public interface IObjectSerializer
	{
		void Serialize(TextWriter textWriter, object value);
	}

	public interface IObjectSerializerFactory
	{
		IObjectSerializer GetSerializer(string mediaType);
	}

	/// <summary>Serializes with Newtonsoft.Json for every media type it is asked for.</summary>
	public class JsonObjectSerializerFactory : IObjectSerializerFactory, IObjectSerializer
	{
		/// <summary>
		/// Ignores the media type and always hands back this same JSON serializer, while the host's
		/// factory picks a serializer by the media type asked for.
		/// </summary>
		public IObjectSerializer GetSerializer(string mediaType)
		{
			return this;
		}

		public void Serialize(TextWriter textWriter, object value)
		{
			JsonSerializer.CreateDefault().Serialize(textWriter, value);
		}
	}
}

namespace EPiServer.Logging
{
	public interface ILogger
	{
		void Debug(string message, params object[] args);
		void Information(string message, params object[] args);
		void Error(string message, Exception exception);
	}

	public static class LogManager
	{
		/// <summary>
		/// Each call gives a new logger that writes every level to standard error, with no logger
		/// name and no level filtering, unlike the host's LogManager, which goes through its
		/// configured logging provider.
		/// </summary>
		public static ILogger GetLogger()
		{
			return new ConsoleLogger();
		}

		private class ConsoleLogger : ILogger
		{
			public void Debug(string message, params object[] args)
			{
				Write("DEBUG", args.Length == 0 ? message : string.Format(message, args));
			}

			public void Information(string message, params object[] args)
			{
				Write("INFO", args.Length == 0 ? message : string.Format(message, args));
			}

			public void Error(string message, Exception exception)
			{
				Write("ERROR", message + exception);
			}

			private static void Write(string level, string text)
			{
				Console.Error.WriteLine("{0:O} {1} {2}", DateTime.Now, level, text);
			}
		}
	}
}

namespace EPiServer.Logging.Compatibility
{
	/// <summary>The older logging interface; the add-on only imports its namespace.</summary>
	public interface ILog
	{
	}
}

namespace EPiServer.Data
{
	public class Identity
	{
		public long StoreId { get; set; }
	}
}

namespace EPiServer.Data.Dynamic
{
	using EPiServer.Data;

	public interface IDynamicData
	{
		Identity Id { get; set; }
	}

	[AttributeUsage(AttributeTargets.Class)]
	public class EPiServerDataStoreAttribute : Attribute
	{
		public bool AutomaticallyCreateStore { get; set; }
		public bool AutomaticallyRemapStore { get; set; }
	}

	/// <summary>Gives one store per stored type; each store is a JSON file in the folder.</summary>
	public class DynamicDataStoreFactory
	{
		private readonly Dictionary<Type, DynamicDataStore> _stores = new Dictionary<Type, DynamicDataStore>();

		public DynamicDataStoreFactory(string folder)
		{
			Folder = folder;
		}

		public static DynamicDataStoreFactory Instance { get; set; }

		public string Folder { get; private set; }

		public virtual DynamicDataStore GetStore(Type type)
		{
			lock (_stores)
			{
				DynamicDataStore store;
				if (!_stores.TryGetValue(type, out store))
				{
					_stores[type] = store = new DynamicDataStore(Path.Combine(Folder, type.FullName + ".json"));
				}
				return store;
			}
		}
	}

	public class DynamicDataStore
	{
		private static readonly JsonSerializerSettings _settings = new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace };
		private readonly string _file;

		public DynamicDataStore(string file)
		{
			_file = file;
		}

		/// <summary>
		/// Only objects that implement IDynamicData can be saved here, because others fail the
		/// cast. Records go to a JSON file, with new ids counted up from the highest stored one.
		/// The host's store also takes plain objects and keeps them in its database.
		/// </summary>
		public Identity Save(object value)
		{
			lock (this)
			{
				var items = Read();
				var data = (IDynamicData)value;
				if (data.Id == null || data.Id.StoreId == 0)
				{
					data.Id = new Identity { StoreId = items.Select(i => (long)i["Id"]["StoreId"]).DefaultIfEmpty(0).Max() + 1 };
				}
				items.RemoveAll(i => (long)i["Id"]["StoreId"] == data.Id.StoreId);
				items.Add(JObject.FromObject(value, JsonSerializer.Create(_settings)));
				Write(items);
				return data.Id;
			}
		}

		public IEnumerable<T> LoadAll<T>()
		{
			lock (this)
			{
				return Read().Select(i => i.ToObject<T>(JsonSerializer.Create(_settings))).ToList();
			}
		}

		public void Delete(object value)
		{
			var id = ((IDynamicData)value).Id;
			lock (this)
			{
				var items = Read();
				if (id != null && items.RemoveAll(i => (long)i["Id"]["StoreId"] == id.StoreId) > 0)
				{
					Write(items);
				}
			}
		}

		private List<JObject> Read()
		{
			return File.Exists(_file) ? JArray.Parse(File.ReadAllText(_file)).Cast<JObject>().ToList() : new List<JObject>();
		}

		private void Write(List<JObject> items)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(_file));
			File.WriteAllText(_file, new JArray(items).ToString());
		}
	}
}

namespace EPiServer.Configuration
{
	public class ConfigurationElementBase : ConfigurationElement
	{
		public ConfigurationElementBase(string elementName)
		{
			ElementName = elementName;
		}

		public string ElementName { get; private set; }
	}

	public class GenericConfigurationElementCollection<T> : ConfigurationElementCollection where T : ConfigurationElement, new()
	{
		protected override ConfigurationElement CreateNewElement()
		{
			return new T();
		}

		protected override object GetElementKey(ConfigurationElement element)
		{
			return element.ElementInformation.Properties["name"].Value;
		}
	}
}

namespace EPiServer.DataAbstraction
{
	public class LanguageBranch
	{
		public LanguageBranch(string languageId, string name)
		{
			LanguageID = languageId;
			Name = name;
		}

		public string LanguageID { get; private set; }
		public string Name { get; private set; }
	}

	public interface ILanguageBranchRepository
	{
		LanguageBranch LoadFirstEnabledBranch();
		IList<LanguageBranch> ListEnabled();
	}

	public enum ScheduledIntervalType
	{
		None,
		Seconds,
		Minutes,
		Hours,
		Days,
		Weeks
	}
}

namespace EPiServer.PlugIn
{
	using EPiServer.DataAbstraction;

	[AttributeUsage(AttributeTargets.Class)]
	public class ScheduledPlugInAttribute : Attribute
	{
		public string DisplayName { get; set; }
		public string LanguagePath { get; set; }
		public bool DefaultEnabled { get; set; }
		public string InitialTime { get; set; }
		public int IntervalLength { get; set; }
		public ScheduledIntervalType IntervalType { get; set; }
	}
}

namespace EPiServer.BaseLibrary.Scheduling
{
	public abstract class JobBase
	{
		public abstract string Execute();
	}
}
