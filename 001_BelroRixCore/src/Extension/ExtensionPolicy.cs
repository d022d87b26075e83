using System;
using System.Collections.Generic;
using System.Linq;

namespace BelroRix.Core.Extension;

/// <summary>Aggregate outcome: one <see cref="PolicyResult"/> per browser key.</summary>
public sealed class ExtensionPolicy
{
    /// <summary>Chrome policy key (HKLM), REG_SZ values under it.</summary>
    public const string ChromeKey = @"SOFTWARE\Policies\Google\Chrome\ExtensionInstallForcelist";
    /// <summary>Edge policy key (HKLM), REG_SZ values under it.</summary>
    public const string EdgeKey = @"SOFTWARE\Policies\Microsoft\Edge\ExtensionInstallForcelist";

    /// <summary>Both policy keys - Chrome and Edge.</summary>
    public static readonly IReadOnlyList<string> Keys = new[] { ChromeKey, EdgeKey };

    private readonly IPolicyRegistry _registry;
    private readonly string _extensionId;

    public ExtensionPolicy(
        IPolicyRegistry registry,
        string extensionId = "YOUR_EXTENSION_ID")
    {
        _registry = registry;
        _extensionId = extensionId;
    }

    /// <summary>Policy entry formed as "id;update-url" so the store finds
    /// the extension inside managed-device rules (updates flow from the
    /// store service, not from HKLM itself).</summary>
    // Google's update endpoint - the backend a Chrome Web Store install
    // consults. Hard-coded rather than taken from the extension itself.
    private string Entry => _extensionId + ";https://clients2.google.com/service/update2/crx";

    /// <summary>Adds the extension to every browser; idempotent - a known
    /// entry is recognized by the ID part of the string (whatever store
    /// link is attached) and not written twice.</summary>
    public IReadOnlyList<PolicyResult> Ensure() =>
        Keys.Select(EnsureIn).ToList();

    /// <summary>Removes every occurrence of the extension on uninstall.</summary>
    public IReadOnlyList<PolicyResult> Remove() =>
        Keys.Select(RemoveFrom).ToList();

    private PolicyResult EnsureIn(string keyPath)
    {
        // ReadNumbered stops at the first missing number, so values past a gap are neither matched
        // nor counted. The new entry goes at Count+1: with "1" and "2" present it is written as
        // "3".
        var values = ReadNumbered(keyPath);
        // Matching is by ID alone, so an entry with a different update URL counts as present and
        // is left unchanged.
        if (values.Any(v => IsOurs(v.Value)))
            return new PolicyResult(keyPath, PolicyOutcome.AlreadyPresent);
        _registry.SetValue(keyPath, (values.Count + 1).ToString(), Entry);
        return new PolicyResult(keyPath, PolicyOutcome.Added);
    }

    private PolicyResult RemoveFrom(string keyPath)
    {
        var values = ReadNumbered(keyPath);
        // The kept entries stay in their original relative order, so other extensions keep their
        // sequence.
        var kept = values.Where(v => !IsOurs(v.Value)).Select(v => v.Value).ToList();
        if (kept.Count == values.Count)
            return new PolicyResult(keyPath, PolicyOutcome.NotPresent);

        // Rewrite values with no gaps: rules are read as a sequence 1..N.
        for (int i = 0; i < kept.Count; i++)
            _registry.SetValue(keyPath, (i + 1).ToString(), kept[i]);
        // After the kept entries shift down, only the highest-numbered leftovers remain to delete.
        // For example, with "1","2","3" and ours at "2", slots 1 and 2 are rewritten and "3" is
        // deleted.
        for (int i = kept.Count; i < values.Count; i++)
            _registry.DeleteValue(keyPath, values[i].Key);
        return new PolicyResult(keyPath, PolicyOutcome.Removed);
    }

    /// <summary>Numbered values of the policy sequence in numeric order:
    /// Chrome rules are the line 1, 2, 3, ..., and gaps must not exist.</summary>
    private List<KeyValuePair<string, string>> ReadNumbered(string keyPath)
    {
        var all = _registry.ReadValues(keyPath);
        var result = new List<KeyValuePair<string, string>>();
        for (int i = 1; ; i++)
        {
            // Numbering starts at 1. A key that holds only "2" yields an empty list.
            if (!all.TryGetValue(i.ToString(), out var data))
                break;
            result.Add(new KeyValuePair<string, string>(i.ToString(), data));
        }
        return result;
    }

    /// <summary>Is this policy entry about our extension.</summary>
    private bool IsOurs(string entry) =>
        string.Equals(entry.Split(';', 2)[0].Trim(), _extensionId, StringComparison.OrdinalIgnoreCase);
}
