using OpenApiClientLib.Enum;
using OpenApiClientLib.Models.Common;
using OpenApiClientLib.Models.Subscription;
using System;
using System.Collections.Generic;

#nullable enable

namespace OpenApiClientLib.Models.Price
{
    /// <summary>
    /// Contains the actual commission cost (profit/loss) for a selected conto.
    /// </summary>
    public class Commissions
    {
        /// <summary>
        /// <para>Gets or sets the costs buy.</para>
        /// </summary>
        public decimal? CostBuy { get; set; }

        /// <summary>
        /// <para>Gets or sets the costs sell.</para>
        /// </summary>
        public decimal? CostSell { get; set; }
    }

    /// <summary>
    /// Detailed price information of an instrument.
    /// </summary>
    public class InstrumentPriceDetails
    {
        /// <summary>
        /// <para>Gets or sets the value date</para>
        /// </summary>
        public DateTime? ValueDate { get; set; }

        /// <summary>
        /// <para>Gets or sets the bid swap</para>
        /// </summary>
        public decimal? BidSwap { get; set; }

        /// <summary>
        /// <para>Gets or sets the ask swap</para>
        /// </summary>
        public decimal? AskSwap { get; set; }

        /// <summary>
        /// <para>Gets or sets the Expiry Date</para>
        /// </summary>
        public DateTime? ExpiryDate { get; set; }

        /// <summary>
        /// <para>Gets or sets a value indicating whether the market is open </para>
        /// </summary>
        public bool? IsMarketOpen { get; set; }

        /// <summary>
        /// <para>Gets or sets a value indicating the base's bid quote expressed in base </para>
        /// </summary>
        public decimal? UnderlyingVWAPBid { get; set; }

        /// <summary>
        /// <para>Gets or sets a value indicating the base's ask quote expressed in base </para>
        /// </summary>
        public decimal? UnderlyingVWAPAsk { get; set; }

        /// <summary>
        /// <para>Gets or sets the total CFD interest the client has paid translated into base currency of the account</para>
        /// </summary>
        public decimal? PaidCfdInterest { get; set; }

        /// <summary>
        /// <para>Gets or sets the total CFD interest the client has received translated into the base currency of their account</para>
        /// </summary>
        public decimal? ReceivedCfdInterest { get; set; }

        /// <summary>
        /// <para>Gets or sets the CFD borrow cost</para>
        /// </summary>
        public decimal? CfdBorrowingCost { get; set; }

        /// <summary>
        /// <para>Gets or sets the CFD Price on the client's position</para>
        /// </summary>
        public decimal? EstimatedCfdPrice { get; set; }

        /// <summary>
        /// <para>Gets or sets the Spot Value Date</para>
        /// </summary>
        public DateTime? SpotDate { get; set; }

        /// <summary>
        /// <para>Gets or sets the Spot Bid Quote</para>
        /// </summary>
        public decimal? SpotBid { get; set; }

        /// <summary>
        /// <para>Gets or sets the Spot Ask Quote</para>
        /// </summary>
        public decimal? SpotAsk { get; set; }

        /// <summary>
        /// <para>Gets or sets the Strike Price</para>
        /// </summary>
        public decimal? StrikePrice { get; set; }

        /// <summary>
        /// <para>Gets or sets the Lower Barrier</para>
        /// </summary>
        public decimal? LowerBarrier { get; set; }

        /// <summary>
        /// <para>Gets or sets the Upper Barrier</para>
        /// </summary>
        public decimal? UpperBarrier { get; set; }

        /// <summary>
        /// <para>Gets or sets the adjusted amount of money owed to a bond trader for an account that
        /// has not yet reached its next coupon date</para>
        /// </summary>
        public decimal? AccruedInterest { get; set; }

        /// <summary>
        /// <para>Gets or sets the date that the bondholder must give notice at or before that they are opting out of paying a scheduled coupon payment</para>
        /// </summary>
        public DateTime? NoticeDate { get; set; }

        /// <summary>
        /// <para>Gets or sets a value indicating whether the instrument currently does not support selling</para>
        /// </summary>
        public bool? ShortTradeDisabled { get; set; }

        /// <summary>
        /// <para>Gets or sets the Open Interest</para>
        /// </summary>
        public decimal? OpenInterest { get; set; }

        /// <summary>
        /// <para>Gets or sets the Estimated Price Sell</para>
        /// </summary>
        public decimal? EstPriceSell { get; set; }

        /// <summary>
        /// <para>Gets or sets the Estimated Price Buy</para>
        /// </summary>
        public decimal? EstPriceBuy { get; set; }

        /// <summary>
        /// <para>Gets or sets the CFD Interest</para>
        /// </summary>
        public decimal? CfdInterest { get; set; }

        /// <summary>
        /// <para>Gets or sets the Mid Forward Price</para>
        /// </summary>
        public decimal? MidForwardPrice { get; set; }

        /// <summary>
        /// <para>Gets or sets a value indicating whether Direct Market Access (DMA) is available. DMA means that client orders will go direct to the exchange and will be executed by the best counter parties at the time. This typically results in better pricing. 
        /// When not available, orders are executed
        /// by the broker, which takes the other side when accepting deal.</para>
        /// </summary>
        public bool? Dma { get; set; }
    }

    /// <summary>
    /// Margin impact specified for a selected order type for a selected instrument.
    /// </summary>
    public class MarginImpact
    {
        /// <summary>
        /// <para>Gets or sets the impact Buy</para>
        /// </summary>
        public decimal? ImpactBuy { get; set; }

        /// <summary>
        /// <para>Gets or sets the impact sell</para>
        /// </summary>
        public decimal? ImpactSell { get; set; }

        /// <summary>
        /// <para>Gets or sets the initial margin</para>
        /// </summary>
        public decimal? InitialMargin { get; set; }

        /// <summary>
        /// <para>Gets or sets the maintenance margin</para>
        /// </summary>
        public decimal? MaintenanceMargin { get; set; }
    }

    /// <summary>
    /// Gets the full order book for the instrument.
    /// </summary>
    public class MarketDepth
    {
        /// <summary>
        /// <para>Gets or sets the no. of bids</para>
        /// </summary>
        public int? NoOfBids { get; set; }

        /// <summary>
        /// <para>Gets or sets the no. of offers</para>
        /// </summary>
        public int? NoOfOffers { get; set; }

        /// <summary>
        /// <para>Gets or sets the bid</para>
        /// </summary>
        public List<decimal>? Bid { get; set; }

        /// <summary>
        /// <para>Gets or sets the ask</para>
        /// </summary>
        public List<decimal>? Ask { get; set; }

        /// <summary>
        /// <para>Gets or sets the bid size</para>
        /// </summary>
        public List<decimal>? BidSize { get; set; }

        /// <summary>
        /// <para>Gets or sets the ask size</para>
        /// </summary>
        public List<decimal>? AskSize { get; set; }

        /// <summary>
        /// <para>Gets or sets the bid orders</para>
        /// </summary>
        public List<decimal>? BidOrders { get; set; }

        /// <summary>
        /// <para>Gets or sets the ask orders</para>
        /// </summary>
        public List<decimal>? AskOrders { get; set; }

        /// <summary>
        /// <para>Gets or sets a value indicating whether using orders</para>
        /// </summary>
        public bool? UsingOrders { get; set; }
    }

    /// <summary>
    /// Extreme values of an instrument within a time interval.
    /// </summary>
    public class PriceInfo
    {
        /// <summary>
        /// <para>Gets or sets the high value</para>
        /// </summary>
        public decimal? High { get; set; }

        /// <summary>
        /// <para>Gets or sets the loW value</para>
        /// </summary>
        public decimal? Low { get; set; }

        /// <summary>
        /// <para>Gets or sets the percent change in price</para>
        /// </summary>
        public decimal? PercentChange { get; set; }

        /// <summary>
        /// <para>Gets or sets the net change in price</para>
        /// </summary>
        public decimal? NetChange { get; set; }
    }
 
    /// <summary>
    /// Contains extra price data for an instrument.
    /// </summary>
    public class PriceInfoDetails
    {
        /// <summary>
        /// <para>Gets or sets the bid size</para>
        /// </summary>
        public decimal? BidSize { get; set; }

        /// <summary>
        /// <para>Gets or sets the ask size</para>
        /// </summary>
        public decimal? AskSize { get; set; }

        /// <summary>
        /// <para>Gets or sets the last close</para>
        /// </summary>
        public decimal? LastClose { get; set; }

        /// <summary>
        /// <para>Gets or sets the open</para>
        /// </summary>
        public decimal? Open { get; set; }

        /// <summary>
        /// <para>Gets or sets the last traded</para>
        /// </summary>
        public decimal? LastTraded { get; set; }

        /// <summary>
        /// <para>Gets or sets the last traded size</para>
        /// </summary>
        public decimal? LastTradedSize { get; set; }

        /// <summary>
        /// <para>Gets or sets the bid yield</para>
        /// </summary>
        public decimal? BidYield { get; set; }

        /// <summary>
        /// <para>Gets or sets the ask yield</para>
        /// </summary>
        public decimal? AskYield { get; set; }

        /// <summary>
        /// <para>Gets or sets the volume</para>
        /// </summary>
        public decimal? Volume { get; set; }
    }

    /// <summary>
    /// <para>Snapshot data structure for /api/trade/v1/prices</para></summary>
    public class PriceSnapShot
    {
        /// <summary>
        /// <para>Gets or sets collection of price info.</para> 
        /// </summary>
        public PriceResponse[]? Data { get; set; }

        /// <summary>
        /// <para>Gets or sets a link to the next set of instruments, if paginating.</para> 
        /// </summary>
        public Uri? NextLink { get; set; }

        /// <summary>
        /// <para>Gets or sets the total instruments matching the search criteria.</para> 
        /// </summary>
        public long TotalCount { get; set; }
    }

    /// <summary>
    /// Streaming response used when subscribing for price information.
    /// </summary>
    public class PriceStreamingResponse : StreamingResponse<PriceResponse>
    {
    }

    /// <summary>
    /// <para>Describes instrument details in tabular data formatting.
    /// The Decimals value is the relevant value for the majority of the price specific properties.
    /// </para>
    /// </summary>
    public class PriceDisplayFormat
    {
        /// <summary>
        /// <para>Gets or sets the decimals.</para>
        /// </summary>
        public int? Decimals { get; set; }

        /// <summary>
        /// <para>Gets or sets the format.</para>
        /// </summary>
        public PriceDisplayFormatType? Format { get; set; }

        /// <summary>
        /// <para>Gets or sets the strike decimals, which is the number of decimal places for displaying option strike levels.</para>
        /// </summary>
        public int? StrikeDecimals { get; set; }

        /// <summary>
        /// <para>Gets or sets the strike format, which is the number of decimal places for displaying option strike levels. <br />
        /// Can be "AllowDecimalPips" (enables fractional pips) or "AllDecimals" (the original price is shown, not in pips).</para>
        /// </summary>
        public PriceDisplayFormatType? StrikeFormat { get; set; }

        /// <summary>
        /// <para>Gets or sets the number of decimal places for displaying order amounts.</para>
        /// </summary>
        public int? OrderDecimals { get; set; }

        /// <summary>
        /// <para>Gets or sets the barrier decimals, which is the number of decimal places for displaying barrier option levels.</para>
        /// </summary>
        public int? BarrierDecimals { get; set; }

        /// <summary>
        /// <para>Gets or sets the barrier format, which is the number of decimal places for displaying barrier option levels.
        /// <br />
        /// Can be "AllowDecimalPips" (enables fractional pips) or "AllDecimals" (the original price is shown, not in pips).</para>
        /// </summary>
        public PriceDisplayFormatType? BarrierFormat { get; set; }

        /// <summary>
        /// <para>Gets or sets the Numerator Decimals.</para>
        /// </summary>
        public int? NumeratorDecimals { get; set; }
    }

    /// <summary>
    /// <para>Price data structure for /api/trade/v1/prices</para>
    /// </summary>
    public class PriceResponse
    {
        /// <summary>
        /// <para>Gets or sets the last updated date.</para>
        /// </summary>
        public DateTime? LastUpdated { get; set; }

        /// <summary>
        /// <para>Gets or sets the unique identifier for the instrument. A combination of the uic and the assettype is unique for each instrument.</para>
        /// </summary>
        public int? Uic { get; set; }

        /// <summary>
        /// <para>Gets or sets the asset type. Some supported asset types are Cfd, CfdOnFund, CfdOnFutures, CompanyWarrant, ContractFutures, CorporateBond, EtfCfd, EtrCfd, FSFutures, FuturesStrategy, FxForwards, FxNoTouchOption, FxOneTouchOption, FxSpot, IamFunds, ManagedFunds, MutualFunds, StockCfd, StockIndex, StockIndexOption, Stock, Bond.
        /// </para>
        /// </summary>
        public AssetType? AssetType { get; set; }

        /// <summary>
        /// <para>Gets or sets the instrument display and formatting details</para>
        /// </summary>
        public InstrumentDisplayAndFormat? DisplayAndFormat { get; set; } = new InstrumentDisplayAndFormat();

        /// <summary>
        /// <para>Gets or sets the trade relevant data, like order status, quote identifier, bid and ask.</para>
        /// </summary>
        public TradableQuote Quote { get; set; } = new TradableQuote();

        /// <summary>
        /// <para>Gets or sets price info.</para>
        /// </summary>
        public PriceInfo PriceInfo { get; set; } = new PriceInfo();

        /// <summary>
        /// <para>Gets or sets price information that is not necessarily updated on every price update.</para>
        /// </summary>
        public PriceInfoDetails PriceInfoDetails { get; set; } = new PriceInfoDetails();

        /// <summary>
        /// <para>Gets or sets instrument price details</para>
        /// </summary>
        public InstrumentPriceDetails InstrumentPriceDetails { get; set; } = new InstrumentPriceDetails();

        /// <summary>
        /// <para>Gets or sets market depth</para>
        /// </summary>
        public MarketDepth? MarketDepth { get; set; }

        /// <summary>
        /// <para>Gets or sets actual commission cost (profit/loss) for a selected conto.</para>
        /// </summary>
        public Commissions? Commissions { get; set; }

        /// <summary>
        /// <para>Gets or sets the greeks.</para>
        /// </summary>
        public Greeks? Greeks { get; set; }

        /// <summary>
        /// <para>Gets or sets the margin impact.</para>
        /// </summary>
        public MarginImpact? MarginImpact { get; set; }
    }

    /// <summary>
    /// Subscription response.
    /// </summary>
    public class PriceSubscriptionResponse : SubscriptionResponse<PriceResponse>
    {
    }

    /// <summary>
    /// Price quote.
    /// </summary>
    public class Quote
    {
        /// <summary>
        /// <para>Gets or sets the Amount</para>
        /// </summary>
        public int Amount { get; set; }

        /// <summary>
        /// <para>Gets or sets the bid</para>
        /// </summary>
        public decimal? Bid { get; set; }

        /// <summary>
        /// <para>Gets or sets a PriceType flag for the bid, whether Tradable, NonTradable or Indicative</para>
        /// </summary>
        public PriceQuality PriceTypeBid { get; set; }

        /// <summary>
        /// <para>Gets or sets the ask</para>
        /// </summary>
        public decimal? Ask { get; set; }

        /// <summary>
        /// <para>Gets or sets a PriceType flag for the ask, whether Tradable, NonTradable or Indicative</para>
        /// </summary>
        public PriceQuality PriceTypeAsk { get; set; }

        /// <summary>
        /// <para>Gets or sets the mid.</para>
        /// </summary>
        public decimal Mid { get; set; }

        /// <summary>
        /// <para>Gets or sets a field telling how many minutes the displayed Bid/Ask is delayed. 0 (zero) indicates real-time price data</para>
        /// </summary>
        public int? DelayedByMinutes { get; set; }

        /// <summary>
        /// <para>Gets or sets the error code.</para>
        /// </summary>
        public ErrorCode ErrorCode { get; set; }
    }

    /// <summary>
    /// Tradable quote.
    /// </summary>
    public class TradableQuote : Quote
    {
        /// <summary>
        /// <para>Gets or sets the unique identifier of the quote. The QuoteId is used when placing an unlimited order at best, and it is intended for 
        /// legacy support when RFQs were enabled by default.</para>
        /// </summary>
        public string? QuoteId { get; set; }

        /// <summary>
        /// <para>Gets or sets a value indicating whether list can be enter rfq</para>
        /// </summary>
        public bool? CanEnterRFQ { get; set; }

        /// <summary>
        /// <para>Gets or sets the rfq state.</para>
        /// </summary>
        public RFQState? RFQState { get; set; }
    }
}
