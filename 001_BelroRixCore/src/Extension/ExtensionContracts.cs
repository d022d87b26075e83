namespace BelroRix.Core.Extension;

/// <summary>String values under HKLM policy keys.</summary>
public interface IPolicyRegistry
{
    IReadOnlyDictionary<string, string> ReadValues(string keyPath);
    void SetValue(string keyPath, string name, string value);
    void DeleteValue(string keyPath, string name);
}

public enum PolicyOutcome
{
    Added,
    AlreadyPresent,
    Removed,
    NotPresent,
}
