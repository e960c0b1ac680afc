/*
 * Reads one metering device over a byte-level request protocol. GetParamNameAndAttribs names the
 * nodes of the parameter tree and sets their attributes, and GetTree asks the device for the child
 * list of a node. For archive and current reads, a ProtData request is built from a header plus
 * the node path that GetXModemH_KaratM produces. The device is then opened and cProtocol.Transmit
 * is called, with up to two attempts. The reply goes to RedrawArray for archives or RedrawArrayDA
 * for current values. Both parsers walk the reply from an offset the caller gives and attach
 * timestamped PriborData values under pQuery.CData. GetPrbCurrent sends nodes under parent code 24
 * to the timer readers instead.
 */
using System;
using System.Threading;

namespace WelviDex.TallaRen
{
	// прибор по каналу КАРАТ-М
	class PriborKaratM : KaratCommon
	{
		/// <summary>
		/// Returns the display name of a tree node, chosen by its Level and by the ParamCode of the
		/// node, its parent or its grandparent. It also sets TimeOutParam, VarType and TechType on
		/// the node. Unknown codes give an empty name. cType comes back 0, except for alarm archive
		/// channels, which get 2.
		/// </summary>
		protected override string GetParamNameAndAttribs (ref WelviDex.TreeLogic.TreeData pData, ref int cType)
		{
			cType = 0;
            string pName = "";

			switch (pData.Level)
			{
				case 1:
					switch (pData.ParamCode)
					{
					case 8:
						pName = "Оперативные данные";
						break;
                    // Level 1 subsystem codes are spaced 16 apart (200, 216, 232, 248), and the
                    // same four codes are matched again as parents at level 2 and grandparents at
                    // level 3.
                    case 200:
                        pName = "1-я  Подсистема";
                        break;
                    case 216:
                        pName = "2-я  Подсистема";
                        break;
                    case 232:
                        pName = "3-я  Подсистема";
                        break;
                    case 248:
                        pName = "4-я  Подсистема";
                        break;
					case 24:
                        pName = "Таймер";
						break;
					}

					cType = 0;

					break;
				case 2:
					switch (pData.PParent.ParamCode)
					{ // Параметры прибора
						
						case 8: // Оперативные данные 
						switch (pData.ParamCode)
						{
							case 9: // Текущие данные 
								pName = "Текущие данные";
							break;
							case 26: // Оперативный архив 
								pName = "Оперативный архив";
                                // 3600000 is the one-hour timeout used throughout this method; the
                                // daily, monthly and integrator archives below get 86400000,
                                // twenty-four times as long.
                                pData.TimeOutParam = 3600000;

							break;
						}                       
						break;
 
						case 200://Данные из 1-й подсистемы 
						case 216://Данные из 2-й подсистемы 
						case 232://Данные из 3-й подсистемы 
						case 248://Данные из 4-й подсистемы 				
						switch (pData.ParamCode)
						{
							case 9: // Текущие данные 
								pName = "Текущие данные";
							    break;
							case 26: // Почасовой 
								pName = "Почасовой архив";
                                pData.TimeOutParam = 3600000;

							    break;
							case 27: // Посуточный 
								pName = "Посуточный архив";
                                pData.TimeOutParam = 86400000;

							    break;
							case 28: // Помесячный 
								pName = "Помесячный архив";
                                pData.TimeOutParam = 86400000;

							    break;
                            case 25: // Помесячный интегратор
								pName = "Помесячный интегратор";
                                pData.TimeOutParam = 86400000;

							    break;
                            case 90: //Почасовый аварийный архив
                                pName = "Почасовой аварийный архив";
                                pData.TimeOutParam = 3600000;
                                
                                break;
                            case 91: //Посуточный аварийный архив
                                pName = "Посуточный аварийный архив";
                                pData.TimeOutParam = 86400000;
                                
                                break;
							default: 
								pName = "";
						    break;
						}

						// Every child of a subsystem branch gets TechType 1, including codes that
						// fall to default with an empty name.
						pData.TechType = 1;
						cType = 0;
						break;
                        // Children of branch 24 hold clock and device information. GetPrbCurrent
                        // sends any node under this parent to ReadCurrTimer, which switches on the
                        // same four codes: 9, 57, 41 and 15.
                        case 24:
						switch (pData.ParamCode)
						{
							case 9: 
								pName = "Астрономическое дата и время";
                                pData.VarType = 7;
                                pData.TimeOutParam = 3600000; // 1 час

							    break;
							case 57: // Дата и время изменения конфигурации прибора 
								pName = "Дата и время изменения конфигурации прибора";
                                pData.VarType = 7;
                                pData.TimeOutParam = 3600000; // 1 час

							    break;
							case 41: // Версия ПО 
								pName = "Версия ПО прибора";
                                pData.VarType = 7;
                                pData.TimeOutParam = 3600000; // 1 час

							    break;
							case 15: // Состояние прибора 
								pName = "Состояние прибора";
                                pData.VarType = 3; // байт
                                pData.TimeOutParam = 3600000; // 1 час
							    break;
                            default: 
								pName = "";
						    break;
						}
                        break;					
					}
					break;

				case 3: // Конкретный список - каналы
					// At level 3 the grandparent picks the branch, and for subsystems the parent
					// picks the archive kind. The node's own ParamCode is the channel code that
					// GetArhValuesByCh decodes.
					switch (pData.PParent.PParent.ParamCode)
					{ // Параметры прибора
						
						case 8: // Оперативные данные 
						switch (pData.ParamCode)
						{
							case 9: // Текущие данные 
							case 26: // Оперативный архив 
                                pName = GetArhValuesByCh((byte)pData.ParamCode, ref pData);
                                // Archive channels take the timeout of the archive node above
                                // them, so a channel under the hourly archive inherits 3600000.
                                if (cType != -1) pData.TimeOutParam = pData.PParent.TimeOutParam;
                                cType = 0;
							break;

						}                       
						break;
						case 200://Данные из 1-й подсистемы 
						case 216://Данные из 2-й подсистемы 
						case 232://Данные из 3-й подсистемы 
						case 248://Данные из 4-й подсистемы 				
						switch (pData.PParent.ParamCode)
						{
								case 25: // Помесячный интегратор
                                case 26: // Почасовой 
								case 27: // Посуточный 
								case 28: // Помесячный 
                                    pName = GetArhValuesByCh((byte)pData.ParamCode, ref pData);
                                    if (cType != -1) pData.TimeOutParam = pData.PParent.TimeOutParam;
                                    cType = 0;
                                break;

                                // Current-data channels keep whatever timeout they already had,
                                // because none is copied from the parent here.
                                case 9: // Текущие данные 
                                    pName = GetArhValuesByCh((byte)pData.ParamCode, ref pData);
                                    break;

                                case 90://Почасовый аварийный архив 
                                case 91://Посуточный аварийный архив 
                                    pName = GetArhValuesByCh((byte)pData.ParamCode, ref pData);
                                    // Alarm archive channels get cType 2 (three children) and
                                    // VarType 8. RedrawArray later gives each of them three
                                    // sub-values taken from its first three child nodes.
                                    cType = 2;
                                    if (pData != null)
                                    {
                                        pData.VarType = 8;
                                    }

                                    break;
						}
						break;
						
					}
					break;
			}

			return pName;

		}
		
		// имя и единицы измерения параметра по коду канала
		private string GetArhValuesByCh (byte IndParam, ref WelviDex.TreeLogic.TreeData tree_data_ptr )
		{
			string pName = "";
	
			// The low nibble selects the quantity and unit, and the high nibble is the zero-based
			// channel. For 0x23, low nibble 3 gives temperature in "град С", and 0x23 >> 4 = 2,
			// plus 1, gives channel 3. Code 13 names running hours with no channel suffix. Low
			// nibbles 8 to 12, 14 and 15 leave the name empty and the unit unchanged.
			switch ((IndParam) & 0x0f)    
			{	
		    case 0:   
				if (tree_data_ptr != null) tree_data_ptr.Unit = "Гкал";
				
		        pName = "Количество теплоты - канал " + ((IndParam >> 4) + 1);        
		        break;
		    case 1:               
				if (tree_data_ptr != null) tree_data_ptr.Unit = "т";
		        pName = "Масса - канал " + ((IndParam >> 4) + 1);    
		        break;
		    case 2:  
				if (tree_data_ptr != null) tree_data_ptr.Unit = "кг/см2";
		        pName = "Давление - канал " + ((IndParam >> 4) + 1);      
		        break;    
		    case 3:
				if (tree_data_ptr != null) tree_data_ptr.Unit = "град С";
		        pName = "Температура - канал " + ((IndParam >> 4) + 1);  
		        break;
		    case 4:
				if (tree_data_ptr != null) tree_data_ptr.Unit = "м3";
		        pName = "Объём - канал " + ((IndParam >> 4) + 1);         
		        break;
		    case 5:   
				if (tree_data_ptr != null) tree_data_ptr.Unit = "м3";
		        pName = "Объем газа приведенный к нормальным условиям - канал " + ((IndParam >> 4) + 1);  
		        break;
		    case 6:  
				if (tree_data_ptr != null) tree_data_ptr.Unit = "т";
		        pName = "Масса вод. пара - канал " + ((IndParam >> 4) + 1);     
		        break;     
		    case 7:
				if (tree_data_ptr != null) tree_data_ptr.Unit = "кВт*ч";
		       pName = "Количество потреблённой электроэнергии - канал " + ((IndParam >> 4) + 1); 
		       break;

			case 13:
				if (tree_data_ptr != null) tree_data_ptr.Unit = "час";
				pName = "Наработка в часах";
				break;
		    default: 
                pName = "";
		        break;
			  }

            // These two are set for every code, matched or not. The alarm-archive branch of
            // GetParamNameAndAttribs overwrites VarType with 8 after this call returns, so that
            // order matters.
            tree_data_ptr.NodeType = 5; // вектор
            tree_data_ptr.VarType = 4; // Вещественный
            
		    return pName;
			  
		}
		
		/// <summary>
		/// Asks the device for the child list of a node. The request is function 0x48 with the node
		/// path from GetXModemH, sent up to three times, with a three-second pause after a failed
		/// send. The reply holds the child count at byte 5, then one pair of bytes per child, which
		/// are stored into DataArr and DataArr2.
		/// </summary>
		protected override bool GetTree ( WelviDex.TreeLogic.TreeData pData, ref RListData RListD)
		{
			int i;
			int Ind = 0;
			bool fAnsw = true;
			ProtData pProtRes = new ProtData(3);

			Ind = 0;
			fAnsw = true;
			// The path buffer is Level + 3 bytes, and the same length goes into the request
			// header, so GetXModemH must fit within it.
			byte[] Req1 = new byte[pData.Level + 3];
			int nPos = 0;
			pData.GetXModemH(ref Req1, ref nPos);

            int Len = pData.Level + 3;

            // несколько раз пытаемся получить ответ 
            do
            {
                
                Device.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(), "Запрос дерева для " + pData.Name);
                fAnsw = GetRequest(0x48, Len, Req1, ref pProtRes);
				Ind++;
                // On the third attempt, a byte 1 other than 0x0c aborts the tree build with an
                // exception; earlier attempts just continue.
                if (pProtRes.Response[1] != 0x0c)
                {
                    if (Ind > 2)
                    {
                        throw new Exception("Ошибка списка ветвей в параметрах прибора");
                    }
                }

                // если неправильный ответ задержка в 3 сек. и еще раз построить 
				if (! fAnsw)
				{
					if (Ind > 2)
					{
						throw new Exception("Ошибка протокола");
					}
					else
					{
						Thread.Sleep(3000);
					}
				}

                // A byte 4 of 0x0c ends the loop with this reply. Otherwise the next attempt runs,
                // and after the third attempt the last reply is parsed as it is.
                if (pProtRes.Response[4] != 0x0c)
                {
                    continue;
                }
                else
                {
                    break;
                }

            } while (Ind <= 2);

			// Child i occupies reply bytes 6 + 2i and 7 + 2i, so a count of 3 uses the pairs 6-7,
			// 8-9 and 10-11.
			RListD.DataCount = pProtRes.Response[5];
			RListD.DataArr = new byte[RListD.DataCount];
			RListD.DataArr2 = new byte[RListD.DataCount];

			for (i = 0; i < RListD.DataCount; i++)
			{
				RListD.DataArr[i] = pProtRes.Response[6 + i * 2]; 
				RListD.DataArr2[i] = pProtRes.Response[7 + i * 2];
			}

			return true;

		}
		
		// формирование запроса с учетом возможных ошибок
		private bool GetRequest ( byte Func, int Len, byte[] ReqBuff, ref ProtData ProtRes)
		{
			// Builds a four-byte header (0x00, the function, then the length as low and high
			// byte), follows it with every byte of ReqBuff, and transmits up to twice until
			// Transmit returns 0. Len 5 gives the header 0x00, Func, 0x05, 0x00. The return value
			// is false only when the device fails to open; the transmit outcome reaches the caller
			// only through the reply in ProtRes.
			int i, Ind;
			int Func_Result;

            // ProtRes is replaced by a fresh object, so after the call the caller's reference
            // points to this request and its reply.
            ProtRes = new ProtData(3);
			ProtRes.Init(); // иницализировать структуру ответ
			ProtRes.AddReq(new byte[]{0x00, Func, (byte)Len, (byte)(Len >> 8)}); // заголовок запроса

            if (Device.OpenDevice() != 0) return false;

			for (i = 0; i < ReqBuff.Length; i++)
			{
				ProtRes.AddReq(new byte[]{ReqBuff[i]}); // запрос
			}
			
			Ind = 0;
			do
			{
				Ind++;

				Func_Result = cProtocol.Transmit(ProtRes);  // запрос по прибору

			}  while ( (Ind < 2 && Func_Result != 0 ));

			return true;
		}
		
		/// <summary>
		/// Archive reads go through the virtual ReadArchParam so that the derived class can send
		/// its own request format.
		/// </summary>
		public override int GetPrbArhive (ref PriborQuery pQuery)
		{
			return ReadArchParam (pQuery);
		}
		
		// чтение архивных параметров
		public virtual int ReadArchParam (PriborQuery pQuery)
		{
			ProtData pReq = new ProtData(3);
			int Ind = 0;
			int Func_Result = 0;
			byte[] DataArr = new byte[10];
			int nPos = 0;
			// GetXModemH_KaratM writes the node path into DataArr and sets nPos, which decides how
			// many path bytes follow the header.
			pQuery.CurData.GetXModemH_KaratM(ref DataArr, ref nPos);

			// запрос по прибору без модема
			pReq.AddReq(new byte[]{0x00, 0x42, 0x0c, 0x00}); // Запрос расчет архива

			// The header just added has the same layout that GetRequest builds: 0x00, function
			// 0x42, then length 0x0c as low and high byte.
			CurProject.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(), "Чтение архива:" + pQuery.CurData.Name);

			// nPos + 2 bytes of the path are copied, so GetXModemH_KaratM must fill at least that
			// many of the 10 bytes in DataArr.
			for (int i = 0; i < nPos + 2; i++)
			{
				pReq.AddReq(new byte[]{DataArr[i]}); 
			}

			// Four zero bytes end the request after the path.
			pReq.AddReq(new byte[]{0,0,0,0}); 

			// ProgressPos moves once before the exchange and once after it; GetProgressMax reports
			// 7 for the whole query.
			pQuery.ProgressPos++;
            pReq.pQuery = pQuery;

            // Each attempt checks OpenDevice first and gives -1 if it fails. At most two transmits
            // are made, and a non-zero result after both also gives -1.
            do
            {
                if (Device.OpenDevice() != 0) return -1;
                // запрос по прибору
                Func_Result = cProtocol.Transmit(pReq);
                
                Ind++;
            } while (Ind < 2 && Func_Result != 0);

			pQuery.ProgressPos++;

			if (Func_Result != 0) return -1;

			// In a native reply the archive record count is at byte 12 and the records start at
			// byte 13.
			RedrawArray (pReq, ref pQuery, 12);
	
			return 0; // правильное чтение
		}
		
		// получить текущие показния
		public override int GetPrbCurrent (ref PriborQuery pQuery)
		{
			// получим астрономическое время
            if (pQuery.CurData.PParent.ParamCode != 24) ReadCurrParam (pQuery);
			else ReadCurrTimer (pQuery);

			// Nothing from the reads is passed back, so callers see 0 whether or not the device
			// answered.
			return 0;
		}
		
		// чтения текущих значений
		public virtual void ReadCurrParam (PriborQuery pQuery)
		{
			
			// Sends the same request as ReadArchParam but without progress updates. On a failed
			// open or transmit it returns without adding any values.
			ProtData pReq = new ProtData(3);
			int Ind;
			int Func_Result = 0;
			byte[] DataArr = new byte[10];
			int nPos = 0;
			pQuery.CurData.GetXModemH_KaratM(ref DataArr, ref nPos);


			// запрос по прибору без модема
			pReq.AddReq(new byte[]{0x00, 0x42, 0x0c, 0x00}); // Запрос расчет архива

			for (int i = 0; i < nPos + 2; i++)
			{
				pReq.AddReq(new byte[]{DataArr[i]}); 
			}

			pReq.AddReq(new byte[]{0,0,0,0}); 

			// запросы с учетом возможных ошибок и дважной попытки
			Ind = 0;

            do
            {
                if (Device.OpenDevice() != 0) return;
                
                // запрос по прибору
                Func_Result = cProtocol.Transmit(pReq);

                Ind++;

			} while ( Ind < 2 && Func_Result != 0 );

			if (Func_Result != 0) return;

			// In a native reply the value count is at byte 13.
			RedrawArrayDA (pReq, ref pQuery, 13);

			return ;
		}
		
        // читать таймер
        // возвращает результат выполнения операции.
        protected virtual int ReadCurrTimer(PriborQuery pQuery)
        {
            // Dispatches on the codes that GetParamNameAndAttribs names under branch 24, and any
            // other code reads nothing. Apart from the clock read, the base versions return 0
            // without talking to the device.
            switch (pQuery.CurData.ParamCode)
            {
                case 9:
                    GetCurDateTime(pQuery);
                    break;
                case 57:
                    GetDateConfig(pQuery);
                    break;
                case 41:
                    GetVersionPO(pQuery);
                    break;
                case 15:
                    GetPriborState(pQuery);
                    break;
            }

            return 0;
        }

        /// <summary>
        /// Base stub: PriborKaratM_ModBus overrides this one and the two below with real device
        /// reads.
        /// </summary>
        protected virtual int GetDateConfig(PriborQuery pQuery)
        {
            // ошибка не обрабатывается. 
            return 0;
        }

        protected virtual int GetVersionPO(PriborQuery pQuery)
        {
            // ошибка не обрабатывается. 
            return 0;

        }

        protected virtual int GetPriborState(PriborQuery pQuery)
        {
            // ошибка не обрабатывается. 
            return 0;
        }

		// перерисовка массивов (единицы измерения)
        protected void RedrawArray(ProtData pReq, ref PriborQuery pQuery, int RespPos)
        {
            int t;
            int i;
            int j;
            int k;
            int len;
            PriborQuery iQuery;
            WelviDex.TreeLogic.TreeData tData;
            WelviDex.TreeLogic.TreeData tData2;
            WelviDex.TreeLogic.TreeData tData3;
            PriborData pData;
            PriborData pData2;
            PriborData pData3;
            PriborData pData4;

            // Decodes archive records into pQuery.CData in two passes. The first pass adds one
            // PriborData per child query. Under alarm archives (parent code 90 or 91) it also adds
            // three children from the first three tree nodes below each channel and widens each
            // field from 5 to 7 bytes. The second pass walks NumbArrays records, each made of a
            // time header and then one field per query, all len bytes wide.
            DateTime Moment = DateTime.Now;
            PriborData ParentData = pQuery.CData;

            int NumbArrays = pReq.Response[RespPos];

            // для аварийных архивов необходимо проверять значения типа 

            len = 5;

            for (i = 0; i < pQuery.Items.Count; i++)
            {
                iQuery = (PriborQuery)pQuery.Items[i];

                pData = pQuery.CData.AddData(iQuery.CurData, 2, iQuery.CurData.DBCode, 4);
                pData.ParamName = iQuery.CurData.Name;
                
                // len only becomes 7 inside this loop, so the record width widens only when there
                // is at least one query.
                if ((pQuery.CurData.PParent.ParamCode == 90) || (pQuery.CurData.PParent.ParamCode == 91))
                {
                    len = 7; // +2 байта

                    pData.DataType = 1;

                    // These three children receive, in order, the hour count, the unit byte and
                    // the float value decoded in the second pass.
                    tData = (WelviDex.TreeLogic.TreeData)iQuery.CurData.Items[0]; // значения 0 записи	
                    pData2 = pData.AddData(tData, 2, tData.DBCode, 4);

                    tData2 = (WelviDex.TreeLogic.TreeData)iQuery.CurData.Items[1]; // значения 1 записи
                    pData3 = pData.AddData(tData2, 2, tData2.DBCode, 4);

                    tData3 = (WelviDex.TreeLogic.TreeData)iQuery.CurData.Items[2]; // значения 2 записи
                    pData4 = pData.AddData(tData3, 2, tData3.DBCode, 4);
                }
            }

            // BEGIN: parse response 
            int m = RespPos + 1; // номер текущей позиции

            for (t = 0; t < NumbArrays; t++)
            {
                // Header bytes m to m+4 are the year byte, month, day, hour and an identifier; the
                // year byte is added to 2000.
                int Year = pReq.Response[m + 0];
                int Month = pReq.Response[m + 1];
                int Dat = pReq.Response[m + 2];
                int Hour = pReq.Response[m + 3];
                int Identif = pReq.Response[m + 4];
                

                Year += 2000;

                DateTime t1;

                // An impossible date, such as month 0, makes the DateTime constructor throw. The
                // catch then skips the whole record, header plus one field per query, which is len
                // * (Items.Count + 1) bytes; with 3 queries and len 5 that is 20 bytes.
                try
                {
                    // A TypeArh outside the listed values leaves Moment at the previous record's
                    // time, or at DateTime.Now for the first record.
                    int TypeArh = pQuery.CurData.PParent.TypeArh;

                    // The archive type sets the time stamp: hourly (2, 6 and the operative 1)
                    // keeps the hour, daily (3 and 7) keeps the date, and types 4 and 5 are
                    // pinned to the first of the month.
                    if (TypeArh == 2 || TypeArh == 6 || TypeArh == 1) //почасовой
                    {
                        t1 = new DateTime(Year, Month, Dat, Hour, 0, 0);
                        
                        Moment = t1;
                    }
                    else if (TypeArh == 3 || TypeArh == 7)// посуточный
                    {
                        t1 = new DateTime(Year, Month, Dat);

                        Moment = t1;
                        
                    }
                    else if (TypeArh == 4)
                    {
                        t1 = new DateTime(Year, Month, 1);

                        Moment = t1;
                    }
                    else if (TypeArh == 5)
                    {
                        t1 = new DateTime(Year, Month, 1);

                        Moment = t1;
                    }
                }
                catch
                {
                    m += len * (pQuery.Items.Count + 1);
                    continue;
                }

                j = 0;

                // The header also takes a full field width, so under alarm archives it spans 7
                // bytes.
                m += len;
                     // по количеству запросов
                for (i = 0; i < pQuery.Items.Count; i++)
                {
                    if ((pQuery.CurData.PParent.ParamCode != 90) && (pQuery.CurData.PParent.ParamCode != 91))
                    {
                    
                        byte[] mBuff = new byte[4];
                        
                        for (k = 0; k < 4; k++)
                        {
                            // The float arrives most significant byte first and is reversed for
                            // BitConverter.ToSingle, which reads little-endian on common hosts;
                            // the fifth byte of each field is not read.
                            mBuff[k] = pReq.Response[m + 3 - k];
                        }
                        
                        float res = BitConverter.ToSingle(mBuff, 0);

                        iQuery = (PriborQuery)pQuery.Items[i];
                        // j counts from 0 over ParentData.Items, so the entries added in the first
                        // pass must be the first items of pQuery.CData.
                        pData = (PriborData)ParentData.Items[j];
                        
                        pData.CRValue.AddValue(1, 1, Moment, DateTime.Now, res, iQuery);
                    }
                    else
                    {
                        iQuery = (PriborQuery)pQuery.Items[i];
                        pData = (PriborData)ParentData.Items[j];

                        // Bytes m and m+1 form a big-endian count, which is divided by 1800 to
                        // give hours; for example 0x0E, 0x10 is 3600, or 2.0 hours.
                        int UsedTimeInt = (pReq.Response[m] << 8) + pReq.Response[m + 1];
                        float UsedTime = (float)UsedTimeInt / 1800; // в часах
                        pData2 = pData.Items[0] as PriborData;
                        pData2.CRValue.AddValue(1, 1, Moment, DateTime.Now, UsedTime, pData2.CurData.CurAddQuery);

                        pData3 = pData.Items[1] as PriborData;
                        

                        int Unit = pReq.Response[m + 2];
                        pData3.CRValue.AddValue(1, 1, Moment, DateTime.Now, Unit, pData3.CurData.CurAddQuery);

                        pData4 = pData.Items[2] as PriborData;
                        
                        byte[] mBuff = new byte[4];
                        
                        for (k = 0; k < 4; k++)
                        {
                            // In an alarm field the float sits at bytes m+3 to m+6, after the two
                            // count bytes and the unit byte.
                            mBuff[k] = pReq.Response[m + 6 - k];
                        }
                        
                        float res = BitConverter.ToSingle(mBuff, 0);

                        pData4.CRValue.AddValue(1, 1, Moment, DateTime.Now, res, pData4.CurData.CurAddQuery);
                    }

                    m += len;
                    
                    j++;
                }

            }
        }
		
		// перерисовка массивов (значения)
        protected void RedrawArrayDA(ProtData pReq, ref PriborQuery pQuery, int RespPos)
        {
            int i;
            int j;
            int len;
            PriborQuery iQuery;
            PriborData pData;

            // Decodes current values as one 5-byte field per child query, starting just after
            // RespPos; the first four bytes of each field are a float sent most significant byte
            // first. Each value gets a new PriborData appended to pQuery.CData and is stamped with
            // the read time.
            DateTime Moment = DateTime.Now;
            PriborData ParentData = pQuery.CData;


            int NumbArrays = pReq.Response[RespPos];

            // BEGIN: parse response 
            int m = RespPos + 1; // номер текущей позиции

            len = 5;

            for (i = 0; i < pQuery.Items.Count; i++)
            {
                byte[] mBuff = new byte[4];

                for (j = 0; j < 4; j++)
                {
                    mBuff[j] = pReq.Response[m + 3 - j];
                }

                float res = BitConverter.ToSingle(mBuff, 0);
                
                iQuery = (PriborQuery)pQuery.Items[i];
                pData = new PriborData();
                
                pData.CurData = iQuery.CurData;
                pData.DataType = 2;
                pData.VarType = 4; // вешественный
                pData.ParamName = iQuery.CurData.Name;
                pData.DBCode = iQuery.CurData.DBCode;
                pQuery.CData.Items.Add(pData);

                pData.CRValue.AddValue(1, 1, Moment, DateTime.Now, res, iQuery);
                
                m += len;
            }
            
        }

        public override int ReadSerial(out string Serial)
        {
            // Sends a fixed request carrying CurAddr, up to three attempts, closing the device
            // after each one. On success the serial is the 8 reply bytes from offset 13 as a
            // string; otherwise Serial stays empty and -1 is returned.
            ProtData ModBusData = new ProtData(3);
            int Func_Result = 0;
            int Ind = 0;
            Serial = "";

            CurProject.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(), "Чтение серийного номера");

            // два сеанса связи и по сетевому адресу и канальному номеру
            do
            {
                ModBusData.Init();    // иницализируем текущий запрос
                ModBusData.AddReq(new byte[] { 0x00, 0x4A, 0x06, 0x00, 0x05, 0x03, CurAddr, 0x48, 0x2F, 0x29 }); // заголовок запроса

                Func_Result = cProtocol.Transmit(ModBusData);

                Device.CloseDevice();

                Ind++;

            } while (Func_Result != 0 && Ind <= 2);

            // ошибок не обрабатываем
            if (Func_Result == 0)
            {
                Serial = ProtData.BytesToString(ModBusData.Response, 13, 8);
                return 0;
            }
            else return -1;

        }

        public override int CheckExProtocol(ProtocolType pNProt)
        {
            // A result of 1 means the protocol is supported: ModBus and XModem give 1, anything
            // else gives 0.
            if ((pNProt == ProtocolType.ModBus) || (pNProt == ProtocolType.XModem)) return 1;
            else return 0;
        }

        public override int GetCurDateTime(PriborQuery pQuery)
        {
            // Sends the same fixed request as ReadSerial and takes year, month, day and hour from
            // reply bytes 8 to 11, with minutes and seconds set to zero. A failed open returns 0,
            // and a failed exchange after three attempts returns -1. Reply bytes that do not form
            // a valid date make the DateTime constructor throw here.
            ProtData ModBusData = new ProtData(3);
            int Func_Result = 0;
            int Ind = 0;

            do
            {
                ModBusData.Init();    // иницализируем текущий запрос

                // проверка открытия прибора 
                if (Device.OpenDevice() != 0) return 0;

                ModBusData.AddReq(new byte[] { 0x00, 0x4A, 0x06, 0x00, 0x05, 0x03, CurAddr, 0x48, 0x2F, 0x29 }); // заголовок запроса

                Func_Result = cProtocol.Transmit(ModBusData);

                Device.CloseDevice();

                Ind++;
            } while ((Func_Result != 0) && (Ind <= 2));

            // ошибок не обрабатываем
            if (Func_Result != 0) return -1;

            int y1;
            int m1;
            int d1;
            int h1;
            
            y1 = ModBusData.Response[8] + 2000;
            m1 = ModBusData.Response[9];
            d1 = ModBusData.Response[10];
            h1 = ModBusData.Response[11];

            DateTime t1 = new DateTime(y1, m1, d1, h1, 0, 0);

            // The last AddData argument matches the node's VarType: 7 for the date values set
            // under branch 24, 4 for the floats in RedrawArray and 3 for the state byte in the
            // derived class.
            var Data = pQuery.CData.AddData(pQuery.CurData, 2, pQuery.CurData.DBCode,7);
            Data.ParamName = pQuery.CurData.Name;
            Data.CRValue.AddValue(1, 1, DateTime.Now, DateTime.Now, t1, pQuery);


            return 0;
        }

        public override int GetProgressMax(PriborQuery pQuery)
        {
            // Upper bound for ProgressPos; ReadArchParam advances it by two of these seven steps.
            return 7;
        }
    }
}
