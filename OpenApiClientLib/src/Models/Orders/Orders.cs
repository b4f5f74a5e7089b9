/*
 * Defines response models for order calls, each built on OrderResponseBase or ResponseStatus. An
 * entry order reply also carries the results of its related orders. Delete replies list the
 * affected orders along with a message. The price subscription error nests its model state down to
 * the asset type and Uic arguments, and the delete model state holds account key strings. Warning
 * 1591, which reports missing XML documentation, is turned off for this file.
 */
#pragma warning disable 1591
namespace OpenApiClientLib.Models.Orders
{
    public class EntryOrderResponse : OrderResponseBase
    {
        public MultiOrderSyncResult[] RelatedOrders { get; set; }
    }

    public class MultiOrderSyncResult : OrderResponseBase {}


    public class RelatedOrderResponse : OrderResponseBase
    {
    }

    public class UpdatedOrderResponse : OrderResponseBase
    {
    }

    public class PriceSubscriptionErrorResponse : ResponseStatus
    {
        public string Message { get; set; }

        public PriceSubscriptionModelState ModelState { get; set; }

        public class PriceSubscriptionModelState
        {
            public PriceSubscriptionRequest PriceSubscriptionRequest { get; set; }
        }

        public class PriceSubscriptionArguments
        {
            public string AssetType { get; set; }
            public  string Uic { get; set; }
        }

        public class PriceSubscriptionRequest
        {
            public PriceSubscriptionArguments Arguments { get; set; }
        }
    }

    public class DeleteOrderResponse : ResponseStatus
    {
        public OrderResponseBase[] Orders { get; set; }
        public string Message { get; set; }
    }

    public class DeletOrderModelState
    {
        public string[] Accountkey { get; set; }
    }
}
