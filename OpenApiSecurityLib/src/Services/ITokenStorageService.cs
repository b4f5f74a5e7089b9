using System;
using OpenApiSecurityLib.Models;

namespace OpenApiSecurityLib.Services
{
    /// <summary>
    /// Interface for token storage and management services.
    /// </summary>
    public interface ITokenStorageService
    {
        /// <summary>
        /// Saves a new OAuth 2.0 token into the storage.
        /// </summary>
        /// <param name="oAuth2Token">The OAuth 2.0 token to be saved.</param>
        /// <returns>True if the token was successfully saved, false otherwise.</returns>
        bool SetToken(OpenApiOAuth2Token oAuth2Token);
        
        /// <summary>
        /// Retrieves the OAuth2 token from the storage service.
        /// </summary>
        /// <returns>The OAuth2 token if it exists, otherwise null.</returns>
        OpenApiOAuth2Token GetToken();

        /// <summary>
        /// Retrieves the current OAuth 2.0 token from storage.
        /// </summary>
        OpenApiOAuth2Token OAuth2Token { get; }
        
        /// <summary>
        /// Refreshes the OAuth 2.0 token by updating the stored token with the provided token.
        /// </summary>
        /// <param name="oAuth2Token">The new OAuth 2.0 token to be stored.</param>
        /// <returns>True if the token is successfully refreshed and stored, otherwise False.</returns>
        bool RefreshToken(OpenApiOAuth2Token oAuth2Token);
        
        /// <summary>
        /// Deletes the current OAuth 2.0 token from storage.
        /// </summary>
        void DeleteToken();
        
        /// <summary>
        /// Event that is triggered when an OAuth 2.0 token is acquired and saved.
        /// </summary>
        event EventHandler OnTokenAcquired;
        
        /// <summary>
        /// Event that is triggered when an OAuth 2.0 token is deleted from the token storage.
        /// </summary>
        event EventHandler OnTokenDeleted;
        
        /// <summary>
        /// Event that is triggered when an OAuth 2.0 token is refreshed.
        /// </summary>
        event EventHandler OnTokenRefresh;

        /// <summary>
        /// Event that is triggered when the refresh token is invalidated.
        /// </summary>
        event EventHandler RefreshTokenInvalidated;
    }
}
