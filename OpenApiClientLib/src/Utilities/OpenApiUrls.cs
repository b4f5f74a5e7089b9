/*
 * Holds relative request paths with no leading slash, grouped under trade, port and ref prefixes.
 * Many paths are composite format strings whose {n} placeholders must be filled with
 * string.Format. Passing fewer arguments than the highest index throws FormatException. Passing
 * extra arguments is ignored.
 */
namespace OpenApiClientLib.Utilities
{
    /// <summary>
    /// Open API URLS
    /// </summary>
    public class OpenApiUrls
    {
        #region Trading

        /// <summary>
        /// Same text as PriceSubscriptionUrl, so the two are interchangeable.
        /// </summary>
        public const string TradingSubscriptionUrl = "trade/v1/prices/subscriptions";
        public const string TradingBatchUrl = "trade/batch";

        #endregion Trading

        #region Portfolio

        public const string PortfolioBatchUrl = "port/batch";

        #endregion Portfolio

        public const string NewOrderUrl = "trade/v2/orders";

        public const string AddRelatedOrderUrl = "trade/v1/orders/{0}/related";

        /// <summary>
        /// {0} fills a path segment and {1} the accountKey query value; a slash comes before the
        /// "?".
        /// </summary>
        public const string DeleteOrderUrl = "trade/v2/orders/{0}/?accountKey={1}";

        /// <summary>
        /// Same text as NewOrderUrl.
        /// </summary>
        public const string UpdateOrderUrl = "trade/v2/orders";

        public const string PriceSubscriptionUrl = "trade/v1/prices/subscriptions";

        public const string GetPriceInfoUrl = "trade/v1/infoprices?uic={0}&assettype={1}&FieldGroups={2}";

        public const string DeleteInfoPriceSubscription = "trade/v1/prices/subscriptions/{0}/{1}";

        public const string WatchListDetailsUrl = "ref/v1/watchlists/{0}/details";

        /// <summary>
        /// Both placeholders are path segments, in order {0} then {1}.
        /// </summary>
        public const string InsturmentDetailsUrl = "ref/v1/instruments/details/{0}/{1}";

        /// <summary>
        /// Placeholders are numbered out of textual order, so arguments go as keywords, skip, asset
        /// types. For example, string.Format(SearchInstrumentsUrl, "abc", 0, "Stock") gives
        /// "ref/v1/instruments?AssetTypes=Stock&amp;keywords=abc&amp;IncludeNonTradable=true&amp;$skip=0".
        /// </summary>
        public const string SearchInstrumentsUrl = "ref/v1/instruments?AssetTypes={2}&" +
                                                    "keywords={0}&IncludeNonTradable=true&$skip={1}";

        /// <summary>
        /// Arguments go as keywords, top, skip, asset types, while AssetTypes ({3}) appears first
        /// in the text.
        /// </summary>
        public const string SearchTopInstrumentsUrl = "ref/v1/instruments?AssetTypes={3}&" +
                                                    "keywords={0}&IncludeNonTradable=true&$top={1}&$skip={2}";


        /// <summary>
        /// Same two-segment pattern as the other subscription removal paths below.
        /// </summary>
        public const string RemoveOrderSubscriptionUrl = "port/v1/orders/subscriptions/{0}/{1}";

        public const string OrderSubscriptionUrl = "port/v1/orders/subscriptions";

        public const string GetAccountsUrl = "port/v1/accounts/me";

        public const string GetAllAccountsUrl = "port/v1/accounts?ClientKey={0}&IncludeSubAccounts=true";

        public const string GetUserUrl = "port/v1/users/me";

        public const string GetCurrentClientDetailsUrl = "port/v1/clients/me";

        public const string PositionSubscriptionUrl = "port/v1/positions/subscriptions";

        public const string RemvePositionSubscriptionUrl = "port/v1/positions/subscriptions/{0}/{1}";

        public const string NetPositionSubscriptionUrl = "port/v1/netpositions/subscriptions";

        public const string NetPositionsUrl = "port/v1/netpositions?ClientKey={0}&FieldGroups={1}";

        public const string PositionsUrl = "port/v1/positions?ClientKey={0}&FieldGroups={1}";

        public const string RemveNetPositionSubscriptionUrl = "port/v1/netpositions/subscriptions/{0}/{1}";

        public const string AccountBalanceUrl_v1 = "port/v1/balances?ClientKey={0}&AccountKey={1}";

        public const string SelfAccountBalanceUrl_v1 = "port/v1/balances/me";

        public const string BalanceSubscriptionUrl = "port/v1/balances/subscriptions";

        public const string RemoveBalanceSubscriptionUrl = "port/v1/balances/subscriptions/{0}/{1}";

        public const string GetOrder = "port/v1/orders/{0}/{1}?FieldGroups={2}";

        public const string GetOrdersMe = "port/v1/orders/me?FieldGroups={0}";

        /// <summary>
        /// Five query values in order: client key, account group key, account key, field groups,
        /// status.
        /// </summary>
        public const string GetOrders = "port/v1/orders/me?ClientKey={0}&AccountGroupKey={1}&AccountKey={2}&FieldGroups={3}&Status={4}";
    }
}
