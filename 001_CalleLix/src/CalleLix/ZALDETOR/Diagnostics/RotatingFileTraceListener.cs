using System.Diagnostics;

namespace CalleLix.ZALDETOR.Diagnostics
{
	/// <summary>
	/// Writes trace output into a RotatingFile. It adds itself to Trace.Listeners when made.
	/// While Pause is true nothing is written and the file is closed, so the log files can be read
	/// or attached; output traced meanwhile is dropped.
	/// </summary>
	public class RotatingFileTraceListener : TraceListener
	{
		public readonly RotatingFile rotatingFile;
		private bool Pause_p;

		public RotatingFileTraceListener(RotatingFile rotatingFile)
		{
			this.rotatingFile = rotatingFile;
			Trace.Listeners.Add(this);
		}

		public bool Pause
		{
			get { return Pause_p; }
			set
			{
				Pause_p = value;
				if (value)
				{
					rotatingFile.Close();
				}
			}
		}

		public override void Write(string message)
		{
			if (Pause_p) return;
			if (NeedIndent) WriteIndent();
			rotatingFile.Append(message);
		}

		public override void WriteLine(string message)
		{
			if (Pause_p) return;
			if (NeedIndent) WriteIndent();
			rotatingFile.Append(message + RotatingFile.NewLine);
			NeedIndent = true;
		}

		public override void Flush()
		{
			rotatingFile.Flush();
		}

		public override void Close()
		{
			rotatingFile.Close();
		}
	}
}
