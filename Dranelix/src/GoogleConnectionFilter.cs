/*
 * Acts as a connection filter for Google pages, rewriting both the outgoing request and the
 * downloaded HTML. On the request side, SpoolRequestHeader strips headers, pulls out a command
 * argument that this class embedded in its own links, and stores the cleaned header. On the
 * response side, ModifyDownloadedHTML injects a toolbar, and on web-search pages it also adds
 * per-result category icons and rating links. The HTML comes from templates that the static
 * constructor registers in a shared table and that GetHTMLFragment expands with the current
 * settings and request URI. SpoolRequestHeader must run first, because it sets requestHeader,
 * uriCommand and parseWebSearchResults, which later steps read. Display settings are stored as
 * "true"/"false" strings in AppSettings and are shared by every instance.
 */
using System;
using System.Net;
using System.Text;
using System.Web;
using System.Collections;

namespace Dranelix
{
	/// <summary>
	/// Each instance keeps per-request state in uriCommand, parseWebSearchResults and
	/// requestHeader. The fragment table, the domain list and the display settings are static and
	/// shared by all instances.
	/// </summary>
	public class GoogleConnectionFilter : ConnectionFilter
	{
		/// <summary>
		/// Maps a fragment id to its template text, with UNIQUE_ID and HTML_RES_DIR already
		/// substituted. Only the static constructor fills it, so after type initialisation it is
		/// only read.
		/// </summary>
		protected static Hashtable htmlFragments = new Hashtable();

		/// <summary>
		/// Resolves the two placeholders once, at registration. With HTML_RES_DIR set to "./", a
		/// source like "./&lt;id&gt;/ui.js" resolves against the page's own URL. Hashtable.Add
		/// throws ArgumentException on a duplicate id, so each id can be registered only once.
		/// </summary>
		protected static void AddHTMLFragment(string id, string htmlFragment)
		{
			htmlFragment = htmlFragment.Replace("[#*UNIQUE_ID*#]", uniqueID);
			htmlFragment = htmlFragment.Replace("[#*HTML_RES_DIR*#]", "./");
			htmlFragments.Add(id, htmlFragment);
		}

		/// <summary>
		/// Returns null for an unregistered id. Otherwise it builds the result in this order:
		/// category and info sub-fragments, the info URL, command URIs, then positional insertions.
		/// Sub-fragments are expanded recursively with the same insertions.
		/// </summary>
		protected string GetHTMLFragment(string id, params string[] insertions)
		{
			string s = (htmlFragments[id] as string);
			if (s == null)
				return null;

			StringBuilder builder = new StringBuilder(s);
			// Presence is tested on the raw template s, not on builder. The recursive call for the
			// chosen Show or Hide fragment has already resolved that fragment's own command URI
			// placeholders before it is spliced in.
			if (s.IndexOf("[#*MainUIBody_ShowHam*#]") >= 0)
			{
				if (ShowHam)
					builder.Replace("[#*MainUIBody_ShowHam*#]", GetHTMLFragment("MainUIBody_ShowHam", insertions));
				else
					builder.Replace("[#*MainUIBody_ShowHam*#]", GetHTMLFragment("MainUIBody_HideHam", insertions));
			}
			if (s.IndexOf("[#*MainUIBody_ShowComm*#]") >= 0)
			{
				if (ShowComm)
					builder.Replace("[#*MainUIBody_ShowComm*#]", GetHTMLFragment("MainUIBody_ShowComm", insertions));
				else
					builder.Replace("[#*MainUIBody_ShowComm*#]", GetHTMLFragment("MainUIBody_HideComm", insertions));
			}
			if (s.IndexOf("[#*MainUIBody_ShowSpam*#]") >= 0)
			{
				if (ShowSpam)
					builder.Replace("[#*MainUIBody_ShowSpam*#]", GetHTMLFragment("MainUIBody_ShowSpam", insertions));
				else
					builder.Replace("[#*MainUIBody_ShowSpam*#]", GetHTMLFragment("MainUIBody_HideSpam", insertions));
			}
			if (s.IndexOf("[#*MainUIBody_Info*#]") >= 0)
			{
				if (ShowInfo)
					builder.Replace("[#*MainUIBody_Info*#]", GetHTMLFragment("MainUIBody_Info_Active", insertions));
				else
					builder.Replace("[#*MainUIBody_Info*#]", GetHTMLFragment("MainUIBody_Info_Passive", insertions));
			}
			// Replaced unconditionally and HTML-encoded for use inside an href attribute. When the
			// placeholder is absent, Replace leaves the text unchanged.
			builder.Replace("[#*MainUIBody_Info_Url*#]", WebUtility.HtmlEncode(InfoURL));
			// Each command URI is the current request URI plus a command added by AddArgument2URI,
			// HTML-encoded. SpoolRequestHeader later removes that argument again, so requestHeader
			// must already be set when this runs.
			if (s.IndexOf("[#*COMMAND_URI_SPAM_OFF*#]") >= 0)
			{
				builder.Replace("[#*COMMAND_URI_SPAM_OFF*#]",
					WebUtility.HtmlEncode(HTTPUtility.AddArgument2URI(HTTPUtility.GetRequestURI(requestHeader), DEFAULT_QUERY, DEFAULT_ARGUMENT_NAME, "CMD:CAT3_OFF")));
			}
			if (s.IndexOf("[#*COMMAND_URI_SPAM_ON*#]") >= 0)
			{
				builder.Replace("[#*COMMAND_URI_SPAM_ON*#]",
					WebUtility.HtmlEncode(HTTPUtility.AddArgument2URI(HTTPUtility.GetRequestURI(requestHeader), DEFAULT_QUERY, DEFAULT_ARGUMENT_NAME, "CMD:CAT3_ON")));
			}
			if (s.IndexOf("[#*COMMAND_URI_COMM_OFF*#]") >= 0)
			{
				builder.Replace("[#*COMMAND_URI_COMM_OFF*#]",
					WebUtility.HtmlEncode(HTTPUtility.AddArgument2URI(HTTPUtility.GetRequestURI(requestHeader), DEFAULT_QUERY, DEFAULT_ARGUMENT_NAME, "CMD:CAT2_OFF")));
			}
			if (s.IndexOf("[#*COMMAND_URI_COMM_ON*#]") >= 0)
			{
				builder.Replace("[#*COMMAND_URI_COMM_ON*#]",
					WebUtility.HtmlEncode(HTTPUtility.AddArgument2URI(HTTPUtility.GetRequestURI(requestHeader), DEFAULT_QUERY, DEFAULT_ARGUMENT_NAME, "CMD:CAT2_ON")));
			}
			if (s.IndexOf("[#*COMMAND_URI_HAM_OFF*#]") >= 0)
			{
				builder.Replace("[#*COMMAND_URI_HAM_OFF*#]",
					WebUtility.HtmlEncode(HTTPUtility.AddArgument2URI(HTTPUtility.GetRequestURI(requestHeader), DEFAULT_QUERY, DEFAULT_ARGUMENT_NAME, "CMD:CAT1_OFF")));
			}
			if (s.IndexOf("[#*COMMAND_URI_HAM_ON*#]") >= 0)
			{
				builder.Replace("[#*COMMAND_URI_HAM_ON*#]",
					WebUtility.HtmlEncode(HTTPUtility.AddArgument2URI(HTTPUtility.GetRequestURI(requestHeader), DEFAULT_QUERY, DEFAULT_ARGUMENT_NAME, "CMD:CAT1_ON")));
			}
			// Argument i replaces "[#*INSERTION_i*#]". For example, "SearchResultUIBodyBegin_SPAM"
			// with ("info", "Dimmed") gets alt/title "info" and image "FlagCat3Dimmed.gif".
			// Placeholders with no matching argument stay in the output as written.
			for (int index = 0; index < insertions.Length; index++)
			{
				string insertion = insertions[index];
				builder.Replace("[#*INSERTION_" + index + "*#]", insertion);
			}
			return builder.ToString();
		}

		/// <summary>
		/// A missing setting reads as true. Only the exact string "true" reads as true afterwards,
		/// so a stored "True" reads as false. The setter always writes lowercase "true" or "false".
		/// </summary>
		protected static bool ShowHam
		{
			get
			{
				string s = AppSettings.Settings["showHam"];
				if (s == null)
					return true;
				return s == "true";
			}
			set
			{
				AppSettings.Settings["showHam"] = (value ? "true" : "false");
			}
		}

		protected static bool ShowComm
		{
			get
			{
				string s = AppSettings.Settings["showComm"];
				if (s == null)
					return true;
				return s == "true";
			}
			set
			{
				AppSettings.Settings["showComm"] = (value ? "true" : "false");
			}
		}

		protected static bool ShowSpam
		{
			get
			{
				string s = AppSettings.Settings["showSpam"];
				if (s == null)
					return true;
				return s == "true";
			}
			set
			{
				AppSettings.Settings["showSpam"] = (value ? "true" : "false");
			}
		}

		/// <summary>
		/// Unlike the three category flags, this one defaults to false when the setting is missing.
		/// </summary>
		protected static bool ShowInfo
		{
			get
			{
				string s = AppSettings.Settings["showInfo"];
				if (s == null)
					return false;
				return s == "true";
			}
			set
			{
				AppSettings.Settings["showInfo"] = (value ? "true" : "false");
			}
		}

		/// <summary>
		/// Falls back to the "Google_DefaultInfoURL" resource string when nothing is stored. The
		/// setter stores the value unchanged, including null.
		/// </summary>
		protected static string InfoURL
		{
			get
			{
				string s = AppSettings.Settings["infoURL"];
				if (s == null)
					return Helpers.GetString("Google_DefaultInfoURL");
				return s;
			}
			set
			{
				AppSettings.Settings["infoURL"] = value;
			}
		}

		/// <summary>
		/// There is no default branch: a missing setting compares unequal to "true" and reads as
		/// false.
		/// </summary>
		protected static bool OpenResultsInNewWindow
		{
			get
			{
				return (AppSettings.Settings["ResultsInNewWindow"] == "true");
			}
		}

		protected static string DEFAULT_QUERY = "X31245234X";
		protected static string DEFAULT_ARGUMENT_NAME = "X31243434X";

		/// <summary>
		/// Stays null until the static constructor has run.
		/// </summary>
		protected static string[] googleDomains = null;

		/// <summary>
		/// Registers every template before any instance can use the table. Helpers.GetString texts
		/// are looked up once here and fixed inside the templates.
		/// </summary>
		static GoogleConnectionFilter()
		{
			AddHTMLFragment("MainUIHead",
				"<script Language=\"JavaScript\" src=\"[#*HTML_RES_DIR*#][#*UNIQUE_ID*#]/ui.js\"></script>");
			// Each Show/Hide pair differs in its image and command. A visible category shows the
			// "On" image and links to the "_OFF" command, and the hidden variant does the reverse,
			// so a click flips the setting. CAT1, CAT2 and CAT3 map to ShowHam, ShowComm and
			// ShowSpam in SpoolRequestHeader.
			AddHTMLFragment("MainUIBody_ShowHam",
				"<td valign=\"middle\" background=\"[#*HTML_RES_DIR*#][#*UNIQUE_ID*#]/BrowserBarWhiteDummy.gif\"><nobr><a href=\"[#*COMMAND_URI_HAM_OFF*#]\"><img align=\"absmiddle\" border=\"0\" alt=\"" + Helpers.GetString("Google_Ham_DisplayDimmed") + "\" title=\"" + Helpers.GetString("Google_Ham_DisplayDimmed") + "\" src=\"[#*HTML_RES_DIR*#][#*UNIQUE_ID*#]/BrowserBarCat1On.gif\"></a><font size=\"2\">&nbsp;" + Helpers.GetString("Google_HamCatName_Cap") + "&nbsp;&nbsp;</font></nobr></td>");
			AddHTMLFragment("MainUIBody_HideHam",
				"<td valign=\"middle\" background=\"[#*HTML_RES_DIR*#][#*UNIQUE_ID*#]/BrowserBarWhiteDummy.gif\"><nobr><a href=\"[#*COMMAND_URI_HAM_ON*#]\"><img align=\"absmiddle\" border=\"0\" alt=\"" + Helpers.GetString("Google_Ham_DisplayNormal") + "\" title=\"" + Helpers.GetString("Google_Ham_DisplayNormal") + "\" src=\"[#*HTML_RES_DIR*#][#*UNIQUE_ID*#]/BrowserBarCat1Off.gif\"></a><font size=\"2\">&nbsp;" + Helpers.GetString("Google_HamCatName_Cap") + "&nbsp;&nbsp;</font></nobr></td>");
			AddHTMLFragment("MainUIBody_ShowComm",
				"<td valign=\"middle\" background=\"[#*HTML_RES_DIR*#][#*UNIQUE_ID*#]/BrowserBarWhiteDummy.gif\"><nobr><a href=\"[#*COMMAND_URI_COMM_OFF*#]\"><img align=\"absmiddle\" border=\"0\" alt=\"" + Helpers.GetString("Google_Comm_DisplayDimmed") + "\" title=\"" + Helpers.GetString("Google_Comm_DisplayDimmed") + "\" src=\"[#*HTML_RES_DIR*#][#*UNIQUE_ID*#]/BrowserBarCat2On.gif\"></a><font size=\"2\">&nbsp;" + Helpers.GetString("Google_CommCatName_Cap") + "&nbsp;&nbsp;</font></nobr></td>");
			AddHTMLFragment("MainUIBody_HideComm",
				"<td valign=\"middle\" background=\"[#*HTML_RES_DIR*#][#*UNIQUE_ID*#]/BrowserBarWhiteDummy.gif\"><nobr><a href=\"[#*COMMAND_URI_COMM_ON*#]\"><img align=\"absmiddle\" border=\"0\" alt=\"" + Helpers.GetString("Google_Comm_DisplayNormal") + "\" title=\"" + Helpers.GetString("Google_Comm_DisplayNormal") + "\" src=\"[#*HTML_RES_DIR*#][#*UNIQUE_ID*#]/BrowserBarCat2Off.gif\"></a><font size=\"2\">&nbsp;" + Helpers.GetString("Google_CommCatName_Cap") + "&nbsp;&nbsp;</font></nobr></td>");
			AddHTMLFragment("MainUIBody_ShowSpam",
				"<td valign=\"middle\" background=\"[#*HTML_RES_DIR*#][#*UNIQUE_ID*#]/BrowserBarWhiteDummy.gif\"><nobr><a href=\"[#*COMMAND_URI_SPAM_OFF*#]\"><img align=\"absmiddle\" border=\"0\" alt=\"" + Helpers.GetString("Google_Spam_DisplayDimmed") + "\" title=\"" + Helpers.GetString("Google_Spam_DisplayDimmed") + "\" src=\"[#*HTML_RES_DIR*#][#*UNIQUE_ID*#]/BrowserBarCat3On.gif\"></a><font size=\"2\">&nbsp;" + Helpers.GetString("Google_SpamCatName_Cap") + "&nbsp;&nbsp;</font></nobr></td>");
			AddHTMLFragment("MainUIBody_HideSpam",
				"<td valign=\"middle\" background=\"[#*HTML_RES_DIR*#][#*UNIQUE_ID*#]/BrowserBarWhiteDummy.gif\"><nobr><a href=\"[#*COMMAND_URI_SPAM_ON*#]\"><img align=\"absmiddle\" border=\"0\" alt=\"" + Helpers.GetString("Google_Spam_DisplayNormal") + "\" title=\"" + Helpers.GetString("Google_Spam_DisplayNormal") + "\" src=\"[#*HTML_RES_DIR*#][#*UNIQUE_ID*#]/BrowserBarCat3Off.gif\"></a><font size=\"2\">&nbsp;" + Helpers.GetString("Google_SpamCatName_Cap") + "&nbsp;&nbsp;</font></nobr></td>");
			// The active variant links through the MainUIBody_Info_Url placeholder, so it points
			// at InfoURL. The passive variant hard-codes the default info URL resource.
			AddHTMLFragment("MainUIBody_Info_Active",
				"<td valign=\"middle\" width=\"100%\" align=\"right\" background=\"[#*HTML_RES_DIR*#][#*UNIQUE_ID*#]/BrowserBarWhiteDummy.gif\"><a href=\"[#*MainUIBody_Info_Url*#]\" target=\"_blank\"><img align=\"absmiddle\" border=\"0\" alt=\"" + Helpers.GetString("Google_DisplayInfo_Active") + "\" title=\"" + Helpers.GetString("Google_DisplayInfo_Active") + "\" src=\"[#*HTML_RES_DIR*#][#*UNIQUE_ID*#]/BrowserBarLogoNews.gif\"></a></td>");
			AddHTMLFragment("MainUIBody_Info_Passive",
				"<td valign=\"middle\" width=\"100%\" align=\"right\" background=\"[#*HTML_RES_DIR*#][#*UNIQUE_ID*#]/BrowserBarWhiteDummy.gif\"><a href=\"" + Helpers.GetString("Google_DefaultInfoURL") + "\" target=\"_blank\"><img align=\"absmiddle\" border=\"0\" alt=\"" + Helpers.GetString("Google_DisplayInfo_Passive") + "\" title=\"" + Helpers.GetString("Google_DisplayInfo_Passive") + "\" src=\"[#*HTML_RES_DIR*#][#*UNIQUE_ID*#]/BrowserBarLogo.gif\"></a></td>");
			// The toolbar table carries four placeholders, which GetHTMLFragment fills with the
			// ham, comm, spam and info cells chosen by the current settings.
			AddHTMLFragment("MainUIBody",
				"<table border=\"0\" cellpadding=\"0\" cellspacing=\"0\" style=\"border-collapse: collapse\" bordercolor=\"#C0C0C0\"><tr><td><img height=\"20\" src=\"[#*HTML_RES_DIR*#][#*UNIQUE_ID*#]/BrowserBarWhiteDummy.gif\"></td></tr></table><div align=\"left\" id=\"[#*UNIQUE_ID*#]\" style=\"position: absolute; height:20px; left:0px; top:-22px; z-index: 100\"><table id=\"UI2534251T\" width=\"444\" border=\"0\" cellpadding=\"0\" cellspacing=\"0\" style=\"border-collapse: collapse;\" bordercolor=\"#C0C0C0\"><tr><td colspan=\"7\" background=\"[#*HTML_RES_DIR*#][#*UNIQUE_ID*#]/BrowserBarBorder.gif\"><img src=\"[#*HTML_RES_DIR*#][#*UNIQUE_ID*#]/BrowserBarBorder.gif\"></td></tr><tr><td width=\"1\" background=\"[#*HTML_RES_DIR*#][#*UNIQUE_ID*#]/BrowserBarBorder.gif\"><img src=\"[#*HTML_RES_DIR*#][#*UNIQUE_ID*#]/BrowserBarBorder.gif\"></td><td width=\"1\" background=\"[#*HTML_RES_DIR*#][#*UNIQUE_ID*#]/BrowserBarWhiteDummy.gif\"><img src=\"[#*HTML_RES_DIR*#][#*UNIQUE_ID*#]/BrowserBarWhiteDummy.gif\"><font size=\"2\">Show:&nbsp;&nbsp;</font></td>[#*MainUIBody_ShowHam*#][#*MainUIBody_ShowComm*#][#*MainUIBody_ShowSpam*#][#*MainUIBody_Info*#]<td width=\"1\" background=\"[#*HTML_RES_DIR*#][#*UNIQUE_ID*#]/BrowserBarWhiteDummy.gif\"><img src=\"[#*HTML_RES_DIR*#][#*UNIQUE_ID*#]/BrowserBarWhiteDummy.gif\"></td><td width=\"1\" background=\"[#*HTML_RES_DIR*#][#*UNIQUE_ID*#]/BrowserBarBorder.gif\"><img src=\"[#*HTML_RES_DIR*#][#*UNIQUE_ID*#]/BrowserBarBorder.gif\"></td></tr><tr><td colspan=\"7\" background=\"[#*HTML_RES_DIR*#][#*UNIQUE_ID*#]/BrowserBarBorder.gif\"><img src=\"[#*HTML_RES_DIR*#][#*UNIQUE_ID*#]/BrowserBarBorder.gif\"></td></tr><tr><td colspan=\"7\" background=\"[#*HTML_RES_DIR*#][#*UNIQUE_ID*#]/BrowserBarShadow.gif\"><img src=\"[#*HTML_RES_DIR*#][#*UNIQUE_ID*#]/BrowserBarShadow.gif\"></td></tr></table></div>");

			// INSERTION_0 is the alt/title text and INSERTION_1 is the image name suffix ("" or
			// "Dimmed"). The plain and "_EXP" variants are identical, but both must exist because
			// the lookup key appends "_EXP" for explicit ratings.
			AddHTMLFragment("SearchResultUIBodyBegin_HAM",
				"<img align=\"absmiddle\" border=\"0\" alt=\"[#*INSERTION_0*#]\" title=\"[#*INSERTION_0*#]\" src=\"[#*HTML_RES_DIR*#][#*UNIQUE_ID*#]/FlagCat1[#*INSERTION_1*#].gif\">&nbsp;");
			AddHTMLFragment("SearchResultUIBodyBegin_HAM_EXP",
				"<img align=\"absmiddle\" border=\"0\" alt=\"[#*INSERTION_0*#]\" title=\"[#*INSERTION_0*#]\" src=\"[#*HTML_RES_DIR*#][#*UNIQUE_ID*#]/FlagCat1[#*INSERTION_1*#].gif\">&nbsp;");
			AddHTMLFragment("SearchResultUIBodyBegin_COMM",
				"<img align=\"absmiddle\" border=\"0\" alt=\"[#*INSERTION_0*#]\" title=\"[#*INSERTION_0*#]\" src=\"[#*HTML_RES_DIR*#][#*UNIQUE_ID*#]/FlagCat2[#*INSERTION_1*#].gif\">&nbsp;");
			AddHTMLFragment("SearchResultUIBodyBegin_COMM_EXP",
				"<img align=\"absmiddle\" border=\"0\" alt=\"[#*INSERTION_0*#]\" title=\"[#*INSERTION_0*#]\" src=\"[#*HTML_RES_DIR*#][#*UNIQUE_ID*#]/FlagCat2[#*INSERTION_1*#].gif\">&nbsp;");
			AddHTMLFragment("SearchResultUIBodyBegin_SPAM",
				"<img align=\"absmiddle\" border=\"0\" alt=\"[#*INSERTION_0*#]\" title=\"[#*INSERTION_0*#]\" src=\"[#*HTML_RES_DIR*#][#*UNIQUE_ID*#]/FlagCat3[#*INSERTION_1*#].gif\">&nbsp;");
			AddHTMLFragment("SearchResultUIBodyBegin_SPAM_EXP",
				"<img align=\"absmiddle\" border=\"0\" alt=\"[#*INSERTION_0*#]\" title=\"[#*INSERTION_0*#]\" src=\"[#*HTML_RES_DIR*#][#*UNIQUE_ID*#]/FlagCat3[#*INSERTION_1*#].gif\">&nbsp;");
			AddHTMLFragment("SearchResultUIBodyBegin_UNKNOWN",
				"<img align=\"absmiddle\" border=\"0\" alt=\"[#*INSERTION_0*#]\" title=\"[#*INSERTION_0*#]\" src=\"[#*HTML_RES_DIR*#][#*UNIQUE_ID*#]/FlagUnknown[#*INSERTION_1*#].gif\">&nbsp;");

			// In the rating links, insertions 0 to 3 are the CAT1, CAT2, CAT3 and CAT0 command
			// URIs, insertion 4 is the anchor class, and insertion 5 is the image suffix.
			// Non-explicit variants link all three icons to their category command.
			AddHTMLFragment("SearchResultUIBodyEnd_HAM",
                " - Your Rating: <a class=\"[#*INSERTION_4*#]\" href=\"[#*INSERTION_0*#]\"><img align=\"absmiddle\" border=\"0\" alt=\"" + Helpers.GetString("Google_UncheckedCat1AltText") + "\" title=\"" + Helpers.GetString("Google_UncheckedCat1AltText") + "\" src=\"[#*HTML_RES_DIR*#][#*UNIQUE_ID*#]/Cat1NotSel[#*INSERTION_5*#].gif\"></a>&nbsp;<a class=\"[#*INSERTION_4*#]\" href=\"[#*INSERTION_1*#]\"><img align=\"absmiddle\" border=\"0\" alt=\"" + Helpers.GetString("Google_UncheckedCat2AltText") + "\" title=\"" + Helpers.GetString("Google_UncheckedCat2AltText") + "\" src=\"[#*HTML_RES_DIR*#][#*UNIQUE_ID*#]/Cat2NotSel[#*INSERTION_5*#].gif\"></a>&nbsp;<a class=\"[#*INSERTION_4*#]\" href=\"[#*INSERTION_2*#]\"><img align=\"absmiddle\" border=\"0\" alt=\"" + Helpers.GetString("Google_UncheckedCat3AltText") + "\" title=\"" + Helpers.GetString("Google_UncheckedCat3AltText") + "\" src=\"[#*HTML_RES_DIR*#][#*UNIQUE_ID*#]/Cat3NotSel[#*INSERTION_5*#].gif\"></a>");
			// In an "_EXP" variant, the already selected category shows the "Sel" image and links
			// to INSERTION_3, the CAT0 URI. For example, in HAM_EXP a click on the ham icon sends
			// "CAT0:<url>", which clears the rating.
			AddHTMLFragment("SearchResultUIBodyEnd_HAM_EXP",
                " - Your Rating: <a class=\"[#*INSERTION_4*#]\" href=\"[#*INSERTION_3*#]\"><img align=\"absmiddle\" border=\"0\" alt=\"" + Helpers.GetString("Google_CheckedCat1AltText") + "\" title=\"" + Helpers.GetString("Google_CheckedCat1AltText") + "\" src=\"[#*HTML_RES_DIR*#][#*UNIQUE_ID*#]/Cat1Sel[#*INSERTION_5*#].gif\"></a>&nbsp;<a class=\"[#*INSERTION_4*#]\" href=\"[#*INSERTION_1*#]\"><img align=\"absmiddle\" border=\"0\" alt=\"" + Helpers.GetString("Google_UncheckedCat2AltText") + "\" title=\"" + Helpers.GetString("Google_UncheckedCat2AltText") + "\" src=\"[#*HTML_RES_DIR*#][#*UNIQUE_ID*#]/Cat2NotSel[#*INSERTION_5*#].gif\"></a>&nbsp;<a class=\"[#*INSERTION_4*#]\" href=\"[#*INSERTION_2*#]\"><img align=\"absmiddle\" border=\"0\" alt=\"" + Helpers.GetString("Google_UncheckedCat3AltText") + "\" title=\"" + Helpers.GetString("Google_UncheckedCat3AltText") + "\" src=\"[#*HTML_RES_DIR*#][#*UNIQUE_ID*#]/Cat3NotSel[#*INSERTION_5*#].gif\"></a>");
			AddHTMLFragment("SearchResultUIBodyEnd_COMM",
                " - Your Rating: <a class=\"[#*INSERTION_4*#]\" href=\"[#*INSERTION_0*#]\"><img align=\"absmiddle\" border=\"0\" alt=\"" + Helpers.GetString("Google_UncheckedCat1AltText") + "\" title=\"" + Helpers.GetString("Google_UncheckedCat1AltText") + "\" src=\"[#*HTML_RES_DIR*#][#*UNIQUE_ID*#]/Cat1NotSel[#*INSERTION_5*#].gif\"></a>&nbsp;<a class=\"[#*INSERTION_4*#]\" href=\"[#*INSERTION_1*#]\"><img align=\"absmiddle\" border=\"0\" alt=\"" + Helpers.GetString("Google_UncheckedCat2AltText") + "\" title=\"" + Helpers.GetString("Google_UncheckedCat2AltText") + "\" src=\"[#*HTML_RES_DIR*#][#*UNIQUE_ID*#]/Cat2NotSel[#*INSERTION_5*#].gif\"></a>&nbsp;<a class=\"[#*INSERTION_4*#]\" href=\"[#*INSERTION_2*#]\"><img align=\"absmiddle\" border=\"0\" alt=\"" + Helpers.GetString("Google_UncheckedCat3AltText") + "\" title=\"" + Helpers.GetString("Google_UncheckedCat3AltText") + "\" src=\"[#*HTML_RES_DIR*#][#*UNIQUE_ID*#]/Cat3NotSel[#*INSERTION_5*#].gif\"></a>");
			AddHTMLFragment("SearchResultUIBodyEnd_COMM_EXP",
                " - Your Rating: <a class=\"[#*INSERTION_4*#]\" href=\"[#*INSERTION_0*#]\"><img align=\"absmiddle\" border=\"0\" alt=\"" + Helpers.GetString("Google_UncheckedCat1AltText") + "\" title=\"" + Helpers.GetString("Google_UncheckedCat1AltText") + "\" src=\"[#*HTML_RES_DIR*#][#*UNIQUE_ID*#]/Cat1NotSel[#*INSERTION_5*#].gif\"></a>&nbsp;<a class=\"[#*INSERTION_4*#]\" href=\"[#*INSERTION_3*#]\"><img align=\"absmiddle\" border=\"0\" alt=\"" + Helpers.GetString("Google_CheckedCat2AltText") + "\" title=\"" + Helpers.GetString("Google_CheckedCat2AltText") + "\" src=\"[#*HTML_RES_DIR*#][#*UNIQUE_ID*#]/Cat2Sel[#*INSERTION_5*#].gif\"></a>&nbsp;<a class=\"[#*INSERTION_4*#]\" href=\"[#*INSERTION_2*#]\"><img align=\"absmiddle\" border=\"0\" alt=\"" + Helpers.GetString("Google_UncheckedCat3AltText") + "\" title=\"" + Helpers.GetString("Google_UncheckedCat3AltText") + "\" src=\"[#*HTML_RES_DIR*#][#*UNIQUE_ID*#]/Cat3NotSel[#*INSERTION_5*#].gif\"></a>");
			AddHTMLFragment("SearchResultUIBodyEnd_SPAM",
                " - Your Rating: <a class=\"[#*INSERTION_4*#]\" href=\"[#*INSERTION_0*#]\"><img align=\"absmiddle\" border=\"0\" alt=\"" + Helpers.GetString("Google_UncheckedCat1AltText") + "\" title=\"" + Helpers.GetString("Google_UncheckedCat1AltText") + "\" src=\"[#*HTML_RES_DIR*#][#*UNIQUE_ID*#]/Cat1NotSel[#*INSERTION_5*#].gif\"></a>&nbsp;<a class=\"[#*INSERTION_4*#]\" href=\"[#*INSERTION_1*#]\"><img align=\"absmiddle\" border=\"0\" alt=\"" + Helpers.GetString("Google_UncheckedCat2AltText") + "\" title=\"" + Helpers.GetString("Google_UncheckedCat2AltText") + "\" src=\"[#*HTML_RES_DIR*#][#*UNIQUE_ID*#]/Cat2NotSel[#*INSERTION_5*#].gif\"></a>&nbsp;<a class=\"[#*INSERTION_4*#]\" href=\"[#*INSERTION_2*#]\"><img align=\"absmiddle\" border=\"0\" alt=\"" + Helpers.GetString("Google_UncheckedCat3AltText") + "\" title=\"" + Helpers.GetString("Google_UncheckedCat3AltText") + "\" src=\"[#*HTML_RES_DIR*#][#*UNIQUE_ID*#]/Cat3NotSel[#*INSERTION_5*#].gif\"></a>");
			AddHTMLFragment("SearchResultUIBodyEnd_SPAM_EXP",
                " - Your Rating: <a class=\"[#*INSERTION_4*#]\" href=\"[#*INSERTION_0*#]\"><img align=\"absmiddle\" border=\"0\" alt=\"" + Helpers.GetString("Google_UncheckedCat1AltText") + "\" title=\"" + Helpers.GetString("Google_UncheckedCat1AltText") + "\" src=\"[#*HTML_RES_DIR*#][#*UNIQUE_ID*#]/Cat1NotSel[#*INSERTION_5*#].gif\"></a>&nbsp;<a class=\"[#*INSERTION_4*#]\" href=\"[#*INSERTION_1*#]\"><img align=\"absmiddle\" border=\"0\" alt=\"" + Helpers.GetString("Google_UncheckedCat2AltText") + "\" title=\"" + Helpers.GetString("Google_UncheckedCat2AltText") + "\" src=\"[#*HTML_RES_DIR*#][#*UNIQUE_ID*#]/Cat2NotSel[#*INSERTION_5*#].gif\"></a>&nbsp;<a class=\"[#*INSERTION_4*#]\" href=\"[#*INSERTION_3*#]\"><img align=\"absmiddle\" border=\"0\" alt=\"" + Helpers.GetString("Google_CheckedCat3AltText") + "\" title=\"" + Helpers.GetString("Google_CheckedCat3AltText") + "\" src=\"[#*HTML_RES_DIR*#][#*UNIQUE_ID*#]/Cat3Sel[#*INSERTION_5*#].gif\"></a>");
			AddHTMLFragment("SearchResultUIBodyEnd_UNKNOWN",
                " - Your Rating: <a class=\"[#*INSERTION_4*#]\" href=\"[#*INSERTION_0*#]\"><img align=\"absmiddle\" border=\"0\" alt=\"" + Helpers.GetString("Google_UncheckedCat1AltText") + "\" title=\"" + Helpers.GetString("Google_UncheckedCat1AltText") + "\" src=\"[#*HTML_RES_DIR*#][#*UNIQUE_ID*#]/Cat1NotSel[#*INSERTION_5*#].gif\"></a>&nbsp;<a class=\"[#*INSERTION_4*#]\" href=\"[#*INSERTION_1*#]\"><img align=\"absmiddle\" border=\"0\" alt=\"" + Helpers.GetString("Google_UncheckedCat2AltText") + "\" title=\"" + Helpers.GetString("Google_UncheckedCat2AltText") + "\" src=\"[#*HTML_RES_DIR*#][#*UNIQUE_ID*#]/Cat2NotSel[#*INSERTION_5*#].gif\"></a>&nbsp;<a class=\"[#*INSERTION_4*#]\" href=\"[#*INSERTION_2*#]\"><img align=\"absmiddle\" border=\"0\" alt=\"" + Helpers.GetString("Google_UncheckedCat3AltText") + "\" title=\"" + Helpers.GetString("Google_UncheckedCat3AltText") + "\" src=\"[#*HTML_RES_DIR*#][#*UNIQUE_ID*#]/Cat3NotSel[#*INSERTION_5*#].gif\"></a>");

			// The "GoogleDomains" setting falls back to two hosts. Splitting on both comma and
			// space turns ", " into an empty piece between the names, and that array is what
			// RemoveEmpties receives.
			string s = null;
			Helpers.GetAppSettingString("GoogleDomains", ref s);
			if (s == null)
				s = "www.google.de, www.google.com";
			googleDomains = Helpers.RemoveEmpties(s.Split(new char[] {',', ' '}));
		}

		public GoogleConnectionFilter()
		{
		}

		/// <summary>
		/// Has a side effect on the shared setting: when the info banner is active and the request
		/// URI equals InfoURL exactly, case-sensitively and unlike IsGooglePage, ShowInfo is
		/// switched off. The result is then IsGooglePage.
		/// </summary>
		private static bool DoesFilterClassCare(string header)
		{
			// Automagic undo (ad-hoc)
			if (ShowInfo)
			{
				string s = HTTPUtility.GetRequestURI(header);
				if (s == InfoURL)
					ShowInfo = false;
			}
			return IsGooglePage(header);
		}

		protected static bool IsGooglePage(string header)
		{
			string s = HTTPUtility.GetRequestURI(header).ToLower();
			// IndexOf returns -1 for each missing pattern, so commandIndex is -1 only when neither
			// "?cat=" nor "&cat=" occurs.
			int commandIndex = Math.Max(s.IndexOf("?cat="), s.IndexOf("&cat="));
			foreach (string domain in googleDomains)
			{
				if (s == ("http://" + domain) || s == ("http://" + domain + "/") || s.IndexOf("http://" + domain + "/" + DEFAULT_QUERY.ToLower()) >= 0 ||
					(s.IndexOf("http://" + domain + "/search?") >= 0 && commandIndex < 0))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// No host check here: any URI with "/search?" and no "cat=" argument counts as a
		/// web-search page.
		/// </summary>
		protected static bool IsGoogleWebSearchPage(string header)
		{
			string s = HTTPUtility.GetRequestURI(header).ToLower();
			int commandIndex = Math.Max(s.IndexOf("?cat="), s.IndexOf("&cat="));
			return (s.IndexOf("/search?") >= 0 && commandIndex < 0);
		}

		/// <summary>
		/// Holds the command pulled from the current request. "CMD:" toggles are applied in
		/// SpoolRequestHeader, while "CAT0:" to "CAT3:" rating commands carrying a result URL are
		/// applied in ModifyDownloadedHTML.
		/// </summary>
		protected string uriCommand = null;
		protected bool parseWebSearchResults = false;

		protected override bool DoesFilterCare(ref string header)
		{
			return false;
		}

		/// <summary>
		/// Runs base cleanup first, then unregisters this instance from the filter list.
		/// </summary>
		public override void ConnectionClosed()
		{
			base.ConnectionClosed ();
			RemoveFilter(this);
		}

		public override string SpoolRequestHeader(string header)
		{
			string s = base.SpoolRequestHeader (header);
			// Without Accept-Encoding the server has no negotiated compression to apply. Without
			// If-Modified-Since it cannot answer 304 with no body. Both leave HTML text for
			// ModifyDownloadedHTML to search.
			s = HTTPUtility.RemoveHeader(s, "Accept-Encoding:");
			s = HTTPUtility.RemoveHeader(s, "If-Modified-Since:");
			// Reset on every request so a command from an earlier request on this instance is not
			// applied again.
			uriCommand = null;
			string uri = HTTPUtility.GetRequestURI(s);
			// The URI is rewritten only when the marker argument was found, so the forwarded
			// request no longer carries it.
			if (HTTPUtility.RemoveArgumentFromURI(ref uri, DEFAULT_QUERY, DEFAULT_ARGUMENT_NAME, out uriCommand))
				s = HTTPUtility.SetRequestURI(s, uri);
			// Stored after removal, so command URIs built later from requestHeader start from the
			// clean URI and do not pile up earlier commands.
			requestHeader = s;

			// Any "CMD:" value not listed in the switch is ignored.
			if (uriCommand != null && uriCommand.StartsWith("CMD:"))
			{
				switch (uriCommand.Substring("CMD:".Length))
				{
					case "CAT3_ON":
						ShowSpam = true;
						break;
					case "CAT3_OFF":
						ShowSpam = false;
						break;
					case "CAT1_ON":
						ShowHam = true;
						break;
					case "CAT1_OFF":
						ShowHam = false;
						break;
					case "CAT2_ON":
						ShowComm = true;
						break;
					case "CAT2_OFF":
						ShowComm = false;
						break;
				}
			}

			// Decided from the cleaned header, so the removed command argument does not affect the
			// check.
			parseWebSearchResults = IsGoogleWebSearchPage(requestHeader);

			return requestHeader;
		}

		/// <summary>
		/// Parses one result starting just after a "p class=g" tag. It returns null when any
		/// expected tag is missing or out of order, and on success bookmarks the positions that
		/// ModifyDownloadedHTML decorates later.
		/// </summary>
		protected SearchEngineResult ParseSEResult(HTMLModifications html, int startIdx)
		{
			// The result's boundary is whichever comes first, a br or a table start tag.
			TextRange tr_br = html.FindStartTag("br", startIdx);
			TextRange tr_table = html.FindStartTag("table", startIdx);
			if (!tr_table.Valid && !tr_br.Valid)
				return null;
			TextRange tr_br_or_table;
			if (tr_table.Valid && tr_br.Valid)
				tr_br_or_table = (tr_table.startIdx < tr_br.startIdx ? tr_table : tr_br);
			else if (tr_table.Valid)
				tr_br_or_table = tr_table;
			else
				tr_br_or_table = tr_br;
			TextRange tr_a = html.FindStartTag("a", startIdx);
			if (!tr_a.Valid)
				return null;
			TextRange tr_a_end = html.FindEndTag("a", tr_a.endIdx);
			if (!tr_a_end.Valid)
				return null;
			// The title anchor must close before that boundary. Otherwise the first anchor does
			// not belong to this result's title line.
			if (tr_br_or_table.startIdx < tr_a_end.endIdx)
				return null;
			string tagName; string tagAttribs;
			if (!html.AnalyzeTag(tr_a, out tagName, out tagAttribs))
				return null;
			Hashtable /*K=string,V=string*/ attribMap;
			html.SplitAttribs(tagAttribs, out attribMap);
			if (attribMap == null || !(attribMap["href"] is string))
				return null;
			// The excerpt font and the green URL font are searched only after the boundary, and
			// the closing nobr only after the green font.
			TextRange tr_font = html.FindStartTag("font size=-1", tr_br_or_table.endIdx + 1);
			if (!tr_font.Valid)
				return null;
			TextRange tr_font2 = html.FindStartTag("font color=#008000", tr_font.endIdx + 1);
			if (!tr_font2.Valid)
				return null;
			TextRange tr_nobr_end = html.FindEndTag("nobr", tr_font2.endIdx + 1);
			if (!tr_nobr_end.Valid)
				return null;
			// A new paragraph starting before the closing nobr means the match ran into the next
			// result, so the result is rejected.
			TextRange tr_next_p = html.FindStartTag("p", startIdx);
			if (tr_next_p.Valid && tr_next_p.startIdx < tr_nobr_end.endIdx)
				return null;
			// GetStrippedText takes a start and a length. For example, if the a tag ends at 100
			// and "</a>" starts at 120, the text is read from 101 with length 19.
			string title = html.GetStrippedText(tr_a.endIdx + 1, tr_a_end.startIdx - tr_a.endIdx - 1);
			string url = attribMap["href"] as string;
			string excerpt = html.GetStrippedText(tr_font.endIdx + 1, tr_font2.startIdx - tr_font.endIdx - 1);
			// These ranges have an inclusive end. A tag ending at 100 with "</a>" at 102 gives
			// (101,101), which is widened to (101,102) before the Valid check.
			TextRange trTitle = new TextRange(tr_a.endIdx + 1, tr_a_end.startIdx - 1);
			TextRange trExcerpt = new TextRange(tr_font.endIdx + 1, tr_nobr_end.startIdx - 1);
			TextRange trAll = new TextRange(startIdx, tr_a_end.startIdx - 1);
			if (trTitle.startIdx == trTitle.endIdx)
				trTitle.endIdx = trTitle.endIdx + 1;
			if (!trTitle.Valid || !trExcerpt.Valid || !trAll.Valid)
				return null;
			
			// successfully completed search engine result parsing...

			Hashtable /*K=serctType,V=SearchEngineResultComponent*/ resultComponentMap = new Hashtable();
			// The url component reuses the title's range, since the href lives on the title
			// anchor.
			resultComponentMap[SearchEngineResultComponent.sercType.title] =
				new SearchEngineResultComponent(SearchEngineResultComponent.sercType.title, title, trTitle);
			resultComponentMap[SearchEngineResultComponent.sercType.url] =
				new SearchEngineResultComponent(SearchEngineResultComponent.sercType.url, url, trTitle);
			resultComponentMap[SearchEngineResultComponent.sercType.excerpt] =
				new SearchEngineResultComponent(SearchEngineResultComponent.sercType.excerpt, excerpt, trExcerpt);

			SearchEngineResult result = new SearchEngineResult(SearchEngine.seType.google, null,
				resultComponentMap, trAll);
			// Bookmarks are keyed by this result object's hash code, and ModifyDownloadedHTML
			// looks them up through the same object. BEGIN and A1 share a position: one receives
			// an inserted icon, the other a tag change.
			html.MarkPosition(tr_a.startIdx, "SE_UI_BEGIN_" + result.GetHashCode());
			html.MarkPosition(tr_a.startIdx, "SE_UI_A1_" + result.GetHashCode());
			html.MarkPosition(tr_font.startIdx, "SE_UI_FONT1_" + result.GetHashCode());
			html.MarkPosition(tr_font2.startIdx, "SE_UI_FONT2_" + result.GetHashCode());
			html.MarkPosition(tr_nobr_end.startIdx, "SE_UI_END_" + result.GetHashCode());

			// Anchors with class "fl" between the title and the next paragraph are numbered from 1
			// as "SE_UI_AX_n", so the later loops can walk them until a number is missing.
			TextRange tr_a_ = html.FindStartTag("a", tr_a_end.endIdx);
			int extraLinksCount = 0;
			while (tr_a_.Valid && tr_a_.startIdx < tr_next_p.startIdx)
			{
				string tagName_; string tagAttribs_;
				if (html.AnalyzeTag(tr_a_, out tagName_, out tagAttribs_))
				{
					Hashtable /*K=string,V=string*/ attribMap_;
					html.SplitAttribs(tagAttribs_, out attribMap_);
					if (attribMap_ != null && attribMap_["class"] as string == "fl")
					{
						extraLinksCount++;
						html.MarkPosition(tr_a_.startIdx, "SE_UI_AX_" + extraLinksCount + "_" + result.GetHashCode());
					}
				}
				tr_a_ = html.FindStartTag("a", tr_a_.endIdx);
			}

			return result;
		}

		/// <summary>
		/// Returns false when there is no body tag or when any exception occurs. Otherwise it
		/// always injects the head script, styles and toolbar. Only on web-search pages does it go
		/// on to parse results, apply a rating command and decorate each result.
		/// </summary>
		protected override bool ModifyDownloadedHTML(HTMLModifications html)
		{
			try
			{
				TextRange tr_head = html.FindEndTag("head", 0);
				TextRange tr_body = html.FindStartTag("body", 0);
				if (!tr_body.Valid)
					return false;
				// New head content goes just before "</head>", or before "<body>" when no head end
				// tag exists.
				int insertionIndex = (tr_head.Valid ? tr_head.startIdx : tr_body.startIdx);
				// htmlNewStyles is handed to Insert while still empty and is only filled in the
				// search-result section. Insert receives this same builder object.
				StringBuilder htmlNewStyles = new StringBuilder();
				// Without a head, the calls at insertionIndex go in the order HEAD, script, style
				// opener, styles, style closer, "/HEAD".
				if (!tr_head.Valid)
					html.Insert(insertionIndex, "<HEAD>", null);
				html.Insert(insertionIndex, GetHTMLFragment("MainUIHead"), null);
				if (tr_head.Valid)
				{
					TextRange tr_style = html.FindEndTag("style", 0);
					// A new style block is added when there is no "</style>" or the first one lies
					// after the body start.
					if (!tr_style.Valid || tr_style.startIdx > tr_body.startIdx)
					{
						html.Insert(insertionIndex, "<STYLE><!--", null);
						html.Insert(insertionIndex, htmlNewStyles, null);
						html.Insert(insertionIndex, "//--></STYLE>", null);
					}
					else
					{
						// The styles are placed before "//" when "//" starts within four
						// characters before "-->", otherwise before "-->". For example, "//" at 10
						// and "-->" at 12 satisfies 10 > 8, so the insertion point is 10.
						int styleCloserIndex = html.OriginalHTML.LastIndexOf("-->", tr_style.startIdx);
						if (styleCloserIndex >= 0)
						{
							int commentCloserIndex = html.OriginalHTML.LastIndexOf("//", styleCloserIndex);
							if (commentCloserIndex >= 0)
							{
								if (commentCloserIndex > styleCloserIndex - "//".Length - 2)
									styleCloserIndex = commentCloserIndex;
							}
						}
						// Falls back to just before "</style>" when no "-->" precedes it.
						int placingIndex = (styleCloserIndex >= 0 ? styleCloserIndex : tr_style.startIdx);
						html.Insert(placingIndex, htmlNewStyles, null);
					}
				}
				else
				{
					html.Insert(insertionIndex, "<STYLE><!--", null);
					html.Insert(insertionIndex, htmlNewStyles, null);
					html.Insert(insertionIndex, "//--></STYLE>", null);
					html.Insert(insertionIndex, "</HEAD>", null);
				}
				Hashtable /*K=string,V=string*/ attribsMap = new Hashtable();
				// The body tag gets an onload call into the ui.js script added to the head.
				attribsMap["+onload"] = "UI2534251_startTimer();";
				html.ChangeTag(tr_body.startIdx, "body", attribsMap, false);
				// The toolbar goes right after the body start tag.
				html.Insert(tr_body.endIdx + 1, GetHTMLFragment("MainUIBody"), null);

				// Pages that are not web searches get only the toolbar.
				if (!parseWebSearchResults)
					return true;

				// ***** PARSE SEARCH RESULTS *****

				int idx = tr_body.endIdx + 1;
				ArrayList /*<SearchEngineResult>*/ sers = new ArrayList();
				while (true)
				{
					// idx moves past each found tag, so the loop always advances and ends when no
					// "p class=g" remains. Results that fail to parse are dropped.
					TextRange tr_p = html.FindStartTag("p class=g", idx);
					if (!tr_p.Valid)
						break;
					idx = tr_p.endIdx + 1;

					// Parse search result and decorate "Matched URL" HTML part
					SearchEngineResult ser = ParseSEResult(html, idx);
					if (ser != null)
						sers.Add(ser);
				}

				// ***** PROCESS USER COMMAND (IF ANY) *****

				if (uriCommand != null)
				{
					// The URL after the prefix must equal a result's Url string exactly. Only the
					// first matching result is marked, because of the break.
					if (uriCommand.StartsWith("CAT3:"))
					{
						string url = uriCommand.Substring("CAT3:".Length);
						foreach (SearchEngineResult ser in sers)
						{
							if (ser.Url.ToString() == url)
							{
								ser.MarkAsCategory(Classifier.Category.SPAM);
								break;
							}
						}
					}
					else if (uriCommand.StartsWith("CAT1:"))
					{
						string url = uriCommand.Substring("CAT1:".Length);
						foreach (SearchEngineResult ser in sers)
						{
							if (ser.Url.ToString() == url)
							{
								ser.MarkAsCategory(Classifier.Category.HAM);
								break;
							}
						}
					}
					else if (uriCommand.StartsWith("CAT2:"))
					{
						string url = uriCommand.Substring("CAT2:".Length);
						foreach (SearchEngineResult ser in sers)
						{
							if (ser.Url.ToString() == url)
							{
								ser.MarkAsCategory(Classifier.Category.COMM);
								break;
							}
						}
					}
					else if (uriCommand.StartsWith("CAT0:"))
					{
						string url = uriCommand.Substring("CAT0:".Length);
						foreach (SearchEngineResult ser in sers)
						{
							if (ser.Url.ToString() == url)
							{
								ser.MarkAsNeutral();
								break;
							}
						}
					}
				}

				// ***** INSERT/CHANGE SEARCH RESULT HTML *****
				
				htmlNewStyles.Append(".UI2534251_T_0:link{color:#8080e5}\n");
				// These classes style dimmed title and extra links. The rules end up wherever
				// htmlNewStyles was inserted above.
				htmlNewStyles.Append(".UI2534251_T_0:visited{color:#aa8cc5}\n");
				htmlNewStyles.Append(".UI2534251_T_0:active{color:#f88}\n");
				htmlNewStyles.Append(".UI2534251_FL_0:link{color:#b7b7b7}\n");
				htmlNewStyles.Append(".UI2534251_FL_0:visited{color:#aa8cc5}\n");
				htmlNewStyles.Append(".UI2534251_FL_0:active{color:#f88}\n");
				// Dimmed titles get a class. Non-dimmed titles get only a target, and only when
				// OpenResultsInNewWindow is set.
				Hashtable /*K=string,V=string*/ dimmedTitleAttribs = new Hashtable();
				dimmedTitleAttribs["class"] = "UI2534251_T_0";
				Hashtable /*K=string,V=string*/ titleAttribs = new Hashtable();
				if (OpenResultsInNewWindow)
				{
					dimmedTitleAttribs["target"] = "_blank";
					titleAttribs["target"] = "_blank";
				}
				Hashtable /*K=string,V=string*/ dimmedExtraLinkAttribs = new Hashtable();
				dimmedExtraLinkAttribs["class"] = "UI2534251_FL_0";
				Hashtable /*K=string,V=string*/ extraLinkAttribs = new Hashtable();
				if (OpenResultsInNewWindow)
				{
					dimmedExtraLinkAttribs["target"] = "_blank";
					extraLinkAttribs["target"] = "_blank";
				}
				Hashtable /*K=string,V=string*/ dimmedExcerptAttribs = new Hashtable();
				dimmedExcerptAttribs["color"] = "#808080";
				Hashtable /*K=string,V=string*/ dimmedUrlAttribs = new Hashtable();
				dimmedUrlAttribs["color"] = "#80BF80";

				foreach (SearchEngineResult ser in sers)
				{
					bool isExplicit; double probability; string info;
					Classifier.Category category = ser.GetCategory(out isExplicit, out probability, out info);
					// The fragment key is the category name plus "_EXP" for explicit ratings. For
					// example, an explicit SPAM result uses "SearchResultUIBodyBegin_SPAM_EXP".
					string strCategory = category.ToString() + (isExplicit ? "_EXP" : "");
					// A result is dimmed only when its category is HAM, SPAM or COMM and that
					// category's Show flag is off. UNKNOWN is never dimmed.
					bool isDimmed = (category == Classifier.Category.HAM && !ShowHam
						|| category == Classifier.Category.SPAM && !ShowSpam
						|| category == Classifier.Category.COMM && !ShowComm);
					string strDimmed = "";
					if (isDimmed)
						strDimmed = "Dimmed";

					int posBegin = html.GetBookmarkPos("SE_UI_BEGIN_" + ser.GetHashCode());
					if (posBegin >= 0)
					{
						// The flag icon is skipped for UNKNOWN unless "showUnknownIcon" is exactly
						// "true".
						if (strCategory != "UNKNOWN" || AppSettings.Settings["showUnknownIcon"] == "true")
						{
							html.Insert(posBegin, GetHTMLFragment("SearchResultUIBodyBegin_" + strCategory, info, strDimmed), null);
						}
					}

					// The class of the rating anchors follows the dimmed state: "fl" normally, the
					// dimmed link class otherwise.
					string extraLinksClass = "fl";

					int pos_A1 = html.GetBookmarkPos("SE_UI_A1_" + ser.GetHashCode());
					if (isDimmed)
					{
						if (pos_A1 >= 0)
							html.ChangeTag(pos_A1, "a", dimmedTitleAttribs, false);
						int pos_FONT1 = html.GetBookmarkPos("SE_UI_FONT1_" + ser.GetHashCode());
						if (pos_FONT1 >= 0)
							html.ChangeTag(pos_FONT1, "font", dimmedExcerptAttribs, false);
						int pos_FONT2 = html.GetBookmarkPos("SE_UI_FONT2_" + ser.GetHashCode());
						if (pos_FONT2 >= 0)
							html.ChangeTag(pos_FONT2, "font", dimmedUrlAttribs, false);
						int pos;
						int i = 1;
						// Walks "SE_UI_AX_1", "SE_UI_AX_2", and so on until GetBookmarkPos returns
						// a negative value, matching ParseSEResult's numbering.
						while ((pos = html.GetBookmarkPos("SE_UI_AX_" + i + "_" + ser.GetHashCode())) >= 0)
						{
							html.ChangeTag(pos, "a", dimmedExtraLinkAttribs, false);
							i++;
						}
						extraLinksClass = "UI2534251_FL_0";
					}
					else
					{
						// A non-dimmed result's tags change only when links must open in a new
						// window.
						if (OpenResultsInNewWindow)
						{
							if (pos_A1 >= 0)
								html.ChangeTag(pos_A1, "a", titleAttribs, false);
							int pos;
							int i = 1;
							while ((pos = html.GetBookmarkPos("SE_UI_AX_" + i + "_" + ser.GetHashCode())) >= 0)
							{
								html.ChangeTag(pos, "a", extraLinkAttribs, false);
								i++;
							}
						}
					}

					int pos_END = html.GetBookmarkPos("SE_UI_END_" + ser.GetHashCode());
					if (pos_END >= 0)
					{
						// Four command URIs are built from the cleaned request URI, each carrying
						// "CATn:" plus this result's URL, and HTML-encoded for use in href.
						string cmdMark = "CAT1:" + ser.Url;
						string uriCmd1MarkIt = WebUtility.HtmlEncode(HTTPUtility.AddArgument2URI(HTTPUtility.GetRequestURI(requestHeader), DEFAULT_QUERY, DEFAULT_ARGUMENT_NAME, cmdMark));
						cmdMark = "CAT2:" + ser.Url;
						string uriCmd2MarkIt = WebUtility.HtmlEncode(HTTPUtility.AddArgument2URI(HTTPUtility.GetRequestURI(requestHeader), DEFAULT_QUERY, DEFAULT_ARGUMENT_NAME, cmdMark));
						cmdMark = "CAT3:" + ser.Url;
						string uriCmd3MarkIt = WebUtility.HtmlEncode(HTTPUtility.AddArgument2URI(HTTPUtility.GetRequestURI(requestHeader), DEFAULT_QUERY, DEFAULT_ARGUMENT_NAME, cmdMark));
						cmdMark = "CAT0:" + ser.Url;
						string uriCmdMarkAsNeutral = WebUtility.HtmlEncode(HTTPUtility.AddArgument2URI(HTTPUtility.GetRequestURI(requestHeader), DEFAULT_QUERY, DEFAULT_ARGUMENT_NAME, cmdMark));

						// The arguments follow the End fragment's insertion order: CAT1, CAT2,
						// CAT3 and CAT0 URIs, anchor class, image suffix.
						html.Insert(pos_END, GetHTMLFragment("SearchResultUIBodyEnd_" + strCategory, uriCmd1MarkIt, uriCmd2MarkIt, uriCmd3MarkIt, uriCmdMarkAsNeutral, extraLinksClass, strDimmed), null);
					}
				}
				return true;
			}
			catch (Exception)
			{
				// never mind because all changes are applied in one step, so changes are just rejected...
				return false;
			}
		}
	}
}
