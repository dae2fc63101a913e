/*
 * Writes and reads comma-separated text with double-quote escaping. Format and FormatLine build
 * one record at a time, while ParseFiles reads each file and concatenates the records that
 * ParseText returns, which come from the character-by-character parser ParseTextNew.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Text;
using System.Text.RegularExpressions;

namespace CalleLix.ZALDETOR
{
	public sealed class CSV
	{
		private CSV() {}

		static Regex rEscapeChars=new Regex("[,\"\r\n]",RegexOptions.Compiled);
		public static string Format(string s)
		{
			// Quotes only when the text holds a comma, a double quote or a line break, doubling
			// inner quotes: a"b,c becomes "a""b,c".
			return rEscapeChars.IsMatch(s)
				?'"'+s.Replace("\"","\"\"")+'"'
				:s;
		}

		/// <summary>
		/// Writes the entry as a two-field record, key then value.
		/// </summary>
		public static string FormatLine(DictionaryEntry de)
		{
			return FormatLine(new Object[]{de.Key,de.Value});
		}

		public static string FormatLine(IList l)
		{
			StringBuilder sb=new StringBuilder();
			int i=0;
			foreach (Object o in l)
			{
				// Fields are comma-joined, a null element leaves an empty field, and each record
				// ends with CRLF, so {1,null,"x,y"} becomes 1,,"x,y" followed by CRLF.
				if (i++>0) sb.Append(",");
				if (o!=null) sb.Append(Format(o.ToString()));
			}
			sb.Append("\r\n");
			return sb.ToString();
		}

		public static IList ParseFiles(params String[] filenames)
		{
			ArrayList parsed=new ArrayList();
			foreach (String filename in filenames)
			{
				String sText=Stuff.GetFileAsText(filename);
				parsed.AddRange(ParseText(sText));
			}
			return parsed;
		}

		public static string[][] ParseText(string sText)
		{
			return ParseTextNew(sText);
		}

		static string[][] ParseTextNew(string sText)
		{
			// Example: a,"b""c" CRLF d parses to the records [a, b"c] and [d].
			ArrayList parsed=new ArrayList();
			int i=0;
			int l=sText==null ? 0 : sText.Length;
			// Null or empty text yields zero records rather than one empty record.
			if (l==0) return new string[0][];
			try
			{
				StringCollection line=new StringCollection();
				while (i<=l)
				{
					// A record is pushed at the start of the next pass, so the loop runs while
					// i<=l; when i reaches l the last record is pushed and the loop stops, which
					// means a trailing line break adds no empty record.
					if (i>0)
					{
						parsed.Add(Stuff.StringCollectionToStringArray(line));
						line.Clear();
						if (i==l) break;
					}
					String sField="";
					bool bInQuotes=false;
					char c;
					char cLast='0';
					while (i<sText.Length)
					{
						c=sText[i];
						switch (c)
						{
							case ',':
								if (bInQuotes) sField+=c;
								else
								{
									line.Add(sField);
									sField="";
								}
								break;
							case '"':
								if (bInQuotes)
								{
									// Inside quotes, a quote directly followed by another quote is
									// kept as a literal quote; otherwise it closes the quoted part.
									if (i<l-1 && sText[i+1]=='"') { sField+=c; ++i; }
									else bInQuotes=false;
								}
								else bInQuotes=true;
								break;
							case '\r':
								if (bInQuotes) sField+=c;
								else
								{
									// Outside quotes, CR, CRLF and LF each end a record; inside
									// quotes they stay in the field.
									if (i<l-1 && sText[i+1]=='\n') ++i;
									++i;
									goto done;
								}
								break;
							case '\n':
								if (bInQuotes) sField+=c;
								else 
								{
									++i;
									goto done;
								}
								break;
							default:
								sField+=c;
								break;
						}
						cLast=c;
						++i;
					}
				done:
					line.Add(sField);
					sField="";
				}
			}
			catch (Exception ex)
			{
				// A failure is published and the records completed so far are still returned.
				Microsoft.ApplicationBlocks.ExceptionManagement.ExceptionManager.Publish(ex);
			}
			return (string[][]) parsed.ToArray(typeof(string[]));
		}

		/// <summary>
		/// Alternative parser that detects a doubled quote by comparing with the previous character
		/// and returns each row as an ArrayList rather than a string array.
		/// </summary>
		static IList ParseTextOld(string sText)
		{
			ArrayList parsed=new ArrayList();
			int i=0;
			int l=sText==null ? 0 : sText.Length;
			try
			{
				while (i<l)
				{
					ArrayList line=new ArrayList();
					parsed.Add(line);
					String sField="";
					bool bInQuotes=false;
					char c;
					char cLast='0';
					while (i<sText.Length)
					{
						c=sText[i];
						switch (c)
						{
							case ',':
								if (bInQuotes) sField+=c;
								else
								{
									line.Add(sField);
									sField="";
								}
								break;
							case '"':
								if (bInQuotes)
								{
									if (cLast==c) sField+=c;
									else bInQuotes=false;
								}
								else bInQuotes=true;
								break;
							case '\r':
								if (bInQuotes) sField+=c;
								else
								{
									if (i<l-1 && sText[i+1]=='\n') ++i;
									++i;
									goto done;
								}
								break;
							case '\n':
								if (bInQuotes) sField+=c;
								else 
								{
									++i;
									goto done;
								}
								break;
							default:
								sField+=c;
								break;
						}
						cLast=c;
						++i;
					}
				done:
					line.Add(sField);
					sField="";
				}
			}
			catch (Exception ex)
			{
				Microsoft.ApplicationBlocks.ExceptionManagement.ExceptionManager.Publish(ex);
			}
			return parsed;
		}
	}
}
