using System;
using System.IO.Ports;


namespace WelviDex.TallaRen
{
	/// <summary>
	/// Summary description for RS485Device.
	/// </summary>
	public class Radio485_Device : ConnectionDevice
	{
		/// <summary>
		/// Serial port owned by this device; Destroy closes it and sets it to null, so no call may
		/// follow Destroy.
		/// </summary>
		protected System.IO.Ports.SerialPort CComPort;  // Объект для работы с последовательным портом


		private int bWake; /* Признак того, что прибор разбужен и не спит */
		DateTime DTWake; /* Время, когда прибор проснулся */

		/// <summary>
		/// The port is created here but stays closed until SetConnection gives it a name and speed
		/// and OpenDevice opens it.
		/// </summary>
		public Radio485_Device()
		{
            bEcho= 0;
			CComPort = new  System.IO.Ports.SerialPort();
			bWake= 0;
			DTWake= DateTime.MinValue;

		}

		//Функция открытия порта
        public override int OpenDevice()
		{
			// Opening is skipped when the port is already open, so repeated calls before each
			// transmit cost nothing.
			if (!CComPort.IsOpen)
			{
				CComPort.StopBits = StopBits.One;
				try
				{
					CComPort.Open();
				}
				catch
				{
					return -1;
				}
				CComPort.DtrEnable = true;
				// Stop bits are set again after Open, and the wake flag is cleared so every new
				// session starts from an unwoken device.
				CComPort.StopBits = StopBits.One;
				bWake= 0;
				//Проверяем, нет ли эха
				CheckEcho();
				// The 2.5 s pause after raising DTR and checking for echo is part of every first
				// open, before any request goes out.
				System.Threading.Thread.Sleep(2500);                
				CLog.WriteLogByCan(cConnParam.sConnPrivate(), "Открытие порта. Скорость:" + CComPort.BaudRate + " Эхо: " + bEcho.ToString());
                Connected = true;
			}
			return 0;
		}

		/// <summary>
		/// The port only closes when DisconnectOperation is set; otherwise it stays open between
		/// transmits, and Connected is not cleared.
		/// </summary>
		public override int CloseDevice()
		{
			if (DisconnectOperation)
				CComPort.Close();
			return 0;
		}

		public override void Destroy()
		{
			CComPort.Close();
			CComPort = null;
		}

		//Функция установки параметров соединения
		public override int SetConnection(ConnParam cParam)
		{
			// A port cannot be renamed while open, so it is closed before the new name and baud
			// rate are applied.
			if (CComPort.IsOpen)
				CComPort.Close();
			CComPort.PortName = cParam.ComPort;
			CComPort.BaudRate = cParam.BaudRate;
			cConnParam = cParam;
			return 0;
		}

		//Функция установки параметра
		public override void SetParam(int ParamCope, int ParamValue)
		{
			// Only parameter code 1 (parity) is handled; any other code is silently ignored.
			switch (ParamCope)
			{
				case 1:
					CComPort.Parity = (Parity)ParamValue;
					break;
			}
		}

		//Функция посылки строки
		public override void WriteString(params byte []pBuff)
		{
		    // Every write through this overload first sends a fixed ModBus read to address 0xff
		    // and waits for its reply; its result is not checked here, and a read timeout inside
		    // it throws out of WriteString before pBuff is sent.
		    int nResult = ModBusCheck(pBuff[0]);
			CComPort.Write(pBuff,0,pBuff.Length);

			int nQuerySize = pBuff.Length;
			// On an echoing line the sent bytes come back first, so they are read and dropped to
			// keep them out of the reply.
			if (bEcho == 1)
			{
				WaitByte(100);
				int ittwo = 0;
				int nTemp;
				do
				{
					nTemp = CComPort.BytesToRead;
					System.Threading.Thread.Sleep(10);
					ittwo++;
				} while ((nTemp < nQuerySize) && (ittwo <= 1000));
				for (int ihh = 0; ihh < nQuerySize; ihh++)
				{
					byte bEchoData = ReadByte();

				}
			}
			CLog.WriteLineHexByCan(cConnParam.sConnPrivate(), pBuff, pBuff.Length);
		}

		public override void ProcError()
		{
			bWake = 0;
		}

        public override int WriteString(byte[] pBuff, int nCount)
		{
			int nQuerySize;
			CComPort.Write(pBuff,0,nCount);
			nQuerySize= nCount;
			if (bEcho == 1)
			{
				WaitByte(100);
				int ittwo = 0;
				int nTemp;
				do
				{
					nTemp = CComPort.BytesToRead;
					System.Threading.Thread.Sleep(10);
					ittwo++;
				} while ((nTemp < nQuerySize) && (ittwo <= 1000));
				for (int ihh = 0; ihh < nQuerySize; ihh++)
				{
					byte bEchoData = ReadByte();
				}
			}
			CLog.WriteLineHexByCan(cConnParam.sConnPrivate(), pBuff, nCount);
			return 0;
		}

		#region
		/// <summary>
		/// Sends function 3 to address 0xff (16 registers from 16) and checks the reply CRC;
		/// returns 0 and stamps DTWake on a match, -1 otherwise.
		/// </summary>
		private int ModBusCheck(byte PrbAddr)
		{
			ProtData Req= new ProtData(3);
			Req.AddReq(0xff, 3, 16, 0, 0, 16);
			int i;
			ushort CRC;
			byte bb;
			CRC= 0xffff;
			for (i= 0; i < Req.CountReq; i++)
			{
				bb= Req.Request[i];
				CRC= FCrcModbus(bb, CRC);
			}
			// The CRC goes low byte first, as ModBus RTU requires.
			Req.AddReq(ProtData.Lo(CRC), ProtData.Hi(CRC));
			bWake= 1;
			// This calls the (buffer, count) overload, which does not run ModBusCheck again, so
			// there is no recursion.
			WriteString(Req.Request, Req.CountReq);
			bWake= 0;
			ushort RxCRC= 0xffff;
			byte retBb= GetByte();
			RxCRC= FCrcModbus(retBb, RxCRC);
			Req.AddRes(PrbAddr); // Эхо байта адреса прибора

			retBb= GetByte();
			RxCRC= FCrcModbus(retBb, RxCRC);
			Req.AddRes(retBb); // Эхо байта функции

			byte bCount = GetByte();
			RxCRC = FCrcModbus(bCount, RxCRC);
			Req.AddRes(bCount); // Количество байт данных

			// Registers arrive high byte first and are stored low byte first; for an odd count the
			// last byte is left unread and then taken as part of the CRC.
			for (i = 1; i <= bCount / 2; i++)
			{
				byte bHiData = GetByte();
				RxCRC = FCrcModbus(bHiData, RxCRC);
				byte bLoData = GetByte();
				RxCRC = FCrcModbus(bLoData, RxCRC);
				Req.AddRes(bLoData);
				Req.AddRes(bHiData);
			}
			
			byte bLo, bHi;
			bLo= GetByte();
			bHi= GetByte();
			// Received CRC is low byte first, e.g. bytes 0x34, 0x12 give 0x1234.
			ushort uiCrc= (ushort)((bHi<<8) + bLo);
			if (uiCrc != RxCRC)
				return -1;
			DTWake = DateTime.Now;
			return 0;

		}

		private int WakeUp()
		{
			// Holds a break for 4 s to wake the device and marks it awake from now.
			CComPort.BreakState = true;
			System.Threading.Thread.Sleep(4000);
			CComPort.BreakState = false;
			DTWake = DateTime.Now;
			bWake = 1;
			return 0;
		}

        

        /// <summary>
        /// Waits up to 10 x 200 ms = 2 s for one byte, then throws.
        /// </summary>
        public override byte ReadByte()
        {
            byte bDigit = 0;
            int nCount = 0;
            int nReadByte = 0;
            do
            {
                nReadByte = CComPort.BytesToRead;
                if (nReadByte > 0)
                {
                    bDigit = Convert.ToByte(CComPort.ReadByte());
                    CLog.WriteByteHexByCan(cConnParam.sConnPrivate(), bDigit);
                }
                else
                {
                    System.Threading.Thread.Sleep(200);
                    nCount++;
                };
            } while ((nCount < 10) && (nReadByte == 0));             
            if (nReadByte == 0)
                throw new Exception("Ошибка чтения данных с прибора");
            return bDigit;
        }
		private byte GetByte()
		{
			// Up to 40 tries of WaitByte(10) at 50 ms each, so about 20 s before it throws.
			for (int ihh = 0; ihh < 40; ihh++)
			{
				if (InQueueCount() > 0)
					return ReadByte();
				WaitByte(10);
			}
			throw new Exception("Ошибка чтения данных с прибора");
		}

		/// <summary>
		/// Standard ModBus CRC-16 step (reflected polynomial 0xA001), seeded with 0xFFFF by the
		/// callers.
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
		#endregion

		/// <summary>
		/// Returns 1 as soon as any byte is queued, or 0 after nCount x 50 ms.
		/// </summary>
		public override int WaitByte(int nCount)
		{
			for (int ihh = 0; ihh < nCount; ihh++)
			{
				if (CComPort.BytesToRead > 0)
					return 1;
				System.Threading.Thread.Sleep(50);
			}
			return 0;
		}

		public override int InQueueCount()
		{
			return CComPort.BytesToRead;
		}

		public override void PurgeIn()
		{
			// Drops whatever input is buffered so a stale byte is not taken as the start of the
			// next reply.
			CComPort.ReadExisting();
		}



	}
}
