namespace ApplicationCommon.Localization
{
    /// <summary>
    /// A language the texts are translated into.
    /// </summary>
    public interface ITranslationLanguage
    {
        int Id { get; }
        string Name { get; }
        /// <summary>
        /// The gateway's symbol of the language; texts are asked for by it.
        /// </summary>
        string Symbol { get; }
        string TwoLetterISOLanguageName { get; }
        string Numbers_Text_0 { get; }
        string Numbers_Text_1 { get; }
        string Numbers_Text_2 { get; }
    }
}
