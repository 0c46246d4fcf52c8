/*
 * Picks a filter for each HTTP exchange passing through the proxy, buffers the request and reply,
 * and can rewrite a buffered HTML reply before the client gets it. Filter types come from the
 * ConnectionFilters setting in the static constructor, and GetFilter chooses among them under a
 * lock, reusing registered instances where it can. A server-side SocketInfo asks DelayTransfer
 * whether to hold its queued data; held data stays queued until SpoolReplyBodyComplete. That
 * method works out the encoding and content type, and for text/html it may put one rewritten
 * buffer in place of the socket's queued buffers.
 */
using System;
using System.Collections;
using System.Reflection;
using System.IO;
using System.Text;
using System.Net.Sockets;
using System.Diagnostics;
namespace Dranelix
{
	public class ConnectionFilter : IDisposable
	{
		public static readonly string uniqueID = "UI2534251";

		static protected int numEncodingSnoopBytes = 4096;
		static protected string defaultEncoding = "ISO-8859-1";
		static protected string defaultContentType = "text/html";

		/// <summary>
		/// Grows the array to at least double its old length, so repeated appends reallocate
		/// rarely. For example, a 4096-byte array asked for 5000 becomes 8192, and asked for 9000
		/// becomes 9000. A null array gets exactly length bytes. Existing contents are copied to
		/// the front.
		/// </summary>
		static protected void EnsureByteArraySize (ref byte[] array, int length) {
			if (array == null) {
				array = new byte[length];
			} else if (length > array.Length) {
				if (length < (array.Length * 2)) {
					length = (array.Length * 2);
				}
				byte[] oldArray = array;
				array = new byte[length];
				oldArray.CopyTo (array, 0);
			}
		}

		protected static ArrayList filterTypes = new ArrayList ();
		protected static ArrayList filters     = new ArrayList ();

		public readonly static string htmlUIDir = null;
		public readonly static string htmlHelpDir = null;
		/// <summary>
		/// Calls to these two methods are removed in non-DEBUG builds, so the directory fields stay
		/// null there and the static constructor falls back to the assembly-relative htmlUI
		/// folders.
		/// </summary>
		[Conditional("DEBUG")]
		static private void GetHtmlUIDir(ref string htmlResourceDir) {
			Helpers.GetAppSettingString("HtmlUIDir", ref htmlResourceDir);
		}
		[Conditional("DEBUG")]
		static private void GetHtmlHelpDir(ref string htmlResourceDir) {
			Helpers.GetAppSettingString("HtmlHelpDir", ref htmlResourceDir);
		}
		/// <summary>
		/// Static readonly fields may be passed by ref here because this is the static constructor.
		/// Each field's initializer is the value used when the helper does not replace it.
		/// </summary>
		static ConnectionFilter () {
			GetHtmlUIDir (ref htmlUIDir);
			GetHtmlHelpDir (ref htmlHelpDir);
			if (htmlHelpDir == null) {
				htmlHelpDir = Helpers.AssemblyDir + "htmlUI" + Path.DirectorySeparatorChar + "help" + 
					Path.DirectorySeparatorChar;
			} else {
				// Adds a trailing separator unless the configured path already ends in '/' or '\',
				// so callers can append file names directly.
				String lastChar = htmlHelpDir.Substring (htmlHelpDir.Length - 1, 1);
				if (lastChar.IndexOfAny ("/\\".ToCharArray ()) < 0) {
					htmlHelpDir = htmlHelpDir + Path.DirectorySeparatorChar;
				}
			}

			if (htmlUIDir == null) {
				htmlUIDir = Helpers.AssemblyDir + "htmlUI" + Path.DirectorySeparatorChar;
			}  else {
				String lastChar = htmlUIDir.Substring (htmlUIDir.Length - 1, 1);
				if (lastChar.IndexOfAny ("/\\".ToCharArray ()) < 0) {
					htmlUIDir = htmlUIDir + Path.DirectorySeparatorChar;
				}
			}

			Helpers.GetAppSettingString ("DefaultEncoding", ref defaultEncoding);
			Helpers.GetAppSettingString ("DefaultContentType", ref defaultContentType);
			Helpers.GetAppSettingInt ("EncodingSnoopBytes", ref numEncodingSnoopBytes);
			string filterTypeNames = null;
			Helpers.GetAppSettingString ("ConnectionFilters", ref filterTypeNames);
			if (filterTypeNames != null) {
				// Names may be separated by spaces or commas. A name that Type.GetType cannot
				// resolve is skipped without notice, and list order decides which type wins in
				// GetFilter.
				string[] types = Helpers.RemoveEmpties (
					filterTypeNames.Split (" ,".ToCharArray ()));
				foreach (string type in types) {
					Type t = Type.GetType (type);
					if (t != null) {
						filterTypes.Add (t);
					}
				}
			}
		}
		/// <summary>
		/// Calls a static DoesFilterClassCare(string), public or not, on the type. If the method is missing
		/// or throws, the type counts as not caring.
		/// </summary>
		private static bool DoesFilterClassCare (Type filterType, string header) {
			try {
				return (
					(bool)filterType.InvokeMember (
						"DoesFilterClassCare", 
						BindingFlags.InvokeMethod |
						BindingFlags.Public |
						BindingFlags.NonPublic |
						BindingFlags.Static,
						null, null, new object[] {header}));
			}
			catch (Exception) {
			}
			return false;
		}
		/// <summary>
		/// Activator.CreateInstance needs a public parameterless constructor. On any exception
		/// nothing is registered and the result is null, which GetFilter passes on to its caller.
		/// </summary>
		protected static ConnectionFilter CreateFilter (Type filterType, ref string header) {
			ConnectionFilter filter = null;
			try {
				filter = (ConnectionFilter)Activator.CreateInstance (filterType);
				header = filter.SpoolRequestHeader (header);
				filters.Add (filter);
				return filter;
			} catch {
			}
			return null;
		}
		/// <summary>
		/// Takes the first configured type whose static DoesFilterClassCare accepts the header. It
		/// then reuses a registered instance of that type (subclasses count) whose DoesFilterCare
		/// accepts the header, and otherwise creates one. DoesFilterCare and SpoolRequestHeader may
		/// both rewrite the header seen by the caller. Returns null when no type cares or creation
		/// fails. Instances stay registered until RemoveFilter.
		/// </summary>
		public static ConnectionFilter GetFilter (ref string header) {
			Type  filterType = null;
			lock (typeof (ConnectionFilter)) {
				foreach (Type t in filterTypes) {
					if (DoesFilterClassCare (t, header)) {
						filterType = t;
						break;
					}
				}
				if (filterType == null) {
					return null;
				}
				foreach (ConnectionFilter f in filters) {
					if (filterType.IsInstanceOfType (f)) {
						if (f.DoesFilterCare (ref header)) {
							header = f.SpoolRequestHeader (header);
							return f;
						}
					}
				}
				return CreateFilter (filterType, ref header);
			}
		}
		public static void RemoveFilter (ConnectionFilter filter) {
			lock (typeof (ConnectionFilter)) {
				filters.Remove (filter);
			}
		}
		/// <summary>
		/// Body arrays may be longer than the data. The matching *Bytes counts mark how much of
		/// each array is in use.
		/// </summary>
		protected string requestHeader  = null; 
		protected string replyHeader    = null;
		protected byte[] requestBody    = null;
		protected int    requestBodyBytes = 0;
		protected bool   requestComplete = false;
		protected byte[] replyBody      = null;
		protected int    replyBodyBytes = 0;
		protected bool   replyComplete  = false;

		/// <summary>
		/// Set by DelayTransfer while a server-side send is being held, and used by
		/// SpoolReplyBodyComplete to put the rewritten reply in place of the held data.
		/// </summary>
		protected ServerSocketInfo delayedSSI = null;
		protected ClientSocketInfo delayedCSI = null;
		protected System.AsyncCallback callbackSSI = null;
		protected System.AsyncCallback callbackCSI = null;
		protected System.Text.Encoding encoding = null;
		protected string contentType = null;
		public ConnectionFilter () {
		}
		#region IDisposable Members
		public void Dispose() {
			Dispose (true);
			// Take yourself off the Finalization queue 
			GC.SuppressFinalize (this);
		}

		protected virtual void Dispose(bool disposing) {
			if (disposing) {
				requestBody = null;
				replyBody = null;
				delayedSSI = null;
				delayedCSI = null;
				callbackSSI = null;
				callbackCSI = null;
			}
		}
		~ConnectionFilter() {
			// Runs with disposing false, so the finalizer clears nothing.
			Dispose (false);
		}

		#endregion
		/// <summary>
		/// Leaves the body arrays allocated and only zeroes the counts, so the next exchange reuses
		/// the buffers.
		/// </summary>
		protected virtual void ResetBuffers () {
			requestHeader          = null; 
			replyHeader            = null;
			requestBodyBytes       = 0;
			requestComplete        = false;
			replyBodyBytes         = 0;
			replyComplete          = false;
		}
		protected virtual bool BufferRequestBody () {
			return true;
		}
		protected virtual bool BufferReplyBody () {
			return true;
		}
		protected virtual bool DoesFilterCare (ref string header) {
			return false;
		}
		/// <summary>
		/// Decodes the first numEncodingSnoopBytes bytes of the reply and lowercases them, so
		/// matching ignores case and the results come back lowercase. It scans every "&lt;meta "
		/// tag, and a later matching tag overwrites earlier results. The tag must be closed inside
		/// that window, and it only matches when http-equiv comes before content and both values
		/// are in double quotes. For example, &lt;meta http-equiv="Content-Type"
		/// content="text/html; charset=utf-8"&gt; gives content "text/html" and encodingType
		/// "utf-8".
		/// </summary>
		protected void GetContentType (
			out string content, 
			out string encodingType) 
		{
			content = null;
			encodingType = null;
			if (replyBodyBytes == 0) {
				return;
			}
			if (this.encoding == null) {
				this.encoding = Encoding.GetEncoding (defaultEncoding);
			}
			string bodyStart = this.encoding.GetString (replyBody, 0, Math.Min (replyBodyBytes, numEncodingSnoopBytes)).ToLower ();
			// Starting at minus the token length makes the first search begin at index 0. Each
			// later search starts just past the previous match.
			for (int metaStartPos = -("<meta ".Length); (metaStartPos = bodyStart.IndexOf ("<meta ", 
				(metaStartPos + "<meta ".Length))) >= 0; ) {
				int metaEndPos = bodyStart.IndexOf (">", metaStartPos + "<meta ".Length);
				if (metaEndPos >= 0) {
					string s = bodyStart.Substring (metaStartPos + "<meta ".Length, 
						metaEndPos - metaStartPos - "<meta ".Length);
					string[] parts = Helpers.RemoveEmpties (s.Split ('"'));
					if ((parts != null) && (parts.Length >= 4)) {
						if (parts[0].Trim (' ', '=') != "http-equiv") continue;
						if (parts[1].Trim (' ') != "content-type") continue;
						if (parts[2].Trim (' ', '=') != "content") continue;
						string[] cts = Helpers.RemoveEmpties (parts[3].Trim ().Split (' ', ';'));
						foreach (string ct in cts) {
							if (ct.StartsWith ("charset")) {
								string[] charset = Helpers.RemoveEmpties (
									ct.Split (' ', '='));
								if ((charset != null) && (charset.Length == 2)) {
									encodingType = charset[1];
								}
							}
							else if (ct.IndexOf ('=') < 0) {
								// other parameters such as "boundary=x" are no media type
								content = ct.Trim ();
							}
						}
					}
				}
			}
		}
		/// <summary>
		/// Decides the encoding in this order: a header charset that Encoding.GetEncoding accepts,
		/// then a charset from a meta tag, then defaultEncoding. The content type comes from the
		/// header, then a meta tag, then defaultContentType. useDefault is true only once the
		/// header charset has been accepted. When the header also gives a content type, the body is
		/// not scanned.
		/// </summary>
		protected void IdentifyEncoding () {
			string ct, es;
			string ctHeader = null, esHeader = null;
			bool useDefault = false;
			HTTPUtility.GetContentType (
				replyHeader,
				out ctHeader,
				out esHeader);
			if (esHeader != null) {
				try {
					encoding = Encoding.GetEncoding (esHeader);
					useDefault = true;
				} catch {  
				}
			}
			if (ctHeader != null) {
				contentType = ctHeader;
				if (useDefault) {
					return;
				}
			}

			// The default must be set before GetContentType, because the body snoop decodes with
			// this.encoding. It also stays in place when the meta charset is invalid.
			if (!useDefault) {
				encoding = Encoding.GetEncoding (defaultEncoding);
			}
			GetContentType (
				out ct,
				out es);
			if ((!useDefault) && (es != null)) {
				try {
					encoding = Encoding.GetEncoding (es);
				} catch {  
					//default encoding is already set by now...
				}
			}

			if (ctHeader == null) {
				contentType = ct;
			}

			if (contentType == null) {
				contentType = defaultContentType;
			}
		}


		public virtual System.IO.Stream GetClientStreamReplacement () {
			// this is where, inter alia, the simple proxy server will
			// display its web interface
			return null;	
		}
		public virtual bool IsTunnelConnection () {
			return false;
		}
		public virtual byte[] GetTunnelReplyHeaderBytes () {
			return new byte[0];
		}
		/// <summary>
		/// Client-side sockets are never held. A server-side socket is held until the reply is
		/// complete, and its socket and callback are kept so SpoolReplyBodyComplete can resend
		/// through them. When nothing is held, the stored pair is cleared so no earlier send is
		/// rewritten.
		/// </summary>
		public virtual bool DelayTransfer (SocketInfo si, System.AsyncCallback callback) {
			bool ret = false;
			if (si is ClientSocketInfo) {
				ret = false;
			} else {
				ret = (!replyComplete);
			}
			if (si is ClientSocketInfo) {
				if (ret) {
					delayedCSI = (ClientSocketInfo)si;
					callbackCSI = callback;
				} else {
					delayedCSI = null;
					callbackCSI = null;
				}
			} else {
				if (ret) {
					delayedSSI = (ServerSocketInfo)si;
					callbackSSI = callback;
				} else {
					delayedSSI = null;
					callbackSSI = null;
				}
			}
			return ret;
		}
		public virtual string SpoolRequestHeader (string header) {
			requestHeader = header;
			return requestHeader;
		}
		/// <summary>
		/// Appends the first bodyPartBytes bytes of bodyPart after the data already buffered. This
		/// version leaves the ref count unchanged.
		/// </summary>
		public virtual void SpoolRequestBodyPart (byte[] bodyPart, ref int bodyPartBytes) {
			if (BufferRequestBody ()) {
				EnsureByteArraySize (ref requestBody, requestBodyBytes + bodyPartBytes);
				Array.Copy (bodyPart, 0, requestBody, requestBodyBytes, bodyPartBytes);
				requestBodyBytes += bodyPartBytes;
			}
		}
		public virtual void SpoolRequestBodyComplete () {
			requestComplete = true;
		}
		public virtual string SpoolReplyHeader (string header) {
			replyHeader = header;
			return replyHeader;
		}
		public virtual void SpoolReplyBodyPart (byte[] bodyPart, ref int bodyPartBytes) {
			if (BufferReplyBody ()) {
				EnsureByteArraySize (ref replyBody, replyBodyBytes + bodyPartBytes);
				Array.Copy (bodyPart, 0, replyBody, replyBodyBytes, bodyPartBytes);
				replyBodyBytes += bodyPartBytes;
			}
		}
		public virtual void SpoolReplyBodyComplete () {
			replyComplete = true;
			IdentifyEncoding ();

			// Rewrites only when a body was buffered, the server send is being held, and the type
			// is exactly text/html. Otherwise it simply drops the held references.
			if ((replyBodyBytes > 0) && DelayedDownload () &&
				(contentType.ToLower () == "text/html")) 
			{
				string s = encoding.GetString (replyBody, 0, replyBodyBytes);
				string send = null;
				HTMLModifications modifications = new HTMLModifications (s);
				// Tries the structured HTMLModifications override first, then the string override.
				// When neither produces output, it returns without touching the socket's queued
				// buffers.
				if (ModifyDownloadedHTML (modifications)) {
					send = modifications.ModifiedHTML;
				} else {
					string lowerS = s.ToLower ();
					StringBuilder sb = ModifyDownloadedHTML (s, lowerS);
					if (sb == null) {
						delayedSSI = null;
						callbackSSI = null;
						return;
					}
					send = sb.ToString ();
				}
				// Content-Length must count bytes in the reply encoding, not characters. For
				// example, "é" counts as 2 bytes in UTF-8. The header is encoded together with the
				// body, using the same encoding.
				int byteLength = encoding.GetByteCount (send);
				replyHeader = HTTPUtility.SetHeaderValue (replyHeader,
					"Content-Length:",
					byteLength.ToString ());
				byte[] sendBytes = encoding.GetBytes (replyHeader + send);
				delayedSSI.ReplaceSendBuffers (callbackSSI, sendBytes, sendBytes.Length);
			}
			delayedSSI = null;
			callbackSSI = null;
		}
		protected virtual StringBuilder ModifyDownloadedHTML (string html, string lowerHTML) {
			return null;
		}
		protected virtual bool ModifyDownloadedHTML (HTMLModifications html) {
			return false;
		}
		protected bool DelayedDownload () {
			return ((delayedSSI != null) && (callbackSSI != null));
		}
		protected bool DelayedUpload () {
			return ((delayedCSI != null) && (callbackCSI != null));
		}
		/// <summary>
		/// Once these references are cleared, DelayedDownload and DelayedUpload return false, so a
		/// later SpoolReplyBodyComplete does not resend through this connection.
		/// </summary>
		public virtual void ConnectionClosed () {
			delayedSSI = null;
			delayedCSI = null;
			callbackSSI = null;
			callbackCSI = null;
		}
	}
}
