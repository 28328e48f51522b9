using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using EPiServer.ServiceLocation;

namespace EPiServer.LiveMonitor.Services
{
    [InitializableModule]
    public class InitializationModule : IConfigurableModule, IInitializableModule
    {
        public void ConfigureContainer(ServiceConfigurationContext context)
        {
            context.Services.AddSingleton<ITracker, CommonTracker>();
        }

        public void Initialize(InitializationEngine context)
        {
            // There is nothing to do...
        }

        public void Uninitialize(InitializationEngine context)
        {
            // There is nothing to do...
        }

        public void Preload(string[] parameters)
        {
            // There is nothing to do...
        }
    }
}
