/*
 * Reads a metering device over framed requests. It names the nodes of the parameter tree, lists
 * tree branches, and reads the serial number, archives, current values and the timer-branch items.
 * GetParamNameAndAttribs labels each node by its level and by the codes of the node and its
 * ancestors, and uses GetArhValuesByCh for per-channel quantities. Archive reads share the DArrays
 * field: RedrawDateArray fills its DateVal list with record dates, its SyncByte is compared with
 * each new response, and RedrawArray pairs every archive record with the date at the same
 * position. Read values are added to pQuery.CData.
 */
using System;
using WelviDex.TreeLogic;
using System.Windows.Forms;
namespace WelviDex.TallaRen
{
	/// <summary>
	/// Базовый класс включает в себя порядок запросов к прибору,
	/// список параметров и структуру дерева параметров.
	/// Для каждого нового прибора можно создать индивидуальный класс.
	/// </summary>
	internal class PriborKarat2001 : KaratCommon 
	{
		/// <summary>
		/// Cached date query shared by archive reads. Its DateVal list holds record dates in the
		/// order RedrawDateArray walks them, and SyncByte holds the Response[11] value seen when
		/// those dates were read. It stays null until the first archive read clones a query into
		/// it.
		/// </summary>
		protected PriborQuery DArrays;

		public PriborKarat2001() {
		}
		// проверка списка параметров: текущие, архивы, время
		protected override string GetParamNameAndAttribs(ref TreeData pData, ref int cType) {
			cType = 0;
			string ParamName = "";
			switch (pData.Level) {
				case 1: //Архивы, текущие значения, интегратор, пользовательские данные, время
					switch (pData.ParamCode) {
						case 1: ParamName = "Пользовательские данные"; break;
						case 17:ParamName = "Таймер"; break;
					}
					cType = 0;
					break;
				case 2:
					switch(pData.PParent.ParamCode) {
						case 1:
							switch(pData.ParamCode) {	
								case 9: ParamName = "Текущие данные";break;
								// Hourly nodes get a TimeOutParam of 1*60*60*1000 = 3,600,000.
								// Daily and monthly nodes get 24*60*60*1000 = 86,400,000.
								case 26: ParamName = "Почасовой архив"; pData.TimeOutParam = 1 * 60 * 60 * 1000; break;
								case 27: ParamName = "Посуточный архив";pData.TimeOutParam = 24*60*60*1000;break;
								case 28: ParamName = "Помесячный архив"; pData.TimeOutParam = 24*60*60*1000;break;
								case 25: ParamName = "Помесячный интегратор";pData.TimeOutParam = 24*60*60*1000;break;
								case 90: ParamName = "Почасовой аварийный архив";pData.TimeOutParam = 1 * 60 * 60 * 1000; break;
								case 91: ParamName = "Посуточный аварийный архив";pData.TimeOutParam = 24*60*60*1000; break;
								default: ParamName =  "";break;
							}
							cType = 0;
							break; 
						case 17:
							switch(pData.ParamCode) {
								// Each timer item gets the hourly TimeOutParam. The date,
								// configuration time and version items get VarType 7, and the
								// state gets VarType 3. Codes 41, 57 and 15 equal the last request
								// byte sent by GetVersionPO (0x29), GetDateConfig (0x39) and
								// GetPriborState (0x0F).
								case 9: ParamName = "Астрономическое дата и время"; pData.VarType = 7;pData.TimeOutParam = 1 * 60 * 60 * 1000; break;
								case 57:ParamName = "Дата и время изменения конфигурации прибора";pData.VarType = 7;pData.TimeOutParam = 1 * 60 * 60 * 1000; break;
								case 41:ParamName = "Версия ПО прибора";  pData.VarType = 7;pData.TimeOutParam = 1 * 60 * 60 * 1000; break;
								case 15:ParamName = "Состояние прибора";pData.VarType = 3;pData.TimeOutParam = 1 * 60 * 60 * 1000;break;
								default: ParamName =  "";break;
							}
							break;
					}
					break;
				case 3:
					switch (pData.PParent.PParent.ParamCode) {//Минимум 2 параметра в ветви Архивов
						case 1:
							switch (pData.PParent.ParamCode) {
								case 25:
								case 26:
								case 27:	
								case 28: 
									ParamName =  GetArhValuesByCh((byte)pData.ParamCode, pData);
									// cType is still 0 at this point, so the value node takes its
									// archive parent's timeout, for example 3,600,000 under the
									// hourly archive.
									if (cType != -1) pData.TimeOutParam = pData.PParent.TimeOutParam;
									cType = 0;
									break;
								case 9:    //Текущие
									// Current-value nodes get only the name, unit and VarType 4
									// from GetArhValuesByCh; no timeout is set for them.
									ParamName =  GetArhValuesByCh((byte)pData.ParamCode, pData);
									break;
								case 90:
								case 91:
									ParamName =  GetArhValuesByCh((byte)pData.ParamCode, pData);
									// GetArhValuesByCh has just set VarType to 4, so VarType 8
									// must be assigned after that call for emergency values to
									// keep it.
									cType = 3; 
									if (pData != null) { 
										pData.VarType = 8; 
									} 
									break;   //Аварийные
							}
							break;
					}
					break;
			}
			return ParamName;
		}
		
		/// <summary>
		/// The low nibble of IndParam picks the quantity and its unit, and the high nibble plus one
		/// is the channel number in the name. For example, 0x23 has low nibble 3, giving
		/// temperature in "град С" on channel (0x23 &gt;&gt; 4) + 1 = 3. Code 13 has no channel
		/// suffix. Unknown nibbles give an empty name and leave Unit untouched. VarType is set to 4
		/// for every code.
		/// </summary>
		private string GetArhValuesByCh(byte IndParam, TreeData tree_data_ptr) {	
			string ParamName = "";
			switch(IndParam & 0x0F) {
				case 0: 
					if (tree_data_ptr != null) tree_data_ptr.Unit = "Гкал";
					ParamName = "Количество теплоты - канал " + ((IndParam >> 4) + 1).ToString(); 
					break; //0
				case 1: 
					if (tree_data_ptr != null) tree_data_ptr.Unit = "т";
					ParamName = "Масса - канал " + ((IndParam >> 4) + 1).ToString();
					break;
				case 2: 
					if (tree_data_ptr != null) tree_data_ptr.Unit = "кг/см2";
					ParamName = "Давление - канал " + ((IndParam >> 4) + 1).ToString(); 
					break;
				case 3: 
					if (tree_data_ptr != null) tree_data_ptr.Unit = "град С";
					ParamName = "Температура - канал " + ((IndParam >> 4) + 1).ToString(); 
					break;
				case 4: 
					if (tree_data_ptr != null) tree_data_ptr.Unit = "м3";
					ParamName = "Объём - канал " + ((IndParam >> 4) + 1).ToString(); 
					break;
				case 5: 
					if (tree_data_ptr != null) tree_data_ptr.Unit = "м3";
					ParamName = "Объем газа приведенный к нормальным условиям - канал " + ((IndParam >> 4) + 1).ToString(); 
					break;
				case 6: 
					if (tree_data_ptr != null) tree_data_ptr.Unit = "т";
					ParamName = "Масса вод. пара - канал " + ((IndParam >> 4) + 1).ToString(); 
					break;			
				case 7: 
					if (tree_data_ptr != null) tree_data_ptr.Unit = "кВт*ч";
					ParamName = "Количество потреблённой электроэнергии - канал " + ((IndParam >> 4) + 1).ToString(); 
					break;
				case 13:
					if (tree_data_ptr != null) tree_data_ptr.Unit = "час";
					ParamName = "Наработка в часах"; 
					break;
					
				default: ParamName = "";break;
			}
			tree_data_ptr.VarType = 4;
			return ParamName;
		}

		/// <summary>
		/// Asks the device for the children of pData with function 0x48, sending the Level + 3
		/// header bytes built by GetXModemH. It makes up to three attempts, pausing 3 seconds after
		/// a failed transmit. On the third attempt, a failed transmit or a Response[1] other than
		/// 0x0C throws. An earlier attempt ends the loop only when the transmit succeeded and
		/// Response[4] is 0x0C.
		/// </summary>
		protected override bool GetTree(TreeData pData, ref RListData RListD)
		{
			int i, cTryCnt;
			bool Result;
			cTryCnt = 0;
			Result = true;
			
			ProtData Resp = new ProtData(ObjectProp.cModBus);
			byte[] ReqBuff = new byte[pData.Level + 3];
			int nPos = 0;
			pData.GetXModemH(ref ReqBuff, ref nPos);
			int Len =  pData.Level + 3;
			do {
				Device.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(), "Запрос дерева для " + pData.Name);
				Result = GetRequest(0x48, Len, ReqBuff,ref Resp);
				cTryCnt += 1;
				
				if(Resp.Response[1] != 0x0C && cTryCnt > 2) 
					throw new Exception("Ошибка списка ветвей в параметрах прибора");
				
				if(Result == false) {
					if(cTryCnt > 2)
						throw new Exception("Ошибка протокола");
					System.Threading.Thread.Sleep(3000) ;
				}
				if(Resp.Response[4] == 0x0C && Result == true || cTryCnt > 2) break;
			} while ((true));
			// Response[5] is the child count, and each child is a byte pair starting at
			// Response[6]. With a count of 2, DataArr gets Response[6] and [8], and DataArr2 gets
			// Response[7] and [9].
			RListD.DataCount = Resp.Response[5];
			RListD.DataArr = new byte[RListD.DataCount];
			RListD.DataArr2 = new byte[RListD.DataCount];

			for(i = 0; i< RListD.DataCount; i++) {
				RListD.DataArr[i] = Resp.Response[6 + i * 2];
				RListD.DataArr2[i] = Resp.Response[7 + i * 2];
			}
			return true;
		}

		/// <summary>
		/// Builds a frame with a 4-byte header (0, function, length as low then high byte) followed
		/// by ReqBuff. It transmits at most twice and returns whether the last transmit succeeded.
		/// </summary>
		private bool GetRequest(byte Func, int Len, byte[] ReqBuff, ref ProtData ProtRes)
		{
			int i, Result, cTryCount;
			ProtRes = new ProtData(ObjectProp.cModBus);
			ProtRes.Init();
			ProtRes.AddReq(new byte[4]{0, Func, (byte)Len, (byte)(Len >> 8)});
			for (i = 0; i < ReqBuff.Length; i++) {
				ProtRes.AddReq(new byte[1]{ReqBuff[i]});
			}
			cTryCount = 0;
			do {
				Result = cProtocol.Transmit(ProtRes);
				cTryCount++;
			} while(cTryCount < 2 && Result != 0);
			return Result == 0;
		}

		// прочитать серийный номер
		public override int ReadSerial(out string Serial)
		{
			// Sends a fixed request that carries CurAddr. Only a negative Transmit result is
			// retried, for up to three attempts; a positive result ends the loop, and the method
			// then returns -1. A failure to open the device returns -1 at once, without a retry.
			// On success the serial is 8 bytes of Response from index 13.
			ProtData Res = new ProtData(ObjectProp.cModBus);
			int Result = 0;

			int cTryCount = 0;
			Serial = "";
             CurProject.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(), "Чтение серийного номера");
			do
			{
				// The device is opened and closed on every attempt.
				Res.Init();
				if(Device.OpenDevice() != 0) {
					return -1;
				}
				Res.AddReq(new byte[10]{0, 0x4A, 0x06, 0, 0x05, 0x03, CurAddr, 0x41, 0x2F, 0x29});
				Result = cProtocol.Transmit(Res);
				Device.CloseDevice();
               
				cTryCount ++;
                
			} while(Result < 0 && cTryCount <= 2);

			if(Result == 0) {
				Serial = ProtData.BytesToString(Res.Response, 13, 8);
				return 0;
			}
			else {
				return -1;
			}
		}
		// чтение архивных параметров
		public override int GetPrbArhive(ref PriborQuery pQuery)
		{
			return ReadArchParam(pQuery);
		}
		
		/// <summary>
		/// Sends the header 0, 0x4A, 0x06, 0 followed by the first nPos + 2 bytes of the path that
		/// GetXModemH writes into parBArr. It transmits at most twice and opens the device before
		/// each try without closing it here. A failed transmit stores its code in Status. Any
		/// exception while building, sending or parsing returns -1.
		/// </summary>
		public virtual int ReadArchParam(PriborQuery pQuery)
		{
			ProtData pReq = new ProtData(ObjectProp.cModBus);
			int Result = 0;
			int cTryCount = 0;

			try {
				byte[] parBArr = new Byte[10];
				int nPos = 0;				
				pQuery.CurData.GetXModemH(ref parBArr, ref nPos);
				
				pReq.AddReq(new byte[4]{0, 0x4A, 0x06, 0});

				CurProject.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(), "Чтение архива параметра:" + pQuery.CurData.Name);
							
				for (int i = 0; i < nPos+2; i++) { pReq.AddReq(new byte[1]{parBArr[i]}); }
				do {
					if(Device.OpenDevice() != 0) { 
											return -1; 
					}
					Result = cProtocol.Transmit(pReq);
					cTryCount++;
				} while(Result != 0 && cTryCount < 2);
								
				if(Result != 0) {
					Status = Result;
					return -1;
				}
				// For code 14, DArrays must already exist. It is created only by the clone in the
				// else branch, whose node is the archive's date node (code 14).
				if(pQuery.CurData.ParamCode == 14) {
					DArrays.SyncByte = pReq.Response[11];
					Result = RedrawDateArray(pReq);
				} else {
					// The device reports a sync byte at Response[11]. A mismatch means the cached
					// dates are stale, so the dates are read again through a recursive call on a
					// cloned query for the date node.
					if (DArrays == null || DArrays.SyncByte != pReq.Response[11])	{
						DArrays = pQuery.Clone();
						ReadArchParam(DArrays);
					}
					// ProgressPos advances once before and once after parsing, so each archive
					// parameter counts as two steps.
					pQuery.ProgressPos++;
					// Выдача архивных значений
					Result = RedrawArray(pReq, ref pQuery, 11);
					pQuery.ProgressPos++;
				}

			} catch {
				return -1;
			}
			return Result;
		}

		// чтение текущих данных
		public override int GetPrbCurrent(ref PriborQuery pQuery)
		{
			// Nodes under the timer branch (code 17) go to ReadCurrTimer and all others to
			// ReadCurrParam. The callee's result is discarded, and 0 is returned.
			if(pQuery.CurData.PParent.ParamCode == 17) ReadCurrTimer(pQuery);
			else ReadCurrParam(pQuery);

			return 0;
		}
		
		protected virtual int ReadCurrParam(PriborQuery pQuery) {

			Device.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(), "КАРАТ-2001. Чтение текущих данных: " + pQuery.CurData.Name);
			// Only an OpenDevice result of -1 stops here, with a message box; other non-zero
			// results still go on to transmit.
			if(Device.OpenDevice() == -1) {
				MessageBox.Show("Нет связи с прибором - проверьте параметры соединения.", "Сообщение", MessageBoxButtons.OK);
				return -1;
			}
			ProtData pReq = new ProtData(ObjectProp.cModBus);
			int Result = 0;
			int cTryCount = 0;
			byte[] ReqBuff = new byte[10];
			int nPos = 0;
			pQuery.CurData.GetXModemH(ref ReqBuff, ref nPos);
			pReq.AddReq(new byte[4]{0, 0x4A, 0x06, 0});
			for (int i = 0; i <= nPos+1; i++) {
				pReq.AddReq(new byte[1]{ReqBuff[i]});
			}
			// A -2 result is not counted as an attempt, so the transmit repeats until another code
			// arrives. A -5 result sets the count to 10, which ends the loop at once. Other
			// failures allow two attempts, each preceded by a 10 ms pause.
			do {
				System.Threading.Thread.Sleep(10);
				Result = cProtocol.Transmit(pReq);
				if(Result != -2) cTryCount++;
				if (Result == -5) cTryCount = 10;
			} while(Result != 0 && cTryCount < 2);
			
			
			if(Result != 0) {
				Status = Result;
				return -1;
			}
			pQuery.ProgressPos++;
			// The value is the float whose four big-endian bytes follow RespPos 13, that is
			// Response[14..17].
			RedrawArrayDA(pReq, ref pQuery, 13);
			pQuery.ProgressPos++;
			return 0;
		}

		/// <summary>
		/// Codes 9, 41 and 57 all read through GetCurDateTime, which sends the node's own code, and
		/// each advances ProgressPos. Other codes, such as 15, add nothing here.
		/// </summary>
		private void ReadCurrTimer(PriborQuery pQuery)
		{
			if(pQuery.CurData.ParamCode == 9) {
				GetCurDateTime(pQuery);
				pQuery.ProgressPos++;
			}  else if(pQuery.CurData.ParamCode == 41) {
				GetCurDateTime(pQuery);
				pQuery.ProgressPos++;
			}  else if(pQuery.CurData.ParamCode == 57) {
				GetCurDateTime(pQuery);
				pQuery.ProgressPos++;
			}
		}

		/// <summary>
		/// Response[11] is the slot of the newest record and Response[12] the record count, so
		/// records are walked as a ring from oldest to newest: slots Newest+1 to RecCount-1, then 0
		/// to Newest. With RecCount 5 and Newest 2 the order is 3, 4, 0, 1, 2. nCount pairs the
		/// k-th record walked with DArrays.DateVal[k], which RedrawDateArray filled in the same
		/// order. The method returns -1 as soon as the dates run out.
		/// </summary>
		protected int RedrawArray(ProtData pReq, ref PriborQuery pQuery, int RespPos)
		{
			int RecCount = pReq.Response[12];
			int Newest = pReq.Response[11];

			int FrstPnt = Newest + 1;
			int LastPnt = RecCount - 1;
			int rslt = 0;

			
			int Step = 5;
			
			PriborData pd;
			int nCount = 0;
			float Val;
			// Emergency archives (parents 90 and 91) store their values into the node's first two
			// children rather than into the node itself.
			if (pQuery.CurData.PParent.ParamCode != 90 && pQuery.CurData.PParent.ParamCode != 91) {
				pd= pQuery.CData.AddData(pQuery.CurData, 2, pQuery.CurData.DBCode, 4);
				pd.ParamName = pQuery.CurData.Name;
				
				for (int j = 0; j <= 1; j++) {
					for (int i = FrstPnt; i <= LastPnt; i++) {	
						if(DArrays.DateVal.Count <= nCount) return -1;
						
						byte[] b = new byte[4];
						for (int k = 0; k < 4; k++)	{
							// Records are 5 bytes from Response[13], after the count byte, as the
							// dates are; the float is the first 4, stored big-endian, so the bytes
							// are reversed for BitConverter. For example, slot 2 reads
							// Response[23..26].
							b[k] = pReq.Response[i * Step + 1 + 12 + (3 - k)];
						}
						Val = BitConverter.ToSingle(b, 0);
						pd.CRValue.AddValue(1, 1, (DateTime)DArrays.DateVal[nCount], DateTime.Now, Val, pQuery);
						nCount++; 
					}
					FrstPnt = 0;
					LastPnt = Newest;
				}
			
			} else {
				// Items[0] receives the 16-bit value of each record and Items[1] its flag byte.
				WelviDex.TreeLogic.TreeData tmpTD = (TreeData)pQuery.CurData.Items[0];
				PriborData pd1 = pQuery.CData.AddData(tmpTD, 2, tmpTD.DBCode, 4);
				tmpTD = (TreeData)pQuery.CurData.Items[1];
				PriborData pd2 = pQuery.CData.AddData(tmpTD, 2, tmpTD.DBCode, 4);
				
				for (int j = 0; j <= 1; j++) {
					for (int i = FrstPnt; i <= LastPnt; i++) {	
						if(DArrays.DateVal.Count <= nCount) return -1;
												
						byte Flag;
						float fval;
						// Emergency records are 3 bytes each from Response[13]: the value's high
						// byte, its low byte, then the flag. For bytes 1 and 44 the value is (1 *
						// 256 + 44) / 60 = 5.
						Flag = pReq.Response[i * 3 + 3 + 12];
						fval = pReq.Response[i * 3 + 1 + 12];
						fval = fval * 256;
						fval = fval + pReq.Response[i * 3 + 2 + 12];
						fval = fval / 60; 					
						
	                    DateTime RecDate;
						RecDate = (DateTime) DArrays.DateVal[nCount];
						pd1.CRValue.AddValue(1, 1, RecDate, DateTime.Now, fval, pd1.CurData.CurAddQuery);
						
						pd2.CRValue.AddValue(1, 1, RecDate, DateTime.Now, Flag, pd2.CurData.CurAddQuery);
						
						nCount++;
					}
					FrstPnt = 0;
					LastPnt = Newest;
				}
			}
			return rslt;
		}

		/// <summary>
		/// Adds one current-value entry straight to CData.Items instead of going through AddData.
		/// Its value is a float read big-endian from Response[RespPos + 1 .. RespPos + 4], stamped
		/// with the current time.
		/// </summary>
		protected void RedrawArrayDA(ProtData pReq, ref PriborQuery pQuery, int RespPos)
		{
			PriborData pd = new PriborData();
			pd.CurData = pQuery.CurData;
			pd.DataType  = ePrbBlockType.pbtCurrParam;
			pd.VarType  = 4;
			pd.ParamName = pQuery.CurData.Name;
			pd.DBCode = pQuery.CurData.DBCode;
			pQuery.CData.Items.Add(pd);

			byte[] b = new byte[4];
			for (int k = 0; k < 4; k++) {
				b[k] = pReq.Response[RespPos + 1 + (3 - k)];
			}
			DateTime cDt;			
			float tmpFloat = BitConverter.ToSingle(b, 0);
			cDt = DateTime.Now;
			pd.CRValue.AddValue(1, 1, cDt, DateTime.Now, tmpFloat, pQuery);
		}

		/// <summary>
		/// Walks the same ring order as RedrawArray over 5-byte records from Response[13]. Each
		/// record holds year minus 2000, month, day, hour and minute. Each date is appended to
		/// DArrays.DateVal, which is not cleared first.
		/// </summary>
		protected int RedrawDateArray(ProtData pReq) 
		{	
			int Offset = 12;
			int RecCount = pReq.Response[12];
			int Newest = pReq.Response[11];

			int FrstPnt = Newest + 1;
			int LastPnt = RecCount - 1;

			int Step = 5;
			DateTime cDt;
			for (int j = 0; j <= 1; j++) {
				for (int i = FrstPnt; i <= LastPnt; i++) {
					int nYear, nMonth, nDay, nHour, nMinute;
					nYear = pReq.Response[i * Step + 1 + Offset]; // лет
					nMonth = pReq.Response[i * Step + 2 + Offset]; // месяц
					nDay = pReq.Response[i * Step + 3 + Offset]; // день
					nHour = pReq.Response[i * Step + 4 + Offset]; // час
					nMinute = pReq.Response[i * Step + 5 + Offset]; // мин
					Device.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(), "Пазбор дат: " + nYear + " " + nMonth + " " + nDay + " " + nHour + " " + nMinute);
                    
					nYear += 2000;

					// A minute byte such as 75 becomes 0. Any other invalid field, such as month
					// 13, makes the constructor throw, and the slot gets DateTime.MinValue.
					// Exactly one date is therefore added per record, which keeps RedrawArray's
					// positions aligned.
					if(nMinute < 0 || nMinute > 59) {
						nMinute = 0;
					}
					try {
						cDt = new DateTime(nYear, nMonth, nDay, nHour, nMinute, 0);
					} catch {
						cDt = DateTime.MinValue;
					}
					DArrays.DateVal.Add(cDt);
				}
				FrstPnt = 0;
				LastPnt = Newest;
			}
			return 0;
		}
		
		public override int CheckExProtocol(ProtocolType pNProt)
		{
			// A return of 1 accepts the protocol; ModBus and XModem are the only protocols
			// accepted.
			if (pNProt == ProtocolType.ModBus || pNProt == ProtocolType.XModem) {
				return 1;
			}else {
				return 0;
			}
		}
		
		/// <summary>
		/// Requests the date item named by the node's own code, with selector 0x11 and CurAddr in
		/// the frame. It makes up to three attempts and opens and closes the device around each. A
		/// failed open returns 0, not an error. The reply holds year minus 2000, month, day, hour
		/// and minute in Response[13..17].
		/// </summary>
		public override int GetCurDateTime(PriborQuery pQuery)
		{
			ProtData Res = new ProtData(ObjectProp.cModBus);
			int Result = 0;			
			int cTryCount = 0;
			do
			{
				Res.Init();
				if(Device.OpenDevice() != 0) {
					return 0;
				}
				Res.AddReq(new byte[9]{0, 0x4A, 0x05, 0, 0x04, 0x03, CurAddr, 0x11, (byte)pQuery.CurData.ParamCode});
				Result = cProtocol.Transmit(Res);
				Device.CloseDevice();
				cTryCount ++;

			} while(Result != 0 && cTryCount <= 2);
			
			if (Result != 0) {
				return -1;
			} else {
				int nYear = Res.Response[13] + 2000;
				int nMonth = Res.Response[14];
				int nDay = Res.Response[15];
				int nHour = Res.Response[16];
				int nMinute = Res.Response[17];
				// For the version node (code 41), out-of-range hour and minute bytes become 0, so
				// only its date part must be valid. For other codes, any invalid field returns -1,
				// and no value is added.
				if (pQuery.CurData.ParamCode == 41) {
					if (nHour > 23) nHour = 0;
					if (nMinute > 59) nMinute = 0;
				}
				DateTime tmpD;
				try {
					tmpD = new DateTime(nYear, nMonth, nDay, nHour, nMinute, 0);
				} catch {
					return -1;
				}

				// The parsed date is stored as the value; both of the sample's timestamps are the
				// current time.
				PriborData pd = pQuery.CData.AddData(pQuery.CurData, 2, pQuery.CurData.DBCode, eVarType.veDate);
				pd.ParamName = pQuery.CurData.Name;//"Астрономическое дата и время"
				pd.CRValue.AddValue(1, 1, DateTime.Now, DateTime.Now, tmpD, pQuery);
				return 0;
			}
		}
		
		
		/// <summary>
		/// Reads the version date through ExecMBXModem with item code 0x29 (41), making up to three
		/// attempts; a failed open returns 0. Response[8..11] give year minus 2000, month, day and
		/// hour, and minutes are 0. There is no handler here, so an invalid field throws from the
		/// DateTime constructor.
		/// </summary>
		protected override int GetVersionPO(PriborQuery pQuery)
		{
			ProtData Res = new ProtData(ObjectProp.cModBus);
			int Result = 0;			
			int cTryCount = 0;
			
			do
			{
				Res.Init();
				if(Device.OpenDevice() != 0) {
					return 0;
				}
				Res.AddReq(new byte[4]{0x4A, 0x02, 0x18, 0x29});
				Result = ExecMBXModem(Res);
				Device.CloseDevice();
				cTryCount ++;
				
			} while(Result != 0 && cTryCount <= 2);

			if (Result != 0) {
				return -1;
			}
						
				DateTime tmpD = new DateTime(Res.Response[8] + 2000,
				                     Res.Response[9],
				                     Res.Response[10],
				                     Res.Response[11],
				                     0, 
				                     0);

				PriborData pd = pQuery.CData.AddData(pQuery.CurData, 2, pQuery.CurData.DBCode, eVarType.veDate);
				pd.ParamName = pQuery.CurData.Name;//"Версия ПО прибора";
				pd.CRValue.AddValue(1, 1, DateTime.Now, DateTime.Now, tmpD, pQuery);	
			
			return Result;
		}
		
		/// <summary>
		/// Same exchange as GetVersionPO, with item code 0x39 (57), for the configuration change
		/// date.
		/// </summary>
		protected override int GetDateConfig(PriborQuery pQuery)
		{
			ProtData Res = new ProtData(ObjectProp.cModBus);
			int Result = 0;			
			int cTryCount = 0;
			
			do
			{
				Res.Init();
				if(Device.OpenDevice() != 0) {
					return 0;
				}
				Res.AddReq(new byte[4]{0x4A, 0x02, 0x18, 0x39});
				Result = ExecMBXModem(Res);
				Device.CloseDevice();
				cTryCount ++;
				
			} while(Result != 0 && cTryCount <= 2);

			if (Result != 0) {
				return -1;
			}
						
			DateTime tmpD = new DateTime(Res.Response[8] + 2000,
			                     Res.Response[9],
			                     Res.Response[10],
			                     Res.Response[11],
			                     0, 
			                     0);


			PriborData pd = pQuery.CData.AddData(pQuery.CurData, 2, pQuery.CurData.DBCode, eVarType.veDate);
			pd.ParamName = pQuery.CurData.Name;//Дата и время изменения конфигурации прибора
			pd.CRValue.AddValue(1, 1, DateTime.Now, DateTime.Now, tmpD, pQuery);

			return Result;
		}
		
		/// <summary>
		/// Same exchange, with item code 0x0F (15). The byte at Response[8] is stored as a
		/// boolean-typed value stamped with the current time.
		/// </summary>
		protected override int GetPriborState(PriborQuery pQuery)
		{
			ProtData Res = new ProtData(ObjectProp.cModBus);
			int Result = 0;
			int cTryCount = 0;

			do
			{
				Res.Init();
				if(Device.OpenDevice() != 0) {
					return 0;
				}
				Res.AddReq(new byte[4]{0x4A, 0x02, 0x18, 0x0F});
				Result = ExecMBXModem(Res);
				Device.CloseDevice();
				cTryCount ++;

			} while(Result != 0 && cTryCount <= 2);

			if (Result != 0) {
				return -1;
			}
						
			int State = Res.Response[8];
			PriborData pd = pQuery.CData.AddData(pQuery.CurData, 2, pQuery.CurData.DBCode, eVarType.veBool);
			pd.ParamName = pQuery.CurData.Name;//Состояние прибора
			pd.CRValue.AddValue(1, 1, DateTime.Now, DateTime.Now, State, pQuery);
			
			return Result;
		}


	}
}
