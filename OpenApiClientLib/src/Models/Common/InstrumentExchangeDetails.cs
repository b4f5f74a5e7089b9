
/*
 * Plain data holder for an exchange id, its description and whether it is open.
 */
namespace OpenApiClientLib.Models.Common
{
    public class InstrumentExchangeDetails
    {
        public string ExchangeId { get; set; }

        public string Description { get; set; }

        public bool IsOpen { get; set; }
    }
}
