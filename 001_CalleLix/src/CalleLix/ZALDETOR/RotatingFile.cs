/*
 * Appends bytes to a series of numbered files named by a format string such as errors_{0}.txt.
 * Writing moves to the next number once the current file exceeds maxlength, and the
 * lowest-numbered files beyond maxfiles are deleted. Construct derives a directory, a wildcard
 * pattern and a number-extracting regex from the format, then starts from the highest number
 * already on disk. Append opens a stream lazily through OpenWrite and CreateFileName, and closes
 * it once it passes the limit so the next call picks a file again. A DbgMutex serializes
 * appending, flushing, closing, naming and cleanup.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace CalleLix.ZALDETOR
{
	public class RotatingFile : IDisposable
	{
		public const string NewLine = "\r\n";
		private static readonly byte[] NewLineBytes = Raw.String2Buf(NewLine);

		internal DbgMutex M { get { return m; } }
		protected readonly DbgMutex m;

		private string FileNameFormat_p;
		public string FileNameFormat 
		{ 
			get 
			{ 
				return FileNameFormat_p;
			} 
			set
			{
				Construct(value,maxlength,maxfiles);
			}
		}

		protected string FileNameSearch;
		protected string FilePath;

		protected string sExtractNum;
		protected Regex rExtractNum;

		public int maxlength;

		public int maxfiles;

		protected void Construct(string FileNameFormat, int maxlength, int maxfiles)
		{
			this.FileNameFormat_p = FileNameFormat;
			Stuff.StringSides(FileNameFormat, Path.DirectorySeparatorChar.ToString(), false, out FilePath, out FileNameSearch);
			// The marker contains no characters that Regex.Escape changes, so after escaping it
			// can be swapped for a capture group. For example, errors_{0}.txt gives the regex
			// errors_(.*)\.txt and the search pattern errors_*.txt.
			sExtractNum = Regex.Replace(FileNameSearch, @"{.*}", @"===;;;===");
			sExtractNum = Regex.Escape(sExtractNum);
			sExtractNum = Regex.Replace(sExtractNum, @"===;;;===", @"(.*)");
			rExtractNum = new Regex(sExtractNum, RegexOptions.Compiled | RegexOptions.IgnoreCase);
			FileNameSearch = Regex.Replace(FileNameSearch, @"{.*}", @"*");

			this.maxlength = maxlength;
			this.maxfiles = maxfiles;

			int[] ints = GetSortedFileNumbers();
			// An empty folder starts at 0, and negative numbers are clamped to 0.
			basenum = ints.Length==0 ? 0 : Math.Max(0,ints[ints.Length-1]);
			
			Clean();
		}

		protected int basenum;

		protected Stream st;

		public virtual void Dispose() 
		{
			Close();
			Clean();
		}

		public bool flushAfterAppend = false;
		public RotatingFile(string FileNameFormat, int maxlength, int maxfiles, bool flushAfterAppend)
			: this(FileNameFormat,maxlength,maxfiles)
		{
			this.flushAfterAppend = flushAfterAppend;
		}

		public RotatingFile(string FileNameFormat, int maxlength, int maxfiles)
		{
			m = new DbgMutex(this);
			Construct(FileNameFormat, maxlength, maxfiles);
		}

		public void AppendLineFeed()
		{
			Append(NewLineBytes);
		}

		public void Append(string s)
		{
			Append(Raw.String2Buf(s));
		}

		public void Append(byte[] buffer)
		{
			Append(buffer,0,buffer.Length);
		}

		public void Append(byte[] buffer, int offset, int count)
		{
			m.WaitOne();
			try
			{
				try
				{
					// A null stream means nothing is open yet or the previous write passed
					// maxlength.
					if (st==null || st.Length>maxlength)
					{
						OpenWrite(true);
					}

					st.Write(buffer,offset,count);

					// The size is checked after writing, so one write can push a file past
					// maxlength. Closing here makes the next Append choose a file again.
					if (st.Length>maxlength)
					{
						Close();
					}
					else if (flushAfterAppend)
					{
						Flush();
					}
				}
				catch (ObjectDisposedException) {}
				catch (Exception e)
				{
					// Errors other than ObjectDisposedException are published instead of rethrown,
					// so a failed write does not reach the caller.
					Microsoft.ApplicationBlocks.ExceptionManagement.ExceptionManager.Publish(e);
				}
			}
			finally
			{
				m.ReleaseMutex();
			}
		}

		public void Flush()
		{
			m.WaitOne();
			try
			{
				if (st!=null)
				{
					st.Flush();
				}
			}
			finally
			{
				m.ReleaseMutex();
			}
		}

		public void Close()
		{
			m.WaitOne();
			try
			{
				if (st!=null)
				{
					Flush();
					st.Close();
					st = null;
				}
			}
			finally
			{
				m.ReleaseMutex();
			}
		}

		public Stream OpenWrite(bool Append)
		{
			Close();
			string filename = CreateFileName();
			try
			{
				// FileMode.Append continues a partly filled file chosen by CreateFileName.
				// FileShare.Read lets other readers open the log while it is being written.
				st = File.Open(filename, FileMode.Append, FileAccess.Write, FileShare.Read);
			}
			catch (IOException)
			{
				// If the chosen file cannot be opened, basenum moves past it. The recursion then
				// rescans from the higher number until a file opens.
				++basenum;
				OpenWrite(Append);
			}
			return st;
		}

		protected string CreateFileName()
		{
			string filename = null;
			bool success = false;
			m.WaitOne();

			try
			{
				Directory.CreateDirectory(FilePath);
				int num = basenum;
				while (true)
				{
					// The scan rises from basenum and stops at a missing file, or at one shorter
					// than maxlength. With maxlength 32768, file 3 at 40000 bytes and file 4 at
					// 1000 bytes, a scan from 3 returns the name for 4.
					filename = string.Format(FileNameFormat, num);
					FileInfo fi = new FileInfo(filename);
					if (!File.Exists(filename))
						break;
					if (fi.Length<maxlength)
					{
						success = true;
						break;
					}
					
					++num;
				}
				basenum = num;
			}
			catch (Exception e)
			{
				Microsoft.ApplicationBlocks.ExceptionManagement.ExceptionManager.Publish(e);
				filename = null;
			}
			finally
			{
				m.ReleaseMutex();
			}

			// Cleanup runs when a not-yet-existing number is chosen or naming failed, which is
			// when the file count can grow.
			if (!success)
			{
				Clean();
			}
			return filename;
		}

		public string[] GetFileNames()
		{
			return Stuff.GetMatchingFiles(FilePath,FileNameSearch,false);
		}

		protected int[] GetSortedFileNumbers()
		{
			System.Collections.ArrayList l = new System.Collections.ArrayList();
			string[] files = GetFileNames();
			foreach (string s in files)
			{
				// A name counts only if it yields exactly one extracted value that converts to an
				// int; all other names are skipped.
				string[] ss = RegexHelpers.Matches(s,rExtractNum,false);
				if (ss.Length==1)
				{
					try
					{
						int i = Convert.ToInt32(ss[0]);
						l.Add(i);
					}
					catch (Exception) {}
				}
			}
			// Numbers are sorted ascending, so Construct reads the highest from the end and Clean
			// deletes from the front.
			l.Sort();
			return (int[])l.ToArray(typeof(int));
		}

		protected void Clean()
		{
			m.WaitOne();
			try
			{
				int[] nums = GetSortedFileNumbers();
				if (nums.Length>maxfiles)
				{
					// With maxfiles 32 and 35 numbered files, the three lowest are deleted, and
					// delete failures are ignored.
					for (int i=0; i<nums.Length-maxfiles; ++i)
					{ // erase first filesLength-maxfiles files
						string fn = string.Format(FileNameFormat, nums[i]);
						try
						{
							File.Delete(fn);
						}
						catch (Exception) {}
					}
				}
			}
			finally
			{
				m.ReleaseMutex();
			}
		}
	}
}
