/*
 * Static string helpers for raw HTTP header text and request URIs. They find the first line's URI,
 * line and header terminators, and single "Name: value" lines, and return edited copies; only
 * RemoveArgumentFromURI writes back, through its ref parameter. Header lookups search for CRLF
 * followed by the given name, so the first line is never treated as a header and names match
 * case-sensitively as prefixes. EndOfLinePos and EndOfHeaderPos accept CRLF, a lone CR or a lone
 * LF, and report which one they found.
 */
using System;
using System.Text;
using System.Web;

namespace Dranelix
{
	public class HTTPUtility
	{
		protected HTTPUtility()
		{}

		public const string EOL = "\r\n";
		public const string EOH = "\r\n\r\n";

		public static string GetRequestURI(string header)
		{
			int eol = EndOfLinePos(header);
			int start = header.IndexOf("http");
			if (start < 0 || eol < 0 || start > eol)
				return "";
			int end = header.IndexOf(' ', start + 1);
			if (end < 0 || end > eol)
				end = eol;
			return header.Substring(start, end - start);
		}
		/// <summary>
		/// Uses the same boundaries as GetRequestURI and returns the header unchanged when no URI
		/// is found there.
		/// </summary>
		public static string SetRequestURI(string header, string newURI)
		{
			int eol = EndOfLinePos(header);
			int start = header.IndexOf("http");
			if (start < 0 || eol < 0 || start > eol)
				return header;
			int end = header.IndexOf(' ', start + 1);
			if (end < 0 || end > eol)
				end = eol;
			return header.Substring(0, start) + newURI + header.Substring(end);
		}

		public static string AddArgument2URI(string uri, string queryName, string argumentName, string argumentValue)
		{
			if (uri == null)
				return null;
			StringBuilder newUri = new StringBuilder(uri.Trim());
			int ampIdx = uri.LastIndexOf('&');
			int queryIdx = uri.IndexOf('?');
			if (ampIdx >= 0)
			{
				if (ampIdx < newUri.Length - 1)
					newUri.Append('&');
			} 
			else if (queryIdx >= 0)
			{
				if (queryIdx < newUri.Length - 1)
					newUri.Append('&');
			} 
			else
			{
				if (newUri.Length == 0 || newUri[newUri.Length - 1] != '/')
					newUri.Append('/');
				newUri.Append(HttpUtility.UrlEncode(queryName));
				newUri.Append('?');
			}
			newUri.Append(HttpUtility.UrlEncode(argumentName));
			newUri.Append('=');
			newUri.Append(HttpUtility.UrlEncode(argumentValue));
			return newUri.ToString();
		}		

		public static bool RemoveArgumentFromURI(ref string uri, string queryName, string argumentName, out string argumentValue)
		{
			argumentValue = null;
			int queryIdx = uri.IndexOf('?');
			if (queryIdx < 0)
				return false;
			string urlEncodedArgName = HttpUtility.UrlEncode(argumentName) + "=";
			int argIdx = uri.LastIndexOf(urlEncodedArgName);
			if (argIdx <= queryIdx)
				return false;
            string queryRemoveString = '/' + HttpUtility.UrlEncode(queryName) + '?';
			int queryRemoveIdx = uri.LastIndexOf(queryRemoveString, argIdx);
			string uriToUse = null;
			if (queryRemoveIdx >= 0)
				uriToUse = uri.Substring(0, queryRemoveIdx); 
			else if (uri[argIdx - 1] == '?')
				uriToUse = uri.Substring(0, argIdx);
			else
				uriToUse = uri.Substring(0, argIdx - 1);
			argumentValue = uri.Substring(argIdx + urlEncodedArgName.Length);
			argumentValue = HttpUtility.UrlDecode(argumentValue);
			uri = uriToUse;
			return true;
		}

		public static int EndOfLinePos(string header)
		{
			string eol;
			return EndOfLinePos(header, 0, out eol);
		}
        
		public static int EndOfLinePos(string header, int startIdx)
		{
			string eol;
			return EndOfLinePos(header, startIdx, out eol);
		}

		public static int EndOfLinePos(string header, out string eol)
		{
			return EndOfLinePos(header, 0, out eol);
		}

		public static int EndOfLinePos(string header, int startIdx, out string eol)
		{
            int pos1 = header.IndexOf('\r', startIdx);
			int pos2 = header.IndexOf('\n', startIdx);

			if (pos1 < 0 && pos2 < 0)
			{
				eol = null;
				return -1;
			}
			// The terminator is CRLF only when the LF comes right after the first CR. Example:
			// "a\nb\r\n" has CR at 3 and LF at 1, so a lone "\n" at 1 is reported.
			if (pos1 >= 0 && pos2 == pos1 + 1)
			{
				eol = EOL;
				return pos1;
			}
			if (pos1 >= 0 && (pos2 < 0 || pos2 > pos1))
			{
				eol = "\r";
				return pos1;
			}
			eol = "\n";
			return pos2;
		}

		public static int EndOfHeaderPos(string header)
		{
			string eoh;
			return EndOfHeaderPos(header, 0, out eoh);
		}

		public static int EndOfHeaderPos(string header, int startIdx)
		{
			string eoh;
			return EndOfHeaderPos(header, startIdx, out eoh);
		}

		public static int EndOfHeaderPos(string header, out string eoh)
		{
			return EndOfHeaderPos(header, 0, out eoh);
		}

		/// <summary>
		/// Returns the start of the earliest blank-line terminator, so the body begins at the
		/// returned index plus eoh.Length. The three patterns cannot begin at the same index, so
		/// the result is never ambiguous.
		/// </summary>
		public static int EndOfHeaderPos(string header, int startIdx, out string eoh)
		{
			int pos1 = header.IndexOf("\r\r", startIdx);
			int pos2 = header.IndexOf("\n\n", startIdx);
			int pos3 = header.IndexOf(EOH, startIdx);
			int minPos = pos1;
			if (pos2 >= 0 && (minPos < 0 || minPos > pos2))
				minPos = pos2;
			if (pos3 >= 0 && (minPos < 0 || minPos > pos3))
				minPos = pos3;
            if (minPos < 0)
			{
				eoh = null;
				return -1;
			}
			if (minPos == pos1)
				eoh = "\r\r";
			else if (minPos == pos2)
				eoh = "\n\n";
			else //(minPos = pos3)
				eoh = EOH;
			return minPos;
		}		

		/// <summary>
		/// Example: "Content-Type: text/html; charset=UTF-8" gives content "text/html" and encoding
		/// "utf-8". The first token that is not a charset becomes the content.
		/// </summary>
		public static void GetContentType(string header, out string content, out string encoding)
		{
			content = null;
			encoding = null;
			if (header == null)
				return;

			string contentType = GetHeaderValue(header, "Content-Type:");
			if (contentType == null)
				return;
			contentType = contentType.ToLower();
			string[] cTypes = Helpers.RemoveEmpties(contentType.Split(new char[]{' ', ';'}));
			if (cTypes == null || cTypes.Length == 0)
				return;
			foreach (string t in cTypes)
				if (t.StartsWith("charset"))
				{
					string[] cs = Helpers.RemoveEmpties(t.Split(new char[]{' ', '='}));
					if (cs != null && cs.Length == 2)
						encoding = cs[1];
				} else if (content == null)
					content = t.Trim();
		}

		/// <summary>
		/// Rewrites a status line starting "HTTP/1.1", or a first line containing " HTTP/1.1". In
		/// the second case, anything after the version on that line is dropped.
		/// </summary>
		public static string Downgrade2HTTP1_0(string header)
		{
			if (header == null)
				return null;
			if (header.StartsWith("HTTP/1.1"))
				return "HTTP/1.0" + header.Substring("HTTP/1.1".Length);
			int eol = EndOfLinePos(header);
			int pos = header.IndexOf(" HTTP/1.1");
			if (pos < 0 || eol < 0 || eol < pos)
				return header;
			return header.Substring(0, pos) + " HTTP/1.0" + header.Substring(eol);
		}

		public static string RemoveHeader(string header, string headerName)
		{
			if (header == null)
				return null;
			string myHName = EOL + headerName.Trim();
			int start = header.IndexOf(myHName);
			if (start < 0)
				return header;
			int eol = EndOfLinePos(header, start + myHName.Length);
			if (eol < 0)
				return header;
			// Cuts from the CRLF before the name up to the line's own terminator, so the lines
			// around it stay correctly separated.
			return header.Substring(0, start) + header.Substring(eol);
		}

		public static string GetHeaderValue(string header, string headerName)
		{
			if (header == null)
				return null;
			string myHName = EOL + headerName.Trim();
			int start = header.IndexOf(myHName);
			if (start < 0)
				return null;
			int eol = EndOfLinePos(header, start + myHName.Length);
			if (eol < 0)
				return null;
			return header.Substring(start + myHName.Length, eol - start - myHName.Length).Trim();
		}

		/// <summary>
		/// The name is written as given, so callers include the colon. Example: (h, "Connection:",
		/// "close") on a header without that field inserts "\r\nConnection: close" before the final
		/// blank line.
		/// </summary>
		public static string SetHeaderValue(string header, string headerName, string newValue)
		{
			if (header == null)
				return null;
			string myHName = EOL + headerName.Trim();
			int start = header.IndexOf(myHName);
			// Assumes the header ends with EOH (CRLFCRLF), which is replaced.
			if (start < 0) //not yet in there - add it
				return header.Substring(0, header.Length - EOH.Length) + myHName + " " + newValue.Trim() + EOH;
			int eol = EndOfLinePos(header, start + myHName.Length);
			if (eol < 0)
				return null;
			return header.Substring(0, start + myHName.Length) + " " + newValue.Trim() + header.Substring(eol);
		}

		/// <summary>
		/// newHeader replaces the whole line, name included. The header is returned unchanged when
		/// the name is absent.
		/// </summary>
		public static string ReplaceHeader(string header, string headerName, string newHeader)
		{
			if (header == null)
				return null;
			string myHName = EOL + headerName.Trim();
			int start = header.IndexOf(myHName);
			if (start < 0)
				return header;
			int eol = EndOfLinePos(header, start + myHName.Length);
			if (eol < 0)
				return header;
			return header.Substring(0, start) + EOL + newHeader + header.Substring(eol);
		}
	}
}
