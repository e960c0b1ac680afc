using System;
using System.IO.Ports;


namespace WelviDex.TallaRen
{
	/// <summary>
	/// Summary description for RS485Device.
	/// </summary>
	public class Radio485_Device : ComPort
	{
		private int bWake; /* Признак того, что прибор разбужен и не спит */
		DateTime DTWake; /* Время, когда прибор проснулся */

		public Radio485_Device()
		{
			bWake= 0;
			DTWake= DateTime.MinValue;
		}

		//Функция открытия порта
        public override int OpenDevice()
		{
			// The wake flag is cleared so every new session starts from an unwoken device.
			if (!CComPort.IsOpen)
				bWake= 0;
			return base.OpenDevice();
		}

		//Функция посылки строки
		public override void WriteString(params byte []pBuff)
		{
		    // Every write through this overload first sends a fixed ModBus read to address 0xff
		    // and waits for its reply; its result is not checked here, and a read timeout inside
		    // it throws out of WriteString before pBuff is sent.
		    ModBusCheck(pBuff[0]);
			base.WriteString(pBuff);
		}

		public override void ProcError()
		{
			bWake = 0;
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
	}
}
