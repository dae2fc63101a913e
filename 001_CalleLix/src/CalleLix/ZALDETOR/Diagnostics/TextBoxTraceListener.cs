using System;
using System.Diagnostics;
using System.Text;
using System.Windows.Forms;

namespace CalleLix.ZALDETOR.Diagnostics
{
	/// <summary>
	/// Writes trace output into a TextBox. Output from any thread is gathered and appended on the
	/// text box's thread, without waiting for it; only the last Vs.MaxLength characters are kept.
	/// While Pause is true output is dropped. The listener removes itself from Trace.Listeners
	/// when the text box is disposed.
	/// </summary>
	public class TextBoxTraceListener : TraceListener
	{
		public sealed class Vs
		{
			private Vs() {}
			public static int MaxLength = 64 * 1024;
		}

		private readonly TextBox textBox;
		private readonly StringBuilder pending = new StringBuilder();
		private bool flushQueued;
		private bool Pause_p;

		/// <summary>
		/// With addToListeners the listener adds itself to Trace.Listeners.
		/// </summary>
		public TextBoxTraceListener(TextBox textBox, bool addToListeners)
		{
			this.textBox = textBox;
			textBox.HandleCreated += new EventHandler(textBox_HandleCreated);
			textBox.Disposed += new EventHandler(textBox_Disposed);
			if (addToListeners) Trace.Listeners.Add(this);
		}

		public bool Pause
		{
			get { return Pause_p; }
			set { Pause_p = value; }
		}

		public override void Write(string message)
		{
			if (Pause_p) return;
			if (NeedIndent) WriteIndent();
			Append(message);
		}

		public override void WriteLine(string message)
		{
			if (Pause_p) return;
			if (NeedIndent) WriteIndent();
			Append(message + Environment.NewLine);
			NeedIndent = true;
		}

		/// <summary>
		/// Queues the text and, once per batch, asks the text box's thread to show it. Before the
		/// text box has a handle the text waits for HandleCreated.
		/// </summary>
		private void Append(string s)
		{
			lock (pending)
			{
				pending.Append(s);
				if (pending.Length > Vs.MaxLength) pending.Remove(0, pending.Length - Vs.MaxLength);
				if (flushQueued || !textBox.IsHandleCreated) return;
				flushQueued = true;
			}
			try
			{
				textBox.BeginInvoke(new MethodInvoker(Show));
			}
			catch (InvalidOperationException)
			{
				// The handle went away in between; HandleCreated brings the text later.
				lock (pending)
				{
					flushQueued = false;
				}
			}
		}

		private void Show()
		{
			string s;
			lock (pending)
			{
				s = pending.ToString();
				pending.Length = 0;
				flushQueued = false;
			}
			if (0 == s.Length || textBox.IsDisposed) return;
			int excess = textBox.TextLength + s.Length - Vs.MaxLength;
			if (excess > 0)
			{
				textBox.Text = (excess < textBox.TextLength) ? textBox.Text.Substring(excess) : "";
			}
			textBox.AppendText(s);
		}

		private void textBox_HandleCreated(object sender, EventArgs e)
		{
			Show();
		}

		private void textBox_Disposed(object sender, EventArgs e)
		{
			Trace.Listeners.Remove(this);
		}
	}
}
