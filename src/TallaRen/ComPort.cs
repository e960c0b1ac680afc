// ComPort: a link to a device over a plain serial (COM) port.
using System;
using System.IO.Ports;


namespace WelviDex.TallaRen
{
	public class ComPort : ConnectionDevice
	{
		/// <summary>
		/// Serial port owned by this device; Destroy closes it and sets it to null, so no call may
		/// follow Destroy.
		/// </summary>
		protected System.IO.Ports.SerialPort CComPort;  // Объект для работы с последовательным портом

		/// <summary>
		/// The port is created here but stays closed until SetConnection gives it a name and speed
		/// and OpenDevice opens it.
		/// </summary>
		public ComPort()
		{
            bEcho= 0;
			CComPort = new  System.IO.Ports.SerialPort();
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
				// Stop bits are set again after Open.
				CComPort.StopBits = StopBits.One;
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
		public override void SetParam(int ParamCode, int ParamValue)
		{
			// Only parameter code 1 (parity) is handled; any other code is silently ignored.
			switch (ParamCode)
			{
				case 1:
					CComPort.Parity = (Parity)ParamValue;
					break;
			}
		}

		//Функция посылки строки
		public override void WriteString(params byte []pBuff)
		{
			WriteString(pBuff, pBuff.Length);
		}

        public override int WriteString(byte[] pBuff, int nCount)
		{
			int nQuerySize;
			CComPort.Write(pBuff,0,nCount);
			nQuerySize= nCount;
			// On an echoing line the sent bytes come back first, so they are read and dropped to
			// keep them out of the reply.
			if (bEcho == 1)
			{
				WaitByte(100);
				int nWait = 0;
				int nTemp;
				do
				{
					nTemp = CComPort.BytesToRead;
					System.Threading.Thread.Sleep(10);
					nWait++;
				} while ((nTemp < nQuerySize) && (nWait <= 1000));
				for (int ihh = 0; ihh < nQuerySize; ihh++)
				{
					byte bEchoData = ReadByte();
				}
			}
			CLog.WriteLineHexByCan(cConnParam.sConnPrivate(), pBuff, nCount);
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
			// next reply (ReadExisting would wait for a byte on Mono when none is queued).
			CComPort.DiscardInBuffer();
		}
	}
}
