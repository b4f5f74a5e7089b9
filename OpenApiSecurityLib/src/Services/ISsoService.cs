using System;
using Microsoft.Web.WebView2.Wpf;

namespace OpenApiSecurityLib.Services
{
    /// <summary>
    ///     Represents an SSO (Single Sign-On) service. This service facilitates the
    ///     authentication and authorization processes relating to sign-in and sign-out.
    /// </summary>
    public interface ISsoService
    {
        /// <summary>
        ///     Initiates the authentication process by directing the user to the
        ///     login page and pass control to the authentication service.
        /// </summary>
        /// <param name="webView">The WebView2 component to use for the authentication process.</param>
        void LogIn(WebView2 webView);

        /// <summary>
        ///     Initiates the logout process for the given user.
        /// </summary>
        /// <param name="webView">The WebView2 component to use for the logout process.</param>
        /// <param name="userId">The user ID to clear the session for.</param>
        void LogOut(WebView2 webView, string userId);

        /// <summary>
        ///     Event that is raised when the user successfully logs in.
        /// </summary>
        event EventHandler LoginSuccess;

        /// <summary>
        ///     Event that is raised when there is an error during the login process.
        /// </summary>
        event EventHandler LoginError;

        /// <summary>
        ///     Event that is raised when the user successfully logs out.
        /// </summary>
        event EventHandler LogoutSuccess;
    }
}
