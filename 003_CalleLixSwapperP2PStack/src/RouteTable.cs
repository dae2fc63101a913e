/*
 * Keeps a bitmap of hashed keyword slots used to decide whether a search query is worth forwarding
 * to a peer. Words and phrases are folded into 32-bit XOR values, hashed with a multiplicative
 * golden-ratio hash to a slot index, and set in the bitmap; ShouldForwardXors answers true only
 * when every queried word's slot is set. A table is rebuilt from a peer's Route messages: a Reset
 * route fixes its size and Infinity, then numbered Patch routes are collected until the last one
 * arrives and ApplyRoutes writes their deltas. Diff produces the same kind of route sequence,
 * Merge ORs tables of different sizes together, and one static reader-writer lock is shared by all
 * instances.
 */
#region Using directives

using System;
using System.Collections;
using System.Diagnostics;
using System.Runtime.Serialization;
using System.Threading;

using CalleLix.ZALDETOR;

#endregion

namespace CalleLix.Swapper.P2PStack
{
    public class RouteTable : ICloneable
    {
        /// <summary>
        /// Process-wide tunables; each property setter silently ignores values outside its allowed
        /// range, so the defaults below stay in force.
        /// </summary>
        public sealed class Vs
        {
            public const string Version = "0.1";

            /// <summary>
            /// Backing values: Infinity 7, 4-bit entries and 131072 slots (17 index bits), changed
            /// only through the guarded setters.
            /// </summary>
            static byte Infinity_p = 7;
            static byte EntrySize_p = 4;
            static int TableLength_p = 128 * 1024;

            //Golden ratio
            public static readonly double A = (Math.Sqrt(5) - 1) / 2;
            public static readonly long TWO_31 = (long)Math.Pow(2.0, 31);
            /// <summary>
            /// A scaled by 2^31 to an integer multiplier so that hashFast can work in integer
            /// arithmetic only.
            /// </summary>
            public static readonly int A_INT = (int)(A * TWO_31);

            public const int MaxInputTableLength = 256 * 1024;

            /// <summary>
            /// Largest payload, in bytes, that Diff puts into one outgoing Route; longer deltas are
            /// split across several routes.
            /// </summary>
            public static int MaxDataLengthInOutgoingRoute = 8192;
            public static int SendSubsequentRouteTableTicks = 180000;//3 minutes
            public static int SendInitialRouteTableTicks = 7000;

            public static byte Infinity
            {
                get { return Infinity_p; }
                set
                {
                    // Only 1..7 are kept, so Diff's automatic entry-size choice always picks 4
                    // bits.
                    if (value < 8 && value > 0)
                        Infinity_p = value;
                }
            }
            public static byte EntrySize
            {
                get { return EntrySize_p; }
                set
                {
                    if (value == 4 || value == 8)
                        EntrySize_p = value;
                }
            }
            public static int TableLength
            {
                get { return TableLength_p; }
                set
                {
                    // Accepted range is 4096 to MaxInputTableLength (262144) slots.
                    if (value <= MaxInputTableLength && value >= 4096)
                        TableLength_p = value;
                }
            }

            private Vs() { }
        }

        public sealed class Strings
        {
            public const string QueryNotForwarded = "RouteTable:Query not forwarded";
            public const string Resets = "RouteTable:Resets";
            public const string Updates = "RouteTable:Updates";

            private Strings() { }
        }

        [Serializable]
        public class RouteTableException : PacketValidationException
        {
            public RouteTableException() { }
            public RouteTableException(string message) : base(message) { }
            public RouteTableException(string message, Exception inner) : base(message, inner) { }
            protected RouteTableException(SerializationInfo info, StreamingContext context) : base(info, context) { }
        }

        public string ErrorText_p = null;

        public int TableLength;
        private byte TableLengthBits_p = 0;

        public byte Infinity;
        public bool Reset = false;
        /// <summary>
        /// One bit per slot; stays null until Clear allocates it with TableLength bits.
        /// </summary>
        protected BitArray Bitmap = null;

        public Stats stats = Stats.BitBucket;

        /// <summary>
        /// Number of set bits, kept exact by the indexer setter and reset by Clear; PercentFull is
        /// derived from it.
        /// </summary>
        private int BitsSetCount;
        private bool Readonly_p = false;
        /// <summary>
        /// Per-instance scratch list for AddPhrase, emptied in its finally block after every use.
        /// </summary>
        private readonly ArrayList IncorporatePhraseList = new ArrayList();
        /// <summary>
        /// Patch routes received so far in the current sequence; emptied when the sequence is
        /// applied or an error is recorded.
        /// </summary>
        private readonly ArrayList RouteList = new ArrayList();
        /// <summary>
        /// Static, so every RouteTable instance in the process serialises on this single lock.
        /// </summary>
        private static ReaderWriterLock rwl = new ReaderWriterLock();
        /// <summary>
        /// Per-thread scratch for XORBuf, so threads never share it, though each call on a thread
        /// overwrites the previous contents.
        /// </summary>
        [ThreadStatic]
        private static byte[] wordbuf = null;


        /// <summary>
        /// An invalid table forwards everything; otherwise the query is forwarded only if every XOR
        /// word's hashed slot is set, and the first miss stops the scan and counts a
        /// QueryNotForwarded.
        /// </summary>
        public bool ShouldForwardXors(ICollection XORWords)
        {
            if (!IsValid)
                return true;
            bool yes = true;
            rwl.AcquireReaderLock(-1);
            try
            {
                foreach (uint word in XORWords)
                {
                    uint index = hashFast(word, TableLengthBits);
                    if (!this[(int)index])
                    {
                        yes = false;
                        break;
                    }
                }
            }
            finally { rwl.ReleaseReaderLock(); }
            if (!yes)
                stats.Increment(Strings.QueryNotForwarded, 1);
            return yes;
        }

        protected void SetErrorText(Exception ex) { ErrorText = ex.ToString(); }
        /// <summary>
        /// Recording an error also drops pending patch routes; from then on Error is true and
        /// AddRoute refuses further routes.
        /// </summary>
        public string ErrorText
        {
            get { return ErrorText_p; }
            set
            {
                ErrorText_p = value;
                RouteList.Clear();
            }
        }
        public bool Error { get { return ErrorText != null; } }
        /// <summary>
        /// Lazily computes log2(TableLength), e.g. 131072 gives 17; the result is cached only when
        /// TableLength is an exact power of two, otherwise 0 is returned on every call.
        /// </summary>
        protected byte TableLengthBits
        {
            get
            {
                if (TableLengthBits_p == 0)
                {
                    double d = Math.Log10(TableLength) / Math.Log10(2);
                    if (d == (byte)d)
                        TableLengthBits_p = (byte)d;
                }
                return TableLengthBits_p;
            }
        }

        /// <summary>
        /// Only compiled into DEBUG builds; elsewhere calls to it are removed entirely.
        /// </summary>
        [Conditional("DEBUG")]
        private void BitSetCountValidate()
        {
            if (IsValid)
            {
                int c = 0;
                for (int i = 0; i < Bitmap.Length; i++)
                    c += this[i] ? 1 : 0;
                Stats.Vs.statsDebug.Increment("QRP: BitsSetCount Verification", 1);
            }
        }

        /// <summary>
        /// A fraction from 0 to 1, not a percentage: 4096 set bits in a 131072-bit table give
        /// 0.03125.
        /// </summary>
        public double PercentFull { get { return Bitmap == null ? 0 : (double)BitsSetCount / Bitmap.Length; } }
        public bool Readonly { [DebuggerStepThrough] get { return Readonly_p; } }

        /// <summary>
        /// Multiplies in 64 bits, shifts left 32 to keep only the low 32 bits of the product, then
        /// shifts right so the top `bits` of them remain; with bits=17 the shift is 47 and the
        /// result lies in 0..131071. With bits=0 C# masks the shift count 64 to 0 and the cast
        /// leaves 0, so every word maps to slot 0.
        /// </summary>
        protected static uint hashFast(uint x, byte bits)
        {
            ulong l1 = x * (ulong)Vs.A_INT;
            ulong l2 = (l1 << 32);
            l2 >>= (32 + (32 - bits));
            return (uint)l2;
        }
        /// <summary>
        /// The empty word yields 0; any other word is NUL-padded to a multiple of four bytes by
        /// Word2Buf and folded by Raw.XORBytes, without lowercasing.
        /// </summary>
        public static uint XORWord(string word)
        {
            return word.Length == 0 ? 0 : Raw.XORBytes(Word2Buf(word));
        }
        /// <summary>
        /// Splits a raw byte range into words of letters, digits and underscores, lowercases each
        /// into the thread buffer and returns one XOR value per word; a word running to the end of
        /// the range is handled after the loop.
        /// </summary>
        public static ICollection XORBuf(byte[] buf, int offset, int size)
        {
            ArrayList xorList = new ArrayList();
            char c;
            int unmappedIndex = 0;
            bool reading = false;
            // Size+3 bytes guarantee room for the three NUL pad bytes written after a word that
            // spans the whole range.
            if (wordbuf == null || wordbuf.Length < size + 3) wordbuf = new byte[Math.Max(1024, size + 3)];
            byte[] workBuf = wordbuf;
            int length;
            for (int i = 0; i < size; i++)
            {
                c = (char)buf[offset + i];
                if (c == '_' || Char.IsLetterOrDigit(c))
                {
                    if (!reading)
                    {
                        reading = true;
                        unmappedIndex = i;
                    }
                    workBuf[i - unmappedIndex] = (byte)Char.ToLower(c);
                }
                else if (reading)
                {
                    reading = false;
                    length = i - unmappedIndex;
                    // Zeroing three bytes past the word lets rounding the length up to a multiple
                    // of four include only NULs, e.g. 5 letters become 8 bytes.
                    workBuf[length] = 0;
                    workBuf[length + 1] = 0;
                    workBuf[length + 2] = 0;
                    // figure out the final mod 4 length
                    length = ((3 + length) / 4) * 4;
                    xorList.Add(Raw.XORBytes(workBuf, 0, length));
                }
            }
            if (reading) //We need to catchup on a processing cycle
            {
                length = size - unmappedIndex;
                workBuf[length] = 0;
                workBuf[length + 1] = 0;
                workBuf[length + 2] = 0;
                // figure out the final mod 4 length
                length = ((3 + length) / 4) * 4;
                xorList.Add(Raw.XORBytes(workBuf, 0, length));
            }
            return xorList;
        }
        /// <summary>
        /// Any failure while hashing is published and mapped to slot 0 rather than thrown.
        /// </summary>
        protected static uint WordIndex(byte[] Word, byte TableLengthBits)
        {
            try
            {
                uint w = Raw.XORBytes(Word);
                return hashFast(w, TableLengthBits);
            }
            catch (Exception e)
            {
                Microsoft.ApplicationBlocks.ExceptionManagement.ExceptionManager.Publish(e);
            }
            return 0;
        }
        protected uint WordIndex(byte[] Word)
		{
			return WordIndex(Word, TableLengthBits);
		}
		protected uint WordIndex(string Word)
		{
            // Lowercases before padding, so AddWord and RemoveWord are case-insensitive.
            return WordIndex(Word2Buf(Word.ToLower()));
		}
        /// <summary>
        /// Pads with NULs to a multiple of four characters before ASCII encoding, e.g. "abcde"
        /// (length 5, 5&amp;3=1) gains three NULs and becomes 8 bytes.
        /// </summary>
        protected static byte[] Word2Buf(string Word)
        {
            switch (Word.Length & 3)
            {
                case 1: Word += "\0\0\0"; break;
                case 2: Word += "\0\0"; break;
                case 3: Word += "\0"; break;
                case 0: break;
            }
            return System.Text.Encoding.ASCII.GetBytes(Word);
        }

        /// <summary>
        /// For each run of letters or digits, adds every substring of length at least minSubstring
        /// (or the whole run if shorter), as a raw XOR value when tableLengthBits is 0 or as a
        /// hashed slot otherwise. For "abcd" with minSubstring 3 it adds "bcd", "abc" and "abcd".
        /// </summary>
        internal static void HashOrXorLowercasePhrase(ArrayList a, string phrase, int minSubstring, byte tableLengthBits)
        {
            int i = 0;
            var vl = phrase.Length;

            //for each lead-in point
            for (i = 0, vl = phrase.Length; i < vl; ++i)
            {
                int e = i;
                //Scan to the end of the current run of word-like characters.
                while (e < vl && Char.IsLetterOrDigit(phrase[e])) ++e;
                // A run shorter than minSubstring contributes only itself; a leading non-word
                // character gives a zero-length run that adds nothing.
                int minLength = Math.Min(minSubstring, e - i);
                // Start positions walk backwards from the last one that still leaves minLength
                // characters.
                for (int s = e - minLength; s >= i; --s)
                {
                    uint c = 0;
                    int cs = 0;
                    while (cs + s < e)
                    {
                        var x = phrase[cs + s];
                        uint d = (byte)x;
                        // Character number cs is XORed into byte cs%4 of the 32-bit value, so the
                        // fifth character lands in the same byte as the first.
                        int r = (8 * (cs % 4));
                        c ^= (d << r);
                        ++cs;
                        // The value is emitted after every character once the substring reaches
                        // minLength, yielding each longer substring from the same start too.
                        if (cs >= minLength)
                        {
                            if (tableLengthBits == 0) a.Add(c);
                            else
                            {
                                var v = hashFast(c, tableLengthBits);
                                a.Add(v);
                            }
                        }
                    }
                }
                //Now we need to move the window to the next phrase
                i = e; //i is inced at the head of the loop so we don't need to ++i be here
                while (i < vl && !Char.IsLetterOrDigit(phrase[i])) ++i;
                --i; //need to do this because the i will get inced in the head so we we'll be off-by-one
            }
        }

        /// <summary>
        /// Reads are unrestricted; writes throw on a readonly table and only touch the bitmap when
        /// the bit actually changes, which keeps BitsSetCount exact.
        /// </summary>
        protected bool this[int index]
        {
            [DebuggerStepThrough]
            get { return Bitmap[index]; }
            set
            {
                if (Readonly)
                    throw new NotNowException("Cannot set values into a readonly table");
                if (Bitmap[index] ^ value)
                {
                    Bitmap[index] = value;
                    BitsSetCount += value ? 1 : -1;
                }
            }
        }

        /// <summary>
        /// Sets the slot of every qualifying substring of the lowercased phrase; the shared scratch
        /// list is cleared even when hashing or a readonly write throws.
        /// </summary>
        public void AddPhrase(string phrase, int minSubstring)
		{
			ArrayList a = IncorporatePhraseList;
			try
			{
                HashOrXorLowercasePhrase(a, phrase.ToLower(), minSubstring, TableLengthBits);
                for (int i = a.Count - 1; i >= 0; --i)
                {
                    int e = (int)((uint)a[i]);
                    this[e] = true;
                }
			}
			finally { a.Clear(); }
		}
        public void AddWord(string word)
        {
            int i = (int)WordIndex(word);
            this[i] = true;
        }
        /// <summary>
        /// Clears the word's slot, which any other word hashing to the same slot also relies on.
        /// </summary>
        public void RemoveWord(string word)
        {
            int i = (int)WordIndex(word);
            this[i] = false;
        }
        /// <summary>
        /// Throws on a readonly table; otherwise counts a reset, drops all bits and leaves the
        /// table invalid until a caller sets IsValid again.
        /// </summary>
        public void Clear()
        {
            if (Readonly)
                throw new NotNowException("Cannot clear a readonly table");
            stats.Increment(Strings.Resets, 1);
            IsValid = false;
            Bitmap = new BitArray(TableLength);
            BitsSetCount = 0;
        }

        /// <summary>
        /// ORs a valid table into this one, never clearing bits, translating slot indexes between
        /// tables of different power-of-two sizes.
        /// </summary>
        public void Merge(RouteTable rt)
        {
            if (rt == null)
                throw new ArgumentNullException("rt");
            if (!rt.IsValid)
                throw new ArgumentException("must be valid", "rt");
            int oursb = this.TableLengthBits;
            int theirsb = rt.TableLengthBits;
            if (theirsb >= oursb)
            {
                //They've got more mapping capability, we're going to map it down
                int difference = theirsb - oursb;
                for (int i = 0; i < rt.Bitmap.Length; ++i)
                {
                    // Drops the extra low bits, e.g. with theirs 17 bits and ours 16, their slot 5
                    // sets our slot 2.
                    if (rt[i]) this[i >> difference] = true;
                }
            }
            else
            {
                //Less capability, need to map it up
                int difference = oursb - theirsb;
                // Each of their slots fans out to 2^difference consecutive slots, e.g. with a
                // difference of 2 their slot 3 sets our slots 12 to 15.
                int count = (1 << difference);
                for (int i = 0; i < rt.Bitmap.Length; ++i)
                {
                    if (rt[i])
                    {
                        int newbase = i << difference;
                        for (int j = 0; j < count; ++j)
                        {
                            this[newbase + j] = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Copies Infinity, size, bits and validity bit by bit, but uses the bit-bucket stats and
        /// does not copy Readonly, so a clone of a readonly table is writable.
        /// </summary>
        public RouteTable(RouteTable rt)
            : this((Stats)null)
        {
            if (rt == null)
                throw new ArgumentNullException("rt");
            Infinity = rt.Infinity;
            TableLength = rt.TableLength;
            Clear();
            for (int i = 0; i < Bitmap.Length; ++i)
                this[i] = rt[i];
            IsValid = rt.IsValid;
        }

        public RouteTable() :
            this((Stats)null)
        {
        }
        /// <summary>
        /// You can't set stats after your instantiate the table because it would invalidate the check.
        /// </summary>
        /// <param name="stats"></param>
        public RouteTable(Stats stats)
        {
            this.stats = stats == null ? Stats.BitBucket : stats;
        }
        public RouteTable(byte infinity, int tableLength, Stats stats)
            : this(stats)
        {
            Infinity = infinity;
            TableLength = tableLength;
            Clear();
        }

        /// <summary>
        /// The shared one-slot table is marked readonly only after CreateFullTable has set its bit,
        /// since the indexer refuses writes to readonly tables.
        /// </summary>
        static RouteTable()
        {
            FullTableInstance = CreateFullTable();
            FullTableInstance.Readonly_p = true;
        }
        public static readonly RouteTable FullTableInstance;
        /// <summary>
        /// With TableLength 1, TableLengthBits is 0 and hashFast returns slot 0 for every word, so
        /// this valid table forwards every query.
        /// </summary>
        public static RouteTable CreateFullTable()
        {
            var rt = new RouteTable(Vs.Infinity, 1, null);
            rt[0] = true;
            rt.IsValid = true;
            return rt;
        }

        public object Clone()
        {
            return new RouteTable(this);
        }

        /// <summary>
        /// Validates the route, then under the writer lock handles a Reset or appends a Patch,
        /// applying the whole sequence when its last patch arrives; any failure is stored in
        /// ErrorText and the method returns false, as it does for every call once an error is
        /// recorded.
        /// </summary>
        public bool AddRoute(Route r)
        {
            if (r == null)
                throw new ArgumentNullException("r");
            if (!r.Validate())
                throw new ArgumentException("r");
            if (Error)
                return false;
            rwl.AcquireWriterLock(-1);
            try
            {
                switch (r.variant)
                {
                    case Route.Variant.Reset:
                        // A Reset is only legal between sequences; it resizes the table,
                        // invalidates it and sets Reset so ApplyRoutes clears the bitmap first.
                        if (RouteList.Count == 0)
                        {
                            IsValid = false;
                            Reset = true;
                            TableLength = r.TableLength;
                            TableLengthBits_p = 0;
                            Infinity = r.Infinity;
                            // The new size is assigned before this check, so an oversized reset
                            // still leaves TableLength changed alongside the recorded error.
                            if (r.TableLength > Vs.MaxInputTableLength)
                                throw new RouteTableException(string.Format("Reported TableLength {0} exceeds maximum allowed", r.TableLength));
                        }
                        else
                        {
                            throw new RouteTableException("Got reset statement when we have pending routes");
                        }
                        break;
                    case Route.Variant.Patch:
                        if (RouteList.Count == 0)
                        {
                            RouteList.Add(r);
                        }
                        else
                        {
                            Route r2 = (Route)RouteList[RouteList.Count - 1];
                            // Each further patch must continue the sequence number by one and
                            // repeat the entry size, compressor and sequence size of the previous
                            // patch.
                            if (r.SeqNo == r2.SeqNo + 1 &&
                                r.EntryBits == r2.EntryBits &&
                                r.compressor == r2.compressor &&
                                r.SeqSize == r2.SeqSize &&
                                r.SeqNo <= r.SeqSize)
                            {
                                if (r.EntryBits != 4 && r.EntryBits != 8)
                                    throw new RouteTableException(string.Format("Invalid entryBits={0}", r.EntryBits));
                                RouteList.Add(r);
                            }
                            else
                            {
                                throw new RouteTableException("Patch statement attributes do not align with previous patch statement");
                            }
                        }
                        // When SeqNo reaches SeqSize, e.g. patch 3 of 3, the collected sequence is
                        // applied at once.
                        if (r.SeqNo == r.SeqSize)
                            ApplyRoutes();
                        break;
                    default:
                        throw new RouteTableException(string.Format("Unknown variant={0}", r.variant));
                }
            }
            catch (Exception e) { SetErrorText(e); }
            finally { rwl.ReleaseWriterLock(); }
            return !Error;
        }

        /// <summary>
        /// Negative deltas mark a word present and positive ones absent, matching the signs DiffTTL
        /// produces.
        /// </summary>
        private void IncorporateDelta(int index, int delta)
        {
            if (delta < 0) this[index] = true;
            else if (delta > 0) this[index] = false;
        }

        EventHandler aw = null;
        public event EventHandler RoutesSucessfullyApplied { add { aw += value; } remove { aw -= value; } }
        /// <summary>
        /// Handler exceptions are swallowed so a failing subscriber cannot abort route application.
        /// </summary>
        internal void FireRoutesSucessfullyApplied()
        {
            if (aw != null)
            {
                try { aw(this, EventArgs.Empty); }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Decodes the pending patches into per-slot deltas and writes them into the bitmap,
        /// clearing it first after a Reset; errors are recorded, validity reflects success, and
        /// subscribers are notified only on success.
        /// </summary>
        protected void ApplyRoutes()
        {
            int i = 0;
            // ReaderWriterLock allows the thread already holding the writer lock from AddRoute to
            // acquire it again.
            rwl.AcquireWriterLock(-1);
            IsValid = false;
            try
            {
                if (RouteList.Count > 0)
                {
                    Route r = (Route)RouteList[0];
                    if (Reset)
                        Clear();
                    if (Bitmap == null)
                        throw new RouteTableException("Table Store==null when completing route table");
                    var dataBuffer = Route.DataPlain(Stuff.Sublist(RouteList, 0));
                    int ln = dataBuffer.size;
                    if (ln > Vs.MaxInputTableLength)
                        throw new RouteTableException(string.Format("Actual TableLength {0} exceeds maximum allowed", ln));
                    switch (r.EntryBits)
                    {
                        case 4:
                            // With 4-bit entries each byte covers two slots, so 65536 data bytes
                            // need at least 131072 slots.
                            if ((long)ln * 2 > Bitmap.Length)
                                throw new RouteTableException(string.Format("Patch data length {0} exceeds TableLength {1}", ln, Bitmap.Length));
                            for (int k = 0; k < ln; ++k)
                            {
                                byte b = dataBuffer.GetByte(k);
                                // A zero byte means both slots are unchanged, so the index simply
                                // skips ahead by two.
                                if (b == 0)
                                {
                                    i += 2;
                                    continue;
                                }
                                IncorporateDelta(i++, Raw.GetHiSNibble(b));
                                IncorporateDelta(i++, Raw.GetLoSNibble(b));
                            }
                            break;
                        case 8:
                            if (ln > Bitmap.Length)
                                throw new RouteTableException(string.Format("Patch data length {0} exceeds TableLength {1}", ln, Bitmap.Length));
                            for (int k = 0; k < ln;)
                            {
                                // With 8-bit entries each byte is one signed delta for one slot.
                                IncorporateDelta(i++, (sbyte)dataBuffer.GetByte(k++));
                            }
                            break;
                        default:
                            break;
                    }
                }
                stats.Increment(Strings.Updates, 1);
            }
            catch (Exception e)
            {
                SetErrorText(e);
                Microsoft.ApplicationBlocks.ExceptionManagement.ExceptionManager.Publish(e);
            }
            finally
            {
                // Runs even after an error: validity follows Error, pending routes and the Reset
                // flag are cleared, and the lock is released before the event so handlers run
                // outside it.
                IsValid = !Error;
                RouteList.Clear();
                Reset = false;
                rwl.ReleaseWriterLock();
                if (IsValid)
                    FireRoutesSucessfullyApplied();
            }
        }

        /// <summary>
        /// Returns -(Infinity-1) for a newly present slot and +(Infinity-1) for a removed one, e.g.
        /// -6 and +6 with Infinity 7, and 0 when nothing changed.
        /// </summary>
        private int DiffTTL(bool presentNow, bool presentThen)
        {
            if (presentNow && !presentThen)
                return -Infinity + 1;
            else if (presentThen && !presentNow)
                return Infinity - 1;
            else
                return 0;
        }

        public Route[] Diff(RouteTable orig)
        {
            return Diff(orig, Route.Compressor.Deflate, 0);
        }

        /// <summary>
        /// Builds the patch routes that turn orig into this table; a mismatch in Infinity or size
        /// treats orig as empty and puts a Reset route first.
        /// </summary>
        public Route[] Diff(RouteTable orig, Route.Compressor compressor, byte entryBits)
        {
            if (orig == null)
                throw new ArgumentNullException("orig");
            if (!IsValid)
                throw new NotNowException("the current table is not valid right now");
            Route resetRoute = null;
            if (orig.Infinity != Infinity || orig.TableLength != TableLength)
            {
                orig = null;
                resetRoute = new Route(Infinity, TableLength);
            }
            if (entryBits == 0)
                entryBits = Vs.Infinity <= 7 ? (byte)4 : (byte)8;
            switch (entryBits)
            {
                case 4:
                case 8:
                    // One nibble or byte per slot, e.g. 131072 slots at 4 bits give 65536 bytes.
                    byte[] delta = new byte[TableLength * entryBits / 8];
                    int i = TableLength;
                    if (4 == entryBits)
                    {
                        //first step, I need the delta array
                        for (int j = 0; j < i; j += 2)
                        {
                            int hihold = DiffTTL(this[j], orig != null && orig[j]);
                            int lohold = DiffTTL(this[j + 1], orig != null && orig[j + 1]);
                            if (hihold != 0 || lohold != 0)
                            {
                                // Negative deltas are stored as 4-bit two's complement, so with
                                // Infinity 7 an added slot gives 10 and a removed one 6; the pair
                                // packs to 0xA6 with the even slot in the high nibble.
                                int hihold2 = (hihold < 0) ? (hihold & 0xF) : hihold;
                                int lohold2 = (lohold < 0) ? (lohold & 0xF) : lohold;
                                delta[j >> 1] = (byte)((hihold2 << 4) | lohold2);
                            }
                        }
                    }
                    else
                    {
                        for (int j = 0; j < i; ++j)
                        {
                            int hihold = DiffTTL(this[j], orig != null && orig[j]);
                            delta[j] = (byte)hihold;
                        }
                    }
                    if (compressor == Route.Compressor.Deflate)
                        delta = Compression.Compress(delta);
                    // Number of chunks rounded up, e.g. 65536 bytes with 8192 per route give 8
                    // routes.
                    Route[] routes = new Route[(delta.Length + Vs.MaxDataLengthInOutgoingRoute - 1) / Vs.MaxDataLengthInOutgoingRoute];
                    for (int j = 0; j < routes.Length; ++j)
                    {
                        // this is part of the table that we're including
                        int k = j * Vs.MaxDataLengthInOutgoingRoute;
                        // Sequence numbers run from 1 to the route count, which makes the last
                        // chunk complete the sequence on the receiving side.
                        Route r = new Route((byte)(j + 1), (byte)routes.Length, compressor, entryBits, delta, k, Math.Min(Vs.MaxDataLengthInOutgoingRoute, delta.Length - k));
                        routes[j] = r;
                    }
                    if (resetRoute == null)
                        return routes;
                    ArrayList al = new ArrayList(routes.Length + 1);
                    al.Add(resetRoute);
                    al.AddRange(routes);
                    return (Route[])al.ToArray(typeof(Route));
            }
            throw new ArgumentException("entryBits");
        }
        public override string ToString()
        {
            return ToString(false);
        }
        /// <summary>
        /// Emits a single XML-like element with the table's attributes; the slot listing from
        /// PrintMap is added only when Verbose is requested and the table is valid.
        /// </summary>
        public string ToString(bool Verbose)
        {
            System.Text.StringBuilder res = new System.Text.StringBuilder();
            res.AppendFormat("<RouteTable TableLength=\"{0}\" TableLengthBits=\"{1}\" ",
                TableLength, TableLengthBits);
            res.AppendFormat(" PercentFull=\"{0}\"", PercentFull);
            res.AppendFormat(" Infinity=\"{0}\" Routes.Count=\"{1}\"",
                Infinity, RouteList.Count);
            res.AppendFormat(" IsValid=\"{0}\" ErrorText=\"{1}\"", IsValid, ErrorText);
            if (Verbose && IsValid)
            {
                res.Append(">\n");
                res.Append(ZALDETOR.Format.Indent(PrintMap()));
                res.Append("\n</RouteTable>");
            }
            else
            {
                res.Append(" />");
            }
            return res.ToString();
        }
        /// <summary>
        /// Lists set slot indexes; pctfull here is a percentage, unlike the fraction PercentFull
        /// returns.
        /// </summary>
        public string PrintMap()
        {
            var a = new ArrayList(TableLength / 2);
            for (int i = 0; i < TableLength; ++i)
            {
                if (this[i])
                    a.Add(i);
            }
            return string.Format("\n\t<Present numkeys=\"{0}\" pctfull=\"{1}\">{2}</Present>", a.Count, 100d * a.Count / TableLength, Format.List(a, ", "));
        }


        private bool IsValid_p = false;
        public bool IsValid { [DebuggerStepThrough] get { return IsValid_p; } set { IsValid_p = value; } }

        static readonly IDictionary htInfinite = Hashtable.Synchronized(new Hashtable());
        /// <summary>
        /// Caches one empty, not-yet-valid table per key, where the key is the XOR of the two
        /// arguments' hash codes; the same writable instance is handed to every caller with that
        /// key.
        /// </summary>
        public static RouteTable GetInfiniteRouteTable(byte infinity, int tableLength)
        {
            int h = infinity.GetHashCode() ^ tableLength.GetHashCode();
            RouteTable rt = (RouteTable)Stuff.DictionaryFind(htInfinite, h, null);
            if (rt == null)
            {
                rt = new RouteTable(infinity, tableLength, null);
                htInfinite[h] = rt;
            }
            return rt;
        }
        public static void Test()
        {
        }
    }
}
