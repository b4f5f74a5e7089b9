/*
 * Declares the fixed value sets the OpenAPI client uses for instrument kinds, price quality and
 * type, quote-request states, order types, sides and statuses, error codes and option sides.
 * Several of these sets have a None, Unknown or Undefined member for a value that is absent or not
 * recognised.
 */
namespace OpenApiClientLib.Enum
{
    /// <summary>
    /// The OpenAPI's enumerations, read from and written to JSON by their names.
    /// </summary>
    public enum AssetType
    {
        FxSpot, FxForwards, FxSwap, FxVanillaOption, FxNoTouchOption, FxOneTouchOption, Stock, StockIndex, StockOption,
        StockIndexOption, CfdOnStock, CfdOnIndex, CfdOnFutures, ContractFutures, FuturesOption, Bond, MutualFund, Etf, Etc, Etn
    }

    public enum PriceQuality { Tradable, Indicative, Stale, Unknown }

    public enum ErrorCode { None, NoValidInput, InstrumentNotFound, PriceNotAvailable, Unknown }

    public enum RFQState { None, Quoted, Requested, Expired, Rejected }

    public enum OrderType { Market, Limit, Stop, StopLimit, TrailingStop, TrailingStopIfTraded, StopIfTraded, Algorithmic }

    public enum BuySell { Buy, Sell }

    public enum OrderStatus { Working, Filled, Cancelled, Rejected, Placed, NotWorking, LockedPlacementPending, Unknown }

    public enum ToOpenClose { ToOpen, ToClose, Undefined }

    public enum CorrelationType { None, Allocation, Block }

    public enum PriceType { Ask, Bid, Mid, Close, Last }

    /// <summary>
    /// None is the first member, so default(PutCall) is None rather than Put.
    /// </summary>
    public enum PutCall { None, Put, Call }
}
