namespace ApplicationCommon.Interfaces
{
    /// <summary>
    /// Marks a service that lives as one instance per scope.
    /// </summary>
    public interface IScopedServiceDecorator
    {
    }
}
