/*
 * Signature for producing a bitmap of a target at a given size and bit depth.
 */
using System.Drawing;

namespace Sysalio.SitePreview.Shell
{
	public delegate Bitmap ExtractImageDelegate(string target, Size size, uint bppDepth);
}
