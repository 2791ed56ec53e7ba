/*
 * Carries one receive loop's socket, read buffer and UTF-8 decoder between asynchronous reads.
 */
using System.Net.Sockets;
using System.Text;

namespace valraDex
{
    public class StateObject
    {
        public Socket workSocket = null;
        /// <summary>
        /// 1024 * 50 = 51200 bytes per read.
        /// </summary>
        public const int BufferSize = 1024 * 50;
        public byte[] buffer = new byte[BufferSize];
        public Decoder decoder = Encoding.UTF8.GetDecoder();
    }
}
