/*
 * Sends one error-report mail asynchronously through the mail.Smtp client, filling a missing URL,
 * recipient or sender from the static defaults in Vs. When there are attachments and a zip name,
 * all attachment files are packed into one temporary zip that replaces them, and the finalizer
 * deletes that file. Callers call Begin once and pass its result to End.
 */
namespace CalleLix.Swapper.P2PStack
{
	using System;

	using System.IO;
	using System.Web;
	using System.Web.Mail;

	using CalleLix.ZALDETOR;
	using Streams=CalleLix.ZALDETOR.Streams;

	using C1.C1Zip;
	using Microsoft.ApplicationBlocks.ExceptionManagement;

	using mail=QUANEVIK.ZALDETOR.com.callelix.www;

	public class ReportErrors
	{
		private string ZipFilename = null;

		/// <summary>
		/// Set by Begin, so an instance sends at most one message.
		/// </summary>
		protected bool Began = false;
		protected readonly mail.Smtp s = new mail.Smtp();

		public ReportErrors()
		{
		}

		/// <summary>
		/// Removes the temporary zip if Begin made one; any error is published rather than thrown.
		/// </summary>
		~ReportErrors()
		{
			try
			{
				if (this.ZipFilename.StringHasData())
				{
					Stuff.FileDelete(this.ZipFilename);
				}
			}
			catch (Exception ex)
			{
				ExceptionManager.Publish(ex);
			}
		}

		public IAsyncResult Begin(MailMessage mm, string Url, string ZippedAttachmentsName)
		{
			if (this.Began)
			{
				throw new P2PStackException("ReportError already started.  You cannot reuse this class.");
			}
			if (!Url.StringHasData())
			{
				Url=Vs.Url;
			}
			if (mm.To.StringHasNoData())
			{
				mm.To=Vs.To;
			}
			if (mm.From.StringHasNoData())
			{
				mm.From=Vs.From;
			}
			this.Began=true;
			mail.Message m;
			// Zips only when there is something to zip and a name for the zip; otherwise the
			// attachments pass through unchanged.
			if (mm.Attachments.Count>0 && ZippedAttachmentsName.StringHasData())
			{
				string[] attachments=new string[mm.Attachments.Count];
				for(int i=0; i<attachments.Length; ++i)
				{
					attachments[i]=((MailAttachment)mm.Attachments[i]).Filename;
				}

				C1.C1Zip.C1ZipFile z=new C1ZipFile();
				this.ZipFilename=Path.GetTempFileName();
				z.Create(this.ZipFilename);
				z.CompressionLevel=CompressionLevelEnum.BestCompression;
				z.Entries.Add(attachments);
				z.Close();

				// The original attachments are cleared before conversion so the message carries
				// only the single zip attachment.
				mm.Attachments.Clear();
				m=Stuff.MailMessage2Message(mm);
				mail.Attachment a=new mail.Attachment();
				a.Name=ZippedAttachmentsName;
				a.Data=Streams.StreamStuff.ToArray(File.OpenRead(this.ZipFilename));
				m.Attachments=new mail.Attachment[]{a};
			}
			else
			{
				m=Stuff.MailMessage2Message(mm);
			}
			// If Url is still empty after the Vs default, the client keeps its current Url.
			if (Url.StringHasData())
			{
				s.Url=Url;
			}
			return s.BeginSendMessage(m, null, 0);
		}

		public void End(IAsyncResult ar)
		{
			s.EndSendMessage(ar);
		}

		public sealed class Vs
		{
			public static string Url;
			public static string To;
			public static string From;

			private Vs() {}
		}
	}
}
