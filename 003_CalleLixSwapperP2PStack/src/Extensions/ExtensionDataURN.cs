/*
 * Represents a URN extension as a type plus a binary value, written as "urn:type:" followed by the
 * value in Base32. Create parses that text form and Persist rebuilds it; Equals and GetHashCode
 * compare by type and by value bytes. A URN without a value acts as a filter, which IsMatch uses
 * for prefix matching. Validate2 rejects a value without a type and a sha1 value of the wrong
 * size.
 */
using System;
using System.Text.RegularExpressions;
using CalleLix.ZALDETOR.Crypto;
using CalleLix.ZALDETOR;

namespace CalleLix.Swapper.P2PStack.Extensions
{
    public class ExtensionDataURN : ExtensionDataSelfParse
    {
        public static readonly ExtensionID
           ID = new ExtensionID("URN", "H");

        protected static Regex
           rURN = new Regex(@"urn:(\w*):?(\w*)", RegexOptions.Compiled);

        public string Type;
        public byte[] Data;

        /// <summary>
        /// Consistent with Equals: the same Type and the same Data bytes give the same hash, and a
        /// null Type contributes 0.
        /// </summary>
        public override int GetHashCode()
        {
            return (null == Type ? 0 : Type.GetHashCode())
                   ^ HashCodes.GetHashCode(Data);
        }

        public override bool Equals(Object o)
        {
            if (this == o)
            {
                return true;
            }

            if (null == o
                || !(o is ExtensionDataURN))
            {
                return false;
            }

            var
              edu = (ExtensionDataURN)o;

            return this.Type == edu.Type
                   && CompareHelpers.Compare(this.Data, edu.Data);
        }

        public override ExtensionID ID_get()
        {
            return ID;
        }

        public static IExtensionData Create(string urn)
        {
            if (null == urn)
            {
                throw new ArgumentNullException("urn");
            }

            return Create(new BufferOffset(Raw.String2Buf(urn)));
        }

        public static IExtensionData Create(BufferOffset bo)
        {
            ExtensionDataURN
               ed = null;

            var
               boTemp = Raw.Buf2String(bo.buffer, bo.offset, bo.size);

            // The bare "urn:" string makes a URN with null Type and null Data, which IsMatch
            // treats as matching any string starting with "urn:".
            if ("urn:" == boTemp)
            {
                ed = new ExtensionDataURN();
            }
            else
            {
                var
                   a = RegexHelpers.Matches(boTemp, rURN, false);

                // Two captured strings are taken as the type and the Base32 value; "urn:sha1:"
                // gives Type "sha1" with null Data. Any other input leaves ed null, so callers
                // must handle a null result.
                if (2 == a.Length)
                {
                    if (0 == a[1].Length)
                    {
                        ed = new ExtensionDataURN(a[0], null);
                    }
                    else
                    {
                        ed = new ExtensionDataURN(a[0], Base32.Decode(a[1]));
                    }
                }
            }

            return ed;
        }

        /// <summary>
        /// Return true if this extension matches the urn provided
        /// </summary>
        /// <param name="urn">The urn to match</param>
        public bool IsMatch(string urn)
        {
            if (!this.IsFilter)
            {
                // If we're not a filter, then this will search the remote host namespace and
                // may return results differnt than our URN.  
                return true;
            }

            // A filter persists as "urn:" or "urn:type:", always ending in ':'. It matches a URN
            // that equals it or starts with it, so "urn:sha1:" matches "urn:sha1:" followed by any
            // value.
            var
               urnMe = Persist();

            return urn == urnMe
                   ||
                   // Do the filtering here
                   (null == this.Data && urnMe.EndsWith(":") && urn.StartsWith(urnMe));
        }

        /// <summary>
        /// Data without a Type is invalid; a sha1 URN with a value must carry exactly 20 bytes,
        /// while other types have no length rule here.
        /// </summary>
        protected override bool Validate2()
        {
            if (null == Type && null != Data)
            {
                return false;
            }

            if (!base.Validate2())
            {
                return false;
            }

            return "sha1" != Type
                   || null == this.Data
                   || 20 == this.Data.Length;
        }

        public bool IsFilter
        {
            get
            {
                return null == Data;
            }
        }

        public string Urn
        {
            get
            {
                return Persist();
            }
        }

        public override string Persist()
        {
            string
               s;

            if (null == Type)
            {
                s = "urn:";
            }
            else if (null == this.Data)
            {
                s = "urn:" + this.Type + ':';
            }
            else
            {
                s = "urn:" + this.Type + ':' + Base32.Encode(this.Data);
            }

            return s;
        }

        public ExtensionDataURN(string Type, byte[] Data)
        {
            this.Type = Type;
            this.Data = Data;
        }

        public ExtensionDataURN()
           : this(null, null)
        {
        }

        /// <summary>
        /// Parsed again from the text form on every access.
        /// </summary>
        public Hash Hash
        {
            get
            {
                return Hash.Parse(this.Persist());
            }
        }
    }
}
