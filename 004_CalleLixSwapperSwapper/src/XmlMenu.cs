/*
 * Serializes the top level of a menu to an XML string. It first writes each distinct image as a
 * base64 PNG with a numeric id, then one element per menu item with its text, a child flag and the
 * id of its image. Both passes run over the same collection and share the idImage table, so the
 * second pass can look up the ids the first one assigned.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Xml;

using CalleLix.ZALDETOR;
using CalleLix.ZALDETOR.Forms;

namespace CalleLix.Swapper.Swapper
{
   public class XmlMenu
   {
      private Menu.MenuItemCollection menuItemCollection;

      public XmlMenu(Menu.MenuItemCollection menuItemCollection)
      {
         if (menuItemCollection == null)
         {
            throw new ArgumentNullException("menuItemCollection");
         }

         this.menuItemCollection = menuItemCollection;
      }

      public sealed class XmlTokens
      {
         /// <summary>
         /// The private constructor means the class only holds element and attribute names.
         /// </summary>
         private XmlTokens()
         {
         }

         public const string ImagesElement = "Images";
         public const string ImageElement = "Image";
         public const string ItemsElement = "Items";
         public const string ItemElement = "Item";
         public const string ItemHasChildrenAttribute = "HasChildren";
         public const string ImageIdAttribute = "ImageId";
         public const string RootElement = "XmlMenu";
      }

      public string ToXml()
      {
         // Keys are Image objects. Image does not override Equals, so an image shared by several
         // items gets one id. Ids begin at 1 in first-seen order: items A (image X), B (none), C
         // (X) and D (Y) give X=1 and Y=2, and Items then writes ids 1, none, 1 and 2.
         IDictionary idImage = new HybridDictionary();
         int imageId = 1;
         XmlTextWriter xtw = Stuff.XmlTWCreate();
         xtw.WriteStartElement(XmlTokens.RootElement);

         xtw.WriteStartElement(XmlTokens.ImagesElement);

         foreach (MenuItem2 mi in new CalleLix.ZALDETOR.Enumerables.InterfaceEnumerable(menuItemCollection, typeof(MenuItem2)))
         {
            Image im = mi.Image;
            if (im != null && !idImage.Contains(im))
            {
               xtw.WriteStartElement(XmlTokens.ImageElement);
               // The id attribute is written before the base64 content, since attributes must come
               // before an element's text.
               xtw.WriteAttributeString(XmlTokens.ImageIdAttribute, imageId.ToString());
               idImage[im] = imageId++;

               MemoryStream ms = new MemoryStream();
               im.Save(ms, ImageFormat.Png);
               byte[] data = ms.ToArray();
               xtw.WriteBase64(data, 0, data.Length);

               xtw.WriteEndElement();
            }
         }

         xtw.WriteEndElement();

         xtw.WriteStartElement(XmlTokens.ItemsElement);
         // Only direct items are written. Submenus are not descended into; they are only flagged
         // by HasChildren as "1" or "0".
         foreach (MenuItem mi in menuItemCollection)
         {
            xtw.WriteStartElement(XmlTokens.ItemElement);

            MenuItem2 mi2 = mi as MenuItem2;
            if (mi2 != null && mi2.Image != null)
            {
               // The cast relies on the first pass having registered this image.
               xtw.WriteAttributeString(XmlTokens.ImageIdAttribute, ((int)idImage[mi2.Image]).ToString());
            }

            xtw.WriteAttributeString(XmlTokens.ItemHasChildrenAttribute, (mi.MenuItems.Count > 0) ? "1" : "0");

            xtw.WriteString(mi.Text);
            xtw.WriteEndElement();
         }
         xtw.WriteEndElement();

         xtw.WriteEndElement();
         return Stuff.XmlTWClose(ref xtw);
      }
   }
}
