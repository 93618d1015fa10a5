namespace ApplicationCommon.Interfaces
{
    /// <summary>
    /// Marks a record of a translations table that the gateway hands out between two timestamps.
    /// </summary>
    public interface ITranslationsEntityDecorator
    {
    }
}
