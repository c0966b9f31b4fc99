// Stand-in for the product's service shell, which is not part of this project: its service
// configuration, held in memory.
namespace Torritix.Obviria.ServiceShell.Configuration
{
    public static class ServiceCfg
    {
        /// <summary>
        /// The catalog hash table as one JSON string; empty means no table.
        /// </summary>
        public static string CustomCatalogHashValues { get; set; } = string.Empty;
    }
}
