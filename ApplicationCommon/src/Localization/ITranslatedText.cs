namespace ApplicationCommon.Localization
{
    /// <summary>
    /// A text in one language, found by its IdentityName.
    /// </summary>
    public interface ITranslatedText
    {
        string IdentityName { get; }
        string Text_0 { get; }
        string Text_1 { get; }
        string Text_2 { get; }
    }
}
