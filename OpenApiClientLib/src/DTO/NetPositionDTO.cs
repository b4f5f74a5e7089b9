/*
 * Plain settable bag of display values for one net position. Amounts, prices, profit and exposure
 * figures are typed object, so a caller may store a number, a preformatted string or null in them
 * without conversion. Only ExposureCurrency has logic: its setter replaces null with an empty
 * string, though the backing field still reads as null until it is first assigned.
 */
namespace OpenApiClientLib.DTO
{
    public class NetPositionDTO
    {
        private string _exposureCurrency;

        public string Symbol { get; set; }
        public string Description { get; set; }
        public string AssetType { get; set; }
        public string Status { get; set; }
        public string LongShort { get; set; }
        public object Amount { get; set; }
        public object AverageOpenPrice { get; set; }
        public object CurrentPrice { get; set; }
        public string Currency { get; set; }
        public object TotalProfitLoss { get; set; }
        public object TotalProfitLossInBaseCurrency { get; set; }
        public object ProfitLossPercentage { get; set; }
        public object InstrumentPriceDayPercentChange { get; set; }

        public string ExposureCurrency
        {
            get
            {
                return _exposureCurrency;
            }
            set
            {
                if (value != null)
                {
                    _exposureCurrency = value;
                }
                else
                {
                    _exposureCurrency = string.Empty;
                }
            }
        }
        public object Exposure { get; set; }
        public object ExposureInBaseCurrency { get; set; }
        public string AccountId { get; set; }
    }
}
