/*
 * Runs the servent stack's debug self-tests, here the route table test, between start and end
 * markers in the debug output.
 */
using System.Xml.XPath;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Diagnostics;

using System.Web;

using CalleLix.ZALDETOR;
using static CalleLix.ZALDETOR.WebHelpers;
using CalleLix.ZALDETOR.Crypto;
using CalleLix.ZALDETOR.Forms;
 
namespace CalleLix.Swapper.P2PStack
{
	public sealed class Tests
	{
        #region Construction

        private Tests() { }

        #endregion

        /// <summary>
        /// Marked Conditional on DEBUG, so calls to Test are dropped from builds where DEBUG is not
        /// defined.
        /// </summary>
        [Conditional("DEBUG")]
        static public void Test()
        {	DebugMessages.WriteLine("Servent Tests vvvvvvvvvvvvvvvvvvvvvvvvvvvvvvv");
			RouteTable.Test();
			DebugMessages.WriteLine("Servent Tests ^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^");
		}
	}
}
