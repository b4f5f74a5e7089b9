/*
 * Fixes the generic envelopes to Position: streamed updates carry a List<Position>, a
 * subscription's Snapshot a single Position.
 */
using OpenApiClientLib.Models.Common;
using OpenApiClientLib.Models.Subscription;
using System.Collections.Generic;

namespace OpenApiClientLib.Models.Positions
{
    public class PositionStreamingResponse : StreamingResponse<List<Position>> { }
    public class PositionSubscriptionResponse : SubscriptionResponse<Position> { }
}
