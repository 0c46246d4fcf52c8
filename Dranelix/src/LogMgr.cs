using System;
using System.Windows.Forms;

namespace Dranelix
{
	/// <summary>
	/// Summary description for LogMgr.
	/// </summary>
	public class LogMgr
	{
		[Flags]
		public enum LogLevel:uint {None=0u, Always=0u,
									  Error=1u,
                                      AppState=2u,
									  ProxyLevel=4u,
									  ProxyLevelHeaders=8u,
									  ProxyLevelBodies=16u,
									  FilterLevel=32u,
									  LocalFileRedirectionFilter=64u,
									  GoogleFilterLevel=128u,
									  GoogleParserLevel=256u,
              GoogleUriCommands=512u,
              UserRanking=1024u,
              Classifier=2048u,
              ClassifierDetails=4096u,
              NewsChecker=8192u,
              NewsCheckerDetails=16384u,
              All=4294967295u
		                           }

		// These are static because we want to be able to log from any other class 
		// and have it be pointing to the same file or listbox.
		protected static string logFileName = null;
		protected static int maxScreenLogLines = 0;

		protected static LogLevel logLevelFile = LogLevel.None;
		protected static LogLevel logLevelScreen = LogLevel.None;

		// the listbox we log to at runtime
		protected static ListBox logListBox = null;

		protected static bool isLogging = false;
		public static ListBox LogListBox
		{
			set { logListBox = value;}
		}
		public static bool IsLogging() {return isLogging;}
		
		static LogMgr()
		{
			// Read which log levels to read at start up
			Helpers.GetAppSettingInt("MaxScreenLogLines", ref maxScreenLogLines);

			Helpers.GetAppSettingString("LogFile", ref logFileName);
			Helpers.GetAppSettingLogLevel("logLevelFile", ref logLevelFile);
			Helpers.GetAppSettingLogLevel("logLevelScreen", ref logLevelScreen);
		}

    /// <summary>
    /// Calls compile away outside DEBUG builds, so IsLogging stays false in release builds.
    /// </summary>
    [System.Diagnostics.Conditional("DEBUG")]
    public static void MarkDebug()
    {
      isLogging = true;
    }

    [System.Diagnostics.Conditional("DEBUG")]
		public static void Log(string msg, LogLevel level) 
		{
			if(logFileName != null && (level & logLevelFile) == level)
			{
				try
				{
					// The file is opened and closed on every message, so it is never held open
					// between calls.
					System.IO.StreamWriter sw = System.IO.File.AppendText(logFileName);
					sw.WriteLine(System.DateTime.Now + ": " + msg);					
					sw.Close();
				}
				catch
				{
					// if this fails we ignore this error for now.
				}
			}

			Log2ListBox(msg,level);
		}
		protected static void Log2ListBox(string msg, LogLevel level)
		{
			if (logListBox == null)
				return;

			// A message reaches the screen only when every bit of its level is enabled. A combined
			// level needs all its parts enabled.
			if((level & logLevelScreen) == level) 
			{
				// With zero lines allowed, the trimming loop would call RemoveAt on an empty list
				// and throw.
				if(maxScreenLogLines <= 0)
					return;
				
				try
				{
					logListBox.BeginUpdate();
				
					// make sure we don't have too many lines....
					while(maxScreenLogLines<(logListBox.Items.Count+1))
					{
						logListBox.Items.RemoveAt(0);
					}
					// add new line at the end.
					logListBox.Items.Add(System.DateTime.Now + ": " + msg);
				
					logListBox.EndUpdate();
					// Selecting the last item scrolls the newest line into view.
					logListBox.SelectedIndex = logListBox.Items.Count - 1;
					
				}
				catch
				{
					// if this fails we ignore this error for now.
				}
			}

			// else, just ignore this message for now.
		}


	}
}
