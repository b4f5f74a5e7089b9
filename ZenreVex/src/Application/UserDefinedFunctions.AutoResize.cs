/*
 * Implements an Excel worksheet function that fetches OpenAPI data, shapes it into a 2-D array
 * with an optional header row, and resizes the caller's array formula when its cell count does not
 * match the result. Results are cached in _getPreviousResults under a key built from the calling
 * cell's column, row and sheet. The queued formula rewrite makes Excel recalculate, and that
 * recalculation reuses the cached data instead of requesting again. While a long formula is being
 * rebuilt piece by piece, the "xxx" marker in the fields argument makes the function return
 * placeholder text.
 */
using ExcelDna.Integration;
using Microsoft.Practices.Unity;
using OpenApiClientLib.Application;
using ZenreVex.Application.RTDServer;
using ZenreVex.Utilities;
using static ZenreVex.Utilities.Constants;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ZenreVex.Application
{
    public partial class UserDefinedFunctions
    {
        [ExcelFunction(Name = "OpenAPIGetAutoResize", Category = "OpenAPI Utility", Description = "Perform a GET request to the OpenAPI and automatically " +
        "create an array formula on the sheet with the correct dimensions corresponding to the returned data.", HelpTopic = "https://www.developer.renmebex/excel/user-guide/function-documentation")]
        public static object OpenApiGetAutoResize(
            [ExcelArgument(Name = "Request", Description = "is a string containing the path to the OpenAPI endpoint including query string parameters.")] string uri,
            [ExcelArgument(Name = "Fields", Description = "is a list of field names to be returned into the Excel spreadsheet.")] string fields, [ExcelArgument(Name = "Headers", Description = "is a boolean to include a header row with names of every field")] bool includeHeaders)
        {
            // An empty or null uri returns before any Excel call, so no cache key is ever built
            // for it.
            if (string.IsNullOrEmpty(uri)) return EmptyUriResponse;
            ExcelReference caller = null;
            try
            {
                // The "xxx" marker only exists while the queued macro is still substituting
                // formula pieces, so returning text here avoids a request for a half-built
                // formula.
                if (fields.Contains("xxx"))
                {
                    return "Resizing Array";
                }
                if (CheckIfFunctionInEditMode())
                {
                    return string.Empty;
                }
                if (!IsUserLoggedIn())
                {
                    return Messages.UnAuthorized;
                }
                // Falls back to a single-cell reference when xlfCaller does not return a
                // reference, so the cache key can still be built.
                caller = (ExcelDna.Integration.XlCall.Excel(ExcelDna.Integration.XlCall.xlfCaller)
                                    as ExcelReference ?? new ExcelReference(1, 1, 1, 1, string.Empty));
                var handler = DIEngine.Container.Resolve<ExcelSubscriptionHandler>();
                var headers = handler.GetHeaders(fields);
                // More than 20 fields is rejected before any request is made.
                if (headers.Length > 20)
                {
                    _logger.Log(LogLevel.Information, $"Maximum field count can not exceed more than 20 for endpoint {uri}");
                    return MaximumColumnError;
                }

                object getResult = null;
                // For a caller at column 2, row 5 the key starts "2|5|" followed by the sheet id;
                // the queued macro and the error path below build the same key.
                var keyForGetRequest = $"{caller.ColumnFirst}|{caller.RowFirst}|{caller.SheetId}";

                // TryRemove consumes any cached result, so only the single recalculation that
                // follows a resize reuses it; otherwise a fresh request is made.
                _getPreviousResults.TryRemove(keyForGetRequest, out getResult);

                if (getResult == null)
                {
                    getResult = OpenApiGet(uri, fields, true);
                }
                var result = getResult as object[,];
                var lastRowIsEmpty = true;
                // A string result is a message from OpenApiGet and is shown in the cell as is.
                if (result == null && getResult is string) return getResult;
                if (result == null || result.GetLength(0) == 0 || headers.Length == 0)
                {
                    if (headers.Length == 0)
                    {
                        _logger.Log(LogLevel.Information, $"No columns found to show the result for endpoint {uri}");
                    }
                    return NoContentMessage;
                }
                // If any cell in the last data row has text, one extra row is allocated so that no
                // data row is lost when the header row is prepended.
                for (var j = 0; j < result.GetLength(1); j++)
                {
                    if (!string.IsNullOrEmpty(Convert.ToString(result[result.GetLength(0) - 1, j])))
                        lastRowIsEmpty = false;
                }

                // Example: a 5x3 result with a filled last row gives 6 rows with headers and 5
                // without; with an empty last row it gives 5 and 4, dropping that trailing empty
                // row.
                var rowLength = lastRowIsEmpty ? result.GetLength(0) : result.GetLength(0) + 1;
                if (!includeHeaders)
                {
                    rowLength--;
                }
                var resultWithHeaders = new object[rowLength, result.GetLength(1)];
                for (int i = 0; i < resultWithHeaders.GetLength(0); i++)
                {
                    for (int j = 0; j < resultWithHeaders.GetLength(1); j++)
                    {
                        if (i == 0 & includeHeaders)
                        {
                            // Columns beyond the header count get empty strings in the header row.
                            resultWithHeaders[i, j] = j < headers.Count() ? headers[j] : string.Empty;
                        }
                        else if (!includeHeaders)
                        {
                            resultWithHeaders[i, j] = result[i, j];
                        }
                        else
                        {
                            // Data shifts down one row because row 0 holds the headers.
                            resultWithHeaders[i, j] = result[i - 1, j];
                        }                        
                    }
                }
                var range = caller.ConvertExcelReferenceToRange2();                
                // Only cell counts are compared, not shape; a matching count skips the resize.
                if (range.Count != resultWithHeaders.GetLength(0) * resultWithHeaders.GetLength(1))
                {
                    // The sheet cannot be edited during a worksheet function call, so the resize
                    // is queued to run as a macro after calculation.
                    ExcelAsyncUtil.QueueAsMacro(() =>
                    {
                        try
                        {
                            // The existing formula text is read before the range is cleared, so it
                            // can be rewritten over the new area.
                            var focusFunction = range.HasArray ? range.FormulaArray : range.Formula;
                            if (range.HasArray && (range.Count == resultWithHeaders.GetLength(0) * resultWithHeaders.GetLength(1)))
                            {

                            }
                            else
                            {
                                if (range.HasArray)
                                {
                                    range.CurrentArray.Clear();
                                }
                                if (!range.HasArray || (range.HasArray && range.Count < resultWithHeaders.GetLength(0) * resultWithHeaders.GetLength(1)))
                                {
                                    if (range.HasArray)
                                    {
                                        range.CurrentArray.Clear();
                                    }
                                    // The target spans from the caller's top-left cell by rows-1
                                    // and columns-1; for example, a 6x3 result starting at A1
                                    // gives A1:C6.
                                    var baseCell = range.Worksheet.Range[range.Cells[1, 1], range.Cells[1, 1].Offset[resultWithHeaders.GetLength(0) - 1, resultWithHeaders.GetLength(1) - 1]];
                                    const string parameter = "\"xxx\"";
                                    // Range.FormulaArray accepts at most 255 characters. Longer
                                    // formulas are therefore first set with a short placeholder
                                    // and then expanded through repeated Replace calls.
                                    if (focusFunction is string && ((string)focusFunction).Length > 255)
                                    {
                                        // Finds the first `,"` in the formula text with
                                        // "CONCATENATE(" removed; that index is then used to cut
                                        // the original text.
                                        var functionPart = ((string)focusFunction).Replace("CONCATENATE(", "").IndexOf(",\"",
                                        StringComparison.Ordinal);
                                        // Keeps the formula up to and including that comma, then
                                        // appends CONCATENATE("xxx"), the headers flag and a
                                        // closing parenthesis.
                                        var updatedResult = ((string)focusFunction).Substring(0, functionPart + 1) + $"CONCATENATE({parameter}),{includeHeaders})";
                                        baseCell.FormulaArray = updatedResult;
                                        var concatenatePart = string.Empty;
                                        // The field text after the cut is taken either to the end
                                        // or up to the last `",`, depending on whether the formula
                                        // already used CONCATENATE.
                                        if (((string)focusFunction).Contains("CONCATENATE("))
                                        {
                                            concatenatePart = ((string)focusFunction).Substring(functionPart + 1, ((string)focusFunction).Length - functionPart - 1);
                                        }
                                        else
                                        {
                                            concatenatePart = ((string)focusFunction).Substring(functionPart + 1, ((string)focusFunction).LastIndexOf("\",", System.StringComparison.Ordinal) - functionPart - 1);
                                        }
                                        // The field text is put back in place of the marker, and
                                        // the arguments of each CONCATENATE group are split on
                                        // `","` into separate quoted pieces.
                                        foreach (Match subResult in Regex.Matches(updatedResult.Replace(parameter, concatenatePart), @"CONCATENATE\((.*?)\)"))
                                        {
                                            var strings = subResult.Groups[1].Value.Replace(",\"\"", string.Empty)
                                                .Split(new[] { "\",\"" }, StringSplitOptions.RemoveEmptyEntries);
                                            for (var i = 0; i < strings.Length; i++)
                                            {
                                                if (!string.IsNullOrEmpty(strings[i]))
                                                {
                                                    var subJoin = strings[i].Replace("CONCATENATE(", "").Replace(")", "");
                                                    // Each piece is wrapped in quotes so it forms a
                                                    // valid string argument once inserted.
                                                    if (subJoin[0] != '"')
                                                    {
                                                        subJoin = "\"" + subJoin;
                                                    }
                                                    if (subJoin[subJoin.Length - 1] != '"')
                                                    {
                                                        subJoin = subJoin + "\"";
                                                    }
                                                    if (subJoin[subJoin.Length - 1] != '"')
                                                    {
                                                        subJoin = subJoin + "\"";
                                                    }
                                                    // Every piece but the last is followed by the
                                                    // marker, so the next Replace has a place to insert
                                                    // into; the last piece leaves no marker, which ends
                                                    // the rebuild.
                                                    if (i + 1 != strings.Length)
                                                    {
                                                        subJoin = subJoin + ',' + parameter;
                                                    }
                                                    // The cache is refilled before each Replace because
                                                    // each edit triggers a recalculation that consumes
                                                    // the entry.
                                                    _getPreviousResults.TryAdd(keyForGetRequest, getResult);
                                                    baseCell.Replace(parameter, subJoin);                                                
                                                }
                                            }
                                        }
                                        // Returning here skips the short-formula branch, but the
                                        // finally block still clears the cache entry.
                                        return;
                                    }
                                    else
                                    {
                                        _getPreviousResults.TryAdd(keyForGetRequest, getResult);
                                        // Writing the same formula over the larger range re-enters
                                        // this function, which then picks up the cached result.
                                        baseCell.FormulaArray = focusFunction as string;
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Failures inside the macro are only logged, and the cell keeps
                            // whatever formula it had.
                            _logger.Log(LogLevel.Error, $"Auto Resize formula cant be set due to exception {ex.Message}");
                        }
                        finally
                        {
                            // Clears any entry that no recalculation consumed, so stale data is
                            // not reused later.
                            object outValue = null;
                            _getPreviousResults.TryRemove(keyForGetRequest, out outValue);
                        }
                    });
                }
                // Date formatting is applied to the array that is returned to Excel.
                FormatDateInResult(resultWithHeaders);
                return resultWithHeaders;
            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.Error, $"Response cant be fetched due to exception {ex.Message}", ex);
            }
            // caller is set only after the early checks, so a cache cleanup is attempted only when
            // an exception came after the caller was resolved.
            if(caller != null)
            {
                object outValue = null;
                var keyForGetRequest = $"{caller.ColumnFirst}|{caller.RowFirst}|{caller.SheetId}";
                _getPreviousResults.TryRemove(keyForGetRequest, out outValue);
            }
            return "Response can't be fetched";
        }
    }
}
