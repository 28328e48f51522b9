/*
 * Event argument carrying one queue item, fixed at construction.
 */
namespace EPiServer.LiveMonitor.Services
{
	public class QueueChangedArgs<T>
	{
		public QueueChangedArgs(T item)
		{
			Item = item;
		}

		public T Item { get; private set; }
	}
}
