/*
 * Two plain data holders: Greeks keeps optional option sensitivities plus mid volatility, each
 * null when absent; InstrumentDisplayAndFormat extends PriceDisplayFormat with a symbol,
 * description, optional display hint and currency.
 */
using OpenApiClientLib.Models.Price;

namespace OpenApiClientLib.Models.Common
{
    public class Greeks
    {
        public decimal? Delta { get; set; }

        public decimal? Theta { get; set; }

        public decimal? Vega { get; set; }

        public decimal? Rho { get; set; }

        public decimal? Phi { get; set; }

        public decimal? Gamma { get; set; }

        public decimal? MidVol { get; set; }
    }

    public class InstrumentDisplayAndFormat : PriceDisplayFormat
    {
        public string Symbol { get; set; }

        public string Description { get; set; }

        public DisplayHintType? DisplayHint { get; set; }

        public string Currency { get; set; }
    }
}
