/*
 * A search bar control with a text box that drives a live filter, plus an optional advanced panel
 * for size bounds and a file-type category. Each edit of the text rebuilds Filter and raises
 * FilterChanged. Enter or the Go button passes the criteria to the SearchFrameTabPage stored by
 * Init, and a search that returns true clears the fields. Init must run before a search, because
 * it stores that page and loads the category table and combo box. Reposition lays out the two
 * panels and raises IdealHeightChanged when the needed height changes.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

using CalleLix.ZALDETOR;
using CalleLix.ZALDETOR.Filters;
using CalleLix.ZALDETOR.Forms;

namespace CalleLix.Swapper.Swapper {
  public class Searchbar : UserControl {
    private TextBox textBoxCriteria;
    private Label labelMin;
    private NumericUpDown numericUpDownMin;
    private NumericUpDown numericUpDownMax;
    private Label labelMax;
    private Label labelType;
    private ComboBox comboBoxTypes;
    private Container components = null;

    private EventHandler FilterChangedHandlers;

    private IFilter filter = null;
    private SearchFrameTabPage sftp = null;
    private Panel panelBasic;
    private Panel panelAdvanced;
    /// <summary>
    /// Maps each category name (first CSV cell) to its expression (second cell); at search time it
    /// is looked up by the combo box's text.
    /// </summary>
    protected Hashtable htCategoryMimeExpressions = new Hashtable();
    private XButton buttonAdvanced;
    private XButton labelFind;
    private XButton Go;
    /// <summary>
    /// Stays -1 until Reposition first runs; after that it holds the last height Reposition
    /// measured.
    /// </summary>
    private int idealHeight = -1;

    public Searchbar() {
      // This call is required by the Windows.Forms Designer.
      this.InitializeComponent();

      // Maximum is a decimal, so long.MaxValue lets the bounds cover any value that the (long)
      // casts in buttonSearch_Click can take.
      this.numericUpDownMin.Minimum = 0;
      this.numericUpDownMin.Maximum = long.MaxValue;
      this.numericUpDownMax.Minimum = 0;
      this.numericUpDownMax.Maximum = long.MaxValue;

      this.SetStyle(ControlStyles.SupportsTransparentBackColor,true);
      this.BackColor = Color.Transparent;

      this.textBoxCriteria.TextChanged += new EventHandler(textBoxCriteria_TextChanged);
    }

    private void textBoxCriteria_TextChanged(object sender, EventArgs e)
    {
      // Text that is empty or only whitespace sets the filter to null; any other text becomes a
      // SearchEngineFilter on the trimmed string.
      String s = this.textBoxCriteria.Text.Trim();
      if (0 == s.Length) {
        this.filter = null;
      } else {
        this.filter = new SearchEngineFilter(s,false);
      }
      if (FilterChangedHandlers != null) {
        FilterChangedHandlers(this, EventArgs.Empty);
      }
    }

    public IFilter Filter
    {
      [System.Diagnostics.DebuggerStepThrough]
      get {
        return this.filter;
      }
    }

    public event EventHandler FilterChanged
    {
      [MethodImpl(MethodImplOptions.Synchronized)]
      add {
        this.FilterChangedHandlers += value;
      }
      [MethodImpl(MethodImplOptions.Synchronized)]
      remove {
        this.FilterChangedHandlers -= value;
      }
    }

    public void Init(SearchFrameTabPage sftp)
    {
      this.sftp = sftp;

      byte[] ab = (byte[]) App.RM.GetObject("SearchTypes.csv");
      // The embedded resource bytes go to FileReadOrCreate with a path in the working directory,
      // and its result is what gets parsed.
      ab = Stuff.FileReadOrCreate(Stuff.ConcatPaths(Environment.CurrentDirectory,"SearchTypes.csv"),true,ab);
      IList l = CSV.ParseText(Raw.Buf2String(ab));
      foreach (IList ll in l)
      {
        Stuff.HashTableAdd(htCategoryMimeExpressions,ll[0],ll[1]);
      }
      // The distinct category names, sorted, become the combo box entries.
      ArrayList a = Stuff.Uniqueify(htCategoryMimeExpressions.Keys);
      a.Sort();
      this.comboBoxTypes.Items.Clear();
      this.comboBoxTypes.Items.AddRange((object[])a.ToArray(typeof(object)));
      this.ResetValues();
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing) {
        if (this.components != null) {
          this.components.Dispose();
        }
      }
      base.Dispose(disposing);
    }

    #region Component Designer generated code

    private void InitializeComponent()
    {
      System.Resources.ResourceManager resources
        = new System.Resources.ResourceManager(typeof(Searchbar));
      this.Go = new CalleLix.ZALDETOR.Forms.XButton();
      this.textBoxCriteria = new System.Windows.Forms.TextBox();
      this.labelMin = new System.Windows.Forms.Label();
      this.numericUpDownMin = new System.Windows.Forms.NumericUpDown();
      this.labelMax = new System.Windows.Forms.Label();
      this.numericUpDownMax = new System.Windows.Forms.NumericUpDown();
      this.labelType = new System.Windows.Forms.Label();
      this.comboBoxTypes = new System.Windows.Forms.ComboBox();
      this.panelBasic = new System.Windows.Forms.Panel();
      this.labelFind = new CalleLix.ZALDETOR.Forms.XButton();
      this.buttonAdvanced = new CalleLix.ZALDETOR.Forms.XButton();
      this.panelAdvanced = new System.Windows.Forms.Panel();
      ((System.ComponentModel.ISupportInitialize)(this.Go)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.numericUpDownMin)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.numericUpDownMax)).BeginInit();
      this.panelBasic.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.labelFind)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.buttonAdvanced)).BeginInit();
      this.panelAdvanced.SuspendLayout();
      this.SuspendLayout();
      //
      // Go
      //
      this.Go.BorderEffects = false;
      this.Go.Cursor = System.Windows.Forms.Cursors.Hand;
      this.Go.Dock = System.Windows.Forms.DockStyle.Right;
      this.Go.ForeColor = System.Drawing.SystemColors.ControlText;
      this.Go.Image = ((System.Drawing.Image)(resources.GetObject("Go.Image")));
      this.Go.ImageMissing = new System.Drawing.Size(0, 0);
      this.Go.Location = new System.Drawing.Point(498, 0);
      this.Go.Name = "Go";
      this.Go.PadLeft = 4;
      this.Go.PadRight = 4;
      this.Go.Size = new System.Drawing.Size(48, 24);
      this.Go.TabIndex = 2;
      this.Go.Text = "Go";
      this.Go.ToolTipText = null;
      this.Go.Click += new System.EventHandler(this.buttonSearch_Click);
      //
      // textBoxCriteria
      //
      this.textBoxCriteria.Dock = System.Windows.Forms.DockStyle.Fill;
      this.textBoxCriteria.Location = new System.Drawing.Point(33, 0);
      this.textBoxCriteria.Name = "textBoxCriteria";
      this.textBoxCriteria.Size = new System.Drawing.Size(465, 20);
      this.textBoxCriteria.TabIndex = 1;
      this.textBoxCriteria.Text = "";
      this.textBoxCriteria.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.textBoxCriteria_KeyPress);
      //
      // labelMin
      //
      this.labelMin.AutoSize = true;
      this.labelMin.Location = new System.Drawing.Point(8, 12);
      this.labelMin.Name = "labelMin";
      this.labelMin.Size = new System.Drawing.Size(48, 16);
      this.labelMin.TabIndex = 0;
      this.labelMin.Text = "Min Size";
      //
      // numericUpDownMin
      //
      this.numericUpDownMin.Location = new System.Drawing.Point(56, 8);
      this.numericUpDownMin.Name = "numericUpDownMin";
      this.numericUpDownMin.TabIndex = 1;
      this.numericUpDownMin.ValueChanged += new System.EventHandler(this.numericUpDownMin_ValueChanged);
      //
      // labelMax
      //
      this.labelMax.AutoSize = true;
      this.labelMax.Location = new System.Drawing.Point(184, 12);
      this.labelMax.Name = "labelMax";
      this.labelMax.Size = new System.Drawing.Size(51, 16);
      this.labelMax.TabIndex = 2;
      this.labelMax.Text = "Max Size";
      //
      // numericUpDownMax
      //
      this.numericUpDownMax.Location = new System.Drawing.Point(240, 8);
      this.numericUpDownMax.Name = "numericUpDownMax";
      this.numericUpDownMax.TabIndex = 3;
      this.numericUpDownMax.ValueChanged += new System.EventHandler(this.numericUpDownMax_ValueChanged);
      //
      // labelType
      //
      this.labelType.AutoSize = true;
      this.labelType.Location = new System.Drawing.Point(368, 12);
      this.labelType.Name = "labelType";
      this.labelType.Size = new System.Drawing.Size(51, 16);
      this.labelType.TabIndex = 4;
      this.labelType.Text = "File Type";
      //
      // comboBoxTypes
      //
      this.comboBoxTypes.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
      this.comboBoxTypes.Location = new System.Drawing.Point(424, 8);
      this.comboBoxTypes.Name = "comboBoxTypes";
      this.comboBoxTypes.Size = new System.Drawing.Size(144, 21);
      this.comboBoxTypes.TabIndex = 5;
      //
      // panelBasic
      //
      this.panelBasic.Controls.Add(this.textBoxCriteria);
      this.panelBasic.Controls.Add(this.labelFind);
      this.panelBasic.Controls.Add(this.Go);
      this.panelBasic.Controls.Add(this.buttonAdvanced);
      this.panelBasic.Dock = System.Windows.Forms.DockStyle.Top;
      this.panelBasic.Location = new System.Drawing.Point(0, 0);
      this.panelBasic.Name = "panelBasic";
      this.panelBasic.Size = new System.Drawing.Size(584, 24);
      this.panelBasic.TabIndex = 6;
      //
      // labelFind
      //
      this.labelFind.BorderEffects = false;
      this.labelFind.Cursor = System.Windows.Forms.Cursors.Hand;
      this.labelFind.Dock = System.Windows.Forms.DockStyle.Left;
      this.labelFind.ForeColor = System.Drawing.SystemColors.ControlText;
      this.labelFind.ImageMissing = new System.Drawing.Size(0, 0);
      this.labelFind.Location = new System.Drawing.Point(0, 0);
      this.labelFind.MouseEffects = false;
      this.labelFind.Name = "labelFind";
      this.labelFind.PadLeft = 4;
      this.labelFind.PadRight = 4;
      this.labelFind.Size = new System.Drawing.Size(33, 24);
      this.labelFind.TabIndex = 7;
      this.labelFind.Text = "Find";
      this.labelFind.ToolTipText = null;
      //
      // buttonAdvanced
      //
      this.buttonAdvanced.BorderEffects = false;
      this.buttonAdvanced.Cursor = System.Windows.Forms.Cursors.Hand;
      this.buttonAdvanced.Dock = System.Windows.Forms.DockStyle.Right;
      this.buttonAdvanced.ForeColor = System.Drawing.SystemColors.ControlText;
      this.buttonAdvanced.ImageMissing = new System.Drawing.Size(0, 0);
      this.buttonAdvanced.Location = new System.Drawing.Point(546, 0);
      this.buttonAdvanced.Name = "buttonAdvanced";
      this.buttonAdvanced.PadRight = 4;
      this.buttonAdvanced.Size = new System.Drawing.Size(38, 24);
      this.buttonAdvanced.TabIndex = 6;
      this.buttonAdvanced.Text = "Adv...";
      this.buttonAdvanced.ToolTipText = null;
      this.buttonAdvanced.Click += new EventHandler(xButtonAdvanced_Click);
      //
      // panelAdvanced
      //
      this.panelAdvanced.Controls.Add(this.labelMax);
      this.panelAdvanced.Controls.Add(this.labelMin);
      this.panelAdvanced.Controls.Add(this.numericUpDownMin);
      this.panelAdvanced.Controls.Add(this.labelType);
      this.panelAdvanced.Controls.Add(this.comboBoxTypes);
      this.panelAdvanced.Controls.Add(this.numericUpDownMax);
      this.panelAdvanced.Dock = System.Windows.Forms.DockStyle.Top;
      this.panelAdvanced.Location = new System.Drawing.Point(0, 24);
      this.panelAdvanced.Name = "panelAdvanced";
      this.panelAdvanced.Size = new System.Drawing.Size(584, 32);
      this.panelAdvanced.TabIndex = 7;
      this.panelAdvanced.VisibleChanged += new EventHandler(Reposition);
      //
      // Searchbar
      //
      this.Controls.Add(this.panelAdvanced);
      this.Controls.Add(this.panelBasic);
      this.Name = "Searchbar";
      this.Size = new System.Drawing.Size(584, 320);
      this.DockChanged += new System.EventHandler(this.Reposition);
      this.Resize += new System.EventHandler(this.Reposition);
      this.Load += new System.EventHandler(this.Searchbar_Load);
      this.ParentChanged += new EventHandler(Searchbar_ParentChanged);
      ((System.ComponentModel.ISupportInitialize)(this.Go)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.numericUpDownMin)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.numericUpDownMax)).EndInit();
      this.panelBasic.ResumeLayout(false);
      ((System.ComponentModel.ISupportInitialize)(this.labelFind)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.buttonAdvanced)).EndInit();
      this.panelAdvanced.ResumeLayout(false);
      this.ResumeLayout(false);

    }
    #endregion

    private void buttonSearch_Click(object sender, System.EventArgs e)
    {
      if (this.AdvancedMode)
      {
        // Sends the text, both bounds, the expression for the chosen category (null if the name is
        // not in the table) and the category name itself.
        if (this.sftp.Search(this.textBoxCriteria.Text, (long)this.numericUpDownMin.Value, (long)this.numericUpDownMax.Value, (string)Stuff.DictionaryFind(this.htCategoryMimeExpressions, this.comboBoxTypes.Text, null), this.comboBoxTypes.Text))
        {
          this.ResetValues();
        }
      } else if (this.sftp.Search(this.textBoxCriteria.Text)) {
        this.ResetValues();
      }
    }

    private void ResetValues()
    {
      this.textBoxCriteria.Text = "";
      // Min is set to 0 before Max is raised, so the ValueChanged clamps never push one bound past
      // the other.
      this.numericUpDownMin.Value = 0;
      this.numericUpDownMax.Value = long.MaxValue;
      this.comboBoxTypes.SelectedIndex = -1;
      this.comboBoxTypes.SelectedIndex = 0;
      // Clicking the button hides the advanced panel, so every reset ends in basic mode.
      if (this.AdvancedMode)
      {
        this.buttonAdvanced.PerformClick();
      }
    }

    private void textBoxCriteria_KeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e)
    {
      // Enter runs the same search as the Go button, and Handled keeps the key from being
      // processed further.
      if ('\r' == e.KeyChar)
      {
        this.buttonSearch_Click(sender, e);
        e.Handled = true;
      }
    }

    private void Reposition(object sender, EventArgs e)
    {
      if ((panelBasic == null) && (panelAdvanced == null)) {
        return;
      }

      // Shadows the field on purpose so that the change test below compares old and new. With the
      // basic panel (24 high) alone this is 24; with the advanced panel (32) below it, it is 56.
      // Measured from the basic panel's top, so the centering offset below does not feed back.
      int idealHeight = (this.panelAdvanced.Visible ? panelAdvanced.Bottom : panelBasic.Bottom) - panelBasic.Top;

      // When filling or docked to a side, both panels are undocked and centered. For example, a
      // height of 320 and an ideal height of 56 put the basic panel's top at 132; the advanced
      // panel is as wide as the combo box's right edge (424 + 144 = 568).
      if ((Dock == DockStyle.Fill) || (Dock == DockStyle.Left) || (Dock == DockStyle.Right)) {
        panelBasic.Dock = panelAdvanced.Dock = DockStyle.None;
        panelBasic.Width = this.Width;
        panelBasic.Top = Math.Max(0, (Height - idealHeight) / 2);
        panelAdvanced.Top = panelBasic.Bottom;
        panelAdvanced.Width = comboBoxTypes.Right;
        panelAdvanced.Left = (Width - panelAdvanced.Width) / 2;
        panelBasic.Left = (Width - panelBasic.Width) / 2;
      } else {
        // When docked top, bottom or not at all, the control itself shrinks or grows to the ideal
        // height.
        if (Height != idealHeight) {
          Height = idealHeight;
        }
      }

      // Listeners hear only real changes, not every resize.
      if (this.idealHeight != idealHeight) {
        this.idealHeight = idealHeight;
        if (IdealHeightChangedHandlers != null) {
          IdealHeightChangedHandlers(this, EventArgs.Empty);
        }
      }
    }

    public int IdealHeight
    {
      get
      {
        return idealHeight;
      }
    }

    private EventHandler IdealHeightChangedHandlers;
    public event EventHandler IdealHeightChanged
    {
      [MethodImpl(MethodImplOptions.Synchronized)]
      add
      {
        this.IdealHeightChangedHandlers += value;
      }
      [MethodImpl(MethodImplOptions.Synchronized)]
      remove
      {
        this.IdealHeightChangedHandlers -= value;
      }
    }

    private void Searchbar_ParentChanged(object sender, EventArgs e)
    {
      if (Parent != null) {
        // Each non-null new parent gets its size changes routed to Reposition.
        Parent.SizeChanged += new EventHandler(Reposition);
      }
    }

    private bool AdvancedMode {
      get {
        return panelAdvanced.Visible;
      }
    }

    private void xButtonAdvanced_Click(object sender, EventArgs e)
    {
      this.panelAdvanced.Visible = !this.panelAdvanced.Visible;
      // The caption names the mode the next click switches to.
      this.buttonAdvanced.Text = AdvancedMode ? "Basic..." : "Adv...";
    }

    private void numericUpDownMin_ValueChanged(object sender, EventArgs e)
    {
      // Keeps min at or below max: with max 100, typing 150 into min sets it back to 100.
      this.numericUpDownMin.Value = Math.Min(this.numericUpDownMin.Value, this.numericUpDownMax.Value);
    }

    private void numericUpDownMax_ValueChanged(object sender, EventArgs e)
    {
      this.numericUpDownMax.Value = Math.Max(this.numericUpDownMax.Value, this.numericUpDownMin.Value);
    }

    private void Searchbar_Load(object sender, System.EventArgs e)
    {
      // The first click toggles; if that showed the panel, a second click hides it, so loading
      // always ends in basic mode before the first layout pass.
      this.buttonAdvanced.PerformClick();
      if (AdvancedMode) {
        this.buttonAdvanced.PerformClick();
      }
      Reposition(this, EventArgs.Empty);
    }
  }
}
