using System;

#nullable enable
namespace OpenApiClientLib.Models.Subscription
{
    /// <summary>
    /// Pairs a payload with the reference id and timestamp it arrived under. The partition values
    /// default to null when the message is not split.
    /// </summary>
    public class DomainEvent<T>
    {
        public DomainEvent(string referenceId, DateTime timestamp, T data, int? partitionNumber = null, int? totalPartitions = null)
        {
            ReferenceId = referenceId;
            Timestamp = timestamp;

            Data = data;

            PartitionNumber = partitionNumber;
            TotalPartitions = totalPartitions;
        }

        public T Data { get; set; }
        /// <summary>
        /// Nullable here, whereas StreamingResponse&lt;T&gt; uses int, so missing values read as 0
        /// there.
        /// </summary>
        public int? PartitionNumber { get; set; }
        /// <summary>
        /// Gets or Sets ReferenceId
        /// </summary>
        public string ReferenceId { get; set; }

        public DateTime Timestamp { get; set; }
        public int? TotalPartitions { get; set; }
    }

    /// <summary>
    /// A non-generic base, so responses of any payload type share ReferenceId.
    /// </summary>
    public class StreamingResponse
    {
        /// <summary>
        /// Gets or Sets ReferenceId
        /// </summary>
        public string ReferenceId { get; set; }
    }

    /// <summary>
    /// PartitionNumber and TotalPartitions are plain ints, and read as 0 when the JSON omits them.
    /// </summary>
    public abstract class StreamingResponse<T> : StreamingResponse
    {
        /// <summary>
        /// Gets or Sets PartitionNumber
        /// </summary>
        public int PartitionNumber { get; set; }

        /// <summary>
        /// Gets or Sets Data
        /// </summary>
        public T Data { get; set; }

        /// <summary>
        /// Gets or Sets TotalPartitions
        /// </summary>
        public int TotalPartitions { get; set; }
    }

    /// <summary>
    /// TargetReferenceIds is a public field, which Newtonsoft still populates.
    /// </summary>
    public class ResetSubscriptionsResponse : StreamingResponse
    {
        /// <summary>
        /// TargetReferenceIds
        /// </summary>
        public string[] TargetReferenceIds;
    }

    /// <summary>
    /// Each entry names the subscription it refers to through OriginatingReferenceId, together with
    /// a Reason.
    /// </summary>
    public class HeartbeatReponse : StreamingResponse
    {
        public HeartBeat[] HeartBeats { get; set; }
    }

    public class HeartBeat
    {
        /// <summary>
        /// Gets or Sets OriginatingReferenceId
        /// </summary>
        public string? OriginatingReferenceId { get; set; }
        /// <summary>
        /// Gets or Sets Reason
        /// </summary>
        public string? Reason { get; set; }

    }

    /// <summary>
    /// Abstract, so each subscription supplies its own Arguments type.
    /// </summary>
    public abstract class SubscriptionRequest<T>
    {
        /// <summary>
        /// Gets or Sets ContextId
        /// </summary>
        public string ContextId { get; set; }

        /// <summary>
        /// Gets or Sets ReferenceId
        /// </summary>
        public string ReferenceId { get; set; }

        /// <summary>
        /// Gets or Sets Tag
        /// </summary>
        public string? Tag { get; set; }

        /// <summary>
        /// Gets or Sets RefreshRate
        /// </summary>
        public int RefreshRate { get; set; }

        /// <summary>
        /// Gets or Sets Format
        /// </summary>
        public string Format { get; set; }

        /// <summary>
        /// Gets or Sets Arguments
        /// </summary>
        public T Arguments { get; set; }
    }

    /// <summary>
    /// Snapshot is typed by T, so each subscription fixes what its snapshot holds.
    /// </summary>
    public abstract class SubscriptionResponse<T>
    {
        /// <summary>
        /// Gets or Sets ContextId
        /// </summary>
        public string ContextId { get; set; }

        /// <summary>
        /// Gets or Sets Format
        /// </summary>
        public string Format { get; set; }

        /// <summary>
        /// Gets or Sets InactivityTimeout
        /// </summary>
        public int InactivityTimeout { get; set; }

        /// <summary>
        /// Gets or Sets ReferenceId
        /// </summary>
        public string ReferenceId { get; set; }

        /// <summary>
        /// Gets or Sets LastUpdated
        /// </summary>
        public DateTime? LastUpdated { get; set; }

        /// <summary>
        /// Gets or Sets RefreshRate
        /// </summary>
        public int RefreshRate { get; set; }

        /// <summary>
        /// Gets or Sets Snapshot
        /// </summary>
        public T Snapshot { get; set; }

        /// <summary>
        /// Gets or Sets State
        /// </summary>
        public SubscriptionState State { get; set; }

        /// <summary>
        /// Gets or Sets Tag
        /// </summary>
        public string? Tag { get; set; }
    }
}
