/*
 * Sends one M-Bus request through CDevice and reads the device's reply into the same ProtData
 * object. Transmit opens and sets up the device and clears its input. SendReq then frames the
 * request with an additive checksum and a stop byte, and GetResp reads the reply byte by byte,
 * letting the first byte decide how many more to take. A read that finds no data throws, and
 * Transmit turns that into -1.
 */
using System;

namespace WelviDex.TallaRen
{
    public class MBusProtocol : Protocols
    {

        private byte RFunc;

        public override int Transmit(ProtData pReq)
        {
            try
            {
                // -2 means the device could not be opened; -1 means an exception was raised during
                // the exchange.
                if (CDevice.OpenDevice() != 0)
                    return -2;

                CDevice.CLog.WriteLogByCan(CDevice.cConnParam.sConnPrivate(),"");
                CDevice.CLog.WriteLogByCan(CDevice.cConnParam.sConnPrivate(),"MBus. Запрос № 1.");
                CDevice.SetParam(0x01,0x02);
                CDevice.PurgeIn();

                SendReq(pReq);

                CDevice.CLog.WriteLogByCan(CDevice.cConnParam.sConnPrivate(),"Ответ.");

                GetResp(pReq);
                CDevice.CLog.WriteLogByCan(CDevice.cConnParam.sConnPrivate(),"Ответ принят.");
                CDevice.CloseDevice();
                return 0;
            }
            catch
            {
                CDevice.CLog.WriteLogByCan(CDevice.cConnParam.sConnPrivate(),"Ошибка обмена.");
                return -1;
            }
        }

        private int SendReq(ProtData pReq)
        {
            int     I;

            byte    CRC=0;
            byte    B;
            int     J;
            ProtData SendData = new ProtData(pReq.RFunc);

            // A request starting with 0x68 is an M-Bus long frame, whose 4-byte header (0x68,
            // length, length, 0x68) is outside the checksum; any other request has only its first
            // byte excluded.
            if (pReq.Request[0] == 0x68) 
		        J=4;
	        else 
                J=1;

            for (I=0; I<J; I++) 
                SendData.AddReq(pReq.Request[I]);
            
            // The checksum is the sum of the remaining bytes modulo 256; for example, 0x5B and
            // 0xFE give 0x59.
            for(I=J; I<pReq.CountReq; I++) 
            {
	            B=pReq.Request[I];
                CRC=FCrcMBus(B,CRC);
                SendData.AddReq(B);
            }

            // The checksum and the 0x16 stop byte close the frame.
            SendData.AddReq(CRC,0x16);
            CDevice.WriteString(SendData.Request,SendData.CountReq);

            return 0;
        }

        private byte GetByte()
        {
            // Polls up to 10 times with WaitByte(20) between polls, then throws.
            for (int i =0; i < 10; i++)
            {
                if (CDevice.InQueueCount() > 0)
                {
                    return (CDevice.ReadByte());
                }
                else
                    CDevice.WaitByte(20);
            }
            throw new Exception("Ошибка чтения данных с прибора");
        }

        private int GetResp(ProtData pReq)
        {
            CDevice.CLog.WriteLogByCan(CDevice.cConnParam.sConnPrivate(),"Прием байта функции");
                
            byte B=0x00;
            // Skips up to five leading bytes that are 0x59 or 0x16; if all five are such bytes,
            // the fifth is taken as the function byte and falls to the default case.
            for (int i = 0; i < 5; i++)
            {
                B=GetByte();
                if ((B == 0x59) || (B == 0x16))
                {
                }
                else break;
            }

            CDevice.CLog.WriteLogByCan(CDevice.cConnParam.sConnPrivate(),"Байт функции принят: "+ B.ToString("X2"));
            pReq.AddRes(B);
            // The first byte picks the reply layout and is stored before the rest of the reply.
            switch (B)
            {
                //нормальный ответ, требования чтения данных
                case 0x03: 
                case 0x04: 
                {
                    // Reads ByteCount/2 register pairs and stores each with its two bytes swapped;
                    // an odd count leaves the last byte unread, so 5 gives two pairs, 4 bytes.
                    byte ByteCount=GetByte();
                    pReq.AddRes(ByteCount);
                    for (int I=1 ;I<=ByteCount/2 ;I++)
                    {
                        System.Threading.Thread.Sleep(10);
                        byte P1=GetByte();
                        System.Threading.Thread.Sleep(10);
                        byte P2=GetByte();
                        pReq.AddRes(P2,P1);
                    }
		            break;
                }
                case 0x10: 
                {
                    byte bHi=GetByte();
                    byte bLo=GetByte();
                    pReq.AddRes(bHi,bLo);
                    bHi=GetByte();
                    bLo=GetByte();
                    pReq.AddRes(bHi,bLo);
                    break;
                }
                // In an M-Bus long frame the length L is followed by L+4 more bytes: the repeated
                // length, the second 0x68, L data bytes, the checksum and the stop byte.
                case 0x68: 
                {
                    byte ByteNum=GetByte();
                    pReq.AddRes(ByteNum);
                    for (int I=1 ;I<=ByteNum+4 ;I++)
                    {
                        byte P1=GetByte();
                        pReq.AddRes(P1);
                    }
                    break;
                }
                case 0x70:
                case 0x71:
                {
                    byte ByteNum = GetByte();
                    pReq.AddRes(ByteNum);
                    for (int I = 0; I < ByteNum; I++)
                    {
                        byte P1 = GetByte();
                        pReq.AddRes(P1);
                    }
                    break;
                }
                // 0xE5 is the M-Bus single-character acknowledgement, and nothing follows it.
                case 0xE5: break;
                // Only the count byte is read here; no bytes after it are taken.
                case 0xF0: 
                case 0xF1: 
                {
                    byte ByteCount=GetByte();
                    pReq.AddRes(ByteCount);
                    break;
                }
                default: break;
            }
            return 0;
        }

        private byte FCrcMBus(byte c, byte crc)
        {
            // Byte addition wraps modulo 256, and no carry is kept.
            crc += c;
            return crc;
        }
    }
}
