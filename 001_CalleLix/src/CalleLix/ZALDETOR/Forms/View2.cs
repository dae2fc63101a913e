/*
 * Each member takes its value from the matching WinForms View member, so values cast directly
 * between the two enums.
 */
namespace CalleLix.ZALDETOR.Forms
{
	public enum View2
	{
		LargeIcon= System.Windows.Forms.View.LargeIcon,
		Details = System.Windows.Forms.View.Details,
		SmallIcon = System.Windows.Forms.View.SmallIcon,
		List = System.Windows.Forms.View.List,
		Tile = System.Windows.Forms.View.Tile
	}
}
