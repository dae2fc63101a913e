/*
 * Base for a Windows Forms entry point. A subclass supplies RunApp and calls Main, which parses
 * arguments, moves to a per-user folder named by AppKey, starts a rotating error log, and may exit
 * if another instance is running. Main then resets the floating-point control word, shows an
 * optional splash form and runs the app. Unhandled AppDomain and Windows Forms thread exceptions
 * go through EHWorker. EHWorker logs them, and for fatal ones pauses the log, notifies the user
 * and kills the process.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using CalleLix.ZALDETOR;
using CalleLix.ZALDETOR.Diagnostics;
using CalleLix.ZALDETOR.Forms;
using CalleLix.ZALDETOR.Streams;

namespace CalleLix.ZALDETOR 
{
	public abstract class Starter
	{
		public string AppKey;

		/// <summary>
		/// _controlfp from the C runtime sets the floating-point control word; Main passes
		/// _CW_DEFAULT with a full mask.
		/// </summary>
		[DllImport("msvcr70.dll", CallingConvention=CallingConvention.Cdecl)]
		protected static extern int _controlfp(int n, int mask);
		private const int _EM_OVERFLOW  = (0x00000004);
		private const int _MCW_EM       = (0x0008001F);
		private const int _EM_INVALID   = (0x00000010);
		private const int _CW_DEFAULT   = (0x0009001F);
 
		public RotatingFileTraceListener rftl;

		protected abstract void RunApp();

		public virtual void Quit()
		{
			if (LogStartupAndShutdown)
				LogInfo("Shutting down.");
			// Kill ends the process at once, so pending finally blocks and finalizers do not run.
			Process.GetCurrentProcess().Kill();
		}

		protected virtual void EHWorker(Exception ex, string Msg, bool Fatal)
		{
			DebugMessages.WriteException(ex,Msg);
			Trace.Flush();
			if (!Fatal)
			{
				return;
			}
			// The log listener is paused before the blocking dialog and the kill.
			if (rftl!=null)
			{
				rftl.Pause = true;
			}
			try
			{
				NotifyUserOfFatalError(ex,Msg);
			}
			catch (Exception e)
			{
				Microsoft.ApplicationBlocks.ExceptionManagement.ExceptionManager.Publish(e);
			}
			Quit();
		}

		protected virtual void NotifyUserOfFatalError(Exception ex, string Msg)
		{
			MessageBox.Show(null,string.Format("This application just experienced a fatal error:\n{0}",ex.ToString()),"Fatal Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
		}

		protected virtual void UEEH(object sender, UnhandledExceptionEventArgs e)
		{
			// The exception counts as fatal only when the runtime reports that the process is
			// terminating.
			EHWorker((Exception) e.ExceptionObject, string.Format("UEEH Invoked!  We are in trouble! IsTerminating={0}",e.IsTerminating), e.IsTerminating);
		}

		protected virtual void AUTE(object sender, ThreadExceptionEventArgs t)
		{
			// UI-thread exceptions are passed as non-fatal, so they are logged and the app keeps
			// running.
			EHWorker(t.Exception, "AUTE Invoked!  We are in trouble!", false);
		}

		public virtual Forms.Splash SplashScreen 
		{ get { return null; } }

		protected Starter()
		{
			// Hooking the handlers in the constructor covers everything Main does afterwards.
			AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(UEEH);
			Application.ThreadException += new ThreadExceptionEventHandler(AUTE);
		}

		public DictionaryEntry[] ParsedCommandLineArgs = new DictionaryEntry[0];
		public StringDictionary ParsedCommandLineArgsValuesByKey = new StringDictionary();

		protected virtual void ProcessArgs()
		{
			ParsedCommandLineArgs = Stuff.GetParsedCommandLineArgs();
			foreach (DictionaryEntry de in ParsedCommandLineArgs)
			{
				ParsedCommandLineArgsValuesByKey[(string)de.Key] = (string) de.Value;
			}
		}

		protected virtual void SetupFolders()
		{
			// The executable's folder is current until the per-user folder replaces it below.
			Environment.CurrentDirectory = Path.GetDirectoryName(Application.ExecutablePath);
			string AppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
			AppData = Stuff.ConcatPaths(AppData,AppKey);
			DebugMessages.WriteLine("User settings folder: {0}",AppData);
			Directory.CreateDirectory(AppData);
			Environment.CurrentDirectory = AppData;
		}

		protected void Install(Assembly a, string resourceName, string path)
		{
			// An existing file is never overwritten. A new copy is marked read-only and hidden.
			if (File.Exists(path)) return;
			Stream os = File.Create(path);
			Stream @is = a.GetManifestResourceStream(resourceName);
			StreamStuff.Write(os, @is);
			@is.Close();
			os.Close();
			new FileInfo(path).Attributes |= FileAttributes.ReadOnly | FileAttributes.Hidden;
		}

		protected virtual void SetupLog()
		{
			// The log lives under Logs and then Errors inside the current folder, so SetupFolders
			// must run first. Files are numbered errors_N.txt, each rolling over past 32768 bytes,
			// with 32 kept.
			rftl = new RotatingFileTraceListener(new 
				RotatingFile(
				string.Format(@"{0}{1}Logs{1}Errors{1}{2}",
				Environment.CurrentDirectory,
				Path.DirectorySeparatorChar,
				"errors_{0}.txt"),
				32768, 32));
			rftl.Pause = false;
			DebugMessages.WriteBlock("App Info", DebugMessages.AppInfo());
			Trace.Flush();
		}

		public bool SingleInstance = true;
		public bool LogStartupAndShutdown = true;

		public virtual int Main()
		{
			if (LogStartupAndShutdown)
				LogInfo("Starting up.");

			{

			try
			{
				ProcessArgs();
				SetupFolders();
				SetupLog();
				// This check runs only after folders and logging are set up.
				if (SingleInstance && !Stuff.IsOnlyInstance)
				{
					DebugMessages.WriteLine("Another instance exists!  Exiting!");
					return 0;
				}

				try
				{
					// Any failure of this call is published and startup continues.
					_controlfp (_CW_DEFAULT, 0xFFFFF);
				}
				catch (Exception e)
				{
					Microsoft.ApplicationBlocks.ExceptionManagement.ExceptionManager.Publish(e);
				}

				Form f = SplashScreen;
				if (f != null)
				{
					f.Show();
					// DoEvents lets the splash form paint before RunApp takes over the thread.
					Application.DoEvents();
				}
					
				RunApp();
			}
			catch (Exception e)
			{
				Microsoft.ApplicationBlocks.ExceptionManagement.ExceptionManager.Publish(e);
				// Startup failures are always treated as fatal. With the default EHWorker and Quit
				// the process is killed here, so the -1 below is reached only by overrides that
				// return.
				EHWorker(e, "App Quiter", true);
				return -1;
			}
			finally
			{
				if (LogStartupAndShutdown)
					LogInfo("Shutting down.");
			}
			return 0;
			
			}
		}

		protected virtual void LogInfo(string message)
		{
			try
			{
				// The entry assembly's full name serves as the event source, and any failure is
				// ignored.
				System.Diagnostics.EventLog.WriteEntry(Assembly.GetEntryAssembly().FullName,message,EventLogEntryType.Information);
			}
			catch (Exception) {}
		}
	}
}
