// Stand-in for the Subspace.Net2 library, written from Central's calls: one end of a Subspace
// core-protocol connection, unencrypted. It holds no socket: its user feeds it each datagram received
// (NewMessage) and sends each datagram that NextOut hands out; NextIn hands out the application
// messages received, in order. A packet whose first byte is 0x00 is a core packet.
using System;
using System.Collections.Generic;

namespace Subspace.Net2
{
    /// <summary>
    /// Reliable sends get a 0x03 header with the next sequence number and stay in a sorted table
    /// until a 0x04 carrying that number removes them; when the queue is empty and over a second
    /// has passed since the last reliable send, NextOut queues them all again. Each received 0x03
    /// is acknowledged; numbers already passed are not stored again, and the rest wait until every
    /// lower number has arrived, then go back through Handle in order. Stream pieces are appended
    /// until the buffer reaches the total each piece carries. A connection request in Stoc mode
    /// first resets sequences, queues and stream. One lock guards all state, and a packet too short
    /// for its type is dropped.
    /// </summary>
    public enum ConnectionMode
    {
        Stoc,
        Ctos
    }

    public enum EncryptionType
    {
        VIE = 1
    }

    public enum ConnectionState
    {
        Disconnected,
        Connected
    }

    public class Core : IDisposable
    {
        public const int STREAM_PIECE = 480;

        private ConnectionMode mode;
        private ConnectionState state = ConnectionState.Disconnected;
        private object _lock = new object();

        private Queue<Message> outgoing = new Queue<Message>();
        private Queue<Message> incoming = new Queue<Message>();

        private SortedDictionary<uint, Message> unacknowledged = new SortedDictionary<uint, Message>();
        private Dictionary<uint, Message> early = new Dictionary<uint, Message>();
        private uint nextSendSequence;
        private uint nextReceiveSequence;
        private DateTime lastReliableSent;

        private Message stream = new Message();
        private uint packetsSent;
        private uint packetsReceived;

        public Core() : this(ConnectionMode.Stoc, EncryptionType.VIE)
        {
        }

        public Core(ConnectionMode mode, EncryptionType type)
        {
            this.mode = mode;
        }

        public ConnectionState State
        {
            get
            {
                lock (_lock)
                {
                    return state;
                }
            }
        }

        private static Message CorePacket(byte type, uint value)
        {
            Message packet = new Message(new byte[] { 0x00, type });
            packet.PushDWord(value);
            return packet;
        }

        public void SendConnection(EncryptionType type)
        {
            Message request = CorePacket(0x01, (uint)new Random().Next());
            request.PushWord((ushort)type);
            lock (_lock)
            {
                outgoing.Enqueue(request);
            }
        }

        public void SendReliable(Message data)
        {
            lock (_lock)
            {
                Message packet = CorePacket(0x03, nextSendSequence);
                packet.Append(data);
                unacknowledged[nextSendSequence++] = packet;
                outgoing.Enqueue(packet);
                lastReliableSent = DateTime.Now;
            }
        }

        public void SendStream(Message msg)
        {
            for (int offset = 0; offset < msg.Length; offset += STREAM_PIECE)
            {
                Message piece = CorePacket(0x0A, (uint)msg.Length);
                piece.Append(new Message(msg.GetBytes(offset, Math.Min(STREAM_PIECE, msg.Length - offset))));
                SendReliable(piece);
            }
        }

        public void SendSync()
        {
            lock (_lock)
            {
                Message sync = CorePacket(0x05, (uint)Environment.TickCount);
                sync.PushDWord(packetsSent);
                sync.PushDWord(packetsReceived);
                outgoing.Enqueue(sync);
            }
        }

        public void SendDisconnect()
        {
            lock (_lock)
            {
                outgoing.Enqueue(new Message(new byte[] { 0x00, 0x07 }));
                Disconnect();
            }
        }

        private void Disconnect()
        {
            state = ConnectionState.Disconnected;
            unacknowledged.Clear();
        }

        public void NewMessage(Message msg)
        {
            lock (_lock)
            {
                packetsReceived++;
                try
                {
                    Handle(msg);
                }
                catch (ArgumentException)
                {
                    // too short for its type: dropped
                }
            }
        }

        private void Handle(Message msg)
        {
            if (msg.Length < 2 || msg[0] != 0x00)
            {
                if (msg.Length > 0)
                {
                    incoming.Enqueue(msg);
                }
                return;
            }

            switch (msg[1])
            {
                case 0x01: // connection request: answered with the same key, so not encrypted
                    if (mode == ConnectionMode.Stoc)
                    {
                        Message response = CorePacket(0x02, msg.UInt32LE(2));
                        Disconnect();
                        outgoing.Clear();
                        early.Clear();
                        stream = new Message();
                        nextSendSequence = nextReceiveSequence = 0;
                        outgoing.Enqueue(response);
                        state = ConnectionState.Connected;
                    }
                    break;
                case 0x02: // connection response
                    if (mode == ConnectionMode.Ctos)
                    {
                        state = ConnectionState.Connected;
                    }
                    break;
                case 0x03: // reliable: acknowledged, then handled once, in sequence order
                    uint sequence = msg.UInt32LE(2);
                    outgoing.Enqueue(CorePacket(0x04, sequence));
                    if (sequence >= nextReceiveSequence)
                    {
                        early[sequence] = new Message(msg.GetBytes(6, msg.Length - 6));
                    }
                    Message data;
                    while (early.Remove(nextReceiveSequence, out data))
                    {
                        nextReceiveSequence++;
                        Handle(data);
                    }
                    break;
                case 0x04: // acknowledgement
                    unacknowledged.Remove(msg.UInt32LE(2));
                    break;
                case 0x05: // sync request
                    Message answer = CorePacket(0x06, msg.UInt32LE(2));
                    answer.PushDWord((uint)Environment.TickCount);
                    outgoing.Enqueue(answer);
                    break;
                case 0x07: // disconnect
                    Disconnect();
                    break;
                case 0x0A: // stream piece: total length, then the piece
                    stream.Append(new Message(msg.GetBytes(6, msg.Length - 6)));
                    if (stream.Length >= msg.UInt32LE(2))
                    {
                        incoming.Enqueue(stream);
                        stream = new Message();
                    }
                    break;
            }
        }

        public Message NextOut()
        {
            lock (_lock)
            {
                // what is not acknowledged is sent again about once a second
                if (outgoing.Count == 0 && unacknowledged.Count > 0 && DateTime.Now - lastReliableSent > TimeSpan.FromSeconds(1))
                {
                    foreach (Message packet in unacknowledged.Values)
                    {
                        outgoing.Enqueue(packet);
                    }
                    lastReliableSent = DateTime.Now;
                }

                if (outgoing.Count == 0)
                {
                    return null;
                }
                packetsSent++;
                return outgoing.Dequeue();
            }
        }

        public Message NextIn()
        {
            lock (_lock)
            {
                return incoming.Count > 0 ? incoming.Dequeue() : null;
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                Disconnect();
                outgoing.Clear();
                incoming.Clear();
            }
            GC.SuppressFinalize(this);
        }
    }
}
