/*
 * Keeps one login window and connects the ribbon to its LoginWindowViewModel. LaunchLogInWindow
 * resolves a new window from the container, builds a title from the configured environment and
 * shows it modally. AuthenticationCompleted and Toggle pass calls on to the view model.
 * LogOutWindow logs out, closes the window and forgets it.
 */
using Microsoft.Practices.Unity;
using OpenApiClientLib;
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Threading;

namespace ZenreVex.Application.CTP
{
    public class LoginWindowManager
    {
        private LoginWindowView _window;

        /// <summary>
        /// Does nothing when no window has been launched.
        /// </summary>
        public void Toggle(bool visible)
        {
            if (_window != null)
            {
                ((LoginWindowViewModel)_window.DataContext).ToggleWindowVisibility(visible);
            }
        }

        /// <summary>
        /// Unlike Toggle, this has no null check, so it needs a launched window that LogOutWindow
        /// has not yet cleared.
        /// </summary>
        public void AuthenticationCompleted()
        {
            ((LoginWindowViewModel)_window.DataContext).LoginComplete();
        }

        public void LaunchLogInWindow()
        {
            _window = DIEngine.Container.Resolve<LoginWindowView>();
            var configSetting = DIEngine.Container.Resolve<IConfigSetting>();
            var environment = configSetting.GetEnvironment();
            // For environment "Live", the title ends with "- Live". A DTE environment also gets
            // the ApplicationUrl host name added. A blank environment leaves "{0}" in the title as
            // it is.
            var winTitle = "Renmebex Bank Trading Account Login - {0}";

            if (!string.IsNullOrWhiteSpace(environment))
            {
                if (environment.Contains("DTE"))
                {
                    winTitle = string.Format(CultureInfo.InvariantCulture, winTitle, environment + " " + new Uri(configSetting.ApplicationUrl).Host);
                }
                else
                {
                    winTitle = string.Format(CultureInfo.InvariantCulture, winTitle, environment);
                }
            }
            _window.ShowLogInWindow(winTitle);
        }

        public void LogOutWindow()
        {
            if (_window != null)
            {
                var loginVM = (LoginWindowViewModel)_window.DataContext;
                var source = PresentationSource.FromVisual(_window);
                // When the window has no live presentation source, the view model gets a WebView2
                // pointed at about:blank before LogOut runs.
                if (source == null || source.IsDisposed)
                {
                    loginVM.WebViewToLoad = new Microsoft.Web.WebView2.Wpf.WebView2
                    {
                        Source = new Uri("about:blank")
                    };
                }
                loginVM.LogOut();
                _window.Close();
                // Clearing the field makes Toggle a no-op and makes the next launch resolve a new
                // window.
                _window = null;
            }
        }
    }
}
