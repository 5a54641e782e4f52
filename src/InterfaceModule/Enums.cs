namespace ExternalIntegration.InterfaceModule
{
    /// <summary>
    /// The state of an outgoing item as modules and result handlers see it.
    /// </summary>
    public enum IntegrationStateEnum
    {
        Enqueued,
        InProgress,
        Delivered,
        Canceled,
        Rejected,
        Stopped
    }

    /// <summary>
    /// The external systems that modules integrate with.
    /// </summary>
    public enum IntegrationTypeEnum
    {
        TSYSTEMS,
        CONNECT,
        INCM,
        BASE,
        ARES,
        SIIF,
        PLACE,
        XVERGABE,
        JOUE,
        OPENDATA
    }

    /// <summary>
    /// The error codes that the synchronous integration reports to its caller.
    /// </summary>
    public enum ExternalIntegrationErrorCodes
    {
        INTERNAL_PROCESSING_ERROR,
        WRONG_PARAMETERS_TYPE_OR_MISSING
    }
}
