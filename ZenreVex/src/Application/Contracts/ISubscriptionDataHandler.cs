using Microsoft.Office.Interop.Excel;
using OpenApiClientLib.Models.Dynamic;
using OpenApiClientLib.Models.Subscription;
using OpenApiClientLib.Models.RefData;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ZenreVex.Application.Contracts
{
    /// <summary>
    /// Handles streamed subscription data and snapshots and maps them onto worksheet ranges, keyed
    /// by reference id.
    /// </summary>
    public interface ISubscriptionDataHandler
    {
        /// <summary>
        /// ConcurrentDictionary makes each single call atomic, but a lookup followed by a separate
        /// add on these maps is not.
        /// </summary>
        ConcurrentDictionary<string, string> ActualRefToUriMapping { get; }

        string GetExcelTraderRefid();

        string GetIdPropertyName(string refId);

        string GetUrl(string referenceId);

        void HandleSubscriptionData(string json, bool isWebSocketImplementation = false);

        void AddRange(string referenceId, Range r);

        /// <summary>
        /// A bare call passes null, not an empty array.
        /// </summary>
        void ResetSubscription(string[] refId = null);

        void HandleHeartBeat(HeartBeat[] heartBeats);

        void AddUrlForRef(string url, string refId);

        void AddSnapShot(SubscriptionResponseDynamic snapshot);

        void UnSubscribe(string referenceId);

        SubscriptionResponseDynamic GetSnapShot(string refId);

        void UpdateSnapShot(SubscriptionResponseDynamic snapShot, StreamingResponseJtoken streamResponse);

        void ApplyBufferedUpdates(string referenceId);

        void ClearBuffer();

        ConcurrentDictionary<string, string> RefIdToActualBodyMapping { get; }

        string[] GetHeaders(string parametersList);

        ConcurrentDictionary<string, string> ExcelSubscriptionList { get; }

        ConcurrentDictionary<Range, string> ParentCellRange { get; }

        string FormatSubscriptionUri(string uri);

        ConcurrentDictionary<string, string> RefToUriMapping { get; }

        ConcurrentDictionary<string, List<Range>> ListOfRanges { get; }

        ConcurrentDictionary<string, ConcurrentDictionary<string, Range>> SubscriptionRowCountCollection { get; }

        /// <summary>
        /// Failures surface only when the returned task is awaited.
        /// </summary>
        Task<int> ClearSubscription(string referenceId);

        Task ClearAllSubscriptions();
        /// <summary>
        /// The part of the table that was last written next to a subscription formula.
        /// </summary>
        ConcurrentDictionary<string, object[,]> RefIdToHeaderMapping { get; }
        /// <summary>
        /// The table of the snapshot, headers over rows, without its first column, which the
        /// formula's own cell heads; null while there is no snapshot.
        /// </summary>
        object GetCachedSubscriptionResult(string refId);

        /// <summary>
        /// Formula cell to the uri and arguments it was last called with.
        /// </summary>
        ConcurrentDictionary<Range, KeyValuePair<string, string>> CommandsByCell { get; }

        /// <summary>
        /// Reference id to its formula cell, the reverse of ParentCellRange.
        /// </summary>
        ConcurrentDictionary<string, Range> ChildCellRange { get; }

        ConcurrentDictionary<string, string> RefIdToSubscriptionParms { get; }

        /// <summary>
        /// Instrument symbol to its Uic and AssetType, from the reference data read so far.
        /// </summary>
        ConcurrentDictionary<string, InstrumentIdentity> InstrumentsBySymbol { get; }

        /// <summary>
        /// A subscription client per subscription uri.
        /// </summary>
        RenmebexClients AttachedRenmebexClients { get; }

        Task<RefDataResponse> GetDataAsync(string uri, JObject queryParams);
    }
}
