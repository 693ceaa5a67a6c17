/*
 * Writes unsigned 16-bit values least significant byte first into a memory stream; SocketClient
 * frames the flushed array that ToBytes returns.
 */
using System.IO;

namespace LuaFramework {
    /// <summary>
    /// A little-endian message body.
    /// </summary>
    public class ByteBuffer {
        private MemoryStream stream = new MemoryStream();
        private BinaryWriter writer;

        public ByteBuffer() {
            writer = new BinaryWriter(stream);
        }

        public void WriteShort(ushort v) {
            writer.Write(v);
        }

        public byte[] ToBytes() {
            writer.Flush();
            return stream.ToArray();
        }
    }
}
