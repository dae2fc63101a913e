/*
 * Wraps the three-byte UP extension: a version byte, free ultrapeer slots and free leaf slots at
 * offsets 0, 1 and 2. Each property reads or writes its byte directly in bo, so changes show up in
 * the raw data that GetRawData returns. Persist renders the three values as one XML-like element
 * string.
 */
using CalleLix.ZALDETOR;

namespace CalleLix.Swapper.P2PStack.Extensions
{
   public class ExtensionDataUP : 
      ExtensionDataSelfParse, 
      IDataAsHuman
   {
      public override ExtensionID ID_get()
      {
         return ID;
      }
      
      public static readonly ExtensionID 
         ID = new ExtensionID("Ultrapeer", "UP");

      public static IExtensionData Create(BufferOffset bo)
      {
         return new ExtensionDataUP(bo);
      }

      protected sealed class Offsets
      {
         public const int
            Version = 0,
            SlotsFreeUP = 1,
            SlotsFreeLeaf = 2;

         private Offsets()
         {
         }
      }

      public const int
         SpecLengthMin = 3;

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

      public byte SlotsFreeUP
      {
         get
         {
            return bo.GetByte(Offsets.SlotsFreeUP);
         }

         set
         {
            bo.SetByte(Offsets.SlotsFreeUP, value);
         }
      }

      public byte SlotsFreeLeaf
      {
         get
         {
            return bo.GetByte(Offsets.SlotsFreeLeaf);
         }

         set
         {
            bo.SetByte(Offsets.SlotsFreeLeaf, value);
         }
      }

      public ExtensionDataUP(BufferOffset bo)
      {
         this.bo = bo;
      }

      /// <summary>
      /// All three bytes start at 0, so VersionNum must be set before Validate2 can pass.
      /// </summary>
      public ExtensionDataUP()
      {
         var
            buf = new byte[SpecLengthMin];

         this.bo = new BufferOffset(buf);
      }

      public override BufferOffset GetRawData()
      {
         return bo;
      }

      protected override bool Validate2()
      {
         // Needs at least SpecLengthMin bytes and a positive version; bytes beyond the first three
         // are allowed and not read.
         return base.Validate2()
                && !(bo.size < SpecLengthMin)
                && this.VersionNum > 0;
      }

      public override string Persist()
      {
         return string.Format("<ExtensionDataUP Version=\"{0}\" SlotsFreeUP=\"{1}\" SlotsFreeLeaf=\"{2}\" />", this.VersionNum, SlotsFreeUP, SlotsFreeLeaf);
      }
   }
}
