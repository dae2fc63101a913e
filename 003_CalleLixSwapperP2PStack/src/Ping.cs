/*
 * Holds a Ping payload whose body has no fixed fields, only optional extensions that start at
 * offset 0. Create hands every null or empty body the same cached instance, and builds a new
 * object for any other byte array. Extensions are parsed from bRaw when asked for. Validation
 * fails a non-empty body that yields no extensions.
 */
using System.Collections;
using System.Text;

using CalleLix.ZALDETOR;
using CalleLix.Swapper.P2PStack.Extensions;

namespace CalleLix.Swapper.P2PStack
{
    public class Ping : Payload
    {
        protected sealed class Offsets
        {
            public const int Extensions = 0;
        }

        /// <summary>
        /// A length of zero means the whole body, if any, is extension data.
        /// </summary>
        public const int SpecLength = 0;
        public static long TotalCreated;

        public override DescriptorHeader.PayloadDescriptor GetDescriptor()
        {
            return DescriptorHeader.PayloadDescriptor.Ping;
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append("<Ping");
            if (Extensions.Count > 0)
            {
                sb.Append(">\n");
                sb.Append(Format.Indent(ExtensionBase.PrintMany(Extensions)));
                sb.Append("\n</Ping>");
            }
            else
            {
                sb.Append(" />");
            }
            return sb.ToString();
        }

        protected override ICollection ExtensionsGet()
        {
            // An empty body skips parsing and returns the shared empty list.
            if (bRaw.Length > 0)
            {
                BufferOffset bo = new BufferOffset(bRaw);
                bo.Advance(0);
                return ExtensionBase.LoadMany(bo, "Ping");
            }
            else
            {
                return Stuff.Empty.listEmpty;
            }
        }

        Ping()
        { 
            // Both constructors add to TotalCreated. The shared empty instance below is counted
            // once, when the type is initialised.
            System.Threading.Interlocked.Increment(ref TotalCreated);
            this.bRaw = Stuff.Empty.byteArrayEmpty; 
        }

        public Ping(byte[] bRaw)
        {
            System.Threading.Interlocked.Increment(ref TotalCreated);
            this.bRaw = bRaw;
        }

        public static Ping Create(byte[] bRaw)
        {
            // Null and zero-length input both give the shared instance, so repeated empty pings
            // build no new object.
            if (null == bRaw || 0 == bRaw.Length) return Ping.InstanceNoExtensions();
            return new Ping(bRaw);
        }

        private static Ping InstanceNoExtensions_p = new Ping();
        public static Ping InstanceNoExtensions()
        {
            return Ping.InstanceNoExtensions_p;
        }

        protected override bool Validate2()
        {
            // A non-empty body that parses to zero extensions fails here. An empty body passes and
            // leaves the result to the base check.
            return (0 == bRaw.Length || Extensions.Count > 0) && base.Validate2();
        }
    }
}
