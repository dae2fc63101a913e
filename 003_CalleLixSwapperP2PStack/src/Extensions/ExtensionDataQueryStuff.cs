/*
 * Holds query filter settings (a size range Min..Max and a MIME expression string) and converts
 * them to and from a single comma-separated line. Create parses raw extension bytes through Parse,
 * and Persist writes the same three-field form back.
 */
using System;
using System.Collections;
using System.Text.RegularExpressions;
using CalleLix.ZALDETOR;

namespace CalleLix.Swapper.P2PStack.Extensions
{
   public class ExtensionDataQueryStuff
      : ExtensionDataSelfParse
   {
      public override ExtensionID ID_get()
      {
         return ID;
      }

      public static readonly ExtensionID
         ID = new ExtensionID("Query Stuff", "SWAP.q");

      public long
         Min = 0,
         Max = long.MaxValue;

      public string
         MimeExpressions = "";

      private bool
         bMime_p = false;
      
      private Regex
         rMime_p = null;

      public ExtensionDataQueryStuff()
      {
      }

      /// <summary>
      /// Builds the Regex from MimeExpressions on first use only. bMime_p records that this has
      /// happened, so even a null result is kept, and later changes to MimeExpressions are not
      /// picked up.
      /// </summary>
      private Regex rMime
      {
         get
         {
            if (!bMime_p)
            {
               rMime_p = RegexHelpers.Common.MimeExpression2Regex(MimeExpressions);
               bMime_p = true;
            }

            return rMime_p;
         }
      }

      public void Parse(BufferOffset bo)
      {
         var
            s = Raw.Buf2String(bo.buffer, bo.offset, bo.size);

         IList
            al = CSV.ParseText(s);

         // Only a single CSV row with exactly three fields is used; anything else keeps the
         // defaults Min 0 and Max long.MaxValue. An empty or unparsable Max becomes int.MaxValue,
         // which Persist treats as unset.
         if (1 == al.Count)
         {
            al = (IList)al[0];

            if (3 == al.Count)
            {
               Min = Stuff.ParseInt64((string)al[0], 0);
               Max = Stuff.ParseInt64((string)al[1], int.MaxValue);
               MimeExpressions = (string)al[2];
            }
         }
      }

      /// <summary>
      /// Fields at their unset values are left empty: Min 0, Max 5000 and no MIME text give
      /// ",5000,".
      /// </summary>
      public override string Persist()
      {
         var
            s = "";
         
         if (Min > 0)
         {
            s += Min.ToString();
         }

         s += ",";

         if (Max < int.MaxValue)
         {
            s += Max.ToString();
         }

         s += ",";

         if (null != MimeExpressions && MimeExpressions.Length > 0)
         {
            s += MimeExpressions;
         }

         return s;
      }

      public static IExtensionData Create(BufferOffset bo)
      {
         var
            eqs = new ExtensionDataQueryStuff();

         eqs.Parse(bo);
         return eqs;
      }
   }
}
