/*
 * Holds a count for a pair of source and target ids; the parameterless constructor leaves both ids
 * null and the count zero.
 */
namespace EPiServer.LiveMonitor.Services.Models
{
    public class Transfer
    {
        public string SourceId { get; set; }
        public string TargetId { get; set; }
        public int Count { get; set; }

        public Transfer(string sourceId, string targetId, int count)
        {
            SourceId = sourceId;
            TargetId = targetId;
            Count = count;
        }

        public Transfer() { }
    }
}
