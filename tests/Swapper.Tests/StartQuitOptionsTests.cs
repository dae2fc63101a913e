using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using CalleLix.ZALDETOR.Forms;
using CalleLix.Swapper.Swapper;
using Xunit;

namespace Swapper.Tests
{
	/// <summary>
	/// The program's App in an application domain of its own: App is a singleton holding its core,
	/// so each test that starts and quits one gets a new domain. The App is started as Starter
	/// leaves things (the data folder as current directory, AppKey set) and shown, which runs the
	/// core; the calling thread is its GUI thread, so callers pump it while they wait. The screen
	/// and library tests' Apps are made and started through it too.
	/// </summary>
	public class AppInDomain : MarshalByRefObject
	{
		protected App app;

		/// <summary>
		/// A new domain whose entry assembly is Swapper.exe, as in the program (the starter's
		/// fatal-error report names it): its Main is run on a thread that already has a name, so
		/// it stops at its first line, naming the thread, before anything starts. Answers a T made
		/// in that domain.
		/// </summary>
		public static T Create<T>() where T : MarshalByRefObject
		{
			AppDomainSetup setup = new AppDomainSetup();
			setup.ApplicationBase = AppDomain.CurrentDomain.BaseDirectory;
			setup.ConfigurationFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
			AppDomain d = AppDomain.CreateDomain(typeof(T).Name + " " + Guid.NewGuid().ToString("N"), null, setup);
			Exception stop = null;
			Thread t = new Thread(delegate()
			{
				try
				{
					d.ExecuteAssembly(Path.Combine(setup.ApplicationBase, "Swapper.exe"));
				}
				catch (Exception e)
				{
					stop = e;
				}
			});
			t.Name = "named";
			t.Start();
			t.Join();
			Assert.IsType<InvalidOperationException>(stop);
			return (T)d.CreateInstanceAndUnwrap(typeof(T).Assembly.FullName, typeof(T).FullName);
		}

		public virtual void Start(string dataFolder)
		{
			Environment.CurrentDirectory = dataFolder;
			CalleLix.Swapper.Swapper.Starter.Instance.AppKey = "Swapper";
			app = App.Instance;
			app.Show();
			Stopwatch sw = Stopwatch.StartNew();
			while (null == app.ActivePage && sw.ElapsedMilliseconds < 30000)
			{
				Pump();
			}
			Assert.NotNull(app.ActivePage);
		}

		public void Pump()
		{
			Application.DoEvents();
			Thread.Sleep(20);
		}

		public int PortDesired
		{
			get { return app.serventManager.PortDesired; }
		}

		public void Connect(int port)
		{
			app.serventGnutella.Connect("127.0.0.1", port);
		}

		/// <summary>Whether a connection has come through its handshake, so a Bye goes out on it.</summary>
		public bool Active()
		{
			return app.serventManager.GetConnections(null).Cast<CalleLix.Swapper.P2PStack.Connection>().Any(c => c.ActiveConnection);
		}

		/// <summary>
		/// The item of a page's context menu that opens a text dialog: the user types the text and
		/// presses OK. Answers whether the dialog opened.
		/// </summary>
		protected static bool TypeIntoDialogOf(Control page, string item, string text)
		{
			bool opened = false;
			using (System.Windows.Forms.Timer user = new System.Windows.Forms.Timer())
			{
				user.Interval = 100;
				user.Tick += delegate
				{
					SimpleTextboxDialog ask = Application.OpenForms.OfType<SimpleTextboxDialog>().FirstOrDefault();
					if (null == ask) return;
					user.Stop();
					opened = true;
					ask.textBox.Text = text;
					((Button)ask.Controls.Find("buttonOk", true).Single()).PerformClick();
				};
				user.Start();
				ContextMenu cm = (ContextMenu)page.GetType().GetMethod("CreateContextMenu", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(page, null);
				cm.MenuItems.Cast<MenuItem>().Single(m => item == m.Text).PerformClick();
			}
			return opened;
		}

		/// <summary>"Download URL..." from the Downloads page.</summary>
		public void DownloadUrl(string url)
		{
			app.ActivePage = app.igpDownloads;
			TypeIntoDialogOf(app.PageDownloads, "Download URL...", url);
		}

		/// <summary>What Exit and closing the window run before the process ends.</summary>
		public virtual void Quit()
		{
			app.Quit();
		}

		/// <summary>The splash Starter shows once ProcessArgs has found these switches on the command line.</summary>
		public string Splash(params string[] switches)
		{
			foreach (string key in switches)
			{
				CalleLix.Swapper.Swapper.Starter.Instance.ParsedCommandLineArgsValuesByKey[key] = "";
			}
			return CalleLix.Swapper.Swapper.Starter.Instance.SplashScreen.GetType().FullName;
		}

		/// <summary>
		/// Starts the log in the data folder as the starter does, then runs what the starter runs on
		/// a fatal error before it ends the process (EHWorker: NotifyUserOfFatalError, then Quit,
		/// which kills the process): the user gives an address and says yes, then closes the
		/// thank-you.
		/// </summary>
		public void ReportFatalError(string dataFolder, string crash)
		{
			Environment.CurrentDirectory = dataFolder;
			CalleLix.Swapper.Swapper.Starter starter = CalleLix.Swapper.Swapper.Starter.Instance;
			typeof(CalleLix.ZALDETOR.Starter).GetMethod("SetupLog", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(starter, null);
			using (System.Windows.Forms.Timer user = new System.Windows.Forms.Timer())
			{
				user.Interval = 100;
				user.Tick += delegate
				{
					foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
					{
						SimpleTextboxDialog ask = f as SimpleTextboxDialog;
						if (null != ask)
						{
							ask.textBox.Text = "tester@localhost";
							((Button)ask.Controls.Find("buttonOk", true).Single()).PerformClick();
						}
						else if ("Upload Errors Complete" == f.Text)
						{
							f.Close();
						}
					}
				};
				user.Start();
				typeof(CalleLix.Swapper.Swapper.Starter).GetMethod("NotifyUserOfFatalError", BindingFlags.NonPublic | BindingFlags.Instance)
					.Invoke(starter, new object[] { new InvalidOperationException(crash), "test" });
			}
		}

		/// <summary>
		/// Opens Options from the menu, types the values into the controls of the named settings
		/// and presses OK.
		/// </summary>
		public void Options(string[] varnames, string[] values)
		{
			System.Windows.Forms.Timer typist = new System.Windows.Forms.Timer();
			typist.Interval = 100;
			typist.Tick += delegate
			{
				Form f = Application.OpenForms.Cast<Form>().FirstOrDefault(o => "Options" == o.Text);
				if (null == f) return;
				typist.Stop();
				for (int i = 0; i < varnames.Length; i++)
				{
					f.Controls.Find(varnames[i], true).Single().Text = values[i];
				}
				f.AcceptButton.PerformClick();
			};
			typist.Start();
			typeof(App).GetMethod("menuItemOptions_Click", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(app, new object[] { app, EventArgs.Empty });
			typist.Dispose();
		}
	}

	/// <summary>
	/// Start, quit, crash report and options, each from the program's own start or
	/// its own classes. A started program gets a data folder of its own and a free port written
	/// into its core settings, the way a second copy is set up.
	/// </summary>
	[Collection("App current folder")]
	public class StartQuitOptionsTests
	{
		internal static string NewDataHome()
		{
			return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "swapper-home-" + Guid.NewGuid().ToString("N"))).FullName;
		}

		internal static int FreePort()
		{
			TcpListener l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			int port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return port;
		}

		/// <summary>
		/// The data folder of a copy with the given port (0 leaves the core's port unset), no tip
		/// of the day at start, appVars among the program's own settings and coreVars among the
		/// core's. Connect Automatically is off and the multicast group is a free port of this
		/// machine, so the core sends nothing to the code's multicast group or caches.
		/// </summary>
		internal static string NewDataFolder(string home, int port, string appVars = "", string coreVars = "")
		{
			string data = Path.Combine(home, "Swapper");
			Directory.CreateDirectory(Path.Combine(data, "Storage", "P2PStack"));
			File.WriteAllText(Path.Combine(data, "settings.xml"),
				"<settings><var varname=\"CalleLix.Swapper.Swapper.TipOfTheDay.ShowOnStartup\">False</var>" + appVars + "</settings>");
			File.WriteAllText(Path.Combine(data, "Storage", "P2PStack", "settings.xml"),
				"<settings><var varname=\"core.AutoConnect\">False</var>"
				+ "<var varname=\"CalleLix.Swapper.P2PStack.ServentGnutella.Vs.MulticastGnutellaEndPoints\">127.0.0.1:" + FreePort() + "</var>"
				+ (0 != port ? "<var varname=\"core.PortDesired\">" + port + "</var>" : "") + coreVars + "</settings>");
			return data;
		}

		/// <summary>Swapper.exe started under Mono as a user starts it, with its own data folder.</summary>
		internal static Process StartProgram(string home)
		{
			ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Swapper.exe") + "\" /m");
			psi.UseShellExecute = false;
			psi.EnvironmentVariables["XDG_DATA_HOME"] = home;
			return Process.Start(psi);
		}

		internal static string Http(int port, string path)
		{
			using (TcpClient c = new TcpClient())
			{
				c.Connect(IPAddress.Loopback, port);
				c.ReceiveTimeout = 10000;
				byte[] request = Encoding.ASCII.GetBytes("GET " + path + " HTTP/1.0\r\nAccept: text/html\r\n\r\n");
				c.GetStream().Write(request, 0, request.Length);
				MemoryStream response = new MemoryStream();
				c.GetStream().CopyTo(response);
				return Encoding.UTF8.GetString(response.ToArray());
			}
		}

		private static string ReadShared(string path)
		{
			using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			using (StreamReader r = new StreamReader(fs))
			{
				return r.ReadToEnd();
			}
		}

		[Fact]
		public void StartListensOnTheConfiguredPortIndexesTheSharedFolderAndLogsInTheDataFolder()
		{
			string home = NewDataHome();
			int port = FreePort();
			string data = NewDataFolder(home, port);
			Directory.CreateDirectory(Path.Combine(data, "Transfers", "Datafiles"));
			File.WriteAllText(Path.Combine(data, "Transfers", "Datafiles", "shared at start.txt"), "in the shared folder before the start");

			using (Process p = StartProgram(home))
			{
				try
				{
					string listing = "";
					Stopwatch sw = Stopwatch.StartNew();
					while (!listing.Contains(">shared at start.txt</a>") && sw.ElapsedMilliseconds < 90000 && !p.HasExited)
					{
						Thread.Sleep(500);
						try
						{
							string form = Http(port, "/");
							string session = Regex.Match(form, "name=\"SessionId\" value=\"(-?\\d+)\"").Groups[1].Value;
							listing = Http(port, "/?Agree=1&SessionId=" + session);
						}
						catch (IOException)
						{
						}
						catch (SocketException)
						{
						}
					}
					Assert.Contains(">shared at start.txt</a>", listing);
					// One copy runs per data folder: a second start on it ends.
					using (Process second = StartProgram(home))
					{
						bool ended = second.WaitForExit(30000);
						if (!ended) second.Kill();
						Assert.True(ended, "a second start on the same data folder does not end");
					}
					// The log is written by a background tracer, a little behind.
					string log = "";
					sw.Restart();
					while (!log.Contains("Currently accepting connections on port " + port) && sw.ElapsedMilliseconds < 10000)
					{
						Thread.Sleep(300);
						log = ReadShared(Path.Combine(data, "Logs", "Errors", "errors_0.txt"));
					}
					Assert.Contains("Currently accepting connections on port " + port, log);
					// The multicast group of the settings is joined, not the code's own.
					Assert.Contains("multicast group 127.0.0.1:", log);
					Assert.DoesNotContain("234.21.81.1", log);
				}
				finally
				{
					if (!p.HasExited) p.Kill();
				}
			}
		}

		[Fact]
		public void QuitSavesSettingsAndTransfersAndSaysByeToPeers()
		{
			string saved = Environment.CurrentDirectory;
			string data = NewDataFolder(NewDataHome(), FreePort());
			TcpListener peer = new TcpListener(IPAddress.Loopback, 0);
			peer.Start();
			AppInDomain app = AppInDomain.Create<AppInDomain>();
			try
			{
				app.Start(data);
				app.Connect(((IPEndPoint)peer.LocalEndpoint).Port);
				Stopwatch sw = Stopwatch.StartNew();
				while (!peer.Pending() && sw.ElapsedMilliseconds < 20000) app.Pump();
				using (Socket s = peer.AcceptSocket())
				{
					Assert.StartsWith("GNUTELLA CONNECT/0.6", ReadHead(s, app));
					s.Send(Encoding.ASCII.GetBytes("GNUTELLA/0.6 200 OK\r\nUser-Agent: QuitTest/1.0\r\nX-Ultrapeer: True\r\n\r\n"));
					Assert.StartsWith("GNUTELLA/0.6 200", ReadHead(s, app));
					while (!app.Active() && sw.ElapsedMilliseconds < 40000) app.Pump();

					app.Quit();

					// Descriptors follow: a 23-byte header (payload type at 16, length at 19) and
					// the payload. A Bye (type 2) carries the code 200, App Exit.
					MemoryStream m = new MemoryStream();
					byte[] buf = new byte[4096];
					int n;
					s.ReceiveTimeout = 20000;
					while (0 < (n = s.Receive(buf))) m.Write(buf, 0, n);
					byte[] d = m.ToArray();
					int bye = -1;
					for (int i = 0; i + 23 <= d.Length; i += 23 + BitConverter.ToInt32(d, i + 19))
					{
						if (2 == d[i + 16]) bye = i + 23;
					}
					Assert.True(bye >= 0, "no Bye before the connection closed");
					Assert.Equal(200, BitConverter.ToUInt16(d, bye));
				}
				Assert.Contains("core.ServentId", File.ReadAllText(Path.Combine(data, "Storage", "P2PStack", "settings.xml")));
				Assert.True(File.Exists(Path.Combine(data, "Transfers", "Tinfos", "data.tdb")), "transfers not saved");
				Assert.Contains("TipOfTheDay.ShowOnStartup\">False", File.ReadAllText(Path.Combine(data, "settings.xml")));
			}
			finally
			{
				peer.Stop();
				Environment.CurrentDirectory = saved;
			}
		}

		/// <summary>A handshake's lines up to the blank line, pumping the App's GUI meanwhile.</summary>
		private static string ReadHead(Socket s, AppInDomain app)
		{
			StringBuilder sb = new StringBuilder();
			byte[] one = new byte[1];
			Stopwatch sw = Stopwatch.StartNew();
			while (!sb.ToString().EndsWith("\r\n\r\n") && sw.ElapsedMilliseconds < 20000)
			{
				if (!s.Poll(50000, SelectMode.SelectRead))
				{
					app.Pump();
					continue;
				}
				if (0 == s.Receive(one)) break;
				sb.Append((char)one[0]);
			}
			return sb.ToString();
		}

		[Fact]
		public void FatalErrorUploadsTheZippedLogsToTheReportFolderWhenTheUserAgrees()
		{
			string saved = Environment.CurrentDirectory;
			string savedDir = Environment.GetEnvironmentVariable("SWAPPER_CRASHREPORT_DIR");
			string data = NewDataFolder(NewDataHome(), 0);
			string reports = Path.Combine(data, "reports");
			try
			{
				Environment.SetEnvironmentVariable("SWAPPER_CRASHREPORT_DIR", reports);
				AppInDomain.Create<AppInDomain>().ReportFatalError(data, "crash for the report");

				string report = Directory.GetDirectories(reports).Single();
				string message = File.ReadAllText(Path.Combine(report, "message.txt"));
				Assert.Contains("crash for the report", message);
				Assert.Contains("tester@localhost", message);
				using (ZipArchive zip = new ZipArchive(File.OpenRead(Path.Combine(report, "logs.zip"))))
				using (StreamReader r = new StreamReader(zip.Entries.Single(e => "errors_0.txt" == e.Name).Open()))
				{
					Assert.Contains("CRASH INFO", r.ReadToEnd());
				}
			}
			finally
			{
				Environment.SetEnvironmentVariable("SWAPPER_CRASHREPORT_DIR", savedDir);
				Environment.CurrentDirectory = saved;
			}
		}

		[Fact]
		public void OptionsSavesAChangedPortThatTheNextStartListensOnAndIgnoresBadValues()
		{
			string saved = Environment.CurrentDirectory;
			string home = NewDataHome();
			// No port in the core settings yet: the first start's changes must be saved too.
			string data = NewDataFolder(home, 0);
			string coreSettings = Path.Combine(data, "Storage", "P2PStack", "settings.xml");
			int port = FreePort();
			AppInDomain app = AppInDomain.Create<AppInDomain>();
			try
			{
				app.Start(data);
				app.Options(new[] { "core.PortDesired" }, new[] { port.ToString() });
				string portSaved = "<var varname=\"core.PortDesired\">" + port + "</var>";
				Assert.Contains(portSaved, File.ReadAllText(coreSettings));

				// An empty port and an address that is none are refused; nothing else changes.
				app.Options(new[] { "core.PortDesired", "core.AddressByManualConfigurationString" }, new[] { "", "not-an-address" });
				Assert.Equal(port, app.PortDesired);
				Assert.Contains(portSaved, File.ReadAllText(coreSettings));
				Assert.DoesNotContain("not-an-address", File.ReadAllText(coreSettings));
				app.Quit();
			}
			finally
			{
				Environment.CurrentDirectory = saved;
			}

			using (Process p = StartProgram(home))
			{
				try
				{
					string answer = "";
					Stopwatch sw = Stopwatch.StartNew();
					while (!answer.StartsWith("HTTP/1.1 200") && sw.ElapsedMilliseconds < 60000 && !p.HasExited)
					{
						Thread.Sleep(500);
						try
						{
							answer = Http(port, "/");
						}
						catch (IOException)
						{
						}
						catch (SocketException)
						{
						}
					}
					Assert.StartsWith("HTTP/1.1 200", answer);
				}
				finally
				{
					if (!p.HasExited) p.Kill();
				}
			}
		}
	}
}
