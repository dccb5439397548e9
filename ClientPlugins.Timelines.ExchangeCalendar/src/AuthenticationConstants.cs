/*
 * Supplies the client identifier, localhost redirect URI and Graph scopes that the MSAL token
 * requests below use.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar;

public static class AuthenticationConstants
{
    public const string ClientId = "YOUR_CLIENT_ID";
    public const string ReplyUri = "http://localhost";
    public static string[] GraphScopes = new[] { "user.read", "mailboxsettings.read", "Calendars.Read", "placeholder.scope", };
}
