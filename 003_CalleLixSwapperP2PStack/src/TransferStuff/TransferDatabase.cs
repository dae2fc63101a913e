/*
 * Transfer objects are kept as XML datastore files in one directory. Load, which may run only
 * once, reads every .tdb and .tinfo file, newest first, and keeps the first transfer it sees for
 * each lfid. It deletes files that added no transfer, except the shared data.tdb, and consolidates
 * when many files remain. Save writes one transfer to its own file. SaveAll writes every transfer
 * into data.tdb and then deletes all other datastore files. Save and SaveAll lock on the instance.
 */
using System;
using System.IO;
using System.Collections;
using System.Xml;
using System.Text;
using Microsoft.ApplicationBlocks.ExceptionManagement;
using CalleLix.ZALDETOR;
using CalleLix.Swapper.P2PStack.Interfaces;

namespace CalleLix.Swapper.P2PStack.TransferStuff
{
	internal sealed class TransferDatabase
	{
        private sealed class Vs
        {
            public const string TinfoExtension = ".tinfo";
            public const string TdatastoreExtension = ".tdb";
            public const string PrimaryDatastoreFilename = "data.tdb";

            private Vs() { }
		}

		private readonly string SavePath;
		private FileSystem fs;

		public TransferDatabase(FileSystem fs, string tinfoPath)
		{
			if (fs == null)
				throw new ArgumentNullException("fs");
			if (tinfoPath == null)
				throw new ArgumentNullException("tinfoPath");
			if (!Directory.Exists(tinfoPath))
				Directory.CreateDirectory(tinfoPath);
			this.fs = fs;
			this.SavePath = tinfoPath;
		}
		/// <summary>
		/// A second call to Load throws SingleCallException.
		/// </summary>
		private bool LoadCalled;

		public Transfer [] Load()
		{
			if (LoadCalled)
				throw new CalleLix.ZALDETOR.SingleCallException();
			LoadCalled = true;
            int tics = Environment.TickCount;
            IDictionary ht = new Hashtable();
            ArrayList al=new ArrayList();
            string [] temp=Directory.GetFiles(SavePath, "*.tdb");
            al.AddRange(temp);
            temp=Directory.GetFiles(SavePath, "*.tinfo");
            al.AddRange(temp);
            
            ArrayList dbentries=new ArrayList(al.Count);
            for (int x=0; x<al.Count; x++)
            {
                string filename=(string) al[x];

                FileInfo fi;
                try
                {
                    fi=new FileInfo(filename);
                    // Files of 32 bytes or less, and files whose information cannot be read, are
                    // skipped and left undeleted.
                    if (fi.Length > 32)
                        dbentries.Add(new DictionaryEntry(fi.LastWriteTimeUtc, filename));
                }
                catch (Exception)
                {
                    continue;
                }
            }

            int ncombinedtransfers=0;
            // LoadComparer sorts newest first by LastWriteTimeUtc. Together with the lfid check
            // below, this means the most recently written copy of each transfer wins and older
            // copies are dropped.
            dbentries.Sort(LoadComparer.Instance);
            for (int y=0; y<dbentries.Count; y++)
            {
                bool noTransferLoaded=true;
                DictionaryEntry de = (DictionaryEntry) dbentries[y];
                string filename=(string) de.Value;

                XmlReader r=null;
                //try to load the datastore
                try 
                {
                    using (Stream s = File.OpenRead(filename))
                    {
                        XmlTextReader tr=new XmlTextReader(s);
                        // With no resolver set, the reader fetches no external resources named in
                        // the file.
                        tr.XmlResolver=null;
                        r=tr;
                        Transfer [] transfers=TransferDatastore.DeserializeTransfers(r);
                        foreach (Transfer t in transfers)
                        {

                            try
                            {
                                if (ht.Contains(t.lfid))
                                    continue;
                                t.PostCreateFixups(fs);
                                t.FinalizeIfComplete();
                                // Recording the source file lets a later Save overwrite that same
                                // file.
                                t.SaveFilename=filename;
                                ht[t.lfid]=t;
                                noTransferLoaded=false;
                                ncombinedtransfers+=(t.State == FileSourceState.TransferFinal) ? 1 : 0;
                            }
                            catch (Exception inner)
                            {
                                ExceptionManager.Publish(inner);
                            }
                        }
                    }
                }
                catch (Exception anyException)
                {
                    ExceptionManager.Publish(anyException);
                }
                finally 
                {
                    if (r!=null)
                        r.Close();
                    // A file that only repeated lfids already loaded, held no transfers, or failed
                    // to parse is deleted. data.tdb is kept; it is matched without regard to case.
                    if (noTransferLoaded && String.Compare(StoreFilename, filename, true)!=0)
                        Stuff.FileDelete(filename);
                }
            }

            tics = Environment.TickCount-tics;
            DebugMessages.WriteLine("TransferDatabase.Load took {0}ms for {1} file(s) with {2} total items", tics, dbentries.Count, ht.Count);

            // For example, 30 files holding 5 final transfers gives 25, which is more than 20, so
            // all loaded transfers are written to data.tdb and the other files are removed. The
            // log then reports 30-5-1 = 24.
            if ((dbentries.Count-ncombinedtransfers)>20)
            {
                DebugMessages.WriteLine("Consolidating datastore to save {0} files", dbentries.Count-ncombinedtransfers-1);
                SaveAll(ht.Values);
            }

            return Transfer.Collection2Array(ht.Values);
		}

		public void Save(Transfer t)
		{
			if (t == null)
				throw new ArgumentNullException("t");
			lock(this)
			{
				// A transfer with no file of its own, or one pointing at the shared store, gets
				// its own file named after its Name plus .tdb. File.Create truncates, so writing a
				// single transfer to data.tdb would wipe the others stored there.
				if (t.SaveFilename=="data.tdb" || Stuff.StringHasNoData(t.SaveFilename) || String.Compare(t.SaveFilename, StoreFilename, true)==0)
				{
					t.SaveFilename = Stuff.ConcatPaths(SavePath,Path.GetFileName(t.Name)+Vs.TdatastoreExtension);
					t.SaveFilename = Stuff.FindOrigFileName(t.SaveFilename);
				}
				using (Stream s = File.Create(t.SaveFilename))
				{
					XmlWriter canWrite = new XmlTextWriter(s, Encoding.UTF8);
					((XmlTextWriter) canWrite).Formatting = Formatting.Indented;
					TransferDatastore.Serialize(canWrite, new Transfer[] {t} );
					canWrite.Close();
				}
			}
		}

		private string StoreFilename { get { return Stuff.ConcatPaths(SavePath, Vs.PrimaryDatastoreFilename); } }

		public void SaveAll(ICollection transferList)
		{
			int tics = Environment.TickCount;
			// The data is first written to a name derived from StoreFilename and then moved over
			// data.tdb, so data.tdb is replaced only after serialization has finished.
			string temp=Stuff.FindOrigFileName(StoreFilename);

			lock(this)
			{
				XmlWriter canWrite = null;
				try 
				{
					canWrite = new XmlTextWriter(temp, Encoding.UTF8);
					((XmlTextWriter) canWrite).Formatting = Formatting.Indented;
					TransferDatastore.Serialize(canWrite, Transfer.Collection2Array(transferList));
				}
				finally 
				{
					canWrite.Close();
				}
				Stuff.FileMoveOverwrite(temp, StoreFilename);

				ArrayList al=new ArrayList();
                string [] filesToKill;
                filesToKill=Directory.GetFiles(SavePath, "*.tdb");
                al.AddRange(filesToKill);
                filesToKill=Directory.GetFiles(SavePath, "*.tinfo");
                al.AddRange(filesToKill);
                // After consolidation, every transfer lives only in data.tdb, and all other .tdb
                // and .tinfo files in the directory are deleted.
                foreach (string file in al)
                {
                    if (String.Compare(file, StoreFilename, true)!=0)
                        Stuff.FileDelete(file);
                }
				tics = Environment.TickCount-tics;

				DebugMessages.WriteLine("Took {0}ms to SaveAll {1} files", tics, transferList.Count);
			}
		}

		private sealed class LoadComparer : IComparer
		{
            LoadComparer() {}
            public int Compare(object o1, object o2)
			{
				DateTime dt1=(DateTime) ((DictionaryEntry) o1).Key;
				DateTime dt2=(DateTime) ((DictionaryEntry) o2).Key;
				// The arguments are compared in reverse, so the sort is descending: later write
				// times come first.
				return dt2.CompareTo(dt1); 
			}

            public static readonly IComparer Instance = new LoadComparer();
		}
	}
}
