using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using CalleLix.ZALDETOR.Streams;

namespace CalleLix.ZALDETOR.Crypto
{
  /// <summary>
  /// Implements the THEX hash tree algorithm.
  /// Especially the TTH stuff for Tiger.
  /// </summary>
  public class MerkleHashTree : HashAlgorithm
  {
    /// <summary>
    /// Used when no block size is given. Each leaf covers one block of input; only the final leaf
    /// may be shorter.
    /// </summary>
    public const int DefaultBlockSize = 1024;
    public readonly Hash.HashAlgorithmCreationDelegate CreateDelegate;
    public readonly string HashName;
    public readonly int BlockSize;
    private int hashSize = -1;
    /// <summary>
    /// Create an hash tree.
    /// </summary>
    /// <param name="create">The functino to create the underline hash algorithm</param>
    /// <param name="hashName">The name of the hash function (sha1, tiger, etc)</param>
    public MerkleHashTree(Hash.HashAlgorithmCreationDelegate create, string hashName)
      : this(create, hashName, DefaultBlockSize)
    {
    }
    private readonly ArrayList leafHashes = new ArrayList();
    private readonly ArrayList allHashesInSerializationOrder = new ArrayList();
    private bool Finalized = false;
    private readonly byte[] HashCoreBuf;
    private int HashCoreBufOffset = 0;
    private long HashAmt = 0;
    /// <summary>
    /// Create an hash tree.
    /// </summary>
    /// <param name="create">The functino to create the underline hash algorithm</param>
    /// <param name="hashName">The name of the hash function (sha1, tiger, etc)</param>
    /// <param name="blockSize"></param>
    public MerkleHashTree(Hash.HashAlgorithmCreationDelegate create, string hashName, int blockSize)
    {
      this.CreateDelegate = create;
      this.HashName = hashName;
      this.BlockSize = blockSize;
      HashCoreBuf = new byte[BlockSize];
    }

    private void CalculateInternalHashes()
    {
      ArrayList h1 = new ArrayList();
      ArrayList h2 = this.leafHashes;
      h1.Add(h2);
      // Scratch buffer for an internal node: a 0x01 prefix and then two child hashes. With Tiger
      // (192 bits, 24 bytes) that is 1 + 2 * 24 = 49 bytes. It is reused for every pair, so each
      // child hash must be exactly HashSize/8 bytes.
      byte[] hBuf = new byte[1 + 2 * ((this.CreateDelegate(this.HashName).HashSize + 7) / 8)];
      hBuf[0] = 1;
      // This isn't explained super well (or at least I am too thick to understand it), but here is
      // how the internal hashing is calculated:  a machine can generate 'k' cores, and we have
      // n hashes (the first n/k of which are computed on each machine).  The locally computed ones
      // pair-up and then we are down to n/k hashes.
      // Then we go through this funky thing
      // for j = ceil(log2(k))-1 to 0 do
      //     for i = floor(k/(2^j+1)) * 2^j to floor(k/2^j) * 2^j - 1 do
      // {
      //    hh[i] := TigerHash(0x01 + hh[i] + hh[i + 2^j]);
      //    uu[i] := "tree:tiger/" + j + "/" + k + "/(" + hh[i] + ")";
      // }
      // which basically is just describing that we keep pair-ing up hashes until we get down to 
      // a single root.
      int lvl = 0;
      // Each pass pairs up neighbours into the next level. An odd last node moves up unchanged and
      // keeps its name. This stops once a level holds a single node. A single leaf is therefore
      // its own root.
      for (; ; )
      {
        ArrayList h3 = new ArrayList();
        for (int i = 0; i < h2.Count; i += 2)
        {
          if (i + 1 < h2.Count)
          {
            Hash h4 = (Hash)h2[i];
            Hash h5 = (Hash)h2[i + 1];
            h4.Data.CopyTo(hBuf, 1);
            h5.Data.CopyTo(hBuf, 1 + h4.Data.Length);
            HashAlgorithm hha = this.CreateDelegate(this.HashName);
            byte[] b2 = hha.ComputeHash(hBuf);
            string h3n;
            // Only the final pairing (two nodes left) gets the "tree:" name. Lower pairs are
            // tagged with their level.
            if (h2.Count < 3)
            {
              h3n = String.Format("tree:{0}", this.HashName);
            }
            else
            {
              h3n = String.Format("{0}:{1}:{2}", "MerkleInternal", lvl, this.HashName);
            }
            Hash h4i = new Hash(h3n, 0, -1, b2);
            h3.Add(h4i);
          }
          else
          {
            h3.Add(h2[i]);
          }
        }
        h2 = h3;
        h1.Add(h3);
        if (h2.Count == 1) break;
        else ++lvl;
      }
      // Levels are added top-down, so the root sits at index 0 and the leaves come last. TreeHash
      // relies on this.
      for (int i = h1.Count - 1; i >= 0; --i)
      {
        this.allHashesInSerializationOrder.AddRange((IList)h1[i]);
      }
    }

    /// <summary>
    /// Returns the leaf hashes.  You may NOT call this before finalizing (via HashFinal)
    /// </summary>
    public Hash[] LeafHashes
    {
      get
      {
        if (!this.Finalized) throw new NotNowException("Go has either not been called or is not finished");
        return (Hash[])leafHashes.ToArray(typeof(Hash));
      }
    }

    /// <summary>
    /// Returns all the hashes (leaf plus internal) in the order in which they would appear 
    /// in a serialized portion of a hash tree.  You may NOT call this before finalizing (via HashFinal)
    /// </summary>
    public Hash[] AllHashesInSerializationOrder
    {
      get
      {
        if (!this.Finalized) throw new NotNowException("Go has either not been called or is not finished");
        return (Hash[])allHashesInSerializationOrder.ToArray(typeof(Hash));
      }
    }

    /// <summary>
    /// Returns the root hash for this Merkle Hash Tree.  You may NOT call this before finalizing (via HashFinal)
    /// </summary>
    public Hash TreeHash
    {
      get
      {
        if (!this.Finalized) throw new NotNowException("Go has either not been called or is not finished");
        return (Hash)allHashesInSerializationOrder[0];
      }
    }

    /// <summary>
    /// Nothing is reset here, so an instance hashes a single stream. Any further HashCore or
    /// HashFinal call throws.
    /// </summary>
    public override void Initialize()
    {
    }
    public override int HashSize
    {
      get
      {
        // Creates one instance of the underlying algorithm only to learn its size, then caches the
        // result.
        if (hashSize < 0) hashSize = this.CreateDelegate(this.HashName).HashSize;
        return hashSize;
      }
    }
    protected override void HashCore(byte[] array, int ibStart, int cbSize)
    {
      HashCore(array, ibStart, cbSize, false);
    }
    /// <summary>
    /// The 0x00 prefix on leaves keeps them distinct from internal nodes, which are prefixed with
    /// 0x01.
    /// </summary>
    static private ChunkyStream.IChunk CreateLeafIChunkStart()
    {
      byte[] buf = new byte[1] { 0 };
      return new ChunkyStream.ChunkBufferOffset(buf);
    }
    private void HashCore(byte[] array, int ibStart, int cbSize, bool lastChunk)
    {
      if (Finalized) throw new NotNowException("Can't call HashCore any more since we have already finalized");

      for (; ; )
      {
        // Top up a partly filled buffer first, so leaf boundaries stay at multiples of BlockSize
        // no matter how the caller splits its writes. If the buffer stays partial, all input has
        // been used.
        if (HashCoreBufOffset > 0 && cbSize > 0)
        {
          // ok, this is spanning hash chunks, fetch what we can from what we got from the last call, and copy
          // (if we can) a chunk over to the array
          int clen = System.Math.Min(cbSize, HashCoreBuf.Length - HashCoreBufOffset);
          Array.Copy(array, ibStart, HashCoreBuf, HashCoreBufOffset, clen);
          HashCoreBufOffset += clen;
          ibStart += clen;
          cbSize -= clen;
          HashAmt += clen;
        }
        // ok, now either there is some stuff in HashCoreBuf > 0, or we have a full block in that needs handling
        if (
             HashCoreBufOffset == HashCoreBuf.Length ||
             (
               lastChunk && cbSize == 0 &&
               (leafHashes.Count == 0 || HashCoreBufOffset > 0)
             )
           )
        {
          HashAlgorithm hha = this.CreateDelegate(this.HashName);
          byte[] b = hha.ComputeHash(new ChunkyStream(CreateLeafIChunkStart(), new ChunkyStream.ChunkBufferOffset(new BufferOffset(HashCoreBuf, 0, HashCoreBufOffset))));
          // HashAmt already counts the buffered bytes, so rounding down gives the block start.
          // Example: BlockSize 1024, 1500 bytes seen, 476 buffered: the offset is 1024.
          Hash h = new Hash(String.Format("tree:leaf:{0}", this.HashName), (HashAmt / this.BlockSize) * this.BlockSize, HashCoreBufOffset, b);
          HashCoreBufOffset = 0;
          leafHashes.Add(h);
        }

        // Whole blocks are hashed straight from the caller's array without copying. The buffer is
        // always empty at this point.
        while (cbSize >= BlockSize)
        {
          // we have a full (or at least more than enough for a full) block
          HashAlgorithm hha = this.CreateDelegate(this.HashName);
          byte[] b = hha.ComputeHash(new ChunkyStream(CreateLeafIChunkStart(), new ChunkyStream.ChunkBufferOffset(new BufferOffset(array, ibStart, BlockSize))));
          Hash h = new Hash(String.Format("tree:leaf:{0}", this.HashName), HashAmt, BlockSize, b);
          this.leafHashes.Add(h);
          cbSize -= BlockSize;
          ibStart += BlockSize;
          HashAmt += BlockSize;
        }
        if (cbSize > 0)
        {
          if (lastChunk) continue;
          // A tail shorter than a block waits in the buffer for the next call or for HashFinal. It
          // is counted in HashAmt now.
          Array.Copy(array, ibStart, HashCoreBuf, 0, cbSize);
          HashAmt += cbSize;
          HashCoreBufOffset = cbSize;
        }
        break;
      }
    }
    protected override byte[] HashFinal()
    {
      if (Finalized) throw new SingleCallException("Can't call HashFinal any more since we have already finalized");
      // The order matters: flush the tail leaf, then build the tree, then mark as finalized.
      // TreeHash throws until Finalized is set.
      this.HashCore(Stuff.Empty.byteArrayEmpty, 0, 0, true);
      this.CalculateInternalHashes();
      this.Finalized = true;
      return this.TreeHash.Data;
    }

    [Conditional("DEBUG")]
    static public void Test()
    {
      try
      {
        // Each case gives a fill byte and a length. Together they cover one byte, empty input,
        // exactly one block, and one block plus a byte.
        TestClass[] tcList = new TestClass[]
          {
			      new TestClass("urn:sha1:LOUTZHNQZ74T6UVVEHLUEDSD63W2E6CP","urn:tree:tiger:VK54ZIEEVTWNAUI5D5RDFIL37LX2IQNSTAXFKSA",  0,1),
			      new TestClass("urn:sha1:3I42H3S6NNFQ2MSVX7XZKYAYSCX5QBYJ","urn:tree:tiger:LWPNACQDBZRYXW3VHJVCJ64QBZNGHOHHHZWCLNQ",  0,0), 
			      new TestClass("urn:sha1:ORWD6TJINRJR4BS6RL3W4CWAQ2EDDRVU","urn:tree:tiger:L66Q4YVNAFWVS23X2HJIRA5ZJ7WXR3F26RSASFA", 65,MerkleHashTree.DefaultBlockSize),
			      new TestClass("urn:sha1:UUHHSQPHQXN5X6EMYK6CD7IJ7BHZTE77","urn:tree:tiger:PZMRYHGY6LTBEH63ZWAHDORHSYTLO4LEFUIKHWY", 65,MerkleHashTree.DefaultBlockSize+1),
          };
        foreach (TestClass tc in tcList) tc.Test();
      }
      catch (Exception e)
      {
        throw new TestCodeException("Tiger Test Exception", e);
      }
    }

    private class TestClass
    {
      public readonly byte[] Buf;
      public readonly string Sha1Urn;
      public readonly string TTUrn;
      public TestClass(string sha1Urn, string ttUrn, byte b, int cnt)
      {
        Sha1Urn = sha1Urn;
        TTUrn = ttUrn;
        Buf = new byte[cnt];
        for (int i = 0; i < cnt; i++) Buf[i] = b;
      }
      public void Test()
      {
        Hash h1 = new Hash(new MemoryStream(Buf, false), "sha1");
        if (h1.urn != Sha1Urn) throw new TestCodeException(String.Format("Hash mismatch {0}!={1}", h1.urn, Sha1Urn));
        Hash h2 = new Hash(new MemoryStream(Buf, false), "tree:tiger");
        if (h2.urn != TTUrn) throw new TestCodeException(String.Format("Hash mismatch {0}!={1}", h2.urn, TTUrn));
      }
    }
  }
}
