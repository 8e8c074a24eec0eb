/*
 * Keeps three preferences as DWORD values under one HKCU key, read and written on every property
 * access. Reads fall back to a default when the key or value is missing or is not an integer, and
 * writes create the key if it is absent.
 */
using Microsoft.Win32;

namespace GaltaLia
{
    // 사용자 설정. 관리자 권한이 필요 없는 HKCU(현재 사용자)에만 둔다.
    internal static class Settings
    {
        private const string Key = @"Software\Elvotia\Bottari";

        private static int GetInt(string n, int d)
        {
            using (var k = Registry.CurrentUser.OpenSubKey(Key))
            {
                object v = k == null ? null : k.GetValue(n);
                // A value stored as another kind, such as a string, also yields the default.
                return v is int ? (int)v : d;
            }
        }

        private static void SetInt(string n, int v)
        {
            using (var k = Registry.CurrentUser.CreateSubKey(Key))
                k.SetValue(n, v, RegistryValueKind.DWord);
        }

        public static bool OpenFolder { get { return GetInt("OpenFolder", 1) != 0; } set { SetInt("OpenFolder", value ? 1 : 0); } }
        public static bool Zone { get { return GetInt("Zone", 1) != 0; } set { SetInt("Zone", value ? 1 : 0); } }
        /// <summary>
        /// Stores the enum's integer, and 0 is the default when nothing is stored.
        /// </summary>
        public static ExtractMode DropMode { get { return (ExtractMode)GetInt("DropMode", 0); } set { SetInt("DropMode", (int)value); } }
    }
}
