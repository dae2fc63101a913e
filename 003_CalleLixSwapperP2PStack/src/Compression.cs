/*
 * Wraps zlib in two one-way streams. DeflateStream compresses whatever is written to it and writes
 * the result to a base stream. InflateStream reads compressed bytes from a base stream and hands
 * out the decompressed bytes. Their synchronous Write and Read start the asynchronous Begin path,
 * block on its wait handle and finish through the End call. The static helpers build on these:
 * Compress pushes a byte range through a DeflateStream into a memory buffer, and Deflate
 * decompresses such a buffer back through an InflateStream, while DEBUG-only tests round-trip
 * random data and log compressed sizes.
 */
using System;

using System.IO;



using C1.C1Zip.ZLib;

using CalleLix.ZALDETOR;
using CalleLix.ZALDETOR.Streams;

namespace CalleLix.Swapper.P2PStack
{
    public sealed class Compression
    {
        /// <summary>
        /// Private, so the class is never instantiated; every member is static or a nested type.
        /// </summary>
        private Compression()
        {
        }

        /// <summary>
        /// Decompresses the whole array, passing long.MaxValue, the largest possible value, as
        /// MaxSize.
        /// </summary>
        public static byte[] Deflate(byte[] compressed)
        {
            return Deflate(compressed, 0, compressed.Length, long.MaxValue);
        }

        /// <summary>
        /// Decompresses the size bytes at offset. The InflateStream is told to close the stream it
        /// reads from, and the finally makes that close happen even when reading throws, for
        /// example on corrupt data.
        /// </summary>
        public static byte[] Deflate(byte[] compressed, int offset, int size, long MaxSize)
        {
            InflateStream infs = new Compression.InflateStream(StreamStuff.Create(compressed, offset, size, false), true);
            byte[] ret = null;
            try
            {
                ret = StreamStuff.ToArray(infs, MaxSize);
            }
            finally
            {
                infs.Close();
            }
            return ret;
        }

        /// <summary>
        /// Compresses the whole array into a complete zlib stream.
        /// </summary>
        public static byte[] Compress(byte[] raw)
        {
            return Compress(raw, 0, raw.Length);
        }

        /// <summary>
        /// Returns a complete zlib stream for raw[offset..offset+size). The MemoryStream starts
        /// with capacity size as a guess at the output length.
        /// </summary>
        public static byte[] Compress(byte[] raw, int offset, int size)
        {
            MemoryStream ms = new MemoryStream(size);
            // CloseBaseStreamOnClose is false so ms is still open for ToArray after ds.Close;
            // FlushOnWrite makes the single write use a sync flush.
            Compression.DeflateStream ds = new Compression.DeflateStream(ms, false, true);
            ds.Write(raw, offset, size);
            // Flush only flushes ms; the Z_FINISH trailer is produced by Close, so ToArray has to
            // come after Close or the output would be incomplete.
            ds.Flush();
            ds.Close();

            byte[] ret = ms.ToArray();
            ms.Close();
            return ret;
        }

        #region Compression test
        /// <summary>
        /// Compresses 400000 non-negative random ints stored as 4-byte values, checks the round
        /// trip through Deflate, then sorts them and compresses again. It logs the uncompressed
        /// size, bufc (random order) and bufs (sorted order) so the effect of ordering on density
        /// can be seen.
        /// </summary>
        private static void TestDensity()
        {
            int ITEMS = 400000;
            System.Collections.ArrayList al = new System.Collections.ArrayList(ITEMS);
            int i;
            for (i = 0; i < ITEMS; i++)
                al.Add(Stuff.random.Next(int.MaxValue));

            // Four bytes per item: 400000 items give a 1,600,000-byte buffer.
            byte[] buf = new byte[4 * al.Count];
            for (i = al.Count - 1; i >= 0; i--)
                Raw.WriteInt32ToBuf(buf, i * 4, (int)al[i]);

            byte[] bufc = Compression.Compress(buf, 0, buf.Length);
            byte[] tmp = Deflate(bufc);
            bool b = CompareHelpers.Compare(buf, tmp);

            // Sorting puts close values next to each other; buf is then overwritten in place with
            // the sorted values before the second compression.
            al.Sort();

            for (i = al.Count - 1; i >= 0; i--)
                Raw.WriteInt32ToBuf(buf, i * 4, (int)al[i]);

            byte[] bufs = Compression.Compress(buf, 0, buf.Length);
            DebugMessages.WriteLine("items={0} uc={1} bufc={2} bufs={3}",
                al.Count, buf.Length, bufc.Length, bufs.Length);
        }

        /// <summary>
        /// Conditional("DEBUG") removes calls to this method in builds without DEBUG defined. In
        /// DEBUG builds it runs the density test, then compresses 256 random buffers.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        public static void Test()
        {
            TestDensity();

            byte[] buf;
            int i;
            for (i = 0; i < 256; i++)
            {
                try
                {
                    // Length ranges from 64 to 2111 bytes, since Random.Next(2048) returns 0 to
                    // 2047.
                    buf = new byte[64 + Stuff.random.Next(2048)];
                    new BufferOffset(buf);
                    Stuff.random.NextBytes(buf);
                    Compress(buf, 0, buf.Length);
                    // Offset 13 exercises compressing a range that does not start at the beginning
                    // of the array.
                    Compress(buf, 13, buf.Length - 13);
                }
                catch (Exception ex)
                {
                    // A failure is published and the loop continues, so one bad buffer does not
                    // stop the remaining runs.
                    Microsoft.ApplicationBlocks.ExceptionManagement.ExceptionManager.Publish(ex);
                }
            }
        }
        #endregion
        /// <summary>
        /// Write-only stream: bytes written are fed to zlib deflate, and compressed output gathered
        /// in bufOut is passed to BaseStream. Only Close finishes the zlib stream, so the output is
        /// incomplete until then.
        /// </summary>
        public class DeflateStream : Stream
        {
            protected readonly Stream BaseStream;
            /// <summary>
            /// zlib state, initialised for deflate in the constructor and ended in Close or the
            /// finalizer.
            /// </summary>
            protected readonly ZStream z;
            /// <summary>
            /// Output window for z; after a deflate call its first next_out_index bytes are
            /// compressed data ready for BaseStream.
            /// </summary>
            protected readonly byte[] bufOut = new byte[4096];
            /// <summary>
            /// The initializer value is always replaced by the constructor argument.
            /// </summary>
            public readonly bool CloseBaseStreamOnClose = true;
            /// <summary>
            /// When true each write deflates with Z_SYNC_FLUSH, which pushes all compressed data
            /// for that write to BaseStream on a byte boundary so a reader can decompress it before
            /// Close; false lets zlib hold data back.
            /// </summary>
            public bool FlushOnWrite = false;
            /// <summary>
            /// Completion callback for BaseStream.BeginWrite; it re-enters the deflate step for the
            /// next round.
            /// </summary>
            protected readonly AsyncCallback cbWrite;
            /// <summary>
            /// Empty callback used by the synchronous Write, which waits on the handle instead.
            /// </summary>
            protected readonly AsyncCallback cbWriteSync;
            /// <summary>
            /// BytesIn_p counts uncompressed bytes accepted by BeginWrite; BytesOut_p counts
            /// compressed bytes sent to BaseStream by the write loop, not those written by Close.
            /// </summary>
            private long BytesIn_p = 0;
            private long BytesOut_p = 0;
            /// <summary>
            /// Set by Close; afterwards BeginWrite throws and Close returns at once.
            /// </summary>
            private bool Closed = false;

            public DeflateStream(Stream BaseStream, bool CloseBaseStreamOnClose, bool FlushOnWrite)
            {
                cbWrite = new AsyncCallback(AsyncWriteCallback);
                cbWriteSync = new AsyncCallback(SyncWriteCallback);
                this.BaseStream = BaseStream;
                this.CloseBaseStreamOnClose = CloseBaseStreamOnClose;
                this.FlushOnWrite = FlushOnWrite;

                // Default compression level; the output pointer is set once to the start of bufOut
                // with its full length free.
                z = new ZStream();
                z.deflateInit(ZStream.Z_DEFAULT_COMPRESSION);
                z.next_out = bufOut;
                z.next_out_index = 0;
                z.avail_out = bufOut.Length;
            }

            /// <summary>
            /// Releases zlib state when the object is collected; any exception is swallowed because
            /// a finalizer must not throw.
            /// </summary>
            ~DeflateStream()
            {
                if (null != z)
                {
                    try
                    {
                        z.deflateEnd();
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            public override bool CanRead
            {
                get { return false; }
            }

            public override bool CanWrite
            {
                // Becomes false once closed, even if BaseStream can still be written.
                get { return BaseStream.CanWrite && !this.Closed; }
            }

            public override bool CanSeek
            {
                get { return false; }
            }

            public override long Length
            {
                get { throw new NotSupportedException("DeflateStream does not support Length."); }
            }

            public override long Position
            {
                get
                {
                    throw new NotSupportedException("DeflateStream does not support Position.");
                }
                set
                {
                    throw new NotSupportedException("DeflateStream does not support Position.");
                }
            }

            public override long Seek(long offset, SeekOrigin origin)
            {
                throw new NotSupportedException("DeflateStream does not support Seek.");
            }

            public override void SetLength(long value)
            {
                throw new NotSupportedException("DeflateStream does not support SetLength.");
            }

            /// <summary>
            /// Finishes the compressed stream. Deflate is called with Z_FINISH repeatedly; each
            /// pass writes whatever filled bufOut to BaseStream and resets the window, until zlib
            /// reports Z_STREAM_END. The last partial window is written after deflateEnd. A second
            /// Close returns at once because of the Closed check.
            /// </summary>
            public override void Close()
            {
                if (this.Closed)
                    return;
                while (true)
                {
                    int rc = z.deflate(ZStream.Z_FINISH);
                    if (rc == ZStream.Z_STREAM_END)
                    {
                        rc = z.deflateEnd();
                        if (rc != ZStream.Z_OK)
                            throw new CompressionException(string.Format("Error deflating: {0}", z.msg));
                        // Bytes produced in the final pass are the window length minus the space
                        // left, e.g. 4096 - 4000 = 96 bytes.
                        int size = bufOut.Length - z.avail_out;
                        if (size > 0)
                            BaseStream.Write(bufOut, 0, size);
                        break;
                    }
                    // Any other result aborts with zlib's message and leaves Closed false.
                    if (rc != ZStream.Z_OK)
                        throw new CompressionException(string.Format("Error deflating: {0}", z.msg));

                    int size2 = bufOut.Length - z.avail_out;

                    if (size2 > 0)
                    {
                        BaseStream.Write(bufOut, 0, size2);
                        // The window is reset only after something was written, so the next
                        // Z_FINISH pass has room again.
                        z.avail_out = bufOut.Length;
                        z.next_out = bufOut;
                        z.next_out_index = 0;
                    }
                }
                this.Closed = true;
                base.Close();

                // Runs after the trailer has been written, so BaseStream receives the complete
                // stream before it is closed.
                if (this.CloseBaseStreamOnClose)
                    BaseStream.Close();
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                throw new NotSupportedException("DeflateStream does not support Read.");
            }

            /// <summary>
            /// Only flushes BaseStream; data still held inside zlib is pushed out only by writes
            /// with FlushOnWrite set, or by Close.
            /// </summary>
            public override void Flush()
            {
                BaseStream.Flush();
            }

            /// <summary>
            /// Synchronous form of BeginWrite: it starts the operation with the empty callback,
            /// blocks until the deflate and write loop completes, then EndWrite rethrows any stored
            /// error. A zero-length write returns early without touching zlib.
            /// </summary>
            public override void Write(byte[] buffer, int offset, int count)
            {
                if (0 == count)
                    return;
                ZAsyncResult ar = (ZAsyncResult)this.BeginWrite(buffer, offset, count, cbWriteSync, null);
                ar.AsyncWaitHandle.WaitOne();
                this.EndWrite(ar);
            }

            /// <summary>
            /// Sets zlib's input from the AsyncData's buffer, offset and count. The first deflate
            /// step runs on the calling thread; later steps run from BaseStream's write callbacks.
            /// </summary>
            public override IAsyncResult BeginWrite(byte[] buffer, int offset, int count, AsyncCallback callback, Object state)
            {
                if (this.Closed)
                    throw new NotNowException("The stream has already been closed");
                if (count < 0)
                    throw new ArgumentException("count must be >=0");
                // Counted as accepted before compression finishes, even if the write later fails.
                BytesIn_p += count;
                AsyncData ad = new AsyncData(buffer, offset, count, callback, state);
                ZAsyncResult zar = new ZAsyncResult(ad, state);
                z.avail_in = ad.count;
                z.next_in = ad.buffer;
                z.next_in_index = ad.offset;
                AsyncWriteCallback2(zar, true);
                return zar;
            }

            public long BytesIn
            {
                get
                {
                    return BytesIn_p;
                }
            }

            public long BytesOut
            {
                get
                {
                    return BytesOut_p;
                }
            }

            /// <summary>
            /// Runs when a BaseStream write started by AsyncWriteCallback2 finishes; the
            /// ZAsyncResult arrives as the async state. A write failure is stored on it, so the
            /// next step completes the operation with that error instead of throwing on
            /// BaseStream's callback thread.
            /// </summary>
            protected void AsyncWriteCallback(IAsyncResult ar)
            {
                ZAsyncResult zar = (ZAsyncResult)ar.AsyncState;
                try
                {
                    BaseStream.EndWrite(ar);
                }
                catch (Exception ex)
                {
                    zar.ex = ex;
                }
                AsyncWriteCallback2(zar, ar.CompletedSynchronously);
            }

            /// <summary>
            /// Dumps zlib's pointers and counters; calls disappear in builds without DEBUG.
            /// </summary>
            [System.Diagnostics.Conditional("DEBUG")]
            private void DebugZ(Object o)
            {
                DebugMessages.WriteLine(string.Format("z.avail_in={0}, z.next_in_index={1}, z.total_in={2} z.avail_ou={3}, z.next_ou_index={4}, z.total_in={5}, o={6}",
                    z.avail_in,
                    z.next_in_index,
                    z.total_in,
                    z.avail_out,
                    z.next_out_index,
                    z.total_out,
                    o));
            }

            /// <summary>
            /// One step of the write loop. It runs deflate once. On Z_OK it sends the bytes
            /// produced (next_out_index, possibly zero) to BaseStream and resets the window, and
            /// the write callback brings control back here. Z_STREAM_END completes the operation,
            /// and any other result or exception completes it with an error.
            /// CompletedSynchronously_p stays true only while every step finished synchronously.
            /// </summary>
            private void AsyncWriteCallback2(ZAsyncResult zar, bool CompletedSynchronously)
            {
                zar.CompletedSynchronously_p = zar.CompletedSynchronously_p && CompletedSynchronously;
                if (null != zar.ex)
                {
                    zar.Complete(zar.ex);
                    return;
                }
                try
                {
                    int rc = z.deflate(FlushOnWrite ? ZStream.Z_SYNC_FLUSH : ZStream.Z_NO_FLUSH);
                    if (ZStream.Z_OK == rc)
                    {
                        int osize = z.next_out_index;
                        z.avail_out = bufOut.Length;
                        z.next_out_index = 0;
                        BytesOut_p += osize;
                        // The next step starts only from this write's callback, so at most one
                        // BaseStream write is in flight and bufOut is refilled only after that
                        // write's EndWrite.
                        zar.iarInner = BaseStream.BeginWrite(bufOut, 0, osize, cbWrite, zar);
                    }
                    else if (ZStream.Z_STREAM_END == rc)
                    {
                        zar.Complete(zar.CompletedSynchronously_p);
                    }
                    else
                    {
                        zar.Complete(new P2PStackException("Unexpected z result="+rc));
                    }
                }
                catch (Exception ex)
                {
                    zar.Complete(ex);
                }
            }

            protected void SyncWriteCallback(IAsyncResult ar)
            {
            }

            /// <summary>
            /// Disposes the result and rethrows any error stored during the loop, so callers of
            /// BeginWrite see failures here.
            /// </summary>
            public override void EndWrite(IAsyncResult asyncResult)
            {
                if (null == asyncResult)
                    throw new ArgumentNullException("asyncResult");
                if (!(asyncResult is ZAsyncResult))
                    throw new ArgumentException("asyncResult of the wrong type");
                ZAsyncResult ar = (ZAsyncResult)asyncResult;
                ar.Dispose();
                if (null != ar.ex)
                    throw ar.ex;
            }
        }

        /// <summary>
        /// Read-only stream that pulls compressed bytes from BaseStream in chunks of up to 1024
        /// into bufIn, inflates them into bufOut and copies inflated bytes to callers. The pending
        /// read is held in zarCurrent.
        /// </summary>
        public class InflateStream : Stream
        {
            protected readonly Stream BaseStream;
            protected readonly ZStream z;
            /// <summary>
            /// Inflated bytes not yet handed out are bufOut[offsetOut..next_out_index).
            /// </summary>
            protected readonly byte[] bufOut = new byte[8192];
            /// <summary>
            /// Raw compressed input; z.next_in points here from the constructor on, and avail_in
            /// tells how much is still unread.
            /// </summary>
            protected readonly byte[] bufIn = new byte[1024];
            public readonly bool CloseBaseStreamOnClose;
            public bool FlushOnWrite = false;
            protected readonly AsyncCallback cbRead;
            protected readonly AsyncCallback cbReadSync;
            /// <summary>
            /// The read in progress; only one can be pending because completion takes its result
            /// from this field.
            /// </summary>
            private ZAsyncResult zarCurrent = null;
            /// <summary>
            /// Number of bytes in bufOut's current fill that have already been copied out.
            /// </summary>
            private int offsetOut = 0;

            public InflateStream(Stream BaseStream, bool CloseBaseStreamOnClose)
            {
                cbRead = new AsyncCallback(AsyncReadCallback);
                cbReadSync = new AsyncCallback(SyncReadCallback);
                this.BaseStream = BaseStream;
                this.CloseBaseStreamOnClose = CloseBaseStreamOnClose;

                z = new ZStream();
                z.inflateInit();
                z.next_out = bufOut;
                z.next_out_index = 0;
                z.next_in = bufIn;
                z.next_in_index = 0;
                z.avail_out = bufOut.Length;
            }

            /// <summary>
            /// Releases zlib state on collection; any exception is swallowed because a finalizer
            /// must not throw.
            /// </summary>
            ~InflateStream()
            {
                if (null != z)
                {
                    try
                    {
                        z.inflateEnd();
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            public override bool CanRead
            {
                get { return BaseStream.CanRead; }
            }

            public override bool CanWrite
            {
                get { return false; }
            }

            public override bool CanSeek
            {
                get { return false; }
            }

            public override long Length
            {
                get { throw new NotSupportedException("DeflateStream does not support Length."); }
            }

            public override long Position
            {
                get
                {
                    throw new NotSupportedException("DeflateStream does not support Position.");
                }
                set
                {
                    throw new NotSupportedException("DeflateStream does not support Position.");
                }
            }

            public override long Seek(long offset, SeekOrigin origin)
            {
                throw new NotSupportedException("DeflateStream does not support Seek.");
            }

            public override void SetLength(long value)
            {
                throw new NotSupportedException("DeflateStream does not support SetLength.");
            }

            /// <summary>
            /// Does not end the zlib state; that is left to the finalizer.
            /// </summary>
            public override void Close()
            {
                base.Close();
                if (CloseBaseStreamOnClose)
                    BaseStream.Close();
            }

            /// <summary>
            /// Copies buffered inflated bytes to the caller and returns the count, or 0 when bufOut
            /// is empty. Example: with 5000 bytes buffered and count 4096, the first call copies
            /// 4096; the next copies min(4096, 904) = 904, reaches next_out_index and resets the
            /// window so zlib can refill all 8192 bytes.
            /// </summary>
            protected int Chomp(byte[] buffer, int offset, int count)
            {
                if (z.next_out_index > 0)
                {
                    count = Math.Min(count, z.next_out_index - offsetOut);
                    Array.Copy(bufOut, offsetOut, buffer, offset, count);
                    offsetOut += count;
                    if (offsetOut == z.next_out_index)
                    {
                        offsetOut = z.next_out_index = 0;
                        z.avail_out = bufOut.Length;
                    }
                    return count;
                }
                return 0;
            }

            /// <summary>
            /// Synchronous read through BeginRead with the empty callback, blocking until done. It
            /// returns 0 at the end of input, and EndRead rethrows stored errors.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count)
            {
                ZAsyncResult ar = (ZAsyncResult)this.BeginRead(buffer, offset, count, cbReadSync, null);
                ar.AsyncWaitHandle.WaitOne();
                return this.EndRead(ar);
            }

            protected void SyncReadCallback(IAsyncResult ar)
            {
            }

            /// <summary>
            /// Clears zarCurrent before signalling completion, so the field is free once waiters
            /// are released.
            /// </summary>
            protected void Complete()
            {
                ZAsyncResult zar = zarCurrent;
                zarCurrent = null;
                int size = zar.dataProcessed;
                zar.Complete(zar.CompletedSynchronously);
            }

            /// <summary>
            /// Tries three sources in order. Bytes already inflated in bufOut complete the read at
            /// once; if zlib has no input left, a new chunk is requested from BaseStream; otherwise
            /// inflation continues on the input left in bufIn. zlib runs only after bufOut has been
            /// fully drained, which keeps Chomp's offsets valid.
            /// </summary>
            public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, Object state)
            {
                AsyncData ad = new AsyncData(buffer, offset, count, callback, state);
                ZAsyncResult zar = new ZAsyncResult(ad, state);
                zarCurrent = zar;
                zar.dataProcessed = Chomp(buffer, offset, count);
                if (zar.dataProcessed > 0)
                {
                    Complete();
                }
                else if (0 == z.avail_in)
                {
                    int size = bufIn.Length;
                    zar.iarInner = BaseStream.BeginRead(bufIn, 0, size, cbRead, zar);
                }
                else
                {
                    AsyncReadCallback2(zar);
                }
                return zar;
            }

            /// <summary>
            /// Handles a finished BaseStream read. A read error is stored and treated as zero
            /// bytes. Zero bytes completes the operation with dataProcessed still 0 from BeginRead,
            /// which Read reports as end of data, or EndRead rethrows the stored error. Otherwise
            /// the chunk becomes zlib's input from index 0.
            /// </summary>
            protected void AsyncReadCallback(IAsyncResult ar)
            {
                ZAsyncResult zar = (ZAsyncResult)ar.AsyncState;
                int size = 0;
                try
                {
                    size = BaseStream.EndRead(ar);
                }
                catch (Exception ex)
                {
                    zar.ex = ex;
                    size = 0;
                }
                if (SpyStream.Vs.TraceReads)
                    DebugMessages.WriteLine("InflateStream ? just read {0} bytes", size);
                zar.CompletedSynchronously_p = zar.CompletedSynchronously_p && ar.CompletedSynchronously;
                if (size < 1)
                    this.Complete();
                else
                {
                    z.avail_in = size;
                    z.next_in_index = 0;
                    AsyncReadCallback2(zar);
                }
            }

            /// <summary>
            /// Inflates with Z_SYNC_FLUSH. If output appeared, it is copied into the caller's
            /// buffer by Chomp and the read completes. Z_STREAM_END with no output completes with
            /// 0, and no output with the input used up fetches another chunk. No output while input
            /// remains is treated as an error; any error is stored on the pending result, which is
            /// then completed.
            /// </summary>
            private void AsyncReadCallback2(ZAsyncResult zar)
            {
                try
                {
                    int rc = z.inflate(ZStream.Z_SYNC_FLUSH);
                    if (ZStream.Z_OK != rc && ZStream.Z_STREAM_END != rc)
                        throw new P2PStackException("Unhandled decompression error = " + rc);
                    if (z.next_out_index > 0)
                    {
                        AsyncData ad = (AsyncData)zar.ad;
                        zar.dataProcessed = Chomp(ad.buffer, ad.offset, ad.count);
                        this.Complete();
                    }
                    else if (ZStream.Z_STREAM_END == rc)
                    {
                        Complete();
                    }
                    else if (0 == z.avail_in)
                    {
                        zar.iarInner = BaseStream.BeginRead(bufIn, 0, bufIn.Length, cbRead, zar);
                    }
                    else
                    {
                        throw new P2PStackException(string.Format("Inflate stream issue = {0}", z.avail_in));
                    }
                }
                catch (Exception ex)
                {
                    this.zarCurrent.ex = ex;
                    Complete();
                }
            }

            /// <summary>
            /// Returns the byte count the operation copied; an error stored by BaseStream or zlib
            /// is rethrown here after the result is disposed.
            /// </summary>
            public override int EndRead(IAsyncResult asyncResult)
            {
                if (null == asyncResult)
                    throw new ArgumentNullException("asyncResult");
                if (!(asyncResult is ZAsyncResult))
                { throw new ArgumentException("asyncResult of the wrong type"); }
                ZAsyncResult ar = (ZAsyncResult)asyncResult;
                if (SpyStream.Vs.TraceReads)
                    DebugMessages.WriteLine("InflateStream ? just returned {0} bytes", ar.dataProcessed);
                ar.Dispose();
                if (null != ar.ex)
                    throw ar.ex;
                return ar.dataProcessed;
            }

            public override void Flush()
            {
                BaseStream.Flush();
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                throw new NotSupportedException("DeflateStream does not support Write.");
            }
        }
    }
}
