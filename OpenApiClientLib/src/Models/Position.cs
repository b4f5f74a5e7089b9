using OpenApiClientLib.Enum;
using System;
using System.Collections.Generic;
using System.Net;

#nullable enable

namespace OpenApiClientLib.Models
{
    /// <summary>
    /// Position response.
    /// </summary>
    public class PositionResponse
    {
        /// <summary>
        /// Gets or sets the reference id.  <span>Sample value: "id0000".</span>
        /// </summary>
        public string? ReferenceId { get; set; }

        /// <summary>
        /// Gets or sets the context id.
        /// <para>Sample value: "id0000001p_fw"</para>
        /// </summary>
        public string? ContextId { get; set; }

        /// <summary>
        /// Gets or sets the inactivity timeout, in seconds.
        /// <para> Sample value: 120.</para>
        /// </summary>
        public int InactivityTimeout { get; set; }

        /// <summary>
        /// Gets or sets the refresh rate, in milliseconds.  <span>Sample value: 5000.</span>
        /// </summary>
        public int RefreshRate { get; set; }

        /// <summary>
        /// Gets or sets the snapshot.
        /// </summary>
        public PositionSnapshot? Snapshot { get; set; }

        /// <summary>
        /// Gets or sets the status.
        /// </summary>
        public HttpStatusCode Status { get; set; }

        /// <summary>
        /// Unlike NetPositionResponse, no constructor sets this, so it stays null unless the JSON
        /// or a caller supplies it.
        /// </summary>
        public DateTime? LastUpdated { get; set; }
    }

    /// <summary>
    /// Position snapshot.
    /// </summary>
    public class PositionSnapshot
    {
        /// <summary>
        /// Gets or sets the data.
        /// </summary>
        public List<Position>? Data { get; set; }
    }

    /// <summary>
    /// Position
    /// </summary>
    public class Position
    {
        /// <summary>
        /// Gets or sets the id.
        /// </summary>
        public int PositionId { get; set; }

        /// <summary>
        /// Data not changed by PL 
        /// </summary>
        public PositionBase? PositionBase { get; set; }

        /// <summary>
        /// ProfitLossPercentage takes CurrentPrice from here but OpenPrice from PositionBase.
        /// </summary>
        public PositionView? PositionView { get; set; }

        /// <summary>
        /// SortKey reads Symbol and Description from here without a null check.
        /// </summary>
        public DisplayAndFormat? DisplayAndFormat { get; set; }

        public DateTime UpdatedTimestamp { get; set; }

        public bool IsDeleted { get; set; }

        public int UpdateCount { get; set; }

        /// <summary>
        /// Profit/Loss in percentages.
        /// </summary>
        public decimal? ProfitLossPercentage
        {
            get
            {
                // Scales the ratio to percent.
                decimal divider = 100;
                // Requires PositionBase and PositionView to be non-null; either being null throws
                // NullReferenceException.
                decimal? openPrice = PositionBase.OpenPrice;
                decimal? currentPrice = PositionView.CurrentPrice;

                // A zero open price returns 0 rather than dividing by zero, which throws for
                // decimal. A null open or current price makes the lifted arithmetic return null.
                // Example: open 0.83, current 0.85 gives (0.02 / 0.83) * 100 ≈ 2.41. This is the
                // raw price move, with no flip for short positions.
                return openPrice == 0 ? 0 : ((currentPrice - openPrice) / openPrice) * divider;
            }
        }

        /// <summary>
        /// Used by pagination for sorting mechanism.
        /// The sort key have this meaning two lvl of ordering 
        /// First make sure the asset types is categorically correctly 
        /// Second we should order by description - we never use the but a dummy (it will be null alway) 
        /// Then PositionId
        /// </summary>
        public string SortKey => PositionBase.AssetType.ToString() + "_"
                                                                 + DisplayAndFormat.Symbol + "_"
                                                                 + DisplayAndFormat.Description + "_"
                                                                 + PositionId.ToString();

        // Flag indicating that positions has been deleted. Value populated by client (not sent from server)
        // This is used to dermine if a position should be removed from the UX
        // __meta_deleted is set according to isDeleted when a response with running position is received
        public bool __meta_deleted { get; set; }
    }

    /// <summary>
    /// Net position response.
    /// </summary>
    public class NetPositionResponse
    {
        /// <summary>
        /// Newtonsoft calls this constructor and then sets the properties, so LastUpdated keeps the
        /// construction time only when the JSON has no LastUpdated.
        /// </summary>
        public NetPositionResponse()
        {
            // UTC, so the stamp does not depend on the machine's time zone.
            LastUpdated = DateTime.UtcNow;
        }

        /// <summary>
        /// Gets or sets the reference id.
        /// <para> <span>, Sample value: "net_pos0000."</span></para>
        /// </summary>
        public string? ReferenceId { get; set; }

        /// <summary>
        /// Gets or sets the context id.
        /// <para>Sample value: "id0000002n_fw"</para>
        /// </summary>
        public string? ContextId { get; set; }

        /// <summary>
        /// Gets or sets the inactivity timeout, in seconds.
        /// <para> Sample value: 120.</para>
        /// </summary>
        public int InactivityTimeout { get; set; }

        /// <summary>
        /// Gets or sets the refresh rate, in milliseconds.
        /// <span>Sample value: 5000.</span>
        /// </summary>
        public int RefreshRate { get; set; }

        
        /// <summary>
        /// Defaults to 0, which is no HttpStatusCode member, until it is set.
        /// </summary>
        public HttpStatusCode Status { get; set; }


        /// <summary>
        /// Gets or sets the snapshot.
        /// </summary>
        public NetPositionSnapshot? Snapshot { get; set; }

        /// <summary>
        /// Preset to creation time by the constructor, so it is non-null unless set to null later.
        /// </summary>
        public DateTime? LastUpdated { get; set; }
    }

    /// <summary>
    /// Net position snapshot.
    /// </summary>
    public class NetPositionSnapshot
    {
        /// <summary>
        /// Gets or sets the data.
        /// </summary>
        public List<NetPosition>? Data { get; set; }
    }

    /// <summary>
    /// Net position.
    /// </summary>
    public class NetPosition
    {
        /// <summary>
        /// A public field, not a property; Newtonsoft still reads and writes it.
        /// </summary>
        public bool IsDeleted;

        /// <summary>
        /// Gets or sets the id.
        /// </summary>
        public string? NetPositionId { get; set; }

        /// <summary>
        /// Gets or sets net position base.
        /// </summary>
        public NetPositionBase? NetPositionBase { get; set; }

        /// <summary>
        /// Gets or sets net position view.
        /// </summary>
        public NetPositionView? NetPositionView { get; set; }

        /// <summary>
        /// Gets or sets the display and format.
        /// </summary>
        public DisplayAndFormat? DisplayAndFormat { get; set; }

        /// <summary>
        /// Profit/Loss in percentages.
        /// </summary>
        public decimal? ProfitLossPercentage
        {
            get
            {
                // The view's percentage is a plain price move, so it is negated when Amount is
                // negative. A short gains when the price falls. Example: average open 100, current
                // 90 gives -10 in the view; with Amount -5000 this returns 10. A null Amount is
                // not less than 0, so the value is returned unflipped. Requires NetPositionBase
                // and NetPositionView to be non-null.
                return NetPositionBase.Amount < 0
                             ? -NetPositionView.ProfitLossPercentage
                             : NetPositionView.ProfitLossPercentage;
            }
        }

        /// <summary>
        /// Used by pagination for sorting mechanism.
        /// The sort key have this meaning two lvl of ordering 
        /// First make sure the asset types is categorically correctly 
        /// Second we should order by description - we never use the but a dummy (it will be null alway) 
        /// Then PositionId
        /// </summary>
        public string SortKey
        {
            get
            {
                // These fallbacks are used only when the owning object is null. A present
                // DisplayAndFormat with a null Symbol or Description puts an empty segment in the
                // key.
                string symbol = "Default";
                string desc = "Description";
                string type = "Unknown";
                if (DisplayAndFormat != null)
                {
                    symbol = DisplayAndFormat.Symbol;
                    desc = DisplayAndFormat.Description;
                }

                if (NetPositionBase != null)
                {
                    // A null AssetType gives an empty string from Nullable ToString, not
                    // "Unknown".
                    type = NetPositionBase.AssetType.ToString();
                }

                // Asset type comes first, then symbol, description and id, joined with
                // underscores. Example: "FxSpot_EURUSD_EURUSD_" followed by the NetPositionId. A
                // null NetPositionId formats as empty.
                return string.Format("{0}_{1}_{2}_{3}", type, symbol, desc, NetPositionId);
            }
        }
    }

    /// <summary>
    /// Subposition.
    /// </summary>
    public class SubPosition
    {
        /// <summary>
        /// Gets or sets position base.
        /// </summary>
        public PositionBase? PositionBase { get; set; }

        /// <summary>
        /// Gets or sets the position view.
        /// </summary>
        public PositionView? PositionView { get; set; }

        /// <summary>
        /// Gets or sets the display and format.
        /// </summary>
        public DisplayAndFormat? DisplayAndFormat { get; set; }

        /// <summary>
        /// Gets or sets the position id.
        /// </summary>
        public string? PositionId { get; set; }
    }

    /// <summary>
    /// Position base.
    /// </summary>
    public class PositionBase
    {
        /// <summary>
        /// Gets or sets the account id.
        /// </summary>
        public string? AccountId { get; set; }

        /// <summary>
        /// Gets or sets the amount.
        ///
        /// <para>Sample value: 100000</para>
        /// </summary>
        public decimal? Amount { get; set; }

        /// <summary>
        /// Gets or sets the asset type.
        /// </summary>
        public AssetType? AssetType { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether can be closed.
        /// </summary>
        public bool? CanBeClosed { get; set; }

        /// <summary>
        /// Gets or sets the client id.
        /// </summary>
        public string? ClientId { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether close conversion rate settled.
        /// </summary>
        public bool? CloseConversionRateSettled { get; set; }

        /// <summary>
        /// Gets or sets the execution time open.
        /// </summary>
        public DateTime? ExecutionTimeOpen { get; set; }

        /// <summary>
        /// Gets or sets the open price.
        /// <para>Sample value: 0.83</para>
        /// </summary>
        public decimal? OpenPrice { get; set; }

        /// <summary>
        /// Gets or sets the spot date.
        /// </summary>
        public DateTime? SpotDate { get; set; }

        /// <summary>
        /// Gets or sets the status.
        /// <para>Sample value: any value of "Amended" or "NotAmended"</para>
        /// </summary>
        public string? Status { get; set; }

        /// <summary>
        /// Gets or sets the UIC.
        /// <para>Sample value: 21</para>
        /// </summary>
        public int? Uic { get; set; }

        /// <summary>
        /// Gets or sets the value date.
        /// </summary>
        public DateTime? ValueDate { get; set; }

        /// <summary>
        /// Only a positive Amount is "Long". Zero, negative and null all give "Short", unlike
        /// NetPositionBase, which reports zero as "Square".
        /// </summary>
        public string LongShort => ((Amount ?? 0) > 0) ? "Long" : "Short";
    }

    /// <summary>
    /// Display and format.
    /// </summary>
    public class DisplayAndFormat
    {
        /// <summary>
        /// Gets or sets the currency.
        /// <para>Sample value: "EUR"</para>
        /// </summary>
        public string? Currency { get; set; }

        /// <summary>
        /// Gets or sets the decimals.
        /// <para>Sample value: 4</para>
        /// </summary>
        public int? Decimals { get; set; }

        /// <summary>
        /// Gets or sets the description.
        /// <para>Sample value: "EURUSD"</para>
        /// </summary>
        public string? Description { get; set; }

        /// <summary>
        /// Gets or sets the display decimals.
        /// </summary>
        public int? Displaydecimals { get; set; }

        /// <summary>
        /// Gets or sets the format.
        /// <para>Sample value: "AllowDecimalPips"</para>
        /// </summary>
        public string? Format { get; set; }

        /// <summary>
        /// Gets or sets the symbol.
        /// <para> Sample value: 'EURUSD'</para>
        /// </summary>
        public string? Symbol { get; set; }
    }

    /// <summary>
    /// Net position base.
    /// </summary>
    public class NetPositionBase
    {
        /// <summary>
        /// Gets or sets the amount.
        /// <para> Sample value: 150000000</para>
        /// </summary>
        public decimal? Amount { get; set; }

        /// <summary>
        /// Gets or sets the asset type.
        /// </summary>
        public AssetType? AssetType { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether can be closed.
        /// </summary>
        public bool? CanBeClosed { get; set; }

        /// <summary>
        /// Gets or sets the client id.
        /// </summary>
        public string? ClientId { get; set; }


        /// <summary>
        /// Gets or sets the uic.
        /// <para> Sample value: 21</para>
        /// </summary>
        public int? Uic { get; set; }

        /// <summary>
        /// Gets or sets the value date.
        /// </summary>
        public DateTime? ValueDate { get; set; }

        public string LongShort
        {
            get
            {
                // A null Amount becomes 0 only for this test.
                if ((Amount ?? 0) > 0)
                    return "Long";
                // A null Amount does not equal 0, so it falls through to "Short"; only an exact 0
                // gives "Square".
                return Amount == 0 ? "Square" : "Short";
            }
        }
    }

    /// <summary>
    /// Net position view.
    /// </summary>
    public class NetPositionView
    {
        /// <summary>
        /// Gets or sets the average open price.
        /// </summary>
        public decimal? AverageOpenPrice { get; set; }

        /// <summary>
        /// Gets or sets the calculation reliability.
        /// <para> Sample value: 'Good'</para>
        /// </summary>
        public string? CalculationReliability { get; set; }

        /// <summary>
        /// Gets or sets the current price.
        /// <para> Sample value: 83</para>
        /// </summary>
        public decimal? CurrentPrice { get; set; }

        /// <summary>
        /// Gets or sets the current price delay minutes.
        /// </summary>
        public int CurrentPriceDelayMinutes { get; set; }

        /// <summary>
        /// Gets or sets the current price type.
        /// </summary>
        public string? CurrentPriceType { get; set; }

        /// <summary>
        /// Gets or sets the exposure.
        /// <para> Sample value: 94</para>
        /// </summary>
        public decimal? Exposure { get; set; }

        /// <summary>
        /// Gets or sets the exposure currency.
        /// <para> Sample value: 'NOK'</para>
        /// </summary>
        public string? ExposureCurrency { get; set; }

        /// <summary>
        /// Gets or sets the exposure in base currency.
        /// <para> Sample value: 94</para>
        /// </summary>
        public decimal? ExposureInBaseCurrency { get; set; }

        /// <summary>
        /// Gets or sets the instrument price day percent change.
        /// </summary>
        public decimal? InstrumentPriceDayPercentChange { get; set; }

        /// <summary>
        /// Gets or sets the position count.
        /// <para> Sample value: 1</para>
        /// </summary>
        public int? PositionCount { get; set; }

        /// <summary>
        /// Gets or sets the profit loss on trade.
        /// <para> Sample value: -0.0712192238</para>
        /// </summary>
        public decimal? ProfitLossOnTrade { get; set; }

        /// <summary>
        /// Gets or sets the profit loss on trade in base currency.
        /// <para> Sample value: -0.0712192238</para>
        /// </summary>
        public decimal? ProfitLossOnTradeInBaseCurrency { get; set; }

        /// <summary>
        /// Gets or sets the status.
        ///  <para> Sample value: 'Ok'</para>
        /// </summary>
        public string? Status { get; set; }

        /// <summary>
        /// Gets or sets the trade costs total.
        /// <para> Sample value: 0.0000406396</para>
        /// </summary>
        public decimal? TradeCostsTotal { get; set; }

        /// <summary>
        /// Gets or sets the trade costs total in base currency.
        /// <para> Sample value: 0.0000061223</para>
        /// </summary>
        public decimal? TradeCostsTotalInBaseCurrency { get; set; }

        /// <summary>
        /// Gets the total profit loss.
        /// </summary>
        public decimal? TotalProfitLoss
        {
            get
            {
                decimal? profitLossOnTrade = ProfitLossOnTrade;
                decimal? tradeCostsTotal = TradeCostsTotal;

                // Both parts must be present; otherwise the total is null rather than a partial
                // sum.
                if (profitLossOnTrade == null || tradeCostsTotal == null)
                {
                    return null;
                }

                // Costs are added as sent. Example: -0.0712192238 + 0.0000406396 = -0.0711785842.
                return profitLossOnTrade.GetValueOrDefault() + tradeCostsTotal.GetValueOrDefault();
            }
        }

        /// <summary>
        /// Gets the total profit loss in base currency.
        /// </summary>
        public decimal? TotalProfitLossInBaseCurrency
        {
            get
            {
                decimal? profitLossOnTradeInBaseCurrency = ProfitLossOnTradeInBaseCurrency;
                decimal? tradeCostsTotalInBaseCurrency = TradeCostsTotalInBaseCurrency;

                // Same rule as TotalProfitLoss, applied to the base-currency figures.
                if (profitLossOnTradeInBaseCurrency == null || tradeCostsTotalInBaseCurrency == null)
                {
                    return null;
                }

                // Example: -0.0712192238 + 0.0000061223 = -0.0712131015.
                return profitLossOnTradeInBaseCurrency.GetValueOrDefault() + tradeCostsTotalInBaseCurrency.GetValueOrDefault();
            }
        }

        /// <summary>
        /// Profit/Loss in percentages.
        /// </summary>
        public decimal? ProfitLossPercentage
        {
            get
            {
                decimal divider = 100;
                decimal? openPrice = AverageOpenPrice;
                // A zero AverageOpenPrice returns 0 instead of throwing. A null average or current
                // price returns null. Example: average 80, current 83 gives (3 / 80) * 100 = 3.75.
                // NetPosition flips the sign for short amounts.
                return openPrice == 0 ? 0 : ((CurrentPrice - AverageOpenPrice) / AverageOpenPrice) * divider;
            }
        }
    }

    /// <summary>
    /// Position view.
    /// </summary>
    public class PositionView
    {
        /// <summary>
        /// Gets or sets the calculation reliability.
        /// </summary>
        public string? CalculationReliability { get; set; }

        /// <summary>
        /// Gets or sets the current price.
        /// </summary>
        public decimal? CurrentPrice { get; set; }

        /// <summary>
        /// Gets or sets the current price delay minutes.
        /// </summary>
        public int? CurrentPriceDelayMinutes { get; set; }

        /// <summary>
        /// Gets or sets the current price type.
        /// </summary>
        public string? CurrentPriceType { get; set; }

        /// <summary>
        /// Gets or sets the exposure.
        /// </summary>
        public decimal? Exposure { get; set; }

        /// <summary>
        /// Gets or sets the exposure currency.
        /// </summary>
        public string? ExposureCurrency { get; set; }

        /// <summary>
        /// Gets or sets the exposure in base currency.
        /// </summary>
        public decimal? ExposureInBaseCurrency { get; set; }

        /// <summary>
        /// Gets or sets the instrument price day percent change.
        /// </summary>
        public decimal? InstrumentPriceDayPercentChange { get; set; }

        /// <summary>
        /// Gets or sets the profit loss on trade.
        /// </summary>
        public decimal? ProfitLossOnTrade { get; set; }

        /// <summary>
        /// Gets or sets the profit loss on trade in base currency.
        /// </summary>
        public decimal? ProfitLossOnTradeInBaseCurrency { get; set; }

        /// <summary>
        /// Gets or sets the profit loss currency conversion.
        /// </summary>
        public decimal? ProfitLossCurrencyConversion { get; set; }

        /// <summary>
        /// Gets or sets the trade costs total.
        /// </summary>
        public decimal? TradeCostsTotal { get; set; }

        /// <summary>
        /// Gets or sets the trade costs total in base currency.
        /// </summary>
        public decimal? TradeCostsTotalInBaseCurrency { get; set; }

        /// <summary>
        /// Gets or sets the open price.
        /// </summary>
        public decimal? OpenPrice { get; set; }

        /// <summary>
        /// Gets the total profit loss.
        /// </summary>
        public decimal? TotalProfitLoss
        {
            get
            {
                decimal? profitLossOnTrade = ProfitLossOnTrade;
                decimal? tradeCostsTotal = TradeCostsTotal;

                // Null unless both parts are present; there is no partial sum.
                if (profitLossOnTrade == null || tradeCostsTotal == null)
                {
                    return null;
                }

                // Example: P/L -12.50 plus costs 1.20 gives -11.30.
                return profitLossOnTrade.GetValueOrDefault() + tradeCostsTotal.GetValueOrDefault();
            }
        }

        /// <summary>
        /// Gets the total profit loss in base currency.
        /// </summary>
        public decimal? TotalProfitLossInBaseCurrency
        {
            get
            {
                // The first local holds P/L plus costs, and is null if either is missing.
                var profitLossWithCostsInBaseCurrency = TradeCostsTotalInBaseCurrency == null ? null :
                        ProfitLossOnTradeInBaseCurrency == null ? null :
                        (decimal?)ProfitLossOnTradeInBaseCurrency.GetValueOrDefault() + TradeCostsTotalInBaseCurrency.GetValueOrDefault();

                // The conversion term is added only when the first sum exists, and a null
                // conversion counts as 0. Example: -12.50 + 1.20 + 0.30 = -11.00. NetPositionView
                // has no such term.
                decimal? totalProfitLossInBaseCurrency = profitLossWithCostsInBaseCurrency == null ? null
                    : (decimal?)profitLossWithCostsInBaseCurrency.GetValueOrDefault() + ProfitLossCurrencyConversion.GetValueOrDefault(); // ProfitLossCurrencyConversion can be null for some crossrates

                return totalProfitLossInBaseCurrency;
            }
        }

        /// <summary>
        /// Profit/Loss in percentages.
        /// </summary>
        public decimal? ProfitLossPercentage
        {
            get
            {
                decimal divider = 100;
                decimal? openPrice = OpenPrice;
                // Uses this view's OpenPrice, while Position.ProfitLossPercentage uses
                // PositionBase.OpenPrice. Zero gives 0 and null gives null, as there.
                return openPrice == 0 ? 0 : ((CurrentPrice - OpenPrice) / OpenPrice) * divider;
            }
        }
    }

    /// <summary>
    /// Web socket message
    /// </summary>
    public class WebSocketMessage
    {
        /// <summary>
        /// Gets the sequence id of this message.
        /// </summary>
        public long MessageId { get; set; }

        /// <summary>
        /// Gets the reference id
        /// </summary>
        public string? ReferenceId { get; set; }

        /// <summary>
        /// Gets the payload format
        /// </summary>
        public int PayloadFormat { get; set; }

        /// <summary>
        /// Gets the binary payload
        /// </summary>
        public byte[]? Payload { get; set; }
    }
}
