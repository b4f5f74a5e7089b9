using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using Microsoft.Practices.Unity;
using ZenreVex.Application.Contracts;
using System;

namespace ZenreVex.Application
{
    public partial class UserDefinedFunctions
    {
        /// <summary>
        /// Lays out the block SetUpRTD wrote from rCell as the RTD rows are laid out: as text,
        /// left-aligned, without the number-as-text warning.
        /// </summary>
        private static void FormatSubscriptionResult(Range rCell, string excelRefId)
        {
            var handler = DIEngine.Container.Resolve<ISubscriptionDataHandler>();
            if (!handler.RefIdToHeaderMapping.TryGetValue(excelRefId, out var result)) return;
            var block = rCell.Worksheet.Range[rCell, rCell.Offset[result.GetLength(0) - 1, result.GetLength(1) - 1]];
            block.Cells.HorizontalAlignment = XlHAlign.xlHAlignLeft;
            SetRangeErrorCheckingOption(block);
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
