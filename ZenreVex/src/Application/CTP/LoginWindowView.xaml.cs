/*
 * WPF login dialog that hosts a WebView2 browser for sign-in. When the window loads, it creates a
 * WebView2 environment whose user data folder is under local application data, gives the ready
 * control to the view model and starts the login. ShowLogInWindow sets the title, makes Excel's
 * main window the owner and shows the dialog modally. The window cannot close while the view model
 * reports a login in progress.
 */
using ExcelDna.Integration;
using Microsoft.Web.WebView2.Core;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
namespace ZenreVex.Application.CTP
{
    [ComVisible(true)]
    public partial class LoginWindowView : Window
    {
        public LoginWindowView(LoginWindowViewModel loginViewModel)
        {
            InitializeComponent();
            // LoginWindowManager reads this DataContext back as a LoginWindowViewModel.
            DataContext = loginViewModel;

            // Browser setup waits for Loaded, so it starts only once the dialog is being shown.
            this.Loaded += async (s, e) =>
            {
                await InitializeWebView2Async(loginViewModel);
            };
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Closing is refused while a login is in progress, and this also applies to Close
            // calls made from code.
            e.Cancel = ((LoginWindowViewModel)DataContext).IsLogInProgress;
        }

        public void ShowLogInWindow(string title)
        {
            try
            {
                Title = title;
                var window = new WindowInteropHelper(this);
                var excelApp = ExcelDnaUtil.Application as Microsoft.Office.Interop.Excel.Application;
                // Making Excel's window the owner keeps the dialog tied to Excel and above it.
                window.Owner = (IntPtr)excelApp.Hwnd;
                // ShowDialog blocks until the window closes, so the caller returns only then.
                ShowDialog();
            }
            catch (Exception)
            {
                throw;
            }
        }

        // WebView2 initialization for modern IE-independent environment
        private async Task InitializeWebView2Async(LoginWindowViewModel viewModel)
        {
            try
            {
                // Set custom user data folder to avoid writing to Excel directory
                string userDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenreVex", "WebView2");
                
                // A null browserExecutableFolder uses the installed WebView2 runtime. Its data
                // goes under LocalApplicationData\ZenreVex\WebView2.
                var env = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(
                    browserExecutableFolder: null,
                    userDataFolder: userDataFolder);
                    
                // The control must be initialized with this environment before the view model can
                // navigate it.
                await LogInBrowser.EnsureCoreWebView2Async(env);
                
                // Set the WebView2 control in the viewModel
                viewModel.WebViewToLoad = LogInBrowser;
                // Now navigate after WebView2 is ready
                HandleLogin(viewModel);
            }
            catch (Exception webex)
            {
                // Failures are shown to the user and not rethrown, so the dialog stays open
                // without a login being started.
                MessageBox.Show("WebView2 initialization failed: " + webex.Message);
            }
        }

        private void HandleLogin(LoginWindowViewModel viewModel)
        {
            viewModel.LogIn();
        }
    }
}
