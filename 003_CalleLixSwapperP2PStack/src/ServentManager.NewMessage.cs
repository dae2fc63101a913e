/*
 * Exposes the manager's log messages as an event, and FireNewLog sends each batch to any
 * subscribers.
 */
namespace CalleLix.Swapper.P2PStack
{
    public partial class ServentManager : ServentBase
    {
        public event LogMessage.LogMessageEventHandler NewLog;
        new internal void FireNewLog(params LogMessage[] logs)
        {
            if (NewLog != null)
                NewLog(this, new LogMessage.LogMessageEventArgs(logs));
        }

    }
}
