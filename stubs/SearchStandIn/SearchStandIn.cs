// STAND-IN: not part of the product. It replaces, on this machine, the search engine and the
// news server that Dranelix.exe cannot reach here: an HTTP/1.0 server on 127.0.0.1 that the
// proxy reaches as its upstream proxy (UseHTTPProxy, HTTPProxyAddress, HTTPProxyPort) and that
// NewsChecker reaches through http_proxy.
//   /                 a home page with a search form
//   /search?q=...     the documents of documents.txt that hold a word of the query
//   /newsinfo.html    the path of the News_URL string: a <newsinfo> tag from the values in news.txt
//   anything else     404
// Usage: SearchStandIn.exe PORT [FOLDER with documents.txt and news.txt]
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SearchStandIn
{
	public class Program
	{
		static string folder;

		static void Main(string[] args)
		{
			folder = args.Length > 1 ? args[1] : AppDomain.CurrentDomain.BaseDirectory;
			TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
			listener.Start();
			while (true)
			{
				TcpClient client = listener.AcceptTcpClient();
				ThreadPool.QueueUserWorkItem(Answer, client);
			}
		}

		static void Answer(object state)
		{
			using (TcpClient client = (TcpClient)state)
			{
				NetworkStream stream = client.GetStream();
				StreamReader reader = new StreamReader(stream, Encoding.ASCII);
				string[] requestLine = (reader.ReadLine() ?? "").Split(' ');
				while (!string.IsNullOrEmpty(reader.ReadLine())) { }
				string target = requestLine.Length > 1 ? requestLine[1] : "/";
				// An absolute URI (the proxy's request form) is cut down to its path.
				if (target.StartsWith("http://"))
				{
					int slash = target.IndexOf('/', "http://".Length);
					target = slash < 0 ? "/" : target.Substring(slash);
				}
				string status = "200 OK";
				string body;
				if (target == "/")
					body = Page("Search", "<form action=\"/search\"><input name=\"q\" size=\"40\"> <input type=\"submit\" value=\"Search\"></form>");
				else if (target.StartsWith("/search?"))
					body = Results(Query(target));
				else if (target == "/newsinfo.html")
					body = News();
				else
				{
					status = "404 Not Found";
					body = Page("Not found", "Not found: " + WebUtility.HtmlEncode(target));
				}
				byte[] bytes = Encoding.GetEncoding("ISO-8859-1").GetBytes(
					"HTTP/1.0 " + status + "\r\nContent-Type: text/html\r\nConnection: close\r\n\r\n" + body);
				stream.Write(bytes, 0, bytes.Length);
			}
		}

		static string Page(string title, string body)
		{
			return "<html><head><title>" + title + "</title></head><body>" + body + "</body></html>";
		}

		static string Query(string target)
		{
			foreach (string arg in target.Substring(target.IndexOf('?') + 1).Split('&'))
				if (arg.StartsWith("q="))
					return Uri.UnescapeDataString(arg.Substring(2).Replace('+', ' '));
			return "";
		}

		/// <summary>
		/// Each line of documents.txt is URL, title and text, separated by tabs; a document is a
		/// hit when its title or text holds any word of the query.
		/// </summary>
		static string Results(string query)
		{
			string[] words = query.ToLower().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			StringBuilder hits = new StringBuilder();
			foreach (string line in File.ReadAllLines(Path.Combine(folder, "documents.txt")))
			{
				string[] doc = line.Split('\t');
				if (doc.Length < 3)
					continue;
				string text = (doc[1] + " " + doc[2]).ToLower();
				if (Array.Exists(words, w => text.Contains(w)))
				{
					string url = WebUtility.HtmlEncode(doc[0]);
					hits.Append("<p class=g><a href=\"" + url + "\">" + WebUtility.HtmlEncode(doc[1]) + "</a><br><font size=-1>"
						+ WebUtility.HtmlEncode(doc[2]) + "<br><font color=#008000>" + url + " - 3k - </font><nobr><a class=fl href=\"/search?q=cache:"
						+ url + "\">Cached</a> - <a class=fl href=\"/search?q=related:" + url + "\">Similar pages</a></nobr></font>\n");
				}
			}
			return Page(WebUtility.HtmlEncode(query) + " - Search", "<p>Results for <b>" + WebUtility.HtmlEncode(query) + "</b></p>\n" + hits);
		}

		/// <summary>
		/// news.txt holds the lines url=..., newsid=... and title=...; it is read on every request.
		/// </summary>
		static string News()
		{
			string url = "", newsId = "", title = "";
			foreach (string line in File.ReadAllLines(Path.Combine(folder, "news.txt")))
			{
				int eq = line.IndexOf('=');
				if (eq < 0)
					continue;
				string value = WebUtility.HtmlEncode(line.Substring(eq + 1).Trim());
				switch (line.Substring(0, eq).Trim())
				{
					case "url": url = value; break;
					case "newsid": newsId = value; break;
					case "title": title = value; break;
				}
			}
			return Page("News", "<newsinfo url=\"" + url + "\" newsid=\"" + newsId + "\" title=\"" + title + "\">");
		}
	}
}
