/*
 * Shows each cell's value as plain text, measured and drawn through ImageString with no image,
 * using NullText for a null value. One ImageString field is reused with only its text overwritten
 * per call; because it is a struct, passing it to Paint boxes a copy.
 */
using System.Drawing;
using System.Windows.Forms;
using static CalleLix.ZALDETOR.Forms.Win32;
using CalleLix.ZALDETOR;
using Microsoft.ApplicationBlocks.ExceptionManagement;
namespace CalleLix.ZALDETOR.Forms
{
  public class DataGridStringColumn : DataGridOwnerDrawColumn
  {
    public DataGridStringColumn() : base(null, 0, 0, 0, null) { }
    DataGridOwnerDrawColumn.ImageString imgstr = new DataGridOwnerDrawColumn.ImageString();

    protected override System.Drawing.Size GetPreferredSize(Graphics g, object Value)
    {
      imgstr.val = (null == Value ? NullText : Value.ToString());
      return imgstr.GetPreferredSize(this, g);
    }

    protected override void Paint(Graphics g, Rectangle Bounds, CurrencyManager Source, int RowNum, Brush BackBrush, Brush ForeBrush, bool AlignToRight)
    {
      object val = this.GetColumnValueAtRow(Source, RowNum);
      imgstr.val = (null == val ? NullText : val.ToString());
      ImageString.Paint(this, g, Bounds, (object)imgstr, UserData, BackBrush, ForeBrush, AlignToRight);
    }
  }
}
