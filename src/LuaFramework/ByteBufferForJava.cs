using System.Buffers.Binary;
using System.IO;
using System.Text;
using LuaInterface;

namespace LuaFramework {
    /// <summary>
    /// A big-endian message body, as Java's data streams read it: a string is a 2-byte length and
    /// UTF-8, a byte array a 4-byte length and the bytes.
    /// </summary>
    public class ByteBufferForJava {
        private MemoryStream stream;

        public ByteBufferForJava() {
            stream = new MemoryStream();
        }

        public ByteBufferForJava(byte[] data) {
            stream = new MemoryStream(data);
        }

        public void WriteInt(int v) {
            byte[] b = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(b, v);
            stream.Write(b, 0, 4);
        }

        public void WriteString(string v) {
            byte[] b = Encoding.UTF8.GetBytes(v);
            byte[] length = new byte[2];
            BinaryPrimitives.WriteUInt16BigEndian(length, (ushort)b.Length);
            stream.Write(length, 0, 2);
            stream.Write(b, 0, b.Length);
        }

        public void WriteBytes(byte[] v) {
            WriteInt(v.Length);
            stream.Write(v, 0, v.Length);
        }

        /// <summary>
        /// Appends the bytes from Lua as they are.
        /// </summary>
        public void WriteBuffer(LuaByteBuffer v) {
            stream.Write(v.buffer, 0, v.buffer.Length);
        }

        public int ReadInt() {
            return BinaryPrimitives.ReadInt32BigEndian(Read(4));
        }

        public string ReadString() {
            return Encoding.UTF8.GetString(Read(BinaryPrimitives.ReadUInt16BigEndian(Read(2))));
        }

        public byte[] ReadBytes() {
            return Read(ReadInt());
        }

        public byte[] ToBytes() {
            return stream.ToArray();
        }

        private byte[] Read(int count) {
            byte[] b = new byte[count];
            stream.ReadExactly(b, 0, count);
            return b;
        }
    }
}
