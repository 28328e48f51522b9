/*
 * Registers the commerce type filter and tracker as singleton ITypeFilter and ITracker in the
 * container. It is declared as depending on the services initialization module, so that module
 * initializes first.
 */
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using EPiServer.LiveMonitor.Services;
using EPiServer.ServiceLocation;
using StructureMap;

namespace EPiServer.LiveMonitor.Commerce
{
    [ModuleDependency(typeof(EPiServer.LiveMonitor.Services.InitializationModule))]
    [InitializableModule]
    public class InitializationModule : IConfigurableModule, IInitializableModule
    {
        public void ConfigureContainer(ServiceConfigurationContext context)
        {
            // Hands the StructureMap configuration expression to the private overload below.
            context.Container.Configure(ConfigureContainer);
        }

        private void ConfigureContainer(ConfigurationExpression ce) 
        {
            ce.For<ITypeFilter>().Singleton().Use<CommerceTypeFilter>();
            ce.For<ITracker>().Singleton().Use<CommerceTracker>();
        }

        /// <summary>
        /// Initialize, Preload and Uninitialize do nothing, since all the work is container
        /// configuration.
        /// </summary>
        public void Initialize(InitializationEngine context)
        {
        }

        public void Preload(string[] parameters)
        {
        }

        public void Uninitialize(InitializationEngine context)
        {
        }
    }
}
