/*
 * Integration tests that send requests through the running proxy with Env and check two things:
 * the reply the client gets, and the request the test server last received. The search tests first
 * train or empty the classifier. They then follow links scraped from the rewritten page, so each
 * later request depends on the links the proxy inserted into the earlier one. Several tests change
 * the shared AppSettings.Settings and refresh the proxy settings from them. Two tests call
 * HTMLModifications and HTTPUtility directly without a request.
 */
using System;
using System.Collections;
using System.Net;
using System.Text.RegularExpressions;
using System.Web;
using Xunit;
using Category = Dranelix.Classifier.Category;

namespace Dranelix.Tests
{
	public class ProxyTests
	{
		/// <summary>
		/// The search address on the test host; the tests expect its results to include the casino
		/// and docs pages asserted below.
		/// </summary>
		static string Search { get { return Env.Host + "/search?q=casino"; } }

		/// <summary>
		/// The decoded href of the first link on the page whose address holds the given text.
		/// </summary>
		static string Link(string page, string part)
		{
			// Regex.Escape makes characters such as % in the part match literally, and the value
			// stops at the closing quote; HtmlDecode turns entities such as &amp; back into
			// characters so the link can be requested.
			Match m = Regex.Match(page, "href=\"([^\"]*" + Regex.Escape(part) + "[^\"]*)\"");
			Assert.True(m.Success, "no link with " + part);
			return WebUtility.HtmlDecode(m.Groups[1].Value);
		}

		static string RatingPart(string cat, string url)
		{
			return "X31243434X=" + cat + "%3a" + HttpUtility.UrlEncode(url);
		}

		[Fact]
		public void Plain_page_is_relayed_with_HTTP_1_0_and_Connection_Close()
		{
			string reply = Env.Get(Env.Host + "/page");
			Assert.StartsWith("HTTP/1.0 200 OK\r\n", reply);
			Assert.EndsWith("\r\n\r\nplain body of /page", reply);
			// LastRequest shows what the proxy forwarded: a path-only request line, HTTP/1.0,
			// Connection: Close and no Proxy-Connection header.
			Assert.StartsWith("GET /page HTTP/1.0\r\n", Env.Server.LastRequest);
			Assert.Contains("\r\nConnection: Close\r\n", Env.Server.LastRequest);
			Assert.DoesNotContain("Proxy-Connection", Env.Server.LastRequest);
		}

		[Fact]
		public void With_an_upstream_proxy_the_absolute_request_goes_there()
		{
			// The upstream proxy is the test server itself, so a request for the unresolvable
			// .invalid host can only succeed if it is forwarded there with the absolute address.
			AppSettings.Settings["UseHTTPProxy"] = "true";
			AppSettings.Settings["HTTPProxyAddress"] = "127.0.0.1";
			AppSettings.Settings["HTTPProxyPort"] = Env.Server.Port.ToString();
			ServerSocketInfo.RefreshProxySettings();
			try
			{
				string reply = Env.Get("http://unknown-host.invalid/page");
				Assert.EndsWith("plain body of /page", reply);
				Assert.StartsWith("GET http://unknown-host.invalid/page HTTP/1.0\r\n", Env.Server.LastRequest);
			}
			finally
			{
				// Removing the flag and refreshing again lets later tests connect directly.
				AppSettings.Settings.Remove("UseHTTPProxy");
				ServerSocketInfo.RefreshProxySettings();
			}
		}

		[Fact]
		public void Search_page_gets_toolbar_and_flag_and_rating_links_per_result()
		{
			ClassifierTests.Trained();
			string page = Env.Get(Search);
			// Without Accept-Encoding the origin has no reason to compress, so the body can be
			// rewritten as text.
			Assert.DoesNotContain("Accept-Encoding", Env.Server.LastRequest);
			Assert.Contains("<script Language=\"JavaScript\" src=\"./UI2534251/ui.js\"></script>", page);
			Assert.Contains("<body onload=\"UI2534251_startTimer();\">", page);
			Assert.Contains("id=\"UI2534251\"", page);
			Assert.Contains("Show:", page);
			Assert.Contains("BrowserBarCat1On.gif", page);
			Assert.Contains("BrowserBarLogo.gif", page);
			Assert.Contains("FlagCat3.gif\">&nbsp;<a href=\"http://www.casino.example/\"", page);
			Assert.Contains("FlagCat1.gif\">&nbsp;<a href=\"http://docs.example.org/csharp\"", page);
			// Each test document must get three rating links, one for each of CAT1 to CAT3.
			foreach (string[] doc in TestServer.Documents)
				foreach (string cat in new string[] { "CAT1", "CAT2", "CAT3" })
					Assert.Contains(RatingPart(cat, doc[0]), page);
			Assert.Contains("id=\"UI2534251\"", Env.Get(Env.Host + "/"));
		}

		[Fact]
		public void Rating_link_marks_the_result_and_neutral_link_undoes_it()
		{
			Classifier c = Env.EmptyClassifier();
			string url = TestServer.Documents[0][0];
			// Following the CAT3 link for the first result is expected to re-request the original
			// search and store an explicit Spam rating.
			string page = Env.Get(Link(Env.Get(Search), RatingPart("CAT3", url)));
			Assert.StartsWith("GET /search?q=casino HTTP/1.0", Env.Server.LastRequest);
			Assert.Contains("title=\"You rated this result as Spam.\" src=\"./UI2534251/FlagCat3.gif\">&nbsp;<a href=\"" + url, page);
			Assert.Contains("Cat3Sel.gif", page);
			bool isExplicit;
			double prob;
			string info;
			Assert.Equal(Category.SPAM, c.GetCategory(url, "", out isExplicit, out prob, out info));
			Assert.True(isExplicit);

			// The CAT0 link removes the explicit rating again, and with it the selected Spam icon.
			page = Env.Get(Link(page, RatingPart("CAT0", url)));
			c.GetCategory(url, "", out isExplicit, out prob, out info);
			Assert.False(isExplicit);
			Assert.DoesNotContain("Cat3Sel.gif", page);
		}

		[Fact]
		public void Toolbar_switch_dims_a_hidden_category_and_keeps_the_choice()
		{
			// The first result is marked Spam so that hiding that category has a flag to dim.
			Env.EmptyClassifier().MarkAsCategory(TestServer.Documents[0][0], "", Category.SPAM);
			string page = Env.Get(Link(Env.Get(Search), "CMD%3aCAT3_OFF"));
			Assert.Equal("false", AppSettings.Settings["showSpam"]);
			Assert.Contains("FlagCat3Dimmed.gif", page);
			Assert.Contains("class=\"UI2534251_T_0\"", page);
			Assert.Contains("BrowserBarCat3Off.gif", page);

			// CAT3_ON writes "true" back, so the setting ends as it began.
			page = Env.Get(Link(page, "CMD%3aCAT3_ON"));
			Assert.Equal("true", AppSettings.Settings["showSpam"]);
			Assert.Contains("FlagCat3.gif", page);
			Assert.DoesNotContain("Dimmed", page);
		}

		[Fact]
		public void Queued_edits_land_at_their_original_positions()
		{
			HTMLModifications html = new HTMLModifications("<p>one two three</p>");
			// Positions count in the original text, so the "]" at 6 lands after "one" although "["
			// shifted the string.
			html.Insert(3, "[", null);
			Assert.Equal("<p>[one two three</p>", html.ModifiedHTML);
			html.Insert(6, "]", null);
			Assert.Equal("<p>[one] two three</p>", html.ModifiedHTML);
			html.Insert(11, "|", null);
			// A delete starting at 7, behind the insert already queued at 11, is expected to
			// throw.
			Assert.Throws<ApplicationException>(() => html.Delete(7, 9, null));
		}

		[Fact]
		public void Changed_tag_keeps_its_attributes_and_content_type_is_the_media_type()
		{
			HTMLModifications html = new HTMLModifications("<input type=checkbox checked>");
			Hashtable attribs = new Hashtable();
			attribs["name"] = "x";
			Assert.True(html.ChangeTag(0, "input", attribs, false));
			Assert.Contains(" type=\"checkbox\"", html.ModifiedHTML);
			// The value-less checked attribute comes back written as checked="True".
			Assert.Contains(" checked=\"True\"", html.ModifiedHTML);
			string content, encoding;
			HTTPUtility.GetContentType("HTTP/1.1 200 OK\r\nContent-Type: multipart/form-data; boundary=xyz\r\n\r\n", out content, out encoding);
			// Only the media type is returned, without the boundary parameter.
			Assert.Equal("multipart/form-data", content);
		}

		[Fact]
		public void UI_files_are_answered_from_htmlUI()
		{
			// The UI path is answered by the proxy itself even on a foreign host.
			string js = Env.Get("http://www.google.com/UI2534251/ui.js");
			Assert.StartsWith("HTTP/1.0 200 OK\r\nContent-Type: application/x-javascript\r\nConnection: Close\r\n\r\n", js);
			Assert.Contains("function UI2534251_startTimer()", js);
			string gif = Env.Get(Env.Host + "/UI2534251/FlagCat1.gif");
			Assert.StartsWith("HTTP/1.0 200 OK\r\nContent-Type: image/gif\r\n", gif);
			Assert.Contains("\r\n\r\nGIF89a", gif);
		}

		[Fact]
		public void Requests_that_cannot_be_answered_are_closed()
		{
			// A CONNECT, a missing UI file, a path climbing out with "..", and an unreachable port
			// 1 each get an empty reply.
			Assert.Equal("", Env.Send("CONNECT www.example.com:443 HTTP/1.1\r\nHost: www.example.com\r\n\r\n"));
			Assert.Equal("", Env.Get("http://www.google.com/UI2534251/missing.gif"));
			Assert.Equal("", Env.Get("http://www.google.com/UI2534251/../../Dranelix.exe.config"));
			Assert.Equal("", Env.Get("http://127.0.0.1:1/page"));
		}
	}
}
