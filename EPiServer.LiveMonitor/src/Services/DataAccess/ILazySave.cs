namespace EPiServer.LiveMonitor.Services.DataAccess
{
    /// <summary>
    /// Marks data that LazyDynamicDataStoreSave may save to the Dynamic Data Store.
    /// </summary>
    public interface ILazySave
    {
    }
}
