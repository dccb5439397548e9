/*
 * Holds a Microsoft sign-in: the access token, its expiry in UTC, the account name and the
 * serialized MSAL token cache with its format. It is filled either from a fresh
 * AuthenticationResult or from the values stored on an ExchangeCalendarTimeline. The setters are
 * private, so only the constructor and the two Set methods change it.
 */
using System;
using System.Linq;
using Microsoft.Identity.Client;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class Office365Credentials
{
    internal DateTimeOffset ValidUntilUtc { get; private set; }

    internal string AccessToken { get; private set; }

    internal string Email { get; private set; }

    internal byte[] SerializedTokenCache { get; private set; }
    internal string SerializedTokenCacheFormat { get; private set; }

    /// <summary>
    /// This constructor leaves SerializedTokenCacheFormat null.
    /// </summary>
    public Office365Credentials(DateTimeOffset validUntilUtc, string accessToken, string email, byte[] serializedTokenCache)
    {
        this.ValidUntilUtc = validUntilUtc;
        this.AccessToken = accessToken;
        this.Email = email;
        this.SerializedTokenCache = serializedTokenCache;
    }

    public Office365Credentials()
    {
    }

    public void SetGlobalCredentials(AuthenticationResult authResult, byte[] serializedTokenCache, string serializedTokenCacheFormat)
    {
        this.ValidUntilUtc = authResult.ExpiresOn.ToUniversalTime();
        this.AccessToken = authResult.AccessToken;
        this.Email = authResult.Account.Username;
        this.SerializedTokenCache = serializedTokenCache;
        this.SerializedTokenCacheFormat = serializedTokenCacheFormat;
    }

    public void SetGlobalCredentialsFromTimelineOptions(ExchangeCalendarTimeline timeline)
    {
        try
        {
            // Text that is missing or cannot be parsed falls back to MinValue, the earliest
            // possible expiry.
            this.ValidUntilUtc = DateTimeOffset.Parse(timeline.ValidUntilUtc!);
        }
        catch (Exception ex) when (ex is FormatException or ArgumentNullException)
        {
            this.ValidUntilUtc = DateTimeOffset.MinValue;
        }

        // Email is not read from the timeline and keeps its previous value.
        this.AccessToken = timeline.AccessToken;

        // Each stored element is cast to a byte, and a null cache stays null.
        this.SerializedTokenCache = timeline.SerializedTokenCache?.Select(x => (byte)x).ToArray();

        this.SerializedTokenCacheFormat = timeline.SerializedTokenCacheFormat;
    }
}
