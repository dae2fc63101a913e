/*
 * Wraps the VC extension: a four-byte vendor code at offset 0 followed by a version byte at offset
 * 4. The properties read and write those bytes directly in bo. The default constructor fills them
 * from the running application's settings, so the extension describes this program.
 * PersistChildNodes adds the decoded values as XML attributes.
 */
using System.Xml;
using CalleLix.ZALDETOR;

namespace CalleLix.Swapper.P2PStack.Extensions
{
   public class ExtensionDataVC : ExtensionDataSelfParse, IDataAsHuman
   {
      public override ExtensionID ID_get()
      {
         return ID;
      }
      
      public static readonly ExtensionID 
         ID = new ExtensionID("VendorCode", "VC");

      public static IExtensionData Create(BufferOffset bo)
      {
         return new ExtensionDataVC(bo);
      }

      protected sealed class Offsets
      {
         public const int
            VendorCode = 0,
            Version = 4;

         private Offsets()
         {
         }
      }

      public const int 
         SpecLengthMin = 5;

      private readonly BufferOffset
         bo;

      public float VersionNum
      {
         get
         {
            return ExtensionDataGuess.VersionRead(bo.GetByte(Offsets.Version));
         }

         set
         {
            bo.SetByte(Offsets.Version, ExtensionDataGuess.VersionWrite(value));
         }
      }

      private string
         VendorCode_p = null;

      /// <summary>
      /// Decoded once and cached; the setter writes into the buffer and clears the cache, so the
      /// next get re-reads the stored bytes.
      /// </summary>
      public string VendorCode
      {
         get
         {
            if (null == VendorCode_p)
            {
               VendorCode_p = VendorCodeStuff.Read(bo.buffer, bo.offset);
            }

            return VendorCode_p;
         }

         set
         {
            VendorCodeStuff.Write(value, bo.buffer, bo.offset);
            VendorCode_p = null;
         }
      }

      public ExtensionDataVC(BufferOffset bo)
         : base(true)
      {
         this.bo = bo;
      }

      public ExtensionDataVC()
         : base(true)
      {
         var
            buf = new byte[SpecLengthMin];

         this.bo = new BufferOffset(buf);

         var
            version = Core.Instance.AppSettings.Version;

         // Major and minor are cast to byte, so only values from 0 to 255 reach the version byte
         // intact.
         bo.SetByte(Offsets.Version, ExtensionDataGuess.VersionWrite((byte)version.Major, (byte)version.Minor));

         this.VendorCode = Core.Instance.AppSettings.VendorCode;
      }

      public override BufferOffset GetRawData()
      {
         return bo;
      }

      /// <summary>
      /// A buffer under five bytes or a zero version fails.
      /// </summary>
      protected override bool Validate2()
      {
         return base.Validate2()
                && this.VersionNum > 0
                && !(bo.size < SpecLengthMin);
      }

      public override void PersistChildNodes(XmlTextWriter w)
      {
         base.PersistChildNodes(w);
         w.WriteAttributeString("VendorCode", this.VendorCode);
         w.WriteAttributeString("VersionNum", VersionNum.ToString());
      }
   }
}
