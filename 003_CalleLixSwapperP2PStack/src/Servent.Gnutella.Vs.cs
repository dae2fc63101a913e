/*
 * Holds servent-wide settings as static fields. Three handshake version properties ignore any
 * assignment below 0.6, so their values never drop under that floor.
 */
namespace CalleLix.Swapper.P2PStack {
    partial class ServentGnutella {
        public sealed class Vs {
            public const string ContentEncodingDeflate = "deflate";
            public const string ContentTypeGnutellaMessages = "application/x-gnutella-messages";

            private Vs() {
            }

            /// <summary>
            /// The array can be reassigned or edited at run time. Watermark pings these endpoints,
            /// and Search sends its multicast query to them.
            /// </summary>
            public static System.Net.IPEndPoint []MulticastGnutellaEndPoints = new System.Net.IPEndPoint[] { new System.Net.IPEndPoint(System.Net.IPAddress.Parse("234.21.81.1"), 6347) };
            public static readonly System.Net.IPEndPoint BroadcastEndPoint = new System.Net.IPEndPoint(System.Net.IPAddress.Broadcast, 6347);
            /// <summary>
            /// This is evaluated once, when the class's static fields are initialised.
            /// SendDataToAddress only whitelists a target while the current tick count is still
            /// below it.
            /// </summary>
            public static int WhitelistExpiration = System.Environment.TickCount + 60000; //60 seconds from startup.
            public static bool UseCompression = false;
            /// <summary>
            /// This is 90 minutes in milliseconds. IsUltraPeer in automatic mode compares it
            /// against the time since the servent was created.
            /// </summary>
            public static int UptimeBeforeUltrapeer = 90 * 60 * 1000; 
            public static bool ConnectToHome = true;

            static double HandshakeVersionIncomingMinimal_p = 0.6;
            public static double HandshakeVersionIncomingMinimal {
                get { return HandshakeVersionIncomingMinimal_p; }
                // Values below 0.6 are dropped without any error, and the old value stays.
                set { if (value >= 0.6) HandshakeVersionIncomingMinimal_p = value; }
            }

            static double HandshakeVersionInitial_p = 0.6;
            public static double HandshakeVersionInitial {
                get { return HandshakeVersionInitial_p; }
                set { if (value >= 0.6) HandshakeVersionInitial_p = value; }
            }

            static double HandshakeVersionMaximum_p = 0.6;
            public static double HandshakeVersionMaximum {
                get { return HandshakeVersionMaximum_p; }
                set { if (value >= 0.6) HandshakeVersionMaximum_p = value; }
            }

            public static bool ThrowAwayRepeatedQueries = true;
        }
    }
}
