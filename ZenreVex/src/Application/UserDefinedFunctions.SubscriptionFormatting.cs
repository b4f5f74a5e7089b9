using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using Microsoft.Practices.Unity;
using Newtonsoft.Json.Linq;
using ZenreVex.Application.Contracts;
using System;

namespace ZenreVex.Application
{
    public partial class UserDefinedFunctions
    {
        /// <summary>
        /// Lays out the table SetUpRTD wrote right of the formula cell as the RTD rows are laid out
        /// (as text, left-aligned, without the number-as-text warning), and puts each snapshot row
        /// under the formula cell as its OPENAPISUBSCRIBERTD row formula. The formula cell is
        /// registered as the subscription's range, below which streamed items are added.
        /// </summary>
        private static void FormatSubscriptionResult(Range rCell, string excelRefId)
        {
            var handler = DIEngine.Container.Resolve<ISubscriptionDataHandler>();
            var snapShot = handler.GetSnapShot(excelRefId)?.Snapshot;
            if (snapShot == null || !handler.RefIdToHeaderMapping.TryGetValue(excelRefId, out var result)
                || !handler.ExcelSubscriptionList.TryGetValue(excelRefId, out var parametersList)) return;
            var formulaCell = rCell.Offset[0, -1];
            int columns = handler.GetHeaders(parametersList).Length;
            var block = rCell.Worksheet.Range[formulaCell, formulaCell.Offset[result.GetLength(0) - 1, columns - 1]];
            block.Cells.HorizontalAlignment = XlHAlign.xlHAlignLeft;
            SetRangeErrorCheckingOption(block);

            var idName = handler.GetIdPropertyName(excelRefId);
            var items = snapShot as JArray ?? snapShot["Data"] as JArray ?? new JArray(snapShot);
            int row = 1;
            foreach (var item in items)
            {
                var uniqueValue = item[idName]?.ToString() ?? string.Empty;
                formulaCell.Offset[row++, 0].Resize[1, columns].FormulaArray = $"=OPENAPISUBSCRIBERTD(\"{excelRefId}\",\"{idName}\",\"{uniqueValue}\")";
            }
            handler.AddRange(excelRefId, formulaCell);
        }

        /// <summary>
        /// Stops Excel redrawing until the returned object is disposed.
        /// </summary>
        private static IDisposable ExcelFormulaBatchUpdate()
        {
            return new ScreenUpdatingPause((Microsoft.Office.Interop.Excel.Application)ExcelDnaUtil.Application);
        }

        private sealed class ScreenUpdatingPause : IDisposable
        {
            private readonly Microsoft.Office.Interop.Excel.Application _application;

            internal ScreenUpdatingPause(Microsoft.Office.Interop.Excel.Application application)
            {
                _application = application;
                _application.ScreenUpdating = false;
            }

            public void Dispose()
            {
                _application.ScreenUpdating = true;
            }
        }
    }
}
