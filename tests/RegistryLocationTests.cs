/*
 * Checks how RegistryLocation reads hive names and splits composite paths into hive, key path and
 * value name.
 */
using System;
using Microsoft.Win32;
using Xunit;

namespace Torritix.Obviria.Storage.Tests
{
    public sealed class RegistryLocationTests
    {
        [Fact]
        public void Constructor_AcceptsShortAndLongHiveNamesInAnyCase()
        {
            var shortName = new RegistryLocation("hklm");

            Assert.Equal(RegistryHive.LocalMachine, shortName.Hive);
            // Both spellings give the same RootName, so the root doesn't depend on how the caller
            // wrote the hive.
            Assert.Equal(new RegistryLocation("HKEY_LOCAL_MACHINE").RootName, shortName.RootName);
            Assert.Throws<ArgumentOutOfRangeException>(() => new RegistryLocation("HKXX"));
        }

        [Fact]
        public void Parse_SplitsHiveKeyPathAndValueName()
        {
            var withValue = RegistryLocation.Parse(@"HKLM\SOFTWARE\Torritix\Name", true);
            var withoutValue = RegistryLocation.Parse(@"HKCU\SOFTWARE\Torritix", false);
            // With true, the last part is the value name. A trailing backslash leaves an empty
            // last part, so the name is empty and the key path stays whole.
            var trailingSlash = RegistryLocation.Parse(@"HKLM\SOFTWARE\Torritix\", true);

            Assert.Equal(@"SOFTWARE\Torritix", withValue.KeyPath.ToString());
            Assert.Equal("Name", withValue.ValueName);
            Assert.Equal(RegistryHive.CurrentUser, withoutValue.Hive);
            Assert.Equal(@"SOFTWARE\Torritix", withoutValue.KeyPath.ToString());
            // With false, nothing is split off as a value, and ValueName is empty rather than
            // null.
            Assert.Equal(string.Empty, withoutValue.ValueName);
            Assert.Equal(@"SOFTWARE\Torritix", trailingSlash.KeyPath.ToString());
            Assert.Equal(string.Empty, trailingSlash.ValueName);
            // A bare hive leaves no part to be the value name, so Parse refuses it.
            Assert.Throws<ArgumentException>(() => RegistryLocation.Parse("HKLM", true));
        }
    }
}
