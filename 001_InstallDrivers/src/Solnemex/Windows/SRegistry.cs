using System;

using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Permissions;

using Microsoft.Win32;

namespace Solnemex.Windows
{
    /// <summary>
    /// Manage easy Registry functions
    /// </summary>
    class SRegistry : IDisposable
    {
        private bool p_Disposed;

        #region All Internal methods
        /// <summary>
        /// Dispose function for this class
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing && !p_Disposed)
            {

                // Set flag to true
                p_Disposed = true;
            }
        }

        #endregion
        #region All external methods
        /// <summary>
        /// Dispose function for this class
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Breakdown a registry path to hive, main key and subkeys path.
        /// </summary>
        /// <param name="fullPath">Original full path</param>
        /// <param name="hive">Destination hive string</param>
        /// <param name="keys">Destination sub-keys string array</param>
        public static void Split(string fullPath, out string hive, out string[] keys)
        {
            // Both outputs stay null for an empty path, and keys stays null when only a hive is
            // given. For example, @"HKEY_LOCAL_MACHINE\SOFTWARE\X" gives hive "HKEY_LOCAL_MACHINE"
            // and keys { "SOFTWARE", "X" }.
            hive = null;
            keys = null;
            // RemoveEmptyEntries drops leading, trailing and doubled backslashes, so
            // "\\HKEY_USERS\\A\" still splits into "HKEY_USERS" and "A".
            string[] splitedPath = fullPath.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            if (splitedPath.Length > 0)
                hive = splitedPath[0];
            if (splitedPath.Length > 1)
            {
                keys = new string[splitedPath.Length - 1];
                Array.Copy(splitedPath, 1, keys, 0, keys.Length);
            }
        }

        /// <summary>
        /// Convert string path to related RegistyHive
        /// </summary>
        /// <param name="shive">key string path</param>
        /// <param name="hive">Destination RegistryHive</param>
        /// <returns>Is shive a valid path</returns>
        public static bool GetHive(string shive, out RegistryHive hive)
        {
            bool ret = false;
            // Placeholder value only; callers must check the return value before using hive.
            hive = RegistryHive.ClassesRoot;
            // Matching ignores case, so "hkey_local_machine" is accepted. Abbreviations such as
            // "HKLM" are not listed and return false.
            switch (shive.ToUpper())
            {
            case "HKEY_CLASSES_ROOT":
                hive = RegistryHive.ClassesRoot;
                ret = true;
                break;
            case "HKEY_CURRENT_CONFIG":
                hive = RegistryHive.CurrentConfig;
                ret = true;
                break;
            case "HKEY_CURRENT_USER":
                hive = RegistryHive.CurrentUser;
                ret = true;
                break;
            case "HKEY_DYN_DATA":
                hive = RegistryHive.DynData;
                ret = true;
                break;
            case "HKEY_LOCAL_MACHINE":
                hive = RegistryHive.LocalMachine;
                ret = true;
                break;
            case "HKEY_PERFORMANCE_DATA":
                hive = RegistryHive.PerformanceData;
                ret = true;
                break;
            case "HKEY_USERS":
                hive = RegistryHive.Users;
                ret = true;
                break;
            }
            return ret;
        }

        /// <summary>
        /// Convert RegistryHive to related RegistryKey
        /// </summary>
        /// <param name="hive">Source RegistryHive</param>
        /// <returns>Destination RegistryKey</returns>
        public static RegistryKey GetHiveKey(RegistryHive hive)
        {
            // Any value outside the listed cases falls back to the ClassesRoot root key.
            RegistryKey ret = Registry.ClassesRoot;
            switch (hive)
            {
            case RegistryHive.ClassesRoot:
                ret = Registry.ClassesRoot;
                break;
            case RegistryHive.CurrentConfig:
                ret = Registry.CurrentConfig;
                break;
            case RegistryHive.CurrentUser:
                ret = Registry.CurrentUser;
                break;
            case RegistryHive.DynData:
                ret = Registry.DynData;
                break;
            case RegistryHive.LocalMachine:
                ret = Registry.LocalMachine;
                break;
            case RegistryHive.PerformanceData:
                ret = Registry.PerformanceData;
                break;
            case RegistryHive.Users:
                ret = Registry.Users;
                break;
            }
            return ret;
        }

        /// <summary>
        /// Returns true only when the hive name is recognised and every subkey in the path opens
        /// for reading. An unknown hive name returns false.
        /// </summary>
        public static bool Found(string keyPath)
        {
            bool ret = false;

            string shive;
            string[] skeys;

            Split(keyPath, out shive, out skeys);
            RegistryHive hive;
            if (GetHive(shive, out hive))
            {
                RegistryKey key = GetHiveKey(hive);
                ret = true; // We consider main key existing but can be removed in this loop
                foreach (string skey in skeys)
                {
                    RegistryKey parent = key;
                    try
                    {
                        // Each subkey is opened relative to the previous one. A denied access or
                        // other exception counts as "not found" rather than being rethrown.
                        key = key.OpenSubKey(skey, RegistryKeyPermissionCheck.ReadSubTree, RegistryRights.QueryValues);
                    }
                    catch
                    {
                        ret = false;
                        break;
                    }
                    finally
                    {
                        // The key opened before is no longer needed. Closing a hive's own key does nothing.
                        parent.Close();
                    }
                    if (key == null)
                    {
                        ret = false;
                        break;
                    }
                }
                if (ret)
                    key.Close();
            }

            return ret;
        }

        #endregion
    }
}
