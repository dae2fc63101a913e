/*
 * Keeps the connection-count targets and search-boost settings as static fields, and exposes most
 * of them through properties that clamp what is assigned. Each low/high pair is kept ordered by
 * two helpers: raising a low mark past its high mark lifts the high mark to match, and lowering a
 * high mark below its low mark pulls the low mark down. PeerMaxPerPeriod is derived from the
 * normal and ultrapeer high marks each time it is read.
 */
using System;

namespace CalleLix.Swapper.P2PStack {
	partial class ServentGnutella {
		/// <summary>
		/// Tunables and limits should be placed in this class
		/// </summary>
        public sealed partial class Limits {
            /// <summary>
            /// These plain public fields are assigned with no clamping, unlike the properties
            /// below.
            /// </summary>
            public static int PeerSingleAddress = 3;
            static int NormalLowWater_p = 8;
            static int NormalHighWater_p = 16;
            static int UltraLowWater_p = 2;
            static int UltraHighWater_p = 4;
            static int UltraUltraLowWater_p = 2;
            static int UltraUltraHighWater_p = 16;
            public static uint UltraSearchBoost = 30;
            public static uint UltraSearchBoostFirewalled = 10;
            public static int UltraSearchBoostTicks = 1000 * 45;
            static int ShieldedHighWater_p = 100;

            Limits() {
            }

            /// <summary>
            /// Clamps newVal into [minVal, maxVal] and then raises High if needed. For example,
            /// setting NormalLowWater to 20 while the high mark is 16 leaves both at 20.
            /// </summary>
            static void SetLowValue(ref int Low, ref int High, int newVal, int minVal, int maxVal) {
                Low = Math.Min(maxVal, Math.Max(minVal, newVal));
                High = Math.Max(Low, High);
            }

            /// <summary>
            /// Mirror of SetLowValue. For example, setting UltraHighWater to 1 while the low mark
            /// is 2 leaves both at 1.
            /// </summary>
            static void SetHighValue(ref int Low, ref int High, int newVal, int minVal, int maxVal) {
                High = Math.Min(maxVal, Math.Max(minVal, newVal));
                Low = Math.Min(Low, High);
            }

            /// <summary>
            /// With the defaults, (16 + 4) * 5 = 100, so the 96 cap applies. Lowering either high
            /// mark shrinks the result.
            /// </summary>
            public static int PeerMaxPerPeriod {
                get { return Math.Min(96, (NormalHighWater + UltraHighWater) * 5); }
            }

            public static int NormalLowWater {
                get { return NormalLowWater_p; }
                set { SetLowValue(ref NormalLowWater_p, ref NormalHighWater_p, value, 0, int.MaxValue); }
            }

            public static int NormalHighWater {
                get { return NormalHighWater_p; }
                set { SetHighValue(ref NormalLowWater_p, ref NormalHighWater_p, value, 0, int.MaxValue); }
            }

            public static int UltraLowWater {
                get { return UltraLowWater_p; }
                set { SetLowValue(ref UltraLowWater_p, ref UltraHighWater_p, value, 0, int.MaxValue); }
            }

            public static int UltraHighWater {
                get { return UltraHighWater_p; }
                set { SetHighValue(ref UltraLowWater_p, ref UltraHighWater_p, value, 0, int.MaxValue); }
            }

            public static int UltraUltraLowWater {
                get { return UltraUltraLowWater_p; }
                set { SetLowValue(ref UltraUltraLowWater_p, ref UltraUltraHighWater_p, value, 0, int.MaxValue); }
            }

            public static int UltraUltraHighWater {
                get { return UltraUltraHighWater_p; }
                set { SetHighValue(ref UltraUltraLowWater_p, ref UltraUltraHighWater_p, value, 0, int.MaxValue); }
            }

            public static int ShieldedHighWater {
                get { return ShieldedHighWater_p; }
                // Negative values are stored as 0. No paired low mark is adjusted.
                set { ShieldedHighWater_p = Math.Max(0, value); }
            }
        }
	};
}
