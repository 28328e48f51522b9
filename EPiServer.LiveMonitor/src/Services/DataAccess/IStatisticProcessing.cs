/*
 * Supplies the current Statistics for one language.
 */
using EPiServer.LiveMonitor.Services.Models;

namespace EPiServer.LiveMonitor.Services.DataAccess
{
    public interface IStatisticProcessing
    {
        Statistics GetStatistics(string languageId);
    }
}
