/*
 * Exposes registry reads, writes, deletes and key operations as a single-instance WCF service,
 * checking every path against static lists built once from cartesian combinations of hive
 * spellings, vendor bases and relative subpaths. Value writes and deletes first drop skip-list
 * paths without error. They then require admin rights unless every remaining path is an exact
 * allowed-list value, and finally require each path to lie under a writable root. Writes and
 * deletes of a custom catalog paths value also replace or clear the stored file hash map through
 * CatalogHashDataOperations before the registry itself changes, and all actual registry access
 * goes to FrameworkCore.Storage.Registry.
 */
using System;
using System.Linq;
using System.ServiceModel;
using Microsoft.Win32;
using Torritix.Obviria.FrameworkCore.IO;
using Torritix.Obviria.ServiceShell.Core.Channels.ValidatedNamedPipe;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace Torritix.Obviria.Storage
{
    /// <summary>
    /// This class acts as requisition channel for making required Registry changes using elevated privilege system account
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, IncludeExceptionDetailInFaults = true)]
    public sealed class Registry : IRegistry
    {

        /// <summary>
        /// Static fields initialize in textual order, so these relative subpaths must stay declared
        /// above CUSTOM_CATALOG_REGISTRY_VALUE; declared later they would still be null when it is
        /// built, and trimming them would throw during type initialization.
        /// </summary>
        private static readonly string DEBUG_CUSTOM_CATALOG_PATH = @"Clients\Debug\Preferences\Settings\General\CustomCatalogPaths";

        private static readonly string COMMANDUPDATE_CUSTOM_CATALOG_PATH = @"Clients\CommandUpdate\Preferences\Settings\General\CustomCatalogPaths";

        /// <summary>
        /// Built from the product roots, e.g.
        /// "HKLM\SOFTWARE\Torritix\UpdateService\Clients\Debug\...\CustomCatalogPaths". That gives
        /// 2 hive spellings x 3 bases x 2 clients = 12 entries.
        /// </summary>
        private static readonly string[] CUSTOM_CATALOG_REGISTRY_VALUE = CreatePathCombinations(CreateRootPathCombinations(),new string[] {
                                                                                                DEBUG_CUSTOM_CATALOG_PATH,
                                                                                                COMMANDUPDATE_CUSTOM_CATALOG_PATH});
        
        /// <summary>
        /// The six product roots each end in a backslash, so a prefix match admits only paths
        /// strictly below a root: "...\UpdateService\X" passes, while "...\UpdateService" itself or
        /// "...\UpdateServiceX" does not.
        /// </summary>
        private static readonly string[] WRITEABLE_KEY_ROOTS = CreateRootPathCombinationsWithTrailSlash();

        /// <summary>
        /// The same six roots without the slash, compared for exact equality in ValidCreateKey so
        /// that a root key itself may be created or probed.
        /// </summary>
        private static readonly string[] CREATEABLE_KEY_ROOTS = CreateRootPathCombinations();

        /// <summary>
        /// Reads are wider than writes: anything under the vendor and policy keys, e.g.
        /// "HKLM\SOFTWARE\Policies\Torritix\".
        /// </summary>
        private static readonly string[] READABLE_KEY_ROOTS = CreatePathCombinationsWithTrailSlash(
                                                                new string[] { @"HKLM\SOFTWARE", @"HKEY_LOCAL_MACHINE\SOFTWARE"},
                                                                new string[] {"Torritix","Policies\\Torritix","Policies\\Torritix\\ClientDeviceManager"});

        /// <summary>
        /// These four value paths, joined under the six roots, give the 24 exact paths in
        /// NON_ADMIN_ALLOWEDLIST, and must stay declared above it for the same initialization-order
        /// reason.
        /// </summary>
        private static readonly string SHOWSETUPPOPUP_PATH = @"Clients\CommandUpdate\Preferences\Cfg\ShowSetupPopup";

        private static readonly string SCHEDULEMODE_PATH = @"Clients\CommandUpdate\Preferences\Settings\Schedule\ScheduleMode";

        private static readonly string SETTINGSMODIFIEDTIME_PATH = @"Clients\CommandUpdate\Preferences\Settings\General\SettingsModifiedTime";


        private static readonly string ADVANCEDDRIVERRESTORE_PATH = @"Clients\CommandUpdate\Preferences\Settings\AdvancedDriverRestore\IsAdvancedDriverRestoreEnabled";

        /// <summary>
        /// Matched by whole-path, case-insensitive equality rather than prefix, so a non-admin
        /// client may write these 24 values but nothing beneath or beside them.
        /// </summary>
        private static readonly string[] NON_ADMIN_ALLOWEDLIST = CreatePathCombinations(
            CreateRootPathCombinations(),
            new string[]
            {
                SHOWSETUPPOPUP_PATH,
                SCHEDULEMODE_PATH,
                SETTINGSMODIFIEDTIME_PATH,
                ADVANCEDDRIVERRESTORE_PATH
            }
            );

        /// <summary>
        /// These value names are appended under Preferences\Settings of each of the eight client
        /// roots, giving 24 prefixes in SKIP_NON_ADMIN_ALLOWEDLIST.
        /// </summary>
        private static readonly string APPPATH_PATH = "AppPath";

        private static readonly string APPEXENAME_PATH = "AppExeName";

        private static readonly string APPCODE_PATH = "AppCode";

        /// <summary>
        /// Built as client root \ "Preferences\Settings" \ value name. For example
        /// "HKLM\SOFTWARE\Torritix\UpdateService\Clients\Update\Preferences\Settings\AppPath".
        /// </summary>
        public static readonly string[] SKIP_NON_ADMIN_ALLOWEDLIST = CreatePathCombinations(
            CreateClientPathCombinations(),
            new string[]
            {
                @"Preferences\Settings"
            },
            new string[]
            {
                APPPATH_PATH,
                APPEXENAME_PATH,
                APPCODE_PATH
            }
            );

        /// <summary>
        /// Throws UnauthorizedAccessException unless the path starts with one of the writable
        /// roots, ignoring case.
        /// </summary>
        private static void ValidWriteKey(string writePath)
        {
            if (!WRITEABLE_KEY_ROOTS.Any(root => writePath.StartsWith(root, StringComparison.OrdinalIgnoreCase)))
            {
                throw new UnauthorizedAccessException($"Write permission denied for registry key - {writePath}");
            }
        }

        /// <summary>
        /// Returns true only if every path equals an allowed-list entry; an empty argument list
        /// returns true, so a batch emptied by skip filtering passes this check.
        /// </summary>
        private static bool IsAllowedListKey(params string[] writePaths)
        {   
            foreach (var writePath in writePaths)
            {
                if (!NON_ADMIN_ALLOWEDLIST.Any(root => writePath.Equals(root, StringComparison.OrdinalIgnoreCase)))
                {
                    return false;
                }              
            }

            return true;
        }

        /// <summary>
        /// Accepts a path equal to a bare root or lying under one; anything else throws
        /// UnauthorizedAccessException.
        /// </summary>
        private static void ValidCreateKey(string createPath)
        {
            if (!CREATEABLE_KEY_ROOTS.Any(root => root.Equals(createPath, StringComparison.OrdinalIgnoreCase)) &&
                !WRITEABLE_KEY_ROOTS.Any(root => createPath.StartsWith(root, StringComparison.OrdinalIgnoreCase)))
            {
                throw new UnauthorizedAccessException($"Create permission denied for registry key - {createPath}");
            }
        }

        /// <summary>
        /// Readable prefixes cover anything under the three vendor and policy bases, not only the
        /// UpdateService roots, so reads reach keys that writes cannot.
        /// </summary>
        private static void ValidReadKey(string readPath)
        {
            if (!READABLE_KEY_ROOTS.Any(root => readPath.StartsWith(root, StringComparison.OrdinalIgnoreCase)))
            {
                throw new UnauthorizedAccessException($"Read permission denied for registry key - {readPath}");
            }
        }
        
        public void InitSecurity(string mainModuleName, long initialSequence)
        {
            ValidatedNamedPipeInit.InitializeCallingProcess(mainModuleName, initialSequence);
        }

        /// <summary>
        /// The path is validated before delegation, and defaultValue is passed through unchanged.
        /// </summary>
        public object GetValue(string compositePath, object defaultValue)
        {
            ValidReadKey(compositePath);
            return FrameworkCore.Storage.Registry.GetValue(compositePath, defaultValue);
        }

        /// <summary>
        /// Each path is validated just before its own read, so an invalid path throws after earlier
        /// reads and no partial array is returned.
        /// </summary>
        public object[] GetValues(string[] compositePaths, object defaultValue)
        {
            int pathCount = compositePaths.Length;
            var values = new object[pathCount];

            for (int i = 0; i < pathCount; i++)
            {
                ValidReadKey(compositePaths[i]);
                values[i] = FrameworkCore.Storage.Registry.GetValue(compositePaths[i], defaultValue);
            }

            return values;
        }

        public void SetValue(string compositePath, object value, RegistryValueKind valueType)
        {
            // Skip-list entries are prefix-matched, so a path under a client's
            // Preferences\Settings\AppPath, AppExeName or AppCode returns here without error and
            // without writing.
            if (SKIP_NON_ADMIN_ALLOWEDLIST.Any(path => compositePath.StartsWith(path, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            // Non-admin clients are limited to the exact allowed-list paths; admins pass this
            // check but still face the writable-root check below.
            if (!ValidatedNamedPipeInit.IsClientHavingAdminRights() && !IsAllowedListKey(compositePath))
            {
                throw new FrameworkCore.AccessDeniedException("Client is not having elevated privileges to write registry values");
            }

            ValidWriteKey(compositePath);

            // For a catalog path the value must be a string array of file paths, or the cast
            // throws InvalidCastException before anything is written. The hash map is replaced
            // before the registry write, so it is already stored if that write then throws.
            if (CUSTOM_CATALOG_REGISTRY_VALUE.Any(catalogPath => compositePath.StartsWith(catalogPath, StringComparison.OrdinalIgnoreCase)))
            {
                CatalogHashDataOperations.Reset(CalculateHash((string[])value));
            }

            FrameworkCore.Storage.Registry.SetValue(compositePath, value, valueType);
        }

        /// <summary>
        /// values and valueTypes are read at the same positions as compositePaths, so each needs at
        /// least as many entries.
        /// </summary>
        public void SetValues(string[] compositePaths, object[] values, RegistryValueKind[] valueTypes)
        {           
            // Positions are filtered once and reused to rebuild all three arrays, keeping path,
            // value and kind aligned; for example paths [A, skipped, C] give keptIndexes [0, 2].
            var keptIndexes = Enumerable.Range(0, compositePaths.Length)
                .Where(index => !SKIP_NON_ADMIN_ALLOWEDLIST.Any(path => compositePaths[index].StartsWith(path, StringComparison.OrdinalIgnoreCase)))
                .ToArray();

            values = keptIndexes.Select(index => values[index]).ToArray();
            valueTypes = keptIndexes.Select(index => valueTypes[index]).ToArray();
            compositePaths = keptIndexes.Select(index => compositePaths[index]).ToArray();

            // The rights check covers the whole remaining batch: one path outside the allowed list
            // rejects all of them for a non-admin client before anything is written.
            if (!ValidatedNamedPipeInit.IsClientHavingAdminRights() && !IsAllowedListKey(compositePaths))
            {
                throw new FrameworkCore.AccessDeniedException("Client is not having elevated privileges to write registry values");
            }

            int pathCount = compositePaths.Length;

            // Root validation runs per path inside the loop, so a bad path at position i throws
            // after positions 0 to i-1 have already been written.
            for (int i = 0; i < pathCount; i++)
            {
                ValidWriteKey(compositePaths[i]);

                // Each catalog path in the batch replaces the whole hash map, so when several are
                // written the last one decides the stored hashes.
                if (CUSTOM_CATALOG_REGISTRY_VALUE.Any(catalogPath => compositePaths[i].StartsWith(catalogPath, StringComparison.OrdinalIgnoreCase)))
                {
                    CatalogHashDataOperations.Reset(CalculateHash((string[])values[i]));
                }

                FrameworkCore.Storage.Registry.SetValue(compositePaths[i], values[i], valueTypes[i]);
            }
        }

        /// <summary>
        /// Same checks in the same order as SetValue; deleting a catalog value clears the hash map
        /// instead of recomputing it.
        /// </summary>
        public void DeleteValue(string compositePath)
        {
            if (SKIP_NON_ADMIN_ALLOWEDLIST.Any(path => compositePath.StartsWith(path, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            if (!ValidatedNamedPipeInit.IsClientHavingAdminRights() && !IsAllowedListKey(compositePath))
            {
                throw new FrameworkCore.AccessDeniedException("Client is not having elevated privileges to delete registry values");
            }

            ValidWriteKey(compositePath);

            if (CUSTOM_CATALOG_REGISTRY_VALUE.Any(catalogPath => compositePath.StartsWith(catalogPath, StringComparison.OrdinalIgnoreCase)))
            {
                CatalogHashDataOperations.Clear();
            }

            FrameworkCore.Storage.Registry.DeleteValue(compositePath);
        }

        /// <summary>
        /// Batch form of DeleteValue: skip-list paths are dropped, the rights check applies to the
        /// rest as a whole, and a path failing root validation throws after earlier deletions have
        /// happened.
        /// </summary>
        public void DeleteValues(string[] compositePaths)
        {
            compositePaths = compositePaths
                .Where(compositePath => !SKIP_NON_ADMIN_ALLOWEDLIST.Any(path => compositePath.StartsWith(path, StringComparison.OrdinalIgnoreCase)))
                .ToArray();

            if (!ValidatedNamedPipeInit.IsClientHavingAdminRights() && !IsAllowedListKey(compositePaths))
            {
                throw new FrameworkCore.AccessDeniedException("Client is not having elevated privileges to delete registry values");
            }

            int pathCount = compositePaths.Length;

            for (int i = 0; i < pathCount; i++)
            {
                ValidWriteKey(compositePaths[i]);

                if (CUSTOM_CATALOG_REGISTRY_VALUE.Any(catalogPath => compositePaths[i].StartsWith(catalogPath, StringComparison.OrdinalIgnoreCase)))
                {
                    CatalogHashDataOperations.Clear();
                }

                FrameworkCore.Storage.Registry.DeleteValue(compositePaths[i]);
            }
        }

        /// <summary>
        /// Key creation has no skip-list filtering and is admitted at a bare root or anywhere below
        /// one.
        /// </summary>
        public void CreateKey(string compositePath)
        {
            if (!ValidatedNamedPipeInit.IsClientHavingAdminRights() && !IsAllowedListKey(compositePath))
            {
                throw new FrameworkCore.AccessDeniedException("Client is not having elevated privileges to create registry keys");
            }

            ValidCreateKey(compositePath);
            FrameworkCore.Storage.Registry.CreateKey(compositePath);
        }

        /// <summary>
        /// Deletion requires a path strictly under a writable root, so the six root keys themselves
        /// cannot be deleted here.
        /// </summary>
        public void DeleteKey(string compositePath)
        {
            if (!ValidatedNamedPipeInit.IsClientHavingAdminRights() && !IsAllowedListKey(compositePath))
            {
                throw new FrameworkCore.AccessDeniedException("Client is not having elevated privileges to delete registry keys");
            }

            ValidWriteKey(compositePath);
            FrameworkCore.Storage.Registry.DeleteKey(compositePath);
        }

        /// <summary>
        /// Existence checks use the create rule and no rights check, so only the six roots and
        /// paths under them may be probed; any other path throws instead of returning false.
        /// </summary>
        public bool KeyExists(string compositePath)
        {
            ValidCreateKey(compositePath);
            return FrameworkCore.Storage.Registry.KeyExists(compositePath);
        }

        /// <summary>
        /// Maps each local, non-UNC file path to its SHA-384 hash in Base64, skipping entries that
        /// are not file URIs and files that cannot be opened or read. An exception outside the
        /// per-file handler, such as from a null array, a null entry or a relative path that Uri
        /// cannot parse, discards everything and returns an empty map.
        /// </summary>
        public static Dictionary<string, string> CalculateHash(string[] paths)
        {
            var hashTable = new Dictionary<string, string>();

            try
            {
                foreach (var path in paths)
                {

                    var uri = new Uri(path);
                    // A path like C:\Catalogs\a.xml is a non-UNC file URI and is hashed;
                    // \\server\share\a.xml is a UNC file URI and an http URL is not a file, so
                    // both are skipped.
                    if (uri.IsFile && !uri.IsUnc)
                    {
                        
                        string sha384Value;

                        try
                        {
                            // FileShare.ReadWrite lets the file be hashed while another process
                            // holds it open for writing.
                            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            using (var sha384 = new SHA384CryptoServiceProvider())
                            {
                                // The 48-byte SHA-384 digest encodes to a 64-character Base64
                                // string.
                                sha384Value = Convert.ToBase64String(sha384.ComputeHash(fs)).TrimEnd('=');
                            }
                        }
                        catch (Exception) { continue; }

                        // Keys are full paths from Path.GetFullPath, so spellings that normalize
                        // alike, such as C:\x\..\a.xml and C:\a.xml, share one key; the first
                        // readable occurrence keeps its hash and later ones are ignored.
                        if (hashTable.Count == 0)
                            hashTable.Add(Path.GetFullPath(path), sha384Value);
                        else
                        {
                            if (!hashTable.ContainsKey(Path.GetFullPath(path)))
                                hashTable.Add(Path.GetFullPath(path), sha384Value);
                        }
                    }

                }
            }
            catch (Exception)
            {
                return new Dictionary<string, string>();
            }

            return hashTable;
        }

        /// <summary>
        /// Builds the cartesian product of the arrays, joining one item from each with a backslash
        /// after trimming backslashes from the item's ends. For example {"HKLM\SOFTWARE"} x
        /// {"Torritix", "Policies\Torritix"} gives "HKLM\SOFTWARE\Torritix" and
        /// "HKLM\SOFTWARE\Policies\Torritix".
        /// </summary>
        private static string[] CreatePathCombinations(params string[][] relativePaths)
        {
            if ((relativePaths == null) || (relativePaths.Length == 0))
            {
                return new string[] { };
            }

            // The seed is one empty string, so items of the first array get no leading backslash;
            // an empty array anywhere makes the whole product empty.
            return
                relativePaths
                    .Aggregate(
                        (IEnumerable<string>) new List<string>() { string.Empty },
                        (acc, array) =>
                            acc.SelectMany(accItem => array, (accItem, item) => accItem + ((accItem == string.Empty) ? "" : @"\") + item.Trim(new char[] { '\\' })))
                    .ToArray();
        }

        /// <summary>
        /// Same combinations, each followed by one backslash for prefix matching.
        /// </summary>
        private static string[] CreatePathCombinationsWithTrailSlash(params string[][] relativePaths)
        {
            if ((relativePaths == null) || (relativePaths.Length == 0))
            {
                return new string[] { };
            }

            return
                CreatePathCombinations(relativePaths)
                    .Select(item => item + @"\")
                    .ToArray();
        }

        /// <summary>
        /// 2 hive spellings x 3 bases x "UpdateService" gives 6 roots. An example is
        /// "HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Torritix\UpdateService".
        /// </summary>
        private static string[] CreateRootPathCombinations()
        {
            return
                CreatePathCombinations(
                    new string[] { @"HKLM\SOFTWARE", @"HKEY_LOCAL_MACHINE\SOFTWARE" },
                    new string[] {
                        "Torritix", 
                        @"Policies\Torritix",
                        @"Policies\Torritix\ClientDeviceManager\UpdateModule"
                    },
                    new string[] {
                        "UpdateService" });
        }

        /// <summary>
        /// The six roots each ending in a backslash, used as WRITEABLE_KEY_ROOTS.
        /// </summary>
        private static string[] CreateRootPathCombinationsWithTrailSlash()
        {
            return CreateRootPathCombinations()
                .Select(item => item + @"\")
                .ToArray();
        }

        /// <summary>
        /// Eight client roots: four default ones followed by four policy ones, all under
        /// UpdateService.
        /// </summary>
        private static string[] CreateClientPathCombinations()
        {
            return
                CreateDefaultClientPathCombinations()
                    .Concat(CreateADMXClientPathCombinations())
                    .ToArray();
        }

        /// <summary>
        /// 2 hive spellings x "Torritix" x "UpdateService" x {CommandUpdate, Update} gives 4 paths.
        /// </summary>
        private static string[] CreateDefaultClientPathCombinations()
        {
            return
                CreatePathCombinations(
                    new string[] { @"HKLM\SOFTWARE", @"HKEY_LOCAL_MACHINE\SOFTWARE" },
                    new string[] { "Torritix" },
                    new string[] { "UpdateService" },
                    new string[] { @"Clients\CommandUpdate", @"Clients\Update" });
        }

        /// <summary>
        /// The policy bases carry only the CommandUpdate client: 2 hive spellings x 2 policy bases
        /// gives 4 paths.
        /// </summary>
        private static string[] CreateADMXClientPathCombinations()
        {
            return
                CreatePathCombinations(
                    new string[] { @"HKLM\SOFTWARE", @"HKEY_LOCAL_MACHINE\SOFTWARE" },
                    new string[] { @"Policies\Torritix", @"Policies\Torritix\ClientDeviceManager\UpdateModule" },
                    new string[] { "UpdateService" },
                    new string[] { @"Clients\CommandUpdate" });
        }
    }
}
