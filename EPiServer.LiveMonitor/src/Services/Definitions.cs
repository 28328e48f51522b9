/*
 * Shared key names for channel and location values.
 */
namespace EPiServer.LiveMonitor.Services
{
    public static class Definitions
    {
        public const string Channel = "channel";
        public const string Location = "location";
    }
}
