/*
 * Tests the built program from outside: Dranelix.exe and the setup tool run as separate mono
 * processes, while the news check and logging run inside the test process. The first test starts
 * the program in a temporary folder with its own settings file and learned-data file, waits for
 * the proxy to listen, and ends the program with a remote ShutdownApp call. It then checks that
 * both files were written again with their contents kept. The other tests cover
 * StopRunningInstance, NewsChecker together with the news icon on proxied search pages, and
 * LogMgr's level routing, where the logging test uses a new application domain.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Dranelix.Tests
{
	public class ProgramTests
	{
		/// <summary>
		/// The build output folder; the program's files are copied from here into the test folder.
		/// </summary>
		static string BinDir { get { return Path.GetDirectoryName(typeof(MainForm).Assembly.Location); } }

		static Process Mono(string exe, string args)
		{
			// The exe path is quoted, so a folder name with spaces stays a single argument.
			ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + exe + "\" " + args);
			start.UseShellExecute = false;
			return Process.Start(start);
		}

		static int FreePort()
		{
			// Port 0 lets the system choose a free port, which is read back and then released for
			// the program to bind.
			TcpListener l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			int port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return port;
		}

		[Fact]
		public void Program_loads_its_files_runs_and_saves_them_after_a_remote_ShutdownApp()
		{
			string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			Directory.CreateDirectory(dir);
			// These four files go beside the copied exe, because Main reads and writes its
			// settings and learned data in the exe's own folder.
			foreach (string f in new string[] { "Dranelix.exe", "Dranelix.exe.config", "MathExt.dll", "SetupActions.exe" })
				File.Copy(Path.Combine(BinDir, f), Path.Combine(dir, f));
			int port = FreePort();
			// A new AppSettings instance, so the process-wide AppSettings.Settings of the tests is
			// left untouched; testKey is a key the program does not use, to show Save keeps loaded
			// keys.
			AppSettings settings = new AppSettings();
			settings["ProxyPort"] = port.ToString();
			settings["testKey"] = "kept";
			settings.Save(Path.Combine(dir, "AppSettings.xml"));
			ClassifierConfig learned = new ClassifierConfig();
			learned.explicitHamURLs["http://kept.example/"] = 1;
			learned.SaveData(Path.Combine(dir, "ClassifierConfig.xml"));
			// Old write times let the checks after exit tell that Main's save rewrote both files.
			File.SetLastWriteTime(Path.Combine(dir, "AppSettings.xml"), new DateTime(2000, 1, 1));
			File.SetLastWriteTime(Path.Combine(dir, "ClassifierConfig.xml"), new DateTime(2000, 1, 1));

			Process program = Mono(Path.Combine(dir, "Dranelix.exe"), "");
			try
			{
				// the proxy answers on the port from the loaded settings file
				bool listening = false;
				// Up to 300 tries 100 ms apart, about 30 seconds, for mono to start and the proxy
				// to bind the port from the settings file.
				for (int i = 0; i < 300 && !listening; i++)
				{
					try { new TcpClient("127.0.0.1", port).Close(); listening = true; }
					catch (SocketException) { Thread.Sleep(100); }
				}
				Assert.True(listening);
				ChannelServices.RegisterChannel(new IpcClientChannel(), false);
				SetupActions.RemotingClass remote = (SetupActions.RemotingClass)Activator.GetObject(
					typeof(SetupActions.RemotingClass), "ipc://Dranelix/RemotingClass");
				// the IPC channel is registered just after the proxy starts
				for (int i = 0; ; i++)
				{
					// Retries up to 51 calls in all; the RemotingException from the last failed
					// try is rethrown.
					try { remote.ShutdownApp(); break; }
					catch (System.Runtime.Remoting.RemotingException) { if (i == 50) throw; Thread.Sleep(100); }
				}
				// ShutdownApp ends the message loop; Main then stops the listener and saves both
				// files before the process exits.
				Assert.True(program.WaitForExit(15000));
			}
			finally
			{
				// Kills the program only when it is still running, so a failed assertion does not
				// leave it behind.
				if (!program.HasExited)
					program.Kill();
			}
			Assert.True(File.GetLastWriteTime(Path.Combine(dir, "AppSettings.xml")).Year > 2000);
			Assert.Contains("<Setting key=\"testKey\" value=\"kept\" />", File.ReadAllText(Path.Combine(dir, "AppSettings.xml")));
			Assert.True(File.GetLastWriteTime(Path.Combine(dir, "ClassifierConfig.xml")).Year > 2000);
			// The explicit ham URL set to 1 before start has passed through LoadData at start and
			// SaveData at exit.
			Assert.Equal(1, ClassifierConfig.LoadData(Path.Combine(dir, "ClassifierConfig.xml")).explicitHamURLs["http://kept.example/"]);
			Directory.Delete(dir, true);
		}

		[Fact]
		public void StopRunningInstance_ends_every_process_of_that_name()
		{
			// A process-specific name, so StopRunningInstance matches only the two copies of sleep
			// started here.
			string name = "drxsleep" + Process.GetCurrentProcess().Id % 10000;
			string copy = Path.Combine(Path.GetTempPath(), name);
			File.Copy("/bin/sleep", copy, true);
			Process first = Process.Start(copy, "60");
			Process second = Process.Start(copy, "60");
			Process setup = Mono(typeof(SetupActions.RemotingClass).Assembly.Location, "StopRunningInstance " + name);
			// Both sleeps run for 60 seconds, so their exit within 5 seconds shows the setup tool
			// ended them.
			Assert.True(setup.WaitForExit(20000));
			Assert.True(first.WaitForExit(5000));
			Assert.True(second.WaitForExit(5000));
			File.Delete(copy);
		}

		[Fact]
		public void Newer_news_activates_the_info_icon_until_its_page_is_visited()
		{
			string newsUrl = Env.Host + "/news/7.html";
			WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", Env.Server.Port);
			// The served news id 7 equals the last one seen, so it is not newer and showInfo must
			// stay unset.
			AppSettings.Settings["lastNewsId"] = "7";
			AppSettings.Settings.Remove("showInfo");
			// news that is not newer than the last one seen stays hidden
			Env.Server.NewsTag = "<newsinfo url=\"" + newsUrl + "\" newsid=\"7\" title=\"Seven\">";
			// The count taken before Start lets the loop wait for the checker's own request.
			int requests = Env.Server.Requests.Count;
			NewsChecker.Checker.Start(24 * 60 * 60 * 1000, true);
			for (int i = 0; i < 100 && Env.Server.Requests.Count == requests; i++)
				Thread.Sleep(100);
			Assert.StartsWith("GET http://news.example.com/newsinfo.html ", Env.Server.LastRequest);
			// Gives the checker time to handle the reply before checking that showInfo is still
			// unset.
			Thread.Sleep(1000);
			Assert.Null(AppSettings.Settings["showInfo"]);

			// 6 is below the served id 7, so the next check treats the news as newer.
			AppSettings.Settings["lastNewsId"] = "6";
			NewsChecker.Checker.Start(24 * 60 * 60 * 1000, true);
			for (int i = 0; i < 100 && AppSettings.Settings["showInfo"] == null; i++)
				Thread.Sleep(100);
			Assert.Equal("true", AppSettings.Settings["showInfo"]);
			Assert.Equal("7", AppSettings.Settings["lastNewsId"]);
			// A home page fetched through the proxy now carries the news icon linked to the news
			// URL.
			Assert.Contains("<a href=\"" + newsUrl + "\" target=\"_blank\"><img align=\"absmiddle\" border=\"0\" alt=\"News - click to read\" title=\"News - click to read\" src=\"./UI2534251/BrowserBarLogoNews.gif\">",
				Env.Get(Env.Host + "/"));

			// Visiting the news page through the proxy sets showInfo to false, and the plain logo
			// comes back.
			Env.Get(newsUrl);
			Assert.Equal("false", AppSettings.Settings["showInfo"]);
			Assert.Contains("BrowserBarLogo.gif", Env.Get(Env.Host + "/"));
		}

		[Fact]
		public void Log_lines_go_to_the_list_and_the_file_by_their_levels()
		{
			string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".log");
			// A new domain, so LogMgr's statics start from the settings passed after the delegate.
			string screen = Isolated.Run(() =>
			{
				Isolated.Start();
				ListBox list = new ListBox();
				LogMgr.LogListBox = list;
				// Error goes to both outputs, ProxyLevel goes to the file only and
				// GoogleParserLevel goes to neither; with MaxScreenLogLines 2 the list keeps only
				// the last two errors.
				LogMgr.Log("error one", LogMgr.LogLevel.Error);
				LogMgr.Log("proxy line", LogMgr.LogLevel.ProxyLevel);
				LogMgr.Log("parser line", LogMgr.LogLevel.GoogleParserLevel);
				LogMgr.Log("error two", LogMgr.LogLevel.Error);
				LogMgr.Log("error three", LogMgr.LogLevel.Error);
				string items = "";
				foreach (object item in list.Items)
					items += item.ToString().Substring(item.ToString().IndexOf(": ") + 2) + "|";
				Isolated.Result(items);
			}, "LogFile", file, "logLevelFile", "Error, ProxyLevel", "logLevelScreen", "Error", "MaxScreenLogLines", "2");
			Assert.Equal("error two|error three|", screen);
			string[] lines = File.ReadAllLines(file);
			File.Delete(file);
			Assert.Equal(new string[] { "error one", "proxy line", "error two", "error three" },
				Array.ConvertAll(lines, l => l.Substring(l.IndexOf(": ") + 2)));
		}
	}
}
