/*
 * Runs a radio link on top of an FTDI USB chip; the connection is driven with register writes
 * (Set_Par) and byte exchanges (RW_Buf) through FTDIUtil. Outgoing frames are written into the
 * module, sent, and the module is then returned to receive mode. Radio_Receive waits on the
 * module's ready flag, reads packets, checks the sender address, and joins multi-packet replies
 * into one array. WaitByte and ReadByte pass received bytes through the InBuffer queue. The bProc
 * field chosen by the base class picks both the send framing and the receive layout, and WakeUp
 * rouses sleeping modules before a write.
 */
using System;
using System.Text;
using System.IO.Ports;
using System.Threading;
using System.Diagnostics.Contracts;

using FTD2XX_NET;

namespace WelviDex.TallaRen
{
	/// <summary>
	/// Derives from ComPort but replaces opening, closing, reading and writing, so none of the
	/// serial port code is used for the radio link.
	/// </summary>
	public class Radio_Device : ComPort{
		byte[] mbEnd = {13, 10};
		String sEnd ;

		public int RSleep = 1; 

		/// <summary>
		/// cftdi is created once in the constructor and reused; cfutil is recreated on each
		/// OpenDevice call that starts from a disconnected state.
		/// </summary>
		FTDI cftdi;
		FTDIUtil cfutil;
		/// <summary>
		/// Queue of received bytes that ReadByte and WaitByte share; Radio_Receive fills it through
		/// ReadInBuf, and PurgeIn clears it.
		/// </summary>
		QueueBuffer InBuffer;
		/// <summary>
		/// Starts one hour in the past, so the first WriteString to a sleep-mode-2 module always
		/// goes through WakeUp; in this class only WakeUp updates it.
		/// </summary>
		public DateTime LastQuery;

		public Radio_Device()
		{
			sEnd = Encoding.Default.GetString(mbEnd);
			cftdi = new FTDI();
			InBuffer = new QueueBuffer();
			LastQuery = DateTime.Now.AddHours(-1);
		}

	/// <summary>
	/// Does nothing while Connected is already true. Otherwise it opens the USB chip by the private
	/// connection string and returns -1 if that fails; only after a successful open does it load
	/// the module registers and mark the connection as open.
	/// </summary>
	public override int OpenDevice()
  	{   // подключение прибора
		if (!Connected)
		{
			cfutil = new FTDIUtil(ref cftdi);
			cfutil.CLog = CLog;
			cfutil.sConnPrivate = cConnParam.sConnPrivate();
			if (cfutil.Init_USB() == false ) return -1;
			InitDevice();
		
			Connected = true;
        }
      return 0;
  	}

	/// <summary>
	/// Writes 144 to register 0, keeps it for WaitTime ms in 50 ms steps, then writes 112. If a
	/// break is raised, it returns at once and the write of 112 is skipped.
	/// </summary>
	public void SetTransmit(int WaitTime)
	{
	    cfutil.Set_Par(0,144,1);
        int cnt = 0;
			do
			{
            Thread.Sleep(50);
	        cnt = cnt + 50;
			if (PriborQuery.GBreak == 1 ) return ; // операция прервана
			}while(cnt < WaitTime);
        cfutil.Set_Par(0,112,1);
   }

	private void InitDevice()
	{
		// Fixed register and value table; only the last write passes 1 as the third argument.
		cfutil.Set_Par(0x00,0x30,0);
		cfutil.Set_Par(0x01,0x8C,0);
		cfutil.Set_Par(0x02,0x09,0);
		cfutil.Set_Par(0x03,0x13,0);
		cfutil.Set_Par(0x05,0xFE,0);
		cfutil.Set_Par(0x06,0x77,0);
		cfutil.Set_Par(0x07,0x5F,0);
		cfutil.Set_Par(0x08,0x28,0);
		cfutil.Set_Par(0x0D,0x09,0);
		cfutil.Set_Par(0x0E,0x3F,0);
		cfutil.Set_Par(0x12,0x38,0);
		cfutil.Set_Par(0x16,0x4C,0);
		cfutil.Set_Par(0x17,0x53,0);
		cfutil.Set_Par(0x18,0x7E,0);
		cfutil.Set_Par(0x19,0xAA,0);
		cfutil.Set_Par(0x1A,0x60,0);
		cfutil.Set_Par(0x1B,0x00,0);
		cfutil.Set_Par(0x1C,0x40,0);
		cfutil.Set_Par(0x1D,0xFF,0);
		cfutil.Set_Par(0x1E,0xDC,1);

	}

	/// <summary>
	/// Unlike CloseDevice, this always releases the USB link.
	/// </summary>
	public override void Destroy()
	{
		DisConnect();
	}

	/// <summary>
	/// The link is released only when DisconnectOperation is set; otherwise the connection is kept
	/// open for reuse.
	/// </summary>
	public override int CloseDevice()
	{   // физический разрыв соединения
		if (DisconnectOperation)
		{
			DisConnect();
		}
		return 0;
	}

	private int Connect()
	{
		int i = 0;
		return i;
	}

	/// <summary>
	/// FTDIUtil is closed before the FTDI handle; Connected guards against closing twice.
	/// </summary>
	public override void DisConnect()
	{
		if (Connected)
		{
			cfutil.Close_USB();
			cftdi.Close();
			Connected = false;
		}
	}
 

	private int GetRespModemConfig(ProtData RetData)
	{   // ответ
		int i = 0;
		// The first WaitByte gives the reply time to arrive; after that, bytes are read one at a
		// time for as long as WaitByte keeps finding data. Each ReadByte comes after a successful
		// WaitByte, so the buffer is not empty at that point.
		if (WaitByte(500) == 1)
		{
			do
			{
				if (WaitByte(1) == 1)
				{
					RetData.AddRes(new byte[]{ReadByte()});
					i = 1;
				}
			}while (WaitByte(1) == 1);
		}
		return i;
	}

       
 	private int GetRespModem(ProtData RetData)
	{   // ответ
		int i = 0;
		// Same as GetRespModemConfig with a larger first limit; WaitByte returns 0 as soon as a
		// receive attempt gets nothing, so the limit caps the number of polls rather than a real
		// time span.
		if (WaitByte(2400) == 1)
		{
			do
			{
				if (WaitByte(1) == 1)
				{
					RetData.AddRes(new byte[] { ReadByte() });
					i = 1;
				}
			} while (WaitByte(1) == 1);
		}
		return i;
	}

		/// <summary>
		/// Builds a decimal number from the digit bytes and skips bytes below 0x30; e.g. the bytes
		/// "1", "x", "2" give 1, then 12.
		/// </summary>
		private int GetResInt(ProtData pRes)
		{
			int i;
			int j = 0;
			for (i=0;i<pRes.CountResp;i++)
			{
				if(pRes.Response[i] >= 0x30 && pRes.Response[i] < 0x40)
					j = j*10+(pRes.Response[i] - 0x30);
			}
			return j;
		}

		private int SendNum()   // отправка номера
		{
			return 0;
		}

	/// <summary>
	/// Returns the next byte from InBuffer when one is queued. When the queue is empty, it pulls a
	/// packet into the queue and then throws, because the decision rests on the count taken before
	/// the receive.
	/// </summary>
	public override byte ReadByte()
	{
		byte bByt = 0;
		int icnt = 0;
		int i = 0;
		byte[] RByte;
        icnt = InBuffer.count;
        if (icnt > 0)
        {
            bByt = InBuffer.GetNext();
        } else
        {
            i = Radio_Receive(out RByte);
            if (i > 0)
                ReadInBuf(RByte);
        }
		
		if(icnt == 0)
			throw new Exception("Ошибка чтения данных с прибора");
		return bByt;
	}

	/// <summary>
	/// Each pass returns 1 if bytes are queued. Otherwise it tries one Radio_Receive, queues what
	/// arrives and sleeps 50 ms so the next pass sees it. It returns 0 on a break or on the first
	/// receive that gets nothing.
	/// </summary>
	public override int WaitByte(int nCount)
	{   // ожидание приема байта тайм-аут в миллисекундах
		int i;
		for (i=0; i< nCount; i++)
		{
			if (PriborQuery.GBreak == 1 ) return 0 ; // операция прервана
			if (InBuffer.count > 0) return 1;
			{
                int Res;
                byte[] RBuf;
                Res = Radio_Receive(out RBuf);
                if (Res > 0)
                {
                    ReadInBuf(RBuf);
                }
                else
                    return 0;
			}
			Thread.Sleep(50);
		}
		return 0;
	}
	
	private void ReadInBuf(byte[] pBuff)
	{
		byte bByt = 0;
		int j;
		for (j=0; j<pBuff.Length; j++)
		{
			bByt = pBuff[j];
			InBuffer.Add(bByt);
		}
	}

	/// <summary>
	/// LocalAddr is always forced to 255, and this is the source address that WriteString puts into
	/// frames when bProc is 1.
	/// </summary>
	public override int SetConnection(ConnParam cParam)
	{
		cConnParam = cParam; 
		cConnParam.LocalAddr = 255;
		return 0;
	}


		/// <summary>
		/// Returns -1 if the wake-up fails or the module never raises its flag after the transmit
		/// command; otherwise it logs the length byte and the payload and returns 0.
		/// </summary>
		public override int WriteString(byte[] pBuff, int nCount)
		{
            // Для прибора с режимом сна 2 - (EnOcean)
            if (cConnParam.RadioSleep == 2 && LastQuery< DateTime.Now.AddMinutes(-2))
            {
                CLog.WriteLogByCan(cConnParam.sConnPrivate(), "Подача сигнала для перобуждения модуля");
                if(WakeUp()== -1)
                    return -1;
            }

            // Puts the module into the state used for loading a frame before any data bytes are
            // written.
            cfutil.Set_Par(0,0x30,1);
            cfutil.Set_Par(0x1F,0x00,1);
			cfutil.Set_Par(0x0D,0x09,1);

			int cnt;
			byte bbyte;
			// The length goes out as one byte, so nCount must not exceed 255; e.g. 300 becomes 44
			// and only 44 bytes are sent.
			byte bCount = (byte) nCount;
			int i = 0;
            byte bLen;

			// With bProc 0 the frame is the length byte followed by the payload. With bProc 1 it
			// is nCount+3, remote address, local address, 0x49 and then the payload, e.g. 5 data
			// bytes give a length byte of 8.
			if(bProc == 0)
    			cfutil.RW_Buf(bCount, out bbyte);
            else
            if(bProc == 1)
            {
                bLen = (byte)(nCount + 3);
				cfutil.RW_Buf(bLen, out bbyte);
				cfutil.RW_Buf((byte) cConnParam.RemoteAddr, out bbyte);
				cfutil.RW_Buf((byte) cConnParam.LocalAddr, out bbyte);
				cfutil.RW_Buf(0x49, out bbyte);
            }
			for(i =0;i<bCount;i++)
			{
				cfutil.RW_Buf(pBuff[i], out bbyte);
			}			
			// Starts the transmit, then polls the flag every 10 ms for up to 200 ms.
			cfutil.Set_Par(0,144,1);
			cnt = 0;
			do
			{
              Thread.Sleep(10);
	          cnt = cnt + 10;
			} while(cfutil.Get_Flag() == false &&  (cnt < 200));  
			
			if (cfutil.Get_Flag() == false) return -1;

			// bP is set only for the switch back to mode 112 and then cleared.
			cfutil.bP = 1;
			cfutil.Set_Par(0,112,1);
			cfutil.bP = 0;
			{
			byte[] bb = new byte[1];
			bb[0] = bCount;
			CLog.WriteLineHexByCan(cConnParam.sConnPrivate(), bb, 1);
			CLog.WriteLineHexByCan(cConnParam.sConnPrivate(), pBuff, nCount);
			}
			return 0;

		}

		/// <summary>
		/// Framing as in WriteString with bProc 0, without the wake-up check or logging, and with a
		/// shorter poll of 5 ms steps up to 100 ms; WakeUp uses it to send its short frame.
		/// </summary>
		private int WriteStringSM(byte[] pBuff, int nCount)
		{
			cfutil.Set_Par(0,0x30,1);
			cfutil.Set_Par(0x1F,0x00,1);
			cfutil.Set_Par(0x0D,0x09,1);

			int cnt;
			byte bbyte;
			byte bCount = (byte) nCount;
			int i = 0;

				cfutil.RW_Buf(bCount, out bbyte);
			for(i =0;i<bCount;i++)
			{
				cfutil.RW_Buf(pBuff[i], out bbyte);
			}			
			cfutil.Set_Par(0,144,1);
			cnt = 0;
			do
			{
              Thread.Sleep(5);
	          cnt = cnt + 5;
			} while(cfutil.Get_Flag() == false &&  (cnt < 100));  
			
			if (cfutil.Get_Flag() == false) return -1;

			cfutil.bP = 1;
			cfutil.Set_Par(0,112,1);
			cfutil.bP = 0;
			return 0;

		}


        // Обертка, которая возвращает 0 - прибор работает или -1 - прибор спит
		public int WakeUp()
		{
			// Makes up to four attempts. Before attempts 2, 3 and 4 the transmitter is held for
			// 5000, 4000 and 5000 ms. Each attempt sends a wake frame and listens for about one
			// second.
			int Res = -1;
			int iCnt = 0;
			int[] iTimeout = {5000, 4000, 5000};
			do
			{
				if(iCnt > 0)
					SetTransmit(iTimeout[iCnt-1]);
				byte[] bbyte;
				byte[] bdata;
				int TickPrev, TickCurr;
				int SavedProc;

				// Three-byte wake frame holding the module's remote address; LastQuery is stamped
				// here so WriteString does not call WakeUp again for two minutes.
				bbyte = new byte[3] {(byte)cConnParam.RemoteAddr, 0xFF, 0x90 };
                LastQuery = DateTime.Now;
                WriteStringSM(bbyte, 3);
				
                TickPrev = Environment.TickCount;
                do
                {
                    // The reply is read with bProc forced to 0, so it keeps its 4 header bytes;
                    // the saved value is restored after each call so the caller's framing is
                    // unchanged.
                    SavedProc = bProc;
                    bProc = 0;
                    Res = Radio_Receive(out bdata);
                    bProc = SavedProc;
				    TickCurr = Environment.TickCount;
                }
                while (TickCurr - TickPrev < 1000 && Res < 0);
                // Res is the length from Radio_Receive, so any received packet counts as awake.
                iCnt++;
			} while(iCnt < 4 && Res < 0);
            // прибор неактивен
            	if(Res > 0) return 0;
            	else 
                    return -1;
        }


			/// <summary>
			/// Reads one reply, which may span several packets, into RBuff and returns the length
			/// byte of the last packet, or -1 if no flag comes within 200 ms or the packet is
			/// malformed. Packets from other senders are read out and skipped, and the loop keeps
			/// waiting for a packet from RemoteAddr.
			/// </summary>
			public int Radio_Receive(out byte[] RBuff)
			{
				int i = 0;
				int iPacket = 0;

				{
				byte[] bnum = new byte[4];
				int icode = 0;
				int itot = 0;
				int iLen = 0;
				int offset = 0;
				bool bBad = false;

				RBuff = null;

				int cnt = 0;

				do
				{
				cnt = 0;
				CLog.WriteLogByCan(cConnParam.sConnPrivate(),"Проверка наличия байт");
                int iTicks = 0;
				while(cfutil.Get_Flag() == false && (iTicks < 200))
				{
				 Thread.Sleep(10);
				 iTicks = iTicks + 10;
				}
				if(cfutil.Get_Flag() == false)
				{
					RBuff = null;
					CLog.WriteLogByCan( cConnParam.sConnPrivate(),"Нету байт. Последний пакет: " + iPacket);
					return -1;
				}
				CLog.WriteLogByCan(cConnParam.sConnPrivate(),"Получен флаг готовности");
				// Switches the module from receive into read-out before the header bytes are
				// fetched.
				cfutil.Set_Par(0,0x30,0);
				cfutil.Set_Par(0x1F,0x40,1);

				// The header is length, an unused byte, sender address and identifier; the length
				// counts the bytes after itself, which is why the payload is length minus 3.
				cfutil.RW_Buf(0,out bnum[0]);
				CLog.WriteByteHexByCan(cConnParam.sConnPrivate(), bnum[0]);
				cfutil.RW_Buf(0,out bnum[1]);
				CLog.WriteByteHexByCan(cConnParam.sConnPrivate(), bnum[1]);
				cfutil.RW_Buf(0,out bnum[2]);
				CLog.WriteByteHexByCan(cConnParam.sConnPrivate(), bnum[2]);

                // A packet from another address is read out of the module and dropped, and the next
                // one is waited for. An address of 0 accepts any sender.
                if (cConnParam.RemoteAddr != 0 && bnum[2] != cConnParam.RemoteAddr)
                {
                    // cnt = 1 keeps the outer loop running. The rest of the foreign packet is
                    // drained so the next header starts clean.
                    cnt = 1;
                    for (i = 0; i < bnum[0] - 2; i++)
                        cfutil.RW_Buf(0, out bnum[3]);
                }
                else
                {
					cfutil.RW_Buf(0,out bnum[3]);
					CLog.WriteByteHexByCan(cConnParam.sConnPrivate(), bnum[3]);
                    
					// The identifier holds a code in bits 7-6, the packet number in bits 5-3 and
					// the packet total in bits 2-0. E.g. 0x4A gives code 1, packet 1 and total 2.
					icode = (bnum[3] & 0xC0)>> 6;
 
					itot = (bnum[3] & 0x07);
					iPacket = (bnum[3] & 0x38) >> 3;

					CLog.WriteLogByCan(cConnParam.sConnPrivate(),"Есть байты. Длина: " + bnum[0] + "; всего пакетов: " + itot +
												"; текущий пакет: " + iPacket + "; идентификатор: " + bnum[3]);

                    // A length below 3 cannot hold the header, so the packet is marked bad and the
                    // call returns -1 after the module is reset.
                    if (bnum[0] < 3)
                    {
                        bBad = true;
                    }
                    else if (icode == 1 && itot > 1) {
                        if (bProc==1)
                        {
                            if (iPacket == 1)
                            {
                                // The array for the whole reply is sized from the first packet.
                                // E.g. length 62 with total 2 gives 59 + 59 = 118 bytes; later
                                // packets reuse it.
                                iLen = bnum[0] - 3 + (itot - 1) * 59;
                                RBuff = new byte[iLen];
                            }
                        }
                        else
                        {
                            // With bProc 0 the size is length + (total-1)*56, e.g. 62 with total 2
                            // gives 118.
                            iLen = bnum[0] + (itot-1) *56;
                            if (iPacket == 1)
                                RBuff = new byte[iLen];
                        }
                    }
                    else
					{
						// Single-packet reply: with bProc 0 the 4 header bytes are kept at the
						// front and the payload follows at offset 4, so length 10 gives 11 bytes.
						// With bProc 1 only the payload is kept.
						if(bProc == 0)
							offset = 4;
						else offset = 0;

						if(bProc == 1)
							RBuff = new byte[bnum[0]-3];
						else
						{
							RBuff = new byte[bnum[0] + 1];
							RBuff[0] = bnum[0];
							RBuff[1] = bnum[1];
							RBuff[2] = bnum[2];
							RBuff[3] = bnum[3];
						}
                        }
					CLog.WriteLogByCan(cConnParam.sConnPrivate(),"Получение байт");
					// Every payload byte is read out of the module even when it does not fit, so
					// the module is emptied. A byte with no room marks the packet bad.
					for(i=0;i<bnum[0] - 3;i++)
					{
						byte bData;
						cfutil.RW_Buf(0,out bData);
						CLog.WriteByteHexByCan(cConnParam.sConnPrivate(), bData);
						if (RBuff != null && offset + i < RBuff.Length)
							RBuff[offset + i] = bData;
						else
							bBad = true;
					}
					CLog.WriteLogByCan(cConnParam.sConnPrivate(),"Байты получили");
					// offset moves past this packet's payload, so the next packet of a
					// multi-packet reply is written after it in RBuff.
					offset = offset + i;
                }

					// The module is returned to receive mode after every packet, including a bad
					// one or one from another address, before any return.
					cfutil.Set_Par(0x0D,0x09,0);
                    Thread.Sleep(10);
                    CLog.WriteLogByCan(cConnParam.sConnPrivate(),"Переводим в режим приема ");
					cftdi.CyclePort();
					cfutil.Set_Par(0,112,1);
					Thread.Sleep(5);
					if (bBad)
					{
						RBuff = null;
						CLog.WriteLogByCan(cConnParam.sConnPrivate(),"Неверная длина пакета: " + bnum[0]);
						return -1;
					}
				} while((icode != 0 && iPacket < itot) || cnt == 1);
				// Returns the length byte of the last packet read, not the size of RBuff.
				return bnum[0];
				}

			}


	public override void PurgeIn()
	{   // очистка буфера входных данных
		// Only the local queue is cleared; data still held in the radio module is not touched.
		InBuffer.reset();
 	}

	public override int InQueueCount()
	{   // количество байт во входном буфере
		return InBuffer.count;
 	}
	}
}
