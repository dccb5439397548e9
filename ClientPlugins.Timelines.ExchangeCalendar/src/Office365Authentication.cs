/*
 * Obtains Microsoft Graph tokens through MSAL and passes each result, with the serialized token
 * cache and its format tag, to the shared Office365Credentials. RefreshTokenSilentlyAsync copies
 * the stored cache into a field, lets the before-access callback load it into a fresh client, and
 * requests a token silently for the first cached account. The after-access callback captures the
 * cache whenever it changes. Interactive sign-in runs when requested or when MSAL reports that
 * user interaction is required.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Logging;
using Microsoft.Identity.Client;
using System.Threading;
namespace ClientPlugins.Timelines.ExchangeCalendar;

public class Office365Authentication
{
    private readonly Office365Credentials _globalCredentials;
    /// <summary>
    /// Serialized cache shared by both callbacks and the SetGlobalCredentials calls; reloaded from
    /// the credentials before each refresh.
    /// </summary>
    private byte[] _serializedMsalV3UserToken;

    /// <summary>
    /// Format tag handed over with the cache; nameof makes its value "MsalV3".
    /// </summary>
    private const string MsalV3 = nameof(MsalV3);
    public Office365Authentication(Office365Credentials globalCredentials)
    {
        _globalCredentials = globalCredentials;
    }
    public async Task AuthenticateAsync(CancellationToken cancellationToken)
    {
        var pca =
            PublicClientApplicationBuilder
                .Create(AuthenticationConstants.ClientId)
                .WithAuthority(AadAuthorityAudience.AzureAdAndPersonalMicrosoftAccount, true)
                .WithRedirectUri(AuthenticationConstants.ReplyUri)
                .Build();

        // Only an after-access hook is set, so this client starts with an empty cache and captures
        // it once sign-in writes tokens.
        pca.UserTokenCache.SetAfterAccess(AfterAccessNotification);

        var result = await pca.AcquireTokenInteractive(AuthenticationConstants.GraphScopes).ExecuteAsync(cancellationToken);

        _globalCredentials.SetGlobalCredentials(result, _serializedMsalV3UserToken, MsalV3);
    }

    public async Task RefreshTokenSilentlyAsync(bool shouldAuthenticate, CancellationToken cancellationToken)
    {
        _serializedMsalV3UserToken = _globalCredentials.SerializedTokenCache;

        try
        {
            if (shouldAuthenticate)
            {
                await AuthenticateAsync(cancellationToken).ConfigureAwait(false);
                return;
            }

            var pca =
                PublicClientApplicationBuilder
                    .Create(AuthenticationConstants.ClientId)
                    .WithRedirectUri(AuthenticationConstants.ReplyUri)
                    .Build();

            // Registered before GetAccountsAsync so the stored cache is loaded first; without it
            // no accounts would be found.
            pca.UserTokenCache.SetBeforeAccess(BeforeAccessNotification);

            var accounts = await pca.GetAccountsAsync().ConfigureAwait(false);

            pca.UserTokenCache.SetAfterAccess(AfterAccessNotification);

            var authResult =
                await pca.AcquireTokenSilent(AuthenticationConstants.GraphScopes, accounts.FirstOrDefault())
                    .ExecuteAsync();

            _globalCredentials.SetGlobalCredentials(authResult, _serializedMsalV3UserToken, MsalV3);
        }
        catch (Exception exception) when (exception is not MsalUiRequiredException)
        {
            ApplicationLog.WriteError(exception);
        }
        catch
        {
            // Any exception from interactive sign-in here propagates to the caller.
            await AuthenticateAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    private void BeforeAccessNotification(TokenCacheNotificationArgs args)
    {
        try
        {
            if (_serializedMsalV3UserToken != null)
            {
                args.TokenCache.DeserializeMsalV3(_serializedMsalV3UserToken);
            }
        }
        catch (Exception e)
        {
            ApplicationLog.WriteError(e);
            try
            {
                // Falls back to the ADAL v3 format when the bytes fail to load as MSAL v3; if that
                // also fails, the error is only logged and the cache stays empty.
                args.TokenCache.DeserializeAdalV3(_serializedMsalV3UserToken);
            }
            catch (Exception e1)
            {
                ApplicationLog.WriteError(e1);
            }
        }
    }

    private void AfterAccessNotification(TokenCacheNotificationArgs args)
    {
        // Serializing only on change keeps the previously loaded bytes when MSAL reads the cache
        // without writing to it.
        if (args.HasStateChanged)
        {
            _serializedMsalV3UserToken = args.TokenCache.SerializeMsalV3();
        }
    }
}
