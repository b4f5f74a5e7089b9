/*
 * Copies a PriceResponse into flat display fields: the asset type as its enum name, the symbol
 * from DisplayAndFormat, bid and ask from Quote, and change, high and low from PriceInfo. The
 * response and those three nested parts must all be non-null before construction.
 */
using OpenApiClientLib.Models.Price;

namespace OpenApiClientLib.DTO
{
    public class PriceSubscriptionViewDto
    {
        public string AssetType { get; set; }
        public string Symbol { get; set; }
        public object Bid { get; set; }
        public object Spread { get; set; }
        public object Ask { get; set; }
        public object PercentChange { get; set; }
        public object NetChange { get; set; }
        public object High { get; set; }
        public object Low { get; set; }

        public PriceSubscriptionViewDto(PriceResponse priceResponse)
        {
            AssetType = priceResponse.AssetType.ToString();
            Symbol = priceResponse.DisplayAndFormat.Symbol;
            Bid = priceResponse.Quote.Bid;
            Ask = priceResponse.Quote.Ask;
            PercentChange = priceResponse.PriceInfo.PercentChange;
            NetChange = priceResponse.PriceInfo.NetChange;
            High = priceResponse.PriceInfo.High;
            Low = priceResponse.PriceInfo.Low;
        }
    }
}
