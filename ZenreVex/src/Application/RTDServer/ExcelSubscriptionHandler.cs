/*
 * Keeps the live state behind Excel streaming formulas. For each reference id it holds the
 * subscription URL, the data snapshot, the cells that show it and any updates that arrived too
 * early to apply. Streamed JSON enters through HandleSubscriptionData and is merged into the
 * snapshot by UpdateSnapShot and UpdateProperty, which match rows on the id property that
 * GetIdPropertyName derives from the URL. It then tells the RTD server to refresh topics, or
 * writes formulas for new rows. A five-second timer drops subscriptions whose formula cell is
 * gone, and heartbeat events either refresh inactivity stamps or rebuild stale subscriptions
 * through ResetSubscription. Work on Excel objects is queued with ExcelAsyncUtil.QueueAsMacro.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OpenApiClientLib.Models.Dynamic;
using OpenApiClientLib.Application;
using OpenApiClientLib.Contract;
using OpenApiClientLib.JsonService;
using OpenApiClientLib.Models.Subscription;
using OpenApiClientLib.ServiceProxy;
using ZenreVex.Application;
using ZenreVex.Application.Contracts;
using ZenreVex.Application.ExcelFormula;
using ZenreVex.Application.RTDServer;
using Microsoft.Practices.Unity;
using ZenreVex.Application.SampleService;
using OpenApiClientLib.Models.RefData;
using File = System.IO.File;


namespace ZenreVex.Application.RTDServer
{
    /// <summary>
    /// The parameterless constructor only starts the cleanup timer. The three-argument constructor
    /// chains to it, then sets the logger and wires the heartbeat and reset events.
    /// </summary>
    public class ExcelSubscriptionHandler: ISubscriptionDataHandler
    {
        private readonly ILogger _logger;
        private readonly IHeartBeatHandler _heartBeatHandler ;
        private readonly IResetSubscriptionsHandler _resetStreamingHandler;
        private bool _disposed;
        /// <summary>
        /// Fires every 5000 ms, with AutoReset on, and runs CleanUpForDeletedFormula on each tick.
        /// </summary>
        private readonly System.Timers.Timer _cleanUpTimer;
        /// <summary>
        /// Set while a cleanup pass is queued or running, so that ticks in between queue no second
        /// pass.
        /// </summary>
        private bool _timerBusy;
        /// <summary>
        /// Maps a reference id to its comma-separated parameter list. GetHeaders splits this list
        /// for RefreshRtdFormula and GetCachedSubscriptionResult.
        /// </summary>
        public ConcurrentDictionary<string, string> ExcelSubscriptionList { get; } = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// Snapshots keyed by reference id. AddSnapShot uses TryAdd, so the first snapshot stored
        /// for an id is the one kept.
        /// </summary>
        private readonly ConcurrentDictionary<string, SubscriptionResponseDynamic> _snapshots = new ConcurrentDictionary<string, SubscriptionResponseDynamic>();
        /// <summary>
        /// Keyed by the value that _referenceIdMapper holds for a reference id, not by the
        /// reference id itself. UnSubscribe removes the entry through that mapping.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _refIdBodyMapping = new ConcurrentDictionary<string,string>();
        /// <summary>
        /// Reference id to subscription URL. ClearSubscription, ClearAllSubscriptions,
        /// ResetSubscription and GetIdPropertyName all start from the entries here.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _dictRefUrl = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// The running Excel application from Excel-DNA. ClearSubscriptionResultSet uses it to
        /// switch ScreenUpdating off and on.
        /// </summary>
        private readonly Microsoft.Office.Interop.Excel.Application _app = ExcelDna.Integration.ExcelDnaUtil.Application as Microsoft.Office.Interop.Excel.Application;

        private readonly ConcurrentDictionary<string, string> _referenceIdMapper =
            new ConcurrentDictionary<string, string>();

        /// <summary>
        /// Updates for reference ids that have no snapshot yet. This class adds to, replays and
        /// clears the list only under _snapShotSync.
        /// </summary>
        public List<StreamingResponseJtoken> _buffer = new List<StreamingResponseJtoken>();

        /// <summary>
        /// Maps the cell that holds a subscribe formula to its reference id. Lookups go by value,
        /// so each one scans the whole dictionary.
        /// </summary>
        public ConcurrentDictionary<Range, string> ParentCellRange { get; } = new ConcurrentDictionary<Range, string>();

        public static int ReferenceIdCounter = 0;

        /// <summary>
        /// Static, so one lock is shared by every instance. It guards only the re-check and insert
        /// of new snapshot rows in UpdateSnapShot.
        /// </summary>
        private static readonly object _lockObject = new object();

        private readonly ConcurrentDictionary<string, string> _actualRefToUriMapping = new ConcurrentDictionary<string, string>();
        
        /// <summary>
        /// Maps a reference id to the cells that display it. The cleanup timer checks these cells
        /// for their formula, and RefreshRtdFormula writes new rows below them.
        /// </summary>
        private readonly ConcurrentDictionary<string, List<Range>> _listOfRanges = new ConcurrentDictionary<string, List<Range>>();
        private readonly object _snapShotSync = new object();
        /// <summary>
        /// Per reference id, the ranges its result set was written to. ClearSubscriptionResultSet
        /// counts their rows and clears them.
        /// </summary>
        private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, Range>> _subscriptionRowCountCollection = new ConcurrentDictionary<string, ConcurrentDictionary<string, Range>>();
        public ConcurrentDictionary<string, string> RefToUriMapping
        {
            get { return _dictRefUrl; }
        }

        public ConcurrentDictionary<string, ConcurrentDictionary<string, Range>> SubscriptionRowCountCollection
        {
            get { return _subscriptionRowCountCollection; }
        }

        public ConcurrentDictionary<string,string> RefIdToActualBodyMapping { get; } = new ConcurrentDictionary<string, string>();
        
        /// <summary>
        /// Appends r to the list stored for referenceId, creating the list on first use. The update
        /// delegate returns that same local list, so the stored list ends up as the one just
        /// appended to. For example, two calls for "A" leave one list with two ranges.
        /// </summary>
        public void AddRange(string referenceId, Range r)
        {
            List<Range> listOfRanges = null;
            _listOfRanges.TryGetValue(referenceId, out listOfRanges);
            if (listOfRanges == null)
            {
                listOfRanges = new List<Range>();
            }

            listOfRanges.Add(r);
            _listOfRanges.AddOrUpdate(referenceId, listOfRanges, (k, v) =>
            {
                return listOfRanges;
            });
        }

        public ConcurrentDictionary<string, string> ActualRefToUriMapping
        {
            get { return _actualRefToUriMapping; }
        }

        public ConcurrentDictionary<string, List<Range>> ListOfRanges
        {
            get { return _listOfRanges; }
        }
        /// <summary>
        /// Replays buffered updates once a snapshot exists for referenceId. The id match ignores
        /// case. An update whose snapshot is still missing stays in the buffer. UpdateSnapShot only
        /// locks on the buffer when the snapshot is null, and that branch is not reached here, so
        /// holding _snapShotSync does not block it.
        /// </summary>
        public void ApplyBufferedUpdates(string referenceId)
        {
            if (!string.IsNullOrEmpty(referenceId))
            {
                lock (_snapShotSync)
                {
                    // FindAll returns a new list, so removing entries from _buffer inside the loop
                    // does not disturb this iteration.
                    List<StreamingResponseJtoken> removeBuffer = _buffer.FindAll(buffer => string.Equals(buffer.ReferenceId, referenceId, StringComparison.OrdinalIgnoreCase));
                    if (removeBuffer != null && removeBuffer.Count > 0)
                    {
                        for (int i = 0; i < removeBuffer.Count(); i++)
                        {
                            if (removeBuffer[i] != null)
                            {
                                SubscriptionResponseDynamic snapshot = GetSnapShot(removeBuffer[i].ReferenceId);
                                if (snapshot != null)
                                {
                                    UpdateSnapShot(snapshot, removeBuffer[i]);
                                    _logger.Log(LogLevel.Information,
                                        "ExcelStreaming: Snapshot is updated with buffer for reference id " +
                                        removeBuffer[i].ReferenceId);
                                    // Removal happens only after the update has been merged, so an
                                    // entry whose snapshot is missing is kept for a later call.
                                    if (_buffer.Remove(removeBuffer[i]))
                                    {
                                        _logger.Log(LogLevel.Information,
                                            "ExcelStreaming: buffer is removed for reference id " +
                                            removeBuffer[i].ReferenceId);
                                    }
                                }
                            }
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Drops pending updates for every reference id, not just one.
        /// </summary>
        public void ClearBuffer()
        {
            lock (_snapShotSync) _buffer.Clear();
            _logger.Log(LogLevel.Information, "Buffer is cleared");
        }

        /// <summary>
        /// Runs on a timer thread but queues its work as an Excel macro, because Range objects are
        /// touched only on Excel's thread. Each tracked cell is checked for either subscribe
        /// formula. When a cell has neither formula, or the check throws, ClearSubscription runs
        /// for that reference id.
        /// </summary>
        public void CleanUpForDeletedFormula(object sender, ElapsedEventArgs e)
        {
            if (!_timerBusy)
            {
                _timerBusy = true;
                // The busy flag stays set until the queued macro finishes, so ticks that fire
                // while Excel is busy are skipped.
                ExcelAsyncUtil.QueueAsMacro(() =>
                {
                    try
                    {
                        List<Range> listOfRanges = new List<Range>();
                        Range deletedRange = null;
                        // With no container there is no FormulaManager. The flag is reset here
                        // because this return skips the reset at the end.
                        if (DIEngine.Container == null)
                        {
                            _timerBusy = false;
                            return;
                        }
                        var formulaManager = DIEngine.Container.Resolve<FormulaManager>();
                        // Each step calls ElementAt on the live dictionary, which enumerates it
                        // again each time. ClearSubscription removes entries from it synchronously
                        // through UnSubscribe.
                        for (int i = 0; i < _listOfRanges.Count(); i++)
                        {
                            List<Range> invalidRange = new List<Range>();
                            var parentRange = _listOfRanges.ElementAt(i);
                            listOfRanges = parentRange.Value;

                            if (listOfRanges != null)
                            {
                                foreach (Range range in listOfRanges)
                                {
                                    bool isFormulaExists = false;
                                    try
                                    {
                                        // The cell counts as live if it contains either formula
                                        // name.
                                        isFormulaExists =
                                            formulaManager.IsCellContainsFormula(range, "OpenApiSubscribe(")
                                            || formulaManager.IsCellContainsFormula(range, "RENMEBEXTraderGetSubscription(");
                                    }
                                    catch
                                    {
                                        // A cell that can't be checked is dropped from the list
                                        // below. isFormulaExists stays false, so its subscription
                                        // is also cleared.
                                        invalidRange.Add(range);
                                    }

                                    if (!isFormulaExists)
                                    {
                                        deletedRange = range;
                                        // Not awaited. ClearSubscription runs synchronously up to
                                        // its HTTP DELETE, which covers the local cleanup and the
                                        // RTD update.
                                        ClearSubscription(parentRange.Key);
                                    }
                                }

                                foreach (Range range in invalidRange)
                                {
                                    listOfRanges.Remove(range);
                                }

                                // Removes the last range found without a formula. When every cell
                                // still had one, deletedRange is null and Remove returns false.
                                listOfRanges.Remove(deletedRange);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Log(LogLevel.Error, ex);
                    }

                    // The outer catch logs every error and goes on, so this line is always reached. If the
                    // flag stayed set, no further pass would run.
                    _timerBusy = false;
                });
            }
        }
        /// <summary>
        /// Ends one subscription and returns the number of rows removed: what the RTD server's
        /// UpdateTopic reports, plus the rows cleared from the result set. The DELETE URL keeps the
        /// stored URL up to its last "/subscriptions" and appends the context id and reference id.
        /// For example, ".../infoprices/subscriptions" with context "C1" and ref "R1" gives
        /// ".../infoprices/subscriptions/C1/R1". Errors are logged and not thrown.
        /// </summary>
        public async Task<int> ClearSubscription(string referenceId)
        {
            int rowsDeleted = 0;
            try
            {
                // For a missing key, FirstOrDefault returns the default pair, which the next check
                // detects.
                KeyValuePair<string, string> pair = _dictRefUrl.FirstOrDefault(p => p.Key == referenceId);
                string match = "/subscriptions";
                if (!pair.Equals(default(KeyValuePair<string, string>)))
                {
                    if (!string.IsNullOrEmpty(pair.Value))
                    {
                        // Requires "/subscriptions" after position 0. Otherwise nothing is removed
                        // and nothing is logged.
                        if (pair.Value.LastIndexOf(match, StringComparison.Ordinal) > 0)
                        {
                            string url =
                                pair.Value.Substring(
                                    0, pair.Value.LastIndexOf(match, StringComparison.Ordinal) + match.Length) + "/" +
                                UserDefinedFunctions.OpenApiGetContextId() + "/" + referenceId;

                            var resp = GetSnapShot(referenceId);
                            var propertyName = GetIdPropertyName(referenceId);
                            // Removes the URL and the other local maps. url was built above, so
                            // the DELETE still has its target.
                            UnSubscribe(referenceId);
                            var server = ExcelTraderRtdServer.Server;
                            if (server != null)
                            {
                                rowsDeleted = server.UpdateTopic(referenceId);
                            }

                            if (_subscriptionRowCountCollection.ContainsKey(referenceId))
                            {
                                rowsDeleted += ClearSubscriptionResultSet(referenceId);
                            }

                            try
                            {
                                _logger.Log(LogLevel.Information,
                                    "Calling OpenAPi Delete function for removing Subscription for referenceId " +
                                    referenceId);
                                // Local cleanup has already happened; only the call to the service
                                // depends on the user being logged in.
                                if (UserDefinedFunctions.IsUserLoggedIn())
                                {
                                    // ConfigureAwait(false) lets the continuation run off Excel's
                                    // thread. Nothing after this touches Excel.
                                    await DIEngine.Container.Resolve<ExcelHttpService>().Delete(url)
                                        .ConfigureAwait(false);
                                }

                            }
                            catch (Exception e)
                            {
                                _logger.Log(LogLevel.Error, e);
                            }
                        }
                    }
                    else
                    {
                        _logger.Log(LogLevel.Warning, "The URL entry is not correct for snapshot having reference id: " +
                                                  referenceId);
                    }


                }
                else
                {
                    _logger.Log(LogLevel.Warning, "The URL was not found of snapshot having reference id: " +
                                              referenceId);
                }
            }
            catch (Exception e)
            {
                _logger.Log(LogLevel.Error, "Exception Occured while removing Subscription for referenceId " + referenceId, e);
            }
            return rowsDeleted;
        }

        /// <summary>
        /// Copies the keys first, because each ClearSubscription removes its key from _dictRefUrl.
        /// The ids are cleared one after another.
        /// </summary>
        public async Task ClearAllSubscriptions()
        {
            List<string> keys = _dictRefUrl.Keys.ToList();
            foreach (string key in keys)
            {
                _logger.Log(LogLevel.Information, "Clearing subscription for reference id: " + key);
                await ClearSubscription(key);
            }
        }

        /// <summary>
        /// Clears contents and formats of every range recorded for referenceId and sums their row
        /// counts. For example, ranges of 3 and 5 rows return 8. Afterwards it removes the entry,
        /// and also any other entry whose ranges are all null or which holds none, since Any is
        /// false on an empty collection.
        /// </summary>
        private int ClearSubscriptionResultSet(string referenceId)
        {
            int numberOfRowsToBeDeleted = 0;
            try
            {
                try
                {
                    // Screen updating is off while many cells are cleared. The finally block turns
                    // it back on even if clearing throws.
                    _app.ScreenUpdating = false;
                    // The indexer throws for an unknown id. The caller checks ContainsKey first,
                    // and the catch here would log it anyway.
                    _subscriptionRowCountCollection[referenceId].Values.ToList().ForEach((Range range) =>
                    {
                        if (range != null)
                        {
                            numberOfRowsToBeDeleted += range.Rows.Count;
                            range.ClearContents();
                            range.ClearFormats();
                        }
                    });
                }
                catch (Exception ex)
                {
                    _logger.Log(LogLevel.Error, ex);
                }
                finally
                {
                    _app.ScreenUpdating = true;
                }
                
                _subscriptionRowCountCollection.TryRemove(referenceId, out _);

                // ConcurrentDictionary.Keys returns a copy, so removing keys in the loop below
                // does not break the enumeration.
                var removeKeys =
                    _subscriptionRowCountCollection.Keys.Where((key) =>
                    {
                        if (!_subscriptionRowCountCollection[key].Values.Any((range) =>
                        {
                            if (range != null)
                            {
                                return true;
                            }

                            return false;
                        }))
                        {
                            return true;
                        }

                        return false;
                    });

                if (removeKeys != null)
                {
                    foreach (var key in removeKeys)
                    {
                        _subscriptionRowCountCollection.TryRemove(key, out _);
                    }
                }

            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.Error, ex);
            }

            return numberOfRowsToBeDeleted;
        }

        /// <summary>
        /// Stores the snapshot unless one exists for that id, then stamps LastUpdated on whichever
        /// snapshot is stored. Buffered early updates are not replayed here; ApplyBufferedUpdates
        /// does that.
        /// </summary>
        public void AddSnapShot(SubscriptionResponseDynamic snapshot)
        {
            _snapshots.TryAdd(snapshot.ReferenceId, snapshot);
            ResetInActivityTimeOut(snapshot.ReferenceId);
        }

        /// <summary>
        /// Marks the snapshot as active now, which restarts its inactivity window. Nothing happens
        /// for an unknown id or a null snapshot.
        /// </summary>
        private void ResetInActivityTimeOut(string refId)
        {
            if (_snapshots.TryGetValue(refId, out SubscriptionResponseDynamic snapshot))
            {
                if(snapshot != null)
                    snapshot.LastUpdated = DateTime.UtcNow;
            }
        }
        
        /// <summary>
        /// Removes every local record of referenceId: the body mapping reached through
        /// _referenceIdMapper, the URL, the cell list, the snapshot and the first parent cell that
        /// maps to it. It neither calls the service nor clears any cell.
        /// </summary>
        public void UnSubscribe(string referenceId)
        {
            string url;
            string referenceToDelete = string.Empty;
            List<Range> listOfRanges = null;

            if(_referenceIdMapper.TryRemove(referenceId,out referenceToDelete))
            {
                string body = string.Empty;
                _refIdBodyMapping.TryRemove(referenceToDelete, out body);
            }

            _dictRefUrl.TryRemove(referenceId, out url);
            _listOfRanges.TryRemove(referenceId, out listOfRanges);
            _snapshots.TryRemove(referenceId, out SubscriptionResponseDynamic response);
            var cellRef = ParentCellRange.FirstOrDefault(item => item.Value == referenceId).Key;

            if (cellRef != null)
            {
                // referenceId is reused as the out variable. Its value is not read again after
                // this.
                ParentCellRange.TryRemove(cellRef, out referenceId);
            }
        }

        /// <summary>
        /// Inserts the URL, or replaces the one already stored for refId.
        /// </summary>
        public void AddUrlForRef(string url, string refId)
        {
            _dictRefUrl.AddOrUpdate(refId, url, (r, u) => url);
        }

        /// <summary>
        /// Returns null when no URL is stored for referenceId.
        /// </summary>
        public string GetUrl(string referenceId)
        {
            KeyValuePair<string, string> pair = _dictRefUrl.FirstOrDefault(a => a.Key == referenceId);
            if (pair.Equals(default(KeyValuePair<string, string>)))
            {
                return null;
            }
            
            return pair.Value;
        }

        public SubscriptionResponseDynamic GetSnapShot(string refId)
        {
            _snapshots.TryGetValue(refId, out SubscriptionResponseDynamic snapShot);
            return snapShot;
        }

        /// <summary>
        /// A WebSocket message holds one response object. Any other message holds an array, of
        /// which only the first element is used. An empty string, an empty array or a null Data
        /// field changes nothing.
        /// </summary>
        public void HandleSubscriptionData(string json, bool isWebSocketImplementation=false)
        {
            if (json == string.Empty)
            {
                return;
            }

            StreamingResponseJtoken response=null;
            if (isWebSocketImplementation)
            {
                response=JsonConvert.DeserializeObject<StreamingResponseJtoken>(json);
            }
            else
            {
                var result = JsonConvert.DeserializeObject<StreamingResponseJtoken[]>(json);
                if (result.Length == 0)
                {
                    return;
                }

                response = result[0];
            }
          
            if (response.Data == null)
            {
                return;
            }

            _logger.Log(LogLevel.Information, "ExcelStreaming: Streaming response received " + json);

           // The snapshot may not exist yet. In that case UpdateSnapShot buffers the response.
           var snapShot = GetSnapShot(response.ReferenceId);
            UpdateSnapShot(snapShot, response);
        }

        /// <summary>
        /// Merges one streamed response into the snapshot. Each update row is matched to a snapshot
        /// row on the id property. When the update has no id value, it goes to the single object or
        /// to the first row. An unmatched row is added and gets a new formula row. A row marked
        /// __meta_deleted is removed. Any other row is merged in place and its RTD topic is
        /// refreshed.
        /// </summary>
        public void UpdateSnapShot(SubscriptionResponseDynamic snapShot, StreamingResponseJtoken streamResponse)
        {
            // A single object is wrapped, so {"Uic":21,"Bid":1.1} is handled as a one-row array.
            JArray data = streamResponse.Data as JArray ?? new JArray(streamResponse.Data);
            // Runs before the null check, but it only stamps snapshots that are already stored.
            ResetInActivityTimeOut(streamResponse.ReferenceId);

            if (snapShot == null)
            {
                // Updates that arrive before AddSnapShot are held here and replayed by
                // ApplyBufferedUpdates, under the same lock.
                lock (_snapShotSync) _buffer.Add(streamResponse);
                _logger.Log(LogLevel.Warning, "ExcelStreaming: buffer added, snapshot not created yet for reference id " +
                                            streamResponse.ReferenceId);
                return;
            }

            JArray snapshotData;
            // The snapshot is one of three shapes: an object with a "Data" array, a bare array, or
            // a single object.
            if (!(snapShot.Snapshot is JArray) && snapShot.Snapshot["Data"] != null)
            {
                snapshotData = (JArray)snapShot.Snapshot["Data"];
            }
            else if (snapShot.Snapshot is JArray)
            {
                snapshotData = (JArray)snapShot.Snapshot;
            }
            else
            {
                snapshotData = new JArray(snapShot.Snapshot);
            }

            string propertyName = GetIdPropertyName(streamResponse.ReferenceId);

            foreach(var item in data)
            {
                JObject update = item.ToObject<JObject>();
                var result = update.TryGetValue(propertyName, StringComparison.InvariantCultureIgnoreCase, out JToken idToken);
                string propertyValue = null;
                if (result)
                {
                    // Adopts the casing found in the update, for example "uic" instead of "Uic".
                    // Since the update is a top-level object, its Path is just the property name.
                    // Later items and the case-sensitive snapshot lookup then use this casing.
                    propertyName = idToken.Path;
                    propertyValue = idToken.Value<string>();
                }                
                JToken dataItem = null;
                if (!string.IsNullOrWhiteSpace(propertyValue))
                {
                    // get the item that needs to be update from snapshot or create new one
                    dataItem = snapshotData.FirstOrDefault(itemtest => itemtest[propertyName].Value<string>() == propertyValue  );
                }
                else if (!(snapShot.Snapshot is JArray) && snapShot.Snapshot["Data"] == null)
                {
                    dataItem = snapShot.Snapshot;
                }
                else if (snapShot.Snapshot is JArray)
                {
                    dataItem = snapshotData[0];
                }
                else if (snapShot.Snapshot["Data"].Count() > 0)
                {
                    dataItem = snapShot.Snapshot["Data"][0];
                }

                if (dataItem == null)
                {
                    // Re-checks under the lock, so that of two updates adding the same new id,
                    // only the first one adds a row.
                    lock (_lockObject)
                    {
                        if (!string.IsNullOrWhiteSpace(propertyValue))
                        {
                            dataItem = snapshotData.FirstOrDefault(itemtest => itemtest[propertyName].Value<string>() == propertyValue);
                        }

                        if (dataItem == null)
                        {
                            // A deletion of an item the snapshot doesn't hold changes nothing.
                            if (update["__meta_deleted"] != null) continue;
                            snapshotData.Add(update);
                            // Queues an OPENAPISUBSCRIBERTD formula for the new row below each
                            // display cell.
                            RefreshRtdFormula(streamResponse.ReferenceId, propertyName, propertyValue, "inserted");
                            continue;
                        }
                    }
                }

                // The marker's presence alone means removal; its value is not read.
                if (update["__meta_deleted"] != null)
                {
                    snapshotData.Remove(dataItem);

                    RefreshRtdFormula(streamResponse.ReferenceId, propertyName, propertyValue, "deleted");
                }
                else
                {
                    _logger.Log(LogLevel.Information, "ExcelStreaming: Updating streaming response in snapshot for reference id " + streamResponse.ReferenceId);
                    UpdateProperty(dataItem, update);

                    var server = ExcelTraderRtdServer.Server;
                    if (server != null)
                    {
                        // Passes the row's id value so the server can refresh that row's topic.
                        server.UpdateTopic(streamResponse.ReferenceId, propertyValue);
                    }                    
                }
            }            
        }

        /// <summary>
        /// Applies an insert or delete to the sheet. For an insert, it finds the first free row
        /// below each display cell and writes a formula spanning headerCount columns. For example,
        /// ref "R1", id "Uic" and value "21" give =OPENAPISUBSCRIBERTD("R1","Uic","21"). For a
        /// delete, it asks the RTD server to update the topic. The id needs an entry in
        /// ExcelSubscriptionList, because GetHeaders splits it before the ranges are checked.
        /// </summary>
        private void RefreshRtdFormula(string referenceId, string idName, string uniqueValue, string operation)
        {
            List<Range> ranges;
            _listOfRanges.TryGetValue(referenceId, out ranges);
            _ = ExcelSubscriptionList.TryGetValue(referenceId, out var parametersList);
            var headerCount = GetHeaders(parametersList).Count();
            if (ranges != null)
            {
                switch (operation)
                {
                    case "inserted":
                        // Writing formulas changes cells, so the work is queued to run as a macro
                        // on Excel's thread.
                        ExcelAsyncUtil.QueueAsMacro(() =>
                        {
                            try
                            {
                                for (int i = 0; i < ranges.Count(); i++)
                                {
                                    Range range = FindEmptyRow(ranges[i], headerCount);
                                    string formula = "=OPENAPISUBSCRIBERTD(\"" +
                                                     referenceId + "\",\"" +
                                                     idName + "\",\"" +
                                                     uniqueValue + "\")";
                                    range.FormulaArray = formula;
                                }
                            }
                            catch (Exception ex)
                            {
                                _logger.Log(LogLevel.Error, ex);
                            }
                        });
                        break;
                    case "deleted":
                        ExcelAsyncUtil.QueueAsMacro(() =>
                        {
                            try
                            {
                                ExcelTraderRtdServer.Server.UpdateTopic(referenceId, uniqueValue);
                            }
                            catch (Exception ex)
                            {
                                _logger.Log(LogLevel.Error, ex);
                            }
                        });
                        break;
                }
            }
        }

        /// <summary>
        /// Steps down one row at a time from the given cell until it reaches a cell that isn't part
        /// of an array formula. It then widens that cell to one row by headerCount columns. For
        /// example, from A1 with arrays in A2:A4 and headerCount 3, it checks A2 to A5 and returns
        /// A5:C5. The starting cell itself is never checked.
        /// </summary>
        private Range FindEmptyRow(Range range, int headerCount)
        {
            int rowOffset = 1;
            bool rangeHasArray = true;
            
            do
            {
                range = range.Offset[rowOffset, 0];
                if (!range.HasArray)
                    rangeHasArray = false;
            } while (rangeHasArray);
            
            range = range.Resize[1, headerCount]; 
            return range;
        }

        /// <summary>
        /// Merges update into dataItem by JSON path, recursing into nested objects. An array update
        /// replaces the whole array at its path. A leaf value replaces the value at its path. Paths
        /// come from the update's own root, so for dataItem {"Quote":{"Bid":1,"Ask":2}} and update
        /// {"Quote":{"Bid":3}}, the path "Quote.Bid" becomes 3 and Ask is kept.
        /// </summary>
        public void UpdateProperty(JToken dataItem, JToken update)
        {
            if (update is JArray)
            {
                var updateToken = dataItem.SelectToken(update.Path);
                if (updateToken != null)
                {
                    updateToken.Replace(update);
                }
                else
                {
                    _logger.Log(LogLevel.Information,
                        $"ExcelStreaming:UpdateProperty(Array):token not found in data item for path: \n Update: {update} \n Token:{dataItem}");

                    // When the path is missing, JsonUtility.AddMissingProperty is called and the
                    // path is looked up again. The value is written only if the path then
                    // resolves.
                    JsonUtility.AddMissingProperty(dataItem, update.Path);

                    updateToken = dataItem.SelectToken(update.Path);
                    if (updateToken != null)
                    {
                        updateToken.Replace(update);
                    }

                    _logger.Log(LogLevel.Information,
                        $"ExcelStreaming:UpdateProperty(Array):token added in data item for path: \n Update: {update} \n Token:{dataItem}");
                }

                return;
            }

            foreach (var property in ((JObject) update).Properties())
            {
                // A value with children, such as an object or a non-empty array, is handled as
                // nested. Primitives and empty containers are replaced as leaves.
                if (property.Value.Children().Any())
                {
                    if (dataItem.SelectToken(property.Path) == null) // IncompleteData Handling
                    {
                        // If the row itself is an array, the property's value is merged against
                        // that array instead.
                        if (dataItem is JArray)
                        {
                            UpdateProperty(dataItem, property.Value);
                            continue;
                        }

                        _logger.Log(LogLevel.Information,
                            $"ExcelStreaming:UpdateProperty:token not found in data item for path:\n Update: {update} \n DataItem:{dataItem} \n Property: {property}");
                        JsonUtility.AddMissingProperty(dataItem, property.Path);
                        var updateToken = dataItem.SelectToken(property.Path);
                        if (updateToken != null)
                        {
                            updateToken.Replace(property.Value);
                        }

                        _logger.Log(LogLevel.Information,
                            $"ExcelStreaming:UpdateProperty:token added in data item for path:\n Update: {update} \n DataItem:{dataItem} \n Property: {property}");
                        continue;
                    }

                    UpdateProperty(dataItem, property.Value);
                }
                else
                {
                    var updateToken = dataItem.SelectToken(property.Path);
                    if (updateToken != null)
                    {
                        updateToken.Replace(property.Value);
                        continue;
                    }

                    _logger.Log(LogLevel.Information,
                        $"ExcelStreaming:UpdateProperty:token not found in data item for path:\n Update: {update} \n DataItem:{dataItem} \n Property: {property}");
                    JsonUtility.AddMissingProperty(dataItem, property.Path);
                    updateToken = dataItem.SelectToken(property.Path);
                    if (updateToken != null)
                    {
                        updateToken.Replace(property.Value);
                    }

                    _logger.Log(LogLevel.Information,
                        $"ExcelStreaming:UpdateProperty:token added in data item for path:\n Update: {update} \n DataItem:{dataItem} \n Property: {property}");
                }
            }
        }

        /// <summary>
        /// Names the property that identifies a row of this subscription, or returns null when no
        /// URL is stored. SampleService is asked first. Otherwise the name comes from the URL
        /// segment before "subscriptions": lowercased, title-cased, with a trailing "s" dropped
        /// (except for "news"), plus "Id", and then four renames. For example,
        /// ".../infoprices/subscriptions" gives "Infoprice", then "InfopriceId", which becomes
        /// "Uic"; ".../positions/subscriptions" gives "PositionId".
        /// </summary>
        public string GetIdPropertyName(string refId)
        {
            string urlFromJson = string.Empty;
            // TryGetValue sets the out value to null when the key is missing, which the next check
            // relies on.
            _dictRefUrl.TryGetValue(refId, out urlFromJson);

            if (urlFromJson == null)
                return null;
            
            if(DIEngine.Container != null)
            {
                var sampleService = DIEngine.Container.Resolve<SampleService.SampleService>();
                var sampleIdName = sampleService.GetUniqueIdForEndPoint(urlFromJson);
                if (!string.IsNullOrEmpty(sampleIdName))
                {
                    return sampleIdName;
                }
            }

            // The URL needs a segment exactly equal to "subscriptions" with a segment before it.
            // Both slash and backslash separate segments.
            string[] splitURL = urlFromJson.Split(new char[] { '/', '\\' });
            string urlSubString = splitURL[splitURL.ToList().IndexOf("subscriptions") - 1].ToLowerInvariant();
            // ToTitleCase capitalises only the first letter here because the text was lowercased
            // first, so "infoprices" becomes "Infoprices".
            urlSubString = new CultureInfo("en-US",false).TextInfo.ToTitleCase(urlSubString);

            string iddName = (urlSubString.EndsWith("s") && !urlSubString.ToLowerInvariant().Equals("news") ? urlSubString.Substring(0, urlSubString.Length - 1) : urlSubString) + "Id";

            if (iddName == "InfopriceId" || iddName == "InstrumentId")
            {
                iddName = "Uic";
            }

            if (iddName == "BalanceId")
            {
                iddName = "ReferenceId";
            }

            if (iddName == "ChartId")
            {
                iddName = "Time";
            }

            if(iddName == "EventId")
            {
                iddName = "DataLevel";
            }

            return iddName;
        }

        /// <summary>
        /// Removes the first "?$top={$top}", so "a/b?$top={$top}" becomes "a/b". Any later copy is
        /// left in place.
        /// </summary>
        public string FormatSubscriptionUri(string url)
        {
            string substring = "?$top={$top}";
            if (url.Contains(substring))
            {
                int index = url.IndexOf(substring);
                url = url.Remove(index, substring.Length);
            }

            return url;
        }

        /// <summary>
        /// Rebuilds subscriptions, or all stored ones when refIds is null. For each id with a
        /// tracked parent cell, it clears the subscription and then rewrites the cell's formula in
        /// a macro so Excel evaluates it again and subscribes anew. Ids without a parent cell are
        /// skipped. The cell is read before ClearSubscription, because UnSubscribe removes the
        /// ParentCellRange entry.
        /// </summary>
        public async void ResetSubscription(string[] refIds=null)
        {
            if (refIds == null)
            {
                refIds = _dictRefUrl.Keys.ToArray();
            }

            foreach (var referenceId in refIds)
            {
                try
                {
                    _logger.Log(LogLevel.Warning,
                        "Resetting subscription for reference id: "+referenceId);
                    var parent = ParentCellRange.FirstOrDefault(item => item.Value == referenceId);
                    Range range = parent.Key;
                    if (range != null)
                    {
                        // Not awaited, so errors inside it don't reach the catch blocks below.
                        // ClearSubscription logs its own errors.
                        ClearSubscription(referenceId);
                       
                            ExcelAsyncUtil.QueueAsMacro(() =>
                            {
                                // Writes the cell's formula text back as a plain formula, which
                                // makes Excel evaluate the cell again.
                                dynamic formulaResult = Convert.ToString(range.FormulaArray);
                                range.Formula = formulaResult;
                            });
                       

                    }
                }
                catch (TaskCanceledException tce)
                {
                    _logger.Log(LogLevel.Error,
                        "Task Cancelled due to Timeout or server exception: " + tce);
                }
                catch (Exception ex)
                {
                    _logger.Log(LogLevel.Error,
                        "Exception Occured while removing Subscription " + ex);
                }
            }
        }

        /// <summary>
        /// A "nonewdata" heartbeat counts as activity for its originating reference id. Every other
        /// reason is only logged. Null or empty input is ignored, and any exception is logged, not
        /// thrown.
        /// </summary>
        public void HandleHeartBeat(HeartBeat[] heartBeats)
        {
            try
            {
                if (heartBeats == null || heartBeats.Length == 0)
                {
                    return;
                }

                foreach (var heartBeat in heartBeats)
                {
                    string heartbeatReasonLowercase = heartBeat.Reason.ToLowerInvariant();
                    switch (heartbeatReasonLowercase)
                    {
                        case "nonewdata":
                            ResetInActivityTimeOut(heartBeat.OriginatingReferenceId);
                            break;
                        case "subscriptiontemporarilydisabled":
                            {
                                _logger.Log(LogLevel.Warning,
                                    $"NetPosition: Heart Beat received-{heartbeatReasonLowercase}");
                                break;
                            }
                        case "subscriptionpermanentlydisabled":
                            {
                                _logger.Log(LogLevel.Warning,
                                    $"NetPosition: Heart Beat received-{heartbeatReasonLowercase}");
                                break;
                            }
                        default:
                            {
                                _logger.Log(LogLevel.Warning,
                                    $"NetPosition: Heart Beat received-{heartbeatReasonLowercase}");
                                break;
                            }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.Error, $"Exception while Handling heart beat. {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Removes each handler before adding it, so repeated calls leave each one attached once.
        /// </summary>
        private void AttachHandler()
        {
            _logger.Log(LogLevel.Information,
                $"Attached Check InActivity Time Handler for balance.");
            _heartBeatHandler.CheckInactivityTime -= _heartBeatHandler_CheckInactivityTime;
            _heartBeatHandler.CheckInactivityTime += _heartBeatHandler_CheckInactivityTime;

            _resetStreamingHandler.ResetSubscription -= ResetSubscription;
            _resetStreamingHandler.ResetSubscription += ResetSubscription;

            _heartBeatHandler.OnHeartBeat -= HandleHeartBeat;
            _heartBeatHandler.OnHeartBeat += HandleHeartBeat;
        }

        /// <summary>
        /// The timer starts at once, so cleanup ticks can begin before the three-argument
        /// constructor finishes.
        /// </summary>
        public ExcelSubscriptionHandler()
        {
            _cleanUpTimer = new System.Timers.Timer(5000) { AutoReset = true };
            _cleanUpTimer.Elapsed -= CleanUpForDeletedFormula;
            _cleanUpTimer.Elapsed += CleanUpForDeletedFormula;
            _cleanUpTimer.Start();
        }        
        /// <summary>
        /// A snapshot is stale when LastUpdated is null or older than its InactivityTimeout in
        /// seconds. For example, with a timeout of 30 and an update 45 s ago, 45 &gt; 30 and the id
        /// is reset. Null snapshots are skipped.
        /// </summary>
        private void _heartBeatHandler_CheckInactivityTime()
        {
            try
            {
                var refIds = _snapshots.Where(item =>
                    {
                        if (item.Value == null)
                            return false;

                        if (item.Value.LastUpdated != null && ((DateTime.UtcNow - item.Value.LastUpdated.Value).TotalSeconds <= item.Value.InactivityTimeout))
                        {
                            return false;
                        }

                        return true;

                    })
                    .Select(item => item.Value.ReferenceId);
                // Materialises the lazy query once, so the filter is not run again when the ids
                // are logged and passed on.
                var enumerable = refIds as string[] ?? refIds.ToArray();
                if (!enumerable.Any())
                {
                    return;
                }

                var array = enumerable.ToArray();
                _logger.Log(LogLevel.Warning,
                    $"Subscription: Inactivity timeout hit. Raising request for reseting subscriptions for ref ids."+string.Join(",", array));
                ResetSubscription(array);
            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.Error, $"Exception while handling inactivity timeout. {ex.Message}", ex);
            }
        }
        
        /// <summary>
        /// Gives a new id on each call: "ExcelTrader_" followed by a new GUID.
        /// </summary>
        public string GetExcelTraderRefid()
        {
            return $"ExcelTrader_{Guid.NewGuid()}";
        }

        /// <summary>
        /// Chains to the parameterless constructor, so the cleanup timer is already running. It
        /// then rejects null dependencies and attaches the event handlers.
        /// </summary>
        public ExcelSubscriptionHandler(IResetSubscriptionsHandler resetSubscriptionsHandler, IHeartBeatHandler heartBeatHandler, ILogger logger): this()
        {
            if (heartBeatHandler == null)
            {
                throw new ArgumentNullException(nameof(heartBeatHandler));
            }

            if (resetSubscriptionsHandler == null)
            {
                throw new ArgumentNullException(nameof(resetSubscriptionsHandler));
            }
            if (logger == null)
            {
                throw new ArgumentNullException(nameof(logger));
            }

            _resetStreamingHandler = resetSubscriptionsHandler;
            _heartBeatHandler = heartBeatHandler;
            _logger = logger;
            AttachHandler();
        }

        public ConcurrentDictionary<string, object[,]> RefIdToHeaderMapping { get; } = new ConcurrentDictionary<string, object[,]>();

        /// <summary>
        /// Builds the sheet array from the stored snapshot without calling the server. Row 0 holds
        /// the headers and the rows follow, with the first header and first column left out. For
        /// example, "Uic,Bid,Ask" and two rows give a 3×2 array with headers Bid and Ask. Returns
        /// null when there is no snapshot or parameter list.
        /// </summary>
        public object GetCachedSubscriptionResult(string refId)
        {
            var snapShot = GetSnapShot(refId);
            if (snapShot == null || !ExcelSubscriptionList.TryGetValue(refId, out var parametersList))
            {
                return null;
            }

            var headers = GetHeaders(parametersList);
            var rows = ExcelHttpService.GetObjectResponse(snapShot.Snapshot, parametersList, url: GetUrl(refId));
            var result = new object[rows.GetLength(0) + 1, headers.Length - 1];
            for (int column = 1; column < headers.Length; column++)
            {
                result[0, column - 1] = headers[column];
                for (int row = 0; row < rows.GetLength(0); row++) result[row + 1, column - 1] = rows[row, column];
            }
            return result;
        }

        public ConcurrentDictionary<Range, KeyValuePair<string, string>> CommandsByCell { get; } = new ConcurrentDictionary<Range, KeyValuePair<string, string>>();

        public ConcurrentDictionary<string, Range> ChildCellRange { get; } = new ConcurrentDictionary<string, Range>();

        public ConcurrentDictionary<string, string> RefIdToSubscriptionParms { get; } = new ConcurrentDictionary<string, string>();

        public ConcurrentDictionary<string, InstrumentIdentity> InstrumentsBySymbol { get; } = new ConcurrentDictionary<string, InstrumentIdentity>();

        public RenmebexClients AttachedRenmebexClients { get; } = new RenmebexClients();

        /// <summary>
        /// Fetches data through ApiClient and indexes instruments by symbol. Only items with
        /// Symbol, Identifier and AssetType are indexed, and a later item replaces an earlier one
        /// with the same symbol.
        /// </summary>
        public async Task<RefDataResponse> GetDataAsync(string uri, JObject queryParams)
        {
            var response = await DIEngine.Container.Resolve<ApiClient>().GetDataAsync(uri, queryParams).ConfigureAwait(false);
            // Instruments read are kept by symbol, so a subscription may name its Uic by symbol.
            foreach (var item in response?.Data.OfType<JObject>().Where(i => i["Symbol"] != null && i["Identifier"] != null && i["AssetType"] != null) ?? Enumerable.Empty<JObject>())
                InstrumentsBySymbol[(string)item["Symbol"]] = new InstrumentIdentity((int)item["Identifier"], (string)item["AssetType"]);
            return response;
        }

        /// <summary>
        /// Empty entries are dropped but spaces are kept, so "Uic,,Bid" gives two headers and "
        /// Bid" keeps its leading space.
        /// </summary>
        public string[] GetHeaders(string parametersList)
        {
            return parametersList.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the cleanup timer is released. Subscriptions and the attached event handlers are
        /// left as they are, and repeat calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing && _cleanUpTimer != null)
                {
                    _cleanUpTimer.Dispose();
                }

                _disposed = true;
            }
        }
    }
}
