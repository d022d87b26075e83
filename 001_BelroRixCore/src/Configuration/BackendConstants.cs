namespace BelroRix.Core.Configuration;

public static class BackendConstants
{
    /// <summary>The backend used when neither the registry nor the user names another.</summary>
    public const string DefaultBaseUrl = "https://backend.belrorix.example";

    /// <summary>Joins the base URL and an API path with exactly one slash between them.</summary>
    public static string BuildUrl(string baseUrl, string path) =>
        baseUrl.TrimEnd('/') + "/" + path.TrimStart('/');
}
