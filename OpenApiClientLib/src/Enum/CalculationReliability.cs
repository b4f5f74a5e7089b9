/*
 * Lists the reliability states a calculation result can report; Ok, declared first, is the default
 * zero value.
 */
namespace OpenApiClientLib.Enum
{
    public enum CalculationReliability
        {
            Ok,
            UnknownPrice,
            CurrencyConversionFailed,
            FailedToCalculateCollateral,
            OkWithConditions,
            PricePending,
            NoMarketAccess,
            SystemError
        }
}
