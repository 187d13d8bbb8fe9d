/*
 * Tests RegTools against entries written into Mono's file registry. Each test writes values
 * through Write, builds RegTools with a 64-bit flag and checks what FindApp, AppNameInSubKey,
 * GetRegValue or RegValueCompare return. xUnit creates a new instance for each test and calls
 * Dispose after it, which removes every key the tests write, so no test sees another's entries.
 */
using System;
using Microsoft.Win32;
using Xunit;

namespace PELRADOR.Tools.Testing.Tests
{
    /// <summary>
    /// Writes its own entries into Mono's file registry and deletes them afterwards.
    /// </summary>
    public class RegToolsTests : IDisposable
    {
        const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        const string Wow64Uninstall = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
        const string Products = @"Installer\Products";
        /// <summary>
        /// Scratch parent key with two children, used only by the AppNameInSubKey test.
        /// </summary>
        const string List = @"SOFTWARE\regtoolstests";
        // Mono's registry gives subkey names back in lower case.
        const string Entry = "regtoolstestapp";

        static void Write(RegistryHive hive, string path, string valueName, object value)
        {
            // CreateSubKey opens the path or creates it, so repeated writes to one entry land in
            // the same key.
            using (RegistryKey k = RegistryKey.OpenBaseKey(hive, RegistryView.Default).CreateSubKey(path))
            {
                k.SetValue(valueName, value);
            }
        }

        public void Dispose()
        {
            // Each path is deleted from all three hives because the tests write to different ones;
            // passing false keeps DeleteSubKeyTree from throwing when a key was never written.
            foreach (string path in new[] { Uninstall + @"\" + Entry, Wow64Uninstall + @"\" + Entry, Products + @"\" + Entry, List })
            {
                Registry.CurrentUser.DeleteSubKeyTree(path, false);
                Registry.ClassesRoot.DeleteSubKeyTree(path, false);
                Registry.LocalMachine.DeleteSubKeyTree(path, false);
            }
        }

        /// <summary>
        /// Writes two strings and an integer, so later tests can compare string and non-string
        /// values; the trailing-star search must succeed before the object is handed on.
        /// </summary>
        static RegTools FindTestApp()
        {
            Write(RegistryHive.CurrentUser, Uninstall + @"\" + Entry, "DisplayName", "RegTools Test App 1.0");
            Write(RegistryHive.CurrentUser, Uninstall + @"\" + Entry, "DisplayVersion", "1.0");
            Write(RegistryHive.CurrentUser, Uninstall + @"\" + Entry, "EstimatedSize", 42);
            RegTools regTools = new RegTools(true);
            Assert.True(regTools.FindApp("RegTools Test*"));
            return regTools;
        }

        [Fact]
        public void FindApp_GivesPathAndOpenEntry()
        {
            RegTools regTools = FindTestApp();
            Assert.Equal(Uninstall + @"\" + Entry, regTools.key);
            Assert.Equal("1.0", regTools.RegKey.GetValue("DisplayVersion"));
        }

        /// <summary>
        /// Each row puts the entry in a different hive, list and value name; only the Wow6432Node
        /// row needs the 64-bit flag.
        /// </summary>
        [Theory]
        [InlineData(RegistryHive.ClassesRoot, Products, "ProductName", false)]
        [InlineData(RegistryHive.LocalMachine, Uninstall, "DisplayName", false)]
        [InlineData(RegistryHive.LocalMachine, Wow64Uninstall, "DisplayName", true)]
        public void FindApp_SearchesEachLocation(RegistryHive hive, string list, string valueName, bool is64Bit)
        {
            Write(hive, list + @"\" + Entry, valueName, "RegTools Test App");
            RegTools regTools = new RegTools(is64Bit);
            Assert.True(regTools.FindApp("RegTools Test App"));
            Assert.Equal(list + @"\" + Entry, regTools.key);
        }

        [Fact]
        public void FindApp_FalseWithoutMatch()
        {
            // The entry exists only in the Wow6432Node list, so a 32-bit search misses it, and a
            // 64-bit search for another name misses too.
            Write(RegistryHive.LocalMachine, Wow64Uninstall + @"\" + Entry, "DisplayName", "RegTools Test App");
            Assert.False(new RegTools(false).FindApp("RegTools Test App"));
            Assert.False(new RegTools(true).FindApp("RegTools Other App"));
        }

        [Fact]
        public void AppNameInSubKey_GivesMatchingChildElseNull()
        {
            Write(RegistryHive.CurrentUser, List + @"\other", "DisplayName", "Other App");
            Write(RegistryHive.CurrentUser, List + @"\" + Entry, "DisplayName", "RegTools Test App");
            RegTools regTools = new RegTools(false);
            Assert.Equal(List + @"\" + Entry, regTools.AppNameInSubKey(RegistryHive.CurrentUser, List, "DisplayName", "RegTools Test App"));
            // A parent key that does not exist gives null.
            Assert.Null(regTools.AppNameInSubKey(RegistryHive.CurrentUser, List + @"\missing", "DisplayName", "RegTools Test App"));
        }

        [Fact]
        public void GetRegValue_GivesStringsOnly()
        {
            RegTools regTools = FindTestApp();
            Assert.Equal("RegTools Test App 1.0", regTools.GetRegValue("DisplayName"));
            // The integer value 42 gives null, the same as a missing value.
            Assert.Null(regTools.GetRegValue("EstimatedSize"));
            Assert.Null(regTools.GetRegValue("Missing"));
        }

        [Fact]
        public void RegValueCompare_ExactIgnoringCaseOrWholeWildcard()
        {
            RegTools regTools = FindTestApp();
            Assert.True(regTools.RegValueCompare("DisplayName", "regtools test app 1.0"));
            // Here '?' matches the single space and '*' matches the rest.
            Assert.True(regTools.RegValueCompare("DisplayName", "RegTools?Test*"));
            // The pattern must match from the start of the value, so a match in the middle fails.
            Assert.False(regTools.RegValueCompare("DisplayName", "Test*"));
            // The '.' is taken literally, so it does not match the space.
            Assert.False(regTools.RegValueCompare("DisplayName", "RegTools.Test App*"));
            Assert.False(regTools.RegValueCompare("EstimatedSize", "*"));
            Assert.False(regTools.RegValueCompare("Missing", "*"));
        }
    }
}
