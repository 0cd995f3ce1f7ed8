/*
 * Holds fixed game and server constants, plus the API base address, which an environment variable
 * can override and which otherwise comes from an embedded Base64 value.
 */
using System.Text;

namespace RPLauncher;

internal static class LauncherConfig
{
    private const string EncodedApiBaseUrl = "aHR0cDovL2Rvbm8tMDMuZGFuYm90Lmhvc3Q6OTM1Ng==";
    public const string MinecraftVersion = "1.20.1";
    public const string LoaderVersion = "1.20.1-47.4.29";
    public const string ServerName = "IxdeNia";
    public const string ClientSiteUrl = "http://launcher.example:9356";
    public const string SupportMessage = "Обратитесь в поддержку на Discord-сервере IxdeNia.";

    public static string ApiBaseUrl
    {
        get
        {
            // A non-blank IXDENIA_API_URL takes priority; a trailing slash is dropped in both
            // branches so the returned form is the same.
            var fromEnvironment = Environment.GetEnvironmentVariable("IXDENIA_API_URL");
            if (!string.IsNullOrWhiteSpace(fromEnvironment))
                return fromEnvironment.Trim().TrimEnd('/');

            return Decode(EncodedApiBaseUrl).TrimEnd('/');
        }
    }

    public static string LoaderVersionId => MinecraftVersion + "-forge-47.4.29";

    private static string Decode(string value)
    {
        // A malformed value yields an empty string instead of throwing, so ApiBaseUrl never fails
        // and Redact then skips URL masking.
        try { return Encoding.UTF8.GetString(Convert.FromBase64String(value)); }
        catch { return ""; }
    }
}
