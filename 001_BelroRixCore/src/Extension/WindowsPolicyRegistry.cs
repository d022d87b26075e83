/*
 * Reads, writes and deletes string values under HKLM policy keys through the 64-bit registry view;
 * each method opens its own base key and disposes it before returning.
 */
using System.Collections.Generic;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace BelroRix.Core.Extension;

/// <summary>Real HKLM implementation of policy keys: the registry is opened
/// through the 64-bit view, where Edge and Chrome read
/// their managed policies.</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsPolicyRegistry : IPolicyRegistry
{
    /// <summary>
    /// Returns a fresh handle on every access, which is why each caller wraps it in using.
    /// </summary>
    private static RegistryKey Hklm =>
        RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

    public IReadOnlyDictionary<string, string> ReadValues(string keyPath)
    {
        using var root = Hklm;
        using var key = root.OpenSubKey(keyPath);
        var result = new Dictionary<string, string>();
        // A missing key yields an empty dictionary, so the numbered-value scan finds nothing.
        if (key is null) return result;
        foreach (var name in key.GetValueNames())
        {
            // Non-string values are skipped.
            if (key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames) is string s)
                result[name] = s;
        }
        return result;
    }

    public void SetValue(string keyPath, string name, string value)
    {
        using var root = Hklm;
        // Creates any missing keys along the path before writing.
        using var key = root.CreateSubKey(keyPath, writable: true);
        key!.SetValue(name, value, RegistryValueKind.String);
    }

    public void DeleteValue(string keyPath, string name)
    {
        using var root = Hklm;
        using var key = root.OpenSubKey(keyPath, writable: true);
        // A missing key or value is ignored rather than thrown.
        key?.DeleteValue(name, throwOnMissingValue: false);
    }
}
