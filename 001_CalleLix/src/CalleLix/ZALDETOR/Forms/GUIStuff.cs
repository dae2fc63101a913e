/*
 * Static WinForms helpers cover several jobs: setters that marshal onto the UI thread, walks and
 * indexes over control trees, restructuring of tree view nodes, splitting and proportional scaling
 * of images, shared caches of fonts, brushes and pens, and a store of icons for mime types. The
 * static constructor must run first. It creates a Graphics over a 1x1 bitmap and two 32-bit image
 * lists sized to the system's large and small icon metrics. GetMimeIndex adds icons to both lists
 * in lockstep while holding a mutex, so one returned index is valid in either list. Brushes and
 * Pens store their objects in one shared cache.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using System.Collections;
using CalleLix.ZALDETOR.Caching;
using Microsoft.ApplicationBlocks.ExceptionManagement;


namespace CalleLix.ZALDETOR.Forms
{
    /// <summary>
    /// Only static members are exposed, and the private constructor prevents instances.
    /// </summary>
    public sealed class GUIStuff
    {
        public const Border3DStyle BorderStyleNone = 0;
        /// <summary>
        /// Serializes GetMimeIndex's slow path, the only place that writes htMimeImageIndex or adds
        /// to the two mime image lists.
        /// </summary>
        private static DbgMutex m = new DbgMutex();
        public static readonly System.Drawing.Color ColorControlDefaultTheme = System.Drawing.Color.FromArgb(236, 233, 216);
        /// <summary>
        /// Assigned once in the static constructor from a 1x1 bitmap, so it gives a Graphics that
        /// is not tied to any control or window.
        /// </summary>
        public static readonly Graphics g;
        /// <summary>
        /// Taken from the Font of a freshly constructed ListView.
        /// </summary>
        public static readonly System.Drawing.Font DefaultFont = new ListView().Font;
        public static readonly System.Drawing.Font DefaultBoldFont = new System.Drawing.Font(DefaultFont.FontFamily, DefaultFont.Size, FontStyle.Bold);
        /// <summary>
        /// This is the only cache here wrapped by Cache.Synchronized; ObjectByNameCache below is
        /// used without such a wrapper.
        /// </summary>
        public static readonly ICache CacheImageById = Cache.Synchronized(new CacheRandom(48));
        private static Hashtable htFonts = new Hashtable();
        /// <summary>
        /// Brushes and Pens share this cache, with different key types: brushes are keyed by a
        /// boxed Color, pens by an int hash.
        /// </summary>
        private static readonly ICache ObjectByNameCache = new CacheRandom(256);
        /// <summary>
        /// Holds two kinds of key, mime type strings and icon paths, each mapped to an index in
        /// both image lists; a mime type with no icon path is stored as -1.
        /// </summary>
        private static readonly Hashtable htMimeImageIndex = new Hashtable();
        private static readonly ImageList MimeImageListSmall_p;
        private static readonly ImageList MimeImageListLarge_p;
        private GUIStuff() { }
        /// <summary>
        /// Images later added to these lists are scaled to ImageSize, so every mime icon ends up at
        /// the system's large or small icon size.
        /// </summary>
        static GUIStuff()
        {
            //Graphics is sloppy, while this will create resource litter, its bet not to keep try/finally for this nonsense
            Image i = new Bitmap(1, 1);
            g = Graphics.FromImage(i);
            MimeImageListLarge_p = new ImageList();
            MimeImageListLarge_p.ColorDepth = ColorDepth.Depth32Bit;
            int w = Win32.GetSystemMetrics(Win32.SystemMetricsEnum.CXICON);
            int h = Win32.GetSystemMetrics(Win32.SystemMetricsEnum.CYICON);
            MimeImageListLarge_p.ImageSize = new Size(w, h);
            MimeImageListSmall_p = new ImageList();
            MimeImageListSmall_p.ColorDepth = ColorDepth.Depth32Bit;
            w = Win32.GetSystemMetrics(Win32.SystemMetricsEnum.CXSMICON);
            h = Win32.GetSystemMetrics(Win32.SystemMetricsEnum.CYSMICON);
            MimeImageListSmall_p.ImageSize = new Size(w, h);
        }

        /// <summary>
        /// Asumes that only one dimension (width or height) is different from the other
        /// Detects which dimension is bigger - and assumes that 
        /// </summary>
        /// <param name="bitmap"></param>
        /// <returns></returns>
        public static Bitmap[] SplitImages(Bitmap bitmap)
        {
            // Frames are squares whose side is the shorter dimension, laid along the longer one.
            // For 110x20: n=5, side=20, gap=(110-100)/5=2, so frames start at X=0,22,44,66,88. A
            // square bitmap yields a single frame.
            bool WidthBigger = bitmap.Width >= bitmap.Height;
            int n = WidthBigger ? bitmap.Width / bitmap.Height : bitmap.Height / bitmap.Width;
            int side = WidthBigger ? bitmap.Height : bitmap.Width;
            Bitmap[] res = new Bitmap[n];
            Rectangle r = new Rectangle(0, 0, side, side);
            // The spare length left over after n whole squares is spread evenly as spacing between
            // frames; integer division drops any remainder.
            int gap = ((WidthBigger ? bitmap.Width : bitmap.Height) - n * side) / n;
            for (int i = 0; i < n; i++)
            {
                Bitmap b = bitmap.Clone(r, bitmap.PixelFormat);
                res[i] = b;
                if (WidthBigger)
                { r.X += side + gap; }
                else
                { r.Y += side + gap; }
            }
            return res;
        }
        public static ImageList CreateImageList(Bitmap[] images)
        {
            ImageList res = new ImageList();
            // Every image is scaled to the first image's size; an empty array throws
            // IndexOutOfRangeException here.
            res.ImageSize = images[0].Size;
            for (int i = 0; i < images.Length; i++)
            {
                res.Images.Add(images[i]);
            }
            return res;
        }

        public static void SetText(Control c, string val)
        {
            // Returns early when the text already matches. Off the UI thread, the method re-enters
            // itself through Control.Invoke so that the assignment runs on the control's thread.
            if (c.Text == val) return;
            if (c.InvokeRequired) c.Invoke(new Stuff.DelegateControlString(SetText), c, val);
            else c.Text = val;
        }
        public static void SetVisible(Control c, bool val)
        {
            if (c.Visible == val) return;
            // Same pattern as SetText, applied to Visible.
            if (c.InvokeRequired) c.Invoke(new Stuff.DelegateControlBool(SetVisible), c, val);
            else c.Visible = val;
        }
        public static void MakeTransparent(Image i)
        {
            if (i == null) return;
            // The cast requires a Bitmap, and the colour of the top-left pixel becomes transparent
            // everywhere in the image.
            Bitmap ib = (Bitmap)i;
            ib.MakeTransparent(ib.GetPixel(0, 0));
        }
        public static Form GetForm(Control c)
        {
            // Returns the nearest Form, which can be c itself, or null if no ancestor is a Form.
            while (c != null)
            {
                if (c is Form) return (Form)c;
                c = c.Parent;
            }
            return null;
        }
        public static void TakeOverPlaceHolder(Control cPlaceHolder, Control cNew)
        {
            Size s = cPlaceHolder.Size;
            Point p = cPlaceHolder.Location;
            DockStyle ds = cPlaceHolder.Dock;
            Control cParent = cPlaceHolder.Parent;
            // The placeholder must have a parent. The new control takes over its z-order slot,
            // dock, size and location; the placeholder is removed but not disposed.
            cParent.Controls.Add(cNew);
            // This has to run before Remove, while the placeholder's index still refers to its own
            // position.
            cParent.Controls.SetChildIndex(cNew, cParent.Controls.GetChildIndex(cPlaceHolder));
            cParent.Controls.Remove(cPlaceHolder);
            cNew.Dock = ds;
            cNew.Size = s;
            cNew.Location = p;
        }
        public static Image ImageFromImageTreeNode(TreeNode tn)
        {
            // An ImageIndex of -1 means no image. A missing TreeView or ImageList, or an index out
            // of range, throws here; the exception is swallowed and null is returned.
            if (tn.ImageIndex > -1)
            {
                try
                {
                    return tn.TreeView.ImageList.Images[tn.ImageIndex];
                }
                catch (Exception)
                { }
            }
            return null;
        }
        public static TreeNode TreeViewInstallRoot(TreeView tv, string Text)
        {
            // The nodes are copied before Clear so they survive it. They become children of the
            // new root in their original order.
            ArrayList al = new ArrayList(tv.Nodes);
            tv.Nodes.Clear();
            TreeNode tn = new TreeNode(Text);
            tn.Nodes.AddRange((TreeNode[])al.ToArray(typeof(TreeNode)));
            tv.Nodes.Add(tn);
            return tn;
        }
        public static void TreeViewRemoveNode(TreeNode tn)
        {
            TreeView tv = tn.TreeView;
            ArrayList al = new ArrayList(tn.Nodes);
            tn.Nodes.Clear();
            // A child node is replaced by its children in place, while a top-level node's children
            // are appended at the end of the tree's root nodes.
            if (tn.Parent != null)
            {
                foreach (TreeNode tn2 in al)
                {
                    // Inserting each child at the node's own index pushes the node down, so
                    // children keep their order ahead of it; the emptied node is then removed from
                    // the parent.
                    tn.Parent.Nodes.Insert(tn.Index, tn2);
                }
                tn.Remove();
            }
            else
            {
                // The selection is cleared first when it points at the node being removed.
                if (tv.SelectedNode == tn) tv.SelectedNode = null;
                tv.Nodes.Remove(tn);
                tv.Nodes.AddRange((TreeNode[])al.ToArray(typeof(TreeNode)));
            }
        }
        /// <summary>
        /// If the width and height are more than the side - we scale down so the longside is side -- it UpScale is "true" will scale up as well
        /// USEFUL for creating a rectangle used for creating a pen
        /// </summary>
        /// <param name="WidthSrc"></param>
        /// <param name="HeightSrc"></param>
        /// <param name="side"></param>
        /// <param name="UpScale"></param>
        /// <returns></returns>
        public static Size ScaleProportionally(int WidthSrc, int HeightSrc, int side, bool UpScale)
        {
            // Scaling applies when the source exceeds side, or always when UpScale is true; the
            // longer side becomes side and the other is truncated. For 400x300 with side 100 the
            // result is 100x75. For 50x80 it stays 50x80, or becomes 62x100 with UpScale. Equal
            // sides take the else branch.
            if (UpScale || WidthSrc > side || HeightSrc > side)
            {
                if (WidthSrc > HeightSrc)
                {
                    HeightSrc = (int)(HeightSrc * ((double)side / (double)WidthSrc));
                    WidthSrc = side;
                }
                else
                {
                    WidthSrc = (int)(WidthSrc * ((double)side / (double)HeightSrc));
                    HeightSrc = side;
                }
            }
            return new Size(WidthSrc, HeightSrc);
        }
        public static Font CreateFont(string familyName, float emSize)
        {
            // The key is "family.size". Fonts are created once and shared through htFonts, so
            // disposing a returned font affects every later caller.
            string Key = string.Format("{0}.{1}", familyName, emSize);
            Font f = (Font)Stuff.DictionaryFind(htFonts, Key, null);
            if (f == null) Stuff.HashTableAdd(htFonts, Key, f = new Font(familyName, emSize));
            return f;
        }
        public static bool CanBeSeen(Control c)
        {
            while (c != null)
            {
                if (!c.Visible) return false;
                c = c.Parent;
            }
            return true;
        }
        public static bool CanBeSeenOnAForm(Control c)
        {
            // True only when every link up the chain is Visible and at least one link, which may
            // be c itself, is a Form.
            bool CanBeSeen = false;
            while (c != null)
            {
                CanBeSeen |= c is System.Windows.Forms.Form;
                if (!c.Visible) return false;
                c = c.Parent;
            }
            return CanBeSeen;
        }
        public static void Adjust(ref Rectangle r, int dx, int dy)
        {
            // Insets symmetrically: (10,10,100,50) with dx=5 and dy=2 becomes (15,12,90,46).
            // Negative values grow the rectangle.
            r.X += dx;
            r.Width -= 2 * dx;
            r.Y += dy;
            r.Height -= 2 * dy;
        }
        private static void IndexControlsByName(Control c, HashtableDuplicateIndex hdi)
        {
            // Walks depth-first, indexing a parent before its children, and includes the root
            // control itself.
            hdi[c.Name] = c;
            foreach (Control c2 in c.Controls)
            {
                IndexControlsByName(c2, hdi);
            }
        }
        public static HashtableDuplicateIndex IndexControlsByName(Control c)
        {
            HashtableDuplicateIndex hdi = new HashtableDuplicateIndex();
            IndexControlsByName(c, hdi);
            return hdi;
        }
        public static System.Collections.ICollection FlattenHierarchy(Control c)
        {
            // Returns every descendant in depth-first pre-order, excluding c itself; a null
            // control gives Stuff.Empty.ObjectArray.
            if (c == null) return Stuff.Empty.ObjectArray;
            ArrayList al = new ArrayList();
            FlattenHierarchy(c, al);
            return al;
        }
        private static void FlattenHierarchy(Control c, ArrayList al)
        {
            foreach (Control c2 in c.Controls)
            {
                al.Add(c2);
                FlattenHierarchy(c2, al);
            }
        }

        public static DialogResult ShowDialogCentered(IWin32Window owner, Form dialog)
        {
            // Setting StartPosition before ShowDialog makes the modal dialog open centred on its
            // owner.
            dialog.StartPosition = FormStartPosition.CenterParent;
            return (dialog.ShowDialog(owner));
        }
        /// <summary>
        /// Sets the height of all subcontrols to that of one side
        /// </summary>
        /// <param name="cParent"></param>
        /// <param name="SubControls"></param>
        /// <param name="top">All subcontrols' height are recalculated using the form, however this sets form's height to include only one top</param>
        public static void ResizeSubControls(Control cParent, IList SubControls, int top)
        {
            try
            {
                // Each non-null subcontrol gets the parent's height minus top and keeps its width;
                // for example, a parent 400 high with top 30 gives 370. Any exception is published
                // and not rethrown.
                int h = cParent.Size.Height - top;
                foreach (Control c in SubControls)
                {
                    if (c != null)
                    {
                        if (h != c.Size.Height)
                            c.Size = new System.Drawing.Size(c.Size.Width, h);
                    }
                }
            }
            catch (System.Exception ex)
            {
                ExceptionManager.Publish(ex);
            }
        }
        public sealed class Brushes
        {
            private Brushes() { }
            public static Brush SolidFromColor(Color c)
            {
                // Brushes are cached per Color and shared, so callers receive the same instance
                // for the same colour.
                object key=c;
                System.Drawing.Brush b = (System.Drawing.Brush)Cache.Find(ObjectByNameCache, key, null);
                if (b == null)
                {
                    b = new SolidBrush(c);
                    ObjectByNameCache.Add(key, b);
                }
                return b;
            }
            public static readonly System.Drawing.Brush GrayText = new SolidBrush(SystemColors.GrayText);
        }
        public sealed class Pens
        {
            private Pens() { }
            public static System.Drawing.Pen Create(Color c, float width)
            {
                // The key combines the hash codes of the colour and the width with XOR.
                object key = c.GetHashCode() ^ width.GetHashCode();
                System.Drawing.Pen p = (System.Drawing.Pen)Cache.Find(ObjectByNameCache, key, null);
                if (p == null)
                {
                    p = new System.Drawing.Pen(c, width);
                    ObjectByNameCache.Add(key, p);
                }
                return p;
            }
        }

        #region ImageList Mime Code

        public static ImageList MimeImageListSmall { get { return MimeImageListSmall_p; } }
        public static ImageList MimeImageListLarge { get { return MimeImageListLarge_p; } }

        public static int GetMimeIndex(string MimeType)
        {
            int res = -1;
            if (MimeType == null) return res;
            // First a lookup without the lock. Only a miss takes the mutex and checks again,
            // because another thread may have added the entry while this one waited.
            res = (int)Stuff.DictionaryFind(htMimeImageIndex, MimeType, -1);
            if (-1 == res)
            {
                m.WaitOne();
                try
                {
                    if (htMimeImageIndex.Contains(MimeType))//We might have waited a bit
                        res = (int)htMimeImageIndex[MimeType];
                    else
                    {
                        string iconPath = ContentTypeStuff.IconPathFromContentType(MimeType);
                        if (iconPath == null) htMimeImageIndex[MimeType] = res = -1;
                        else
                        {
                            // Mime types that share an icon file reuse the index already stored
                            // under its path.
                            if (htMimeImageIndex.Contains(iconPath)) res = (int)htMimeImageIndex[iconPath];
                            else
                            {
                                System.Drawing.Icon iconSmall, iconLarge;
                                Shell.ExtractIcon(iconPath, out iconSmall, out iconLarge);
                                if (iconSmall != null || iconLarge != null)
                                {
                                    // If one of the two sizes is missing, the other is used
                                    // instead, so both lists grow together and Count - 1 is the
                                    // same index in each.
                                    MimeImageListSmall.Images.Add(iconSmall != null ? iconSmall : iconLarge);
                                    MimeImageListLarge.Images.Add(iconLarge != null ? iconLarge : iconSmall);
                                    res = MimeImageListSmall.Images.Count - 1;
                                    htMimeImageIndex[iconPath] = res;
                                    htMimeImageIndex[MimeType] = res;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    ExceptionManager.Publish(ex);
                }
                // Released after the catch, so the mutex is freed even when loading an icon
                // throws.
                m.ReleaseMutex();
            }
            return res;
        }
        public static Image GetMimeImageSmall(string MimeType)
        {
            int Index = GetMimeIndex(MimeType);
            // A negative index, which is the result for null or unresolved mime types, yields
            // null.
            if (Index < 0) return null;
            return MimeImageListSmall.Images[Index];
        }
        public static Image GetMimeImageLarge(string MimeType)
        {
            int Index = GetMimeIndex(MimeType);
            if (Index < 0) return null;
            return MimeImageListLarge.Images[Index];
        }
        #endregion
    }
}
