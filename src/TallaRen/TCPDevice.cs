// TCPDevice: a link to a device over a TCP connection to cConnParam.IPAddr:IPPort.
using System;
using System.Net.Sockets;


namespace WelviDex.TallaRen
{
	public class TCPDevice : ConnectionDevice
	{
		protected NetworkStream nStream;
		protected TcpClient MyClient;

		//Функция открытия соединения
		public override int OpenDevice()
		{
			// Connecting is skipped while connected, so repeated calls before each transmit cost
			// nothing.
			if (!Connected)
			{
				try
				{
					MyClient = new TcpClient(cConnParam.IPAddr, Convert.ToInt32(cConnParam.IPPort));
					nStream = MyClient.GetStream();
				}
				catch
				{
					CLog.WriteLogByCan(cConnParam.sConnPrivate(), "Ошибка при открытии соединения TCP " + cConnParam.IPAddr + ":" + cConnParam.IPPort);
					return -1;
				}
				CLog.WriteLogByCan(cConnParam.sConnPrivate(), "Открытие соединения TCP " + cConnParam.IPAddr + ":" + cConnParam.IPPort);
				Connected = true;
			}
			return 0;
		}

		/// <summary>
		/// The connection only closes when DisconnectOperation is set; otherwise it stays open
		/// between transmits.
		/// </summary>
		public override int CloseDevice()
		{
			if (DisconnectOperation && Connected)
				Destroy();
			return 0;
		}

		public override void Destroy()
		{
			if (nStream != null)
				nStream.Close();
			if (MyClient != null)
				MyClient.Close();
			Connected = false;
		}

		//Функция установки параметров соединения
		public override int SetConnection(ConnParam cParam)
		{
			cConnParam = cParam;
			return 0;
		}

		//Функция посылки строки
		public override void WriteString(params byte[] pBuff)
		{
			WriteString(pBuff, pBuff.Length);
		}

		public override int WriteString(byte[] pBuff, int nCount)
		{
			nStream.Write(pBuff, 0, nCount);
			CLog.WriteLineHexByCan(cConnParam.sConnPrivate(), pBuff, nCount);
			return 0;
		}

		/// <summary>
		/// Waits up to 100 x 50 ms = 5 s for one byte, then throws.
		/// </summary>
		public override byte ReadByte()
		{
			if (WaitByte(100) == 0)
				throw new Exception("Ошибка чтения данных с прибора");
			byte bDigit = (byte)nStream.ReadByte();
			CLog.WriteByteHexByCan(cConnParam.sConnPrivate(), bDigit);
			return bDigit;
		}

		/// <summary>
		/// Returns 1 as soon as any byte is available, or 0 after nCount x 50 ms.
		/// </summary>
		public override int WaitByte(int nCount)
		{
			for (int ihh = 0; ihh < nCount; ihh++)
			{
				if (MyClient.Available > 0)
					return 1;
				System.Threading.Thread.Sleep(50);
			}
			return 0;
		}

		public override int InQueueCount()
		{
			return MyClient.Available;
		}

		public override void PurgeIn()
		{
			// Drops whatever input is available so a stale byte is not taken as the start of the
			// next reply.
			byte[] bTrash = new byte[1024];
			while (MyClient.Available > 0)
				nStream.Read(bTrash, 0, bTrash.Length);
		}
	}
}
