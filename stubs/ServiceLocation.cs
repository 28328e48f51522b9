// Stand-in for the CMS host: its service container API (EPiServer.ServiceLocation), backed by
// StructureMap. Not the real host.
using System;
using System.Collections.Generic;
using System.Linq;
using StructureMap;
using StructureMap.Pipeline;

namespace EPiServer.ServiceLocation
{
	public interface IServiceLocator
	{
		object GetInstance(Type serviceType);
		IEnumerable<object> GetAllInstances(Type serviceType);
	}

	public static class ServiceLocatorExtensions
	{
		public static T GetInstance<T>(this IServiceLocator locator)
		{
			return (T)locator.GetInstance(typeof(T));
		}

		public static IEnumerable<T> GetAllInstances<T>(this IServiceLocator locator)
		{
			return locator.GetAllInstances(typeof(T)).Cast<T>();
		}
	}

	public static class ServiceLocator
	{
		public static IServiceLocator Current { get; private set; }

		public static void SetLocator(IServiceLocator locator)
		{
			Current = locator;
		}
	}

	public enum ServiceInstanceScope
	{
		Transient,
		Singleton
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public class ServiceConfigurationAttribute : Attribute
	{
		public ServiceConfigurationAttribute() { }

		public ServiceConfigurationAttribute(Type serviceType)
		{
			ServiceType = serviceType;
		}

		public Type ServiceType { get; set; }
		public ServiceInstanceScope Lifecycle { get; set; }
	}

	public interface IServiceConfigurationProvider
	{
		IServiceConfigurationProvider AddSingleton<TService, TImplementation>() where TImplementation : TService;
		IServiceConfigurationProvider AddSingleton<TService>() where TService : class;
		IServiceConfigurationProvider AddTransient<TService>(Func<IServiceLocator, TService> factory) where TService : class;
	}

	public class ServiceConfigurationContext
	{
		public ServiceConfigurationContext(IContainer container)
		{
			Container = container;
			Services = new StructureMapConfigurationProvider(container);
		}

		public IContainer Container { get; private set; }
		public IServiceConfigurationProvider Services { get; private set; }
	}

	public interface IConfigurableModule : EPiServer.Framework.Initialization.IInitializableModule
	{
		void ConfigureContainer(ServiceConfigurationContext context);
	}

	/// <summary>Registers services in StructureMap; each registration becomes the default and is listed by GetAllInstances.</summary>
	internal class StructureMapConfigurationProvider : IServiceConfigurationProvider
	{
		private readonly IContainer _container;

		public StructureMapConfigurationProvider(IContainer container)
		{
			_container = container;
		}

		public void Add(Type serviceType, Type implementationType, ServiceInstanceScope scope)
		{
			_container.Configure(c => c.For(serviceType).LifecycleIs(ToLifecycle(scope)).Use(implementationType));
		}

		public IServiceConfigurationProvider AddSingleton<TService, TImplementation>() where TImplementation : TService
		{
			Add(typeof(TService), typeof(TImplementation), ServiceInstanceScope.Singleton);
			return this;
		}

		public IServiceConfigurationProvider AddSingleton<TService>() where TService : class
		{
			return AddSingleton<TService, TService>();
		}

		public IServiceConfigurationProvider AddTransient<TService>(Func<IServiceLocator, TService> factory) where TService : class
		{
			_container.Configure(c => c.For<TService>().Use(typeof(TService).Name, ctx => factory(new StructureMapServiceLocator(ctx.GetInstance<IContainer>()))));
			return this;
		}

		private static ILifecycle ToLifecycle(ServiceInstanceScope scope)
		{
			return scope == ServiceInstanceScope.Singleton ? (ILifecycle)new SingletonLifecycle() : new TransientLifecycle();
		}
	}

	public class StructureMapServiceLocator : IServiceLocator
	{
		private readonly IContainer _container;

		public StructureMapServiceLocator(IContainer container)
		{
			_container = container;
		}

		public object GetInstance(Type serviceType)
		{
			return _container.GetInstance(serviceType);
		}

		public IEnumerable<object> GetAllInstances(Type serviceType)
		{
			return _container.GetAllInstances(serviceType).Cast<object>();
		}
	}
}
