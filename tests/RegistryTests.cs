/*
 * Exercises the Registry service against the machine's real HKLM under
 * SOFTWARE\Torritix\UpdateService. It covers read limits, admin and allow-listed writes, AppPath
 * skipping, catalog hash upkeep and key management. xUnit builds one instance per test, so each
 * test gets a fresh temp folder, and Dispose removes the Tests and Clients subkeys and that folder
 * afterwards. Parallel runs are switched off for the whole assembly because the tests share these
 * keys and the static catalog hash table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Win32;
using Torritix.Obviria.FrameworkCore;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torritix.Obviria.Storage.Tests
{
    public sealed class RegistryTests : IDisposable
    {
        private const string Root = @"HKLM\SOFTWARE\Torritix\UpdateService\";

        /// <summary>
        /// Writing or deleting this value also updates the catalog hash table, as
        /// SetValuesAndDeleteValues shows.
        /// </summary>
        private const string CatalogPaths = Root + @"Clients\Debug\Preferences\Settings\General\CustomCatalogPaths";

        private readonly Registry _Registry = new Registry();

        private readonly string _Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        public void Dispose()
        {
            // The key may not exist when a test wrote nothing, hence the null checks. Passing
            // false makes a missing subtree no error.
            using (var root = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Torritix\UpdateService", true))
            {
                root?.DeleteSubKeyTree("Tests", false);
                root?.DeleteSubKeyTree("Clients", false);
            }

            Directory.Delete(_Folder, true);
        }

        private void InitSecurity(bool asAdmin)
        {
            // The tests run as root, so their own module makes an admin client.
            _Registry.InitSecurity(asAdmin ? Path.GetFileName(Environment.GetCommandLineArgs()[0]) : "NoSuchClient.exe", 1);
        }

        /// <summary>
        /// Reads around the service so that tests see what really reached the registry. A null
        /// result means the key or the value is missing.
        /// </summary>
        private static object ReadDirectly(string keyPath, string name)
        {
            return Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Torritix\UpdateService\" + keyPath, name, null);
        }

        private string CreateFile(string name, string content)
        {
            var path = Path.Combine(_Folder, name);
            File.WriteAllText(path, content);
            return path;
        }

        private static string Hash(string path)
        {
            // Has to produce the same text as the service's table entries: the Base64 of the
            // SHA-384 of the file bytes, with '=' trimmed from the end.
            return Convert.ToBase64String(SHA384.Create().ComputeHash(File.ReadAllBytes(path))).TrimEnd('=');
        }

        [Fact]
        public void GetValues_ReadUnderReadableRootsWithDefaultForMissing()
        {
            Microsoft.Win32.Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Torritix\UpdateService\Tests", "Name", "stored");

            Assert.Equal("stored", _Registry.GetValue(Root + @"Tests\Name", "default"));
            Assert.Equal(new object[] { "stored", "default" }, _Registry.GetValues(new[] { Root + @"Tests\Name", Root + @"Tests\Missing" }, "default"));
            // Reads need no InitSecurity. A path outside the product roots is refused with
            // UnauthorizedAccessException, not AccessDeniedException.
            Assert.Throws<UnauthorizedAccessException>(() => _Registry.GetValue(@"HKLM\SOFTWARE\Other\Name", "default"));
        }

        [Fact]
        public void SetValue_AdminWritesUnderProductRootsOnly()
        {
            InitSecurity(asAdmin: true);

            _Registry.SetValue(Root + @"Tests\Count", 5, RegistryValueKind.DWord);

            Assert.Equal(5, ReadDirectly("Tests", "Count"));
            // UpdateServiceX begins with the same letters as UpdateService, so the root check has
            // to compare whole key names, not string prefixes.
            Assert.Throws<UnauthorizedAccessException>(() => _Registry.SetValue(@"HKLM\SOFTWARE\Torritix\UpdateServiceX\Count", 5, RegistryValueKind.DWord));
        }

        [Fact]
        public void SetValueAndDeleteValue_WithoutAdminRightsOnlyAllowListed()
        {
            InitSecurity(asAdmin: false);
            var allowed = Root + @"Clients\CommandUpdate\Preferences\Cfg\ShowSetupPopup";

            _Registry.SetValue(allowed, 1, RegistryValueKind.DWord);
            Assert.Equal(1, ReadDirectly(@"Clients\CommandUpdate\Preferences\Cfg", "ShowSetupPopup"));

            _Registry.DeleteValue(allowed);
            Assert.Null(ReadDirectly(@"Clients\CommandUpdate\Preferences\Cfg", "ShowSetupPopup"));

            Assert.Throws<AccessDeniedException>(() => _Registry.SetValue(Root + @"Tests\Count", 5, RegistryValueKind.DWord));
            // One disallowed path fails the whole batch. The allowed value was deleted just above,
            // so the null check below shows the batch wrote nothing before it refused.
            Assert.Throws<AccessDeniedException>(() => _Registry.SetValues(new[] { allowed, Root + @"Tests\Count" }, new object[] { 1, 5 }, new[] { RegistryValueKind.DWord, RegistryValueKind.DWord }));
            Assert.Null(ReadDirectly(@"Clients\CommandUpdate\Preferences\Cfg", "ShowSetupPopup"));
        }

        [Fact]
        public void SetValue_SkipsAppPathUnderClientRootSilently()
        {
            InitSecurity(asAdmin: false);

            // Even a non-admin client gets no exception here; the value is simply not written.
            _Registry.SetValue(Root + @"Clients\Update\Preferences\Settings\AppPath", "path", RegistryValueKind.String);

            Assert.Null(ReadDirectly(@"Clients\Update\Preferences\Settings", "AppPath"));
        }

        [Fact]
        public void SetValuesAndDeleteValues_OnCatalogListKeepAndClearHashes()
        {
            InitSecurity(asAdmin: true);
            var first = CreateFile("first.xml", "first");
            var second = CreateFile("second.xml", "second");
            // missing.xml doesn't exist, so it is stored in the value but gets no hash entry.
            var catalogs = new[] { first, second, Path.Combine(_Folder, "missing.xml") };

            // The skipped AppPath entry comes first, so the values must stay aligned with their paths.
            _Registry.SetValues(
                new[] { Root + @"Clients\Update\Preferences\Settings\AppPath", CatalogPaths },
                new object[] { "path", catalogs },
                new[] { RegistryValueKind.String, RegistryValueKind.MultiString });

            Assert.Equal(catalogs, ReadDirectly(@"Clients\Debug\Preferences\Settings\General", "CustomCatalogPaths"));
            // Only the two existing files get entries, keyed by the paths as given.
            Assert.Equal(new Dictionary<string, string> { { first, Hash(first) }, { second, Hash(second) } }, CatalogHashDataOperations.Get().CatalogHashValues);

            _Registry.DeleteValues(new[] { CatalogPaths });

            Assert.Null(ReadDirectly(@"Clients\Debug\Preferences\Settings\General", "CustomCatalogPaths"));
            // Deleting the value drops the table entirely, not just its entries.
            Assert.True(CatalogHashDataOperations.IsEmpty);

            // The single-value calls keep and clear the hashes the same way.
            _Registry.SetValue(CatalogPaths, new[] { second }, RegistryValueKind.MultiString);
            Assert.Equal(new Dictionary<string, string> { { second, Hash(second) } }, CatalogHashDataOperations.Get().CatalogHashValues);

            _Registry.DeleteValue(CatalogPaths);
            Assert.True(CatalogHashDataOperations.IsEmpty);
        }

        [Fact]
        public void CalculateHash_SkipsUncAndRepeatedFilesAndFailsOnRelativePath()
        {
            var file = CreateFile("catalog.xml", "catalog");

            // The UNC path is skipped, and the path with '.' names the same file as the first one.
            // So three inputs give one entry, keyed by the first spelling.
            var hashes = Registry.CalculateHash(new[] { "file://server/share/catalog.xml", file, Path.Combine(_Folder, ".", "catalog.xml") });

            Assert.Equal(new Dictionary<string, string> { { file, Hash(file) } }, hashes);
            // A single relative path empties the whole result, not just its own entry.
            Assert.Empty(Registry.CalculateHash(new[] { file, "catalog.xml" }));
        }

        [Fact]
        public void Keys_AreManagedAtAndBelowProductRoots()
        {
            InitSecurity(asAdmin: true);

            _Registry.CreateKey(Root + "Tests");
            _Registry.CreateKey(Root + @"Tests\Key");

            // Trimming the backslash names the UpdateService key itself, and that key counts as
            // inside the product root.
            Assert.True(_Registry.KeyExists(Root.TrimEnd('\\')));
            Assert.True(_Registry.KeyExists(Root + @"Tests\Key"));

            _Registry.DeleteKey(Root + @"Tests\Key");

            Assert.False(_Registry.KeyExists(Root + @"Tests\Key"));
            // The parent key is outside the roots, so even an existence check is refused.
            Assert.Throws<UnauthorizedAccessException>(() => _Registry.KeyExists(@"HKLM\SOFTWARE\Torritix"));
        }
    }
}
