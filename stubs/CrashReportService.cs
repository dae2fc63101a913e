// Stand-in for QUANEVIK.ZALDETOR.com.callelix.www, the publisher's crash-report mail web service (a generated
// SOAP proxy; outside code) that 003 ReportErrors.cs sends through. There is no publisher service: Smtp writes
// each message and its attachments into a new folder under the crash-report folder, which is the environment
// variable SWAPPER_CRASHREPORT_DIR when set, else LocalApplicationData/Swapper/CrashReports.
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace QUANEVIK.ZALDETOR.com.callelix.www
{
	public class Attachment
	{
		public string Name;
		public byte[] Data;
	}

	/// <summary>A mail message; Stuff.MailMessage2Message fills it from a System.Web.Mail.MailMessage.</summary>
	public class Message
	{
		public string From;
		public string To;
		public string Subject;
		public string Body;
		public Attachment[] Attachments;
	}

	public class Smtp
	{
		/// <summary>The service's address, as a generated proxy has it; the stand-in has no service and writes to Folder.</summary>
		public string Url;

		private static string Folder
		{
			get
			{
				string dir = Environment.GetEnvironmentVariable("SWAPPER_CRASHREPORT_DIR");
				if (string.IsNullOrEmpty(dir))
					dir = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Swapper"), "CrashReports");
				return dir;
			}
		}

		/// <summary>Starts writing the message on a worker thread; the result's wait handle is set when done.</summary>
		public IAsyncResult BeginSendMessage(Message message, AsyncCallback callback, object asyncState)
		{
			if (message == null)
				throw new ArgumentNullException("message");
			Task task = Task.Factory.StartNew(delegate(object state) { SendMessage(message); }, asyncState);
			if (callback != null)
				task.ContinueWith(delegate(Task t) { callback(t); });
			return task;
		}

		/// <summary>Waits for the write and throws what it threw.</summary>
		public void EndSendMessage(IAsyncResult asyncResult)
		{
			((Task)asyncResult).GetAwaiter().GetResult();
		}

		/// <summary>
		/// Writes message.txt (the headers, a blank line, the body) and each attachment under its own file name
		/// into a new folder named after the time.
		/// </summary>
		private void SendMessage(Message message)
		{
			string dir = Path.Combine(Folder, DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
			Directory.CreateDirectory(dir);
			StringBuilder sb = new StringBuilder();
			sb.Append("From: ").Append(message.From).Append('\n');
			sb.Append("To: ").Append(message.To).Append('\n');
			sb.Append("Subject: ").Append(message.Subject).Append('\n');
			sb.Append('\n').Append(message.Body);
			File.WriteAllText(Path.Combine(dir, "message.txt"), sb.ToString());
			if (message.Attachments != null)
				foreach (Attachment a in message.Attachments)
					File.WriteAllBytes(Path.Combine(dir, Path.GetFileName(a.Name)), a.Data ?? new byte[0]);
		}
	}
}
