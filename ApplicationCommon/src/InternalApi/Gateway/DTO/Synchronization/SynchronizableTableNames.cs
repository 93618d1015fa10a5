namespace ApplicationCommon.InternalApi.Gateway.DTO.Synchronization
{
    /// <summary>
    /// The gateway's tables whose records carry timestamps.
    /// </summary>
    public enum SynchronizableTableNames
    {
        TranslationsLanguages,
        TranslatedTextsTables,
    }
}
