/*
 * Connection filter that serves requests whose URI contains ConnectionFilter.uniqueID from files
 * under ConnectionFilter.htmlUIDir instead of forwarding them. GetClientStreamReplacement maps the
 * URI tail to a file and opens it only when it lies inside that folder. GetTunnelReplyHeaderBytes
 * then builds a minimal HTTP/1.0 reply from the stored path. Without that earlier call, the reply
 * has no Content-Type.
 */
using System;
using System.Text;
using System.IO;

namespace Dranelix
{
	public class LocalFileRedirectionFilter : ConnectionFilter
	{
		public LocalFileRedirectionFilter()
		{ }

		protected string localFilePath = null;

		private static bool DoesFilterClassCare(string header)
		{
			return HTTPUtility.GetRequestURI(header).IndexOf(ConnectionFilter.uniqueID) >= 0;
		}

		protected override bool DoesFilterCare(ref string header)
		{
			return DoesFilterClassCare(header);
		}

		public override bool DelayTransfer(SocketInfo si, AsyncCallback callback)
		{
			return false;
		}

		public override Stream GetClientStreamReplacement()
		{
			string localRequestUrl = HTTPUtility.GetRequestURI(requestHeader);
			int idx = localRequestUrl.IndexOf(ConnectionFilter.uniqueID);
			if (idx < 0)
			{
				return null;
			}
			string requestedPath = ConnectionFilter.htmlUIDir + localRequestUrl.Substring(idx).Replace('/', Path.DirectorySeparatorChar);
			if (!IsInsideFolder(requestedPath, ConnectionFilter.htmlUIDir))
			{
				return null;
			}
			localFilePath = requestedPath;
			// Opened read-only and asynchronously with the socket buffer size. A missing file
			// throws from the FileStream constructor.
			return new FileStream(localFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, SocketInfo.RxTxBufferSize, true);
		}

		private static bool IsInsideFolder(string path, string folder)
		{
			string root = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." + Path.DirectorySeparatorChar : folder);
			int sep = root.LastIndexOfAny(new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar });
			root = root.Substring(0, sep + 1);
			// Root is the folder's full path cut after its last separator. The candidate's full
			// path, with ".." resolved, must begin with it, ignoring case.
			return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
		}

		protected override bool BufferRequestBody()
		{
			return false;
		}

		protected override bool BufferReplyBody()
		{
			return false; //no buffering since it is a local file - thus doesn't masquerade to another server
		}

		public override bool IsTunnelConnection()
		{
			return true;
		}

		public override byte[] GetTunnelReplyHeaderBytes()
		{
			// Example for a .gif file: "HTTP/1.0 200 OK\r\nContent-Type: image/gif\r\nConnection:
			// Close\r\n\r\n". Extensions other than .js and .gif get no Content-Type.
			string tunnelReplyHeader = "HTTP/1.0 200 OK\r\n";
			if (localFilePath != null)
			{
				if (localFilePath.ToLower().EndsWith(".js"))
				{
					tunnelReplyHeader += "Content-Type: application/x-javascript\r\n";
				}
				else if (localFilePath.ToLower().EndsWith(".gif"))
				{
					tunnelReplyHeader += "Content-Type: image/gif\r\n";
				}
			}
			tunnelReplyHeader += "Connection: Close\r\n\r\n";
			ASCIIEncoding encoding = new ASCIIEncoding();
			return encoding.GetBytes(tunnelReplyHeader);
		}
	}
}
