// Stand-in for the client of the Administration service
// (AlneDex.Services.Community.Contracts.Administration): a system notification is written to the
// log instead of being sent.
using System;
using Fenlalio.CommonLibrary.Helpers;
using Fenlalio.CommonLibrary.SOA;

namespace AlneDex.Services.Community.Contracts.Administration
{
    public class SendSystemNotificationRequestMessage
    {
        public SendSystemNotificationRequestMessage(RequestMessageInfo requestInfo)
        {
        }

        public string MessageSubject { get; set; }

        public string MessageBody { get; set; }
    }

    public class AdministrationServiceClient : IDisposable
    {
        public void SendSystemNotification(SendSystemNotificationRequestMessage message)
        {
            LogHelper.Instance.Info($"System notification: {message.MessageSubject} {message.MessageBody}");
        }

        public void Dispose()
        {
        }
    }
}
