/*
 * Holds the current OAuth2 token in memory and announces changes through events. SetToken and
 * RefreshToken both pass through StoreToken, which ignores a null token and treats one already
 * past its ExpireDate as a deletion. Only an accepted token raises OnTokenAcquired or
 * OnTokenRefresh respectively. DeleteToken clears the token and raises OnTokenDeleted, and
 * LoggedIn reports whether a token is held.
 */
using System;
using OpenApiClientLib.Contract;
using OpenApiSecurityLib.Models;

namespace OpenApiSecurityLib.Services
{
    public class TokenStorageService : ITokenStorageService
    {
        private const string StorageKeyGrant = "oauthtoken";

        private readonly ILogger _logger;
        private OpenApiOAuth2Token _oAuth2Token;
        public event EventHandler OnTokenAcquired;
        public event EventHandler OnTokenDeleted;
        public event EventHandler OnTokenRefresh;
        public event EventHandler RefreshTokenInvalidated;


        public TokenStorageService(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Does not recheck expiry; a stored token counts until it is replaced or deleted.
        /// </summary>
        public bool LoggedIn => this.OAuth2Token != null;

        private bool StoreToken(OpenApiOAuth2Token oAuth2Token)
        {
            if (oAuth2Token == null)
            {
                return false;
            }

            // An expired token also clears the one already held: a refresh whose ExpireDate has
            // passed leaves LoggedIn false and raises OnTokenDeleted.
            if (DateTime.UtcNow > oAuth2Token.ExpireDate)
            {
                DeleteToken();
                return false;
            }
            _oAuth2Token = oAuth2Token;

            return true;
        }

        public OpenApiOAuth2Token OAuth2Token
        {
            get
            {
                return _oAuth2Token;
            }
        }

        public bool RefreshToken(OpenApiOAuth2Token oAuth2Token)
        {
            var success = StoreToken(oAuth2Token);

            if (success && OnTokenRefresh != null)
            {
                OnTokenRefresh(this, new EventArgs());
            }

            return success;
        }

        public bool SetToken(OpenApiOAuth2Token oAuth2Token)
        {
            var success = StoreToken(oAuth2Token);

            if (success && OnTokenAcquired != null)
            {
                OnTokenAcquired(this, new EventArgs());
            }
           
            return success;
        }

        public OpenApiOAuth2Token GetToken()
        {
            return this.OAuth2Token;
        }

        protected virtual void OnRefreshTokenInvalidated()
        {
            var handler = RefreshTokenInvalidated;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public void DeleteToken()
        {
            _oAuth2Token = null;
            if (OnTokenDeleted != null)
            {
                OnTokenDeleted(this, new EventArgs());
            }           
        }
    }
}
