/*
 * Lists page-to-page transfers for one language, either all of them or only the highways.
 */
using EPiServer.LiveMonitor.Services.Models;
using System.Collections.Generic;

namespace EPiServer.LiveMonitor.Services.DataAccess
{
    public interface ITransferStatistics
    {
        IEnumerable<Transfer> GetAllTransfers(string languageId);

        IEnumerable<Transfer> GetHighways(string languageId);
    }
}
