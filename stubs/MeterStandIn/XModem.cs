// Stands in for the XModem link of the KARAT meters (XModemProtocol): 'C' handshake, 128-byte blocks with CRC-16/XMODEM, ACK/EOT.
using System;
using System.Collections.Generic;

namespace MeterStandIn
{
    /// <summary>
    /// The meter side of XModemProtocol around an inner request answerer. While idle the meter
    /// keeps saying 'C' (the driver waits for it before sending). The request comes as one block
    /// SOH 01 FE, 128 bytes padded with 0x1A, CRC high byte first; the meter ACKs it and the EOT
    /// after it. On the driver's 'C' the answer goes out in 128-byte blocks (numbered from 1,
    /// padded with 0x1A), then EOT. The driver ACKs after each block's data and again after the
    /// first byte of what follows it (the next SOH or the EOT), so the next block goes out after
    /// one ACK for block 1 and after two ACKs for the later ones; one ACK after the EOT ends it.
    /// An answer that Noisy picks goes out as one block with a wrong CRC, and the meter is idle
    /// again at once (the driver rejects the block).
    /// </summary>
    public class XModem : IIdleMeter
    {
        const byte SOH = 1, EOT = 4, ACK = 6, NAK = 0x15, C = 0x43;

        enum State { Idle, Eot, WaitC, Sending }

        readonly Func<byte[], byte[]> Inner;
        public Func<byte[], bool> Noisy;
        bool Noise;
        State St = State.Idle;
        readonly List<byte> Block = new List<byte>();
        byte[] Answer_;
        int Sent, Acks;
        bool EotSent;
        DateTime Last = DateTime.Now;

        public XModem(Func<byte[], byte[]> inner)
        {
            Inner = inner;
        }

        public static ushort Crc(byte[] buf, int offset, int count)
        {
            ushort crc = 0;
            for (int i = offset; i < offset + count; i++)
            {
                crc ^= (ushort)(buf[i] << 8);
                for (int b = 0; b < 8; b++)
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
            }
            return crc;
        }

        public byte[] Idle()
        {
            lock (this)
            {
                // A link dropped halfway leaves the meter waiting: after 10 s it starts over.
                if (St != State.Idle && (DateTime.Now - Last).TotalSeconds > 10)
                {
                    St = State.Idle;
                    Block.Clear();
                }
                return St == State.Idle && Block.Count == 0 ? new byte[] { C } : null;
            }
        }

        public byte[] Answer(byte[] rq)
        {
            lock (this)
            {
                Last = DateTime.Now;
                List<byte> res = new List<byte>();
                foreach (byte b in rq)
                    Step(b, res);
                return res.Count > 0 ? res.ToArray() : null;
            }
        }

        void Step(byte b, List<byte> res)
        {
            switch (St)
            {
                case State.Idle:
                    if (Block.Count == 0 && b == C)
                    {
                        res.Add(C);     // the driver's WaitSend: 'C' asks for 'C'
                        break;
                    }
                    if (Block.Count == 0 && b != SOH)
                        break;
                    Block.Add(b);
                    if (Block.Count < 133)
                        break;
                    byte[] blk = Block.ToArray();
                    Block.Clear();
                    if (blk[1] != 1 || blk[2] != 0xFE || Crc(blk, 3, 128) != (blk[131] << 8 | blk[132]))
                    {
                        res.Add(NAK);
                        break;
                    }
                    byte[] req = new byte[128];
                    Array.Copy(blk, 3, req, 0, 128);
                    Answer_ = Inner(req);
                    Noise = Noisy != null && Noisy(req);
                    res.Add(ACK);
                    St = State.Eot;
                    break;
                case State.Eot:
                    if (b == EOT)
                    {
                        res.Add(ACK);
                        St = Answer_ != null ? State.WaitC : State.Idle;
                    }
                    break;
                case State.WaitC:
                    if (b == C)
                    {
                        Sent = 0;
                        EotSent = false;
                        SendNext(res);
                        St = Noise ? State.Idle : State.Sending;
                    }
                    break;
                case State.Sending:
                    if (b == ACK && --Acks == 0)
                    {
                        if (EotSent)
                            St = State.Idle;
                        else
                            SendNext(res);
                    }
                    break;
            }
        }

        void SendNext(List<byte> res)
        {
            if (Sent * 128 >= Answer_.Length)
            {
                res.Add(EOT);
                EotSent = true;
                Acks = 1;
                return;
            }
            byte[] blk = new byte[133];
            blk[0] = SOH;
            blk[1] = (byte)(Sent + 1);
            blk[2] = (byte)~blk[1];
            for (int i = 0; i < 128; i++)
            {
                int k = Sent * 128 + i;
                blk[3 + i] = k < Answer_.Length ? Answer_[k] : (byte)0x1A;
            }
            ushort crc = Crc(blk, 3, 128);
            blk[131] = (byte)(crc >> 8);
            blk[132] = (byte)(Noise ? ~crc : crc);
            res.AddRange(blk);
            Acks = Sent == 0 ? 1 : 2;
            Sent++;
        }
    }
}
