/*
 * Holds text constants for statistics counter names and disconnect or status messages. Several of
 * the values are identical to literal counter names that ServentGnutella increments, such as
 * "Invalid Payload" and the push initiation results.
 */
namespace CalleLix.Swapper.P2PStack {
    partial class ServentGnutella {
        /// <summary>
        /// Collects as many static strings as possible into one place for easy modification
        /// </summary>
        public class Strings {
            public const string DuplicateDescriptorId = "Duplicate Descriptor ID";
            public const string InvalidPayload = "Invalid Payload";
            public const string PacketsReceived = "Throughput - Packets Sent";
            public const string PacketsSent = "Throughput - Packets Received";
            public const string PacketsOverload = "Throughput - Packets Not Sent (Overloaded)";
            public const string PayloadTooLarge = "Payload length too large";
            public const string PayloadNegative = "Payload length is negative";
            public const string GotWhatINeedFromHostcache = "Thanks for the X-Try Mr Hostcache, I have what I need";
            public const string DHValidationFailed = "DescriptorHeader Validation Failed";
            public const string PushInitiationSucceeded = "Push Initiation Succeeded";
            public const string PushInitiationFailed = "Push Initiation Failed";
        }
    }
}
