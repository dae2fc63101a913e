/*
 * A WinForms control that does all of its own painting. It tracks hover, press and sticky-pressed
 * states from mouse, keyboard and click events, and on each paint turns those states into a Theme
 * holding colors, image, border and text. OnGetTheme builds the Theme and lets GetTheme
 * subscribers override it last. CustomPaint then either draws that Theme or only measures it,
 * laying out padding, image and text from left to right. The same measurement gives the ideal
 * size, so OnPaint and EndInit resize the control when AutoSize is set. Text sizes are cached in a
 * table shared by all instances, and optional sounds play on enter, leave and click.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using Microsoft.ApplicationBlocks.ExceptionManagement;

namespace CalleLix.ZALDETOR.Forms
{
    /// <summary>
    /// Implements ISupportInitialize so that designer code can bracket property setup with
    /// BeginInit and EndInit, and the auto-size step then runs once at the end.
    /// </summary>
    public class XButton : System.Windows.Forms.Control, ISupportInitialize
    {
        static private readonly System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(new Bitmap(1,1));

        #region Properties - Button States

        /// <summary>
        /// Backing fields for the three states; OnGetTheme reads them with Pressing taking priority
        /// over Pressed, and Pressed over Hovering.
        /// </summary>
        bool Hovering_p = false;
        bool Pressing_p = false;
        bool Pressed_p = false;

        public XButton()
        {
            // Needed before BackColor may be set to Color.Transparent, since Control rejects a
            // transparent back color without this style.
            this.SetStyle(ControlStyles.SupportsTransparentBackColor, true);
        }

        public void MakeTransparent()
        {
            // Saves and clears the copy-to-state-colors flag so that setting BackColor to
            // Transparent leaves BackColorHovering, BackColorPressed and BackColorPressing
            // unchanged; the flag is put back afterwards.
            var save = this.ChangeThemedBackColorsWhenPrimaryBackColorChanges;
            ChangeThemedBackColorsWhenPrimaryBackColorChanges = false;
            this.SetStyle(ControlStyles.SupportsTransparentBackColor, true);
            this.BackColor = System.Drawing.Color.Transparent;
            ChangeThemedBackColorsWhenPrimaryBackColorChanges = save;
        }

        /// <summary>
        /// Returns at once while the blinking runs on a thread-pool thread, which keeps the
        /// caller's UI thread free to run the worker's Invoke calls; times is the number of on-off
        /// blinks.
        /// </summary>
        public void Flash(int times)
        {
            WaitCallback call = new WaitCallback(Flash);
            ThreadPool.QueueUserWorkItem(call, times);
        }

        /// <summary>
        /// Runs on a thread-pool thread and calls Refresh and the state setters on the UI thread
        /// through Invoke.
        /// </summary>
        private void Flash(object state)
        {
            int times = (int) state;
            bool hovering = false, pressing = false, pressed = false;
            // Saves the current states and clears Pressed and Pressing in one UI-thread step, so
            // the blinks show only the hover look; the saved values are restored at the end.
            this.Invoke(new MethodInvoker(delegate { hovering = this.Hovering; pressing = this.Pressing; pressed = this.Pressed; Pressed = Pressing = false; }));
            while (times > 0)
            {
                // The "on" half shows hover only when the button was idle; if it was hovering,
                // pressing or pressed, the first half shows the plain look instead, so the blink
                // stays visible.
                this.Invoke(new MethodInvoker(delegate { Hovering = !hovering && !pressing && !pressed; this.Refresh(); }));
                Thread.Sleep(300);
                this.Invoke(new MethodInvoker(delegate { Hovering = !Hovering; this.Refresh(); }));
                // No sleep follows the last blink: times = 2 gives on, 300 ms, off, 300 ms, on,
                // 300 ms, off, about 900 ms in all.
                if (times > 1) Thread.Sleep(300);
                --times;
            }
            // Runs even when times is zero or negative, so the saved states always come back;
            // Refresh repaints at once rather than waiting for the queued invalidation.
            this.Invoke(new MethodInvoker(delegate
            {
                Hovering = hovering;
                Pressing = pressing;
                Pressed = pressed;
                this.Refresh();
            }));
        }

        /// <summary>
        /// Each state setter invalidates, so a change shows on the next paint; Flash reaches these
        /// setters from its worker thread only through Invoke.
        /// </summary>
        [DefaultValue(false)]
        public bool Hovering
        {
            get { return Hovering_p; }
            set { Hovering_p = value; Invalidate(); }
        }

        [DefaultValue(false)]
        public bool Pressing
        {
            get { return Pressing_p; }
            set { Pressing_p = value; Invalidate(); }
        }

        [DefaultValue(false)]
        public bool Pressed
        {
            get { return Pressed_p; }
            set { Pressed_p = value; Invalidate(); }
        }

        #endregion

        #region Properties - Appearance

        /// <summary>
        /// Normal clears all states on click, StickyButton toggles Pressed on each click and keeps
        /// it, and Separator paints only a one-pixel etched line with no image or text.
        /// </summary>
        public enum ButtonStyle
        {
            Normal,
            StickyButton,
            Separator
        }

        ButtonStyle Style_p = ButtonStyle.Normal;
        [DefaultValue(ButtonStyle.Normal)]
        [CategoryAttribute("Appearance"), BrowsableAttribute(true)]
        public ButtonStyle Style
        {
            get { return Style_p; }
            set
            {
                Style_p = value;
                // A separator is taken out of the tab order; switching back to another style does
                // not turn TabStop on again.
                if (value == ButtonStyle.Separator) this.TabStop = false;
                Invalidate();
            }
        }
        
        protected override void OnKeyDown(KeyEventArgs e)
        {
            Keys k = e.KeyCode;
            // Enter and Space click the button from the keyboard; the key is marked handled, but
            // base.OnKeyDown still runs, so KeyDown subscribers still see it.
            if (k == Keys.Enter || k == Keys.Space)
            {
                InvokeOnClick(this, e);
                e.Handled = true;
            }
            base.OnKeyDown(e);
        }
        public void PerformClick()
        {
            // Passes null event data, so OnClick and the Click handlers receive a null EventArgs
            // when the click comes from here.
            base.InvokeOnClick(this, null);
        }
        override protected void OnClick(EventArgs e)
        {
            // A sticky button flips Pressed on every click; any other style drops all three
            // states, so it paints plain until the next mouse enter.
            if (Style == ButtonStyle.StickyButton) Pressed = !Pressed;
            else { Pressing = Hovering = Pressed = false; }
            // The mouse is let go before Click runs: Mono releases it only after Click returns, so
            // an exception in Click would leave every later click going to this button.
            Capture = false;
            // The click sound starts before the Click handlers run.
            PlaySound(MouseClickSound);
            base.OnClick(e);
        }
        override protected void OnMouseDown(MouseEventArgs e)
        {
            Pressing = true;
            this.Invalidate();
            base.OnMouseDown(e);
        }

        override protected void OnMouseUp(MouseEventArgs e)
        {
            Pressing = false;
            this.Invalidate();
            base.OnMouseUp(e);
        }

        override protected void OnMouseEnter(EventArgs e)
        {
            Hovering = true;
            this.Invalidate();
            PlaySound(MouseEnterSound);
            base.OnMouseEnter(e);
        }

        override protected void OnMouseLeave(System.EventArgs e)
        {
            // Leaving ends Pressing, so dragging off a held button shows it released; Pressed is
            // kept, so a sticky button stays down.
            Pressing = Hovering = false;
            this.Invalidate();
            PlaySound(MouseLeaveSound);
            base.OnMouseLeave(e);
        }

        #endregion
        #region Properties - Sound

        /// <summary>
        /// File names handed to PlaySound by OnMouseEnter, OnMouseLeave and OnClick respectively.
        /// </summary>
        string MouseEnterSound_p;
        string MouseLeaveSound_p;
        string MouseClickSound_p;

        [BrowsableAttribute(true), CategoryAttribute("Sound Effects"), DefaultValue("")]
        public string MouseEnterSound
        {
            get { return MouseEnterSound_p; }
            set { MouseEnterSound_p = value; }
        }

        [BrowsableAttribute(true), CategoryAttribute("Sound Effects"), DefaultValue("")]
        public string MouseLeaveSound
        {
            get { return MouseLeaveSound_p; }
            set { MouseLeaveSound_p = value; }
        }

        [BrowsableAttribute(true), CategoryAttribute("Sound Effects"), DefaultValue("")]
        public string MouseClickSound
        {
            get { return MouseClickSound_p; }
            set { MouseClickSound_p = value; }
        }

        public void PlaySound(string Filename)
        {
            if (Stuff.StringHasData(Filename))
            {
                // PlaySoundCancel is called first, and the new sound starts with the file-name and
                // asynchronous flags, so the UI thread does not wait for playback.
                Feedback.PlaySoundCancel();
                Feedback.PlaySound(Filename, Feedback.PlaySoundOptions.SND_FILENAME | Feedback.PlaySoundOptions.SND_ASYNC);
            }
        }

        #endregion
        #region Properties - Text Cache

        /// <summary>
        /// Set by OnTextChanged and passed by CustomPaint to PaintString; it is also part of the
        /// size-cache key.
        /// </summary>
        protected bool UseTextHelper = false;
        override protected void OnTextChanged(EventArgs e)
        {
            // Text holding any '&' is measured and drawn through Win32.TextHelper instead of
            // MeasureString and DrawString: "&Go" sets true, "Go" sets false.
            UseTextHelper = this.Text.IndexOf("&") > -1;
            Invalidate();
            base.OnTextChanged(e);
        }

        /// <summary>
        /// Shared by every XButton and filled by GetTextSize; entries are added but never removed
        /// here, so each distinct font and text combination stays cached for the life of the
        /// process.
        /// </summary>
        static private Hashtable htTextSizeCache = new Hashtable();

        /// <summary>
        /// Default returned on a cache miss; a cached (0, 0) cannot be told apart from a miss, so
        /// zero-sized text is measured again on every call.
        /// </summary>
        static private Size sZero = new Size();
        protected static Size GetTextSize(Graphics g, Font f, string Text, bool UseTextHelper)
        {
            // The cache key is built from the font family, size, unit, style, drawing mode and
            // text, so each font and text combination gets its own size.
            string i = f.FontFamily.Name + "|" + f.Size + "|" + f.Unit + "|" + f.Style + "|" + UseTextHelper + "|" + Text;
            Size s = (Size) Stuff.DictionaryFind(htTextSizeCache, i, sZero);
            if (s.Height == 0 && s.Width == 0)
            {
                if (UseTextHelper)
                    s = Win32.TextHelper.GetTextSize(g, Text, f);
                else
                {
                    SizeF sizef = g.MeasureString(Text, f);
                    // Fractional sizes are truncated, not rounded: a measured 37.8 x 13.4 is
                    // cached as 37 x 13.
                    s = new Size((int) sizef.Width, (int) sizef.Height);
                }
                Stuff.HashTableAdd(htTextSizeCache, i, s);
            }
            return s;
        }
        #endregion

        #region Properties - State dependent images and text

        System.Drawing.Image Image_p;
        [DefaultValue(null), CategoryAttribute("Appearance")]
        public System.Drawing.Image Image
        {
            get { return this.Image_p; }
            set { this.Image_p = value; this.Invalidate(); }
        }

        /// <summary>
        /// Space reserved when Image is null, since PaintImage uses this size instead; an imageless
        /// button keeps an 8x8 slot, plus PadItem when there is text, and a width of 0 removes it.
        /// The setter does not repaint.
        /// </summary>
        System.Drawing.Size ImageMissing_p = new Size(8, 8);
        [DefaultValue(null), CategoryAttribute("Appearance")]
        public System.Drawing.Size ImageMissing
        {
            get { return this.ImageMissing_p; }
            set { this.ImageMissing_p = value; }
        }

        /// <summary>
        /// Back colors used by OnGetTheme for each state; a state whose color was never set paints
        /// with Color.Empty. These fields and the state images and texts below do not invalidate
        /// when changed, so changes show on the next repaint, and OnBackColorChanged may overwrite
        /// the colors.
        /// </summary>
        public Color BackColorPressing;

        Image ImagePressing_p = null;
        [DefaultValue(null), CategoryAttribute("Appearance")]
        public Image ImagePressing
        {
            get { return ImagePressing_p; }
            set { ImagePressing_p = value; }
        }

        /// <summary>
        /// A null value keeps the normal Text for that state, while any non-null value, even an
        /// empty one, replaces it.
        /// </summary>
        String TextPressing_p = null;
        [DefaultValue(null), CategoryAttribute("Appearance")]
        public string TextPressing
        {
            get { return TextPressing_p; }
            set { TextPressing_p = value; }
        }

        public Color BackColorHovering;

        Image ImageHovering_p = null;
        [DefaultValue(null), CategoryAttribute("Appearance")]
        public Image ImageHovering
        {
            get { return ImageHovering_p; }
            set { ImageHovering_p = value; }
        }

        String TextHovering_p = null;
        [DefaultValue(null), CategoryAttribute("Appearance")]
        public string TextHovering
        {
            get { return TextHovering_p; }
            set { TextHovering_p = value; }
        }

        public Color BackColorPressed;

        Image ImagePressed_p = null;
        [DefaultValue(null), CategoryAttribute("Appearance")]
        public Image ImagePressed
        {
            get { return ImagePressed_p; }
            set { ImagePressed_p = value; }
        }

        String TextPressed_p = null;
        [DefaultValue(null), CategoryAttribute("Appearance")]
        public string TextPressed
        {
            get { return TextPressed_p; }
            set { TextPressed_p = value; }
        }

        /// <summary>
        /// When false, OnGetTheme forces a flat border after choosing the state, but the state
        /// images, colors and texts still apply.
        /// </summary>
        bool BorderEffects_p = true;
        [BrowsableAttribute(true), CategoryAttribute("Appearance")]
        public bool BorderEffects
        {
            get { return BorderEffects_p; }
            set { BorderEffects_p = value; Invalidate(); }
        }

        ToolTip toolTip = new ToolTip();
        String ToolTipText_p = null;
        public string ToolTipText
        {
            get 
            {
                return ToolTipText_p;
            }
            set
            {
                ToolTipText_p = value;
                // Clears the previous tip first, so that setting null or an empty string removes
                // it rather than leaving the old text.
                toolTip.RemoveAll();
                if (value != null && value.Length > 0)
                    toolTip.SetToolTip(this, value);
            }
        }

        /// <summary>
        /// Overridden so that setting Text repaints; OnTextChanged also invalidates and updates
        /// UseTextHelper.
        /// </summary>
        override public String Text
        {
            get { return base.Text; }
            set { base.Text = value; Invalidate(); }
        }

        /// <summary>
        /// Read by EndInit and OnPaint; when true, the control takes the size that CustomPaint
        /// computes. Changing it only repaints and does not resize at once.
        /// </summary>
        bool AutoSize_p = true;
        [CategoryAttribute("Layout")]
        [DefaultValue(true), BrowsableAttribute(true)]
        public bool AutoSize
        {
            get { return AutoSize_p; }
            set { AutoSize_p = value; Invalidate(); }
        }
        #endregion

        #region Properties - Mouse Effects

        bool MouseEffects_p = true;
        [CategoryAttribute("Behavior"), DefaultValue(true), BrowsableAttribute(true)]
        public bool MouseEffects
        {
            get { return MouseEffects_p; }
            // Refresh repaints immediately. When false, OnGetTheme skips every state variant, so
            // the button always paints with its normal colors, image and text and a flat border.
            set { MouseEffects_p = value; this.Refresh(); }
        }

        /// <summary>
        /// Focus changes repaint because OnGetTheme gives a focused idle button the raised hover
        /// look.
        /// </summary>
        protected override void OnLostFocus(EventArgs e)
        {
            this.Invalidate();
            base.OnLostFocus(e);
        }

        protected override void OnGotFocus(EventArgs e)
        {
            this.Invalidate();
            base.OnGotFocus(e);
        }
        #endregion

        #region Properties - Layout

        /// <summary>
        /// The four outer paddings add to the computed size; PadItem is the gap after the image and
        /// is used only when there is text.
        /// </summary>
        int PadTop_p = 2;
        [CategoryAttribute("Padding"), DefaultValue(2), BrowsableAttribute(true)]
        public int PadTop
        {
            get { return PadTop_p; }
            set { PadTop_p = value; Invalidate(); }
        }

        int PadBottom_p = 2;
        [CategoryAttribute("Padding"), DefaultValue(2), BrowsableAttribute(true)]
        public int PadBottom
        {
            get { return PadBottom_p; }
            set { PadBottom_p = value; Invalidate(); }
        }

        int PadLeft_p = 2;
        [CategoryAttribute("Padding"), DefaultValue(2), BrowsableAttribute(true)]
        public int PadLeft
        {
            get { return PadLeft_p; }
            set { PadLeft_p = value; Invalidate(); }
        }

        int PadRight_p = 2;
        [CategoryAttribute("Padding"), DefaultValue(2), BrowsableAttribute(true)]
        public int PadRight
        {
            get { return PadRight_p; }
            set { PadRight_p = value; Invalidate(); }
        }

        int PadItem_p = 2;
        [CategoryAttribute("Padding"), DefaultValue(2), BrowsableAttribute(true)]
        public int PadItem
        {
            get { return PadItem_p; }
            set { PadItem_p = value; Invalidate(); }
        }

        public void NoOuterPadding()
        {
            // Writes the backing fields directly, so the four changes cost a single Invalidate;
            // PadItem is kept.
            PadBottom_p = 0;
            PadLeft_p = 0;
            PadTop_p = 0;
            PadRight_p = 0;
            Invalidate();
        }

        public void NoPadding()
        {
            this.PadItem_p = 0;
            NoOuterPadding();
        }

        public void NoSpacing()
        {
            NoPadding();
        }

        #endregion Properties - Layout

        /// <summary>
        /// Size computed by the last paint; OnPaint compares against it so that a resize is
        /// requested only when the content size changes. It starts at (0, 0).
        /// </summary>
        Size sLast;
        public void BeginInit() { }
        /// <summary>
        /// Called after all properties are set, so an auto-sized button is fitted once to its final
        /// image, text and padding rather than after each property.
        /// </summary>
        public void EndInit()
        {
            if (AutoSize) ResizeToIdeal();
        }
        void ResizeMe(object state)
        {
            Size s = (Size) state;
            // Runs later on the UI thread through BeginInvoke from OnPaint; assigning only when
            // the size differs avoids an extra resize and repaint.
            if (Size != s) Size = s;
        }

        virtual public System.Drawing.Size GetIdealSize()
        {
            // With Paint false, the outline, image and text are skipped and only the size comes
            // back. The layout box comes from Width and Height, not from this 1000x1000 rectangle,
            // and the summed size does not depend on it, so the result is the same at any current
            // size.
            return CustomPaint(new PaintEventArgs(GUIStuff.g, new Rectangle(0, 0, 1000, 1000)), false);
        }
        /// <summary>
        /// Sets Size directly, whatever the value of AutoSize.
        /// </summary>
        public void ResizeToIdeal() { Size = GetIdealSize(); }

        /// <summary>
        /// Lets code elsewhere in the assembly run this control's painting onto a supplied surface.
        /// </summary>
        internal void OnPaintInternal(PaintEventArgs pe)
        {
            OnPaint(pe);
        }

        override protected void OnPaint(PaintEventArgs pe)
        {
            try
            {
                // Draws and measures in one pass. A changed size is posted with BeginInvoke rather
                // than applied here, so Size does not change while the paint is still running; the
                // repaint after the resize yields the same size and stops there.
                Size s = CustomPaint(pe, true);
                if (sLast != s)
                {
                    sLast = s;
                    if (AutoSize)
                    {
                        this.BeginInvoke(new Stuff.DelegateParams1(ResizeMe), sLast);
                    }
                }
            }
            catch (Exception ex)
            {
                // Paint errors are published and swallowed so they do not leave OnPaint; an
                // exception from CustomPaint leaves sLast unchanged.
                ExceptionManager.Publish(ex);
            }
        }

        virtual protected System.Drawing.Size CustomPaint(PaintEventArgs pe, bool Paint)
        {
            // A new Theme on each call, filled by OnGetTheme from the current state, so colors,
            // image and text always match the latest state.
            Theme t = new Theme();
            OnGetTheme(t);

            Graphics g = pe.Graphics;
            // Size starts as the outer padding and grows with each item. With default pads of 2, a
            // 16x16 image and text measured 20x13: start 4x4, the image adds PadItem 2 and 16
            // (width 22, h 16), the text adds 20 (width 42, h stays 16), giving 42x20.
            Size s = new Size(PadLeft + PadRight, PadTop + PadBottom);
            Rectangle r = new Rectangle(0, 0, this.Width, this.Height);
            if (Style == ButtonStyle.Separator)
            {
                // A separator is a one-pixel etched line inset by the padding, drawn whatever the
                // Paint flag; its size is the padding plus one pixel of width, 5x4 with the
                // defaults.
                r = new Rectangle(r.X + PadLeft, r.Y + PadTop, 1, r.Height - PadTop - PadBottom);
                ControlPaint.DrawBorder3D(g, r, Border3DStyle.Etched, Border3DSide.Left);
                s.Width += 1;
            }
            else
            {
                // The outline fills the whole control before the padding shrinks r.
                if (Paint) PaintOutline(g, t, r);
                PaintAdjustPadding(ref r);

                int h = 0;
                // PadItem is passed only when the theme text has data, so an image-only button
                // gets no trailing gap.
                PaintImage(g, t, t.Image, this.ImageMissing, this.Enabled, (Stuff.StringHasData(t.Text)) ? PadItem : 0, ref r, ref h, ref s, Paint);
                PaintString(g, t, UseTextHelper, t.Text, ref r, ref h, ref s, Paint);
                // h is the taller of the image (or missing-image) height and the text height,
                // added once to the vertical padding.
                s.Height += h;
            }

            return s;
        }

        protected void PaintAdjustPadding(ref Rectangle r)
        {
            r.X += PadLeft;
            r.Y += PadTop;
            r.Width -= PadLeft + PadRight;
            r.Height -= PadTop + PadBottom;
        }

        protected static void PaintOutline(Graphics g, Theme t, Rectangle r)
        {
            g.FillRectangle(t.BackBrush, r);
            // A Flat style means fill only; any other style also draws a 3D edge around the full
            // rectangle.
            if (t.BorderStyle != System.Windows.Forms.Border3DStyle.Flat)
                ControlPaint.DrawBorder3D(g, r, t.BorderStyle);
        }

        protected static void PaintImage(Graphics g, Theme t, Image Image, Size MissingImage, bool Enabled, int PadItem, ref Rectangle r, ref int h, ref Size sCurr, bool Paint)
        {

            Size si = (Image == null) ? MissingImage : Image.Size;

            if (Image != null)
            {
                // The image is centered vertically by integer division: a 16-pixel image in a
                // 21-pixel area starts 2 pixels down.
                Point p = new Point(r.X, r.Y + (r.Height - Image.Height) / 2);
                if (Paint) Win32.ImageHelper.DrawImage(g, Image, p, !Enabled);
            }

            if (si.Width > 0)
            {
                // The image is drawn at the old r.X, then r moves past the PadItem gap and the
                // image width, while Width shrinks only by PadItem. A zero-width slot (no image
                // and an ImageMissing width of 0) adds nothing, not even PadItem.
                r.Width -= PadItem;
                r.X += PadItem;
                sCurr.Width += PadItem;

                r.X += si.Width;
                sCurr.Width += si.Width;
                h += si.Height;
            }
        }

        protected static void PaintString(Graphics g, Theme t, bool UseTextHelper, string Text, ref Rectangle r, ref int h, ref Size sCurr, bool Paint)
        {
            // With no text, neither the size nor h changes.
            if (!Stuff.StringHasData(Text)) return;

            Size s = GetTextSize(g, t.Font, Text, UseTextHelper);

            if (Paint)
            {
                // Text larger than the remaining area is clipped to it; the previous clip is saved
                // and restored after drawing, so later drawing on the same Graphics is not
                // clipped.
                bool InvalidSize = s.Width > r.Width || s.Height > r.Height;
                Region clip = null;
                if (InvalidSize)
                {
                    clip = g.Clip;
                    g.Clip = new Region(new Rectangle(new Point(r.X, r.Y), new Size(r.Width, r.Height)));
                }
                if (UseTextHelper)
                    Win32.TextHelper.DrawText(g, Text, new Point(r.X, r.Y + (r.Height - s.Height) / 2), t.Font, t.ForeColor);
                else
                    g.DrawString(Text, t.Font, t.ForeBrush, r.X, r.Y + (r.Height - s.Height) / 2);

                if (InvalidSize) g.Clip = clip;
            }

            // Items sit side by side, so widths add up while the height is the maximum of image
            // and text.
            h = Math.Max(h, s.Height);
            sCurr.Width += s.Width;
            r.X += s.Width;
            r.Width -= s.Width;
        }

        public delegate void GetThemeEventHandler(object sender, Theme t);
        /// <summary>
        /// Raised at the end of OnGetTheme after the state defaults are set, so a subscriber can
        /// change any Theme field for this paint.
        /// </summary>
        public event GetThemeEventHandler GetTheme;
        /// <summary>
        /// The resolved look for one paint; the brushes are looked up from the colors each time
        /// they are read.
        /// </summary>
        public class Theme : EventArgs
        {
            public Color ForeColor; public Brush ForeBrush { get { return GUIStuff.Brushes.SolidFromColor(ForeColor); } }
            public Color BackColor; public Brush BackBrush { get { return GUIStuff.Brushes.SolidFromColor(BackColor); } }
            public Image Image;
            public Font Font;
            public Border3DStyle BorderStyle;
            public string Text;
        }

        protected virtual void OnGetTheme(Theme t)
        {
            // Fields start from the control's own properties, so each state branch overrides only
            // what it changes.
            t.Font = this.Font;
            t.ForeColor = this.ForeColor;
            t.BackColor = this.BackColor;
            t.Image = this.Image;
            t.BorderStyle = Border3DStyle.Flat;
            t.Text = this.Text;

            if (MouseEffects)
            {
                // Only the first matching state applies: Pressing, then Pressed, then Hovering,
                // then Focused. A sticky button that is pressed and hovered shows the Sunken look,
                // and shows Bump while the mouse is held.
                if (Pressing)
                {
                    t.BorderStyle = Border3DStyle.Bump;
                    if (ImagePressing != null) t.Image = ImagePressing;
                    t.BackColor = this.BackColorPressing;
                    if (TextPressing != null) t.Text = TextPressing;
                }
                else if (Pressed)
                {
                    t.BorderStyle = Border3DStyle.Sunken;
                    if (ImagePressed != null) t.Image = ImagePressed;
                    t.BackColor = this.BackColorPressed;
                    if (TextPressed != null) t.Text = TextPressed;
                }
                else if (Hovering)
                {
                    t.BorderStyle = Border3DStyle.Raised;
                    if (ImageHovering != null) t.Image = ImageHovering;
                    t.BackColor = this.BackColorHovering;
                    if (TextHovering != null) t.Text = TextHovering;
                }
                else if (Focused)
                {
                    // Focus reuses the hover image and color but keeps the normal text.
                    t.BorderStyle = Border3DStyle.Raised;
                    if (ImageHovering != null) t.Image = ImageHovering;
                    t.BackColor = this.BackColorHovering;
                }
            }
            // Applied after the state is chosen, so a false BorderEffects flattens every state.
            if (!BorderEffects) t.BorderStyle = Border3DStyle.Flat;
            if (GetTheme != null) GetTheme(this, t);
        }

        /// <summary>
        /// When true, each BackColor change is copied to the three state colors; MakeTransparent
        /// switches it off around its own change.
        /// </summary>
        public bool ChangeThemedBackColorsWhenPrimaryBackColorChanges = false;

        protected override void OnBackColorChanged(EventArgs e)
        {
            base.OnBackColorChanged(e);
            if (ChangeThemedBackColorsWhenPrimaryBackColorChanges)
            {
                BackColorHovering = BackColorPressed = BackColorPressing = BackColor;
            }
        }
    }
}
