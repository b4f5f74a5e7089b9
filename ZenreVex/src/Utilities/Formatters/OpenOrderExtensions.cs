/*
 * Turns an open order into a one-row object array for a worksheet, and merges partial order
 * updates into a stored order. GetOrdersFormattedArray first fills in a missing account id through
 * the portfolio service resolved from the DI container. It then wraps the order in a view DTO and
 * filters it through MarketData before laying out the columns. Update copies only the fields that
 * a source update actually carries, so values the source leaves unset stay as they were on the
 * target.
 */
using OpenApiClientLib.Contract;
using OpenApiClientLib.DTO;
using ZenreVex.Utilities;
using OpenApiClientLib.Models.Orders;
using ZenreVex.SectionHandlers;
using Microsoft.Practices.Unity;
using OpenApiClientLib.ServiceProxy;
using ZenreVex.Application;
using OpenApiClientLib.Application;

namespace ZenreVex.Utilities.Formatters
{
    internal static class OpenOrderExtensions
    {
        /// <summary>
        /// Returns a 1×15 array. The symbol column comes straight from the response and is empty
        /// when DisplayAndFormat is null, and the price column comes from the unfiltered DTO. All
        /// other columns come from the filtered DTO.
        /// </summary>
        public static object[,] GetOrdersFormattedArray(this OpenOrderResponse openOrder)
        {
            var symbol = string.Empty;
            if (openOrder.DisplayAndFormat != null)
            {
                symbol = openOrder.DisplayAndFormat.Symbol;
            }

            // The account id is looked up from the account key only when it is blank. It is
            // written back onto the response, so a later call with the same object skips the
            // lookup.
            if (string.IsNullOrWhiteSpace(openOrder.AccountId))
            {
                var portfolioService = DIEngine.Container.Resolve<ApiClient>().PortfolioService;
                openOrder.AccountId = portfolioService.GetAccountIdFromKey(openOrder.AccountKey);
            }

            var openOrderDto = new OpenOrderViewDto(openOrder);

            // The filter is keyed by the section name OpenOrdersList and the asset type string, so
            // the displayed values depend on the MarketData setup for that pair.
            var displayDto = DIEngine.Container.Resolve<MarketData>().Filter(openOrderDto, "OpenOrdersList", openOrder.AssetType.ToString());

            return new[,] { {symbol, displayDto.OpenOrderType , displayDto.BuySell, displayDto.Amount , openOrderDto.Price,
                    displayDto.CurrentPrice,displayDto.DistanceToMarket,displayDto.Status, displayDto.Duration,displayDto.Remaining ,displayDto.FilledAmount,
                    displayDto.RelatedPositionId ,displayDto.OrderTime, displayDto.OrderId, displayDto.AccountId } };
        }

        /// <summary>
        /// A source value overwrites the target only when it is present: nullable fields need
        /// HasValue, strings must be non-blank and reference fields must be non-null. A null source
        /// returns the target unchanged. The target is changed in place and also returned.
        /// </summary>
        public static OpenOrderResponse Update(this OpenOrderResponse target, OpenOrderResponse source)
        {
            if (source != null)
            {
                if (!string.IsNullOrWhiteSpace(source.AccountKey))
                {
                    target.AccountKey = source.AccountKey;
                }

                if (source.AssetType.HasValue)
                {
                    target.AssetType = source.AssetType;
                }

                if (source.DisplayAndFormat != null)
                {
                    // Format is copied whenever the source has DisplayAndFormat, even when Format
                    // is null, while Decimals and Symbol are copied only when set. The target's
                    // DisplayAndFormat must already exist, or these writes throw.
                    if (source.DisplayAndFormat.Decimals.HasValue)
                        target.DisplayAndFormat.Decimals = source.DisplayAndFormat.Decimals;
                    target.DisplayAndFormat.Format = source.DisplayAndFormat.Format;
                    if (!string.IsNullOrWhiteSpace(source.DisplayAndFormat.Symbol))
                    {
                        target.DisplayAndFormat.Symbol = source.DisplayAndFormat.Symbol;
                    }
                }

                if (source.Amount.HasValue)
                {
                    target.Amount = source.Amount;
                }

                if (source.CurrentPrice.HasValue)
                {
                    target.CurrentPrice = source.CurrentPrice;
                }

                if (source.OrderTime.HasValue)
                {
                    target.OrderTime = source.OrderTime.Value;
                }

                if (source.OpenOrderType.HasValue)
                {
                    target.OpenOrderType = source.OpenOrderType;
                }

                if (source.Price.HasValue)
                {
                    target.Price = source.Price;
                }

                if (source.Status.HasValue)
                {
                    target.Status = source.Status;
                }

                if (source.StopLimitPrice.HasValue)
                {
                    target.StopLimitPrice = source.StopLimitPrice;
                }

                if (source.ToOpenClose.HasValue)
                {
                    target.ToOpenClose = source.ToOpenClose;
                }

                // Writes go into the target's existing Duration object, which must be non-null
                // whenever the source carries a Duration.
                if (source.Duration != null)
                {
                    if (source.Duration.DurationType != null)
                    {
                        target.Duration.DurationType = source.Duration.DurationType;
                    }

                    if (source.Duration.ExpirationDate.HasValue)
                    {
                        target.Duration.ExpirationDate = source.Duration.ExpirationDate;
                    }
                }

                if (source.BuySell.HasValue)
                {
                    target.BuySell = source.BuySell;
                }

                if (source.DistanceToMarket.HasValue)
                {
                    target.DistanceToMarket = source.DistanceToMarket;
                }

                if (source.RelatedPositionId != null)
                {
                    target.RelatedPositionId = source.RelatedPositionId;
                }

                if (source.OrderRelation.HasValue)
                {
                    target.OrderRelation = source.OrderRelation;
                }

                // Related orders are appended, not replaced, so applying the same source twice
                // adds its entries twice.
                if (source.RelatedOpenOrders != null)
                {
                    for (int i = 0; i < source.RelatedOpenOrders.Count; i++)
                    {
                        target.RelatedOpenOrders.Add(source.RelatedOpenOrders[i]);
                    }
                }
            }

            return target;
        }
    }
}
