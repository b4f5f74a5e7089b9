/*
 * Rebuilds the block of live rows beneath a worksheet cell for one subscription. A macro queued on
 * Excel's thread clears the old array formulas below the anchor cell and reads the subscription's
 * latest snapshot from the handler. It then writes the column headers on the anchor's row and one
 * OPENAPISUBSCRIBERTD array formula per item. Each formula carries the reference id, the id
 * property name and that item's id value. Items are spaced using GetNumberOfRowsForRange, and the
 * anchor range is registered with the handler once every row is written, while screen updating
 * stays off for the whole rewrite.
 */
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json.Linq;
using OpenApiClientLib.Application;
using OpenApiClientLib.Models.Subscription;
using ZenreVex.Application.Contracts;
using ZenreVex.Utilities;
using System;
using System.Collections.Generic;
using OpenApiClientLib.Models.Dynamic;
using System.Globalization;
using System.Linq;

namespace ZenreVex.Application
{
    public partial class UserDefinedFunctions
    {

        /// <summary>
        /// The method returns at once and the work runs later. The arguments text is read only for
        /// Arguments.Uics. The columnHeaders count sets the header text and the width of every
        /// written row. The parametersList and excelRefId values are passed on to
        /// GetNumberOfRowsForRange.
        /// </summary>
        public static void SubscribeFx(string arguments, string excelRefId, string[] columnHeaders, string parametersList, ISubscriptionDataHandler excelSubscriptionHandler, ExcelReference currentCell, Range currentCellRange)
        {
            // Queued as a macro, so the rows are cleared and written on Excel's main thread after
            // the calling routine returns.
            ExcelAsyncUtil.QueueAsMacro(() =>
            {
                try
                {
                    {
                        SubscriptionResponseDynamic snapshot;
                        int rowTotal = 0;
                        // Screen updating is switched off so the many cell writes are not redrawn
                        // one at a time. It is switched back on at the end of the macro.
                        XlCall.Excel(XlCall.xlcEcho, false);
                        int j = 0;
                        // The previous output is cleared by testing only the anchor-column cell of
                        // each row below the anchor. The loop deletes that cell's formula and
                        // stops at the first row with no formula. For example, with the anchor on
                        // row 5 and formulas in rows 6 to 8, those three are removed and the loop
                        // stops at row 9.
                        while (true)
                        {
                            ExcelReference excelReferenceRow = new ExcelReference(
                                        currentCell.RowFirst + 1 + j,
                                        currentCell.RowFirst + 1 + j,
                                        currentCell.ColumnFirst,
                                        currentCell.ColumnFirst,
                                        currentCell.SheetId);
                            Range row = ExcelUtilities.ConvertExcelReferenceToRange2(excelReferenceRow);
                            if (string.IsNullOrWhiteSpace(row.FormulaArray))
                            {
                                break;
                            }
                            ArrayResizer.DeleteFormula(excelReferenceRow);
                            j++;
                        }
                        // The snapshot is read only after the old rows are gone. A null result
                        // skips every write and the range registration, and is only logged.
                        snapshot = excelSubscriptionHandler.GetSnapShot(excelRefId);
                        if (snapshot != null)
                        {
                            //call headers
                            int headColumn = currentCell.ColumnFirst + 1;
                            // The first header is skipped. Each later header k, counting from 1,
                            // lands on the anchor row at the anchor column plus k.
                            foreach (var columnHeader in columnHeaders.Skip(1))
                            {
                                new ExcelReference(
                                        currentCell.RowFirst,
                                        currentCell.RowFirst,
                                        headColumn,
                                        headColumn,
                                        currentCell.SheetId).SetValue(columnHeader);
                                headColumn++;
                            }
                            //call rows for each item subscribed.
                            int i = 1;
                            string uniqueId = excelSubscriptionHandler.GetIdPropertyName(excelRefId);
                            rowTotal = 0;
                            // This test picks among three snapshot shapes: an object whose Data
                            // member has children (here), a single object (the else branch) and an
                            // array (handled further down).
                            if (!(snapshot.Snapshot is JArray) && snapshot.Snapshot["Data"] != null && snapshot.Snapshot["Data"].Children().Any())
                            {
                                // The id filter applies only when the arguments mention "uics" in
                                // any letter case and the id property name is exactly "Uic". In
                                // that case rows follow the order of the ids in Arguments.Uics,
                                // not the order of Data.
                                if (!string.IsNullOrEmpty(arguments) && arguments.ToLowerInvariant().Contains("uics") && uniqueId == "Uic")
                                {
                                    dynamic rsp = JObject.Parse(arguments);
                                    dynamic uicValue = rsp.SelectToken("Arguments.Uics");
                                    if (uicValue != null)
                                    {
                                        // The Uics token is turned into text and split on commas.
                                        // Each piece is compared to the element's id text with
                                        // exact string equality, so a piece with surrounding
                                        // spaces finds no element.
                                        foreach (var uic in uicValue.ToString().Split(','))
                                        {
                                            var el = snapshot.Snapshot["Data"].Children().FirstOrDefault(p => ((JObject)p).GetValue(uniqueId, StringComparison.InvariantCultureIgnoreCase).ToString() == uic);
                                            var numberOfRows = GetNumberOfRowsForRange(snapshot.Snapshot, parametersList, uniqueId, uic, excelRefId);
                                            ExcelReference rowReference = new ExcelReference(
                                                            currentCell.RowFirst + i + rowTotal,
                                                            currentCell.RowFirst + i + rowTotal,
                                                            currentCell.ColumnFirst,
                                                            currentCell.ColumnFirst + columnHeaders.Count() - 1,
                                                            currentCell.SheetId);

                                            // Each item adds its rows beyond its first to the
                                            // offset used by the next item. For example, with the
                                            // anchor on row 10 and item 2 taking 3 rows, item 2 is
                                            // written at row 12 and item 3 at row 15.
                                            rowTotal += numberOfRows;
                                            // When no Data element has the requested id, no
                                            // formula is written. Both i and rowTotal still
                                            // advance, so rows are left empty at that id's place.
                                            if (el is JObject elObject)
                                            {
                                                var uicToken = elObject.GetValue(uniqueId, StringComparison.InvariantCultureIgnoreCase);
                                                Range rowRange = ExcelUtilities.ConvertExcelReferenceToRange2(rowReference);
                                                // Invariant culture keeps the formula text
                                                // independent of the user's regional settings.
                                                string formula = string.Format(
                                                        CultureInfo.InvariantCulture,
                                                        @"=OPENAPISUBSCRIBERTD(""{0}"",""{1}"",""{2}"")",
                                                        excelRefId, uniqueId,
                                                        uicToken.Value<string>());
                                                // Setting FormulaArray on this one-row, multi-column
                                                // range enters a single array formula. It spans from
                                                // the anchor column across as many columns as there
                                                // are headers.
                                                rowRange.FormulaArray = formula;
                                            }
                                            i++;
                                        }
                                    }
                                }
                                else
                                {
                                    // Without the filter, every Data element gets a row, in Data's
                                    // order, keyed by its own id value.
                                    foreach (var el in snapshot.Snapshot["Data"].Children())
                                    {
                                        var uic = ((JObject)el).GetValue(uniqueId, StringComparison.InvariantCultureIgnoreCase);
                                        int numberOfRows = GetNumberOfRowsForRange(snapshot.Snapshot, parametersList, uniqueId, uic.Value<string>(), excelRefId);
                                        ExcelReference rowReference = new ExcelReference(
                                                currentCell.RowFirst + i + rowTotal,
                                                currentCell.RowFirst + i + rowTotal,
                                                currentCell.ColumnFirst,
                                                currentCell.ColumnFirst + columnHeaders.Count() - 1,
                                                currentCell.SheetId);
                                        rowTotal += numberOfRows;

                                        Range rowRange = ExcelUtilities.ConvertExcelReferenceToRange2(rowReference);
                                        string formula = string.Format(
                                                CultureInfo.InvariantCulture,
                                                @"=OPENAPISUBSCRIBERTD(""{0}"",""{1}"",""{2}"")",
                                                excelRefId, uniqueId,
                                                uic.Value<string>());
                                        rowRange.FormulaArray = formula;
                                        i++;
                                    }
                                }
                            }
                            else
                            {
                                // This branch is reached when Data is missing or has no children,
                                // or when the snapshot is an array. A non-array object with
                                // content is written as one item, keyed by its top-level id
                                // property.
                                if (snapshot.Snapshot != null && !(snapshot.Snapshot is JArray) &&
                                    (snapshot.Snapshot["Data"] == null && snapshot.Snapshot.Any() || snapshot.Snapshot["Data"] != null && snapshot.Snapshot["Data"].Any()))
                                {
                                    // The id is read from the snapshot's top level, not from Data.
                                    var uic = snapshot.Snapshot.Value<string>(uniqueId);
                                    int numberOfRows = GetNumberOfRowsForRange(snapshot.Snapshot, parametersList, uniqueId, uic, excelRefId);
                                    var rowReference = new ExcelReference(
                                            currentCell.RowFirst + i + rowTotal,
                                            currentCell.RowFirst + i + rowTotal,
                                            currentCell.ColumnFirst,
                                            currentCell.ColumnFirst + columnHeaders.Count() - 1,
                                            currentCell.SheetId);

                                    rowTotal += numberOfRows;
                                    var rowRange = ExcelUtilities.ConvertExcelReferenceToRange2(rowReference);
                                    string formula = string.Format(CultureInfo.InvariantCulture,
                                            @"=OPENAPISUBSCRIBERTD(""{0}"",""{1}"",""{2}"")",
                                            excelRefId, uniqueId, uic);
                                    rowRange.FormulaArray = formula;
                                }
                            }
                            // This test runs after the branches above, so an array snapshot gets
                            // its rows here. Since the object branches skip arrays, i is still 1
                            // and rowTotal still 0 when this loop starts.
                            if (snapshot.Snapshot is JArray)
                            {
                                foreach (var el in snapshot.Snapshot as JArray)
                                {
                                    var uic = ((JObject)el).GetValue(uniqueId, StringComparison.InvariantCultureIgnoreCase);
                                    // Unlike the Data loop, this call passes the whole array as
                                    // the snapshot argument, together with the element's id.
                                    int numberOfRows = GetNumberOfRowsForRange(snapshot.Snapshot, parametersList, uniqueId, uic.Value<string>(), excelRefId);
                                    var rowReference = new ExcelReference(
                                            currentCell.RowFirst + i + rowTotal,
                                            currentCell.RowFirst + i + rowTotal,
                                            currentCell.ColumnFirst,
                                            currentCell.ColumnFirst + columnHeaders.Count() - 1,
                                            currentCell.SheetId);
                                    rowTotal += numberOfRows;
                                    var rowRange = ExcelUtilities.ConvertExcelReferenceToRange2(rowReference);
                                    string formula = string.Format(CultureInfo.InvariantCulture,
                                            @"=OPENAPISUBSCRIBERTD(""{0}"",""{1}"",""{2}"")",
                                            excelRefId, uniqueId, uic.Value<string>());
                                    rowRange.FormulaArray = formula;
                                    i++;
                                }
                            }
                            // The anchor range is registered with the handler only after all rows
                            // have been written. It is not registered when the snapshot is null or
                            // an exception is thrown.
                            excelSubscriptionHandler.AddRange(excelRefId, currentCellRange);
                        }
                        else
                        {
                            _logger.Log(LogLevel.Information, "Snapshot\u00A0not\u00A0found\u00A0for\u00A0reference\u00A0id\u00A0" + excelRefId);
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.Log(LogLevel.Error, string.Format("Subscription\u00A0-\u00A0excel\u00A0cell\u00A0error\u00A0for\u00A0ref\u00A0id\u00A0{0},\u00A0{1}", excelRefId, ex.ToString()));
                    // Screen updating is restored here so that an error does not leave Excel
                    // without redrawing.
                    XlCall.Excel(XlCall.xlcEcho, true);
                }
                // This line runs after both the normal path and the catch, so screen updating is
                // always switched back on.
                XlCall.Excel(XlCall.xlcEcho, true);
            });
        }
    }
}
