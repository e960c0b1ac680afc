/*
 * Exchanges one request and reply with a device over CDevice, using a block protocol guarded by a
 * 16-bit CRC. SendReq sends a five-byte header and then each length-prefixed block of the request
 * as its own CRC-checked frame; after each frame it waits for the device to echo the request's
 * first byte, and it finishes with 0xF4. GetResp reads a CRC-checked header giving the total size,
 * then takes blocks until an end marker, a non-continuation block or a user break, acknowledging
 * each with 0xFF and updating the query's progress. A missing byte throws, and Transmit turns any
 * exception into -1 after closing the device.
 */
using System;

namespace WelviDex.TallaRen
{
    class USPProtocol:Protocols
    {
        public override Int32 Transmit(ProtData pReq)
        {
            Int32   rRet = 0;
            
            try
            {
                // -1 covers both a failed open here and, through the catch below, any exception.
                if (CDevice.OpenDevice() != 0)
                    return -1;

                CDevice.CLog.WriteLogByCan(CDevice.cConnParam.sConnPrivate(),"");
                CDevice.CLog.WriteLogByCan(CDevice.cConnParam.sConnPrivate(),"УСП1. Запрос № 1.");
                // Clears the input so that the first echoed byte belongs to this request, and the
                // response so that a retry's reply is not read after a failed attempt's bytes.
                CDevice.PurgeIn();
                pReq.InitResp();

                rRet = SendReq(pReq);
                if (rRet != 0)
                    return rRet;

                CDevice.CLog.WriteLogByCan(CDevice.cConnParam.sConnPrivate(),"Ответ.");

                rRet = GetResp(pReq);

                CDevice.CLog.WriteLogByCan(CDevice.cConnParam.sConnPrivate(),"Ответ принят.");
                CDevice.CloseDevice();

                return rRet;
            }
            catch
            {
                CDevice.CLog.WriteLogByCan(CDevice.cConnParam.sConnPrivate(),"Ошибка обмена.");
                CDevice.CloseDevice();
                return -1;
            }
        }

        private Int32 SendReq(ProtData pReq)
        {
            ProtData SendData = new ProtData(10);
            string strTemp;

            UInt16  CRC = 0;
            Int32   J;

            // The header is the first five request bytes; two zero bytes then flush the CRC, and
            // the result is inserted after the header, high byte first.
            for (J=0; J<5; J++)
            {
                byte bt    = pReq.Request[J];
                CRC        = CalcCRCUSP(bt,CRC);
                SendData.AddReq(bt);
            }

            CRC = CalcCRCUSP(0,CRC);
            CRC = CalcCRCUSP(0,CRC);
            SendData.InsertReq(5,ProtData.Hi(CRC), ProtData.Lo(CRC));
            CDevice.WriteString(SendData.Request,SendData.CountReq);

            // The device acknowledges each frame by echoing the first request byte; any other byte
            // aborts with an exception.
            byte A = GetByte();
            if (A != pReq.Request[0])
            {
                throw new Exception("Ошибка посылки данных в прибор");
            }

            Int32 I = 5;

            do 
            {
                SendData.Init();
	            CRC = 0;

                Int32 N;

                // If the byte after the type byte is below 128, it is the length, and the block
                // spans that many bytes plus the two leading ones; otherwise the length is in the
                // next byte and three leading bytes are counted. Length 4 gives N = 6; 0x80
                // followed by 200 gives N = 203.
                if (pReq.Request[I+1] < 128) 
                    N = pReq.Request[I+1]+2;
                else 
	                N = pReq.Request[I+2]+3;

                for (J=0; J<N; J++,I++) 
                {
	                byte bt=pReq.Request[I];
	                CRC=CalcCRCUSP(bt,CRC);
	                SendData.AddReq(bt);
                }
                
                CRC=CalcCRCUSP(0,CRC);
                CRC=CalcCRCUSP(0,CRC);
                SendData.AddReq(ProtData.Hi(CRC),ProtData.Lo(CRC));
                CDevice.WriteString(SendData.Request,SendData.CountReq);

                A=GetByte();

                if (A != pReq.Request[0])
                {
                    throw new Exception("Ошибка посылки данных в прибор");
                }
            } while (I < pReq.CountReq-1);
    
            // 0xF4 ends the request; GetResp treats the same byte as the end of a reply.
            CDevice.WriteString( new byte[1] {0xF4});

            return 0;
        }
        
        private byte GetByte()
        {
            // Polls up to 40 times with WaitByte(10) between polls, then throws.
            for (int I=0; I < 40; I++)
            {
                if (CDevice.InQueueCount() > 0)
                    return CDevice.ReadByte();
                CDevice.WaitByte(10);
            }
            throw new Exception("Ошибка чтения данных с прибора");
        }

        private Int32 GetResp(ProtData pReq)
        {
            Int32 NCount = 0;
            byte B;
            byte C=0xFF;
            byte E;
            byte RC;
            byte PCount;
            byte P1;
            byte P2;
            byte CrcHi;
            byte CrcLo;
            ushort TotalCount;
            ushort CalcCRC=0;

            // All five header bytes enter the CRC in arrival order.
            C   = GetByte();
            CalcCRC = CalcCRCUSP(C,CalcCRC);
            E   = GetByte();
            CalcCRC = CalcCRCUSP(E,CalcCRC);
            B   = GetByte();
            CalcCRC = CalcCRCUSP(B,CalcCRC);
            RC  = GetByte();
            CalcCRC = CalcCRCUSP(RC,CalcCRC);
            PCount = GetByte();
            CalcCRC = CalcCRCUSP(PCount,CalcCRC);
            
            // Total payload size, with RC as the low byte and PCount as the high byte: RC 0x20 and
            // PCount 0x01 give 288.
            TotalCount = (ushort)((PCount << 8) + RC);

            CalcCRC=CalcCRCUSP(0,CalcCRC);
            CalcCRC=CalcCRCUSP(0,CalcCRC);

            // Stored with PCount before RC, the reverse of their arrival order.
            pReq.AddRes(C,E,B,PCount,RC);

            CrcHi = GetByte();
            CrcLo = GetByte();

            // A CRC mismatch returns -1 before any 0xFF acknowledgement is sent, so no block is
            // requested.
            if (ProtData.Hi(CalcCRC)!= CrcHi || ProtData.Lo(CalcCRC)!= CrcLo)
            {
                CDevice.CLog.WriteLogByCan(CDevice.cConnParam.sConnPrivate(),"Ошибка контрольной суммы.");
                return -1;
            }

            // 0xFF acknowledges the header here, and each block later, so the device sends the
            // next one.
            CDevice.WriteString(new byte[1] {0xff});
    
            do 
            {
                byte RecCount;

                CalcCRC = 0;
                RC = GetByte();
                CalcCRC = CalcCRCUSP(RC,CalcCRC);
                // A type byte of 0xF4 ends the reply with 0 and is checked before any length byte
                // is read.
                if (RC == 0xF4) 
                    return 0;

                RecCount = GetByte();
                CalcCRC = CalcCRCUSP(RecCount,CalcCRC);
                // A first length byte of 128 or more means the real length is in the next byte;
                // both bytes enter the CRC.
                if (RecCount >= 128) 
                {
                    RecCount = GetByte();
                    CalcCRC = CalcCRCUSP(RecCount,CalcCRC);
                }

                Int32  Cr = RecCount;
                for (Int32 J=0; J<Cr; J++) 
                {
                    P1 = GetByte();
                    CalcCRC = CalcCRCUSP(P1,CalcCRC);
                    pReq.AddRes(P1);
                }

                // NCount is the running number of payload bytes stored.
                NCount += Cr;
                CalcCRC = CalcCRCUSP(0,CalcCRC);
                CalcCRC = CalcCRCUSP(0,CalcCRC);

                CrcHi = GetByte();
                CrcLo = GetByte();
                
                if (ProtData.Hi(CalcCRC)!= CrcHi || ProtData.Lo(CalcCRC)!= CrcLo)
                {
                    CDevice.CLog.WriteLogByCan(CDevice.cConnParam.sConnPrivate(),"Ошибка контрольной суммы.");
                    return -1;
                }

                CDevice.WriteString(new byte[1] {0xff});

                if (pReq.pQuery != null)
                {
                    // Progress is a percentage, so 144 bytes of 288 gives 50; the zero check
                    // prevents a division by zero.
                    if (TotalCount != 0)
                        pReq.pQuery.ProgressPos = NCount * 100 / TotalCount;

                    // A BreakRead of 1 stops after the current block, which has already been
                    // acknowledged, and the method returns 0.
                    if (pReq.pQuery.BreakRead == 1)
                        break;
                }

            } while (RC == 0xF1);

            return 0;
        }

        /// <summary>
        /// Bitwise CRC-16 with polynomial 4129 (0x1021): for each of 8 bits it shifts bit 7 of
        /// optData into the low end of the register and XORs in the polynomial when the old top bit
        /// was set. Because data enters at the bottom, the last 16 data bits only affect the result
        /// after two more zero bytes are fed, which is why every caller ends with CalcCRCUSP(0)
        /// twice. Only the low byte of optData is used.
        /// </summary>
        private UInt16 CalcCRCUSP(UInt16 optData, UInt16 baseCRC)
        {
            for (Int16 i = 0; i < 8; i++)
            {
                Int16 topBit  = (Int16)(baseCRC & 0x8000);
                baseCRC <<= 1;
                if ((optData & 0x0080) != 0)baseCRC++;
                if (topBit != 0) baseCRC = (UInt16)(baseCRC ^ 4129U);
                optData <<= 1;
            } 
            return baseCRC;
        }
    }
}
