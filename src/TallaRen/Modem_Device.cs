/*
 * Dials a remote device through an AT-command modem on a serial port and keeps the call up across
 * requests. OpenDevice opens the port, raises DTR and dials through Connect and SendNum, and sets
 * Connected only when dialing succeeds. SendNum sends the init string, then ATD with the phone
 * number, and turns the modem's numeric reply into pass or fail. DisConnect escapes to command
 * mode with "+" bytes and then sends ATH0. All reading goes through WaitByte, which polls every
 * 100 ms, and ReadByte, which polls every 200 ms; the break flags end these waits early.
 */
using System;
using System.IO.Ports;
using System.Text;

namespace WelviDex.TallaRen
{
	/// <summary>
	/// Summary description for Modem_Device.
	/// </summary>
	public class Modem_Device : ComPort
	{
		private string sEnd;
		/// <summary>
		/// Bytes 13 and 10 are CR LF; sEnd holds them as the string that ends every AT command.
		/// </summary>
		private byte[] mbEnd= new byte[2]{13, 10};

		public Modem_Device()
		{
			sEnd= System.Text.Encoding.Default.GetString(mbEnd);
            CComPort = new SerialPort();
        }



		//Функция открытия порта
        public override int OpenDevice()
		{
			// If the call is already up, nothing is sent and 0 is returned, so repeated requests
			// reuse the line.
			if (!Connected)
            {
                CLog.WriteLogByCan(cConnParam.sConnPrivate(), "Открытие соединения CSD: " + cConnParam.ComPort + "  " + cConnParam.BaudRate.ToString());
                CLog.WriteLogByCan(cConnParam.sConnPrivate(), ": " + cConnParam.TelNum + "  " + cConnParam.ModemInit);
                CLog.WriteLogByCan(cConnParam.sConnPrivate(), "Открытие COM порта");

                CUtils.PutMess("Открытие соединения с модемом");
				CUtils.PutMess("Открытие порта " + cConnParam.ComPort);
				try
				{
					CComPort.Open();
                    CComPort.DtrEnable = true;
				}
				catch
				{
					CUtils.PutMess("Ошибка при открытии порта");
					CLog.WriteLogByCan(cConnParam.sConnPrivate(), "Произошла ошибка при открытии порта " + cConnParam.ComPort); 
                    // On an open failure, Connected stays false, so the next OpenDevice tries
                    // again.
                    return -1;
                }
                CLog.WriteLogByCan(cConnParam.sConnPrivate(), "Начало дозвона");
                // A failed dial closes the port, so the next OpenDevice starts over with a fresh
                // open and dial.
                if (Connect() == 0)
                {
                    CComPort.Close();
                    return -1;
                }
                Connected = true;
            }
            return 0;
        }

        public override void Destroy()
        {
            // Hangs up whether or not DisconnectOperation is set; afterwards CComPort is null, so
            // this instance cannot be opened again.
            DisConnect();
            CComPort.Close();
            CComPort = null;
        }


		public override int CloseDevice()
		{
			// When DisconnectOperation is off, the call and Connected are both left as they are,
			// so later requests go over the same line.
			if (DisconnectOperation)
			{
				DisConnect();
				CComPort.Close();
                Connected= false;
			}
			return 0;
		}

		private int Connect()
		{
			int nResult = 0;
			nResult = SendNum();
			return nResult;

		}

		private void DisConnect()
		{
			if (Connected)
			{
				byte []bData= new byte[1];
				bData[0]= (byte)'+';
				int nTry= 0;
				int nCountDet= 0;
				ProtData RetData = new ProtData(3);
				// Each try sends three single "+" bytes. Up to 3 tries are made, stopping as soon
				// as GetRespModemConfig sees any reply byte.
				do
				{
					CLog.WriteLogByCan(cConnParam.sConnPrivate(), "Разъединение. Переводим в командный режим. Попытка № " + (nTry + 1).ToString()); 
					WriteString(bData, 1);
					WriteString(bData, 1);
					WriteString(bData, 1);
					nTry++;
					nCountDet= GetRespModemConfig(RetData);
				}while ((nCountDet == 0) && (nTry < 3));

				System.Threading.Thread.Sleep(100);
				// The count 6 is the length of "ATH0" plus CR LF.
				WriteString(ProtData.StringToBytes("ATH0" + sEnd), 6);
				nCountDet= GetRespModemConfig(RetData);
				if (RetData.Response[0] != (byte)'0')
					nCountDet = 0;
			}
		}

		/// <summary>
		/// Waits up to 500 polls (about 50 s) for a first byte, then stores bytes while each 100 ms
		/// poll still finds more. Returns 1 if anything was stored, otherwise 0.
		/// </summary>
		private int GetRespModemConfig(ProtData RetData)
		{
			int nCountDet= 0;
			const int COUNTTIMEOUT= 500; // Количество ожиданий ответа Modem
			if (WaitByte(COUNTTIMEOUT) == 1)
			{
				do
				{
					if (WaitByte(1) == 1)
					{
						RetData.AddRes(ReadByte());
						nCountDet= 1;
					}
				} while (WaitByte(1) == 1);
			}
			return nCountDet;
		}

		/// <summary>
		/// Each wait lasts up to 2400 polls (about 240 s) and repeats until a byte is kept or
		/// BreakRead is set. The byte '0' and anything at or below CR are dropped, so the reply "3"
		/// CR LF stores only '3'.
		/// </summary>
		private int GetRespModem(ProtData RetData)
		{
			int nCountDet= 0;
			const int COUNTTIMEOUT= 2400; // Количество ожиданий ответа Modem
			int nEndMess= 0;
			do
			{
				if (WaitByte(COUNTTIMEOUT) == 1)
				{
					do
					{
						if (WaitByte(1) == 1)
						{
							byte bb= ReadByte();
							if ((bb != 0x30) && (bb > 0x0d))
							{
								RetData.AddRes(bb);
							    nCountDet = 1;
							    nEndMess = 1;
                            }
						}
						if (cQuery.BreakRead == 1)
						{
                            return nCountDet;
                        }
                    } while (WaitByte(1) == 1);
				}
                if (cQuery.BreakRead == 1)
                {
                    return nCountDet;
                }
			} while (nEndMess == 0);
			return nCountDet;
		}

		/// <summary>
		/// Builds a decimal number from bytes 0x30–0x3F and skips letters. For example, '1','2'
		/// gives 12; ':' to '?' add 10 to 15.
		/// </summary>
		private int GetResInt(ProtData pRes)
		{
			int ii;
			int ia= 0;
			for (ii= 0; ii < pRes.CountResp; ii++)
			{
				if ((pRes.Response[ii] >= 0x30) && (pRes.Response[ii] < 0x40))
					ia= ia * 10 + (pRes.Response[ii]-0x30);
                if (cQuery.BreakRead == 1)
                {
                    return ia;
                }
			}
			return ia;
		}

		private int SendNum()
		{
			ProtData RetData = new ProtData(3);
			int nResult= 0;
			// The init command's reply is drained and not checked.
			string sCmd = cConnParam.ModemInit + sEnd;
			WriteString(System.Text.Encoding.Default.GetBytes(sCmd), sCmd.Length);
			GetRespModemConfig(RetData);
			CUtils.PutMess("Посылка номера");
			sCmd = "ATD" + cConnParam.TelNum + sEnd;
            WriteString(System.Text.Encoding.Default.GetBytes(sCmd), sCmd.Length);
            RetData.Init();
			int nRetRes= GetRespModem(RetData);
			if (nRetRes == 1)
			{
				// For example, the reply "3" CR LF leaves '3', which GetResInt turns into 3 (NO
				// CARRIER), so the result is 0.
				int nConn= GetResInt(RetData);
				// Numeric results 3, 4, 6, 7 and 8 count as failure; any other code, including a
				// connect code, counts as connected.
				switch (nConn)
				{
					case 6: /* NO DIALTONE */
					case 8: /* NO ANSWER */
					case 7:
						nResult = 0;
						break;
					case 3:	/*NO CARRIER*/
						nResult = 0;
						break;
					case 4: /* Connect Error */
						nResult = 0;
						break;
					default:
						nResult = 1;
						break;
				}
			}
			else
				nResult = 0;
			return nResult;
		}

		/// <summary>
		/// Polls up to 10 times, 200 ms apart, and logs each byte in hex. Throws if no byte
		/// arrives, but returns early without throwing when BreakRead is set.
		/// </summary>
		public override byte ReadByte()
		{
            byte bDigit= 0;
            int nCount = 0;
            int nReadByte= 0;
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
                if (cQuery.BreakRead == 1)
                {
                    return bDigit;
                }
            } while ((nCount < 10)&&(nReadByte == 0));
            if (nReadByte == 0)
                throw new Exception("Ошибка чтения данных с прибора");
            return bDigit;
		}

		/// <summary>
		/// Makes up to nCount checks 100 ms apart. Returns 1 as soon as bytes are waiting, and 0 on
		/// timeout or when GBreak is set; nCount 0 returns 0 at once.
		/// </summary>
		public override int WaitByte(int nCount)
		{
			for (int ihh = 0; ihh < nCount; ihh++)
			{
				if (PriborQuery.GBreak == 1)
					return 0;
				if (CComPort.BytesToRead > 0)
					return 1;
				System.Threading.Thread.Sleep(100);
			}
			return 0;
		}
	}
}
