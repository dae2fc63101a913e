/*
 * Edits one numeric condition as a row: a name label, an operator drop-down, and one or two number
 * boxes. Op turns the drop-down's position into an Operator value, and each selection change
 * re-reads Op to show the second box and the "and" label only for Between and to disable both
 * boxes while the condition is not used.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using CalleLix.ZALDETOR.Forms;
using Microsoft.ApplicationBlocks.ExceptionManagement;

namespace CalleLix.Swapper.Swapper
{
	/// <summary>
	/// Summary description for NumericQuery.
	/// </summary>
	public class NumericQuery : ControlBar
	{
    public Label labelName;
    public ComboBox listBoxOp;
    public NumericUpDown numericUpDown1;
    public NumericUpDown numericUpDown2;
    private Label labelAnd;

    private System.ComponentModel.Container components = null;

    /// <summary>
    /// The declaration order here is not the drop-down's order, so Op translates by index instead
    /// of casting.
    /// </summary>
    public enum Operator
    {
      notused,
      gt,
      lt,
      eq,
      between,
    }

    public Operator Op
    {
      get
      {
        Operator op = Operator.notused;
        // Example: index 2 ("Less Than") gives lt and index 1 ("Equals") gives eq; index -1
        // (nothing selected) or any other index gives notused.
        switch (listBoxOp.SelectedIndex)
        {
          case 0: op = Operator.notused; break;
          case 1: op = Operator.eq; break;
          case 2: op = Operator.lt; break;
          case 3: op = Operator.gt; break;
          case 4: op = Operator.between; break;
        }
        return op;
      }
    }

    public NumericQuery() : base()
    {
      InitializeComponent();
      this.Dock = DockStyle.None;
      // Hidden here as well, so the row starts in the single-value layout whatever the designer
      // set.
      numericUpDown2.Visible = false;
      labelAnd.Visible = false;
      listBoxOp.SelectedIndex = 0;
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing && components != null)
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    #region Component Designer generated code
    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      labelName = new Label();
      listBoxOp = new ComboBox();
      numericUpDown1 = new NumericUpDown();
      numericUpDown2 = new NumericUpDown();
      labelAnd = new Label();
      ((ISupportInitialize)(numericUpDown1)).BeginInit();
      ((ISupportInitialize)(numericUpDown2)).BeginInit();
      SuspendLayout();
      // 
      // labelName
      // 
      labelName.AutoSize = true;
      labelName.Location = new Point(16, 24);
      labelName.Name = "labelName";
      labelName.Size = new Size(34, 13);
      labelName.TabIndex = 0;
      labelName.Text = "Name";
      // 
      // listBoxOp
      // 
      listBoxOp.Items.AddRange(new Object[] {
                                              "Not Used",
                                              "Equals",
                                              "Less Than",
                                              "Greater Than",
                                              "Between"});
      listBoxOp.Location = new Point(80, 24);
      listBoxOp.Name = "listBoxOp";
      listBoxOp.Size = new Size(100, 17);
      listBoxOp.TabIndex = 1;
      listBoxOp.SelectedValueChanged += new EventHandler(listBoxOp_SelectedValueChanged);
      listBoxOp.DropDownStyle = ComboBoxStyle.DropDownList;
      // 
      // numericUpDown1
      // 
      numericUpDown1.Location = new Point(176, 24);
      numericUpDown1.Name = "numericUpDown1";
      numericUpDown1.Size = new Size(80, 24);
      numericUpDown1.TabIndex = 2;
      // 
      // numericUpDown2
      // 
      numericUpDown2.Location = new Point(320, 24);
      numericUpDown2.Name = "numericUpDown2";
      numericUpDown2.Size = new Size(80, 24);
      numericUpDown2.TabIndex = 3;
      // 
      // labelAnd
      // 
      labelAnd.AutoSize = true;
      labelAnd.Location = new Point(272, 32);
      labelAnd.Name = "labelAnd";
      labelAnd.Size = new Size(23, 13);
      labelAnd.TabIndex = 4;
      labelAnd.Text = "and";
      // 
      // NumericQuery
      // 
      Controls.AddRange(new Control[] {
                                       this.labelName,
                                       this.listBoxOp,
                                       this.numericUpDown1,
                                       this.labelAnd,
                                       this.numericUpDown2});
      Name = "NumericQuery";
      Size = new Size(416, 144);
      ((ISupportInitialize)(numericUpDown1)).EndInit();
      ((ISupportInitialize)(numericUpDown2)).EndInit();
      ResumeLayout(false);

    }
    #endregion

    private void listBoxOp_SelectedValueChanged(object sender, EventArgs e)
    {
      var op = Op;
      // numericUpDown2 and labelAnd are shown together, and only for between.
      numericUpDown2.Visible = labelAnd.Visible = (op == Operator.between);
      var visible = (op != Operator.notused);
      // Every operator except notused enables both boxes; numericUpDown2 stays hidden unless the
      // operator is between.
      numericUpDown1.Enabled = numericUpDown2.Enabled = visible;
    }
	}
}
