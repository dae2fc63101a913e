/*
 * Renders media items as an ASX 3.0 playlist string. An ASX root with an optional TITLE wraps a
 * REPEAT element, and REPEAT holds one ENTRY per item, each with an optional TITLE and a REF whose
 * HREF is the item's URL. Output is written through an indented ASCII XmlTextWriter into memory
 * and converted by Raw.Buf2String.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Windows.Forms;

namespace CalleLix.ZALDETOR.Media
{
  /// <summary>
  /// Summary description for Playlist.
  /// </summary>
  public sealed class Playlist
  {
    /// <summary>
    /// Private constructor; the class is used only through its static Create.
    /// </summary>
    Playlist()
    {
    }

    public static string Create( IMediaItem[] items, string title, int repeatCount)
    {
      MemoryStream ms = new MemoryStream();
      XmlTextWriter w = new XmlTextWriter(ms, Encoding.ASCII);
      w.Formatting = Formatting.Indented;

      w.WriteStartElement( "ASX");
      w.WriteAttributeString( "version", "3.0");

      if (Stuff.StringHasData(title))
      {
        w.WriteStartElement("TITLE");
        w.WriteString( title);
        w.WriteEndElement();
      }

      w.WriteStartElement( "REPEAT");
      // A repeatCount of -1 or less omits COUNT; 0 and above are written as given.
      if (repeatCount > -1)
      {
        w.WriteAttributeString( "COUNT", repeatCount.ToString());
      }

      for( int i=0; i<items.Length; i++)
      {
        AddPlayItem( w, items[i], i);
      }


      // Closes REPEAT and then ASX. The entries are therefore nested inside REPEAT.
      w.WriteEndElement();
      w.WriteEndElement();
      // Closing flushes the writer so that ms.ToArray sees the complete document.
      w.Close();

      return Raw.Buf2String(ms.ToArray());
    }

    static void AddPlayItem( XmlTextWriter w, IMediaItem m, int Index)
    {
      w.WriteStartElement( "ENTRY");
      // ClientSkip is written only when skipping is forbidden.
      if (!m.CanSkip)
      {
        w.WriteAttributeString( "ClientSkip", "no");
      }

      if (Stuff.StringHasData(m.Title))
      {
        w.WriteStartElement("TITLE");
        w.WriteString( m.Title);
        w.WriteEndElement();
      }

      WriteParam( w, "REF", "HREF", m.Url);

      w.WriteEndElement();
    }

    static void WriteParam( XmlTextWriter w, string element, string name, string val)
    {
      w.WriteStartElement( element);
      w.WriteAttributeString( name, val);
      w.WriteEndElement();
    }

  }
}
