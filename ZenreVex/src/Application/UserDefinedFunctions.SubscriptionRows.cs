/*
 * Serves a live subscription to Excel as an array-returning worksheet function. It checks login,
 * reads the latest snapshot for the reference id, converts it into a two-dimensional result, and
 * registers an RTD topic so Excel recalculates when new data arrives. Any sheet edits, such as
 * clearing stale output, resizing rows or writing values and formats, are queued as macros that
 * run after the calculation. The written range, or null when nothing is written, is handed to
 * UpdateSubscriptionRangeCollection together with the id and unique value.
 */
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using Microsoft.Practices.Unity;
using Newtonsoft.Json.Linq;
using OpenApiClientLib.Application;
using OpenApiClientLib.Contract;
using OpenApiClientLib.Models.Dynamic;
using OpenApiClientLib.Models.Subscription;
using OpenApiClientLib.ServiceProxy;
using OpenApiClientLib.Utilities;
using ZenreVex.Application.Contracts;
using ZenreVex.Utilities;
using static ZenreVex.Utilities.Constants;
using ZenreVex.Utilities.Formatters;
using System;

namespace ZenreVex.Application
{
    public partial class UserDefinedFunctions
    {
        /// <summary>
        /// Subscription for Excel RTD sheet
        /// </summary>
        /// <param name="excelRefId">Unique string passed to Excel refreshdata</param>
        /// <param name="uniqueId">Field ID in API response</param>
        /// <param name="uniqueValue">Data field value in API response</param>
        [ExcelFunction(Name = "OPENAPISUBSCRIBERTD", Category = "OpenAPI Internal", Description = "This function is for internal use only.")]
        public static object OPENAPISUBSCRIBERTD(string excelRefId, string uniqueId, string uniqueValue)
        {
            try
            {
                if (!IsUserLoggedIn())
                {
                    return Messages.UnAuthorized;
                }

                // The calling cell is captured here because the queued macros run after this call
                // returns and cannot ask Excel for the caller themselves.
                ExcelReference currentCell = XlCall.Excel(XlCall.xlfCaller) as ExcelReference;
                ISubscriptionDataHandler dataHandler = DIEngine.Container.Resolve<ISubscriptionDataHandler>();
                SubscriptionResponseDynamic snapShot = dataHandler.GetSnapShot(excelRefId);
                // With no snapshot, the old output is erased only if the cell's array formula
                // still belongs to this reference id. This leaves arrays created by other formulas
                // alone.
                if (snapShot == null)
                {
                    ExcelAsyncUtil.QueueAsMacro(() =>
                    {
                        Range destinationRange = currentCell.ConvertExcelReferenceToRange2();
                        // HasArray can come back as DBNull rather than a bool, so its type is
                        // checked before it is used as a condition.
                        if (!(destinationRange.HasArray?.GetType() == typeof(DBNull)) && destinationRange.HasArray)
                        {
                            string formula = destinationRange.FormulaArray as string;
                            if (formula == null)
                            {
                                return;
                            }

                            if (formula.StartsWith($"=OPENAPISUBSCRIBERTD(\"{excelRefId}\"", StringComparison.OrdinalIgnoreCase))
                            {
                                CheckAndClearRows(destinationRange);
                                destinationRange.CurrentArray.ClearContents();
                            }
                        }
                    });
                }
                else
                {
                    ExcelReference caller = XlCall.Excel(XlCall.xlfCaller) as ExcelReference;
                    // If the id is not registered, TryGetValue leaves jsonPropertyName null, and
                    // that null is passed on unchanged.
                    dataHandler.ExcelSubscriptionList.TryGetValue(excelRefId, out string jsonPropertyName);
                    var returnData = ExcelHttpService.GetObjectResponse(snapShot.Snapshot, jsonPropertyName, uniqueId, uniqueValue, GetUrlForRefId(excelRefId));

                    FormatDateInResult(returnData);

                    int columnCount = returnData.GetLength(1);

                    // Extra rows are written only when the formula spans several columns or the
                    // result has a single column. For example, a one-cell formula returning five
                    // columns gets no written rows.
                    if (caller.ColumnFirst != caller.ColumnLast || columnCount == 1)
                    {
                        ExcelAsyncUtil.QueueAsMacro(() =>
                        {
                            try
                            {
                                object[,] returnDataRefined = returnData.GetRefinedArray();
                                // Writing starts at Cells[2,1], one row below the formula's first
                                // row. For a refined 4×3 array, rows=3 and columns=2, so the
                                // target runs from Cells[2,1] to the cell offset by (3,2), which
                                // is 4 rows by 3 columns.
                                if (returnData.GetLength(0) > 1 && returnDataRefined != null)
                                {
                                    Range newRange = FindNewRangeIfUpdated(currentCell.ConvertExcelReferenceToRange2(), excelRefId);
                                    int rows = returnDataRefined.GetLength(0) - 1;
                                    int columns = returnDataRefined.GetLength(1) - 1;
                                    var bottomRightCell = newRange.Cells[2, 1].Offset[rows, columns];
                                    Range newExcelRange = newRange.Worksheet.Range[newRange.Cells[2, 1], bottomRightCell];

                                    AdjustRowsForNewRange(newExcelRange, returnDataRefined, excelRefId);

                                    // The range is recomputed because AdjustRowsForNewRange may
                                    // insert or delete rows, which would leave the earlier range
                                    // pointing at the wrong cells.
                                    newRange = FindNewRangeIfUpdated(currentCell.ConvertExcelReferenceToRange2(), excelRefId);
                                    bottomRightCell = newRange.Cells[2, 1].Offset[rows, columns];
                                    newExcelRange = newRange.Worksheet.Range[newRange.Cells[2, 1], bottomRightCell];
                                    // Text format is applied before assigning Value2 so Excel
                                    // stores the strings as they are instead of converting them to
                                    // numbers or dates.
                                    newExcelRange.Columns.NumberFormat = "@";
                                    SetRangeErrorCheckingOption(newExcelRange);
                                    newExcelRange.Value2 = returnDataRefined;
                                    newExcelRange.Cells.HorizontalAlignment = XlHAlign.xlHAlignLeft;
                                    UpdateSubscriptionRangeCollection(excelRefId, uniqueValue, newExcelRange);
                                }
                                else
                                {
                                    // With one row or nothing to refine, previously written rows
                                    // are cleared and the recorded range is reset to null.
                                    CheckAndClearRows(currentCell.ConvertExcelReferenceToRange2());
                                    UpdateSubscriptionRangeCollection(excelRefId, uniqueValue, null);
                                }
                            }
                            catch (Exception ex)
                            {
                                _logger.Log(LogLevel.Error, ex);
                            }
                        });
                    }

                    // This call ties the cell to the RTD topic (excelRefId, uniqueValue), so
                    // updates pushed by the server trigger a recalculation of this formula.
                    XlCall.RTD("ZenreVex.Application.RTDServer.ExcelTraderRtdServer", null, excelRefId, uniqueValue); //RTD
                    return returnData;
                }

                // Reached only when no snapshot exists, so the cell shows the default formatted
                // array while the subscription waits for data.
                return PriceDataFormatter.GetDefaultFormattedArray();
            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.Error, ex);
                return "Cannot connect to the RTD";
            }
        }

        /// <summary>
        /// Error flags are held per cell, so each cell is visited in turn. Exceptions are swallowed
        /// so that a failure here does not stop the values being written afterwards.
        /// </summary>
        private static void SetRangeErrorCheckingOption(Range newRange)
        {
            try
            {
                for (int cellRow = 1; cellRow <= newRange.Rows.Count; cellRow++)
                {
                    for (int cellColumn = 1; cellColumn <= newRange.Columns.Count; cellColumn++)
                    {
                        newRange.Cells[cellRow, cellColumn].Errors.Item[XlErrorChecks.xlNumberAsText].Ignore = true;
                    }
                }
            }
            catch
            {
            }
        }
    }
}
