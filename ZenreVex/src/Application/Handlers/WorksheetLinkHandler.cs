/*
 * Turns clicks on worksheet hyperlinks into calls to sheet-level macros chosen by the hyperlink's
 * screen tip, and reports failures with a message box and the logger. The link handler maps a
 * known tip to a macro name, prefixes it with the sheet's code name, or the sheet name when that
 * is empty, and runs it through the Excel application. Disposal follows the standard pattern.
 */
using System;
using System.Collections.Generic;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using OpenApiClientLib.Application;
using OpenApiClientLib.Contract;
using OpenApiSecurityLib;
using MessageBox = System.Windows.MessageBox;

namespace ZenreVex.Application.Handlers
{
    public partial class WorksheetLinkHandler : IDisposable
    {
        private readonly ILogger _logger;
        private readonly List<Worksheet> _worksheets = new List<Worksheet>();

        private bool _disposed;

        public WorksheetLinkHandler(ILogger logger)
        {
            _logger = logger;
        }

        internal void RegisterHyperlinkHandler(Worksheet worksheet)
        {
        }

        private void OpenApi_linkEventHandler(Hyperlink target)
        {
            try
            {
                string? runMethodName = null;
                // A tip not listed here leaves runMethodName null, so the click is ignored.
                switch (target.ScreenTip)
                {
                    case "OpenApiInstrumentSearch":
                        runMethodName = "Worksheet_OpenApiSubscribeSearch_Click";
                        break;
                    case "OpenApiSubscribePrices":
                        runMethodName = "Worksheet_OpenApiSubscribePrices_ButtonClick";
                        break;
                    case "OpenApiPositions":
                        runMethodName = "Worksheet_OpenApiSubscribePositionList_Click";
                        break;
                    case "OpenApiNetPositions":
                        runMethodName = "Worksheet_OpenApiSubscribeNetPositionList_Click";
                        break;
                    case "OpenApiSubscribeOpenOrder":
                        runMethodName = "Worksheet_OpenApiOpenOrder_ButtonClick";
                        break;
                }

                if (runMethodName == null)
                    return;

                var app = (Microsoft.Office.Interop.Excel.Application)ExcelDnaUtil.Application;

                var worksheet = target.Range.Worksheet;
                // With code name Sheet1 and tip OpenApiPositions, this gives
                // Sheet1.Worksheet_OpenApiSubscribePositionList_Click.
                var runTarget =
                    $"{(string.IsNullOrEmpty(worksheet.CodeName) ? worksheet.Name : worksheet.CodeName)}.{runMethodName}";

                // The macro receives the hyperlink's range and its displayed text as its two
                // arguments.
                app.Run(runTarget, target.Range, target.TextToDisplay);
            }
            catch (Exception ex)
            {
                // The message box is queued to run as an Excel macro, and the exception is then
                // logged.
                ExcelAsyncUtil.QueueAsMacro(() => MessageBox.Show(ex.Message));
                _logger.Log(LogLevel.Error, ex);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag turns every Dispose call after the first into a no-op.
            if (!_disposed)
            {
                // Follow-up handlers are released only when disposing is true.
                if (disposing) ReleaseFollowUpHandlers();

                _disposed = true;
            }
        }
    }
}
