using System.Threading.Tasks;

namespace ApplicationCommon.Localization
{
    /// <summary>
    /// Brings the languages and texts up to date with the gateway.
    /// </summary>
    public interface ISynchronizationService
    {
        Task Synchronize();
    }
}
