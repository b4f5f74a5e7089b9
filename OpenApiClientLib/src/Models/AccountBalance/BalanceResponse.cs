using OpenApiClientLib.Models.Subscription;

using Newtonsoft.Json;

using System;
using System.Linq;


namespace OpenApiClientLib.Models.AccountBalance
{
    /// <summary>
    /// Account balance in account currency. Non-nullable decimals read 0 when absent; nullable ones
    /// stay null. UnrealizedPositionsValue is computed, never read from JSON. Example:
    /// CostToClosePositions 10, NonMarginPositionsValue 200 and UnrealizedMarginProfitLoss -5 give
    /// 205.
    /// </summary>
    public class BalanceResponse
    {
        /// <summary>
        /// Constructor to set the default value.
        /// </summary>
        public BalanceResponse()
        {
            // Newtonsoft runs the constructor before it sets properties. A LastUpdated value in
            // the JSON therefore overwrites this, and without one the value is the UTC time the
            // object was created.
            LastUpdated = DateTime.UtcNow;
        }

        /// <summary>
        /// Currency that the account is baked in.
        /// </summary>
        public string Currency { get; set; }

        /// <summary>
        /// This is the account decimal which are applicable for the currency. 
        /// </summary>
        public int CurrencyDecimals { get; set; }

        /// <summary>
        /// Balance on cash account.
        /// </summary>
        public decimal CashBalance { get; set; }

        /// <summary>
        /// Amount of money in the account which can be withdrawn. This is CashBalance + (CostToClosePositions)
        /// </summary>
        public decimal CostToClosePositions { get; set; }

        /// <summary>
        /// An indication of how much of CashAvailableForTrading can be used to collateralize new positions when long positions use none or 30% credit.
        /// Note that if short positions are open, uncovered margin requirements will be retrieved from the cash - sweeped from forex or uncollateralized stock option short and similar
        /// if any - before collateralizing new trades. They will reduce available funds corremponding to the balance impact up to the maximum amount of CashAvalaible for trading.
        /// This include leveraged stocks eligable for initial collateral bundle (previously called the initial collateral bundle (ICOLB))
        /// and indicates how much of the margin collateral available will be used by this collateral bundle.
        /// If leveraged stock buying power should be included, then this can be added to this calculated value - or the leveraged portfolio based for further collateralization
        /// can be used to reduce the value.
        /// Liquidation events are also reducing the impact from such uncollateralized leveraged holdings. Such conversion events are reducing CollateralAvailable, as well as the
        /// corresponding value for leveraged stocks with underdrift collateral on MarginStockAllocation.
        /// This is only the case if there are uncollateralized orders, and only appliable as long as there is cash on the account.
        /// It will be included in the <see cref="CollateralAvailable"/> and <see cref="CostToClosePositions"/>, but not adjusted for "leveraged stock buying power" and recent
        /// liqudation events (see above)
        /// </summary>
        public decimal? MarginAvailableForTrading { get; set; }

        /// <summary>
        ///  Margin used is the amount of collateral our account receive for open positions. Collateralization rules may change over time.
        ///  Including long equity positions with 0% credit (TrueCash model 2015-11-01) . 
        /// </summary>
        public decimal? MarginUsedByCurrentPositions { get; set; }

        /// <summary>
        /// Defines the total margin used by long positions' at 0% credit.
        /// </summary>
        public decimal? MarginCollateralNotAvailable { get; set; }

        /// <summary>
        /// Net exposure in base currency excluding exposure from bifocal contingencies.        
        /// Net exposure is calculated as the sum of exposures of money market instruments hedged and not hedged across currencies
        /// plus the sum of absolute values of all other instruments' exposures not hedged and the following currencies value in base currency:
        /// CashOnHold, CashAvailableForTrading, Cash, UncPnL, TransExp, OrderExp and PosExp.
        /// </summary>
        public decimal? MarginNetExposure { get; set; }

        /// <summary>
        /// Defines how much of the calculated margin requirement is covered by the collateral available for trading.
        /// </summary>
        public decimal? MarginExposureCoveragePct { get; set; }

        /// <summary>
        /// This is the percentage of the collateral .
        /// </summary>
        public decimal? MarginUtilizationPct { get; set; }

        /// <summary>
        /// Total value of all non margin positions.
        /// </summary>
        public decimal NonMarginPositionsValue { get; set; }

        /// <summary>
        /// Indicates the total value of unrealized gains and losses. Of all open positions and any swap related gains and losses. In the currency of the account.
        ///  This is calculated :
        ///  CostToClosePositions + NonMarginPositionsValue + UnrealizedMarginProfitLoss                
        /// </summary>
        public decimal UnrealizedPositionsValue => CostToClosePositions + NonMarginPositionsValue + UnrealizedMarginProfitLoss;

        /// <summary>
        /// Indicates the total of unrealized profits and loss on positions that are collateralized fully or partially.
        /// </summary>
        public decimal UnrealizedMarginProfitLoss { get; set; }

        /// <summary>
        /// Holds the amount of trades with timestamps in the future. 
        /// </summary>
        public decimal TransactionsNotBooked { get;  set; }

        /// <summary>
        /// Other collateral must be added or subtracted to the <see cref="CashBalance"/> to find <see cref="TotalValue"/>
        /// This includes unrealized pnl in elligble open FX positions.
        /// </summary>
        public decimal OtherCollateral { get; set; }

        /// <summary>
        /// Shows the Total value of the account as cash balance + uncollateralized openpositions unrealized profit and loss so far
        /// + Other Collateral. This includes unrealized margin proft and losses and accrued swap. This is in the account currency.
        /// In selected currency, the vaue are ajusted to the exchange ratio on the typical market rates.
        /// </summary>
        public decimal TotalValue { get; set; }

        /// <summary>
        /// Number of open positions that are not manually closed or could be closed.
        /// </summary>
        public int NetPositionsCount { get; set; }

        /// <summary>
        /// Number of orders that can be deleted.
        /// </summary>
        public int OrdersCount { get; set; }

        /// <summary>
        /// This is how much we lend you against the collateral posted. Little confusing but this is NOT the margin loan (collateral loan usage)?
        /// </summary>
        public decimal? CollateralLoan { get; set; }

        /// <summary>
        /// Each line status is a reference type and stays null when the server omits it. Check it
        /// before reading its members.
        /// </summary>
        public LineStatus CreditLine { get; set; }

        public LineStatus TradingLine { get; set; }

        public LineStatus TotalRiskLine { get; set; }

        public LineStatus SettlementLine { get; set; }

        public LineStatus CollateralCreditLine { get; set; }

        /// <summary>
        /// Defines the available collateral credit. CollateralCreditLine + collateral Credit Value is the used credit.
        /// </summary> 
        public LineStatus CollateralCreditValue { get; set; }

        /// <summary>
        /// Defines the percentage margined for intraday obligations when they are close to their trading session close.
        /// </summary>
        public decimal? IntradayMarginDiscount { get; set; }

        /// <summary>
        /// Defines the calculation reliability. See <see cref="OpenApiClientLib.Enum.CalculationReliability"/> for possible values.
        /// </summary>
        public string CalculationReliability { get; set; }

        /// <summary>
        /// Last updated is the time of the last update time relative to contribution time.
        /// The timestamp should be in UTC timezone.
        /// </summary>
        public DateTime LastUpdated { get; set; }
    }

    /// <summary>
    /// Streaming form of a balance. It adds the deletion marker that snapshots lack.
    /// </summary>
    public class BalanceStreamingEntry : BalanceResponse
    {
        /// <summary>
        /// The attribute maps the JSON key to a legal C# name. Non-nullable, so an update without
        /// the key reads as false.
        /// </summary>
        [JsonProperty(PropertyName = "__meta_deleted")]
        public bool Meta_deleted { get; set; }
    }

    /// <summary>
    /// Wraps a balance entry with the subscription reference id and the update timestamp; the
    /// constructor hands them unchanged to the base.
    /// </summary>
    public class BalanceStreamingResponse : DomainEvent<BalanceStreamingEntry>
    {
        public BalanceStreamingResponse(string referenceId, DateTime timestamp, BalanceStreamingEntry data) : base(referenceId, timestamp, data)
        {
        }
    }

    /// <summary>
    /// Subscription request whose arguments are a BalanceRequest.
    /// </summary>
    public class BalanceSubscriptionRequest : SubscriptionRequest<BalanceRequest> { }

    // Replacing BalanceSubscriptionResponse in BalanceParser so that do not to deserialize the SnapShot data to  BalanceResponse 
    public class BalanceSubscriptionResponse : SubscriptionResponse<BalanceResponse> { }

    /// <summary>
    /// Line and UtilzationPct are non-nullable and read 0 when absent. Exposure stays null.
    /// </summary>
    public class LineStatus
    {
        public decimal Line { get; set; }

        public decimal? Exposure { get; set; }

        public decimal UtilzationPct { get; set; }
    }
}
