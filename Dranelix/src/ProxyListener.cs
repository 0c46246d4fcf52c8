using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Dranelix
{
	/// <summary>
	/// Accepts the browser's connections on 127.0.0.1 and relays each one through a
	/// ServerSocketInfo (browser side), a ClientSocketInfo (server or local file side) and the
	/// filter that ConnectionFilter.GetFilter picks for the request.
	/// </summary>
	public class ProxyListener
	{
		protected int port = 8080;
		protected Socket listenSocket = null;
		protected ArrayList connections = ArrayList.Synchronized(new ArrayList());
		protected System.Threading.Timer sweepTimer = null;

		public ProxyListener()
		{
			Helpers.GetAppSettingInt("ProxyPort", ref port);
		}

		/// <summary>
		/// The port listened on; after Start a configured port 0 reads as the one the system chose.
		/// </summary>
		public int Port { get { return port; } }

		public void Start()
		{
			listenSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			listenSocket.Bind(new IPEndPoint(IPAddress.Loopback, port));
			listenSocket.Listen(100);
			port = ((IPEndPoint)listenSocket.LocalEndPoint).Port;
			sweepTimer = new System.Threading.Timer(new TimerCallback(Sweep), null, 5000, 5000);
			listenSocket.BeginAccept(new AsyncCallback(AcceptCallback), null);
			LogMgr.Log("Proxy listening on 127.0.0.1:" + port, LogMgr.LogLevel.AppState);
		}

		public void Stop()
		{
			sweepTimer.Dispose();
			listenSocket.Close();
			foreach (Connection c in connections.ToArray())
				c.Close(null);
		}

		protected void AcceptCallback(IAsyncResult ar)
		{
			Socket s;
			try
			{
				s = listenSocket.EndAccept(ar);
				listenSocket.BeginAccept(new AsyncCallback(AcceptCallback), null);
			}
			catch (Exception)
			{
				// the listening socket was closed by Stop
				return;
			}
			Connection c = new Connection(this, new ServerSocketInfo(s));
			connections.Add(c);
			c.Begin();
		}

		/// <summary>
		/// Disposes every connection whose two sides have both been idle longer than SocketInfo.TimeOut.
		/// </summary>
		protected void Sweep(object state)
		{
			foreach (Connection c in connections.ToArray())
				if (c.IsTimedOut)
					c.Close(null);
		}

		/// <summary>
		/// One browser connection. Its callbacks run on pool threads, so each locks the
		/// ServerSocketInfo to serialise the calls to its two SocketInfos.
		/// </summary>
		protected class Connection
		{
			protected ProxyListener listener;
			protected ServerSocketInfo ssi;
			protected long requestBodyBytesLeft = 0;

			public Connection(ProxyListener owner, ServerSocketInfo serverSocketInfo)
			{
				listener = owner;
				ssi = serverSocketInfo;
			}

			public bool IsTimedOut
			{
				get
				{
					lock (ssi)
					{
						return ssi.IsTimedOut && (ssi.CSI == null || ssi.CSI.IsTimedOut);
					}
				}
			}

			public void Begin()
			{
				lock (ssi)
				{
					try
					{
						ssi.BeginReceive(new AsyncCallback(BrowserReceiveCallback));
					}
					catch (Exception e)
					{
						Close(e);
					}
				}
			}

			/// <summary>
			/// Disposes the connection once; e is logged when the connection ended by an error.
			/// </summary>
			public void Close(Exception e)
			{
				lock (ssi)
				{
					if (e != null)
						LogMgr.Log("Proxy connection closed: " + e.Message, LogMgr.LogLevel.Error);
					ssi.Dispose();
					listener.connections.Remove(this);
				}
			}

			/// <summary>
			/// The browser side has ended once its queued shutdown has been carried out.
			/// </summary>
			protected void CloseIfEnded()
			{
				if (ssi.Socket == null)
					Close(null);
			}

			protected void BrowserReceiveCallback(IAsyncResult ar)
			{
				lock (ssi)
				{
					if (ssi.Socket == null)
						return;
					try
					{
						bool headerWasComplete = ssi.IsHeaderReceiveComplete;
						// TransformHeader runs when the header completes and throws for a request
						// it cannot forward.
						if (!ssi.EndReceive(ar))
						{
							RequestBodyComplete();
							return;
						}
						if (!headerWasComplete && ssi.IsHeaderReceiveComplete)
							StartRequest();
						if (ssi.Socket == null)
							return;
						if (ssi.IsBodyPartInReceiveBuffer && ssi.CSI != null)
						{
							int n = ssi.ReceiveBufferBytes;
							if (ssi.Filter != null)
								ssi.Filter.SpoolRequestBodyPart(ssi.ReceiveBuffer, ref n);
							ssi.CSI.BeginSend(new AsyncCallback(ServerSendCallback), ssi.ReceiveBuffer, n);
							requestBodyBytesLeft -= n;
							if (requestBodyBytesLeft <= 0)
								RequestBodyComplete();
						}
						ssi.BeginReceive(new AsyncCallback(BrowserReceiveCallback));
					}
					catch (Exception e)
					{
						Close(e);
					}
				}
			}

			protected void RequestBodyComplete()
			{
				if (ssi.Filter != null)
					ssi.Filter.SpoolRequestBodyComplete();
			}

			protected void StartRequest()
			{
				string header = ssi.ReceivedHeader;
				LogMgr.Log(header.Substring(0, HTTPUtility.EndOfLinePos(header)), LogMgr.LogLevel.ProxyLevel);
				LogMgr.Log(header, LogMgr.LogLevel.ProxyLevelHeaders);
				// A tunnel filter instance is shared by all its requests, so its request header must
				// not change between GetFilter and reading the stream and reply header it gives.
				lock (typeof(ConnectionFilter))
				{
					ConnectionFilter filter = ConnectionFilter.GetFilter(ref header);
					ssi.Filter = filter;
					ssi.ReceivedHeader = header;
					if (filter != null)
						LogMgr.Log(filter.GetType().Name + " handles " + HTTPUtility.GetRequestURI(header), LogMgr.LogLevel.FilterLevel);
					if (filter != null && filter.IsTunnelConnection())
					{
						Stream stream = filter.GetClientStreamReplacement();
						if (stream == null)
						{
							Close(null);
							return;
						}
						ClientSocketInfo tunnel = ssi.SetClientStream(stream, true);
						byte[] replyHeader = filter.GetTunnelReplyHeaderBytes();
						ssi.BeginSend(new AsyncCallback(BrowserSendCallback), replyHeader, replyHeader.Length);
						tunnel.BeginReceive(new AsyncCallback(ServerReceiveCallback));
						return;
					}
				}
				string contentLength = HTTPUtility.GetHeaderValue(header, "Content-Length:");
				requestBodyBytesLeft = (contentLength == null ? 0 : long.Parse(contentLength));
				ClientSocketInfo csi = ssi.BeginClientConnect(new AsyncCallback(ConnectCallback), false);
				byte[] requestHeader = ssi.TransformedHeaderAsBytes;
				csi.BeginSend(new AsyncCallback(ServerSendCallback), requestHeader, requestHeader.Length);
				if (requestBodyBytesLeft <= 0)
					RequestBodyComplete();
			}

			protected void ConnectCallback(IAsyncResult ar)
			{
				lock (ssi)
				{
					if (ssi.Socket == null)
						return;
					try
					{
						ClientSocketInfo csi = (ClientSocketInfo)ar.AsyncState;
						csi.EndConnect(ar);
						csi.BeginReceive(new AsyncCallback(ServerReceiveCallback));
					}
					catch (Exception e)
					{
						Close(e);
					}
				}
			}

			protected void ServerSendCallback(IAsyncResult ar)
			{
				lock (ssi)
				{
					if (ssi.Socket == null)
						return;
					try
					{
						((ClientSocketInfo)ar.AsyncState).EndSend(ar);
					}
					catch (Exception e)
					{
						Close(e);
					}
				}
			}

			/// <summary>
			/// Passes the reply on to the browser; the filter may hold it until the server closes
			/// and then swap it for the rewritten page.
			/// </summary>
			protected void ServerReceiveCallback(IAsyncResult ar)
			{
				lock (ssi)
				{
					if (ssi.Socket == null)
						return;
					try
					{
						ClientSocketInfo csi = (ClientSocketInfo)ar.AsyncState;
						ConnectionFilter filter = ssi.Filter;
						bool headerWasComplete = csi.IsHeaderReceiveComplete;
						bool more = csi.EndReceive(ar);
						if (!headerWasComplete && csi.IsHeaderReceiveComplete)
						{
							LogMgr.Log(csi.TransformedHeader, LogMgr.LogLevel.ProxyLevelHeaders);
							if (filter != null)
								csi.TransformedHeader = filter.SpoolReplyHeader(csi.TransformedHeader);
							byte[] replyHeader = csi.TransformedHeaderAsBytes;
							ssi.BeginSend(new AsyncCallback(BrowserSendCallback), replyHeader, replyHeader.Length);
						}
						if (csi.IsBodyPartInReceiveBuffer)
						{
							int n = csi.ReceiveBufferBytes;
							LogMgr.Log(csi.ReceivedBodyPart, LogMgr.LogLevel.ProxyLevelBodies);
							if (filter != null)
								filter.SpoolReplyBodyPart(csi.ReceiveBuffer, ref n);
							ssi.BeginSend(new AsyncCallback(BrowserSendCallback), csi.ReceiveBuffer, n);
						}
						if (more)
						{
							csi.BeginReceive(new AsyncCallback(ServerReceiveCallback));
							return;
						}
						if (filter != null)
							filter.SpoolReplyBodyComplete();
						// Only a non-tunnel filter held the sends (DelayTransfer); restarting a queue
						// whose head is already in flight would send that head twice.
						if (filter != null && !filter.IsTunnelConnection())
							ssi.BeginSend(new AsyncCallback(BrowserSendCallback), null, 0);
						ssi.Shutdown(SocketShutdown.Both);
						CloseIfEnded();
					}
					catch (Exception e)
					{
						Close(e);
					}
				}
			}

			protected void BrowserSendCallback(IAsyncResult ar)
			{
				lock (ssi)
				{
					if (ssi.Socket == null)
						return;
					try
					{
						ssi.EndSend(ar);
						CloseIfEnded();
					}
					catch (Exception e)
					{
						Close(e);
					}
				}
			}
		}
	}
}
