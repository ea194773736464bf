// Stand-in for the Subspace.Net2 library, written from Central's calls: a growable byte buffer.
// Numbers are little-endian; a string is one byte a character (Latin-1).
using System;
using System.Collections.Generic;
using System.Text;

namespace Subspace.Net2
{
    /// <summary>
    /// Bytes sit in a List: pushes append, only InsertDWord and EraseStart change the front, and a
    /// read past the end throws an ArgumentException or a subtype, which is how Core drops short
    /// packets. GetString stops at the first zero byte in its range.
    /// </summary>
    public class Message
    {
        private List<byte> data;

        public Message()
        {
            data = new List<byte>();
        }

        public Message(byte[] bytes)
        {
            data = new List<byte>(bytes);
        }

        public int Length
        {
            get
            {
                return data.Count;
            }
        }

        public byte this[int index]
        {
            get
            {
                return data[index];
            }
        }

        public byte[] ToArray()
        {
            return data.ToArray();
        }

        public void Append(Message msg)
        {
            data.AddRange(msg.data);
        }

        public void PushWord(ushort value)
        {
            data.Add((byte)value);
            data.Add((byte)(value >> 8));
        }

        public void PushDWord(uint value)
        {
            PushWord((ushort)value);
            PushWord((ushort)(value >> 16));
        }

        public void PushFixedLengthString(string text, int length)
        {
            byte[] bytes = Encoding.Latin1.GetBytes(text);
            Array.Resize(ref bytes, length);
            data.AddRange(bytes);
        }

        public void PushPadding(int count)
        {
            data.AddRange(new byte[count]);
        }

        public void PushString_NullTerminated(string text)
        {
            data.AddRange(Encoding.Latin1.GetBytes(text));
            data.Add(0);
        }

        public void InsertDWord(uint value)
        {
            Message front = new Message();
            front.PushDWord(value);
            data.InsertRange(0, front.data);
        }

        public ushort UInt16LE(int offset)
        {
            return (ushort)(data[offset] | data[offset + 1] << 8);
        }

        public uint UInt32LE(int offset)
        {
            return UInt16LE(offset) | (uint)UInt16LE(offset + 2) << 16;
        }

        public byte[] GetBytes(int offset, int count)
        {
            return data.GetRange(offset, count).ToArray();
        }

        public string GetString(int offset, int length)
        {
            int end = data.IndexOf(0, offset, length);
            return Encoding.Latin1.GetString(GetBytes(offset, (end < 0 ? offset + length : end) - offset));
        }

        public string GetStringNullTerminated(int offset)
        {
            return GetString(offset, data.Count - offset);
        }

        public void EraseStart(int count)
        {
            data.RemoveRange(0, count);
        }
    }
}
