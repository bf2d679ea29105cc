/*
 * Reads values under one subkey of the current user's registry hive. Each call opens the subkey
 * read-only and disposes it afterwards, so nothing is cached between calls.
 */
using Microsoft.Win32;
using System.Linq;

namespace fenvoZo.Core
{
    class RegistryUtils
    {
    }

    public enum RegDomain
    {
        CurrentUser,
    }

    /// <summary>
    /// 读取注册表项 subKey 下的值
    /// </summary>
    public class Register
    {
        private readonly string _subKey;

        // RegDomain 目前只有 CurrentUser
        public Register(string subKey, RegDomain domain)
        {
            // domain is not stored; reads always go to the current user hive.
            _subKey = subKey;
        }

        private RegistryKey OpenSubKey()
        {
            return Registry.CurrentUser.OpenSubKey(_subKey);
        }

        public bool IsRegeditKeyExist(string name)
        {
            using (var key = OpenSubKey())
            {
                // Returns false both when the subkey is missing and when it lacks the named value.
                return key != null && key.GetValueNames().Contains(name);
            }
        }

        public object ReadRegeditKey(string name)
        {
            using (var key = OpenSubKey())
            {
                // Returns null when the subkey or the value is missing. Otherwise the value comes
                // back boxed in its registry type, e.g. an int for a DWORD.
                return key?.GetValue(name);
            }
        }
    }
}
