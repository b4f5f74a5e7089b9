/*
 * Flattens one OpenOrderResponse into a row of display fields in a single constructor pass. Enums
 * become their ToString names, missing or blank inputs become placeholder text, and number-like
 * values stay typed object so text and numbers can share a column. The argument and its Duration
 * must be non-null; DisplayAndFormat may be null.
 */
using System;
using System.Globalization;
using OpenApiClientLib.Models.Orders;

namespace OpenApiClientLib.DTO
{
    public class OpenOrderViewDto
    {
        public string Symbol { get; set; }
        public string OpenOrderType { get; set; }
        public string BuySell { get; set; }
        public object Amount { get; set; }
        public object Price { get; set; }
        public object CurrentPrice { get; set; }
        public object DistanceToMarket { get; set; }
        public string Status { get; set; }
        public string Duration { get; set; }
        public object Remaining { get; set; }
        public object FilledAmount { get; set; }
        public string RelatedPositionId { get; set; }
        public string OrderTime { get; set; }
        public string AccountId { get; set; }
        public string OrderId { get; set; }

        public OpenOrderViewDto(OpenOrderResponse openOrder)
        {
            var symbol = string.Empty;
            if (openOrder.DisplayAndFormat != null)
            {
                symbol = openOrder.DisplayAndFormat.Symbol;
            }

            // Orders in an IfDoneSlave or IfDoneSlaveOco relation always show an empty symbol,
            // even when DisplayAndFormat supplies one.
            if (openOrder.OrderRelation == OpenOrderRelation.IfDoneSlave || openOrder.OrderRelation == OpenOrderRelation.IfDoneSlaveOco)
            {
                symbol = "";
            }

            Symbol = symbol;
            OpenOrderType = openOrder.OpenOrderType.ToString();
            BuySell = openOrder.BuySell.ToString();
            Amount = openOrder.Amount;
            // A missing price shows as the text "-" rather than null; object typing lets Price
            // hold either form.
            if (!openOrder.Price.HasValue)
            {
                Price = "-";
            }
            else
            {
                Price = openOrder.Price;
            }
            CurrentPrice = openOrder.CurrentPrice;
            DistanceToMarket = openOrder.DistanceToMarket;
            Status = openOrder.Status.ToString();
            Duration = openOrder.Duration.DurationType;
            Remaining = openOrder.Remaining;
            FilledAmount = openOrder.FilledAmount;
            RelatedPositionId = String.IsNullOrWhiteSpace(openOrder.RelatedPositionId) ? "" : openOrder.RelatedPositionId;
            // Formatted with the current UI culture, so the same time renders differently under
            // different UI languages.
            OrderTime = Convert.ToString(openOrder.OrderTime, CultureInfo.CurrentUICulture);
            OrderId = openOrder.OrderId;
            AccountId = openOrder.AccountId;
        }
    }
}
