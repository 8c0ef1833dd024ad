/*
 * Reads and writes Windows registry values and registers a URL scheme. The generic read and write
 * walk a list of subkey names from a base key, opening each level from the previous one and
 * closing what they opened. The write creates missing levels through OpenOrCreateKey. ReadValue
 * and WriteValue apply these to a per-user path of company and product name. Failures are caught
 * and returned as an empty string or false rather than thrown.
 */
using Microsoft.Win32;
using System;
using System.Linq;

namespace AOODownloader.UpdateUtils
{
    public static class RegistryHelper
    {
        public static bool SetupURLScheme(string targetScheme, string exePath)
        {
            RegistryKey classes = null;
            RegistryKey scheme = null;
            RegistryKey scheme_shell = null;
            RegistryKey scheme_open = null;
            RegistryKey scheme_open_command = null;
            try
            {
                classes = Registry.ClassesRoot;
                // Builds the layout scheme\shell\Open\command under the classes root, which
                // Windows uses to find the handler for links with this scheme.
                scheme = classes.OpenOrCreateKey(targetScheme);
                scheme.SetValue("URL Protocol", "URL:" + targetScheme);
                scheme_shell = scheme.OpenOrCreateKey("shell");
                scheme_open = scheme_shell.OpenOrCreateKey("Open");
                scheme_open_command = scheme_open.OpenOrCreateKey("command");
                // The unnamed default value holds the command line. %1 is replaced by the full
                // URL, and the quotes make it arrive as a single argument.
                scheme_open_command.SetValue(null, $"\"{exePath}\" \"%1\"");
                return true;
            }
            catch
            {
                // Any failure, for example no write access to the classes root, gives false; keys
                // opened so far are still closed below.
                return false;
            }
            finally
            {
                SafeFlushDispose(scheme_open_command);
                SafeFlushDispose(scheme_open);
                SafeFlushDispose(scheme_shell);
                SafeFlushDispose(scheme);
                SafeFlushDispose(classes);
            }
        }
        public static string ReadValue(string keyName)
        {
            return GenericRead(Registry.CurrentUser, new[] { UpdateManager.ChannelConstants.CompanyName, UpdateManager.ChannelConstants.ProductName, keyName });
        }
        public static bool WriteValue(string keyName, string value)
        {
            return GenericWrite(Registry.CurrentUser, keyName, value, new[] { UpdateManager.ChannelConstants.CompanyName, UpdateManager.ChannelConstants.ProductName });
        }
        /// <summary>
        /// The last path element is a value name and the others are subkeys. For {A, B, V}, A is
        /// opened from the base, B from A, then A is closed, V is read from B and B is closed; the
        /// base key is never closed. A missing subkey yields null and the next call throws, so the
        /// result is an empty string, the same as for a missing value.
        /// </summary>
        public static string GenericRead(RegistryKey baseKey, params string[] path)
        {
            try
            {
                var currentKey = baseKey;
                for (int i = 0; i < path.Length - 1; ++i)
                {
                    var nextKey = currentKey.OpenSubKey(path[i], false);
                    if (0 < i)
                    {
                        SafeDispose(currentKey);
                    }
                    currentKey = nextKey;
                }
                var ret = currentKey.GetValue(path.Last(), string.Empty).ToString();
                if (1 < path.Length)
                {
                    SafeDispose(currentKey);
                }
                return ret;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Unlike GenericRead, every path element is a subkey and keyName is the value name. A null
        /// or empty path returns false without touching the registry.
        /// </summary>
        public static bool GenericWrite(RegistryKey baseKey, string keyName, string value, params string[] path)
        {
            if (null == path || 1 > path.Length)
            {
                return false;
            }

            var keys = new RegistryKey[path.Length];
            try
            {
                Traversals.Traversal(path, (index, name) =>
                {
                    var parent = (0 < index) ? keys[index - 1] : baseKey;
                    keys[index] = parent.OpenOrCreateKey(name);
                });
                keys.Last().SetValue(keyName, value);
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                // Slots left null after a failure are skipped by SafeFlushDispose, which as an
                // extension method accepts a null key.
                Traversals.Traversal(keys, (key) => { key.SafeFlushDispose(); }, true);
            }
        }

        private static RegistryKey OpenOrCreateKey(this RegistryKey baseKey, string subKeyName)
        {
            var ret = baseKey.OpenSubKey(subKeyName, true);
            if (null == ret)
            {
                return baseKey.CreateSubKey(subKeyName, true);
            }
            return ret;
        }

        private static void SafeDispose(this RegistryKey key)
        {
            if (null != key)
            {
                key.Close();
                key.Dispose();
            }
        }

        private static void SafeFlushDispose(this RegistryKey key)
        {
            if (null != key)
            {
                key.Flush();
                key.Close();
                key.Dispose();
            }
        }

        [Obsolete]
        public static string ReadGlobalValue(string keyName)
        {
            RegistryKey currentUser = null;
            RegistryKey software = null;
            RegistryKey target = null;
            try
            {
                currentUser = Registry.CurrentUser;
                if (null == currentUser)
                {
                    return string.Empty;
                }

                software = currentUser.OpenSubKey("SOFTWARE", true);
                if (null == software)
                {
                    return string.Empty;
                }

                target = software.OpenSubKey("AOO_GLOBAL", true);
                if (null == target)
                {
                    return string.Empty;
                }

                // A missing value makes GetValue return null, so ToString throws; the catch logs
                // it and returns an empty string.
                return target.GetValue(keyName).ToString();
            }
            catch (Exception ex)
            {
                UIProvider.Log(string.Format("Read registry {0}/{1} throws exception:\n{2}", "AOO_GLOBAL", keyName, ex));
                return string.Empty;
            }
            finally
            {
                SafeDispose(target);
                SafeDispose(software);
                SafeDispose(currentUser);
            }
        }
    }
}
