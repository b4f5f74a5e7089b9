using OpenApiClientLib.Enum;
using OpenApiClientLib.Models.Common;
using OpenApiClientLib.Models.Subscription;

using System;
using System.Collections.Generic;
using System.Linq;

namespace OpenApiClientLib.Models.Orders
{   
    /// <summary>
    /// Order attached to a primary order. OrderId, OrderPrice and OpenOrderType come from
    /// OrderInfo. Amount is non-nullable, so an absent amount reads as 0.
    /// </summary>
    public class RelatedOrderInfo : OrderInfo
    {
        public decimal Amount { get; set; }

        /// <summary>
        /// Reference type, so this is null when absent; OrderDuration.ToString returns an empty
        /// string when both of its fields are empty.
        /// </summary>
        public OrderDuration Duration { get; set; }

        /// <summary>
        /// Needed when order is of type StopLimit.
        /// </summary>
        public decimal? StopLimitPrice { get; set; }

        /// <summary>
        /// Trailing stop amount in <see cref="PriceInfo.PriceTypeIntern"/>, basically it describes the amount of price increments between price and market.
        /// Only relevant with order type TrailingStopIfTraded.
        /// </summary>
        public decimal? TrailingStopDistanceToMarket { get; set; }

        /// <summary>
        /// Trailing stop step in percent. Only relevant with order type TrailingStopIfTraded
        /// </summary>
        public decimal? TrailingStopStep { get; set; }
    }

    /// <summary>
    /// One open order from a snapshot or a streaming update. Nearly every field is nullable, so a
    /// field missing from the JSON stays null instead of taking a default such as 0 or the first
    /// enum value.
    /// </summary>
    public class OpenOrderResponse
    {
        public string OrderId { get; set; }

        /// <summary>
        /// This is the id of the account to which this order belongs.
        /// </summary>
        public string AccountKey { get; set; }

        /// <summary>
        /// This is the id of the client to which this order belongs.
        /// </summary>
        public string ClientKey { get; set; }

        /// <summary>
        /// Direct instrument description
        /// </summary>
        public Common.InstrumentDisplayAndFormat DisplayAndFormat { get; set; }

        /// <summary>
        /// Null when the order carries no exchange details.
        /// </summary>
        public InstrumentExchangeDetails Exchange { get; set; }

        /// <summary>
        /// UIC
        /// </summary>
        public int? Uic { get; set; }

        /// <summary>
        /// Asset type describes the asset group that the instrument belongs to.
        /// This property might be used if complex instrument parameters has
        /// to be set and the asset type cannot be derived otherwise from the instrument identifier.
        /// </summary>
        public AssetType? AssetType { get; set; }        

        /// <summary>
        /// Id of the trade idea if order got placed using an algo . Not used for normal orders
        /// </summary>
        public string TradeIdeaId { get; set; }
        /// <summary>
        /// Id of the Algo Strategy that placed the order. Not used for normal orders
        /// </summary>
        public string AlgoStrategyId { get; set; }
        
        /// <summary>
        /// Order type.
        /// </summary>
        public OrderType? OpenOrderType { get; set; }

        /// <summary>
        /// Nullable so a missing side is not read as the enum's default member.
        /// </summary>
        public BuySell? BuySell { get; set; }

        /// <summary>
        /// Current price
        /// </summary>
        public decimal? Price { get; set; }

        /// <summary>
        /// Price distance from underlying instrument
        /// </summary>
        public decimal? DistanceToMarket { get; set; }

        /// <summary>
        /// Current status
        /// </summary>
        public OrderStatus? Status { get; set; }      

        /// <summary>
        /// GoodTillCancel, DayOrder etc.
        /// </summary>
        public OrderDuration Duration { get; set; }
        
        /// <summary>
        /// The time of the last status change
        /// yyyy-MM-ddTHH:mm:ss.fffffffzzz
        /// </summary>
        public DateTime? OrderTime { get; set; }

        /// <summary>
        /// The ratio of the order amount relative to the account value if that was used when placing the order.
        /// If not given it is treated as if it was 1.0.
        /// </summary>
        public string AmountAccountValueRatio { get; set; }

        /// <summary>
        /// Amount
        /// </summary>
        public decimal? Amount { get; set; }

        /// <summary>
        /// Amount filled. For bonds in % of original amount, for futures in lots
        /// </summary>
        public decimal? FilledAmount { get; set; }

        /// <summary>
        /// Computed on every read and has no setter, so JSON input never sets it. Example: Amount
        /// 100 and FilledAmount 30 give 70. FilledAmount null gives Amount. Amount null gives null
        /// through lifted decimal arithmetic.
        /// </summary>
        public decimal? Remaining => FilledAmount == null ? Amount : Amount - FilledAmount;

        /// <summary>
        /// This will be nonempty for non-entry orders.
        /// Non-entry orders are closing orders entered with the related position ID.        
        /// </summary>
        public string RelatedPositionId { get; set; }

        /// <summary>
        /// Trailing stop amount in <see cref="PriceInfo.PriceTypeIntern"/>, basically it describes the amount of price increments between price and market.
        /// Only relevant with order type TrailingStopIfTraded.
        /// </summary>
        public decimal? TrailingStopDistanceToMarket { get; set; }

        /// <summary>
        /// Trailing stop step in percent. Only relevant with order type TrailingStopIfTraded
        /// </summary>
        public decimal? TrailingStopStep { get; set; }

        /// <summary>
        /// Indicates that this order has been deleted.
        /// </summary>
        public bool? __meta_deleted { get; set; }

        /// <summary>
        /// Expiry date for the order.
        /// </summary>
        public DateTime? ExpiryDate { get; set; }

        /// <summary>
        /// Option Data required for creating orders of type Options.
        /// </summary>
        public OrderOptionsData OptionsData { get; set; }

        /// <summary>
        /// Nullable like the other enums, so an absent value stays null.
        /// </summary>
        public ToOpenClose? ToOpenClose { get; set; }

        /// <summary>
        /// Needed when order is of type StopLimit.
        /// </summary>
        public decimal? StopLimitPrice { get; set; }

        /// <summary>
        /// Inidicator for whether the order request is a related order. Required for editing related orders.
        /// </summary>
        public OpenOrderRelation? OrderRelation { get; set; }       

        /// <summary>
        /// Related open orders are orders associated to an order which will be created when the primary order is filled
        /// </summary>
        public List<RelatedOrderInfo> RelatedOpenOrders { get; set; }

        /// <summary>
        /// Null when the server sends no correlation key.
        /// </summary>
        public Guid? CorrelationKey { get; set; }
        
        /// <summary>
        /// Providing errors in the form of correlation types.
        /// </summary>
        public CorrelationType[] CorrelationTypes { get; set; }

        /// <summary>
        /// Contains copied position id for the copied trade.
        /// </summary>
        public string CopiedPositionId { get; set; }

        public decimal? MarketPrice { get; set; }
        
        public decimal? CurrentPrice { get; set; }

        public PriceType? CurrentPriceType { get; set; }

        /// <summary>
        /// Each of these current-price fields is nullable and stays null when not sent.
        /// </summary>
        public int? CurrentPriceDelayMinutes { get; set; }
        public DateTime? CurrentPriceLastTraded { get; set; }
        public CalculationReliability? CalculationReliability { get; set; }
        /// <summary>
        /// Kept separate from AccountKey. Both are bound by property name.
        /// </summary>
        public string AccountId { get; set; }
    }

    /// <summary>
    /// Snapshot payload of an open-order subscription. TotalCount is a non-nullable long, so an
    /// absent count reads as 0.
    /// </summary>
    public class OpenOrderSnapShot
    {
        /// <summary>
        /// Gets or sets the data.
        /// </summary>
        /// <value>
        /// The data.
        /// </value>
        public OpenOrderResponse[] Data { get; set; }

        /// <summary>
        /// Gets or sets the next link.
        /// </summary>
        /// <value>
        /// The next link.
        /// </value>
        public Uri NextLink { get; set; }

        /// <summary>
        /// Gets or sets the total count.
        /// </summary>
        /// <value>
        /// The total count.
        /// </value>
        public long TotalCount { get; set; }
    }

    /// <summary>
    /// Subscription response whose snapshot is bound to OpenOrderSnapShot.
    /// </summary>
    public class OpenOrderSubscriptionResponse : SubscriptionResponse<OpenOrderSnapShot> { }   

    /// <summary>
    /// Base of RelatedOrderInfo. Its fields are non-nullable, so missing values become 0 or the
    /// enum default.
    /// </summary>
    public class OrderInfo
    {
        public string OrderId { get; set; }

        /// <summary>
        /// In the currency used for quoting.
        /// </summary>
        public decimal OrderPrice { get; set; }

        public OrderType OpenOrderType { get; set; }
    }

    /// <summary>
    /// Option terms of an order. Each field stays null when not sent.
    /// </summary>
    public class OrderOptionsData
    {
        /// <summary>
        /// Strike. 
        /// </summary>
        public decimal? Strike { get; set; }

        /// <summary>
        /// PutCall.
        /// </summary>
        public PutCall? PutCall { get; set; }

        /// <summary>
        /// ExpiryDate.
        /// </summary>
        public DateTime? ExpiryDate { get; set; }
    }
}
