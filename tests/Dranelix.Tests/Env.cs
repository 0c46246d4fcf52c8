using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// The program's parts are static singletons, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dranelix.Tests
{
	/// <summary>
	/// Joins the program's parts in this process as MainForm.Main does: string resources,
	/// settings (the search host is the test server) and the proxy listener on a free port.
	/// </summary>
	public static class Env
	{
		public static readonly TestServer Server;
		public static readonly ProxyListener Proxy;
		static readonly Encoding latin1 = Encoding.GetEncoding("ISO-8859-1");

		static Env()
		{
			Helpers.InitializeResMgr(null, "Dranelix.Strings", typeof(Classifier).Assembly);
			Server = new TestServer();
			// as in Dranelix.exe.config; the program's settings store wins over the config file,
			// which Mono may read as empty on a pool thread of the test runner's domain
			AppSettings.Settings["ConnectionFilters"] = "Dranelix.LocalFileRedirectionFilter, Dranelix.GoogleConnectionFilter";
			AppSettings.Settings["GoogleDomains"] = "127.0.0.1:" + Server.Port;
			AppSettings.Settings["ProxyPort"] = "0";
			Proxy = new ProxyListener();
			Proxy.Start();
		}

		public static string Host { get { return "http://127.0.0.1:" + Server.Port; } }

		/// <summary>
		/// The classifier as Main leaves it when there is no learned data file yet.
		/// </summary>
		public static Classifier EmptyClassifier()
		{
			Classifier c = Classifier.GetClassifier();
			Assert.Throws<FileNotFoundException>(() => c.LoadData(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml")));
			return c;
		}

		public static string Get(string uri)
		{
			return Send("GET " + uri + " HTTP/1.1\r\nHost: test\r\nProxy-Connection: keep-alive\r\nAccept-Encoding: gzip\r\n\r\n");
		}

		/// <summary>
		/// Sends a request to the proxy as a browser does and returns all it answers until it closes.
		/// </summary>
		public static string Send(string request)
		{
			using (TcpClient client = new TcpClient("127.0.0.1", Proxy.Port))
			{
				client.ReceiveTimeout = 15000;
				NetworkStream stream = client.GetStream();
				byte[] bytes = latin1.GetBytes(request);
				stream.Write(bytes, 0, bytes.Length);
				MemoryStream reply = new MemoryStream();
				stream.CopyTo(reply);
				return latin1.GetString(reply.ToArray());
			}
		}
	}

	/// <summary>
	/// A tiny HTTP server on a free loopback port: a search engine (/ and /search?q=), a news page
	/// (/newsinfo.html) and a plain text page for any other path. It keeps the requests it got.
	/// </summary>
	public class TestServer
	{
		public readonly int Port;
		public readonly ArrayList Requests = ArrayList.Synchronized(new ArrayList());
		public volatile string NewsTag = "";
		public static readonly string[][] Documents = {
			new string[] { "http://www.casino.example/", "Casino jackpot bonus", "Win money now at the online casino: free bonus, jackpot slots and poker." },
			new string[] { "http://docs.example.org/csharp", "C# tutorial", "Classes, methods and exceptions explained with code examples in C#." },
		};
		protected TcpListener listener = new TcpListener(IPAddress.Loopback, 0);

		public TestServer()
		{
			listener.Start();
			Port = ((IPEndPoint)listener.LocalEndpoint).Port;
			Thread t = new Thread(Accept);
			t.IsBackground = true;
			t.Start();
		}

		public string LastRequest { get { return (string)Requests[Requests.Count - 1]; } }

		void Accept()
		{
			while (true)
			{
				TcpClient client = listener.AcceptTcpClient();
				ThreadPool.QueueUserWorkItem(Answer, client);
			}
		}

		void Answer(object state)
		{
			using (TcpClient client = (TcpClient)state)
			{
				NetworkStream stream = client.GetStream();
				StringBuilder request = new StringBuilder();
				while (request.ToString().IndexOf("\r\n\r\n") < 0)
				{
					int b = stream.ReadByte();
					if (b < 0)
						return;
					request.Append((char)b);
				}
				Requests.Add(request.ToString());
				string target = request.ToString().Split(' ')[1];
				string path = target.StartsWith("http://") ? target.Substring(target.IndexOf('/', 7)) : target;
				string reply;
				if (path == "/newsinfo.html")
					reply = Html("News", NewsTag);
				else if (path == "/")
					reply = Html("Home", "<form action=\"/search\"><input name=\"q\"></form>");
				else if (path.StartsWith("/search?"))
				{
					StringBuilder results = new StringBuilder();
					foreach (string[] d in Documents)
						results.Append("<p class=g><a href=\"" + d[0] + "\">" + d[1] + "</a><br><font size=-1>" + d[2]
							+ "<br><font color=#008000>" + d[0] + " - 3k - </font><nobr><a class=fl href=\"/search?q=cache:" + d[0]
							+ "\">Cached</a> - <a class=fl href=\"/search?q=related:" + d[0] + "\">Similar pages</a></nobr></font>\n");
					reply = Html("Results", results.ToString());
				}
				else
					reply = "HTTP/1.1 200 OK\r\nContent-Type: text/plain\r\n\r\nplain body of " + path;
				byte[] bytes = Encoding.ASCII.GetBytes(reply);
				stream.Write(bytes, 0, bytes.Length);
			}
		}

		static string Html(string title, string body)
		{
			return "HTTP/1.1 200 OK\r\nContent-Type: text/html\r\n\r\n<html><head><title>" + title + "</title></head><body>" + body + "</body></html>";
		}
	}

	/// <summary>
	/// Runs code in a new application domain, so the program's static parts start afresh there
	/// with the given settings (name, value, name, value ...).
	/// </summary>
	public static class Isolated
	{
		public static string Run(CrossAppDomainDelegate body, params string[] settings)
		{
			AppDomainSetup setup = new AppDomainSetup();
			setup.ApplicationBase = AppDomain.CurrentDomain.BaseDirectory;
			AppDomain domain = AppDomain.CreateDomain("isolated", null, setup);
			try
			{
				domain.SetData("settings", settings);
				domain.DoCallBack(body);
				return (string)domain.GetData("result");
			}
			finally
			{
				AppDomain.Unload(domain);
			}
		}

		/// <summary>
		/// Called first inside the new domain: the start's string resources and the settings.
		/// </summary>
		public static void Start()
		{
			Helpers.InitializeResMgr(null, "Dranelix.Strings", typeof(Classifier).Assembly);
			string[] settings = (string[])AppDomain.CurrentDomain.GetData("settings");
			for (int i = 0; i < settings.Length; i += 2)
				AppSettings.Settings[settings[i]] = settings[i + 1];
		}

		public static void Result(string result)
		{
			AppDomain.CurrentDomain.SetData("result", result);
		}
	}
}
