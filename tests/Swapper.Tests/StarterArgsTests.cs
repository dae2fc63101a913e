using System;
using System.Collections;
using System.Linq;
using CalleLix.ZALDETOR;
using Xunit;

namespace Swapper.Tests
{
	/// <summary>
	/// Command-line parsing of 001 Starter.ProcessArgs (Stuff.GetParsedCommandLineArgs). 004
	/// Starter looks for the key "/m" to show the invisible splash.
	/// </summary>
	public class StarterArgsTests
	{
		private sealed class ProbeStarter : Starter
		{
			public ProbeStarter()
			{
				// Starter's handlers would show a dialog and kill the test process on an unhandled
				// exception.
				AppDomain.CurrentDomain.UnhandledException -= UEEH;
				System.Windows.Forms.Application.ThreadException -= AUTE;
			}

			protected override void RunApp()
			{
			}

			public void Process()
			{
				ProcessArgs();
			}
		}

		[Fact]
		public void EachArgumentAfterTheProgramIsOneEntryAndSwitchesSplitAtTheirSeparator()
		{
			DictionaryEntry[] parsed = Stuff.GetParsedCommandLineArgs(new string[] { "Swapper.exe", "/m", "/port:6347", "song.mp3" });
			Assert.Equal(new object[] { "/m", "/port", "song.mp3" }, parsed.Select(de => de.Key));
			Assert.Equal(new object[] { "", "6347", "" }, parsed.Select(de => de.Value));

			ProbeStarter s = new ProbeStarter();
			s.Process();
			Assert.Equal(Environment.GetCommandLineArgs().Length - 1, s.ParsedCommandLineArgs.Length);
		}
	}
}
