/*
 * Flags for group appearance parts; All is 1|2|4 = 7, every bit.
 */
using System;

namespace CalleLix.ZALDETOR.Forms
{
	[Flags]public enum ListViewGroupAppearanceFlags
	{
		None=0,BorderSize=1,BorderColor=2,TextColor=4,All=BorderSize|BorderColor|TextColor
	}
}
