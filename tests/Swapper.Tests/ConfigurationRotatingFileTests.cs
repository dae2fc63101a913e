using System;
using System.Collections;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using CalleLix.ZALDETOR;
using Xunit;

namespace Swapper.Tests
{
	/// <summary>
	/// Settings saved and loaded through 001 Configuration and VarInfo, bound the way
	/// ServentManager binds them: an options layout of var elements and an environment
	/// dictionary holding "core".
	/// </summary>
	public class ConfigurationTests
	{
		public class Core
		{
			public int PortDesired = 6346;
			public string FriendlyName = "swapper";
		}

		private const string Layout =
			"<options><tabcontrol><tabpage name=\"Network\">"
			+ "<var varname=\"core.PortDesired\"/><var varname=\"core.FriendlyName\"/>"
			+ "</tabpage></tabcontrol></options>";

		private static Configuration Create(Core core)
		{
			IDictionary environment = new ListDictionary();
			environment.Add("core", core);
			return new Configuration(null, Layout, environment);
		}

		private static Stream StreamOf(string s)
		{
			return new MemoryStream(Encoding.UTF8.GetBytes(s));
		}

		[Fact]
		public void LoadSetsTheBoundVariableFromItsText()
		{
			Core core = new Core();
			Create(core).Load(StreamOf("<settings><var varname=\"core.PortDesired\">7002</var></settings>"));
			Assert.Equal(7002, core.PortDesired);
			Assert.Equal("swapper", core.FriendlyName);
		}

		[Fact]
		public void SavedChangeComesBackOnLoadAndUnchangedDefaultsAreNotWritten()
		{
			Core core = new Core();
			Configuration config = Create(core);
			config.Load(StreamOf("<settings/>"));
			core.PortDesired = 7001;
			MemoryStream saved = new MemoryStream();
			config.Save(saved);
			string xml = Encoding.UTF8.GetString(saved.ToArray());
			Assert.Contains("varname=\"core.PortDesired\"", xml);
			Assert.DoesNotContain("core.FriendlyName", xml);

			Core core2 = new Core();
			Create(core2).Load(new MemoryStream(saved.ToArray()));
			Assert.Equal(7001, core2.PortDesired);
		}
	}

	/// <summary>
	/// Rotation of 001 RotatingFile: a file past maxlength is closed and the next write goes to
	/// the next number; the oldest numbers are deleted so only the newest few remain.
	/// </summary>
	public class RotatingFileTests
	{
		[Fact]
		public void FullFilesRollOverAndOldestAreDeleted()
		{
			string dir = Path.Combine(Path.GetTempPath(), "rotating_" + Guid.NewGuid().ToString("N"));
			const int maxlength = 100, maxfiles = 3;
			string line = new string('x', 59) + "\n";
			try
			{
				RotatingFile rf = new RotatingFile(Path.Combine(dir, "errors_{0}.txt"), maxlength, maxfiles);
				for (int i = 0; i < 20; i++)
				{
					rf.Append(i == 19 ? "last" + line.Substring(4) : line);
				}
				rf.Close();

				string[] files = Directory.GetFiles(dir);
				Assert.InRange(files.Length, 2, maxfiles + 1);
				Assert.False(File.Exists(Path.Combine(dir, "errors_0.txt")));
				foreach (string f in files)
				{
					Assert.InRange(new FileInfo(f).Length, 1, maxlength + line.Length);
				}
				// Two 60-byte writes fill a file, so 20 writes end in errors_9.
				Assert.EndsWith("last" + line.Substring(4), File.ReadAllText(Path.Combine(dir, "errors_9.txt")));
			}
			finally
			{
				if (Directory.Exists(dir)) Directory.Delete(dir, true);
			}
		}
	}
}
