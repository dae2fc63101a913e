/*
 * Holds an XML metadata string as extension data: Create turns the raw bytes into xml, and Persist
 * returns the string unchanged. Its ID comes from ExtensionID.Vs.Internal rather than from a field
 * of this class.
 */
using CalleLix.ZALDETOR;

namespace CalleLix.Swapper.P2PStack.Extensions
{
   public class ExtensionDataXmlMetaData :
      ExtensionDataSelfParse
   {
      public string xml;

      public override ExtensionID ID_get()
      {
         return ExtensionID.Vs.Internal.XmlMetaData;
      }

      public ExtensionDataXmlMetaData()
      {
      }

      public ExtensionDataXmlMetaData(string xml)
      {
         this.xml = xml;
      }

      public void Parse(BufferOffset bo)
      {
         this.xml = Raw.Buf2String(bo.buffer, bo.offset, bo.size);
      }

      public override string Persist()
      {
         return xml;
      }

      public static IExtensionData Create(BufferOffset bo)
      {
         var
            mdr = new ExtensionDataXmlMetaData();

         mdr.Parse(bo);
         return mdr;
      }
   }
}
