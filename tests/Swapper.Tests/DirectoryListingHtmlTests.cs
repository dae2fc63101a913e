using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using CalleLix.Swapper.P2PStack;
using CalleLix.Swapper.Swapper;
using Xunit;

namespace Swapper.Tests
{
	/// <summary>The program keeps its data in the current folder, so the App is made alone.</summary>
	[CollectionDefinition("App current folder", DisableParallelization = true)]
	public class AppCollection
	{
	}

	/// <summary>
	/// The HTML listing of shared files (004 DirectoryListingHtml) that App hooks on the web
	/// server's DirectoryListingHandler (003). A browser's GET / reaches it the way the program's
	/// socket server hands a connection on: the request head read from a socket accepted on
	/// 127.0.0.1, given to ServentManager.IncomingConnection. The servent manager is not Run, since
	/// that opens the Gnutella ports on every address; its file system is.
	/// </summary>
	[Collection("App current folder")]
	public class DirectoryListingHtmlTests
	{
		private static App app;

		/// <summary>The program's App, made in a fresh data folder as Starter makes it (AppKey first).</summary>
		private static App TheApp()
		{
			if (null != app) return app;
			string saved = Environment.CurrentDirectory;
			Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "swapper-app-" + Guid.NewGuid().ToString("N"))).FullName;
			try
			{
				CalleLix.Swapper.Swapper.Starter.Instance.AppKey = "Swapper";
				app = App.Instance;
			}
			finally
			{
				Environment.CurrentDirectory = saved;
			}
			app.serventManager.fs.Run();
			Assert.True(app.serventManager.fs.WalkInitialRun.WaitOne(30000), "the file system walker did not finish its first run");
			return app;
		}

		private static string Get(ServentManager sm, string obj)
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			try
			{
				using (TcpClient client = new TcpClient())
				{
					client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
					client.ReceiveTimeout = 10000;
					NetworkStream ns = client.GetStream();
					byte[] request = Encoding.ASCII.GetBytes("GET " + obj + " HTTP/1.0\r\nAccept: text/html\r\nUser-Agent: ListingTest/1.0\r\n\r\n");
					ns.Write(request, 0, request.Length);

					Socket s = listener.AcceptSocket();
					MemoryStream head = new MemoryStream();
					byte[] one = new byte[1];
					s.ReceiveTimeout = 10000;
					while (!Encoding.ASCII.GetString(head.ToArray()).EndsWith("\r\n\r\n") && 1 == s.Receive(one))
						head.WriteByte(one[0]);
					Assert.True(sm.IncomingConnection(false, s, head.ToArray()), "no servent took the request");

					MemoryStream response = new MemoryStream();
					ns.CopyTo(response);
					return Encoding.UTF8.GetString(response.ToArray());
				}
			}
			finally
			{
				listener.Stop();
			}
		}

		[Fact]
		public void ListsSharedFilesOnlyToARequestThatAgreedInThisSession()
		{
			App a = TheApp();
			FileSystem fs = a.serventManager.fs;
			string file = Path.Combine(fs.PathComplete, "Rock & Roll.mp3");
			File.WriteAllText(file, "not really a song");
			fs.AddFile(file);
			Assert.NotNull(fs.WaitForFileToBeIndexed(file));

			string form = Get(a.serventManager, "/");
			Assert.StartsWith("HTTP/1.1 200", form);
			Assert.Contains("Content-Type: text/html", form);
			Assert.Contains("<title>Shared files of Swapper</title>", form);
			Assert.Contains("name=\"Agree\"", form);
			Assert.DoesNotContain("Roll.mp3", form);
			int session = int.Parse(Regex.Match(form, "name=\"SessionId\" value=\"(-?\\d+)\"").Groups[1].Value);

			foreach (string refused in new[] { "/?SessionId=" + session, "/?Agree=1&SessionId=" + (session - 1) })
			{
				string again = Get(a.serventManager, refused);
				Assert.Contains("name=\"Agree\"", again);
				Assert.DoesNotContain("Roll.mp3", again);
			}

			string listing = Get(a.serventManager, "/?Agree=1&SessionId=" + session);
			Assert.Contains("<a href=\"/uri-res/N2R?urn:sha1:", listing);
			Assert.Contains(">Rock &amp; Roll.mp3</a>", listing);
			Assert.DoesNotContain("name=\"Agree\"", listing);

			a.serventWebserver.AllowDirectoryBrowsing = false;
			try
			{
				string off = Get(a.serventManager, "/?Agree=1&SessionId=" + session);
				Assert.Contains("The listing is not currently available", off);
				Assert.DoesNotContain("Roll.mp3", off);
			}
			finally
			{
				a.serventWebserver.AllowDirectoryBrowsing = true;
			}
		}
	}
}
