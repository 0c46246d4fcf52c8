/*
 * Represents the client side of a connection, either wrapping a stream that is already open or
 * opening its own TCP socket to a host resolved by name. Both constructors need the server-side
 * info object, which supplies the filter. When a stream is given, receives read from that stream
 * into the inherited receive buffer instead of the socket.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.IO;

namespace Dranelix
{
	public class ClientSocketInfo : SocketInfo
	{
		/// <summary>
		/// Delegates to the paired server-side info, so both sides share one filter.
		/// </summary>
		public override ConnectionFilter Filter
		{
			get
			{
				return ssi.Filter;
			}
		}

		protected ServerSocketInfo ssi = null;
		protected Stream alternativeStream = null;

		public ClientSocketInfo(ServerSocketInfo serverSocketInfo, Stream clientStream, bool tunnel)
		{
			if (serverSocketInfo == null)
			{
				throw new ArgumentNullException("serverSocketInfo");
			}
			ssi = serverSocketInfo;
			alternativeStream = clientStream;
			isTunnel = tunnel;
		}

		public ClientSocketInfo(
			ServerSocketInfo serverSocketInfo, 
			string host, 
			int port, 
			AsyncCallback connectCallback, 
			bool tunnel)
		{
			if (serverSocketInfo == null)
			{
				throw new ArgumentNullException("serverSocketInfo");
			}
			ssi = serverSocketInfo;
			try 
			{
				// Connects to the first address the lookup returns; connectCallback receives this
				// object as its async state.
				IPHostEntry ipHostEntry = Dns.GetHostByName(host);
				IPEndPoint remoteEndPoint = new IPEndPoint(ipHostEntry.AddressList[0], port);
				s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				beginConnect = DateTime.Now;
				s.BeginConnect(remoteEndPoint, connectCallback, this); 
			} 
			catch
			{
				throw;
			} 
			isTunnel = tunnel;
		}

		public ServerSocketInfo SSI
		{
			get
			{
				return ssi;
			}
		}

		public override void EndConnect(IAsyncResult ar)
		{
			// The completion time is stamped before s.EndConnect, so it is recorded even if that
			// call throws.
			endConnect = DateTime.Now;
			s.EndConnect(ar);
			base.EndConnect (ar);
		}

		public override IAsyncResult BeginReceive (AsyncCallback callback) 
		{
			// EndReceiveImpl branches on the same field, so each read is ended by the object that
			// began it.
			if (alternativeStream == null)
			{
				return base.BeginReceive (callback);
			}
			else
			{
				beginReceive = DateTime.Now;
				return alternativeStream.BeginRead (receiveBuffer, 0, receiveBuffer.Length, callback, this); 
			}
		}

		public override int EndReceiveImpl(IAsyncResult ar) 
		{
			if (alternativeStream == null)
			{
				return base.EndReceiveImpl (ar);
			}
			else
			{
				return alternativeStream.EndRead (ar); 
			}
		}


		public override IAsyncResult BeginSend (AsyncCallback callback, byte [] buffer, int numBytes) 
		{
			if (alternativeStream == null)
			{
				return base.BeginSend (callback, buffer, numBytes);
			} 
			else
			{
				return null;
			}
		}

		public override int EndSend(IAsyncResult ar) 
		{
			if (alternativeStream == null)
			{
				return base.EndSend (ar);
			}
			else
			{
				return 0; 
			}
		}

		public override void DisposeSocket (bool withShutdown)
		{
			// The base cleanup runs first; the stream is then nulled so a second call skips
			// closing it again.
			base.DisposeSocket (withShutdown);
			if (alternativeStream != null)
			{
				alternativeStream.Close ();
				alternativeStream = null;
			}
		}

	}
}
