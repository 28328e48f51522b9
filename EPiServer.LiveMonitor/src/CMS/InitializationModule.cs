/*
 * Registers the CMS tracking services in the container once the services module, on which it
 * depends, has run. All of the work happens in ConfigureContainer; the lifecycle methods are
 * empty.
 */
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using EPiServer.LiveMonitor.Services.DataAccess;
using EPiServer.ServiceLocation;
using EPiServer.LiveMonitor.Services;

namespace EPiServer.LiveMonitor.CMS
{
    [InitializableModule]
    [ModuleDependency(typeof(EPiServer.LiveMonitor.Services.InitializationModule))]
    public class InitializationModule : IConfigurableModule
    {

        public void ConfigureContainer(ServiceConfigurationContext context)
        {
            // CMSTracker takes a CMSTypeFilter in its constructor; the tracker itself is a single
            // shared instance.
            context.Services.AddSingleton<TypeFilter, CMSTypeFilter>();
            context.Services.AddSingleton<ITracker, CMSTracker>();

            // Each class is registered once as a singleton, and its interfaces resolve to that
            // same instance. So IVisitProcessing and IStatisticProcessing share
            // StatisticProcessing's state, and IVisitProcessing is registered once for each of the
            // two classes.
            context.Services.AddSingleton<StatisticProcessing>();
            context.Services.AddTransient<IVisitProcessing>(ctx => ctx.GetInstance<StatisticProcessing>());
            context.Services.AddTransient<IStatisticProcessing>(ctx => ctx.GetInstance<StatisticProcessing>());

            context.Services.AddSingleton<TransferStatistics>();
            context.Services.AddTransient<IVisitProcessing>(ctx => ctx.GetInstance<TransferStatistics>());
            context.Services.AddTransient<ITransferStatistics>(ctx => ctx.GetInstance<TransferStatistics>());

        }


        /// <summary>
        /// Nothing runs at start-up, preload or shutdown.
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
