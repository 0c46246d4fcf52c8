using System;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Windows.Forms;

namespace Dranelix
{
	/// <summary>
	/// The program's window: one list that LogMgr writes its screen lines to.
	/// </summary>
	public class MainForm : Form
	{
		protected ListBox logListBox = new ListBox();

		public MainForm()
		{
			Text = "Dranelix";
			Width = 640;
			Height = 400;
			logListBox.Dock = DockStyle.Fill;
			Controls.Add(logListBox);
		}

		/// <summary>
		/// Loads the settings and the learned data from beside the exe, runs the proxy and the
		/// window, and saves both files when the message loop ends (window closed, or a remote
		/// RemotingClass.ShutdownApp call on the IPC port "Dranelix").
		/// </summary>
		[STAThread]
		static void Main()
		{
			Helpers.InitializeResMgr(null, "Dranelix.Strings", null);
			string settingsFile = Helpers.AssemblyDir + "AppSettings.xml";
			string classifierFile = Helpers.AssemblyDir + "ClassifierConfig.xml";
			if (File.Exists(settingsFile))
				AppSettings.Settings.Load(settingsFile);
			string loadError = null;
			try
			{
				Classifier.GetClassifier().LoadData(classifierFile);
			}
			catch (Exception e)
			{
				loadError = e.Message;
			}

			LogMgr.MarkDebug();
			MainForm form = new MainForm();
			LogMgr.LogListBox = form.logListBox;
			if (loadError != null)
				LogMgr.Log("No learned data loaded: " + loadError, LogMgr.LogLevel.AppState);

			ProxyListener listener = new ProxyListener();
			listener.Start();
			NewsChecker.Checker.Start(24 * 60 * 60 * 1000, true);
			ChannelServices.RegisterChannel(new IpcChannel("Dranelix"), false);
			RemotingConfiguration.RegisterWellKnownServiceType(typeof(SetupActions.RemotingClass), "RemotingClass", WellKnownObjectMode.Singleton);

			Application.Run(form);

			listener.Stop();
			Classifier.GetClassifier().SaveData(classifierFile);
			AppSettings.Settings.Save(settingsFile);
			LogMgr.Log("Settings and learned data saved", LogMgr.LogLevel.AppState);
		}
	}
}
