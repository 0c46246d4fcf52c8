/*
 * Wraps one proxy socket: asynchronous receives build up an HTTP header and hand any remaining
 * bytes on as body data, while outgoing data waits in a queue with one send in flight at a time.
 * EndSend removes the finished entry and starts the next one. Shutdown requests are queued behind
 * data that is still pending. An attached ConnectionFilter can hold sends back, and six activity
 * timestamps drive the idle timeout.
 */
using System;
using System.Text;
using System.Collections;
using System.Net.Sockets;
namespace Dranelix
{
	public class SocketInfo : IDisposable
	{
		public static readonly int RxTxBufferSize = 8192;
		protected static TimeSpan timeOut = new TimeSpan (0, 0, 0, 20, 0);
        #region Properties
		public bool IsTunnel {
			get {
				return isTunnel;
			}
		}
		public virtual ConnectionFilter Filter {
			get {
				return filter;
			}
			set {
				filter = value;
			}
		}
        #endregion
		protected string   receivedHeader = "";
		protected byte[]   receiveBuffer = new byte[RxTxBufferSize];
		protected int      receiveBufferBytes = 0;
		protected string   transformedHeader = "";
		protected ArrayList sendBuffers = new ArrayList();
		protected bool     receivedHeaderCompleted = false;
		protected bool     receiveBufferHoldsHeaderPart = false;
		protected bool     receiveBufferHoldsBodyPart = false;
		protected DateTime beginConnect = DateTime.Now;
		protected DateTime endConnect = DateTime.Now;
		protected DateTime beginReceive = DateTime.Now;
		protected DateTime endReceive = DateTime.Now;
		protected DateTime beginSend = DateTime.Now;
		protected DateTime endSend = DateTime.Now;
		protected System.Net.Sockets.Socket s = null;
		protected bool     canSend = false;
		protected bool     isTunnel = false;
		protected ConnectionFilter filter = null;
		protected string   targetHost = "";
		protected int      targetPort = 80;
		protected ASCIIEncoding ascii = new System.Text.ASCIIEncoding ();

		public SocketInfo() {
		}
		/// <summary>
		/// Timed out when more than TimeOut (20 s) has passed since the latest of the six
		/// timestamps. For example, a send that ended 25 s ago with no later activity reports true.
		/// </summary>
		public bool IsTimedOut {
			get {
				DateTime t = beginConnect;
				if (t < endConnect) t = endConnect;
				if (t < beginReceive) t = beginReceive;
				if (t < endReceive) t = endReceive;
				if (t < beginSend) t = beginSend;
				if (t < endSend) t = endSend;
				return (DateTime.Now > (t + TimeOut));
			}
		}
		public static TimeSpan TimeOut {
			get { return timeOut; }
		}
		public string TargetHost {
			get { return targetHost; }
		}
		public int TargetPort {
			get { return targetPort; }
		}
		public string ReceivedHeader {
			get { return receivedHeader; }
			// Setting the header recomputes transformedHeader at once, so the two stay in step.
			set {
				receivedHeader = value;
				TransformHeader ();
			}
		}
		/// <summary>
		/// ASCIIEncoding replaces non-ASCII characters with '?'.
		/// </summary>
		public byte[] ReceivedHeaderAsBytes {
			get {
				return ascii.GetBytes (receivedHeader);
			}
		}
		public string TransformedHeader {
			get { return transformedHeader; }
			set {
				transformedHeader = value;
			}
		}
		public byte[] TransformedHeaderAsBytes {
			get {
				return ascii.GetBytes (transformedHeader);
			}
		}
		protected virtual void TransformHeader () {
			transformedHeader = HTTPUtility.Downgrade2HTTP1_0 (receivedHeader);
		}
		public string ReceivedBodyPart {
			get { return ascii.GetString (receiveBuffer, 0, receiveBufferBytes); }
		}
		public bool IsHeaderReceiveComplete {
			get { return receivedHeaderCompleted; }
		}
		public bool IsHeaderPartInReceiveBuffer {
			get { return receiveBufferHoldsHeaderPart; }
		}
		public bool IsBodyPartInReceiveBuffer {
			get { return receiveBufferHoldsBodyPart; }
		}
		public byte[] ReceiveBuffer {
			get { return receiveBuffer; }
		}
		public int ReceiveBufferBytes {
			get { return receiveBufferBytes; }
		}
		public System.Net.Sockets.Socket Socket {
			get { return s; }
		}
		public virtual System.IAsyncResult BeginReceive (System.AsyncCallback callback) {
			beginReceive = DateTime.Now;
			// Passes this as the async state, so the callback can get back to this instance.
			return s.BeginReceive (
						receiveBuffer, 
						0, 
						receiveBuffer.Length,
						System.Net.Sockets.SocketFlags.None,
						callback,
						this);
		}
		public virtual int EndReceiveImpl (IAsyncResult ar) {
			return s.EndReceive (ar);
		}
		/// <summary>
		/// Returns false when the read got 0 bytes. Until the header is complete (and never on a
		/// tunnel), incoming bytes are appended to receivedHeader as ASCII, one character per byte.
		/// Bytes after the header are moved to the front of receiveBuffer as body data. For
		/// example, with 100 characters from earlier reads and 200 new bytes, a header ending at
		/// 254 gives offset 154, so 46 body bytes remain. While the header is still incomplete,
		/// receiveBufferBytes is set to 0 so no body part is reported.
		/// </summary>
		public virtual bool EndReceive(IAsyncResult ar) {
			endReceive = DateTime.Now;
			receiveBufferBytes = EndReceiveImpl (ar);
			bool ret = receiveBufferBytes > 0;
			if (receivedHeaderCompleted) {
				receiveBufferHoldsHeaderPart = false;
			}
			if ((!isTunnel) && (!receivedHeaderCompleted)) {
				receiveBufferHoldsHeaderPart = true;
				receivedHeader += ascii.GetString (
					receiveBuffer,
					0,
					receiveBufferBytes);
				string crlf;
				int endOfHeaderPos = HTTPUtility.EndOfHeaderPos (receivedHeader, out crlf);
				if (endOfHeaderPos >= 0) {
					endOfHeaderPos += crlf.Length;
					receivedHeaderCompleted = true;
					int oldLength = receivedHeader.Length;
					receivedHeader = receivedHeader.Substring (0, endOfHeaderPos);
					endOfHeaderPos -= (oldLength - receiveBufferBytes);
					for (int i = 0; i < receiveBufferBytes - endOfHeaderPos; i++) {
						receiveBuffer[i] = receiveBuffer[i+endOfHeaderPos];
					}
					receiveBufferBytes -= endOfHeaderPos;
					TransformHeader ();
				} else {
					receiveBufferBytes = 0;
				}
			}
			receiveBufferHoldsBodyPart = (receiveBufferBytes > 0);
			return ret;
		}
		public virtual void EndConnect (System.IAsyncResult ar) {
			canSend = true;
			if (sendBuffers.Count > 0) {
				BeginSendImpl ();
			}
		}
		/// <summary>
		/// Removes every queued SendBuffer but keeps queued shutdown entries, then puts the new
		/// buffer at the front so it goes out first.
		/// </summary>
		public virtual void ReplaceSendBuffers (System.AsyncCallback callback, byte[] buffer, int numBytes) {
			for (int i = (sendBuffers.Count-1); i >= 0; i--) {
				object not_sent = sendBuffers[i];
				if (not_sent is SendBuffer) {
					sendBuffers.RemoveAt (i);
				} 
			}
			sendBuffers.Insert (0, new SendBuffer (buffer, numBytes, callback));
		}
		/// <summary>
		/// Always queues the buffer, even when it cannot send yet. A send starts only when the new
		/// buffer is the only entry, meaning nothing is in flight, or when a null buffer asks for a
		/// flush. Otherwise the EndSend chain sends it later.
		/// </summary>
		public virtual System.IAsyncResult BeginSend (System.AsyncCallback callback, byte[] buffer, int numBytes) {
			if (buffer != null) {
				sendBuffers.Add (new SendBuffer (buffer, numBytes, callback));
			}
			if (!canSend) {
				return null;
			}
			if ((Filter != null) && Filter.DelayTransfer (this, callback)) {
				return null;
			}
			if ((sendBuffers.Count == 1) || ((buffer == null) && (sendBuffers.Count > 0))) {
				return BeginSendImpl ();
			}
			return null;
		}
		/// <summary>
		/// A shutdown entry at the head is carried out and removed, and null is returned. A data
		/// entry is sent in full, with this as the state.
		/// </summary>
		protected virtual System.IAsyncResult BeginSendImpl () {
			object notSent = sendBuffers[0];
			if (notSent is System.Net.Sockets.SocketShutdown) {
				System.Net.Sockets.SocketShutdown ss = (System.Net.Sockets.SocketShutdown)notSent;
				if (ss == System.Net.Sockets.SocketShutdown.Both) {
					DisposeSocket (true);
				} else {
					s.Shutdown (ss);
				}
				sendBuffers.RemoveAt (0);
				return null;
			}
			SendBuffer sb = (SendBuffer)notSent;
			beginSend = DateTime.Now;
			return s.BeginSend (
						sb.Buffer, 
						0, 
						sb.BufferBytes,
						System.Net.Sockets.SocketFlags.None,
						sb.Callback,
						this);			
		}
		public virtual int EndSend (System.IAsyncResult ar) {
			endSend = DateTime.Now;
			int ret = s.EndSend (ar);
			// The head entry is removed only after its send completes, so the queue head is the
			// send in flight.
			sendBuffers.RemoveAt (0);
			if (sendBuffers.Count > 0) {
				BeginSendImpl ();
			}
			return ret;
		}
		/// <summary>
		/// Shuts down at once when nothing is queued. Otherwise the request is queued, so pending
		/// data goes out before the socket is closed.
		/// </summary>
		public virtual void Shutdown (System.Net.Sockets.SocketShutdown how) {
			if (sendBuffers.Count == 0) {
				if (how == System.Net.Sockets.SocketShutdown.Both) {
					DisposeSocket (true);
				} else if (s != null) {
					s.Shutdown (how);
				}
			} else {
				sendBuffers.Add (how);
			}
		}

		#region IDisposable Members

		public void Dispose() {
			Dispose (true);
			// Take yourself off the Finalization queue 
			GC.SuppressFinalize (this);
		}
		/// <summary>
		/// Errors from Shutdown are ignored so that Close always runs, and s becomes null so
		/// repeated calls do nothing.
		/// </summary>
		public virtual void DisposeSocket (bool withShutdown) {
			if (s == null) return;
			try {
				if (withShutdown) {
					s.Shutdown (System.Net.Sockets.SocketShutdown.Both);
				}
			} catch {
			}
			s.Close();
			s = null;
		}
		protected virtual void Dispose(bool disposing) {
			if (disposing) {
				if (s != null) {
					DisposeSocket (true);
				}
				sendBuffers.Clear ();
			}
		}
		~SocketInfo() {
			Dispose (false);
		}

		#endregion
	}
}
