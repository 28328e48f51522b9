/*
 * Carries the arguments that TraceHub receives from the browser and passes unchanged to
 * ITraceService.
 */
namespace EPiServer.LiveMonitor.Services.Models
{
    public class QueryParameters
    {
        public string ParentId { get; set; }
        public string ContentId { get; set; }
        public string LanguageId { get; set; }
        public int PreloadedLevel { get; set; }
        public string[] SpecificChildContentIdList { get; set; }
    }
}
