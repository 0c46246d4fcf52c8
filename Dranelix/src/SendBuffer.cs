namespace Dranelix {

using System;

    /// <summary>
    /// SendBuffer stores temporarly packets to be sent.
    /// This is required for async socket send, 'cause we need a buffer
    /// that is still engaged after expiry of the 'sendBuffers' field event handler.
    /// </summary>
    public class SendBuffer {
        protected byte[] buffer = null;
        protected int bufferBytes = 0;
        protected AsyncCallback callback = null;

        public byte[] Buffer { get { return buffer; } }
        public int BufferBytes { get { return bufferBytes; } }
        public AsyncCallback Callback { get { return callback; } }

        public SendBuffer(byte[] sourceBuffer, int sourceBytes, AsyncCallback sendCallback) {
            bufferBytes = sourceBytes;
            // Sized at least RxTxBufferSize, so small packets still get a full-size buffer;
            // BufferBytes, not Buffer.Length, gives the real payload length.
            buffer = new byte[Math.Max(sourceBytes, SocketInfo.RxTxBufferSize)];
            // Copying frees the caller to reuse its source buffer while the async send is still
            // pending.
            System.Array.Copy(sourceBuffer, 0, buffer, 0, bufferBytes);
            callback = sendCallback;
        }
    }
}
