using System;
using CalleLix.ZALDETOR.Forms;
using Xunit;

namespace Swapper.Tests
{
	/// <summary>
	/// 004 Starter's splash: "/m" on the command line, as Starter.ProcessArgs keys it, gives the
	/// invisible splash; without it the program's own splash shows.
	/// </summary>
	public class StarterArgsTests
	{
		[Fact]
		public void SlashMGivesTheInvisibleSplash()
		{
			Assert.Equal(typeof(Splash.InvisibleSplash).FullName, AppInDomain.Create<AppInDomain>().Splash("/m"));
			Assert.Equal(typeof(CalleLix.Swapper.Swapper.Splash).FullName, AppInDomain.Create<AppInDomain>().Splash());
		}
	}
}
