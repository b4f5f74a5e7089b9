/*
 * Exposes Excel worksheet functions that send GET, PATCH, PUT, POST and DELETE requests through
 * the shared _apiClient and turn the replies into cell values. It also provides helpers that
 * report account identifiers and force recalculation. Each request function runs the same gate in
 * the same order: empty uri, then edit mode, then restricted uri for writes, then login, before
 * blocking on the HTTP task. OpenApiSubscribe ties a live subscription to the calling cell and
 * replaces any earlier subscription at the same address. When the subscription is created,
 * SetUpRTD queues macros that write the cached table beside the cell. The static flag
 * _refreshingSheetThroughFormula and the _getPreviousResults map carry state between a function
 * call and the macros it queues.
 */
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using Microsoft.Practices.Unity;
using Newtonsoft.Json.Linq;
using OpenApiClientLib.Application;
using OpenApiClientLib.Contract;
using OpenApiClientLib.Models.Dynamic;
using OpenApiClientLib.ServiceProxy;
using ZenreVex;
using ZenreVex.Application.Contracts;
using ZenreVex.Utilities;
using static ZenreVex.Utilities.Constants;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace ZenreVex.Application
{
    public partial class UserDefinedFunctions
    {
        /// <summary>
        /// Walks every cell of the 2-D array and replaces each DateTime with its ToString() text in
        /// the current culture's format, leaving all other values untouched. Example: in a 3x2
        /// array holding one DateTime at [1,0], only that cell becomes a string and the other five
        /// keep their types. SetUpRTD calls this before writing the array to the sheet.
        /// </summary>
        private static void FormatDateInResult(object[,] resultWithHeaders)
        {

            for (int row = 0; row < resultWithHeaders.GetLength(0); row++)
            {
                for (int col = 0; col < resultWithHeaders.GetLength(1); col++)
                {
                    if (resultWithHeaders[row, col] is DateTime)
                    {
                        // The change is made in place, so the caller's own array is converted.
                        // SetUpRTD then caches this same converted array in RefIdToHeaderMapping,
                        // so the cache holds date text rather than DateTime values.
                        resultWithHeaders[row, col] = (resultWithHeaders[row, col].ToString());
                    }

                }
            }
        }

        #region Utility Methods

        /// <summary>
        /// Refresh all OpenAPI formulas everywhere in the workbook, all sheets. This can be very slow in heavily used workbooks because there is time associated with re-executing each formula.
        /// </summary>
        [ExcelFunction(Name = "OpenAPIRefreshFormula", Category = "OpenAPI Utility", Description = "Recalculate all sheets and reload OpenAPI formulas. If this workbook contains many OpenAPI formulas, this can take considerable time to refresh", HelpTopic = "https://www.developer.example/excel/user-guide/function-documentation")]
        public static bool OpenAPIRefreshFormula()
        {
            // While a formula is being edited, the function returns true without queuing anything,
            // so typing the formula does not start a full recalculation.
            if (CheckIfFunctionInEditMode())
                return true;
            // When the flag is already raised, a refresh is under way and this call only returns
            // true. This matters because CalculateFull re-evaluates this same formula, and without
            // the check that evaluation would queue yet another full refresh.
            if (!_refreshingSheetThroughFormula)
            {
                _logger.Log(LogLevel.Information, "Refreshing all formulas.");
                // The recalculation runs later in a macro context through QueueAsMacro, where
                // Excel accepts the COM calls below; the function itself returns before the
                // refresh happens.
                ExcelAsyncUtil.QueueAsMacro(() =>
                {
                    try
                    {
                        // The flag is raised before CalculateFull so that every formula
                        // re-evaluated during the recalculation, including this one, sees it set
                        // and skips queuing.
                        _refreshingSheetThroughFormula = true;
                        if (DIEngine.Container != null)
                        {
                            // The subscription handler is resolved only when the container exists,
                            // and its buffer is cleared before the full recalculation starts.
                            var subsscriptionHandler = DIEngine.Container.Resolve<ISubscriptionDataHandler>();
                            subsscriptionHandler?.ClearBuffer();
                        }
                        (ExcelDnaUtil.Application as Microsoft.Office.Interop.Excel.Application).CalculateFull();
                        _logger.Log(LogLevel.Information, "Refreshed formula completed.");
                    }
                    catch (Exception ex)
                    {
                        _logger.Log(LogLevel.Error, "Exception occurred while executing refresh formula", ex);
                    }
                    finally
                    {
                        // Lowering the flag in finally keeps it from staying raised after a failed
                        // recalculation; otherwise every later refresh call would be skipped.
                        _refreshingSheetThroughFormula = false;
                    }
                });
            }
            // Returns true in all cases: when a refresh was queued, skipped for edit mode, or
            // skipped because one was already running.
            return true;
        }

        /// <summary>
        /// Refresh all OpenAPI formulas in current visible sheet. This can be slow in heavily used sheets because there is time associated with re-executing each formula.
        /// </summary>
        [ExcelFunction(Name = "OpenAPIRefreshCurrentSheetFormula", Category = "OpenAPI Utility", Description = "Recalculate current sheet and reload OpenAPI formulas. If current worksheet contains many OpenAPI formulas, this can take considerable time to refresh", HelpTopic = "https://www.developer.example/excel/user-guide/function-documentation")]
        public static bool OpenApiRefreshCurrentSheetFormula()
        {
            // Same edit-mode gate as the workbook refresh: nothing is queued while the formula is
            // being typed.
            if (CheckIfFunctionInEditMode())
                return true;
            if (!_refreshingSheetThroughFormula)
            {
                _logger.Log(LogLevel.Information, "Refreshing all formulas of current worksheet.");
                var currentApplication = ExcelDnaUtil.Application as Microsoft.Office.Interop.Excel.Application;
                // The sheet is captured now. The sheet recalculated is the one active at call
                // time, even if the user switches sheets before the macro runs. An active sheet
                // that is no worksheet throws here, before the flag is raised.
                Worksheet currentSheet = currentApplication.ActiveWorkbook.ActiveSheet;
                // Unlike the workbook refresh, the flag is raised at call time rather than inside
                // the macro. Repeated calls made before the macro runs are therefore skipped, and
                // only the macro's finally lowers the flag again.
                _refreshingSheetThroughFormula = true;
                ExcelAsyncUtil.QueueAsMacro(() =>
                {
                    try
                    {
                        // Dirty marks every used cell for recalculation, so the following
                        // Calculate re-evaluates all of them, including formulas whose inputs have
                        // not changed and which Calculate alone would leave alone.
                        currentSheet.UsedRange.Dirty();
                        currentSheet.Calculate();
                        _logger.Log(LogLevel.Information, "Refreshed current worksheet formula completed.");
                    }
                    catch (Exception ex)
                    {
                        _logger.Log(LogLevel.Error, "Exception occurred while executing refresh current worksheet formula", ex);
                    }
                    finally
                    {
                        _refreshingSheetThroughFormula = false;
                    }
                });
            }
            return true;
        }

        /// <summary>
        /// Returns the ClientKey of the current account. Users should never have to work with individual identifiers, ClientKeys, AccountKeys - and only refer in formulas to the current user/account
        /// </summary>
        [ExcelFunction(Name = "OpenAPIGetClientKey", Category = "OpenAPI Utility", Description = "Return the ClientKey for the logged-in user", HelpTopic = "https://www.developer.example/excel/user-guide/function-documentation")]
        public static string OpenApiGetClientKey()
        {
            // In edit mode the result is empty text; when no user is logged in, the
            // Messages.UnAuthorized text is shown in the cell instead of an Excel error value.
            if (CheckIfFunctionInEditMode())
                return string.Empty;
            if (IsUserLoggedIn())
                return _apiClient.PortfolioService.GetClientKey();
            return Messages.UnAuthorized;
        }
        /// <summary>
        /// Returns the current account AccountKey.
        /// </summary>
        [ExcelFunction(Name = "OpenAPIGetAccountKey", Category = "OpenAPI Utility",
            Description = "Return the default AccountKey of the provided AccountId. If no AccountId is provided, the default AccountKey of the logged-in user is returned. Note that multipe accounts can exist under a single user. See OpenAPIGetAccountList().",
            HelpTopic = "https://www.developer.example/excel/user-guide/function-documentation")]
        public static string OpenApiGetAccountKey(
            [ExcelArgument(Name = "AccountId", Description = "is a string containing the AccountId for which to return the AccountKey. [optional].")]
            string accountId)
        {
            if (CheckIfFunctionInEditMode())
                return string.Empty;
            if (IsUserLoggedIn())
            {
                // A null, empty or whitespace-only AccountId falls back to the default account
                // key; any other value is looked up as given.
                if (string.IsNullOrWhiteSpace(accountId))
                    return _apiClient.PortfolioService.GetDefaultAccountKey();
                return _apiClient.PortfolioService.GetAccountKeyFromId(accountId);
            }

            return Messages.UnAuthorized;
        }

        /// <summary>
        /// Returns the ContextId of the current session. Users should never have to work with individual identifiers, ClientKeys, AccountKeys - and only refer in formulas to the current user/account
        /// </summary>
        [ExcelFunction(Name = "OpenAPIGetContextId", Category = "OpenAPI Utility", Description = "Return the ContextId of current session", HelpTopic = "https://www.developer.example/excel/user-guide/function-documentation")]
        public static string OpenApiGetContextId()
        {
            if (CheckIfFunctionInEditMode())
                return string.Empty;
            // Shares the gate used by the other identifier helpers: empty text in edit mode, the
            // unauthorized message when logged out.
            if (IsUserLoggedIn())
                return _apiClient.ClientContext.ContextId;
            return Messages.UnAuthorized;
        }

        /// <summary>
        /// Every function here calls this on each evaluation, so the login state is queried from
        /// the portfolio service each time rather than held in this class.
        /// </summary>
        internal static bool IsUserLoggedIn()
        {
            return _apiClient.PortfolioService.IsUserLoggedIn();
        }

        #endregion

        #region Core Methods

        /// <summary>
        /// Execute a GET request to an OpenAPI endpoint. Example: to get the available AccountKeys of the current user, execute the call OpenAPIGet("port/v1/accounts?$top=10000")
        /// </summary>
        [ExcelFunction(Name = "OpenAPIGet", Category = "OpenAPI Generic", Description = "Send a GET request to the OpenAPI.", HelpTopic = "https://www.developer.example/excel/user-guide/function-documentation")]
        public static object OpenApiGet(
            [ExcelArgument(Name = "Request", Description = "is a string containing the path to the OpenAPI endpoint including query string parameters.")]
            string uri,
            [ExcelArgument(Name = "Fields", Description = "is a list of field names to be returned.")]
            string fields)
        {
            // The worksheet-facing overload always passes includeEmptyRow as false;
            // OpenApiGetAsync does the same.
            return OpenApiGet(uri, fields, false);
        }
        /// <summary>
        /// Shared GET path. It blocks on the HTTP task and converts a successful reply into the
        /// cell's return value through ExcelHttpService.GetObjectResponse. Every failure comes back
        /// as text rather than an exception.
        /// </summary>
        private static object OpenApiGet(
           string uri,
           string fields,
            bool includeEmptyRow)
        {
            // The empty-uri check comes before the edit-mode check, so EmptyUriResponse is shown
            // even while the formula is being edited.
            if (string.IsNullOrEmpty(uri))
                return EmptyUriResponse;
            if (CheckIfFunctionInEditMode())
                return string.Empty;
            if (IsUserLoggedIn())
            {
                HttpResponseMessage response;
                try
                {
                    // .Result blocks the calling thread until the reply arrives. Exceptions raised
                    // inside the task arrive wrapped in AggregateException and fall to the general
                    // catch as Messages.ServerError. Only an ArgumentNullException thrown directly
                    // by Get reaches the first catch, which returns its message.
                    response = _apiClient.ExcelHttpService.Get(uri).Result;
                }
                catch (ArgumentNullException argumentNull)
                {
                    return argumentNull.Message;
                }
                catch (Exception)
                {
                    // In this GET path, transport failures are mapped to Messages.ServerError
                    // without being logged.
                    return Messages.ServerError;
                }
                try
                {
                    // Only a success status is converted into cell data; any other status is
                    // turned into text by ParseErrorMessage.
                    if (response.IsSuccessStatusCode)
                    {
                        Stopwatch s = new Stopwatch();
                        s.Start();
                        // The stopwatch measures only the conversion of the response into cell
                        // data, not the network call, and the time is logged at Debug level.
                        var result = ExcelHttpService.GetObjectResponse(response, fields, uri, includeEmptyRow);
                        s.Stop();
                        var elapsedMs = s.ElapsedMilliseconds;
                        _logger.Log(LogLevel.Debug, $" Total {elapsedMs} Milliseconds taken to prepare the data received from:{uri}");
                        return result;
                    }
                    else
                    {
                        return response.ParseErrorMessage();
                    }
                }
                catch (Exception ex)
                {
                    _logger.Log(LogLevel.Error, ex);
                    // An exception thrown while parsing is logged and replaced by a fixed message
                    // in the cell.
                    return "Get Request failed check logs for more details";
                }
            }
            return Messages.UnAuthorized;
        }
        /// <summary>
        /// Execute a GET request to an OpenAPI endpoint. Example: to get the available AccountKeys of the current user, execute the call OpenAPIGet("port/v1/accounts?$top=10000")
        /// </summary>
        [ExcelFunction(Name = "OpenAPIGetAsync", Category = "OpenAPI Generic", Description = "Generic function for sending aync get request to OpenApi, should not be used in VBA", IsThreadSafe = true)]
        public static object OpenApiGetAsync(
            [ExcelArgument(Name = "Request", Description = "is a string containing the path to the OpenAPI endpoint including query string parameters.")]
            string uri,
            [ExcelArgument(Name = "Fields", Description = "is a list of field names to be returned.")]
            string fields)
        {
            
            // Runs the same blocking GET path as OpenAPIGet. IsThreadSafe lets Excel call it from
            // several calculation threads at once.
            return OpenApiGet(uri, fields, false);
        }

        /// <summary>
        /// Execute a PATCH request to the OpenAPI. OpenAPI may return an ErrorResponse, which is not by itself a success/fail of the sent request. The ErrorResponse simply should not occur normally. If the returned content can be parsed to an ErrorResponse the ErrorCode and Message of the ErrorResponse is returned in place of the normal Status code - Success/Fail.
        /// </summary>
        [ExcelFunction(Name = "OpenAPIPatch", Category = "OpenAPI Generic", Description = "Send a PATCH request to the OpenAPI.", HelpTopic = "https://www.developer.example/excel/user-guide/function-documentation")]
        public static object OpenApiPatch(
            [ExcelArgument(Name = "Request", Description = "is a string containing the path to the OpenAPI endpoint including query string parameters.")]
            string uri,
            [ExcelArgument(Name = "Body", Description = "is a string containing a JSON object that is sent as the body of the request.")]
            string body)
        {
            // The PATCH gate runs in order: empty uri, edit mode, restricted uri, login. Because
            // the restriction check comes before the login check, a restricted uri is reported
            // even when the user is logged out.
            if (string.IsNullOrEmpty(uri))
                return EmptyUriResponse;
            if (CheckIfFunctionInEditMode())
                return string.Empty;
            if (CheckIfUrlRestricted(uri))
                return $"Uri: {uri} is Restricted, Please contact support for more details";
            if (IsUserLoggedIn())
            {
                HttpResponseMessage response;
                try
                {
                    // The body text goes through StringExtensions.KeyValueToJson before it is
                    // sent. Task faults are unwrapped the same way as in the GET path, but here
                    // the general exception is logged.
                    response = _apiClient.ExcelHttpService.Patch(uri, StringExtensions.KeyValueToJson(body)).Result;
                }
                catch (ArgumentNullException argumentNull)
                {
                    return argumentNull.Message;
                }
                catch (Exception ex)
                {
                    _logger.Log(LogLevel.Error, ex);
                    return Messages.ServerError;
                }
                try
                {
                    if (response.IsSuccessStatusCode)
                    {
                        if (response.Content != null)
                        {
                            string responseText = response.Content.ReadAsStringAsync().Result;
                            // xlfCaller yields an ExcelReference only when the function is
                            // evaluated from a worksheet cell; from other callers the text is
                            // returned directly. In the cell case, the reference and response text
                            // are first handed to ExcelUtilities.RemoveFormulaFromCell, and both
                            // branches then return the same responseText.
                            ExcelReference excelReference = XlCall.Excel(XlCall.xlfCaller) as ExcelReference;
                            if (excelReference != null)
                                ExcelUtilities.RemoveFormulaFromCell(excelReference, responseText);
                            else
                                return responseText;
                            return responseText;
                        }
                        // A success reply with no content object returns this fixed text rather
                        // than an empty string.
                        return "Patch Request Succeeded";
                    }
                    // A non-success status is turned into text by ParseErrorMessage, the same as
                    // in the GET path.
                    return response.ParseErrorMessage();
                }
                catch (Exception ex)
                {
                    _logger.Log(LogLevel.Error, ex);
                    return "Patch Request failed check logs for more details";
                }
            }
            return Messages.UnAuthorized;
        }

        /// <summary>
        /// Execute a PUT request to the OpenAPI. OpenAPI may return an ErrorResponse, which is not by itself a success/fail of the sent request. The ErrorResponse simply should not occur normally. If the returned content can be parsed to an ErrorResponse the ErrorCode and Message of the ErrorResponse is returned in place of the normal Status code - Success/Fail.
        /// </summary>
        [ExcelFunction(Name = "OpenAPIPut", Category = "OpenAPI Generic", Description = "Send a PUT request to the OpenAPI.", HelpTopic = "https://www.developer.example/excel/user-guide/function-documentation")]
        public static object OpenApiPut(
            [ExcelArgument(Name = "Request", Description = "is a string containing the path to the OpenAPI endpoint including query string parameters.")]
            string uri,
            [ExcelArgument(Name = "Body", Description = "is a string containing a JSON object that is sent as the body of the request.")]
            string body)
        {
            // Same gate order as PATCH: empty uri, edit mode, restricted uri, login.
            if (string.IsNullOrEmpty(uri))
                return EmptyUriResponse;
            if (CheckIfFunctionInEditMode())
                return string.Empty;
            if (CheckIfUrlRestricted(uri))
                return $"Uri: {uri} is Restricted, Please contact support for more details";
            if (IsUserLoggedIn())
            {
                HttpResponseMessage response;
                try
                {
                    // Sends the converted body with PUT; ArgumentNullException and other failures
                    // are mapped as in PATCH.
                    response = _apiClient.ExcelHttpService.Put(uri, StringExtensions.KeyValueToJson(body)).Result;
                }
                catch (ArgumentNullException argumentNull)
                {
                    return argumentNull.Message;
                }
                catch (Exception ex)
                {
                    _logger.Log(LogLevel.Error, ex);
                    return Messages.ServerError;
                }
                try
                {
                    if (response.IsSuccessStatusCode)
                    {
                        if (response.Content != null)
                        {
                            string responseText = response.Content.ReadAsStringAsync().Result;
                            // As in PATCH, a call from a worksheet cell passes the caller
                            // reference and text to RemoveFormulaFromCell; other callers get the
                            // text directly.
                            ExcelReference excelReference = XlCall.Excel(XlCall.xlfCaller) as ExcelReference;
                            if (excelReference != null)
                                ExcelUtilities.RemoveFormulaFromCell(excelReference, responseText);
                            else
                                return responseText;
                            return responseText;
                        }
                        // A success reply with no content object gives this fixed text.
                        return "Put Request Succeeded";
                    }
                    return response.ParseErrorMessage();
                }
                catch (Exception ex)
                {
                    _logger.Log(LogLevel.Error, ex);
                    return "Put Request failed check logs for more details";
                }
            }
            return Messages.UnAuthorized;
        }

        [ExcelFunction(Name = "OpenAPIDelete", Category = "OpenAPI Generic", Description = "Send a DELETE request to the OpenAPI.", HelpTopic = "https://www.developer.example/excel/user-guide/function-documentation")]
        public static object OpenApiDelete(
            [ExcelArgument(Name = "Request", Description = "is a string containing the path to the OpenAPI endpoint including query string parameters.")]
            string uri)
        {
            // Same gate order as the other write requests, but DELETE sends no body.
            if (string.IsNullOrEmpty(uri))
                return EmptyUriResponse;
            if (CheckIfFunctionInEditMode())
                return string.Empty;
            if (CheckIfUrlRestricted(uri))
                return $"Uri: {uri} is Restricted, Please contact support for more details";
            if (IsUserLoggedIn())
            {
                HttpResponseMessage response;
                try
                {
                    response = _apiClient.ExcelHttpService.Delete(uri).Result;
                }
                catch (ArgumentNullException argumentNull)
                {
                    return argumentNull.Message;
                }
                catch (Exception ex)
                {
                    _logger.Log(LogLevel.Error, ex);
                    return Messages.ServerError;
                }
                try
                {
                    if (response.IsSuccessStatusCode)
                    {
                        if (response.Content != null)
                        {
                            string responseText = response.Content.ReadAsStringAsync().Result;
                            // Unlike PUT, PATCH and POST, an empty response text falls through to
                            // the fixed success message, and the calling cell is never passed to
                            // RemoveFormulaFromCell.
                            if (!string.IsNullOrEmpty(responseText))
                                return responseText;
                        }
                        return "Delete Request succeeded";
                    }
                    return response.ParseErrorMessage();
                }
                catch (Exception ex)
                {
                    _logger.Log(LogLevel.Error, ex);
                    return "Delete Request failed check logs for more details";
                }
            }
            return Messages.UnAuthorized;
        }

        /// <summary>
        /// Execute a POST request to the OpenAPI. OpenAPI may return an ErrorResponse, which is not by itself a success/fail of the sent request. The ErrorResponse most often occur when the OpenAPI request/body is invalid. If the returned content can be parsed to an ErrorResponse the ErrorCode and Message of the ErrorResponse is returned in place of the normal Status code - Success/Fail.
        /// </summary>
        [ExcelFunction(Name = "OpenAPIPost", Category = "OpenAPI Generic", Description = "Send a POST request to the OpenAPI.", HelpTopic = "https://www.developer.example/excel/user-guide/function-documentation")]
        public static object OpenApiPost(
            [ExcelArgument(Name = "Request", Description = "is a string containing the path to the OpenAPI endpoint including query string parameters.")]
            string uri,
            [ExcelArgument(Name = "Body", Description = "is a string containing a JSON object that is sent as the body of the request.")]
            string body)
        {
            // Same gate order as the other write requests: empty uri, edit mode, restricted uri,
            // login.
            if (string.IsNullOrEmpty(uri))
                return EmptyUriResponse;
            if (CheckIfFunctionInEditMode())
                return string.Empty;
            if (CheckIfUrlRestricted(uri))
                return $"Uri: {uri} is Restricted, Please contact support for more details";
            if (IsUserLoggedIn())
            {
                HttpResponseMessage response;
                try
                {
                    // The body goes through KeyValueToJson and is sent with POST; failures are
                    // mapped as in PATCH.
                    response = _apiClient.ExcelHttpService.Post(uri, StringExtensions.KeyValueToJson(body)).Result;
                }
                catch (ArgumentNullException argumentNull)
                {
                    return argumentNull.Message;
                }
                catch (Exception ex)
                {
                    _logger.Log(LogLevel.Error, ex);
                    return Messages.ServerError;
                }

                try
                {
                    if (response.IsSuccessStatusCode)
                    {
                        if (response.Content != null)
                        {
                            string responseText = response.Content.ReadAsStringAsync().Result;
                            // A call from a worksheet cell hands the caller reference and text to
                            // RemoveFormulaFromCell; other callers get the text directly.
                            ExcelReference excelReference = XlCall.Excel(XlCall.xlfCaller) as ExcelReference;
                            if (excelReference != null)
                                ExcelUtilities.RemoveFormulaFromCell(excelReference, responseText);
                            else
                                return responseText;
                            return responseText;
                        }
                        // A success reply with no content object gives this fixed text.
                        return "Post Request succeeded";
                    }
                    return response.ParseErrorMessage();
                }
                catch (Exception ex)
                {
                    _logger.Log(LogLevel.Error, ex);
                    return "Post Request failed check logs for more details";
                }
            }
            return Messages.UnAuthorized;
        }

        [ExcelFunction(Name = "OpenAPISubscribe", Category = "OpenAPI Generic", Description = "Set up a subscription to the OpenAPI for live-updating data. This function should only be used in worksheet cells.", HelpTopic = "https://www.developer.example/excel/user-guide/function-documentation")]
        public static object OpenApiSubscribe(
            [ExcelArgument(Name = "Uri", Description = "is a string containing the path to the OpenAPI endpoint without query string parameters.")]
            string uri,
            [ExcelArgument(Name = "Arguments", Description = "is a string containing key:value pairs that are sent as query string parameters.")]
            string arguments,
            [ExcelArgument(Name = "FieldGroups", Description = "is a string containing a list of requested FieldGroups.")]
            string fieldGroups,
            [ExcelArgument(Name = "Fields", Description = "is a list of field names to be returned.")]
            string fields)
        {
            // The whole body sits in one try, so any failure becomes a fixed message. The finally
            // below runs after every return, including the early ones, and removes this cell's
            // entry from _getPreviousResults.
            try
            {
                if (string.IsNullOrEmpty(uri))
                    return EmptyUriResponse;
                if (CheckIfFunctionInEditMode())
                    return string.Empty;
                if (CheckIfUrlRestricted(uri))
                    return $"Uri: {uri} is Restricted, Please contact support for more details";
                if (!IsUserLoggedIn())
                    return Messages.UnAuthorized;
                var excelSubscriptionHandler = DIEngine.Container.Resolve<ISubscriptionDataHandler>();
                var columnHeaders = excelSubscriptionHandler.GetHeaders(fields);
                // The request stops before anything is subscribed when the field list yields more
                // than 20 headers or none at all. Example: 21 headers returns MaximumColumnError,
                // and 0 headers returns NoContentMessage.
                if (columnHeaders.Length > 20)
                {
                    _logger.Log(LogLevel.Warning, "Maximum field count can not exceed more than 20 for endpoint " + uri);
                    return MaximumColumnError;
                }
                if (columnHeaders.Length == 0)
                {
                    _logger.Log(LogLevel.Warning, "No columns found to show the result for endpoint " + uri);
                    return NoContentMessage;
                }
                var currentCell = XlCall.Excel(XlCall.xlfCaller) as ExcelReference;
                // Builds the cell key from the 0-based column, the 0-based row and the sheet id.
                // Example: a formula in C5 gives "2|4|" followed by the sheet id.
                var keyForGetRequest = string.Format("{0}|{1}|{2}", currentCell.ColumnFirst, currentCell.RowFirst, currentCell.SheetId);
                // An entry exists here only when the failure continuation below has stored one and
                // then re-entered this formula. This run shows the stored message and returns
                // without subscribing again.
                _getPreviousResults.TryRemove(keyForGetRequest, out var previousResult);
                if (previousResult is KeyValuePair<string, Exception> exceptionPair)
                {
                    var outPut = exceptionPair.Key;
                    if (exceptionPair.Value != null)
                    {
                        // For an AggregateException, the message of its first inner exception is
                        // used only when that exception is an ApplicationException. Otherwise the
                        // stored generic text stays. Any other exception type shows its own
                        // message.
                        if (exceptionPair.Value is AggregateException exception)
                        {
                            var aggregateException = exception.InnerExceptions.FirstOrDefault();
                            if (aggregateException != null && aggregateException is ApplicationException aggregateEx)
                            {
                                outPut = aggregateEx.Message;
                            }
                        }
                        else
                        {
                            outPut = exceptionPair.Value.Message;
                        }
                    }
                    return outPut;
                }
                // Two bodies are built from the formatted uri. userBody has no ref id and is later
                // recorded against the ref id; the body sent at 571 carries the new excelRefId.
                uri = excelSubscriptionHandler.FormatSubscriptionUri(uri);
                var userBody = CreateBody(uri, arguments, fieldGroups);
                Range currentCellRange = currentCell.ConvertExcelReferenceToRange2();
                Task removeEarlierSubscriptionTask = null;
                var earlierRange = new KeyValuePair<Range, string>();
                List<Range> removeRanges = new List<Range>();

                // Looks for an earlier subscription held by this cell by comparing full external
                // A1 addresses, which include workbook and sheet. An entry whose Address read
                // throws is logged and collected, and the collected entries are removed after the
                // loop.
                foreach (var keyValuePair in excelSubscriptionHandler.ParentCellRange)
                {
                    try
                    {
                        if (keyValuePair.Key.Address[true, true, XlReferenceStyle.xlA1, true] == currentCellRange.Address[true, true, XlReferenceStyle.xlA1, true])
                        {
                            earlierRange = keyValuePair;
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Log(LogLevel.Notice, $"Subscription - invalid ranges exception for URI {uri}. exception is {ex}");
                        removeRanges.Add(keyValuePair.Key);
                    }
                }

                foreach (Range range in removeRanges)
                    excelSubscriptionHandler.ParentCellRange.TryRemove(range, out var value);

                // A default pair means no earlier subscription matched. When one did, its ref id
                // is looked up and cleared on a background task that runs alongside creation of
                // the new subscription.
                if (!earlierRange.Equals(default(KeyValuePair<Range, string>)))
                    removeEarlierSubscriptionTask = Task.Run(() =>
                    {
                        excelSubscriptionHandler.ParentCellRange.TryGetValue(earlierRange.Key, out var refId);
                        excelSubscriptionHandler.ClearSubscription(refId);

                    });

                // Each call takes a new ref id. The fields and the cell-to-id mapping are recorded
                // under that id before the subscription request is made.
                string excelRefId = excelSubscriptionHandler.GetExcelTraderRefid();
                excelSubscriptionHandler.ExcelSubscriptionList.AddOrUpdate(excelRefId, fields, (k, v) => fields);
                var body = CreateBody(uri, arguments, fieldGroups, excelRefId);
                excelSubscriptionHandler.ParentCellRange.AddOrUpdate(currentCellRange, excelRefId, (k, v) => excelRefId);
                var subscriptions = CreateSubscription(excelRefId, body, uri);
                // The continuation runs when the subscription task finishes. It may run on a
                // thread-pool thread, so any sheet access is queued as a macro.
                subscriptions.ContinueWith(t =>
                {
                    string errorMessage;
                    if (t.IsFaulted)
                    {
                        errorMessage = "Subscription can't be created ....check logs for more details";
                        ExcelAsyncUtil.QueueAsMacro(() =>
                        {
                            try
                            {
                                // Storing the message and then setting Formula to itself re-enters
                                // this function for the cell, which reads the entry at 513. The
                                // finally removes the entry once the assignment returns.
                                _getPreviousResults.TryAdd(keyForGetRequest, new KeyValuePair<string, Exception>(errorMessage, t.Exception));
                                currentCellRange.Formula = currentCellRange.Formula;
                            }
                            catch (Exception exception)
                            {

                                _logger.Log(LogLevel.Error, "Exception Occured while setting error message in Subscription for Uri    " + uri + "  " + exception.Message, exception);
                            }
                            finally
                            {
                                _getPreviousResults.TryRemove(keyForGetRequest, out var previous);
                            }
                        });
                        return;
                    }

                    // Before drawing new output, the continuation waits for the earlier
                    // subscription to finish clearing. Failures from that clearing are logged one
                    // by one and not rethrown.
                    if (removeEarlierSubscriptionTask != null)
                        try
                        {
                            removeEarlierSubscriptionTask.Wait();
                        }
                        catch (AggregateException aggregateException)
                        {
                            foreach (var exception in aggregateException.InnerExceptions)
                            {
                                _logger.Log(LogLevel.Error, "Exception Occured while removing earlier Subscription for Uri    " + uri + "  " + exception.Message, exception);

                            }
                        }
                    // Output is drawn, the user body recorded and buffered updates applied only
                    // when the result carries a snapshot; a null result or null snapshot leaves
                    // the sheet unchanged.
                    if (t.Result != null)
                    {
                        if (t.Result.Snapshot != null)
                        {
                            SetUpRTD(currentCell, currentCellRange, excelSubscriptionHandler, fields, excelRefId, columnHeaders, body);
                            excelSubscriptionHandler.RefIdToActualBodyMapping.AddOrUpdate(excelRefId, userBody, (k, v) => userBody);
                            excelSubscriptionHandler.ApplyBufferedUpdates(excelRefId);
                        }
                    }
                    return;
                });
                // The calling cell shows the first column header at once; the table itself is
                // written later by the macro that SetUpRTD queues.
                return columnHeaders[0];
            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.Error, ex);
                return "Subscription can't be created";
            }
            finally
            {
                // The try block's locals are out of scope here, so the cell key is computed again
                // to remove any leftover entry.
                var currentCell = XlCall.Excel(XlCall.xlfCaller) as ExcelReference;
                var keyForGetRequest = string.Format("{0}|{1}|{2}", currentCell.ColumnFirst, currentCell.RowFirst, currentCell.SheetId);
                _getPreviousResults.TryRemove(keyForGetRequest, out var previousResult);

            }
        }

        /// <summary>
        /// Queues a macro that reads the cached result for the ref id, converts its dates and
        /// caches it as the header mapping. It writes the table as one block starting at the cell
        /// returned by GetNextCell, then queues a second macro that formats the block inside a
        /// formula batch update.
        /// </summary>
        private static void SetUpRTD(ExcelReference currentCell, Range currentCellRange,
            ISubscriptionDataHandler excelSubscriptionHandler, string parametersList, string excelRefId,
            string[] columnHeaders, string arguments)
        {
            _ = new ExcelReference(currentCell.RowFirst + 1, currentCell.RowFirst + 1, currentCell.ColumnFirst, currentCell.ColumnFirst, currentCell.SheetId);
            ExcelAsyncUtil.QueueAsMacro(() =>
            {
                var rCell = currentCellRange.GetNextCell();
                var headersWithResult = excelSubscriptionHandler.GetCachedSubscriptionResult(excelRefId);
                // The cast gives null when there is no cached result. In that case nothing is
                // written, but buffered updates are still applied at 676.
                var headersWithResultCache = (object[,])(headersWithResult);
                if (headersWithResultCache != null)
                {
                    int rowCount = headersWithResultCache.GetLength(0);
                    int columnCount = headersWithResultCache.GetLength(1);

                    // Range rows and columns are 1-based and ExcelReference is 0-based, hence the
                    // -1 and -2 offsets. Example: rCell at C5 (row 5, column 3) with 4 rows and 2
                    // columns gives rows 4..7 and columns 2..3, which is C5:D8.
                    ExcelReference outputRange =
                        new ExcelReference(rCell.Row - 1, rCell.Row + rowCount - 2, rCell.Column - 1,
                            rCell.Column + columnCount - 2, currentCell.SheetId);

                    FormatDateInResult(headersWithResultCache);
                    excelSubscriptionHandler.RefIdToHeaderMapping.AddOrUpdate(excelRefId, headersWithResultCache, (k, v) => headersWithResultCache);

                    // SetValue writes the whole array in one call; outputRange is sized to exactly
                    // rowCount by columnCount cells, so every value has a cell.
                    outputRange.SetValue(headersWithResultCache);
                    // Formatting is queued as a separate macro so that it runs after the values
                    // have been written.
                    ExcelAsyncUtil.QueueAsMacro(() =>
                    {
                        using (ExcelFormulaBatchUpdate())
                        {
                            FormatSubscriptionResult(rCell, excelRefId);
                        }
                    });

                }

                // Buffered updates are applied after the table write in every case, including when
                // no cached result existed.
                excelSubscriptionHandler.ApplyBufferedUpdates(excelRefId);
            });
        }

      
        /// <summary>
        /// Converts the token into a 2-D array with the same GetObjectResponse conversion used for
        /// GET results. It counts the rows whose cells all render as empty text and returns the
        /// total row count minus those rows minus one for the header row.
        /// </summary>
        private static int GetNumberOfRowsForRange(JToken token, string parametersList, string uniqueId, string uniqueValue, string refID)
        {
            var data = ExcelHttpService.GetObjectResponse(token, parametersList, uniqueId, uniqueValue, GetUrlForRefId(refID), false);
            var rowEmptyNullCount = 0;
            for (int i = 0; i < data.GetLength(0); i++)
            {
                for (int j = 0; j < data.GetLength(1); j++)
                {
                    // The first non-empty cell ends the scan of a row; a row is counted as empty
                    // only when the scan reaches its last column without finding one.
                    if (!string.IsNullOrEmpty(data[i, j].ToString()))
                        break;
                    if (j == data.GetLength(1) - 1)
                    {
                        rowEmptyNullCount += 1;
                    }
                }

            }
            // Example: 5 rows in total with 1 fully empty row gives 5 - (1 + 1) = 3.
            return data.GetLength(0) - (rowEmptyNullCount + 1);


        }

        #endregion
    }

}
