/*
 * Hooks worksheets' FollowHyperlink event to the partial class's link handler. Each sheet is
 * recorded in _worksheets so none is hooked twice, and all are unhooked and forgotten together.
 */
using Microsoft.Office.Interop.Excel;

namespace ZenreVex.Application.Handlers
{
    public partial class WorksheetLinkHandler
    {
        /// <summary>
        /// Sends the sheet's hyperlink clicks to OpenApi_linkEventHandler, once per sheet.
        /// </summary>
        internal void RegisterOpenApiLinkHandler(Worksheet worksheet)
        {
            if (_worksheets.Contains(worksheet)) return;
            worksheet.FollowHyperlink += OpenApi_linkEventHandler;
            _worksheets.Add(worksheet);
        }

        private void ReleaseFollowUpHandlers()
        {
            foreach (var worksheet in _worksheets) worksheet.FollowHyperlink -= OpenApi_linkEventHandler;
            _worksheets.Clear();
        }
    }
}
