/*
 * Reports whether the application is drawn with visual styles by asking uxtheme.dll once and
 * caching the answer in a three-state field that later calls read.
 */
using System;
using Microsoft.ApplicationBlocks.ExceptionManagement;
using System.Runtime.InteropServices;

namespace CalleLix.ZALDETOR.Forms
{
	public sealed class UxTheme
	{
		static Ternary IsAppThemed_p = Ternary.Invalid;
		[DllImport("uxtheme.dll", EntryPoint = "IsAppThemed")]
		private extern static bool UxIsAppThemed();
		private UxTheme()
		{
		}
		public static bool IsAppThemed
		{
			get
			{
				if (Ternary.Invalid==IsAppThemed_p)
				{
					// Cached as False before the call, so a missing DLL or a throwing call still
					// leaves a settled answer and the DLL is never asked again.
					IsAppThemed_p = Ternary.False;
					try
					{
						IsAppThemed_p = UxIsAppThemed()?Ternary.True:Ternary.False;
					}
					catch (System.DllNotFoundException) {}
					catch (Exception e)
					{
						ExceptionManager.Publish(e);
					}
				}
				return Ternary.True==IsAppThemed_p;
			}
		}
	}
}
