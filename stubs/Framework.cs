// Stand-in for the CMS host: its framework API (validation, initialization modules) and the
// initialization engine that starts them in dependency order. Not the real host.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using EPiServer.ServiceLocation;
using StructureMap;

namespace EPiServer.Framework
{
	public static class Validator
	{
		public static void ThrowIfNull(string name, object value)
		{
			if (value == null)
			{
				throw new ArgumentNullException(name);
			}
		}
	}

	[AttributeUsage(AttributeTargets.Class)]
	public class InitializableModuleAttribute : Attribute
	{
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public class ModuleDependencyAttribute : Attribute
	{
		public ModuleDependencyAttribute(params Type[] dependencies)
		{
			Dependencies = dependencies;
		}

		public Type[] Dependencies { get; private set; }
	}
}

namespace EPiServer.Framework.Initialization
{
	public interface IInitializableModule
	{
		void Initialize(InitializationEngine context);
		void Uninitialize(InitializationEngine context);
		void Preload(string[] parameters);
	}

	/// <summary>
	/// Finds the [InitializableModule] classes and the [ServiceConfiguration] classes in the given
	/// assemblies, registers the services, lets each configurable module configure the container
	/// and then initializes the modules, all in dependency order.
	/// </summary>
	public class InitializationEngine
	{
		public InitializationEngine(IEnumerable<Assembly> assemblies)
		{
			Types = assemblies.SelectMany(GetTypes).ToList();
			Modules = OrderByDependency(Types
				.Where(t => t.IsDefined(typeof(InitializableModuleAttribute), false) && typeof(IInitializableModule).IsAssignableFrom(t)))
				.Select(t => (IInitializableModule)Activator.CreateInstance(t)).ToList();
		}

		/// <summary>The types of the given assemblies, read once for every part of the host that looks for its own.</summary>
		public IList<Type> Types { get; private set; }
		public IList<IInitializableModule> Modules { get; private set; }

		public void Initialize()
		{
			var container = new Container();
			ServiceLocator.SetLocator(new StructureMapServiceLocator(container));
			var context = new ServiceConfigurationContext(container);
			var services = (StructureMapConfigurationProvider)context.Services;
			foreach (var type in Types.Where(t => !t.IsAbstract))
			{
				foreach (ServiceConfigurationAttribute attribute in type.GetCustomAttributes(typeof(ServiceConfigurationAttribute), false))
				{
					services.Add(attribute.ServiceType ?? type, type, attribute.Lifecycle);
				}
			}
			foreach (var module in Modules.OfType<IConfigurableModule>())
			{
				module.ConfigureContainer(context);
			}
			foreach (var module in Modules)
			{
				module.Initialize(this);
			}
		}

		public void Uninitialize()
		{
			foreach (var module in Modules.Reverse())
			{
				module.Uninitialize(this);
			}
		}

		private static IEnumerable<Type> GetTypes(Assembly assembly)
		{
			try
			{
				return assembly.GetTypes();
			}
			catch (ReflectionTypeLoadException ex)
			{
				return ex.Types.Where(t => t != null);
			}
		}

		private static IEnumerable<Type> OrderByDependency(IEnumerable<Type> moduleTypes)
		{
			var ordered = new List<Type>();
			var visiting = new HashSet<Type>();
			Action<Type> visit = null;
			visit = type =>
			{
				if (ordered.Contains(type) || !visiting.Add(type))
				{
					return;
				}
				foreach (ModuleDependencyAttribute dependency in type.GetCustomAttributes(typeof(ModuleDependencyAttribute), false))
				{
					foreach (var dependsOn in dependency.Dependencies)
					{
						visit(dependsOn);
					}
				}
				ordered.Add(type);
			};
			foreach (var type in moduleTypes.OrderBy(t => t.FullName, StringComparer.Ordinal))
			{
				visit(type);
			}
			return ordered.Where(t => moduleTypes.Contains(t));
		}
	}
}
