/*
 * Ribbon callbacks for the Excel add-in that switch the trading environment, log in and out, open
 * the sample and about windows, refresh formulas and toggle trace logging. The constructor forces
 * TLS 1.2, loads the embedded Sim config, builds the DI container through Bootstrap.Init and
 * starts the certificate service. OnLoad then stores the ribbon UI and subscribes to SSO events.
 * The one flag _isenabled drives which controls Excel enables: login success clears it, while
 * logout (when a container exists) or an HTTP 401 sets it again. Several callbacks invalidate
 * controls through _ribbonUi, so they depend on OnLoad having run first.
 */
using ExcelDna.Integration;
using ExcelDna.Integration.CustomUI;
using Microsoft.Practices.Unity;
using OpenApiClientLib.Application;
using OpenApiClientLib.Contract;
using OpenApiClientLib.Models;
using OpenApiSecurityLib;
using OpenApiSecurityLib.Services;
using ZenreVex.Application.Accounts;
using ZenreVex.Application.CTP.MVP;
using ZenreVex.Application.CTP.MVP.Help;
using ZenreVex.Application.SampleService;
using ZenreVex.Properties;
using Settings;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using AppConfig = ZenreVex.Application.Config.AppConfig;
namespace ZenreVex.Application.CTP
{
    /// <summary>
    /// COM visibility lets Excel call the callback methods named in the ribbon markup.
    /// </summary>
    [ComVisible(true)]
    public class ExcelTraderRibbon : ExcelRibbon
    {
        /// <summary>
        /// Stays null until Excel calls OnLoad; every method that invalidates controls uses it.
        /// </summary>
        private IRibbonUI _ribbonUi;
        private readonly Microsoft.Office.Interop.Excel.Application _app = ExcelDnaUtil.Application as Microsoft.Office.Interop.Excel.Application;
        /// <summary>
        /// True while logged out. GetEnabled returns it, and RefreshGetEnabled and GetSampleEnabled
        /// return its inverse, so the login controls and the refresh or sample controls are never
        /// enabled together.
        /// </summary>
        private bool _isenabled;
        private ISsoService _ssoService;
        /// <summary>
        /// Assigned only in RegisterApiClientErrorHandlers, so it stays null until the first
        /// OnLogin; OnLogOut uses a null-conditional on it, and OnSampleSelect may pass null to
        /// Presenter.
        /// </summary>
        private ApiClient _apiClient;
        private ILogger _logger;
        private readonly SampleService.SampleService _sampleService;
        /// <summary>
        /// Set by the first GetSelectedItemId call, which seeds _ddSelection.
        /// </summary>
        private bool _startUp;
        /// <summary>
        /// Holds the dropdown's environment name; OnEnvironmentGetImage parses it, and OnSelect
        /// overwrites it.
        /// </summary>
        private string _ddSelection = "";
        public ExcelTraderRibbon()
        {
            // ServicePointManager is process-wide, so this setting applies to every later HTTPS
            // request the add-in makes.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            _isenabled = true;
            // The Sim config is loaded before Bootstrap.Init, which matches the Sim value that
            // GetSelectedItemId first reports.
            LoadEnvironmentFiles(RenmebexEnvironment.Sim.ToString());
            Bootstrap.Init();
            _sampleService = DIEngine.Container.Resolve<SampleService.SampleService>();
            _logger = DIEngine.Container.Resolve<ILogger>();
            // When the sample cache finishes loading, btnSample is refreshed so it can be used.
            _sampleService.OnCacheLoaded += _sampleService_OnCacheLoaded;
            var certificateService = DIEngine.Container.Resolve<ICertificateService>();
            certificateService.Start();
        }

        private void _sampleService_OnCacheLoaded(object sender, EventArgs e)
        {
            // Makes Excel query btnSample's image and enabled callbacks again.
            _ribbonUi.InvalidateControl("btnSample");
        }

        /// <summary>
        /// For an assembly "ZenreVex" and env "Live", the resource is
        /// "ZenreVex.OpenApi-AddIn-Live.xll.config". It is copied to a temp file and made the active
        /// config. If the resource is missing, the config stays as it was, but AppSettings still
        /// records env.
        /// </summary>
        private void LoadEnvironmentFiles(string env)
        {
            const string resName = "OpenApi-AddIn";
            var configResourceName = Assembly.GetExecutingAssembly().GetName().Name + "."
                + resName + "-" + env + ".xll.config";

            AppSettings.SetEnvironment(env);
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(configResourceName))
            {
                if (stream != null)
                {
                    var tempFile = Path.GetTempFileName();
                    using (var fileStream = File.Create(tempFile))
                    {
                        // Rewinds to the start so the whole resource is copied.
                        stream.Seek(0, SeekOrigin.Begin);
                        stream.CopyTo(fileStream);
                    }
                    // Switches the active configuration to the copied file; the using block has
                    // already closed that file.
                    AppConfig.Change(tempFile);
                }
            }
        }
        /// <summary>
        /// The first call returns "Sim" and sets _startUp. Later calls return whatever OnSelect
        /// last stored, for example "Live" after the user picks Live.
        /// </summary>
        public string GetSelectedItemId(IRibbonControl control)
        {
            if (_startUp)
            {
                return _ddSelection;
            }
            _startUp = true;
            _ddSelection = RenmebexEnvironment.Sim.ToString();
            return _ddSelection;
        }
        public object OnEnvironmentGetImage(IRibbonControl control)
        {
            string resourceName;
            // _ddSelection must name a RenmebexEnvironment member. Enum.Parse throws on the empty
            // starting value.
            var env = (RenmebexEnvironment)Enum.Parse(typeof(RenmebexEnvironment), _ddSelection);
            // Each environment maps to an image name, for example Live gives
            // "ZenreVex.Images.Red.png" for this assembly.
            switch (env)
            {
                case RenmebexEnvironment.Sim24:
                    resourceName = "Blue";
                    break;
                case RenmebexEnvironment.Live:
                    resourceName = "Red";
                    break;
                case RenmebexEnvironment.Sim:
                    resourceName = "Yellow";
                    break;
                case RenmebexEnvironment.Live24:
                    resourceName = "LightRed";
                    break;
                case RenmebexEnvironment.DTE:
                    resourceName = "DTE";
                    break;
                default:
                    // Any enum member not listed above has no image.
                    throw new InvalidOperationException();
            }
            var myAssembly = Assembly.GetExecutingAssembly();
            var resName = myAssembly.GetName().Name + ".Images." + resourceName + ".png";
            var resStream = myAssembly.GetManifestResourceStream(resName);
            if (resStream != null)
            {
                var image = new Bitmap(resStream);
                // Asks Excel to refresh dropdown1 after the image is built.
                _ribbonUi.InvalidateControl("dropdown1");
                return image;
            }
            // When the resource is missing, null is returned and the control shows no image.
            return null;
        }
        public object GetAboutImage(IRibbonControl control)
        {
            return Resource.About;
        }

        public object OnSampleGetImage(IRibbonControl control)
        {
            var myAssembly = Assembly.GetExecutingAssembly();
            // The resource name follows the pattern "<assembly>.Images.Samples.png".
            var resName = myAssembly.GetName().Name + ".Images." + "Samples" + ".png";
            var resStream = myAssembly.GetManifestResourceStream(resName);
            if (resStream != null)
            {
                var image = new Bitmap(resStream);
                _ribbonUi.InvalidateControl("btnSample");
                return image;
            }
            return null;
        }

        public void OnSelect(IRibbonControl control, string env, int index)
        {
            // Confirmation is needed only when a session exists. On Cancel, _ddSelection is
            // unchanged, so invalidating the dropdown makes it show the previous environment
            // again.
            if (UserDefinedFunctions.IsUserLoggedIn())
            {
                var output = MessageBox.Show("You are switching environments that will log you out, Do you want to proceed?",
                    "Confirmation", MessageBoxButtons.OKCancel);
                if (output == DialogResult.Cancel)
                {
                    _ribbonUi.InvalidateControl("dropDown1");
                    return;
                }
            }

            // Order matters: the selection is stored, then logout tears down the session and
            // container, then the new config is loaded, and the container is rebuilt only after
            // that.
            _ddSelection = env;
            OnLogOut(null);
            LoadEnvironmentFiles(env);

            _ribbonUi.InvalidateControl("dropDown1");

            // Rebuilds the container when none exists, so it is created after the new
            // environment's config has been loaded.
            if (DIEngine.Container == null)
            {
                Bootstrap.Init();
            }
        }

        public void LogForTrace_onAction(IRibbonControl control, bool pressed)
        {
            // The pressed state of the toggle turns trace logging on or off for all rules.
            _logger.EnableDisableTraceForAllRules(pressed);
        }

        public void OnLoad(IRibbonUI ribbonUi)
        {
            _ribbonUi = ribbonUi;
            // Subscribing here instead of in the constructor means the handlers run only once
            // _ribbonUi exists.
            RegisterLoginEvents();
        }

        private void OnLogoutSuccess(object sender, EventArgs e)
        {
        }

        private void SsoService_LoginError(object sender, EventArgs e)
        {
        }

        private void OnLoginSuccess(object sender, EventArgs e)
        {
            // Switches the ribbon to its logged-in state, then tells the login window that
            // authentication is done.
            _isenabled = false;
            _ribbonUi.Invalidate();
            DIEngine.Container.Resolve<LoginWindowManager>().AuthenticationCompleted();
        }

        public bool GetEnabled(IRibbonControl control)
        {            
            return _isenabled;
        }

        public bool RefreshGetEnabled(IRibbonControl control)
        {
            return !_isenabled;           
        }

        public bool GetSampleEnabled(IRibbonControl control)
        {       
            return RefreshGetEnabled(control);
        }

        public void OnRefreshAll(IRibbonControl control)
        {
            UserDefinedFunctions.OpenAPIRefreshFormula();
        }

        public void OnRefresh(IRibbonControl control)
        {
            UserDefinedFunctions.OpenApiRefreshCurrentSheetFormula();
        }

        public bool IsTraceEnabled(IRibbonControl control)
        {
            // The toggle shows as pressed when Debug-level logging is enabled.
            return _logger.IsLoggingEnabledForLevel(LogLevel.Debug);
        }

        public void OnSampleSelect(IRibbonControl control)
        {
            if (!UserDefinedFunctions.IsUserLoggedIn())
            {
                MessageBox.Show("User not logged in yet");
                return;
            }

            // Only one Samples window is allowed: a new one opens only when none is open, and
            // otherwise the open one gets focus.
            if ((from Form f1 in System.Windows.Forms.Application.OpenForms
                 where f1 is Samples
                 select f1).Count() == 0)
            {

                // If the cache has not loaded yet, nothing opens. The cache-loaded handler later
                // refreshes btnSample.
                if (_sampleService.CacheLoaded())
                {
                    if (_app.ActiveCell == null)
                    {
                        MessageBox.Show("Please select a cell");
                        return;
                    }
                    var logger = DIEngine.Container.Resolve<ILogger>();
                    // Stays null when no container exists.
                    ISsoService ssoService = null;
                    if (DIEngine.Container != null)
                    {
                        ssoService = DIEngine.Container.Resolve<ISsoService>();
                    }
                    Presenter presenter = new Presenter(new Samples(), new FormulaModel(), _sampleService, _apiClient, logger, ssoService);
                    presenter.Show();
                }
            }
            else
            {
                (from Form f1 in System.Windows.Forms.Application.OpenForms
                 where f1 is Samples
                 select f1).FirstOrDefault().Focus();
            }
        }

        public void OnLogin(IRibbonControl control)
        {
            // The container may be absent after a logout, so it is rebuilt before services are
            // resolved.
            if (DIEngine.Container == null)
            {
                Bootstrap.Init();
            }
            // Login events are registered again because the container, and so the SSO service, may
            // have been replaced since OnLoad.
            RegisterLoginEvents();
            RegisterApiClientErrorHandlers();
            DIEngine.Container.Resolve<LoginWindowManager>().LaunchLogInWindow();
        }

        /// <summary>
        /// Removing each handler before adding it keeps repeated calls from subscribing the same
        /// handler twice.
        /// </summary>
        private void RegisterLoginEvents()
        {
            _ssoService = DIEngine.Container.Resolve<ISsoService>();
            _ssoService.LoginSuccess -= OnLoginSuccess;
            _ssoService.LoginSuccess += OnLoginSuccess;
            _ssoService.LogoutSuccess -= OnLogoutSuccess;
            _ssoService.LogoutSuccess += OnLogoutSuccess;
            _ssoService.LoginError -= SsoService_LoginError;
            _ssoService.LoginError += SsoService_LoginError;
        }

        public void OnLogOut(IRibbonControl control)
        {
            // Does nothing when no container exists. The steps block on stopping the web socket,
            // close the login window, re-enable login, clean up the workbook state, reset the
            // portfolio wait handle, release the container and then refresh formulas.
            if (DIEngine.Container != null)
            {
                // Stop the web socket connection
                DIEngine.Container.Resolve<StreamingClientV2>().StopWebSocket().Wait();
                DIEngine.Container.Resolve<LoginWindowManager>().LogOutWindow();
                EnableLoginButton();
                DoExcelCleanup();
                _apiClient?.PortfolioService.PortfolioInitWaitHandle.Reset();
                DIEngine.Release();
                UserDefinedFunctions.OpenAPIRefreshFormula();
            }
        }

        public void OnAbout(IRibbonControl control)
        {
            // Uses the same single-instance rule as the Samples window.
            if ((from Form f1 in System.Windows.Forms.Application.OpenForms
                 where f1 is AboutView
                 select f1).Count() == 0)
            {
                AboutPresenter presenter = new AboutPresenter(new AboutView());
                presenter.Show();
            }
            else
            {
                (from Form f1 in System.Windows.Forms.Application.OpenForms
                 where f1 is AboutView
                 select f1).FirstOrDefault().Focus();
            }
        }

        private void RegisterApiClientErrorHandlers()
        {
            // Resolves the current ApiClient and keeps it for later logout and sample use.
            _apiClient = DIEngine.Container.Resolve<ApiClient>();
            _apiClient.OnHttpError += HttpErrorHandler;
        }

        private void HttpErrorHandler(object sender, HttpErrorEventArgs e)
        {
            // Only HTTP 401 responses return the ribbon to its logged-out state; other status
            // codes are ignored here.
            if (e.StatusCode == HttpStatusCode.Unauthorized)
            {
                EnableLoginButton();
            }
        }

        private void EnableLoginButton()
        {
            _isenabled = true;
            // Invalidates every control so Excel reads all enabled states again.
            _ribbonUi.Invalidate();
        }

        private void DoExcelCleanup()
        {
            // Clears the account lists and closes an open Samples form, if there is one.
            AccountsHandler.CleanAccountsLists();

            if (System.Windows.Forms.Application.OpenForms.OfType<Samples>().Any())
            {
                System.Windows.Forms.Application.OpenForms.OfType<Samples>().FirstOrDefault().CloseForm();
            }
        }

        public override void OnStartupComplete(ref Array custom)
        {
            base.OnStartupComplete(ref custom);
        }
    }
}
