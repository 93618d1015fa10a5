namespace ApplicationCommon.Interfaces
{
    /// <summary>
    /// Marks a service that lives as one instance for the whole application.
    /// </summary>
    public interface ISingletonServiceDecorator
    {
    }
}
