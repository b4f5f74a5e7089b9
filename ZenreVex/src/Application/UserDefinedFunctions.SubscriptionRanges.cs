/*
 * Keeps per-subscription Excel range bookkeeping for the worksheet functions, using the
 * subscription data handler resolved from the DI container. It records row-count ranges per
 * reference id, relocates a cell range whose formula has moved down the sheet, and looks up the
 * URL mapped to a reference id.
 */
using ExcelDna.Integration;
using ExcelDna.Integration.Rtd;
using Microsoft.Practices.Unity;
using ZenreVex.Application.Contracts;
using System;

namespace ZenreVex.Application
{
    /// <summary>
    /// Defines the <see cref="UserDefinedFunctions" />
    /// </summary>
    public partial class UserDefinedFunctions
    {
        private static void UpdateSubscriptionRangeCollection(string refId, string uniqueValue, Microsoft.Office.Interop.Excel.Range rowCountRange)
        {
            var rowCountCollection = DIEngine.Container.Resolve<ISubscriptionDataHandler>().SubscriptionRowCountCollection;
            if (!rowCountCollection.TryGetValue(refId, out var subscriptionRows))
            {
                subscriptionRows = new System.Collections.Concurrent.ConcurrentDictionary<string, Microsoft.Office.Interop.Excel.Range>();
                rowCountCollection.TryAdd(refId, subscriptionRows);
            }

            // The key is plain concatenation, so refId "R1" with uniqueValue "A" gives "R1A"; an
            // existing entry is replaced by the new range.
            subscriptionRows.AddOrUpdate(refId + uniqueValue, rowCountRange, (k, v) => rowCountRange);
        }
        private static Microsoft.Office.Interop.Excel.Range FindNewRangeIfUpdated(Microsoft.Office.Interop.Excel.Range currentCellRange, string refId)
        {
            var actualRange = currentCellRange;
            // If the first cell's local formula still contains refId, the range has not moved and
            // is returned unchanged.
            if (currentCellRange.Cells[1, 1].HasFormula &&
                currentCellRange.Cells[1, 1].FormulaLocal != null &&
                currentCellRange.Cells[1, 1].FormulaLocal.Contains(refId))
            {
                return actualRange;
            }

            // Offsets run from 1 to one less than the last used row; a used range starting at row
            // 1 with 10 rows gives to = 10, so offsets 1 to 9.
            for (int i = 1, to = currentCellRange.Worksheet.UsedRange.Row + currentCellRange.Worksheet.UsedRange.Rows.Count - 1;
                i < to; ++i)
            {
                // Takes the first cell below whose HasFormula is DBNull or whose array formula
                // contains refId; with no match the original range is returned.
                if (currentCellRange.Offset[i, 0].HasFormula.GetType() == typeof(DBNull) ||
                    (currentCellRange.Offset[i, 0].HasFormula &&
                     currentCellRange.Offset[i, 0].FormulaArray != null &&
                     currentCellRange.Offset[i, 0].FormulaArray.Contains(refId)))
                {
                    actualRange = currentCellRange.Offset[i, 0];
                    break;
                }
            }

            return actualRange;
        }

        /// <summary>
        /// The GetUrlForRefId
        /// </summary>
        /// <param name="refid">The refid<see cref="string"/></param>
        /// <returns>The <see cref="string"/></returns>
        private static string GetUrlForRefId(string refid)
        {
            if (DIEngine.Container.Resolve<ISubscriptionDataHandler>().RefToUriMapping.TryGetValue(refid, out var refurl))
            {
                return refurl;
            }

            // Unknown ids give an empty string rather than null.
            return string.Empty;
        }
    }
}
