// Stand-in for Windows' ETW provider, which .NET has not off Windows: each message event
// it receives goes to standard error as one line with the provider's id.
namespace System.Diagnostics.Eventing
{
    public class EventProvider
    {
        readonly Guid ProviderId;

        public EventProvider(Guid providerGuid)
        {
            ProviderId = providerGuid;
        }

        public bool WriteMessageEvent(string eventMessage)
        {
            Console.Error.WriteLine("ETW {0} : {1}", ProviderId, eventMessage);
            return true;
        }
    }
}
