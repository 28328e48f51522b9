/*
 * Record for the EPiServer dynamic data store, which its attribute has create and remap the store
 * automatically; it holds a hit count and client ids for one language and range start time.
 */
using System.Collections.Generic;
using EPiServer.Data;
using EPiServer.Data.Dynamic;
using EPiServer.LiveMonitor.Services.DataAccess;

namespace EPiServer.LiveMonitor.Services.Models
{
    [EPiServerDataStore(AutomaticallyCreateStore = true, AutomaticallyRemapStore = true)]
    public class StatisticData : IDynamicData, ILazySave
    {
        public IList<string> ClientIds { get; set; }
        public int HitCount { get; set; }
        public string Language { get; set; }
        public System.DateTime BeginRangeTime { get; set; }
        public Identity Id { get; set; }
    }
}
