using System;
using System.Diagnostics;
using System.Windows.Forms;
using ExcelDna.Integration;
using Microsoft.Practices.Unity;
using OpenApiClientLib;
using OpenApiClientLib.Application;
using OpenApiClientLib.Contract;
using OpenApiClientLib.Utilities;
using OpenApiSecurityLib.Models;
using OpenApiSecurityLib.Services;
using ZenreVex.Utilities;
using System.ComponentModel;
using System.Runtime.CompilerServices;

[assembly: System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1716:IdentifiersShouldNotMatchKeywords", MessageId = "AutoClose")]
[assembly: System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1716:IdentifiersShouldNotMatchKeywords", MessageId = "AutoOpen")]

namespace ZenreVex.Application
{
    /// <summary>
    /// Represents the excel add-in
    /// </summary>
    public class ExcelAddIn : IExcelAddIn
    {
        /// <summary>
        /// Assigned only in AutoOpen. AutoClose and HandleUnhandledException rely on AutoOpen
        /// having run first.
        /// </summary>
        private ILogger _logger;
        public static string PluginPath;        
        
        public ExcelAddIn()
        {
        }

        /// <summary>
        /// Attached to the Excel AddIn AutoClose method
        /// </summary>
        public void AutoClose()
        {
            // The message is logged before the container is released, because the logger was
            // resolved from it.
            _logger.Log(LogLevel.Information, "AutoClose called.");
            DIEngine.Release();
        }

        /// <summary>
        /// Attached to the Excel AddIn AutoOpen method
        /// </summary>
        public void AutoOpen()
        {
            // Excel-DNA calls this before it creates the ribbon, which builds the container for
            // the chosen environment again; until then the add-in's own configuration serves.
            if (DIEngine.Container == null) Bootstrap.Init();
            // The logger is resolved first so that every later startup step can log.
            _logger = DIEngine.Container.Resolve<ILogger>();

            _logger.Log(LogLevel.Information, "AutoOpen called.");

            _logger.Log(LogLevel.Information, string.Format("ExcelAddIn instantiated. Process id: {0}", Process.GetCurrentProcess().Id));

            var settings = DIEngine.Container.Resolve<IConfigSetting>();

            _logger.Log(LogLevel.Information, string.Format("Version of Addin is {0}", settings.Version));

            // Register default UnhandledExceptionHandler that prints exceptions in the cell where they occur.
            ExcelIntegration.RegisterUnhandledExceptionHandler(HandleUnhandledException);

            // Set registry for Excel IE version for OAuth2 secure login.
            SetRegistryIeVersion();
        }

        /// <summary>
        /// Method to handle the exception.
        /// </summary>
        /// <param name="exception">UnhandledExceptionHandler exception.</param>
        /// <returns>Exception string.</returns>
        private object HandleUnhandledException(object exception)
        {
            // A value that is not an Exception gives a null ex and logs an empty detail, while the
            // cell text still shows the raw value.
            var ex = exception as System.Exception;

            _logger.Log(LogLevel.Error, string.Format("Unhandled exception: {0}", ex));
            // The returned string becomes the value of the cell where the exception occurred.
            return "!!! EXCEPTION: " + exception;
        }

        /// <summary>
        /// Set the regitry for excel.
        /// </summary>
        private void SetRegistryIeVersion()
        {
            ModifyRegistry modifyRegistry = DIEngine.Container.Resolve<ModifyRegistry>();
            string value = modifyRegistry.Read("Excel.exe");
            // A value is written only when none exists, so an existing setting is left untouched.
            if (String.IsNullOrEmpty(value))
            {
                // A failed registry write is logged and ignored, so startup still completes.
                try
                {
                    // Set the browser version used for webBrowserControl to IE 9, it is a workaround for the Edge integration.
                    modifyRegistry.Write("Excel.exe", 9001);
                }
                catch (Exception e)
                {
                    _logger.Log(LogLevel.Error, string.Format("Error writing to registry: {0}", e));
                }
            }
        }
    }
}
