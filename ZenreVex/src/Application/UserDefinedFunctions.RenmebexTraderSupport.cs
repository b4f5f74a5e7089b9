using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using Microsoft.Practices.Unity;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OpenApiClientLib.Models.Dynamic;
using ZenreVex.Application.Contracts;
using ZenreVex.Application.RTDServer;
using ZenreVex.Utilities;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;

namespace ZenreVex.Application
{
    public partial class UserDefinedFunctions
    {
        /// <summary>
        /// Subscriptions of RENMEBEXTraderGetSubscription and requests of RENMEBEXTraderGetRefData
        /// are started one at a time.
        /// </summary>
        private static readonly object _rtdMutex = new object();

        private const string _noDataMessage = NoContentMessage;

        /// <summary>
        /// The SetUpRTD that RENMEBEXTraderGetSubscription reaches by reflection.
        /// </summary>
        private static readonly Type[] SetUpRtdParameters = { typeof(ExcelReference), typeof(Range), typeof(ISubscriptionDataHandler), typeof(JToken), typeof(string), typeof(string[]), typeof(string), typeof(ExcelTraderRtdServer) };

        /// <summary>
        /// Lays out a subscription of RENMEBEXTraderGetSubscription: the snapshot (kept under refId
        /// when given and not kept yet), its columns (the headers right of an A-column formula, else
        /// the id and the plain fields of its first item) and, through SubscribeFx, the header row
        /// and one OPENAPISUBSCRIBERTD row per item under the formula cell, whose topics are the RTD
        /// server's. Returns the reference id the cell keeps.
        /// </summary>
        private static string SetUpRTD(ExcelReference currentCell, Range currentCellRange, ISubscriptionDataHandler excelSubscriptionHandler,
            JToken snapshot, string refId, string[] columnHeaders, string arguments, ExcelTraderRtdServer rtd)
        {
            if (snapshot != null && excelSubscriptionHandler.GetSnapShot(refId) == null)
                excelSubscriptionHandler.AddSnapShot(new SubscriptionResponseDynamic { ReferenceId = refId, Snapshot = snapshot });
            var headers = FieldsOf(excelSubscriptionHandler.GetSnapShot(refId)?.Snapshot, excelSubscriptionHandler.GetIdPropertyName(refId), columnHeaders);
            var parametersList = string.Join(",", headers);
            excelSubscriptionHandler.ExcelSubscriptionList[refId] = parametersList;
            SubscribeFx(arguments, refId, headers, parametersList, excelSubscriptionHandler, currentCell, currentCellRange);
            return refId;
        }

        /// <summary>
        /// Lays out reference data of RENMEBEXTraderGetRefData: the item's fields (the headers right
        /// of an A-column formula, else its plain fields) over their values, right of the formula cell.
        /// </summary>
        private static void SetUpRTD(ExcelReference currentCell, Range currentCellRange, ISubscriptionDataHandler excelSubscriptionHandler,
            JObject item, string refId, string[] columnHeaders, string arguments)
        {
            var fields = FieldsOf(item, null, columnHeaders);
            var table = new object[2, fields.Length];
            for (int column = 0; column < fields.Length; column++)
            {
                table[0, column] = fields[column];
                table[1, column] = item.SelectToken(fields[column])?.ToString() ?? string.Empty;
            }
            excelSubscriptionHandler.RefIdToHeaderMapping[refId] = table;
            ExcelAsyncUtil.QueueAsMacro(() => new ExcelReference(currentCell.RowFirst, currentCell.RowFirst + 1,
                currentCell.ColumnFirst + 1, currentCell.ColumnFirst + fields.Length, currentCell.SheetId).SetValue(table));
        }

        /// <summary>
        /// The reference id of a cell's subscription: the same for the same cell, uri and arguments,
        /// so a recalculation finds the observable it started instead of subscribing again.
        /// </summary>
        private static string CellRefId(ExcelReference cell, string uri, string arguments)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
                return new Guid(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes($"{cell.SheetId}|{cell.RowFirst}|{cell.ColumnFirst}|{uri}|{arguments}"))).ToString();
        }

        /// <summary>
        /// The non-empty given headers, else the JSON paths of the plain fields of the first item
        /// (of a list, of a Data list, or the object itself), idName first.
        /// </summary>
        internal static string[] FieldsOf(JToken snapshot, string idName, string[] columnHeaders = null)
        {
            var given = columnHeaders?.Where(header => !string.IsNullOrEmpty(header)).ToArray();
            if (given?.Length > 0) return given;
            var item = (snapshot is JArray list ? list.FirstOrDefault() : snapshot?["Data"] is JArray data ? data.FirstOrDefault() : snapshot) as JObject;
            var fields = item?.Properties().SelectMany(p => p.Value is JObject child
                ? child.Properties().Where(c => c.Value is JValue).Select(c => p.Name + "." + c.Name)
                : p.Value is JValue ? new[] { p.Name } : new string[0]).ToList() ?? new System.Collections.Generic.List<string>();
            return (string.IsNullOrEmpty(idName) ? fields : new[] { idName }.Concat(fields.Where(f => f != idName))).ToArray();
        }
    }

    /// <summary>
    /// The subscription handler of each workbook, by workbook name: the container's handler, which
    /// the streamed data reaches. A new container (log out, other environment) starts a new map.
    /// </summary>
    internal static class ExcelAdapter
    {
        private static UnityContainer _container;
        private static ConcurrentDictionary<string, ISubscriptionDataHandler> _handlers;

        public static ConcurrentDictionary<string, ISubscriptionDataHandler> RenmebexWorkBookVsDataHandler
        {
            get
            {
                if (_handlers == null || _container != DIEngine.Container)
                {
                    _container = DIEngine.Container;
                    _handlers = new ConcurrentDictionary<string, ISubscriptionDataHandler>();
                }
                return _handlers;
            }
        }
    }

    /// <summary>
    /// An observable of one value: the function, given the calling cell's value after the
    /// calculation that made the observable, run on a pool thread. It stays open, so the cell
    /// keeps the value while its formula and parameters stay the same.
    /// </summary>
    public class ExcelObserver : IExcelObservable
    {
        private readonly Func<object, object> _function;
        private readonly ExcelReference _caller;

        public ExcelObserver(Func<object, object> function)
        {
            _function = function;
            _caller = XlCall.Excel(XlCall.xlfCaller) as ExcelReference;
        }

        public IDisposable Subscribe(IExcelObserver observer)
        {
            // The cell's value is read once the calculation that made the observable is over.
            ExcelAsyncUtil.QueueAsMacro(() =>
            {
                var cellValue = _caller?.ConvertExcelReferenceToRange2().Value;
                Task.Run(() =>
                {
                    try
                    {
                        observer.OnNext(_function(cellValue));
                    }
                    catch (Exception e)
                    {
                        observer.OnError(e);
                    }
                });
            });
            return new System.Threading.CancellationTokenSource();
        }
    }

    /// <summary>
    /// A subscription client per subscription uri; asking for an uri gives its client.
    /// </summary>
    public class RenmebexClients : ConcurrentDictionary<string, RenmebexClient>
    {
        public new RenmebexClient this[string uri] => GetOrAdd(uri, u => new RenmebexClient(u));
    }

    /// <summary>
    /// Creates subscriptions of one uri through CreateSubscription: the arguments (wrapped as the
    /// request's Arguments unless they hold them) with the session's ContextId and the reference id,
    /// so the handler keeps the snapshot and uri under that id and the streamed data reach it.
    /// </summary>
    public class RenmebexClient
    {
        public RenmebexClient(string uri)
        {
            Uri = uri;
        }

        public string Uri { get; }

        public async Task<SubscriptionResponseDynamic> CreateSubscriptionAsync(JObject arguments, string referenceId)
        {
            var request = arguments["Arguments"] != null ? (JObject)arguments.DeepClone() : new JObject { ["Arguments"] = arguments.DeepClone() };
            request["ContextId"] = request["ContextId"] ?? UserDefinedFunctions.OpenApiGetContextId();
            request["ReferenceId"] = referenceId;
            request["RefreshRate"] = request["RefreshRate"] ?? 1000;
            var response = await UserDefinedFunctions.CreateSubscription(referenceId, request.ToString(Formatting.None), Uri).ConfigureAwait(false);
            var handler = DIEngine.Container.Resolve<ISubscriptionDataHandler>();
            response.Fields = string.Join(",", UserDefinedFunctions.FieldsOf(response.Snapshot, handler.GetIdPropertyName(referenceId)));
            handler.ExcelSubscriptionList.TryAdd(referenceId, response.Fields);
            return response;
        }
    }

    /// <summary>
    /// An instrument's keys, as reference data give them.
    /// </summary>
    public class InstrumentIdentity
    {
        public InstrumentIdentity(int uic, string assetType)
        {
            IdentityKeys = new Keys { UIC = uic, AssetType = assetType };
        }

        public Keys IdentityKeys { get; }

        public class Keys
        {
            public int UIC { get; set; }
            public string AssetType { get; set; }
        }
    }
}
