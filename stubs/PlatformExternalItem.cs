// Stand-in for the maker's stored outgoing item (Fenlalio.CommonLibrary.Entities.Communications)
// and its repository, kept in the file store of FileStore.cs.
using System;
using Stubs;

namespace Fenlalio.CommonLibrary.Entities.Communications
{
    /// <summary>
    /// The stored states: the module states, then those of the platform.
    /// </summary>
    public enum IntegrationStateEnum
    {
        Enqueued,
        InProgress,
        Delivered,
        Canceled,
        Rejected,
        Stopped,
        Created,
        WaitingCallback,
        Finished,
        Failed,
        WaitingRetry,
        WaitingApproval
    }

    public class PlatformExternalItem
    {
        #region Properties

        public long Id { get; set; }

        public string CompanyCode { get; set; }

        public string IntegrationName { get; set; }

        public string InternalData { get; set; }

        public string ContextData { get; set; }

        public string InternalIdentifier { get; set; }

        public string OperationUniqueName { get; set; }

        public string UserCode { get; set; }

        public string To { get; set; }

        public string From { get; set; }

        public string Message { get; set; }

        public string Response { get; set; }

        public DateTime? ResponseDate { get; set; }

        public int? RetryCounter { get; set; }

        public DateTime? RetryDate { get; set; }

        public DateTime? SentDate { get; set; }

        public IntegrationStateEnum State { get; set; }

        public string ErrorMessage { get; set; }

        public string ExternalIdentifier { get; set; }

        public string PPI { get; set; }

        public DateTime? IntegrationRequestDate { get; set; }

        public long? ExternalIntegrationSetting { get; set; }

        public bool VisibleInManager { get; set; }

        public string CatalogName { get; set; }

        public int? CatalogVersion { get; set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// Writes the item; a new one first gets the next free id.
        /// </summary>
        public void Persist()
        {
            if (Id == 0)
            {
                Id = FileStore.NextId<PlatformExternalItem>();
            }
            FileStore.Save(this, Id);
        }

        #endregion
    }

    public static class PlatformExternalItemGenerated
    {
        public static class Repository
        {
            public static PlatformExternalItem GetById(long id)
            {
                return FileStore.Load<PlatformExternalItem>(id);
            }
        }
    }
}
