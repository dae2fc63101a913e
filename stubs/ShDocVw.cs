// Stand-in for AxSHDocVw / SHDocVw, the Internet Explorer WebBrowser ActiveX control and its COM interop
// types (outside code), as 004's CalleLix/ZALDETOR/Forms/Browser.cs hosts it. A renderer can't be rebuilt, so
// AxWebBrowser is a plain control: it shows the last page as text in a read-only TextBox, and raises what
// Browser listens to: BeforeNavigate and NavigateComplete on the DWebBrowserEvents sinks advised on the
// connection point of GetOcx(), and NavigateError. Local files (Browser.NavigateHtml
// writes its pages to temp files) are read at once; http:// pages (the program's own web server on
// 127.0.0.1) are fetched with WebClient and shown when they arrive.
using System;
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace SHDocVw
{
	/// <summary>The browser's older event interface, hooked by advising a sink on the control's connection point.</summary>
	public interface DWebBrowserEvents
	{
		void BeforeNavigate(string URL, int Flags, string TargetFrameName, ref object PostData, string Headers, ref bool Cancel);
		void NavigateComplete(string URL);
		void StatusTextChange(string Text);
		void ProgressChange(int Progress, int ProgressMax);
		void DownloadComplete();
		void CommandStateChange(int Command, bool Enable);
		void DownloadBegin();
		void NewWindow(string URL, int Flags, string TargetFrameName, ref object PostData, string Headers, ref bool Processed);
		void TitleChange(string Text);
		void FrameBeforeNavigate(string URL, int Flags, string TargetFrameName, ref object PostData, string Headers, ref bool Cancel);
		void FrameNavigateComplete(string URL);
		void FrameNewWindow(string URL, int Flags, string TargetFrameName, ref object PostData, string Headers, ref bool Processed);
		void Quit(ref bool Cancel);
		void WindowMove();
		void WindowResize();
		void WindowActivate();
		void PropertyChange(string Property);
	}
}

namespace AxSHDocVw
{
	public delegate void DWebBrowserEvents2_NavigateErrorEventHandler(object sender, DWebBrowserEvents2_NavigateErrorEvent e);

	/// <summary>A page that could not be shown.</summary>
	public class DWebBrowserEvents2_NavigateErrorEvent
	{
		public readonly string URL;
		/// <summary>The HTTP status the server answered, or 0 when no server answered or the file could not be read.</summary>
		public readonly int StatusCode;

		public DWebBrowserEvents2_NavigateErrorEvent(string URL, int StatusCode)
		{
			this.URL = URL;
			this.StatusCode = StatusCode;
		}
	}

	public class AxWebBrowser : Control, ISupportInitialize
	{
		private static readonly Regex Hidden = new Regex(@"<(script|style|head)\b.*?</\1\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);
		private static readonly Regex Space = new Regex(@"\s+", RegexOptions.Compiled);
		private static readonly Regex Breaks = new Regex(@"<(br|p|/p|div|/div|tr|/tr|li|/li|/h[1-6]|hr)\b[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
		private static readonly Regex Tags = new Regex(@"<[^>]*>", RegexOptions.Compiled);

		private readonly TextBox view;
		private readonly EventPoint events = new EventPoint();
		private AxHost.State ocxState;
		// The http fetch in progress; a fetch that is no longer this one was stopped or overtaken.
		private WebClient fetch;

		public AxWebBrowser()
		{
			view = new TextBox();
			view.Multiline = true;
			view.ReadOnly = true;
			view.WordWrap = true;
			view.ScrollBars = ScrollBars.Vertical;
			view.Dock = DockStyle.Fill;
			Controls.Add(view);
		}

		/// <summary>The saved state of the ActiveX control; kept, nothing here reads it.</summary>
		public AxHost.State OcxState
		{
			get { return ocxState; }
			set { ocxState = value; }
		}

		public event DWebBrowserEvents2_NavigateErrorEventHandler NavigateError;

		/// <summary>The control's COM object: a UCOMIConnectionPointContainer with the SHDocVw.DWebBrowserEvents point.</summary>
		public object GetOcx()
		{
			return events;
		}

		void ISupportInitialize.BeginInit()
		{
			// The stand-in has no deferred state to set up.
		}

		void ISupportInitialize.EndInit()
		{
		}

		/// <summary>Halts the http fetch in progress, if any; it then raises nothing.</summary>
		public void Stop()
		{
			WebClient w = fetch;
			fetch = null;
			if (w != null)
				w.CancelAsync();
		}

		/// <summary>
		/// Navigates to an address (a local path, a file:, about: or http(s): URL). Sinks get BeforeNavigate first
		/// and may cancel; then the page is shown and NavigateComplete raised, or NavigateError when it can't be read.
		/// Flags, target frame, post data and headers are handed to BeforeNavigate; the fetch itself is a plain GET.
		/// </summary>
		public void Navigate2(ref object URL, ref object Flags, ref object TargetFrameName, ref object PostData, ref object Headers)
		{
			string address = Convert.ToString(URL);
			bool cancel = false;
			foreach (SHDocVw.DWebBrowserEvents sink in events.Sinks)
				sink.BeforeNavigate(address, Flags == null ? 0 : Convert.ToInt32(Flags), TargetFrameName as string, ref PostData, Headers as string, ref cancel);
			if (cancel)
				return;
			Stop();
			Uri uri;
			bool isUri = Uri.TryCreate(address, UriKind.Absolute, out uri);
			if (address.StartsWith("about:", StringComparison.OrdinalIgnoreCase))
				Show(address, "");
			else if (isUri && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
			{
				WebClient w = new WebClient();
				w.Encoding = Encoding.UTF8;
				w.DownloadStringCompleted += new DownloadStringCompletedEventHandler(Fetched);
				fetch = w;
				w.DownloadStringAsync(uri, address);
			}
			else
			{
				string page;
				try
				{
					page = File.ReadAllText(isUri && uri.IsFile && address.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ? uri.LocalPath : address);
				}
				catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is NotSupportedException)
				{
					Failed(address, 0);
					return;
				}
				Show(address, page);
			}
		}

		// Raised on the thread that started the fetch when it has a WinForms context, else on a pool thread.
		private void Fetched(object sender, DownloadStringCompletedEventArgs e)
		{
			if (InvokeRequired)
			{
				BeginInvoke(new DownloadStringCompletedEventHandler(Fetched), new object[] { sender, e });
				return;
			}
			WebClient w = (WebClient)sender;
			w.Dispose();
			if (w != fetch)
				return;
			fetch = null;
			if (e.Cancelled)
				return;
			if (e.Error == null)
			{
				Show((string)e.UserState, e.Result);
				return;
			}
			WebException we = e.Error as WebException;
			HttpWebResponse r = we == null ? null : we.Response as HttpWebResponse;
			Failed((string)e.UserState, r == null ? 0 : (int)r.StatusCode);
		}

		private void Show(string address, string page)
		{
			view.Text = PageText(page);
			foreach (SHDocVw.DWebBrowserEvents sink in events.Sinks)
				sink.NavigateComplete(address);
		}

		// The error text is shown before the event, so a page the handlers navigate to replaces it.
		private void Failed(string address, int status)
		{
			view.Text = "The page " + address + " could not be shown" + (status == 0 ? "." : " (HTTP " + status + ").");
			DWebBrowserEvents2_NavigateErrorEventHandler h = NavigateError;
			if (h != null)
				h(this, new DWebBrowserEvents2_NavigateErrorEvent(address, status));
		}

		/// <summary>The page's text as a reader sees it: scripts, styles and the head dropped, tags gone, entities decoded.</summary>
		private static string PageText(string page)
		{
			string text = Hidden.Replace(page, "");
			text = Space.Replace(text, " ");
			text = Breaks.Replace(text, "\n");
			text = WebUtility.HtmlDecode(Tags.Replace(text, ""));
			StringBuilder sb = new StringBuilder();
			foreach (string line in text.Split('\n'))
			{
				string l = line.Trim();
				if (l.Length == 0)
					continue;
				if (sb.Length > 0)
					sb.Append("\r\n");
				sb.Append(l);
			}
			return sb.ToString();
		}

		/// <summary>The connection point container of the control and its one point, for SHDocVw.DWebBrowserEvents.</summary>
		private sealed class EventPoint : UCOMIConnectionPointContainer, UCOMIConnectionPoint
		{
			private const int CONNECT_E_NOCONNECTION = unchecked((int)0x80040200);
			private readonly Hashtable sinks = new Hashtable();
			private int lastCookie;

			/// <summary>The advised sinks, copied (sinks may be unadvised from the finalizer thread).</summary>
			public SHDocVw.DWebBrowserEvents[] Sinks
			{
				get
				{
					lock (sinks)
					{
						SHDocVw.DWebBrowserEvents[] a = new SHDocVw.DWebBrowserEvents[sinks.Count];
						sinks.Values.CopyTo(a, 0);
						return a;
					}
				}
			}

			public void FindConnectionPoint(ref Guid riid, out UCOMIConnectionPoint ppCP)
			{
				if (riid != typeof(SHDocVw.DWebBrowserEvents).GUID)
					throw new COMException("The browser has no connection point for this interface.", CONNECT_E_NOCONNECTION);
				ppCP = this;
			}

			public void EnumConnectionPoints(out UCOMIEnumConnectionPoints ppEnum)
			{
				throw new NotSupportedException("The stand-in browser does not enumerate its connection points.");
			}

			public void GetConnectionInterface(out Guid pIID)
			{
				pIID = typeof(SHDocVw.DWebBrowserEvents).GUID;
			}

			public void GetConnectionPointContainer(out UCOMIConnectionPointContainer ppCPC)
			{
				ppCPC = this;
			}

			public void Advise(object pUnkSink, out int pdwCookie)
			{
				SHDocVw.DWebBrowserEvents sink = (SHDocVw.DWebBrowserEvents)pUnkSink;
				lock (sinks)
				{
					pdwCookie = ++lastCookie;
					sinks[pdwCookie] = sink;
				}
			}

			public void Unadvise(int dwCookie)
			{
				lock (sinks)
					sinks.Remove(dwCookie);
			}

			public void EnumConnections(out UCOMIEnumConnections ppEnum)
			{
				throw new NotSupportedException("The stand-in browser does not enumerate its connections.");
			}
		}
	}
}
