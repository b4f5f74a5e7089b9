/*
 * Wires start-up: registers the container, initialises the worksheet functions and ties the API
 * client's session to the token store's acquire, refresh and delete events. Registration must come
 * first, since everything after it is resolved from the container.
 */
using Microsoft.Practices.Unity;
using OpenApiClientLib.Application;
using OpenApiClientLib.Contract;
using OpenApiSecurityLib.Services;
using System.Threading.Tasks;

namespace ZenreVex.Application
{
    /// <summary>
    /// Builds the container from the active configuration, hands the worksheet functions their
    /// client and lets the client's session follow the stored token.
    /// </summary>
    public static class Bootstrap
    {
        public static void Init()
        {
            DIEngine.Register();
            UserDefinedFunctions.Initialize();

            var tokenStorage = DIEngine.Container.Resolve<ITokenStorageService>();
            var apiClient = DIEngine.Container.Resolve<ApiClient>();
            var logger = DIEngine.Container.Resolve<ILogger>();
            // The token is read when each event fires, so a refresh passes the new access token.
            tokenStorage.OnTokenAcquired += (sender, e) => LogFailure(apiClient.StartSession(tokenStorage.OAuth2Token.AccessToken), logger);
            tokenStorage.OnTokenRefresh += (sender, e) => LogFailure(apiClient.RefreshSession(tokenStorage.OAuth2Token.AccessToken), logger);
            tokenStorage.OnTokenDeleted += (sender, e) => LogFailure(apiClient.EndSession(), logger);
        }

        private static void LogFailure(Task task, ILogger logger)
        {
            // The session calls are not awaited; only a faulted task is logged.
            task.ContinueWith(t => logger.Log(LogLevel.Error, "Session could not follow the token.", t.Exception), TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
