// Replacement for the maker's library (Util.ResourceManagement): what an application gets while its
// resources are initialised (CyanApplication.InitResources -> ResourceRegistry.Initialize).
namespace Util.ResourceManagement
{
    public interface IResourceRegistrator
    {
        /// <summary>
        /// Every occurrence of <paramref name="placeholder"/> in the table's strings and styled strings
        /// is replaced by <paramref name="value"/> when they are read.
        /// </summary>
        void RegisterReplacement(string placeholder, string value);
    }
}
