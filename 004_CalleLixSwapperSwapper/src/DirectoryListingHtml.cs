/*
 * Builds the HTML directory listing returned for the handler's DirectoryListingRequest event,
 * which the constructor subscribes to. For requests that accept HTML, it renders an information
 * table from GetAttrVals, then one of three bodies: a notice that sharing is off, an
 * acknowledgement form, or the file table. The result is substituted into an embedded template and
 * set as the event's result. The file table appears only when the request carries Agree=1 together
 * with a SessionId equal to this instance's value, so a reader must first submit the form served
 * by the same instance.
 */
using System;
using System.Web;
using System.Collections;
using System.Text;
using System.IO;

using CalleLix.ZALDETOR;

using CalleLix.Swapper.P2PStack;

namespace CalleLix.Swapper.Swapper
{
	public class DirectoryListingHtml
	{
        public readonly DirectoryListingHandler Handler;
        private readonly ServentManager serventManager;

        /// <summary>
        /// Captured once from the tick count at construction; the form embeds it as a hidden field,
        /// so a link carrying a value from an earlier instance falls back to the form.
        /// </summary>
        private readonly int SessionId = Environment.TickCount;

        public DirectoryListingHtml(DirectoryListingHandler handler)
        {
            this.serventManager=handler.ServentWebserver.serventManager;
			this.Handler=handler;
			handler.DirectoryListingRequest+=new DirectoryListingHandler.DirectoryListingEventHandler(handler_DirectoryListingRequest);
		}

        /// <summary>
        /// Fills the name/value rows of the information table, and is virtual so subclasses can add
        /// or change rows; FriendlyName is added only when it has data.
        /// </summary>
        protected virtual void GetAttrVals(ArrayList AttrVals)
		{
			AttrVals.Add(new DictionaryEntry("HostName", serventManager.HostName));
            if (serventManager.FriendlyName.StringHasData())
            {
                AttrVals.Add(new DictionaryEntry("FriendlyName", serventManager.FriendlyName));
            }
            // The "r" format gives an RFC 1123 date such as "Mon, 01 Jan 2001 00:00:00 GMT".
            AttrVals.Add(new DictionaryEntry("X-Live-Since", string.Format("{0:r}", serventManager.dtCreated)));
			AttrVals.Add(new DictionaryEntry("User-Agent", App.Instance.Core.AppSettings.UserAgent));
			AttrVals.Add(new DictionaryEntry("Servent-ID", WebHelpers.ServentID(serventManager.ServentId)));
		}

		private void handler_DirectoryListingRequest(object sender, DirectoryListingHandler.DirectoryListingEventArgs e)
		{
			// For any other accept type, e.Result is left unset.
			if (e.AcceptType!="text/html" && e.AcceptType!="*/*") return;
			string template = App.GetEmbeddedResourceAsString("DirectoryListingTemplate.html");
			StringBuilder sb = new StringBuilder();
			ArrayList AttrVals = new ArrayList();
			GetAttrVals(AttrVals);
			if (AttrVals.Count>0) {
                sb.Append("<h1>Basic Information</h1><table border=\"1\">");
				foreach (DictionaryEntry de in AttrVals) {
					// Both key and value are HTML-encoded, so characters such as < in a host or
					// friendly name show literally instead of becoming markup.
					sb.AppendFormat("<tr><th>{0}</th><td>{1}</td></tr>{2}", HttpUtility.HtmlEncode(Convert.ToString(de.Key)), HttpUtility.HtmlEncode(Convert.ToString(de.Value)), Environment.NewLine);
				}
				sb.Append("</table></center>");
			}
			sb.Append("<h1>Files</h1>");
            string mimeType;
			// Missing parameters default to "0", so a request without Agree or SessionId counts as
			// not agreed.
			bool agree = "1" == (string)e.ri.ParamsByName.DictionaryFind("Agree", "0");
            // Example: with SessionId 12345, the request "?Agree=1&SessionId=12345" shows the
            // files, while SessionId=0 or any other value shows the form again.
            bool sessenceId = SessionId.ToString() == (string)e.ri.ParamsByName.DictionaryFind("SessionId", "0");
            if (!e.ShouldShowFiles)
			{
                sb.Append("\r\nDirectory Browsing and/or File Sharing is turned off.  The listing is not currently available.\r\n");
			}
			else if (!agree || !sessenceId)
			{
				sb.AppendFormat(
					"\r\n" +
					"\t\t<form method=\"get\">\r\n" +
                    "<P>\r\n" +
                    "\t\t<input type=\"checkbox\" name=\"Agree\" value=\"1\">I acknowledge that in no \r\n" +
                    "way is Northwind Traders Inc. responsible for the files shared by this \r\n" +
                    "individual. I further agree not to divulge this listing to any other party, or \r\n" +
                    "engage in legal activity against this person based upon the file listing or the data they are sharing.</P>\r\n" +
                    "<P>                                           \r\n" +
                    "\t\t<input type=\"checkbox\" name=\"Thumbnails\" value=\"1\">Show \r\n" +
                    "thumbnails when available.</P>\r\n" +
                    "<P>   \r\n" +
					"\t\t<input type=\"submit\" value=\"Show the file listing\"/></P>\r\n" +
                    "\t\t<input type=\"hidden\" name=\"SessionId\" value=\"{0}\"/></P>\r\n" +
                    "\t\t</form>\r\n"
					, SessionId
					);
			}
			else
			{
				// The Thumbnails checkbox from the form adds a Preview column header here and an
				// image cell in each row.
				bool tb1 = "1" == (string)e.ri.ParamsByName.DictionaryFind("Thumbnails", "0");
				sb.AppendFormat(
					"\r\n" +
					"\t<table border=\"1\">\r\n" +
					"\t<tr>\r\n" +
					"\t{0}\r\n" +
					"\t<th>Name</th>\r\n" +
					"\t<th>Size</th>\r\n" +
					"\t<th>Type</th>\r\n" +
                    "\t</tr>\r\n" +
                    "\t"
					, tb1 ? "<th>Preview</th>" : ""
					);
				foreach (P2PStack.Interfaces.IFileSource info in Handler.RecommendedFileListing)
				{
					// An exception while rendering one file is swallowed, so that entry is skipped
					// and the rest of the listing is still produced.
					try
					{
                        mimeType = info.Name.ContentTypeFromFileName();
                        // "&nbsp;" fills the Type cell when no content type is found, and is
                        // inserted unencoded so it renders as a space.
                        if (mimeType == null || mimeType.Length == 0) mimeType = "&nbsp;";
						sb.Append("<tr>");
						if (tb1)
						{
							// The thumbnail request carries the file's URN and the URL-encoded
							// servent creation time as query parameters.
							sb.AppendFormat("<td><img src=\"/uri-res/N2Thumb?{0}&{1}={2}\"></td>", HttpUtility.HtmlAttributeEncode(Convert.ToString(info.PrimaryUrn)), "NonBlacklist", HttpUtility.UrlEncode(serventManager.dtCreated.ToString()));
						}
						sb.AppendFormat(
							"\r\n" +
							"\t<td><a href=\"/uri-res/N2R?{3}\">{0}</a></td>\r\n" +
							"\t<td>{1}</td>\r\n" +
							"\t<td>{2}</a></td>\r\n" +
                            "\t</tr>\r\n" +
                            "\t",
							HttpUtility.HtmlEncode(info.Name),
							Format.FileSize(info.Size),
							mimeType,
							HttpUtility.HtmlAttributeEncode(Convert.ToString(info.PrimaryUrn))
							);
					}
					catch (Exception) { }
				}
				sb.Append("</table>");
			}
			// BODY is replaced last, so placeholder-like text inside the generated body is not
			// itself substituted.
			string html = template.Replace("{TIME}", DateTime.UtcNow.ToString());
			html = html.Replace("{NAME}", App.Instance.Core.AppSettings.Name);
			html = html.Replace("{USERAGENT}", App.Instance.Core.AppSettings.UserAgent);
			html = html.Replace("{BODY}", sb.ToString());
			byte[] body = System.Text.Encoding.UTF8.GetBytes(html);
			// The body is UTF-8 encoded first, so the byte count rather than the string length is
			// passed as the item length.
			e.Result = new StreamWebItem(new MemoryStream(body), body.Length, "text/html", null);
		}
	}
}
