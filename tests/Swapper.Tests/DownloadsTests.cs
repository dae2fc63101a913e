using System;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using CalleLix.Swapper.P2PStack;
using CalleLix.Swapper.P2PStack.Interfaces;
using CalleLix.Swapper.Swapper;
using CalleLix.ZALDETOR.Forms;
using Xunit;

namespace Swapper.Tests
{
	/// <summary>
	/// A started App whose user works the Downloads page: "Download URL..." from its context menu,
	/// the popup a finished download brings, and the dialog a source that wants a password brings.
	/// </summary>
	public sealed class DownloadsApp : AppInDomain
	{
		/// <summary>
		/// The bytes of the named file in the completed files folder once it is there (or null
		/// after ms). Meanwhile the downloads watermark's pass runs each second as its thread runs
		/// it, less its count of the process's threads: the test process still holds the threads
		/// of the Apps started before this one, past the 56 at which the pass starts no download.
		/// </summary>
		public byte[] Arrived(string name, int ms)
		{
			string path = Path.Combine(app.serventManager.fs.PathComplete, name);
			MethodInfo todos = typeof(ServentDownloads).GetMethod("FindBestTodos", BindingFlags.NonPublic | BindingFlags.Instance);
			MethodInfo connect = typeof(ServentDownloads).GetMethod("ConnectToDownload", BindingFlags.NonPublic | BindingFlags.Instance);
			Stopwatch sw = Stopwatch.StartNew();
			MostDownloadConnections = 0;
			for (long pass = 0; !File.Exists(path) && sw.ElapsedMilliseconds < ms; Pump())
			{
				MostDownloadConnections = Math.Max(MostDownloadConnections, DownloadConnections());
				if (sw.ElapsedMilliseconds < pass) continue;
				pass = sw.ElapsedMilliseconds + 1000;
				foreach (object todo in (IList)todos.Invoke(app.serventDownloads, new object[] { null }))
				{
					connect.Invoke(app.serventDownloads, new object[] { Field(todo, "t"), Field(todo, "hit"), null });
				}
			}
			return File.Exists(path) ? File.ReadAllBytes(path) : null;
		}

		/// <summary>
		/// What a search result marked for download does with each further source: a HoleFill
		/// download, which joins only a download in progress; whether it joined one.
		/// </summary>
		public bool HoleFill(string url)
		{
			bool created;
			return null != app.serventManager.fs.Download(FileSourceHelpers.Create(new Uri(url)), DownloadAttributes.HoleFill, out created);
		}

		/// <summary>The most download connections the App held at once while Arrived waited.</summary>
		public int MostDownloadConnections;

		/// <summary>The download connections the App holds, as the Connections page lists them.</summary>
		public int DownloadConnections()
		{
			return app.serventManager.GetConnections(typeof(ConnectionDownload)).Count;
		}

		/// <summary>The download connections the App still holds once ms have passed or none is left.</summary>
		public int DownloadConnectionsLeft(int ms)
		{
			Stopwatch sw = Stopwatch.StartNew();
			while (0 < DownloadConnections() && sw.ElapsedMilliseconds < ms) Pump();
			return DownloadConnections();
		}

		private static object Field(object o, string name)
		{
			return o.GetType().GetField(name).GetValue(o);
		}

		/// <summary>
		/// Waits up to ms for the "Download Complete" popup that names the file; answers whether it
		/// showed, whether it was still shown two seconds later, while the user reads it, and
		/// whether its body's whole text then fitted in the label that shows it.
		/// </summary>
		public bool[] CompletionPopup(string name, int ms)
		{
			Func<Label> body = () => Application.OpenForms.OfType<MsnStyleWindow>().Where(f => f.Visible).Select(f => LabelWith(f, name)).FirstOrDefault(l => null != l);
			Stopwatch sw = Stopwatch.StartNew();
			while (null == body() && sw.ElapsedMilliseconds < ms) Pump();
			bool shown = null != body();
			sw.Restart();
			while (sw.ElapsedMilliseconds < 2000) Pump();
			Label l = body();
			return new bool[] { shown, null != l, null != l && l.GetPreferredSize(new Size(l.Width, 0)).Height <= l.Height };
		}

		private static Label LabelWith(Control c, string text)
		{
			return c is Label && c.Text.Contains(text) ? (Label)c : c.Controls.Cast<Control>().Select(s => LabelWith(s, text)).FirstOrDefault(l => null != l);
		}

		/// <summary>
		/// From now on answers the first password dialog, on the thread that shows it, with the user
		/// and password and OK; Asked tells whether it came.
		/// </summary>
		public void AnswerPasswordDialog(string user, string pass)
		{
			System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
			t.Interval = 100;
			t.Tick += delegate
			{
				UserPass ask = Application.OpenForms.OfType<UserPass>().FirstOrDefault(f => f.Visible);
				if (null == ask) return;
				t.Stop();
				asked = true;
				ask.BeginInvoke((MethodInvoker)delegate
				{
					FieldInfo[] fields = typeof(UserPass).GetFields(BindingFlags.NonPublic | BindingFlags.Instance);
					((Control)fields.Single(f => "comboBoxUser" == f.Name).GetValue(ask)).Text = user;
					((Control)fields.Single(f => "textBoxPass" == f.Name).GetValue(ask)).Text = pass;
					((Button)fields.Single(f => "buttonOK" == f.Name).GetValue(ask)).PerformClick();
				});
			};
			t.Start();
		}

		private bool asked;

		public bool Asked
		{
			get { return asked; }
		}
	}

	/// <summary>
	/// An HTTP source on 127.0.0.1 that serves one file for any path, with ranges, each request on a
	/// thread of its own and, given a rate, in 8 KB pieces at about that many bytes a second; given
	/// a user and password it answers 401 with a Basic challenge to requests without them. Told to
	/// stall, it sends the first piece of its first answer and then nothing more on that connection.
	/// </summary>
	internal sealed class HttpSource : IDisposable
	{
		private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		private readonly byte[] file;
		private readonly string token;
		public int Unauthorized;
		public bool Stall;

		private readonly int rate;
		private int stalled;

		public HttpSource(byte[] file, string user, string pass, int rate = 0)
		{
			this.file = file;
			this.rate = rate;
			token = null == user ? null : Convert.ToBase64String(Encoding.ASCII.GetBytes(user + ":" + pass));
			listener.Start();
			Thread t = new Thread(Serve);
			t.IsBackground = true;
			t.Start();
		}

		public int Port
		{
			get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
		}

		private void Serve()
		{
			try
			{
				while (true)
				{
					TcpClient client = listener.AcceptTcpClient();
					new Thread(delegate() { Answer(client); }) { IsBackground = true }.Start();
				}
			}
			catch (Exception)
			{
			}
		}

		private void Answer(TcpClient client)
		{
			try
			{
				using (TcpClient c = client)
				{
					NetworkStream s = c.GetStream();
					StringBuilder head = new StringBuilder();
					while (!head.ToString().EndsWith("\r\n\r\n"))
					{
						int b = s.ReadByte();
						if (b < 0) break;
						head.Append((char)b);
					}
					Match auth = Regex.Match(head.ToString(), @"\r\nAuthorization: *\w+ +(\S+)", RegexOptions.IgnoreCase);
					Match range = Regex.Match(head.ToString(), @"\r\nRange: *bytes=(\d+)-(\d*)", RegexOptions.IgnoreCase);
					byte[] answer;
					if (null != token && (!auth.Success || token != auth.Groups[1].Value))
					{
						Unauthorized++;
						answer = Encoding.ASCII.GetBytes("HTTP/1.1 401 Unauthorized\r\nWWW-Authenticate: Basic realm=\"files\"\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
					}
					else
					{
						int from = range.Success ? int.Parse(range.Groups[1].Value) : 0;
						int to = range.Success && "" != range.Groups[2].Value ? int.Parse(range.Groups[2].Value) : file.Length - 1;
						string h = (range.Success ? "HTTP/1.1 206 Partial Content\r\nContent-Range: bytes " + from + "-" + to + "/" + file.Length + "\r\n" : "HTTP/1.1 200 OK\r\n")
							+ "Content-Type: application/octet-stream\r\nContent-Length: " + (to - from + 1) + "\r\nConnection: close\r\n\r\n";
						answer = Encoding.ASCII.GetBytes(h).Concat(file.Skip(from).Take(to - from + 1)).ToArray();
					}
					for (int at = 0; at < answer.Length; at += 8192)
					{
						s.Write(answer, at, Math.Min(8192, answer.Length - at));
						if (Stall && 0 == Interlocked.Exchange(ref stalled, 1)) Thread.Sleep(60000);
						if (0 < rate) Thread.Sleep(8192 * 1000 / rate);
					}
				}
			}
			catch (Exception)
			{
			}
		}

		public void Dispose()
		{
			listener.Stop();
		}
	}

	/// <summary>
	/// Forwards each connection made to its port on 127.0.0.1 to another port there, and counts
	/// the connections.
	/// </summary>
	internal sealed class Relay : IDisposable
	{
		private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		public int Connections;

		public Relay(int to)
		{
			listener.Start();
			new Thread(delegate()
			{
				try
				{
					while (true)
					{
						TcpClient a = listener.AcceptTcpClient();
						Connections++;
						TcpClient b = new TcpClient("127.0.0.1", to);
						Pipe(a, b);
						Pipe(b, a);
					}
				}
				catch (Exception)
				{
				}
			}) { IsBackground = true }.Start();
		}

		private static void Pipe(TcpClient from, TcpClient to)
		{
			new Thread(delegate()
			{
				try
				{
					from.GetStream().CopyTo(to.GetStream());
				}
				catch (Exception)
				{
				}
				from.Close();
				to.Close();
			}) { IsBackground = true }.Start();
		}

		public int Port
		{
			get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
		}

		public void Dispose()
		{
			listener.Stop();
		}
	}

	/// <summary>Downloads on the Downloads page, each from an HTTP source on 127.0.0.1 or a started copy.</summary>
	[Collection("App current folder")]
	public class DownloadsTests : IClassFixture<DownloadsTests.Started>
	{
		public sealed class Started : IDisposable
		{
			public readonly DownloadsApp App;
			private readonly string saved = Environment.CurrentDirectory;

			public Started()
			{
				App = AppInDomain.Create<DownloadsApp>();
				App.Start(StartQuitOptionsTests.NewDataFolder(StartQuitOptionsTests.NewDataHome(), StartQuitOptionsTests.FreePort()));
			}

			public void Dispose()
			{
				App.Quit();
				Environment.CurrentDirectory = saved;
			}
		}

		private readonly Started started;

		public DownloadsTests(Started started)
		{
			this.started = started;
		}

		private static byte[] Bytes(int seed, int length)
		{
			byte[] b = new byte[length];
			new Random(seed).NextBytes(b);
			return b;
		}

		[Fact]
		public void AFinishedDownloadURLArrivesAndItsPopupStaysForTheUserToRead()
		{
			byte[] file = Bytes(1, 50000);
			using (HttpSource source = new HttpSource(file, null, null))
			{
				started.App.DownloadUrl("http://127.0.0.1:" + source.Port + "/popup.bin");
				Assert.Equal(file, started.App.Arrived("popup.bin", 30000));
				bool[] popup = started.App.CompletionPopup("popup.bin", 5000);
				Assert.True(popup[0], "no Download Complete popup");
				Assert.True(popup[1], "the popup was gone within two seconds");
				Assert.True(popup[2], "the popup's body does not show its whole text");
			}
		}

		[Fact]
		public void DownloadsFromOneSourceHoldNoMoreConnectionsToItThanAllowedAndLeaveNoneBehind()
		{
			byte[] byUrl = Bytes(3, 300000);
			byte[] byMagnet = Bytes(4, 600000);
			string copy = Path.Combine(Path.GetTempPath(), "limit-" + Guid.NewGuid().ToString("N"));
			File.WriteAllBytes(copy, byMagnet);
			using (HttpSource url = new HttpSource(byUrl, null, null, 100000))
			using (HttpSource magnet = new HttpSource(byMagnet, null, null, 100000))
			{
				// By its url the size is unknown, so one range at a time; by a magnet as the program
				// writes one the size is known, so ranges are cut from the start.
				started.App.DownloadUrl("http://127.0.0.1:" + url.Port + "/limit1.bin");
				Assert.Equal(byUrl, started.App.Arrived("limit1.bin", 30000));
				Assert.Equal(0, started.App.DownloadConnectionsLeft(3000));
				started.App.DownloadUrl("magnet:?xt=limit2.bin&urn=" + LibraryTests.Sha1Urn(copy) + "&size=" + byMagnet.Length
					+ "&url=" + Uri.EscapeDataString("http://127.0.0.1:" + magnet.Port + "/limit2.bin"));
				Assert.Equal(byMagnet, started.App.Arrived("limit2.bin", 30000));
				// Options: Maximum Downloads From One Address.
				Assert.InRange(started.App.MostDownloadConnections, 1, ServentDownloads.Limits.DownloadSingleAddress);
				Assert.Equal(0, started.App.DownloadConnectionsLeft(3000));
			}
			File.Delete(copy);
		}

		[Fact]
		public void ASourceThatAnswers401AsksForAPasswordAndTheDownloadGoesOnWithIt()
		{
			byte[] file = Bytes(2, 40000);
			using (HttpSource source = new HttpSource(file, "alice", "wonder"))
			{
				started.App.AnswerPasswordDialog("alice", "wonder");
				started.App.DownloadUrl("http://127.0.0.1:" + source.Port + "/locked.bin");
				Assert.Equal(file, started.App.Arrived("locked.bin", 30000));
				Assert.True(started.App.Asked);
				Assert.Equal(1, source.Unauthorized);
			}
		}

		[Fact]
		public void ASourceThatStopsSendingIsLeftAndTheDownloadGoesOnToArrive()
		{
			byte[] file = Bytes(6, 100000);
			using (HttpSource source = new HttpSource(file, null, null) { Stall = true })
			{
				started.App.DownloadUrl("http://127.0.0.1:" + source.Port + "/stalled.bin");
				Assert.Equal(file, started.App.Arrived("stalled.bin", 40000));
			}
		}

		[Fact]
		public void AFurtherSourceOfAFileNotDownloadingIsLeftOut()
		{
			Assert.False(started.App.HoleFill("http://127.0.0.1:" + StartQuitOptionsTests.FreePort() + "/none.bin"));
		}

		[Fact]
		public void AMagnetWithNoUrlGivesASourceOfItsNameUrnAndSize()
		{
			string urn = "urn:sha1:PLAINMAGNETWITHNOURLAAAAAAAAAAAA";
			IFileSource source = FileSourceHelpers.Create(new Uri("magnet:?xt=plain.bin&urn=" + urn + "&size=3"));
			Assert.Equal("plain.bin", source.Name);
			Assert.Equal(new[] { urn }, source.Urns);
			Assert.Equal(3, source.Size);
		}

		[Fact]
		public void ADownloadOfManyRangesFromACopyGoesOnOverOneOrTwoKeptAliveConnections()
		{
			int port = StartQuitOptionsTests.FreePort();
			string home = StartQuitOptionsTests.NewDataHome();
			string shared = Path.Combine(StartQuitOptionsTests.NewDataFolder(home, port), "Transfers", "Datafiles");
			Directory.CreateDirectory(shared);
			// 3 MB go in blocks of 256 KB: a dozen ranges.
			byte[] file = Bytes(5, 3000000);
			File.WriteAllBytes(Path.Combine(shared, "ranges.bin"), file);
			string urn = LibraryTests.Sha1Urn(Path.Combine(shared, "ranges.bin"));
			using (FileStream big = File.Create(Path.Combine(shared, "big.bin")))
			{
				big.SetLength(2200000000);
			}
			string n2r = "/uri-res/N2R?" + urn;
			using (Process copy = NetworkTests.StartListening(home, port))
			using (Relay relay = new Relay(port))
			{
				try
				{
					// The copy serves the file once it has hashed it.
					Stopwatch sw = Stopwatch.StartNew();
					while (!StartQuitOptionsTests.Http(port, n2r).StartsWith("HTTP/1.1 200") && sw.ElapsedMilliseconds < 30000) Thread.Sleep(500);
					started.App.DownloadUrl("magnet:?xt=ranges.bin&urn=" + urn + "&size=" + file.Length
						+ "&url=" + Uri.EscapeDataString("http://127.0.0.1:" + relay.Port + n2r));
					Assert.Equal(file, started.App.Arrived("ranges.bin", 60000));
					Assert.InRange(relay.Connections, 1, ServentDownloads.Limits.DownloadSingleAddress);
					// A file of more than 2 GB, once hashed, is sent whole: its body follows the headers.
					byte[] got = new byte[100000];
					int n = 0;
					for (sw.Restart(); !Encoding.ASCII.GetString(got).StartsWith("HTTP/1.1 200") && sw.ElapsedMilliseconds < 60000; Thread.Sleep(500))
					{
						using (TcpClient c = new TcpClient("127.0.0.1", port))
						{
							c.ReceiveTimeout = 10000;
							byte[] get = Encoding.ASCII.GetBytes("GET /get/0/big.bin HTTP/1.0\r\n\r\n");
							c.GetStream().Write(get, 0, get.Length);
							for (int r = n = 0; n < got.Length && 0 < (r = c.GetStream().Read(got, n, got.Length - n)); n += r)
							{
							}
						}
					}
					Assert.StartsWith("HTTP/1.1 200", Encoding.ASCII.GetString(got));
					Assert.Equal(got.Length, n);
				}
				finally
				{
					if (!copy.HasExited) copy.Kill();
				}
			}
		}
	}
}
