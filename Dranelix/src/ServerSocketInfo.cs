/*
 * Handles the browser side of a proxied connection: wraps the accepted socket, rewrites the
 * request header for forwarding and creates the ClientSocketInfo that talks to the real server or
 * to an upstream HTTP proxy. The proxy host and port are static, loaded by the static constructor
 * and reloaded by RefreshProxySettings, both under a lock on the type that TransformHeader also
 * takes. BeginClientConnect connects to the targetHost and targetPort that TransformHeader sets.
 * Dispose informs the filter and disposes the client side before the base class cleans up.
 */
namespace Dranelix {
using System;
using System.Net.Sockets;
using System.IO;
using System.Text;

	/// <summary>
	/// ServerSocketInfo is derived from SocketInfo for socket connections
	/// that work as server/server sockets.
	/// </summary>
	public class ServerSocketInfo : SocketInfo {
        protected ClientSocketInfo csi = null;
        protected static string proxyHost = null;
        protected static int proxyPort = 8080;

        static ServerSocketInfo() {
            RefreshProxySettings();
        }

        public static void RefreshProxySettings() {
            lock (typeof(ServerSocketInfo)) {
                // Resetting first means that turning the proxy off or clearing its address falls
                // back to direct connections; the port is read only when an address exists.
                proxyHost = null;
                proxyPort = 8080;
                if (Helpers.GetAppSetting("UseHTTPProxy") == "true") {
                    Helpers.GetAppSettingString("HTTPProxyAddress", ref proxyHost);
                    if (proxyHost != null) {
                        proxyHost = proxyHost.Trim();
                        Helpers.GetAppSettingInt("HTTPProxyPort", ref proxyPort);
                    }
                }
            }
        }

        public ServerSocketInfo(Socket socket) {
            if (socket == null)
                throw new ArgumentNullException("socket");

            s = socket;
            // The socket is already connected, so sending is allowed at once.
            canSend = true;
        }

        protected override void Dispose(bool disposing) {
            if (disposing) {
                if (filter != null) {
                    filter.ConnectionClosed();
                    filter = null;
                }
                if (csi != null) {
                    csi.Dispose();
                    csi = null;
                }
            }
            base.Dispose(disposing);
        }

        public ClientSocketInfo CSI {
            get { return csi; }
        }

        /// <summary>
        /// prepare the header of our client (usually browser) for forwarding it to a real server
        /// </summary>
        protected override void TransformHeader() {
            // With an upstream proxy the absolute URL is left in the request line, as a proxy
            // expects, and only the target changes.
            base.TransformHeader();
            lock (typeof(ServerSocketInfo)) {
                if (proxyHost != null) {
                    // http proxy
                    targetHost = proxyHost;
                    targetPort = proxyPort;
                    return;
                }
            }
            // extract host, port, path from this HTTP request
            int pPos = transformedHeader.IndexOf("http://");
            if (pPos < 0)
                throw new ApplicationException(Helpers.GetString("Log_Proxy_ServerSocket_Protocol_Problem", transformedHeader));
            pPos += "http://".Length;
            int eolPos = HTTPUtility.EndOfLinePos(transformedHeader, pPos);
            if (eolPos < 0)
                throw new ApplicationException("Invalid request header.");

            int slashPos = transformedHeader.IndexOfAny(new char[]{'/',' '}, pPos);
            if (slashPos <= pPos)
                throw new ApplicationException("Invalid format of hostname/path in request.");
            int http10Pos = transformedHeader.IndexOf(" HTTP/1.0", slashPos);
            int http11Pos = transformedHeader.IndexOf(" HTTP/1.1", slashPos);
            // At least one version token must be found, and the later of the two must lie before
            // the end of the request line.
            if (((http10Pos < 0) && (http11Pos < 0)) || (eolPos < Math.Max(http10Pos, http11Pos)))
                throw new ApplicationException(Helpers.GetString("Log_Proxy_ServerSocket_Protocol_Version_Problem"));
            int colonPos = transformedHeader.IndexOf(":", pPos+1);
            // A colon past the host part belongs to the path or a later header, so it is ignored.
            if (colonPos > slashPos)
                colonPos = -1;
            // A colon directly before the slash means an empty port.
            if (colonPos == (slashPos-1))
                throw new ApplicationException("Invalid format of hostname/port in request.");
            try {
                if (colonPos < 0) {
                    targetHost = transformedHeader.Substring(pPos, slashPos-pPos);
                    targetPort = 80;
                } else {
                    targetHost = transformedHeader.Substring(pPos, colonPos-pPos);
                    string portStr = transformedHeader.Substring(colonPos+1, slashPos-colonPos-1);
                    targetPort = int.Parse(portStr);
                }
                string newReq = transformedHeader.Substring(0, pPos-"http://".Length);
                if (transformedHeader[slashPos] != '/')
                    newReq += "/";
                newReq += transformedHeader.Substring(slashPos);
                // Proxy-Connection is swapped for "Connection: Close" so the server closes the
                // connection after its response.
                transformedHeader = HTTPUtility.ReplaceHeader(newReq, "Proxy-Connection:", "Connection: Close");
            } catch {
                // Any substring or port-parse failure surfaces as the same format error.
                throw new ApplicationException("Invalid format of hostname/port in request.");
            }
        }

        public ClientSocketInfo BeginClientConnect(AsyncCallback connectCallback, bool isTunnel) {
            // Stored in csi so that Dispose also disposes the client connection.
            csi = new ClientSocketInfo(this, targetHost, targetPort, connectCallback, isTunnel);
            return csi;
        }

        /// <summary>
        /// Wraps an existing stream instead of opening a connection to targetHost.
        /// </summary>
        public ClientSocketInfo SetClientStream(Stream clientStream, bool isTunnel) {
            csi = new ClientSocketInfo(this, clientStream, isTunnel);
            return csi;
        }
    }
}
