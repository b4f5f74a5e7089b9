/*
 * Backs a WPF login view: it exposes three Visibility values and a logo image for binding, and
 * raises PropertyChanged only when a setter receives a different value. LogIn passes the current
 * WebView2 to the injected SSO service. LoginComplete then hides the browser, shows the loading
 * panel and sets IsLogInProgress. LogOut clears that flag and fetches the current user from the
 * portfolio service, logging out through the same WebView2 only when a user is returned.
 */
using System.ComponentModel;
using ZenreVex.Properties;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Wpf;
using OpenApiClientLib.Models;
using OpenApiClientLib.ServiceProxy;
using OpenApiSecurityLib.Services;
using OpenApiClientLib.Contract;
using OpenApiClientLib.Application;
using System.Drawing.Imaging;
using System.Windows.Controls;
using ILogger = OpenApiClientLib.Contract.ILogger;

namespace ZenreVex.Application.CTP
{
   public class LoginWindowViewModel : INotifyPropertyChanged
   {
      private readonly PortfolioService _portService;
      private readonly ISsoService _svc;

      private WebView2 _webViewToLoad;


      private Visibility _isLoginWindowVisible;
      private Visibility _isLoadingImagePanelVisible;
      private Visibility _isLogInBrowserWindowVisible;

      private ILogger _logger;
      

      public LoginWindowViewModel(ILogger logger, PortfolioService portService,ISsoService ssoService)
      {
         _logger = logger;
         _logger.Log(LogLevel.Debug, "Login Control launched");
         _portService = portService;
         _svc = ssoService;
         
         // A WebView2 is created up front, so LogIn and LogOut always have a control to pass even
         // if the view never assigns WebViewToLoad; the view can replace it through the notifying
         // setter.
         _webViewToLoad = new WebView2();
         // Only the loading panel is set here; the window and browser Visibility fields keep
         // default(Visibility), which is Visible.
         IsLoadingImagePanelVisible = Visibility.Collapsed;
      }





      /// <summary>
      /// Each read re-encodes Resource.Logo as PNG into a new stream. OnLoad makes EndInit read all
      /// pixels at once, so the returned image stays usable after the using block disposes the
      /// stream.
      /// </summary>
      public BitmapImage ImagePath
      {
         get
         {
            using (var memory = new MemoryStream())
            {
               Resource.Logo.Save(memory, ImageFormat.Png);
               // Save leaves the stream positioned at its end, so it is rewound here; otherwise
               // the decoder would start reading at the end and find no image data.
               memory.Position = 0;

               var bitmapImage = new BitmapImage();
               bitmapImage.BeginInit();
               bitmapImage.StreamSource = memory;
               bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
               bitmapImage.EndInit();
               return bitmapImage;
            }
         }
      }

      public WebView2 WebViewToLoad 
      {
         get => _webViewToLoad; 
          set
          {
              if (_webViewToLoad != value)
              {
                  _webViewToLoad = value;
                  NotifyPropertyChanged(nameof(WebViewToLoad));
              }
          }
      }

      public Visibility IsLoginWindowVisible
      {
         get { return _isLoginWindowVisible; }
         set
         {
            if (_isLoginWindowVisible != value)
            {
               _isLoginWindowVisible = value;
               NotifyPropertyChanged("IsLoginWindowVisible");
            }
         }
      }

      /// <summary>
      /// This property raises no PropertyChanged, so bindings on it do not refresh when
      /// LoginComplete or LogOut change it.
      /// </summary>
      public bool IsLogInProgress { get; private set; }

      public Visibility IsLoadingImagePanelVisible
      {
         get { return _isLoadingImagePanelVisible; }
         set
         {
            if (_isLoadingImagePanelVisible != value)
            {
               _isLoadingImagePanelVisible = value;
               NotifyPropertyChanged("IsLoadingImagePanelVisible");
            }
         }
      }

      public Visibility IsLogInBrowserVisible
      {
         get { return _isLogInBrowserWindowVisible; }
         set
         {
            if (_isLogInBrowserWindowVisible != value)
            {
               _isLogInBrowserWindowVisible = value;
               NotifyPropertyChanged("IsLogInBrowserVisible");
            }
         }
      }

      public void LogIn()
      {
         _svc.LogIn(WebViewToLoad);
      }

      public void LoginComplete()
      {
         IsLogInProgress = true;
         IsLoadingImagePanelVisible = Visibility.Visible;
         IsLogInBrowserVisible = Visibility.Collapsed;
      }

      public void ToggleWindowVisibility(bool visible)
      {
         IsLoginWindowVisible = visible ? Visibility.Visible : Visibility.Collapsed;
      }

      public void LogOut()
      {
          IsLogInProgress = false;
          // Result blocks the calling thread until the user request finishes. A null user skips
          // both the SSO log-out and the success log entry.
          UserResponse user = _portService.GetUser().Result;
          if (user != null)
          {
              _svc.LogOut(WebViewToLoad, user.UserId);
              _logger.Log(LogLevel.Information, "Logged-out successfully");

          }




    }





      public event PropertyChangedEventHandler PropertyChanged;

      private void NotifyPropertyChanged(string propertyName)
      {
         // With no subscribers the event is null and nothing is raised.
         if (PropertyChanged != null)
         {
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
         }
      }
   }
}
