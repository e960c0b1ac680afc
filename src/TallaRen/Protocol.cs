/*
 * Frames device requests and parses the replies for two wire formats, using a shared
 * ConnectionDevice. ModBusProtocol opens the device, appends a CRC-16 to the request, and reads a
 * reply whose layout depends on the function code, then checks the trailing CRC. SimpleProtocol
 * sends the bytes as they are and reads a reply that starts with a length byte. Both add reply
 * bytes to the ProtData they were given and turn any exception into -1.
 */
using System;
using System.Threading;

namespace WelviDex.TallaRen
{
	public class Protocols
	{
		/// <summary>
		/// Must be set before Transmit, which uses it on every call.
		/// </summary>
		public ConnectionDevice CDevice;
		/// <summary>
		/// When set to 1, SendReq appends the CRC; with any other value the frame goes out without
		/// one, but reply CRCs are still checked.
		/// </summary>
		public int bNeedCRC= 1;

		public string AddHeader;
		/// <summary>
		/// Returns the pending header text once and clears it, so it appears only in the next
		/// request log line.
		/// </summary>
		public string fAddHeader()
		{
			string retStr = AddHeader;
			AddHeader = "";
			return retStr;
		}

		protected int QNum;


		public Protocols()
		{
			QNum= 1;
		}
		/// <summary>
		/// The base class sends nothing and reports 0.
		/// </summary>
		public virtual int Transmit(ProtData pReq)
		{
			return 0;
		}
	}

	public class ModBusProtocol: Protocols
	{
		private UInt16 uiTimeToSleep = 100;
		private byte RFunc;


		public override int Transmit(ProtData pReq)
		{
			int nOb= 0;
			try
			{
				if (CDevice.OpenDevice()!=0)
					return -1;
				CDevice.CLog.WriteLogByCan(CDevice.cConnParam.sConnPrivate(), "");
				CDevice.CLog.WriteLogByCan(CDevice.cConnParam.sConnPrivate(), "ModBus. Запрос № 1. " + fAddHeader());
				CDevice.PurgeIn();
				SendReq(pReq);
				CDevice.CLog.WriteLogByCan(CDevice.cConnParam.sConnPrivate(), "Ответ.");
				// Requests with function 0x08 are read by GetRespTM as a fixed-length reply; all
				// others are parsed by function code.
				if (pReq.RFunc != 0x08) nOb= GetResp(pReq); else nOb = GetRespTM(pReq);
				CDevice.CLog.WriteLogByCan(CDevice.cConnParam.sConnPrivate(), "Ответ принят.");
				return nOb;
			}
			catch 
			{
				CDevice.CLog.WriteLogByCan(CDevice.cConnParam.sConnPrivate(), "Ошибка обмена."); 
				return -1;
			}
		}

		/// <summary>
		/// Copies the request into a new ProtData while updating the CRC, then appends the CRC low
		/// byte first. For example, 01 03 00 00 00 01 goes out followed by 84 0A.
		/// </summary>
		private int SendReq(ProtData pReq)
		{
			int ihh;
			UInt16 uiCRC = 0xffff;
			byte byDig;
			ProtData OrderReq = new ProtData(pReq.RFunc);
            for (ihh = 0; ihh < pReq.CountReq; ihh++)
			{
				byDig= pReq.Request[ihh];
				uiCRC= FCrcModbus(byDig, uiCRC);
				OrderReq.AddReq(byDig);
			}
			if (bNeedCRC == 1)
				OrderReq.AddReq(ProtData.Lo(uiCRC), ProtData.Hi(uiCRC));
            System.Threading.Thread.Sleep(300);
			CDevice.WriteString(OrderReq.Request, OrderReq.CountReq);
			return 0;
		}

		/// <summary>
		/// Tries 40 rounds of a queue check followed by WaitByte(4). On timeout it calls ProcError
		/// before throwing.
		/// </summary>
		private byte GetByte()
		{
			for (int ihh = 0; ihh < 40; ihh++)
			{
				if (CDevice.InQueueCount() > 0)
					return CDevice.ReadByte();
				CDevice.WaitByte(4);
			}
			CDevice.ProcError();
			throw new Exception("Ошибка чтения данных с прибора");
		}

		/// <summary>
		/// The address, function code and every body byte go into the result and the running CRC.
		/// An unknown function code reads no body, so the next two bytes are taken as the CRC.
		/// </summary>
		private int GetResp(ProtData pReq)
		{
			int nCountResp = 0;
			byte	Addr, RFunc;
			byte	byDig;
			UInt16 uiCRC = 0xffff;
			Addr= GetByte();
			uiCRC= FCrcModbus(Addr, uiCRC);
			pReq.AddRes(Addr); // Адрес прибора
			RFunc= GetByte();
			uiCRC= FCrcModbus(RFunc, uiCRC);
			pReq.AddRes(RFunc); // Функция
			switch(RFunc)
			{
				case 0x01:  // Несколько выходов
				case 0x02:  // Несколько входов
					byDig= GetByte();
					uiCRC= FCrcModbus(byDig, uiCRC);
					pReq.AddRes(byDig);
					for (int ihh = 1; ihh <= byDig; ihh++)
					{
						byte bbData= GetByte();
						uiCRC= FCrcModbus(bbData, uiCRC);
						pReq.AddRes(bbData);
					}
					break;
				case 0x03: // Несколько аналоговых выходов
				case 0x04: // Несколько аналоговых входов
					byDig= GetByte();
					uiCRC= FCrcModbus(byDig, uiCRC);
					pReq.AddRes(byDig);
					// Reads byDig/2 registers, which arrive high byte first. They are stored low
					// byte first unless pReq.RFunc is 0x1f; for example, count 4 with wire bytes
					// 12 34 56 78 stores 34 12 78 56.
					for (int ihh = 1; ihh <= byDig/2; ihh++)
					{
						byte bbHigh= GetByte();
						uiCRC= FCrcModbus(bbHigh, uiCRC);
						byte bbLow= GetByte();
						uiCRC= FCrcModbus(bbLow, uiCRC);
						if(pReq.RFunc != 0x1f)
						{
							pReq.AddRes(bbLow);
							pReq.AddRes(bbHigh);
						}
						else
						{
							pReq.AddRes(bbHigh);
							pReq.AddRes(bbLow);						
						}
					}
					break;
				// Reads exactly four more bytes after the function code.
				case 0x10: // Несколько аналоговых выходов
					byDig= GetByte();
					uiCRC= FCrcModbus(byDig, uiCRC);
					pReq.AddRes(byDig);
					byDig= GetByte();
					uiCRC= FCrcModbus(byDig, uiCRC);
					pReq.AddRes(byDig);
					byDig= GetByte();
					uiCRC= FCrcModbus(byDig, uiCRC);
					pReq.AddRes(byDig);
					byDig= GetByte();
					uiCRC= FCrcModbus(byDig, uiCRC);
					pReq.AddRes(byDig);
					break;
				case 241:
				case 240:
					byte bbRep= GetByte();
					pReq.AddRes(bbRep);
					uiCRC= FCrcModbus(bbRep, uiCRC);
					// The result -2 marks these function codes apart from the normal result 0.
					nCountResp= -2;
					break;
				case 112:
				case 113:
					byDig= GetByte();
					uiCRC= FCrcModbus(byDig, uiCRC);
					pReq.AddRes(byDig);
					for (int ihh = 0; ihh < byDig; ihh++)
					{
						byte by= GetByte();
						pReq.AddRes(by);
						uiCRC= FCrcModbus(by, uiCRC);
					}
					break;
			}
			byte byLo = GetByte();
			byte byHi= GetByte();
			// The CRC arrives low byte first, so 84 0A becomes 0x0A84.
			ushort retCrc= (UInt16)((byHi<<8) + byLo);
			if (retCrc != uiCRC)
			{
				CDevice.CLog.WriteLogByCan(CDevice.cConnParam.sConnPrivate(), "Неверная контрольная сумма."); 
				throw new Exception("Ошибка чтения - неверная контрольная сумма");
			}
			return nCountResp;
		}


		/// <summary>
		/// Reads the address byte, then exactly pReq.TMLength bytes, then the CRC, with no parsing
		/// by function code.
		/// </summary>
		private int GetRespTM(ProtData pReq)
		{
			int nCountResp = 0;
			byte	Addr;
			byte	byDig;
			UInt16 uiCRC = 0xffff;
			Addr= GetByte();
			pReq.AddRes(Addr); // Адрес прибора
			uiCRC= FCrcModbus(Addr, uiCRC);

			for (int ihh = 0; ihh < pReq.TMLength; ihh++)
			{
				byDig= GetByte();
				pReq.AddRes(byDig);
				uiCRC= FCrcModbus(byDig, uiCRC);
			}

			byte byLo = GetByte();
			byte byHi= GetByte();
			ushort retCrc= (UInt16)((byHi<<8) + byLo);
			if (retCrc != uiCRC)
			{
				CDevice.CLog.WriteLogByCan(CDevice.cConnParam.sConnPrivate(), "Неверная контрольная сумма."); 
				throw new Exception("Ошибка чтения - неверная контрольная сумма");
			}
			return nCountResp;
		}

		/// <summary>
		/// Folds one byte into a reflected CRC-16 with polynomial 0xA001; every caller starts from
		/// 0xFFFF.
		/// </summary>
		private ushort FCrcModbus(byte pbData, ushort crc)
		{
			crc^= pbData;
			for (int i = 0; i <= 7; i++)
			{
				if ((crc & 0x0001) == 1)
				{
					crc >>= 1;
					crc ^= 0xA001;;
				}
				else
					crc >>= 1;
			}
			return crc;
		}
	}

    public class SimpleProtocol : Protocols
    {
        private byte RFunc;


        public override int Transmit(ProtData pReq)
        {
            int nOb = 0;
            try
            {
                CDevice.bProc = 0;
                if (CDevice.OpenDevice() != 0)
                    return -1;
                CDevice.CLog.WriteLogByCan(CDevice.cConnParam.sConnPrivate(), "");
                CDevice.CLog.WriteLogByCan(CDevice.cConnParam.sConnPrivate(), "Radio. Запрос № 1. " + fAddHeader());
                CDevice.PurgeIn();
                // If the device write fails, the exchange ends with -1 before any reply is read.
                if (SendReq(pReq) == -1)
                    return -1;
                CDevice.CLog.WriteLogByCan(CDevice.cConnParam.sConnPrivate(), "Ответ.");
                nOb = GetResp(pReq);
                CDevice.CLog.WriteLogByCan(CDevice.cConnParam.sConnPrivate(), "Ответ принят.");
                return nOb;
            }
            catch
            {
                CDevice.CLog.WriteLogByCan(CDevice.cConnParam.sConnPrivate(), "Ошибка обмена.");
                return -1;
            }
        }

        private int SendReq(ProtData pReq)
        {
            int ihh;
            byte byDig;
            ProtData OrderReq = new ProtData(pReq.RFunc);
            for (ihh = 0; ihh < pReq.CountReq; ihh++)
            {
                byDig = pReq.Request[ihh];
                OrderReq.AddReq(byDig);
            }
            if (CDevice.WriteString(OrderReq.Request, OrderReq.CountReq) == -1)
                return -1;
            return 0;
        }

        /// <summary>
        /// Gives up after 5 rounds of WaitByte(5), without calling ProcError.
        /// </summary>
        private byte GetByte()
        {
            for (int ihh = 0; ihh < 5; ihh++)
            {
                if (CDevice.InQueueCount() > 0)
                    return CDevice.ReadByte();
                CDevice.WaitByte(5);
            }
            throw new Exception("Ошибка чтения данных с прибора");
        }

        /// <summary>
        /// The first byte N gives the number of bytes that follow, and there is no checksum. For
        /// example, 03 AA BB CC stores all four bytes; the result is 0.
        /// </summary>
        private int GetResp(ProtData pReq)
        {
            int nCountResp = 0;
            CDevice.bProc = 0;
            byte byDig;
            byte byCount = GetByte();
            pReq.AddRes(byCount);
            for (int ihh = 0; ihh < byCount; ihh++)
            {
                byDig = GetByte();
                pReq.AddRes(byDig);
            }
            return nCountResp;
        }
    }
}
