/*
 * Turns starting with Windows on or off through a value in the current user's Run registry key.
 * Enabling writes the quoted path of the running executable and disabling deletes the value.
 * IsEnabled only checks that the value exists, not what path it holds.
 */
using System;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace RemoteDesk.Core.Config
{
    /// <summary>
    /// Entrada "RemoteDesk" em HKCU\...\Run: inicia o programa com o Windows.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static class StartupService
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string ValueName = "RemoteDesk";

        public static bool IsEnabled
        {
            get
            {
                using var key = Registry.CurrentUser.OpenSubKey(RunKey);
                return key?.GetValue(ValueName) != null;
            }
        }

        public static void SetEnabled(bool enabled)
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            if (enabled)
            {
                // The quotes keep a path that contains spaces together as one command.
                key.SetValue(ValueName, $"\"{Environment.ProcessPath}\"");
            }
            else
            {
                key.DeleteValue(ValueName, throwOnMissingValue: false);
            }
        }
    }
}
