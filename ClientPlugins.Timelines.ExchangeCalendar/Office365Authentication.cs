using System.Linq;

using Finkit.ManicTime.Shared.Logging;

using Microsoft.Identity.Client;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public static class AuthenticationConstants
    {
        /// <summary>
        /// Client ID (AppId) of the application as registered in the
        /// application registration portal (apps.dev.microsoft.com).
        /// Use the value of the Application Id property
        /// found on the application's Overview page.
        /// </summary>
        public const string ClientId = "YOUR_CLIENT_ID";

        /// <summary>
        /// Reply URL for the application as registered in the application
        /// registration portal.
        /// </summary>
        public const string ReplyUri = "http://localhost";

        /// <summary>
        /// Graph Scopes being requested by the application.
        /// </summary>
        public static string[] GraphScopes = 
        { 
            "User.Read",
            "Mail.Read",
            "Calendars.Read",
            "Calendars.Read.Shared"
        };
    }

	public class Office365Authentication
	{
		const string _SerializedTokenCacheFormat_ = "MsalV3";

		private readonly Office365Credentials m_globalCredentials;
		private byte[] serializedTokenCache;

		public Office365Authentication( Office365Credentials globalCredentials )
		{
			m_globalCredentials = globalCredentials;
		}

		public async System.Threading.Tasks.Task AuthenticateAsync( System.Threading.CancellationToken cancellationToken )
		{
			var msalClient = PublicClientApplicationBuilder
					.Create( AuthenticationConstants.ClientId )
					.WithAuthority( AadAuthorityAudience.AzureAdAndPersonalMicrosoftAccount, true )
					.WithRedirectUri( AuthenticationConstants.ReplyUri )
					.Build();

			msalClient.UserTokenCache.SetAfterAccess( TokenCache_AfterAccess );

			var authResult = await msalClient.AcquireTokenInteractive( AuthenticationConstants.GraphScopes )
				.ExecuteAsync( cancellationToken );

			// Store the access token
			m_globalCredentials.SetGlobalCredentials( authResult, serializedTokenCache, _SerializedTokenCacheFormat_ );
		}

		public async System.Threading.Tasks.Task RefreshTokenSilentlyAsync( bool shouldAuthenticate, System.Threading.CancellationToken cancellationToken )
		{
			try
			{
				serializedTokenCache = m_globalCredentials.SerializedTokenCache;

				if ( shouldAuthenticate )
				{
					await AuthenticateAsync( cancellationToken ).ConfigureAwait( false );
					return;
				}

				var msalClient = PublicClientApplicationBuilder
					.Create( AuthenticationConstants.ClientId )
					.WithRedirectUri( AuthenticationConstants.ReplyUri )
					.Build();

				msalClient.UserTokenCache.SetBeforeAccess( TokenCache_BeforeAccess );

				var accounts = await msalClient.GetAccountsAsync().ConfigureAwait( false );

				msalClient.UserTokenCache.SetAfterAccess( TokenCache_AfterAccess );

				var authResult = await msalClient.AcquireTokenSilent( AuthenticationConstants.GraphScopes, accounts.FirstOrDefault() )
					.ExecuteAsync();

				// Store the access token
				m_globalCredentials.SetGlobalCredentials( authResult, serializedTokenCache, _SerializedTokenCacheFormat_ );

				msalClient = null;
			}
			catch ( System.Exception ex )
			{
				if ( ex is MsalUiRequiredException )
				{
					await AuthenticateAsync( cancellationToken ).ConfigureAwait( false );
				}
				else
				{
					ApplicationLog.WriteError( ex );
					throw;
				}
			}
		}

		void TokenCache_BeforeAccess( TokenCacheNotificationArgs args )
		{
			// if the cache is null or empty, do nothing ( it will be a fresh login )
			if ( serializedTokenCache != null )
			{
				// Deserialize the blob and insert into the token cache
				try
				{
					args.TokenCache.DeserializeMsalV3( serializedTokenCache );
				}
				catch ( System.Exception ex )
				{
					ApplicationLog.WriteError( ex );

					// we have already tried to load the token cache and it failed... try deserializing it as the 1.x format
					try
					{
						args.TokenCache.DeserializeAdalV3( serializedTokenCache );
					}
					catch ( System.Exception ex2 )
					{
						ApplicationLog.WriteError( ex2 );
					}
				}
			}
		}

		void TokenCache_AfterAccess( TokenCacheNotificationArgs args )
		{
			// if the access operation resulted in a cache update
			if ( args.HasStateChanged )
			{
				// update the serialized cache
				serializedTokenCache = args.TokenCache.SerializeMsalV3();
			}
		}
	}
}
