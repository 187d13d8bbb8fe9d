/*
 * Searches the registry's uninstall and installer-product lists for a subkey whose name value
 * matches an expected text, then lets callers read other values from the matched subkey. FindApp
 * walks a fixed sequence of locations. At each one it sets the shared options field and calls
 * AppNameInSubKey, which stores each child subkey's path in the shared key field and tests it
 * through RegValueCompare and GetRegValue. Those two read through hive, key and options, so that
 * state must be set before they are called. LoadSystemVal reads HARDWARE\DESCRIPTION values through
 * a native RegOpenKeyEx call, and the returned handle is wrapped into a RegistryKey by reflection.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System.Text.RegularExpressions;

namespace PELRADOR.Tools.Testing
{
    public class RegTools
    {
        /// <summary>
        /// Set once at construction; it decides whether FindApp searches three LocalMachine
        /// locations or just one.
        /// </summary>
        private readonly bool flag_is64Bit;

        public RegistryHive hive;
        /// <summary>
        /// Holds the path of the subkey being tested; after FindApp it is the matched path, or null
        /// if the last step found nothing.
        /// </summary>
        public String key;
        public RegistryKey RegKey;                        // output application subkey
        /// <summary>
        /// Shared with GetRegValue, so value reads after FindApp use the same view as the
        /// search step that set it.
        /// </summary>
        private RegWow64Options options;

        /// <summary>
        /// Native open used by _openSubKey; a return of 0 means success, and phkResult then holds
        /// the opened key handle as an int.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        public static extern int RegOpenKeyEx(
            IntPtr hKey,
            string subKey,
            int ulOptions,
            int samDesired,
            out int phkResult);


        /// <summary>
        /// These flags are OR-ed into the access mask passed to RegOpenKeyEx, while
        /// OpenSubKeyWrapper maps them to a base hive and a RegistryView.
        /// </summary>
        public enum RegWow64Options
        {
            None = 0,
            KEY_WOW64_64KEY = 0x0100,
            KEY_WOW64_32KEY = 0x0200
        }

        public RegTools(bool bit)
        {
            this.flag_is64Bit = bit;
        }

        /// <summary>
        /// 특정 레지스트리를 비교하는 함수
        /// </summary>
        /// <param name="keyValToTest"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public bool RegValueCompare(string keyValToTest, string value)
        {
            // A null result, such as a missing or non-string value, makes the comparison false.
            string info = GetRegValue(keyValToTest);

            // Accepts a case-insensitive exact match or a whole-string wildcard match, so the
            // value "Foo*" matches the entry "Foo Bar 2.0" through the pattern ^Foo.*$.
            if (info != null)
            {
                // 문자열 형식 문제로 수정
                if (info.Equals(value, StringComparison.OrdinalIgnoreCase) || Regex.IsMatch(info, WildCardToRegular(value))) return true;
            }

            return false;
        }

        /// <summary>
        /// Tries the locations in a fixed order and returns at the first hit, leaving key and
        /// options describing where the match was found.
        /// </summary>
        public bool FindApp(string appName) {
            string subKeyName = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
            // None makes OpenSubKeyWrapper open the hive in the 32-bit view.
            options = RegWow64Options.None;
            key = AppNameInSubKey(RegistryHive.CurrentUser, subKeyName, "DisplayName", appName);
            if (key != null) return true;

            subKeyName = @"Installer\Products";
            options = RegWow64Options.None;
            // Installer product entries are matched on ProductName rather than DisplayName.
            key = AppNameInSubKey(RegistryHive.ClassesRoot, subKeyName, "ProductName", appName);
            if (key != null) return true;

           
           
                // On 64-bit, LocalMachine is searched first in the 32-bit view, then at the
                // explicit Wow6432Node path, then in the 64-bit view.
                if (flag_is64Bit)
                {
                    subKeyName = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
                    options = RegWow64Options.KEY_WOW64_32KEY;
                    key = AppNameInSubKey(
                        RegistryHive.LocalMachine,
                        subKeyName, "DisplayName", appName);
                    if (key != null) return true;

                    subKeyName = "SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
                    options = RegWow64Options.KEY_WOW64_32KEY;
                    key = AppNameInSubKey(
                        RegistryHive.LocalMachine,
                        subKeyName, "DisplayName", appName);
                    if (key != null) return true;

                    subKeyName = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
                    options = RegWow64Options.KEY_WOW64_64KEY;
                    key = AppNameInSubKey(
                        RegistryHive.LocalMachine,
                        subKeyName, "DisplayName", appName);
                    if (key != null) return true;
                }
                else
                {
                    // Without the 64-bit flag, only the 32-bit view of LocalMachine is searched.
                    subKeyName = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
                    options = RegWow64Options.KEY_WOW64_32KEY;
                    key = AppNameInSubKey(
                        RegistryHive.LocalMachine,
                        subKeyName, "DisplayName", appName);
                    if (key != null) return true;
                }


            return false;
        }

        public string LoadSystemVal(string keyName, string keyval)
        {
            // For example, keyName "System" gives HARDWARE\DESCRIPTION\System under LocalMachine.
            string subKeyName = string.Format(@"HARDWARE\DESCRIPTION\{0}", keyName);
            Console.WriteLine("key: " + subKeyName);
            options = RegWow64Options.None;
            // Opened through the native path with read access and no WOW64 flag.
            RegistryKey registryKey = _openSubKey(Registry.LocalMachine, subKeyName, false, options);
            if (registryKey != null)
            {
                Console.WriteLine("full key: " + registryKey.Name);
                object result = registryKey.GetValue(keyval);
                if (result != null)
                {
                    // Multi-string or binary data arrives as an array, and its items are joined
                    // with no separator, so a multi-string of "A" and "B" becomes "AB".
                    if (result.GetType().IsArray)
                    {
                        var buf = ((Array)result);
                        // Reset to empty text so the first concatenation starts from it rather
                        // than from the array's own text, and an empty array gives empty text.
                        result = "";
                        foreach (var item in buf)
                        {
                            result += item.ToString();
                        }
                    }
                    return result.ToString();
                }
            }
            return null;
        }

        /// <summary>
        /// 레지스트리 값을 찾는 함수
        /// </summary>
        /// <param name="keyval"></param>
        /// <returns></returns>
        public string GetRegValue(string keyval)
        {
            // Reopens the subkey at the shared key path on every call, so the result reflects
            // whichever subkey AppNameInSubKey last assigned; values that are not strings come
            // back as null.
            using (RegistryKey myKey = OpenSubKeyWrapper(hive, key, options))
                return myKey.GetValue(keyval) as string;
        }

        public string AppNameInSubKey(RegistryHive p_hive, string p_subKeyName, string p_attributeName, string p_name)
        {
            RegistryKey subKey;

            // The hive is kept in the shared hive field, so GetRegValue reads from the same hive.
            hive = p_hive;
            RegistryKey regSubKey = OpenSubKeyWrapper(hive, p_subKeyName, options);

            try
            {
                if (regSubKey != null)
                {
                    foreach (String keyName in regSubKey.GetSubKeyNames())
                    {
                        using (subKey = regSubKey.OpenSubKey(keyName))
                        {
                            // The child's path is stored in key before the comparison because
                            // RegValueCompare reads through that field.
                            key = string.Format(@"{0}\{1}", p_subKeyName, keyName);
                            if (RegValueCompare(p_attributeName, p_name))
                            {
                                // The first matching child wins, and later children are never
                                // examined.
                                RegKey = OpenSubKeyWrapper(hive, key, options);
                                return key;
                            }
                        }
                    }
                }
            }
            finally
            {
                // The parent key is released on every exit, including the early return after a
                // match.
                if (regSubKey != null) regSubKey.Dispose();
            }
            return null;
        }

        private static String WildCardToRegular(String value)
        {
            // Escapes the text, then turns the escaped ? and * back into wildcards, so "App?1*"
            // becomes ^App.1.*$, which must match the whole string.
            return "^" + Regex.Escape(value).Replace("\\?", ".").Replace("\\*", ".*") + "$";
        }

        private static RegistryKey OpenSubKeyWrapper(RegistryHive hive, string subKeyName, RegTools.RegWow64Options options)
        {
            // Only KEY_WOW64_64KEY switches to the 64-bit view.
            RegistryKey rk = RegistryKey.OpenBaseKey(hive, RegistryView.Registry32);
            if (options == RegWow64Options.KEY_WOW64_64KEY)
            {
                rk = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
            }
            // Returns null when the subkey does not exist.
            return rk.OpenSubKey(subKeyName);
        }

        private static RegistryKey _openSubKey(RegistryKey parentKey, string subKeyName, bool writable, RegWow64Options options)
        {
            // The raw handle is read out of the managed key so it can be passed to the native
            // call.
            var hkeyPointer = _getRegistryKeyHandle(parentKey);
            if (parentKey == null || hkeyPointer == IntPtr.Zero)
            { return null; }

            int registryRights = (int)RegistryRights.ReadKey;
            if (writable)
            { registryRights = (int)RegistryRights.WriteKey; }

            const int noError = 0;

            int subKeyHandle;
            // The WOW64 flag is combined into the access mask, and any nonzero status yields null.
            if (RegOpenKeyEx(hkeyPointer, subKeyName, 0, registryRights | (int)options, out subKeyHandle) != noError)
            {
                return null;
            }

            // ownsHandle is true, so the wrapping key closes the native handle when it is disposed
            // or collected.
            return _pointerToRegistryKey((IntPtr)subKeyHandle, writable, true);
        }

        private static IntPtr _getRegistryKeyHandle(RegistryKey registryKey)
        {
            // Reads RegistryKey's non-public hkey field by reflection, so this depends on that
            // field existing under that name.
            var info = (SafeHandle)typeof(RegistryKey).GetField("hkey", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(registryKey);

            return info.DangerousGetHandle();
        }

        private static RegistryKey _pointerToRegistryKey(IntPtr hKey, bool writable, bool ownsHandle)
        {
            RegistryKey result;

            try
            {
                // Create a SafeHandles.SafeRegistryHandle from this pointer - this is a private class
                BindingFlags privateConstructors = BindingFlags.Instance | BindingFlags.NonPublic;
                // SafeRegistryHandle is found by name in the assembly of
                // SafeHandleZeroOrMinusOneIsInvalid, then built through its (IntPtr, bool)
                // constructor.
                Type safeRegistryHandleType = typeof(SafeHandleZeroOrMinusOneIsInvalid).Assembly.GetType("Microsoft.Win32.SafeHandles.SafeRegistryHandle");
                Type[] safeRegistryHandleConstructorTypes = new Type[] { typeof(IntPtr), typeof(Boolean) };
                ConstructorInfo safeRegistryHandleConstructor = safeRegistryHandleType.GetConstructor(privateConstructors, null, safeRegistryHandleConstructorTypes, null);
                Object safeHandle = safeRegistryHandleConstructor.Invoke(new Object[] { hKey, ownsHandle });

                // Create a new Registry key using the private constructor using the SafeRegistryHandle - this should then behave like using RegistryKey.OpenSubKey()
                Type registryKeyType = typeof(RegistryKey);
                Type[] registryKeyConstructorTypes = new Type[] { safeRegistryHandleType, typeof(Boolean) };
                // RegistryKey's non-public (SafeRegistryHandle, bool) constructor takes the handle
                // and the writable flag.
                ConstructorInfo registryKeyConstructor = registryKeyType.GetConstructor(privateConstructors, null, registryKeyConstructorTypes, null);

                result = (RegistryKey)registryKeyConstructor.Invoke(new Object[] { safeHandle, writable });
            }
            catch (Exception)
            {
                // Any reflection failure, including a constructor that is not found, yields null
                // instead of an exception.
                result = null;
            }
            return result;
        } 
    }
}
