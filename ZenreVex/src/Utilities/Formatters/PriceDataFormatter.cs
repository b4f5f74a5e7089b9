/*
 * Formats price updates for worksheet cells, either as an array-constant string or as a one-row
 * object array, and computes the bid/ask spread shown in both. The string form puts a backslash
 * between items when the current culture's decimal separator is a comma, and a comma otherwise, so
 * that separators don't clash with numbers printed in that culture. Missing quote or price-info
 * fields become 0 in the string form. The array form takes its values from MarketData filtering
 * for the SubscribePrices section. The placeholder row of nine dashes matches the nine columns of
 * the array form.
 */
using Microsoft.Practices.Unity;
using OpenApiClientLib.Application;
using OpenApiClientLib.Contract;
using OpenApiClientLib.DTO;
using OpenApiClientLib.Models.Price;
using ZenreVex.Application;
using ZenreVex.SectionHandlers;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZenreVex.Utilities.Formatters
{
    /// <summary>
    /// Represents a price data formatter
    /// </summary>
    public class PriceDataFormatter
    {
        /// <summary>
        /// Resolved once by the static constructor, so the DI container must be configured before
        /// this type is first touched.
        /// </summary>
        private static ILogger _logger = null;
        /// <summary>
        /// Fixed at construction from the culture current at that time; a later culture change is
        /// not picked up by this instance.
        /// </summary>
        private readonly char _arraySeperator;

        /// <summary>
        /// The static constructor.
        /// </summary>
        static PriceDataFormatter()
        {
            _logger = DIEngine.Container.Resolve<ILogger>();
        }

        /// <summary>
        /// The formatter default constructor.
        /// </summary>
        public PriceDataFormatter()
        {
            //Get the array seperator based on the culture settings
            _arraySeperator = Convert.ToChar(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator) == ',' ? '\\' : ',';
        }

        /// <summary>
        /// Gets the market data formatted string
        /// </summary>
        internal string GetWatchlistFormattedString(PriceResponse priceData)
        {
            // On any exception this stays empty, so the method returns just the braces: {}.
            string formatedString = string.Empty;
            try
            {
                var priceInfo = priceData.PriceInfo;
                var quote = priceData.Quote;
                var assetType = priceData.AssetType;
                var symbol = priceData.DisplayAndFormat == null ? "" : priceData.DisplayAndFormat.Symbol;
                // Each missing value becomes 0 so the constant always keeps its ten items. The
                // latency item is always an empty quoted string.
                var percentChange = priceInfo != null && priceInfo.PercentChange != null ? priceInfo.PercentChange.Value : 0;
                var netChange = priceInfo != null && priceInfo.NetChange != null ? priceInfo.NetChange.Value : 0;
                var high = priceInfo != null && priceInfo.High != null ? priceData.PriceInfo.High.Value : 0;
                var low = priceInfo != null && priceInfo.Low != null ? priceData.PriceInfo.Low.Value : 0;
                var bid = quote != null && quote.Bid != null ? priceData.Quote.Bid.Value : 0;
                var ask = quote != null && quote.Ask != null ? priceData.Quote.Ask.Value : 0;

                // Without a quote, bid or ask there is no spread, and 0 stands in as for the
                // other fields.
                double spread = quote != null && quote.Bid != null && quote.Ask != null ? CalculateSpread(priceData) : 0;

                // Numbers are written with the current culture. Example with a comma separator,
                // asset type FxSpot, symbol S, bid 1.1, spread 2, ask 1.1002 and no price info:
                // {"FxSpot","S",1.1,2,1.1002,"",0,0,0,0}.
                formatedString = $"\"{assetType}\"{_arraySeperator}\"{symbol}\"{_arraySeperator}" +
                                    $"{bid}{_arraySeperator}" +
                                    $"{spread}{_arraySeperator}" +
                                    $"{ask}{_arraySeperator}" +
                                    $"\"\"{_arraySeperator}" + //Latency
                                    $"{percentChange}{_arraySeperator}" +
                                    $"{netChange}{_arraySeperator}" +
                                    $"{high}{_arraySeperator}" +
                                    $"{low}";
            }
            catch
            {
                _logger.Log(LogLevel.Error, "Error while fomulating watchlist formula string");
            }

            return "{" + formatedString + "}";
        }

        /// <summary>
        /// Returns the price spread
        /// </summary>
        /// <param name="priceData"> price response object</param>
        internal static double CalculateSpread(PriceResponse priceData)
        {
            // When DisplayAndFormat is absent, these defaults apply: all decimals are shown, and
            // the spread is scaled by 10^2.
            var displayAndFormat = priceData.DisplayAndFormat;
            bool showAllDecimals = true;
            double roundLimit = 2;

            if (displayAndFormat != null)
            {
                showAllDecimals = displayAndFormat.Format.GetValueOrDefault() == PriceDisplayFormatType.AllDecimals;

                roundLimit = displayAndFormat.Decimals == null
                ? 2 : Convert.ToDouble(displayAndFormat.Decimals);
            }

            // Quote, Bid and Ask must be non-null here. GetWatchlistFormattedString checks all
            // three before calling.
            decimal bid = priceData.Quote.Bid.Value;

            // Expresses the spread in units of the last displayed decimal. For example, bid
            // 1.1000, ask 1.1002 and Decimals 4 give 0.0002 × 10^4 ≈ 2.
            double spread = Convert.ToDouble(priceData.Quote.Ask.Value - bid)
                                    * Math.Pow(Convert.ToDouble(10), roundLimit);

            // AllDecimals keeps one fractional digit, so 2.37 becomes round(23.7)/10 = 2.4. Other
            // formats round to a whole number, so 2.37 becomes 2. Math.Round rounds midpoints to
            // even, so 2.5 becomes 2.
            if (showAllDecimals)
            {
                spread = Math.Round(spread * 10) / 10;
                if (spread.ToString(CultureInfo.InvariantCulture).EndsWith("0"))
                {
                    spread = Math.Round(spread);
                }
            }
            else
            {
                spread = Math.Round(spread);
            }

            return spread;
        }

        /// <summary>
        /// Keeps the whole response for FX spot prices, otherwise keeps only the asset type and the symbol
        /// </summary>
        /// <param name="priceResponse">The incoming publish event</param>
        private static PriceResponse FilterMarketData(PriceResponse priceResponse)
        {
            // Compares the lowercased string form of the asset type with fxspot.
            if (priceResponse.AssetType.ToString().ToLowerInvariant() == "fxspot")
            {
                return priceResponse;
            }

            return new PriceResponse
            {
                AssetType = priceResponse.AssetType,
                DisplayAndFormat = { Symbol = priceResponse.DisplayAndFormat.Symbol }
            };
        }

        /// <summary>
        /// Gets the formated array
        /// </summary>
        internal static object[,] GetWatchlistFormattedArray(PriceResponse response)
        {
            var subPriceData = new PriceSubscriptionViewDto(response);
            // The SubscribePrices section and the asset type decide which display fields the
            // filter fills.
            var displayDto = DIEngine.Container.Resolve<MarketData>().Filter(subPriceData, "SubscribePrices", response.AssetType.ToString());

            //To calculate Spread
            if (displayDto.Bid != null && displayDto.Bid.ToString() != string.Empty)
            {
                // Spread is filled only when the filtered Bid has non-empty text. It is computed
                // from the raw response rather than the filtered values and turned into text with
                // the current culture.
                displayDto.Spread = Convert.ToString(CalculateSpread(response));
            }

            // Same column order as the string form but without the latency item: nine columns.
            return new[,] { { displayDto.AssetType , displayDto.Symbol, displayDto.Bid , displayDto.Spread, displayDto.Ask, displayDto.PercentChange, displayDto.NetChange ,displayDto.High , displayDto.Low } };
        }

        /// <summary>
        /// Gets Default array for unsubscribe/failing scenarios
        /// </summary>
        internal static object[,] GetDefaultFormattedArray()
        {
            // One dash per column of GetWatchlistFormattedArray, so a cleared row keeps its width.
            return new[,] { { "-", "-", "-", "-", "-", "-", "-", "-", "-" } };
        }
    }
}
