/*
 * Provides Excel worksheet functions that fetch data through the API client and spill it into the
 * calling cells. A static constructor and Initialize resolve shared services from the DI
 * container, and the account-list function uses them to build a header row followed by data rows.
 * When the caller's range is the wrong size, a queued macro rewrites the formula as an array over
 * the right block. It also parks the fetched data in a static cache keyed by the caller's cell, so
 * the recalculation that follows reuses that data instead of fetching again. Failure paths log the
 * error and drop that cache entry.
 */
using System;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using OpenApiClientLib.Application;
using ZenreVex.Utilities;
using Microsoft.Practices.Unity;
using System.Collections.Concurrent;
using OpenApiClientLib.Contract;
using Newtonsoft.Json.Linq;
using OpenApiSecurityLib.Services;
using Microsoft.Office.Interop.Excel;
using System.Runtime.InteropServices;

namespace ZenreVex.Application
{
    [ComVisible(true)]
    public partial class UserDefinedFunctions
    {
        private static ILogger _logger;

        private const string MaximumColumnError = "Maximum field count can not exceed more than 20";

        private const string EmptyUriResponse = "Uri is invalid. It is empty. Please enter valid Uri";

        private const string HelpUrl = "https://docs.trader.example/excel/user-guide/function-documentation";

        private static ApiClient _apiClient;

        private static bool _refreshingSheetThroughFormula = false;

        private const string NoColumLog = "No columns found to show the result";

        private static ITokenStorageService _tokenStorageService;

        /// <summary>
        /// Holds fetched arrays keyed "column|row|sheetId" of the calling cell. The resize macro
        /// fills it and the next evaluation removes the entry, so each entry serves a single
        /// recalculation.
        /// </summary>
        private static ConcurrentDictionary<string, object> _getPreviousResults;

        private static ConcurrentDictionary<ExcelReference, string> _excelReferenceList = new ConcurrentDictionary<ExcelReference, string>();

        private const string GeneralNumberFormat = "General";

        private const string AnyNumberFormat = "@";

        private const string NoContentMessage = "No Content Found";

        /// <summary>
        /// Runs once before first use, so the logger and the cache exist even if Initialize is
        /// never called or fails early.
        /// </summary>
        static UserDefinedFunctions()
        {
            _logger = DIEngine.Container.Resolve<ILogger>();
            _getPreviousResults = new ConcurrentDictionary<string, object>();
        }

        /// <summary>
        /// True while Excel's function wizard is evaluating the formula, which lets callers skip
        /// network calls while arguments are being edited.
        /// </summary>
        private static bool CheckIfFunctionInEditMode()
        {
            if (ExcelDnaUtil.IsInFunctionWizard())
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Does a case-insensitive substring match after trimming, so any path containing the chart
        /// subscription segment counts as restricted, with or without a query string.
        /// </summary>
        private static bool CheckIfUrlRestricted(string uri)
        {
            uri = uri.Trim();

            if (uri.ToLowerInvariant().Contains("charts/v1/charts/subscriptions"))
            {
                return true;
            }
            return false;

        }

        /// <summary>
        /// Re-resolves the logger, API client and token store and clears the caller-reference map.
        /// If a resolution throws, it logs and returns false, and fields resolved before the
        /// failure stay set.
        /// </summary>
        internal static bool Initialize()
        {
            try
            {
                _excelReferenceList.Clear();
                _logger = DIEngine.Container.Resolve<ILogger>();
                _apiClient = DIEngine.Container.Resolve<ApiClient>();
                _logger.Log(LogLevel.Information, "Initializing UDF");
                _tokenStorageService = DIEngine.Container.Resolve<ITokenStorageService>();
                _logger.Log(LogLevel.Information, "UDF initialized..");
                return true;
            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.Exception, ex);
            }

            return false;
        }

        [ExcelFunction(Name = "OpenAPIGetAccountList", Category = "OpenAPI Utility", Description = "Return account information for all accounts under the provided ClientKey. This includes the AccountId, Key, GroupName, GroupKey, and the corresponding ClientId and Key. If no ClientKey is provided, all accounts under the logged-in user are returned.", HelpTopic = HelpUrl)]
        public static object OpenApiGetAccountList([ExcelArgument(Name = "ClientKey", Description = "is a string containing the ClientKey for which to return all accounts. [optional]")] string clientKey)
        {
            ExcelReference excelReference = null;

            try
            {
                // Returning an empty string keeps the wizard preview from triggering a fetch.
                if (CheckIfFunctionInEditMode())
                {
                    return string.Empty;
                }

                if (!IsUserLoggedIn())
                {
                    return Constants.Messages.UnAuthorized;
                }
                // Falls back to a 1x1 reference when the caller is not a cell, so the cache key
                // and the range conversion still have a reference to work with.
                excelReference = XlCall.Excel(XlCall.xlfCaller) as ExcelReference ?? new ExcelReference(1, 1, 1, 1, "");
                var excelSubscriptionHandler = DIEngine.Container.Resolve<RTDServer.ExcelSubscriptionHandler>();

                var fields = "AccountId,AccountKey,AccountGroupName,AccountGroupKey,ClientId,ClientKey";

                // Define headers
                var headers = excelSubscriptionHandler.GetHeaders(fields);

                // An empty or null key means the logged-in client's own accounts.
                if (string.IsNullOrEmpty(clientKey))
                {
                    clientKey = _apiClient.ClientContext.ClientKey;
                }

                var uri = string.Format("port/v1/accounts?ClientKey={0}&IncludeSubAccounts=true", clientKey);

                //Try to get the old value stored from previous calculate refresh
                object previousResult = null;

                var keyForGetRequest = $"{excelReference.ColumnFirst}|{excelReference.RowFirst}|{excelReference.SheetId}";

                // Uses TryRemove rather than a lookup, so a cached array is used exactly once and
                // later recalculations fetch fresh data.
                _getPreviousResults.TryRemove(keyForGetRequest, out previousResult);

                var dataFromRenmebex = previousResult as object[,];

                if (previousResult == null)
                {
                    // If OpenApiGet returns anything other than a 2-D array, the cast yields null
                    // and the GetLength call below throws, which ends in the catch's generic
                    // message.
                    dataFromRenmebex = OpenApiGet(uri, fields, true) as object[,];
                }

                // A last row with no non-empty string cell is treated as blank filler, so the row
                // count stays the same and the header displaces it. Otherwise one row is added.
                // For example, 4x6 data with a blank last row gives a header plus 3 data rows, and
                // with a filled last row a header plus 4.
                bool hasSummary = true;
                for (int i = 0; i < dataFromRenmebex.GetLength(1); i++)
                {
                    if (!string.IsNullOrEmpty(dataFromRenmebex[dataFromRenmebex.GetLength(0) - 1, i] as string))
                    {
                        hasSummary = false;
                    }
                }
                var actualCells = hasSummary ? dataFromRenmebex.GetLength(0) : dataFromRenmebex.GetLength(0) + 1;
                object[,] resultWithHeaders = new object[actualCells, dataFromRenmebex.GetLength(1)];


                for (int i = 0; i < resultWithHeaders.GetLength(0); i++)
                {
                    for (int j = 0; j < resultWithHeaders.GetLength(1); j++)
                    {
                        if (i == 0)
                        {
                            // Assumes headers has at least as many entries as the data has
                            // columns.
                            resultWithHeaders[i, j] = headers[j];
                        }
                        else
                        {
                            resultWithHeaders[i, j] = dataFromRenmebex[i - 1, j];
                        }
                    }
                }

                var range = ExcelUtilities.ConvertExcelReferenceToRange2(excelReference);

                // A size mismatch triggers the resize, for example a single cell holding a 5x6
                // result (1 cell versus 30).
                if (range.Count != resultWithHeaders.GetLength(0) * resultWithHeaders.GetLength(1))
                {
                    // Worksheet edits cannot be made inside a UDF call, so the change is queued to
                    // run as a macro after calculation.
                    ExcelAsyncUtil.QueueAsMacro(() =>
                    {
                        try
                        {
                            // Captures the formula text before anything is cleared, so it can be
                            // written back over the new block.
                            dynamic values = range.HasArray ? range.FormulaArray : range.Formula;

                            // The macro runs later, so the size is checked again in case the range
                            // already matches by then.
                            if (range.HasArray && range.Count == resultWithHeaders.GetLength(0) * resultWithHeaders.GetLength(1))
                            {
                                return;
                            }

                            if (!range.HasArray || (range.HasArray && range.Count != resultWithHeaders.GetLength(0) * resultWithHeaders.GetLength(1)))
                            {
                                if (range.HasArray)
                                {
                                    // An existing array of another size has to be removed whole
                                    // before a new array formula can overlap it.
                                    range.CurrentArray.Clear();
                                }

                                // Offsetting the top-left cell by rows-1 and columns-1 gives the
                                // bottom-right corner, for example an offset of (4,5) for a 5x6
                                // result.
                                dynamic bottomCell = range.Cells[1, 1].Offset[resultWithHeaders.GetLength(0) - 1, resultWithHeaders.GetLength(1) - 1];
                                dynamic formulaArray = range.Worksheet.Range[range.Cells[1, 1], bottomCell];

                                // Stored before the write because entering the array formula
                                // recalculates it, and that evaluation then picks this entry up at
                                // the TryRemove above.
                                _getPreviousResults.TryAdd(keyForGetRequest, dataFromRenmebex);
                                formulaArray.FormulaArray = values;
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.Log(LogLevel.Exception, $"Account List formula cant be set due to exception {ex.Message}");
                            object removedResult = null;
                            // Drops the cached array so a failed resize does not leave data behind
                            // for a later, unrelated evaluation.
                            _getPreviousResults.TryRemove(keyForGetRequest, out removedResult);
                        }

                    });

                }
                // Until the resize macro runs, Excel shows only as much of this array as fits the
                // caller's range.
                return resultWithHeaders;

            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.Exception, $"Account List cant be fetched due to exception {ex.Message}");

                if (excelReference != null)
                {
                    object previousResult = null;
                    var keyForGetRequest = $"{excelReference.ColumnFirst}|{excelReference.RowFirst}|{excelReference.SheetId}";
                    // Uses the same key as above and clears any entry the macro may have stored,
                    // so the next call fetches fresh data.
                    _getPreviousResults.TryRemove(keyForGetRequest, out previousResult);
                }
            }

            return "Account List can't be fetched";
        }
    }
}
