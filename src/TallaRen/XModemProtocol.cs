/*
 * Sends one request to the device as a single 128-byte XModem-CRC block and receives the answer as
 * a series of XModem-CRC blocks over CDevice. Transmit opens the device, calls SendReq and then
 * GetResp, and closes the device on every path. GetByte and CalcCrc serve both directions, and the
 * CRC field is reset before each block. Timeouts, bad block headers and bad checksums surface as
 * exceptions, which Transmit turns into -1.
 */
using System;

namespace WelviDex.TallaRen
{
    public class XModemProtocol : Protocols
    {
        /// <summary>
        /// SOH, EOT and ACK are the ASCII control codes XModem uses to start a block, end a
        /// transfer and acknowledge a block.
        /// </summary>
        private byte SOH = 1;
        private byte EOT = 4;
        private byte ACK = 6;

        private byte RFunc;
        /// <summary>
        /// Running CRC-16 shared by SendReq, GetResp and CalcCrc; each block starts it at 0.
        /// </summary>
        private UInt32 CRC;


        #region Overriden pattern functions

        public override int Transmit(ProtData pReq)
        {
            try
            {
                if (CDevice.OpenDevice() != 0)
                    return (-1);

                CDevice.CLog.WriteLogByCan(CDevice.cConnParam.sConnPrivate(), "");
                CDevice.CLog.WriteLogByCan(CDevice.cConnParam.sConnPrivate(), "XModem. Запрос № " + QNum.ToString() + ".");
                QNum += 1;


                CDevice.PurgeIn();

                //Передача запроса
                int res = SendReq(pReq);
                if (res != 0)
                {
                    CDevice.CloseDevice();
                    return (-1);
                }
                CDevice.CLog.WriteLogByCan(CDevice.cConnParam.sConnPrivate(), "Ответ.");
                res = GetResp(pReq);

                if (res != 0)
                {
                    CDevice.CloseDevice();
                    return (-1);
                }

                // Bytes 2 and 3 of the received data form a little-endian length, and 4 is added
                // to it; for example 0x10, 0x00 gives 20. A sum of 6 or less, meaning a length
                // field of 2 or less, is reported as -1.
                int Count = pReq.Response[2] + (pReq.Response[3] << 8) + 4;
                if (Count <= 6) res = -1;
                CDevice.CLog.WriteLogByCan(CDevice.cConnParam.sConnPrivate(), "Ответ принят.");
                //Закрытие выбранного устройства
                CDevice.CloseDevice();
                return res;
            }
            catch
            {
                CDevice.CLog.WriteLogByCan(CDevice.cConnParam.sConnPrivate(), "Ошибка обмена.");
                CDevice.CloseDevice();
                return (-1);
            }
        }

        private int SendReq(ProtData pReq)
        {
            ProtData pNewReq = pReq.Clone();
            // The request is padded to 128 bytes with 0x1A, the XModem fill byte. A request
            // already longer than 128 bytes gets no padding, and only its first 128 bytes enter
            // the CRC.
            int i = pNewReq.CountReq;

            while (i < 128)
            {
                pNewReq.AddReq(new Byte[] { 0x1A });
                i++;
            }

            CRC = 0;
            i = 0;
            while (i < 128)
            {
                CalcCrc(pNewReq.Request[i]);
                i++;
            }
            // Two zero bytes flush the 16 CRC bits through this shift-in form, giving the CRC
            // value that is sent after the data.
            CalcCrc(0);
            CalcCrc(0);


            CDevice.PurgeIn();

            pNewReq.AddReq(new Byte[] { ProtData.Hi(CRC), ProtData.Lo(CRC) });

            // The header is inserted after the CRC is computed: SOH, block number 1 and its
            // complement 0xFE (1 + 0xFE = 0xFF).
            pNewReq.InsertReq(0, new Byte[] { SOH, 0x01, 0xFE });


            //Запрос к ПТ302
            byte b;

            // The receiver requests a CRC-mode transfer by sending 'C' (0x43). Any other byte
            // triggers WaitSend, and no byte within WaitByte(100) aborts with -1.
            do
            {
                //Ожидание пока ПТ302 будет готов к обмену
                if (CDevice.WaitByte(100) == 1)
                {
                    //Если данные пришли то смотрим 
                    b = this.GetByte();
                    //Если это не "C"(C) то загоняем в цикл 
                    if (b != 0x43)
                        this.WaitSend();
                }
                else return (-1);
            }
            while
             (b != 0x43);


            CDevice.PurgeIn();


            CDevice.WriteString(pNewReq.Request, pNewReq.CountReq);

            byte bAnswer;
            int nTry = 0;
            // Up to three waits of WaitByte(2000) for ACK. EOT is sent after the loop whether or
            // not ACK arrived, and the reply to EOT is read but not checked.
            do
            {
                bAnswer = 0;
                if (CDevice.WaitByte(2000) == 1)
                {
                    bAnswer = GetByte();
                }
                nTry++;
            }
            while (bAnswer !=ACK && (nTry < 3));



            CDevice.WriteString(new byte[] { EOT });

            if (CDevice.WaitByte(1000) ==1)
            { b = GetByte(); }
 
            return (0);
        }

        /// <summary>
        /// Sends 'C' and waits for 'C' back, each wait being WaitByte(2000). A timeout ends the
        /// wait, and the result is 0 on both paths.
        /// </summary>
        private int WaitSend()
        {
            byte my_byte;
            CDevice.WriteString(new Byte[] { 0x43 });
            my_byte = 0;
            while (my_byte != 0x43)
                if (CDevice.WaitByte(2000) == 1)
                    my_byte = GetByte();
                else return 0;
            return (0);
        }

        /// <summary>
        /// Checks the input queue up to ten times with WaitByte(10) between checks. If nothing
        /// arrives it throws, and Transmit turns that into -1.
        /// </summary>
        private byte GetByte()
        {
            int i = 0;
            while (i < 10)
            {
                if (CDevice.InQueueCount() > 0)
                    return CDevice.ReadByte();
                CDevice.WaitByte(10);
                i++;
            }
            throw new Exception("Ошибка чтения данных с прибора");
        }

        private int GetResp(ProtData pReq)
        {
            byte b, bNext;
            byte my_byte = 0;
            int i, Count = 0;
            byte[] HSum = new byte[2];



            // Sending 'C' asks the device to answer in CRC mode. The first byte read is the block
            // start and is not checked.
            CDevice.WriteString(new Byte[] { 0x43 });
            b = GetByte();
                   
   
            do
            {
                HSum[0] = GetByte();
                HSum[1] = GetByte();
                // The block number and its complement must add to 0xFF, for example 0x02 and 0xFD.
                if (!((HSum[0]+HSum[1]) == 0xFF)) throw new Exception("Ошибка заголовка блока - неправильная сумма");
                CRC = 0;

                if (pReq.pQuery != null)
                    if (pReq.pQuery.BreakRead == 1)
                    {
                        // A cancel request leaves the loop, and GetResp returns 0 with the blocks
                        // received so far.
                        break;
                    }



                // 130 bytes are 128 data bytes plus two CRC bytes. The CRC over all of them is 0
                // for an intact block, and CountResp -= 2 then drops the CRC bytes from the
                // response.
                for (i = 0; i < 130; i++)
                {
                    long ticks = System.DateTime.Now.Ticks;
                    
                    my_byte = GetByte();
                    ticks = System.DateTime.Now.Ticks - ticks;
                    // 15,000,000 ticks of 100 ns are 1.5 s. A 'C' arriving after such a gap counts
                    // as the device waiting, and the fifth one, counted across all blocks, aborts
                    // the read.
                    if  (ticks > 15000000)
                    {
                    if (my_byte == 0x43) Count++;
                    if (Count == 5) throw new Exception("Ошибка приема блока  - прибор в режием ожидания");
                    }
                    
                    pReq.AddRes(new byte[] { my_byte });
                    CalcCrc(my_byte);
                }

               if (CRC == 0)//правильные данные
                {
                    pReq.CountResp -= 2;
                    CDevice.WriteString(new byte[] { ACK });

                    // The byte after the ACK is either the next block's start or EOT. A second ACK
                    // follows it, which also acknowledges EOT, and EOT ends the loop.
                    bNext = GetByte();
                        
                    CDevice.WriteString(new byte[] { ACK });
                    if (pReq.pQuery != null) pReq.pQuery.ProgressPos++;

                }

                else
                {
                    throw new Exception("Ошибка чтения - неверная контрольная сумма");
                }
            }


            while ((bNext != EOT));

            return 0;
        }

        private ushort FCrcModbus(byte c, ushort crc)
        {
            crc ^= c;

            for (int i = 0; i <= 7; i++)
            {
                if ((crc & 0x0001) == 0x0001)
                {
                    crc >>= 1;
                    crc ^= 0xA001;
                }
                else
                {
                    crc >>= 1;
                }
            }
            return crc;
        }
        private void CalcCrc(byte Bytik)
        {
            // Bit-serial CRC-16 with polynomial 0x1021. Each data bit, most significant first, is
            // shifted into the low end. When bit 16 becomes set, it is dropped and the polynomial
            // is XORed in.
            for (byte i = 0; i < 8; i++)
            {
                CRC <<= 1;
                if ((Bytik & 0x80) > 0)
                    CRC += 1;
                Bytik <<= 1;
                if ((CRC & 0x10000) != 0)
                    CRC = (CRC & 0xFFFF) ^ 0x1021;
            }
        }
        #endregion
    }
}
