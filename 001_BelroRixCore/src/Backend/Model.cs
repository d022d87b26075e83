using System.Text.Json.Serialization;


namespace BelroRix.Core.Backend;

/// <summary>
/// Request used to register a device
/// </summary>
/// <param name="Code">The user code</param>
/// <param name="Device">The device identifier</param>
/// <param name="Hostname">The hostname</param>
/// <param name="MacAddress">The mac address</param>
/// <param name="OsVersion">The OS version</param>
/// <param name="AgentVersion">The agent version</param>
public record DeviceRegistrationRequest(string Code, string Device, string Hostname, string MacAddress, string OsVersion, string AgentVersion)
{
    /// <summary>
    /// Declared explicitly so the JsonPropertyName attribute sits on the property. System.Text.Json
    /// binds each constructor parameter to the property with the same CLR name, so renaming one
    /// without the other breaks deserialization. The same pattern applies to every record in this
    /// file.
    /// </summary>
    [JsonPropertyName("code")]
    public string Code { get; init; } = Code;

    [JsonPropertyName("device")]
    public string Device { get; init; } = Device;

    [JsonPropertyName("hostname")]
    public string Hostname { get; init; } = Hostname;

    /// <summary>
    /// This key is hyphenated, unlike the camelCase keys around it. It must stay exactly this
    /// string for the server to match the field.
    /// </summary>
    [JsonPropertyName("mac-address")]
    public string MacAddress { get; init; } = MacAddress;

    [JsonPropertyName("osVersion")]
    public string OsVersion { get; init; } = OsVersion;

    [JsonPropertyName("agentVersion")]
    public string AgentVersion { get; init; } = AgentVersion;
}


/// <summary>
/// Request used to check a device's status
/// </summary>
/// <param name="Ident">The device ident</param>
/// <param name="Device">The device identifier</param>
/// <param name="Hostname">The hostname</param>
/// <param name="MacAddress">The mac address</param>
/// <param name="OsVersion">The OS version</param>
/// <param name="AgentVersion">The agent version</param>
public record DeviceCheckRequest(string Ident, string Device, string Hostname, string MacAddress, string OsVersion, string AgentVersion)
{
    [JsonPropertyName("ident")]
    public string Ident { get; init; } = Ident;

    [JsonPropertyName("device")]
    public string Device { get; init; } = Device;

    [JsonPropertyName("hostname")]
    public string Hostname { get; init; } = Hostname;

    /// <summary>
    /// Uses the same hyphenated key as the registration request.
    /// </summary>
    [JsonPropertyName("mac-address")]
    public string MacAddress { get; init; } = MacAddress;

    [JsonPropertyName("osVersion")]
    public string OsVersion { get; init; } = OsVersion;

    [JsonPropertyName("agentVersion")]
    public string AgentVersion { get; init; } = AgentVersion;
}

/// <summary>
/// App toggle state
/// </summary>
/// <param name="AppEnabled">Whether the app is enabled</param>
/// <param name="ToggleDisabled">Whether the toggle is disabled</param>
public record AppToggleState(bool AppEnabled, bool ToggleDisabled)
{
    [JsonPropertyName("appEnabled")]
    public bool AppEnabled { get; init; } = AppEnabled;

    [JsonPropertyName("toggleDisabled")]
    public bool ToggleDisabled { get; init; } = ToggleDisabled;
}

/// <summary>
/// Response from device registration
/// </summary>
/// <param name="Url">The URL to perform a check right away (optional)</param>
/// <param name="Ident">The ident provided by the caller</param>
/// <param name="Device">The device identifier provided by the caller</param>
/// <param name="Next">The time when the next check will be done</param>
/// <param name="Aux">The download URL</param>
/// <param name="GatewayIpv4">The gateway IPv4 address</param>
/// <param name="GatewayIpv6">The gateway IPv6 address</param>
/// <param name="AppSettings">The app settings</param>
public record RegisterDeviceResponse(string Url, string Ident, string Device, long Next, string Aux,
    string? GatewayIpv4 = null, string? GatewayIpv6 = null, AppToggleState? AppSettings = null)
{
    [JsonPropertyName("url")]
    public string Url { get; init; } = Url;

    [JsonPropertyName("ident")]
    public string Ident { get; init; } = Ident;

    [JsonPropertyName("device")]
    public string Device { get; init; } = Device;

    [JsonPropertyName("next")]
    public long Next { get; init; } = Next;

    [JsonPropertyName("aux")]
    public string Aux { get; init; } = Aux;

    /// <summary>
    /// The server may omit these; they then stay null, so readers must handle that.
    /// </summary>
    [JsonPropertyName("gatewayIpv4")]
    public string? GatewayIpv4 { get; init; } = GatewayIpv4;

    [JsonPropertyName("gatewayIpv6")]
    public string? GatewayIpv6 { get; init; } = GatewayIpv6;

    /// <summary>
    /// Null means the reply carried no toggle settings at all. That differs from a present object
    /// with both flags false.
    /// </summary>
    [JsonPropertyName("appSettings")]
    public AppToggleState? AppSettings { get; init; } = AppSettings;
}
