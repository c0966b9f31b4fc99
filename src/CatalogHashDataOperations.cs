/*
 * Keeps a map of file path to hash as JSON text in the ServiceCfg.CustomCatalogHashValues setting,
 * with CatalogHashData as the serialized DataContract wrapper. Clear stores an empty string, Get
 * turns empty or null text into null, and Reset overwrites the setting with a new map. Update
 * overwrites only once a non-empty setting exists, while an empty map goes through Reset and needs
 * no prior state.
 */
using Torritix.Obviria.FrameworkCore;
using Torritix.Obviria.FrameworkCore.Serialization;
using Torritix.Obviria.ServiceShell.Configuration;
using System;
using System.Runtime.Serialization;
using System.Collections.Generic;


namespace Torritix.Obviria.Storage
{
    [DataContract(Name = "CatalogHashData")]
    [Serializable]
    public class CatalogHashData
    {
        [DataMember(Name = "CatalogHashValues")]
        public Dictionary<string, string> CatalogHashValues { get; set; }

        public CatalogHashData(Dictionary<string, string> catalogHashValues)
        {
            CatalogHashValues = catalogHashValues;
        }
    }

    public class CatalogHashDataOperations
    {
        /// <summary>
        /// Only an exact empty string counts as empty here; a null setting reads as not empty,
        /// though Get returns null for both.
        /// </summary>
        public static bool IsEmpty => ServiceCfg.CustomCatalogHashValues == string.Empty;

        public static void Clear()
        {
            ServiceCfg.CustomCatalogHashValues = string.Empty;
        }

        public static CatalogHashData Get()
        {
            var content = ServiceCfg.CustomCatalogHashValues;

            return (!string.IsNullOrEmpty(content)) ? Json.DeserializeJSON<CatalogHashData>(content) : null;
        }

        public static void Reset(Dictionary<string, string> catalogHashValues)
        {
            if (catalogHashValues == null)
            {
                throw new ArgumentNullException(nameof(catalogHashValues));
            }

            ServiceCfg.CustomCatalogHashValues = Json.SerializeJSON<CatalogHashData>(new CatalogHashData(catalogHashValues));
        }

        public static void Update(Dictionary<string, string> catalogHashValues)
        {
            if (catalogHashValues == null)
            {
                throw new ArgumentNullException(nameof(catalogHashValues));
            }

            // A non-empty map needs a stored value first and throws InvalidOperationException
            // otherwise; it then replaces the stored map whole rather than merging with it.
            if (catalogHashValues.Count > 0)
            {
                if (Get() == null)
                {
                    throw new InvalidOperationException("Catalog Hash values list must be initialized with Reset call first");
                }

                ServiceCfg.CustomCatalogHashValues = Json.SerializeJSON<CatalogHashData>(new CatalogHashData(catalogHashValues));
            }
            else
            {
                Reset(catalogHashValues);
            }
        }
    }
}
