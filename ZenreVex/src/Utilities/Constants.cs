/*
 * Holds string names for OpenApi worksheet functions, their screen tips and click handler names,
 * along with message texts shown to users. Every member is fixed text with no behaviour.
 */
using System;

namespace ZenreVex.Utilities
{
   public static class Constants
    {
        internal const string OpenApiGetOpenOrderList = "OpenApiGetOpenOrderList";
        /// <summary>
        /// The name and the value differ, and any text comparison uses the value,
        /// OpenApiSubscribeNetPositionList.
        /// </summary>
        internal const string OpenApiNetPositionList = "OpenApiSubscribeNetPositionList";
        internal const string OpenApiNetPositionRtd = "OpenApiNetPositionRTD";
        internal const string OpenApiPositionRtd = "OpenApiPositionRTD";
        internal const string OpenApiPositionList = "OpenApiSubscribePositionList";
        internal const string OpenApiSubscribeOpenOrder = "OpenApiSubscribeOpenOrder";
        /// <summary>
        /// These two end in an opening parenthesis, so they match a function name only when its
        /// argument list follows; the second is all upper case, so a case-sensitive match finds
        /// only upper-case text.
        /// </summary>
        internal const string OpenApiSubscribe = "OpenApiSubscribe(";
        internal const string OpenApiSubscribeRtd = "OPENAPISUBSCRIBERTD(";

        /// <summary>
        /// Each feature has a screen tip and a handler name, paired by the shared prefix before
        /// ScreenTip or LinkHandler.
        /// </summary>
        internal const string OpenApiSubscribeOpenOrderScreenTip = "OpenApiSubscribeOpenOrder";
        internal const string OpenApiSubscribeOpenOrderLinkHandler = "Worksheet_OpenApiOpenOrder_ButtonClick";

        internal const string OpenApiSubscribePricesScreenTip = "OpenApiSubscribePrices";
        internal const string OpenApiSubscribePricesLinkHandler = "Worksheet_OpenApiSubscribePrices_ButtonClick";

        internal const string OpenApiSubscribeSearchScreenTip = "OpenApiInstrumentSearch";
        internal const string OpenApiSubscribeSearchLinkHandler = "Worksheet_OpenApiSubscribeSearch_Click";

        internal const string OpenApiNetPositionScreenTip = "OpenApiNetPositions";
        internal const string OpenApiNetPositionLinkHandler = "Worksheet_OpenApiSubscribeNetPositionList_Click";

        internal const string OpenApiPositionScreenTip = "OpenApiPositions";
        internal const string OpenApiPositionLinkHandler = "Worksheet_OpenApiSubscribePositionList_Click";

        /// <summary>
        /// These are static readonly rather than const, so the texts are read at run time instead
        /// of being copied into the calling code.
        /// </summary>
        public static class Messages
        {
            internal static readonly string CancelSuccess = "Successfully cancelled.";
            /// <summary>
            /// Ends in a separator, so any detail added to it follows the bar.
            /// </summary>
            internal static readonly string OrderCancelException = "Exception while writing order cancel status to cell | ";
            internal static readonly string ServerError = "An error occured. Please contact customer support if this problem persists.";
            internal static readonly string UnAuthorized = "You are unauthorized.";
            internal static readonly string ClientNotInitialized = "Client not initialized.";
            /// <summary>
            /// The only public message, so it can be reached from outside this assembly.
            /// </summary>
            public static readonly string RepititiveOrderError = "Same order has been placed in last 5 seconds. If this is placed again intentionally, then please wait for 5 seconds before placing order again.";

        }
    }
}
