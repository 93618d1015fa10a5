using Microsoft.Extensions.Localization;

namespace ApplicationCommon.Localization
{
    /// <summary>
    /// A string localizer that also looks texts up by the Translations enum; the member name is
    /// the key.
    /// </summary>
    public interface ICustomStringLocalizer : IStringLocalizer
    {
        LocalizedString this[Translations.Translations translation] { get; }
        LocalizedString this[Translations.Translations translation, params object[] arguments] { get; }
        string GetString(Translations.Translations translation);
        string GetString(Translations.Translations translation, params object[] arguments);
    }

    public interface ICustomStringLocalizer<T> : ICustomStringLocalizer, IStringLocalizer<T>
    {
    }
}
