/*
 * Result object pairing a sequence of visit data strings with per-hour client and hit counts; the
 * empty constructor leaves the sequence null and both counts zero.
 */
using System.Collections.Generic;

namespace EPiServer.LiveMonitor.Services.Models
{
    public class Statistics
    {
        public IEnumerable<string> VisitsData { get; set; }

        public int ClientsPerHour { get; set; }

        public int HitsPerHour { get; set; }

        public Statistics()
        {
        }

        public Statistics(IEnumerable<string> visitsData, int clientsPerHour, int hitsPerHour)
        {
            VisitsData = visitsData;
            ClientsPerHour = clientsPerHour;
            HitsPerHour = hitsPerHour;
        }
    }
}
