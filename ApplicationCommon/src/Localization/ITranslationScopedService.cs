namespace ApplicationCommon.Localization
{
    /// <summary>
    /// Holds the culture in use and gives its texts by name.
    /// </summary>
    public interface ITranslationScopedService
    {
        Culture Culture { get; set; }
        string GetString(string name);
        string GetString(string name, int? count);
    }
}
