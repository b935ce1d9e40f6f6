/*
 * Adds, removes and checks programs listed under the current user's Run registry key, which
 * Windows reads to start them at sign-in; entries are keyed by app name with the executable path
 * as value.
 */
using Microsoft.Win32;
using Velretra.GyStation.Model.Service;

namespace Velretra.GyStation.Infrastructure.Service
{
    public class StartupService : IStartupService
    {
        private static readonly string StartupKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        public void RegisterApp(string appName, string exePath)
        {
            // CreateSubKey opens the key or creates it when missing; an existing value with the
            // same name is overwritten.
            using (var reg = Registry.CurrentUser.CreateSubKey(StartupKey, RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
                if (reg == null)
                {
                    return;
                }
                reg.SetValue(appName, exePath);
            }
        }
        
        public void UnregisterApp(string appName)
        {
            using (var reg = Registry.CurrentUser.OpenSubKey(StartupKey, true))
            {
                try
                {
                    // A missing key is skipped through the null check, and a missing value throws
                    // ArgumentException, which is caught below, so unregistering twice is
                    // harmless.
                    reg?.DeleteValue(appName);
                }
                catch (System.ArgumentException)
                {
                    // Not found
                }
            }
        }

        public bool IsAppRegistered(string appName, string exePath)
        {
            using (var reg = Registry.CurrentUser.OpenSubKey(StartupKey, true))
            {
                var oldVal = (string)reg?.GetValue(appName);
                // Plain string equality, so a different path or different letter case counts as
                // not registered; a missing key or value gives null, which matches only a null
                // exePath.
                return oldVal == exePath;
            }
        }
    }
}
