// Stand-in for the CLRTools library (not available): reads registry values through Microsoft.Win32 (Mono keeps its own store).
using System;
using Microsoft.Win32;

namespace CLRTools
{
    public static class RegistryUtils
    {
        public enum Key
        {
            LocalMachine
        }

        public enum RegistryView
        {
            Registry64
        }

        /// <summary>The value as a string, or null when the key or the value is missing or cannot be read.</summary>
        public static string GetValue(Key hive, string subKey, string valueName, RegistryView view)
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(ToHive(hive), ToView(view)))
                using (RegistryKey key = baseKey.OpenSubKey(subKey))
                {
                    return key?.GetValue(valueName)?.ToString();
                }
            }
            catch (Exception e) when (e is System.Security.SecurityException || e is UnauthorizedAccessException
                                      || e is System.IO.IOException || e is PlatformNotSupportedException)
            {
                return null;
            }
        }

        private static RegistryHive ToHive(Key hive)
        {
            switch (hive)
            {
                case Key.LocalMachine:
                    return RegistryHive.LocalMachine;
                default:
                    throw new ArgumentOutOfRangeException(nameof(hive));
            }
        }

        private static Microsoft.Win32.RegistryView ToView(RegistryView view)
        {
            switch (view)
            {
                case RegistryView.Registry64:
                    return Microsoft.Win32.RegistryView.Registry64;
                default:
                    throw new ArgumentOutOfRangeException(nameof(view));
            }
        }
    }
}
