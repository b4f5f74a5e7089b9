/*
 * Two Excel worksheet functions: one sets up live subscriptions and one fetches reference data,
 * each writing its result into the calling cell and the cells it lays out. Both find or create the
 * subscription-data handler for the caller's workbook, keyed by workbook name in a dictionary they
 * share. They record the cell's uri and arguments and map the cell to a refId in both directions.
 * The request then runs through ExcelAsyncUtil.Observe under `_rtdMutex`. Failures and empty
 * results are stored as KeyValuePair<string, Exception> markers in `_getPreviousResults`, and the
 * cell's formula is then reassigned to force a recalc, which reads the marker and returns it.
 */
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json.Linq;
using OpenApiClientLib.Application;
using OpenApiClientLib.Models.Dynamic;
using ZenreVex.Application.Contracts;
using ZenreVex.Application.RTDServer;
using ZenreVex.Utilities;
using Microsoft.Practices.Unity;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace ZenreVex.Application
{
    public partial class UserDefinedFunctions
    {
        /// <summary>
        /// Returns a refId, a single value, a loading text or a message. Excel errors are never
        /// raised: every exception becomes a returned string. The flow is: find the workbook
        /// handler, replace a changed command, resolve the refId, then either restart a known
        /// subscription or create a new one. Invalid JSON in `arguments` ends in the outer catch. A
        /// body with no properties, such as "{}", returns `_noDataMessage` at the end.
        /// </summary>
        [ExcelFunction(Name = "RENMEBEXTraderGetSubscription", Description = "Create subscription with given parameters", IsThreadSafe = true, IsVolatile = true, IsExceptionSafe = true)]
        public static dynamic RENMEBEXTraderGetSubscription(string uri, string headers, string arguments)
        {


            try
            {
                // xlfCaller gives the cell holding the formula. Its Range form is the key for
                // every per-cell dictionary below.
                ExcelReference currentCell = (ExcelReference)XlCall.Excel(XlCall.xlfCaller);
                Range currentCellRange = currentCell.ConvertExcelReferenceToRange2();
                var workbook = currentCellRange.Worksheet.Parent as Workbook;
                ISubscriptionDataHandler excelSubscriptionHandler;
                string refId = null;
                // Handlers are kept per workbook name, so two open workbooks never share cell
                // mappings. TryAdd leaves in place a handler another thread stored first, but this
                // call keeps using its own resolved instance.
                if (!ExcelAdapter.RenmebexWorkBookVsDataHandler.TryGetValue(workbook.Name, out excelSubscriptionHandler))
                {
                    excelSubscriptionHandler = DIEngine.Container.Resolve<ISubscriptionDataHandler>();
                    ExcelAdapter.RenmebexWorkBookVsDataHandler.TryAdd(workbook.Name, excelSubscriptionHandler);
                }

                // This stays null unless the cell's command changed and the earlier uri still has
                // an attached client. Only the continuation of the final Observe waits on it.
                Task removeEarlierSubscriptionTask = null;
                // GetOrAdd never replaces the stored pair. A mismatch means the cell's uri or
                // arguments changed since the last call: the earlier pair is replaced below.
                if (!excelSubscriptionHandler.CommandsByCell.GetOrAdd(currentCellRange, new KeyValuePair<string, string>(uri, arguments)).Equals(new KeyValuePair<string, string>(uri, arguments)))
                {
                    // At this point the dictionary still holds the earlier pair, because GetOrAdd
                    // above did not overwrite it.
                    KeyValuePair<string, string> earlierSubscription = excelSubscriptionHandler.CommandsByCell[currentCellRange];
                    excelSubscriptionHandler.CommandsByCell[currentCellRange] = new KeyValuePair<string, string>(uri, arguments);
                    if (excelSubscriptionHandler.AttachedRenmebexClients.TryGetValue(earlierSubscription.Key, out var renmebexClient))
                    {
                        // The earlier refId is read now, before this call maps the cell to the new
                        // one. The clear runs in the background; the continuation below waits on
                        // this task before setting up the new subscription.
                        excelSubscriptionHandler.ParentCellRange.TryGetValue(currentCellRange, out var earlierRefId);
                        removeEarlierSubscriptionTask = Task.Run(() =>
                        {
                            excelSubscriptionHandler.ClearSubscription(earlierRefId);
                        });
                    }
                    
                }


                // This uses the arguments stored for the cell, which are the ones passed in.
                string parametersList = string.Join(",", excelSubscriptionHandler.CommandsByCell.GetOrAdd(currentCellRange, new KeyValuePair<string, string>(uri, arguments)).Value);

                // Scans every stored body for one equal to this cell's arguments, so a second cell
                // with identical arguments reuses the first cell's refId. If more than one refId
                // matches, the first one enumerated is used.
                var keys = excelSubscriptionHandler.RefIdToActualBodyMapping.Where(entry => String.Equals(entry.Value, parametersList)).Select(s => s.Key);
                refId = keys.FirstOrDefault();


                if (!String.IsNullOrEmpty(refId))
                {

                    // ChildCellRange holds one cell per refId, so whichever cell called last
                    // becomes the cell tied to a shared refId.
                    excelSubscriptionHandler.ParentCellRange.AddOrUpdate(currentCellRange, refId, (k, v) => refId);
                    excelSubscriptionHandler.ChildCellRange.AddOrUpdate(refId, currentCellRange, (k, v) => currentCellRange);
                }
                else
                {
                    // No existing refId carries these arguments, so a new one is derived from the
                    // cell, uri and arguments.
                    refId = CellRefId(currentCell, uri, arguments);
                    excelSubscriptionHandler.ParentCellRange.AddOrUpdate(currentCellRange, refId, (k, v) => refId);
                    excelSubscriptionHandler.ChildCellRange.AddOrUpdate(excelSubscriptionHandler.ParentCellRange[currentCellRange], currentCellRange, (k, v) => currentCellRange);
                    // This reads back the value just stored, so refId matches what ParentCellRange
                    // holds for this cell.
                    refId = excelSubscriptionHandler.ParentCellRange[currentCellRange];
                }


                JObject body = JObject.Parse(arguments);
                if (body.HasValues)
                {
                    // When the Uic value is a key in InstrumentsBySymbol, both Uic and AssetType
                    // are replaced by that instrument's identity keys. The outgoing body then
                    // carries the instrument's own UIC even if the cell gave a symbol.
                    if (excelSubscriptionHandler.InstrumentsBySymbol.TryGetValue(body["Uic"].ToString(), out var InstrumentIdentity))
                    {
                        body["Uic"] = InstrumentIdentity.IdentityKeys.UIC;
                        body["AssetType"] = InstrumentIdentity.IdentityKeys.AssetType;
                    }

                    excelSubscriptionHandler.ParentCellRange.AddOrUpdate(currentCellRange, refId, (k, v) => refId);
                    excelSubscriptionHandler.ChildCellRange.AddOrUpdate(refId, currentCellRange, (k, v) => currentCellRange);

                    string[] columnHeaders = null;
                    // The relative address of cell A5 is "A5". Any column whose letters start with
                    // A, such as AB, also matches. For A5 the six headers are read from B5 to G5,
                    // on the same row.
                    if (currentCellRange.get_Address(false, false).StartsWith("A"))
                    {
                        columnHeaders = new string[] { currentCellRange.Offset[0, 1].Value, currentCellRange.Offset[0, 2].Value, currentCellRange.Offset[0, 3].Value, currentCellRange.Offset[0, 4].Value, currentCellRange.Offset[0, 5].Value, currentCellRange.Offset[0, 6].Value };
                    }
                    // This stores the raw arguments, before any Uic substitution was made to the
                    // body.
                    excelSubscriptionHandler.RefIdToSubscriptionParms[refId] = arguments;

                    var keyForGetRequest = refId;

                    // A stored body means this refId was set up before. Such calls restart the
                    // feed from that body. A refId with no stored body goes to the else branch,
                    // which creates the subscription and returns at once.
                    if (excelSubscriptionHandler.RefIdToActualBodyMapping.TryGetValue(refId, out var userBody))
                    {
                        // The outer observable carries the parameters {uri, "Loading.."}, and its
                        // value is the refId once setup is done. When TryAdd stores the value, the
                        // entry is removed again in the background, so the marker check below does
                        // not read it as a stale result.
                        if (_getPreviousResults.TryAdd(keyForGetRequest, ExcelAsyncUtil.Observe(keyForGetRequest, new object[] { uri, $"Loading.." }, () => new ExcelObserver((value) =>
                    {
                       
                        // Excel may hand back a one-cell array. Only its top-left value is
                        // compared with refId.
                        if (value is object[,]) value = ((object[,])value)[0, 0];
                        // A value equal to refId means this cell is already set up, so nothing is
                        // started again.
                        if (Convert.ToString(value)== refId) return refId;
                        currentCell.SetValue("Loading...");
                        // The inner observable carries {uri, body}, the same key and parameters as
                        // the final Observe below. Its callback rebuilds the RTD layout from the
                        // stored body, with no snapshot (null).
                        _getPreviousResults.TryAdd(keyForGetRequest, ExcelAsyncUtil.Observe(keyForGetRequest, new object[] { uri, body }, () => new ExcelObserver((innerValue) =>
                        {
                            currentCell.SetValue("Loading...");
                            lock (_rtdMutex)
                            {
                                // The add-in's RTD server is handed on. SetUpRTD is private
                                // static and is reached by reflection, so parametersArray must
                                // match its eight parameters in order.
                                var rtd = ExcelTraderRtdServer.Server;
                                var instance = Type.GetType("ZenreVex.Application.UserDefinedFunctions");
                                MethodInfo mi = instance.GetMethod("SetUpRTD", BindingFlags.NonPublic | BindingFlags.Static, null, SetUpRtdParameters, null);
                                object[] parametersArray = new object[] { currentCell, currentCellRange, excelSubscriptionHandler, null, refId, columnHeaders, userBody, rtd  };
                                // When CheckIfFunctionInEditMode returns true, the callback only
                                // shows the loading text and does no setup.
                                if(CheckIfFunctionInEditMode()) return "Loading...";
                                // "Loading..." followed by the body is the text the first-time
                                // path returns when the snapshot has neither data nor an error
                                // code. Seeing it again yields the body itself and sets nothing
                                // up.
                                if (Convert.ToString(innerValue) == $"Loading...{userBody}") return userBody;                            
                                // refId is captured by every closure in this call, so updating it
                                // here changes the refId that later callbacks use.
                                refId = (string)mi.Invoke(instance, parametersArray);
                                excelSubscriptionHandler.RefIdToActualBodyMapping.AddOrUpdate(refId, userBody, (k, v) => userBody);
                                // The body mapping is stored first, and only then are the updates
                                // buffered for this refId applied.
                                excelSubscriptionHandler.ApplyBufferedUpdates(refId);
                            }
                            return refId;
                        })));
                        return refId;

                    }))) == true)
                        {
                            Task.Run(() => _getPreviousResults.TryRemove(keyForGetRequest, out var removedValue));
                        }

                    }
                    else
                    {
                        // First-time path: the subscription is created synchronously under the
                        // lock. A uri with no attached client throws KeyNotFoundException, which
                        // the catch below returns as text.
                        return ExcelAsyncUtil.Observe(keyForGetRequest, new object[] { uri, body }, () => new ExcelObserver((result) =>
                        {
                            try
                            {
                                lock (_rtdMutex)
                                {
                                    var subscriptionTask = excelSubscriptionHandler.AttachedRenmebexClients[uri].CreateSubscriptionAsync(body, refId);
                                    subscriptionTask.Wait();
                                    var subscriptionResponse = subscriptionTask.Result;

                                    if (subscriptionResponse != null)
                                    {
                                        // A snapshot that is a JArray counts as no data.
                                        if (subscriptionResponse.Snapshot is JArray)
                                        {
                                            return _noDataMessage;

                                        }
                                        else if (subscriptionResponse.Snapshot["Data"] != null && subscriptionResponse.Snapshot["Data"].Any())
                                        {
                                            var instance = Type.GetType("ZenreVex.Application.UserDefinedFunctions");
                                            var rtd = ExcelTraderRtdServer.Server;
                                            MethodInfo mi = instance.GetMethod("SetUpRTD", BindingFlags.NonPublic | BindingFlags.Static, null, SetUpRtdParameters, null);
                                            object[] parametersArray2 = new object[] { currentCell, currentCellRange, excelSubscriptionHandler, subscriptionResponse.Snapshot, refId, columnHeaders, arguments, rtd };

                                            var returnVal = (string)mi.Invoke(instance, parametersArray2);
                                            excelSubscriptionHandler.RefIdToActualBodyMapping.AddOrUpdate(returnVal, arguments, (k, v) => arguments);
                                            excelSubscriptionHandler.ApplyBufferedUpdates(returnVal);
                                            // With more than one Data item the refId is returned.
                                            // With exactly one, that item is returned as a string,
                                            // falling back to the refId if it converts to null.
                                            // For example, Data ["12.5"] shows 12.5 in the cell.
                                            return subscriptionResponse.Snapshot["Data"].Count() > 1 ? returnVal : subscriptionResponse.Snapshot["Data"].FirstOrDefault()?.ToObject<string>() ?? returnVal;
                                        }

                                        // A snapshot with no ErrorCode returns "Loading..."
                                        // followed by the arguments, which the restart path above
                                        // recognises. Otherwise the cell shows the error message
                                        // followed by the uri.
                                        return String.IsNullOrEmpty((string)subscriptionResponse.Snapshot["ErrorCode"]) ? $"Loading...{arguments}" : $"{subscriptionResponse.Snapshot["ErrorMessage"]}, {uri}";
                                    }
                                }
                                // This is reached only when the subscription response is null.
                                return "Error";
                            }
                            catch (Exception e)
                            {

                                _logger.Log(LogLevel.Error, e.Message, e);
                                return e.Message;
                            }
                        }));

                    }


                    // The error marker of a failed request is read as it is removed.
                    if (_getPreviousResults.TryRemove(keyForGetRequest, out var storedValue) && storedValue is KeyValuePair<string, Exception> previousValue)
                    {


                        // The marker's Key is checked before its exception, so a no-data marker
                        // returns `_noDataMessage` even if it carries an exception.
                        if (previousValue.Key == _noDataMessage)
                        {
                            return _noDataMessage;

                        }
                        if (previousValue.Value == null) return previousValue.Key;
                        // A rethrown exception is caught by the outer catch, so the cell shows the
                        // "Exception Happened while creating subscription" text, not the marker's
                        // message.
                        throw previousValue.Value;
                    }

                    // This is reached only when the refId already had a stored body, so `userBody`
                    // is set. The callback returns the refId at once, and the subscription itself
                    // is finished in the continuation.
                    return ExcelAsyncUtil.Observe(keyForGetRequest, new object[] { uri, body }, () => new ExcelObserver((result) =>
                    {
                        try
                        {
                            lock (_rtdMutex)
                            {
                                var subscriptionTask = excelSubscriptionHandler.AttachedRenmebexClients[uri].CreateSubscriptionAsync(body, refId);
                                subscriptionTask.ContinueWith(new Action<Task<SubscriptionResponseDynamic>>((t) =>
                                {

                                    // A failed request stores a marker holding the exception, then
                                    // reassigns the formula to force a recalc. The recalc reaches
                                    // the rethrow in the marker check above. This work is queued
                                    // as a macro so that it runs where Excel lets the cell be
                                    // changed.
                                    if (t.IsFaulted)
                                    {
                                        var errorMessage = "Subscription can't be created ....check logs for more details";
                                        ExcelAsyncUtil.QueueAsMacro(() =>
                                        {
                                            try
                                            {
                                                _getPreviousResults.TryAdd(keyForGetRequest, new KeyValuePair<string, Exception>(errorMessage, t.Exception));
                                                currentCellRange.Formula = currentCellRange.Formula;
                                            }
                                            catch (Exception e)
                                            {
                                                _logger.Log(LogLevel.Error, $"Exception Occured while setting error message in Subscription for Uri    {uri}  {e.Message}", e);

                                            }
                                            finally
                                            {
                                                // The marker is removed after the formula assignment
                                                // returns, so a later recalc starts a new request.
                                                _getPreviousResults.TryRemove(keyForGetRequest, out var removedValue);
                                            }
                                        });

                                        return;
                                    }

                                    if (removeEarlierSubscriptionTask != null)
                                    {
                                        try
                                        {
                                            // Clearing the earlier refId must finish before the
                                            // new one is laid out. Otherwise the two could collide
                                            // on the same cell mappings. A failure in that clear
                                            // is only logged.
                                            removeEarlierSubscriptionTask.Wait();
                                        }
                                        catch (AggregateException exceptions)
                                        {
                                            foreach (var ex in exceptions.InnerExceptions)
                                                _logger.Log(LogLevel.Error, $"Exception Occured while removing earlier Subscription for Uri    {uri}  {ex.Message}", ex);

                                        }
                                    }

                                    SubscriptionResponseDynamic subscriptionResponse = t.Result;

                                    if (subscriptionResponse != null)
                                    {

                                        // As on the first subscription, a JArray snapshot is no
                                        // data, and a null one has nothing to lay out.
                                        if (subscriptionResponse.Snapshot != null && !(subscriptionResponse.Snapshot is JArray))
                                            {
                                                // This direct call passes the response's Fields and
                                                // the body with its substituted Uic. The reflective
                                                // calls above instead pass a snapshot and the raw
                                                // text.
                                                SetUpRTD(currentCell, currentCellRange, excelSubscriptionHandler, subscriptionResponse.Fields, refId, columnHeaders, body.ToString());
                                                excelSubscriptionHandler.RefIdToActualBodyMapping.AddOrUpdate(refId, userBody, (k, v) => userBody);
                                                excelSubscriptionHandler.ApplyBufferedUpdates(refId);
                                            }

                                    }
                                }

                                ));
                            }
                            // The refId is returned before the subscription request has finished.
                            return refId;
                        }
                        catch (Exception e)
                        {
                            _logger.Log(LogLevel.Error, e.Message, e);
                            return e.Message;
                        }
                    }));


                }

                return _noDataMessage;
            }
            catch (Exception e)
            {
                _logger.Log(LogLevel.Error, e.Message, e);
                // Every exception thrown above, including a rethrown marker, ends here as a text
                // result in the cell.
                return string.Concat("Exception Happened while creating subscription for uri", $"{uri}", "Exception is  ", $"{e.Message}");
            }

        }


        /// <summary>
        /// Fetches reference data once. A single item is returned as a value, and several items as
        /// a list. Unlike the subscription function, a fresh Guid refId is made for each successful
        /// response. Errors and empty results go through the marker-and-recalc cycle.
        /// </summary>
        [ExcelFunction(Name = "RENMEBEXTraderGetRefData", Description = "Get reference data", IsThreadSafe = true, IsVolatile = true, IsExceptionSafe = true)]

        public static dynamic RENMEBEXTraderGetRefData(string uri, string parameters)
        {
            try
            {
                ExcelReference currentCell = (ExcelReference)XlCall.Excel(XlCall.xlfCaller);
                Range currentCellRange = currentCell.ConvertExcelReferenceToRange2();
                var workbook = currentCellRange.Worksheet.Parent as Workbook;

                // This uses the same per-workbook handler lookup as the subscription function, so
                // both kinds of formula in one workbook share cell mappings.
                if (!ExcelAdapter.RenmebexWorkBookVsDataHandler.TryGetValue(workbook.Name, out var excelSubscriptionHandler))
                {
                    excelSubscriptionHandler = DIEngine.Container.Resolve<ISubscriptionDataHandler>();
                    ExcelAdapter.RenmebexWorkBookVsDataHandler.TryAdd(workbook.Name, excelSubscriptionHandler);
                }



                // Invalid JSON here ends in the outer catch before any cell state changes.
                JObject body = JObject.Parse(parameters);


                if (!excelSubscriptionHandler.CommandsByCell.GetOrAdd(currentCellRange, new KeyValuePair<string, string>(uri, parameters)).Equals(new KeyValuePair<string, string>(uri, parameters)))
                {
                    KeyValuePair<string, string> earlierSubscription = excelSubscriptionHandler.CommandsByCell[currentCellRange];
                    // The earlier reference request is cleared in the background, and nothing in
                    // this method waits for it.
                    excelSubscriptionHandler.CommandsByCell[currentCellRange] = new KeyValuePair<string, string>(uri, parameters);
                    Task removeEarlierSubscriptionTask = null;
                    if (excelSubscriptionHandler.AttachedRenmebexClients.TryGetValue(earlierSubscription.Key, out var renmebexClient))
                    {
                        excelSubscriptionHandler.ParentCellRange.TryGetValue(currentCellRange, out var earlierRefId);
                        removeEarlierSubscriptionTask = Task.Run(() =>
                        {
                            excelSubscriptionHandler.ClearSubscription(earlierRefId);
                        });
                    }
                    
                }

                string parametersList = string.Join(",", excelSubscriptionHandler.CommandsByCell.GetOrAdd(currentCellRange, new KeyValuePair<string, string>(uri, parameters)).Value);

                // One key per cell and request, so the recalc that the no-data and error paths
                // force finds their marker instead of starting a fresh request.
                var keyForGetRequest = $"{currentCell.SheetId}|{currentCell.RowFirst}|{currentCell.ColumnFirst}|{uri}/{parameters}";
                // The marker is only read here and left in place. The continuation's finally block
                // removes it.
                if (_getPreviousResults.TryGetValue(keyForGetRequest, out var storedValue) && storedValue is KeyValuePair<string, Exception> previousValue)
                {
                    if (previousValue.Key == _noDataMessage)
                    {
                        return _noDataMessage;

                    }
                    // A marker whose exception is null returns its Key as the result.
                    if (previousValue.Value == null) return previousValue.Key;
                    throw previousValue.Value;
                }

                return ExcelAsyncUtil.Observe(keyForGetRequest, new object[] { uri, body }, () => new ExcelObserver((result) =>
                {
                    try
                    {
                        lock (_rtdMutex)
                        {
                            // The request runs inside the lock, but only its continuation reads
                            // the response. The callback itself returns null.
                            excelSubscriptionHandler.GetDataAsync(uri, queryParams: body).ContinueWith(new Func<Task<OpenApiClientLib.Models.RefData.RefDataResponse>, object>((t) =>
                            {
                                try
                                {
                                    
                                    OpenApiClientLib.Models.RefData.RefDataResponse subscriptionResponse = t.Result;

                                    if (subscriptionResponse != null)
                                    {
                                        // Each response gets a new Guid, so repeated fetches never
                                        // reuse a refId.
                                        var refId = Guid.NewGuid().ToString();
                                        // TryAdd does not replace an existing entry. A cell mapped
                                        // before keeps its old refId in ParentCellRange, while
                                        // ChildCellRange also maps the new refId to the cell.
                                        excelSubscriptionHandler.ParentCellRange.TryAdd(currentCellRange, refId);
                                        excelSubscriptionHandler.ChildCellRange.TryAdd(refId, currentCellRange);


                                        string[] columnHeaders = null;
                                        if (currentCellRange.get_Address(false, false).StartsWith("A"))
                                        {
                                            columnHeaders = new string[] { currentCellRange.Offset[0, 1].Value, currentCellRange.Offset[0, 2].Value, currentCellRange.Offset[0, 3].Value, currentCellRange.Offset[0, 4].Value, currentCellRange.Offset[0, 5].Value, currentCellRange.Offset[0, 6].Value };
                                        }

                                        // Only the first data item is laid out. An empty Data list
                                        // throws here, and the catch turns that into a marker.
                                        SetUpRTD(currentCell, currentCellRange, excelSubscriptionHandler, subscriptionResponse.Data.First() as JObject, refId, columnHeaders, parameters);
                                        // Reference bodies are stored as uri + "/" + parameters,
                                        // unlike subscriptions, which store only the arguments.
                                        excelSubscriptionHandler.RefIdToActualBodyMapping.AddOrUpdate(refId, $"{uri}/{parameters}", (k, v) => $"{uri}/{parameters}");

                                        excelSubscriptionHandler.ApplyBufferedUpdates(refId);
                                        excelSubscriptionHandler.RefIdToSubscriptionParms[refId] = $"{uri}/{parameters}";
                                        _getPreviousResults.TryRemove(keyForGetRequest, out var removedValue2);

                                        if (subscriptionResponse.Data.Count == 1)
                                        {

                                            {
                                                // With exactly one item, the text of that item's
                                                // first token is returned. For a one-property object
                                                // this is that property.
                                                return Convert.ToString(subscriptionResponse.Data.First().First);
                                            }
                                        }

                                        else
                                        {
                                            List<object> values = new List<object>();
                                            // Each item contributes the text of its first token,
                                            // in the order the items arrived.
                                            subscriptionResponse.Data.ForEach(item => values.Add(Convert.ToString(item.First)));
                                            return values;
                                        }
                                    }

                                    // For a null response, a marker with no exception is stored.
                                    // The forced recalc then reaches the Key check and shows
                                    // `_noDataMessage`.
                                    _getPreviousResults.TryAdd(keyForGetRequest, new KeyValuePair<string, Exception>(_noDataMessage, null));
                                    currentCellRange.Formula = currentCellRange.Formula;
                                    return "";
                                }
                                catch (Exception e)
                                {
                                    // The marker's Key is `_noDataMessage`, so the recalc shows
                                    // the no-data message rather than rethrowing e.
                                    _getPreviousResults.TryAdd(keyForGetRequest, new KeyValuePair<string, Exception>(_noDataMessage, e));
                                    currentCellRange.Formula = currentCellRange.Formula;
                                    return e.Message;
                                }
                                finally
                                {
                                    // The marker is removed in every case, so it lasts only
                                    // through the recalc forced just above.
                                    _getPreviousResults.TryRemove(keyForGetRequest, out var removedValue);
                                }
                            }));

                        }

                        return null;
                    }
                    catch (Exception e)
                    {

                        _logger.Log(LogLevel.Error, e.Message, e);
                        return e.Message;
                    }
                }));

            }
            catch (Exception e)
            {
                _logger.Log(LogLevel.Error, e.Message, e);
                // An exception thrown before the Observe call, or rethrown from a marker, ends
                // here as the cell's text result.
                return string.Concat("Exception Happened while getting ref data for uri", $"{uri}", "Exception is  ", $"{e.Message}");
            }

        }
    }
}
