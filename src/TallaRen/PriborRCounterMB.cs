/*
 * Drives a radio counter module over ModBus through the inherited Device and cProtocol objects: it
 * builds the device's configuration tree, reads current counter values and archive pages, reads
 * the device clock and two stored dates, and sets the clock. ReadConfig opens the connection,
 * calls ReadSysParam to get the serial number and the active inputs into MParam, then copies those
 * inputs under each group node it builds. GetPrbCurrent, GetPrbArhive and ReadCurrTimer open the
 * device, send requests through small retry loops, close it and write decoded values into
 * pQuery.CData. Device dates are whole days counted from a DateTime(2012, 1, 1) base, and times
 * pack the hour above an 11-bit count of two-second steps, the same layout SetTime writes back.
 */
using System;
using System.Collections;
using System.Linq;
using System.Windows.Forms;
using WelviDex.TreeLogic;
using FTD2XX_NET;
using FastReport;

namespace WelviDex.TallaRen
{
    public class PriborRCounterMB : PriborClass
    {
        private int[] ParamCount;
		private int mArhType;
		private string[] mArhiv = {"Мгновенные значения","Почасовой архив", "Посуточный архив", "Помесячный архив"};
		private string[,] ElfParam = new string[6, 10];	// Кодировка параметров для ELF
		private int[,] ElfCodeParam = new int[6, 10];		// Кодировка параметров для ELF
		
		public PriborRCounterMB()
		{
            // MParam is the template list of input nodes that ReadSysParam fills and AddSysParam
            // copies; nothing in this class clears it, so each ReadSysParam call appends to
            // earlier entries.
            MParam = new ArrayList();
		}
		/// <summary>
		/// Builds the tree returned in pNodePrb and returns 0, or -1 when the device cannot be
		/// opened or ReadSysParam fails; pNodePrb is assigned before either failure, so a caller
		/// gets a partly built node with -1.
		/// </summary>
		public override int ReadConfig(out TreeData pNodePrb)
		{
			TreeData NodeItem, NodeParam, NodeL, NTemp;
            pNodePrb = new TreeData(CurProject, 5, 1);
			pNodePrb.Name = "Радио-Модуль";
            pNodePrb.NodeType = (int)NodeTypEnum.ntPribor;
            pNodePrb.TechType = (int)TechTypeEnum.clElectr;
			pNodePrb.DataCode = -1;
			pNodePrb.Connection = Device.cConnParam;
			pNodePrb.Connection.PriborAddr = CurAddr;
			
			PriborQuery cPQuery = new PriborQuery();
			Device.cQuery = cPQuery;
			// On open failure the user sees a message box and no groups are added; nothing is
			// closed because nothing was opened.
			if(Device.OpenDevice() == -1)
			{
				MessageBox.Show ("Нет связи с прибором - проверьте параметры соединения.","Сообщение",MessageBoxButtons.OK);
				return -1;
			}
			if(fSetProgr!=null)	{ fSetProgr(3); }
			if(fSetProgr!=null)
                fSetProgr(10);
			// Чтение количества параметров архивов
			ParamCount = new int[6];
			CurProject.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(),"Чтение параметров");

            // Чтение системных присоединений
            if (ReadSysParam() != 0)
            {
                // ReadSysParam must succeed before any group is built, since SerialNum and MParam
                // come from it; the connection opened above is closed here on that failure.
                Device.CloseDevice();
                return -1;
            }

            // Example: serial digits 12345678 give the name Радио-Модуль (12345678).
            pNodePrb.Name += " (" + SerialNum + ")";
            // Мгновенные значения
            NodeItem = pNodePrb.AddNewItem("Мгновенные значения");
            NodeItem.NodeType = (int)NodeTypEnum.ntParam;
            NodeItem.PrbNodeType = (int)PrbNodeTypeEnum.ntCurrValue;
            NodeItem.TechType = (int)TechTypeEnum.clElectr;
            // ParamCode values 9, 26, 27 and 31 tag the four groups; each of the first three gets
            // its own copy of every MParam input through AddSysParam.
            NodeItem.ParamCode = 9;
            AddSysParam(NodeItem);

            //Почасовой архив
            NodeItem = pNodePrb.AddNewItem("Почасовой архив");
            NodeItem.NodeType = (int)NodeTypEnum.ntParam;
            NodeItem.PrbNodeType = (int)PrbNodeTypeEnum.ntCurrValue;
            // Only the hourly group sets Type, to 5.
            NodeItem.Type = 5;
            NodeItem.TechType = (int)TechTypeEnum.clElectr;
            NodeItem.ParamCode = 26;
            AddSysParam(NodeItem);

            //Посуточный архив
            NodeItem = pNodePrb.AddNewItem("Посуточный архив");
            NodeItem.NodeType = (int)NodeTypEnum.ntParam;
            NodeItem.PrbNodeType = (int)PrbNodeTypeEnum.ntCurrValue;
            NodeItem.TechType = (int)TechTypeEnum.clElectr;
            NodeItem.ParamCode = 27;
            AddSysParam(NodeItem);

            // Таймер
            NodeItem = pNodePrb.AddNewItem("Таймер");
            NodeItem.NodeType = (int)NodeTypEnum.ntParam;
            NodeItem.PrbNodeType = (int)PrbNodeTypeEnum.ntCurrValue;
            NodeItem.TechType = (int)TechTypeEnum.clElectr;
            NodeItem.ParamCode = 31;
            NTemp = NodeItem.AddNewItemType("Время",6);
            NTemp.NodeType = (int)NodeTypEnum.ntParam;
            NTemp.PrbNodeType = (int)PrbNodeTypeEnum.ntCurrValue;
            // The timer group gets no inputs, only this Время node; ParamCode 49 is the value
            // GetPrbCurrent checks to hand the read to ReadCurrTimer.
            NTemp.ParamCode = 49;
            NTemp.VarType = 7;

            if (fSetProgr != null) fSetProgr(100);
			// Closing here pairs with the OpenDevice call above on the success path.
			Device.CloseDevice();
			return 0;
		}
        private int GetMonthType()
        {
            return 0;
        }
        /// <summary>
        /// Reads six registers from 0x0101 in one request, decodes the serial number into SerialNum
        /// and appends one TreeData per active input to MParam; returns 0, or -1 if no transfer
        /// succeeds. It neither opens nor closes the device, so ReadConfig calls it only while the
        /// connection is open.
        /// </summary>
        private int ReadSysParam()
        {
            ProtData cData = new ProtData((int)ModBusFunc.mfReadRegisters);
            byte[] yBytes = new byte[6];
            int cResult = 0, mAttempt = 0;
            ushort msAddr = 0;
            ushort msSize = 0x7;
            TreeData cInput;
            TreeData cData2 = null;
            TreeData cData3;
            // Request layout: address, function, start register 0x0101 as high and low byte, then
            // a count of 6 with byte 4 left at zero.
            yBytes[0] = CurAddr;
            yBytes[1] = (byte)ModBusFunc.mfReadRegisters;
            yBytes[2] = 0x01;
            yBytes[3] = 0x01;
            yBytes[5] = 0x06;
            cData.AddReq(yBytes);
            do
            {
                // Retry rule used here: a -2 result is retried without being counted, any other
                // failure counts, -5 forces the count to 10 so the loop ends at once, and at most
                // two counted attempts are made.
                cResult = cProtocol.Transmit(cData);
                if (cResult != -2)
                    mAttempt++;
                if (cResult == -5)
                    mAttempt = 10;
            } while (cResult != 0 && mAttempt < 2);
            if(cResult!=0)
                return -1;

            if(fSetProgr!=null)
                fSetProgr(15);
            byte b1, b2, b3, b4, b5;
            int d1, d2, d3, d4,d5,d6,d7,d8;
            byte cCount;
            // Bytes 5 to 8 hold eight 4-bit digits, high nibble first, each turned into its
            // decimal text. Example: 0x12 0x34 0x56 0x78 gives 12345678; a nibble above 9 adds two
            // characters, so 0xA0 gives 100.
            b1 = cData.Response[5];
            b2 = cData.Response[6];
            b3 = cData.Response[7];
            b4 = cData.Response[8];
            d1 = (b1 & 0xF0) >> 4;
            d2 = (b1 & 0x0F);
            d3 = (b2 & 0xF0) >> 4;
            d4 = (b2 & 0x0F);
            d5 = (b3 & 0xF0) >> 4;
            d6 = (b3 & 0x0F);
            d7 = (b4 & 0xF0) >> 4;
            d8 = (b4 & 0x0F);
            SerialNum = d1.ToString() + d2.ToString() + d3.ToString() + d4.ToString() + d5.ToString() + d6.ToString() + d7.ToString() + d8.ToString();
            int i;
            // Byte 14 is an input bit mask: bit i set adds a node named Input(i+1). Example: 0x05
            // sets bits 0 and 2, giving Input1 and Input3; only the low four bits are tested, so
            // one call adds at most four inputs.
            b5 = cData.Response[14];
            for (i = 0; i < 4; i++)
            {
                if (((b5 >> i) & 1) == 1)
                {
                    cInput = new TreeData(CurProject, 6, 1);
                    cInput.Name = "Input" + (i + 1).ToString();
                    cInput.ParamCode = 1;
                    cInput.NodeType = (int)NodeTypEnum.ntValue;
                    cInput.TechType = (int)TechTypeEnum.clRcounter;
                    cInput.VarType = (int)VariableType.varUInt;
                    MParam.Add(cInput);
                }
            }                
            return 0;
        }
        /// <summary>
        /// Rewrites a name: a slash becomes _под, a backslash _обр, a caret _лим, NUL characters
        /// are dropped, and every other character after the first is lowercased while the first
        /// keeps its case. Example: AB/C gives Ab_подc.
        /// </summary>
        private string SlConvert(string psl)
        {
            string RStr="";
            int Len = psl.Length;
            for (int i = 0; i < Len; i++)
            {
                if (psl[i] == '/')
                    RStr += "_под";
                else if (psl[i] == '\\')
                    RStr += "_обр";
                else if (psl[i] == '^')
                    RStr += "_лим";
                else if (psl[i] != 0)
                {
                    if(i>0)
                        RStr += char.ToLower(psl[i]);
                    else
                        RStr += psl[i];
                }
            }

            return RStr;
        }
        /// <summary>
        /// Appends to pData one copy of each MParam entry, in MParam order, and gives each copy the
        /// TypeArh of pData; with MParam empty it adds nothing.
        /// </summary>
        public void AddSysParam(TreeData pData)
        {
            int mSel;
            TreeData NTemp,NTemp1,NTemp2;
            int Code = 6;
            for (int i = 0; i < MParam.Count; i++)
            {
                NTemp = (TreeData)MParam[i];
                NTemp1 = pData.AddNewItemCopy(NTemp);
                NTemp1.TypeArh = pData.TypeArh;
            }
        }
        private TreeData ReadParam(byte ParamCode)
        {
            return null;
        }
        private void SetParam()
        {
            return;
        }

        /// <summary>
        /// Sends the same register 0x0101 request as ReadSysParam but only decodes the serial into
        /// Serial, leaving MParam and SerialNum untouched; Serial stays empty when -1 is returned.
        /// It neither opens nor closes Device.
        /// </summary>
        public override int ReadSerial(out string Serial)
        {
            ProtData cData = new ProtData((int)ModBusFunc.mfReadRegisters);
            byte[] yBytes = new byte[6];
            int cResult = 0, mAttempt = 0;
            Serial = "";
            yBytes[0] = CurAddr;
            yBytes[1] = (byte)ModBusFunc.mfReadRegisters;
            yBytes[2] = 0x01;
            yBytes[3] = 0x01;
            yBytes[5] = 0x06;
            cData.AddReq(yBytes);

            // AddHeader sets a text label on cProtocol before the transfer; other requests in this
            // class set their own.
            cProtocol.AddHeader = "Запро ссерийного номера";

            do
            {
                cResult = cProtocol.Transmit(cData);
                if (cResult != -2)
                    mAttempt++;
                if (cResult == -5)
                    mAttempt = 10;
            } while (cResult != 0 && mAttempt < 2);
            if (cResult != 0)
                return -1;

            if(fSetProgr!=null)
                fSetProgr(15);

            byte b1, b2, b3, b4;
            int d1, d2, d3, d4, d5, d6, d7, d8;
            // Same nibble-to-digit decoding as ReadSysParam.
            b1 = cData.Response[5];
            b2 = cData.Response[6];
            b3 = cData.Response[7];
            b4 = cData.Response[8];
            d1 = (b1 & 0xF0) >> 4;
            d2 = (b1 & 0x0F);
            d3 = (b2 & 0xF0) >> 4;
            d4 = (b2 & 0x0F);
            d5 = (b3 & 0xF0) >> 4;
            d6 = (b3 & 0x0F);
            d7 = (b4 & 0xF0) >> 4;
            d8 = (b4 & 0x0F);
            Serial = d1.ToString() + d2.ToString() + d3.ToString() + d4.ToString() + d5.ToString() + d6.ToString() + d7.ToString() + d8.ToString();
            return 0;

        }

        /// <summary>
        /// Maps archive type codes 2, 3, 4, 5, 7 and 8 to offsets 0x00 to 0x50 in steps of 0x10, in
        /// that order; any other code yields 0xFFFF. Example: type 4 gives 0x0020.
        /// </summary>
        private uint RegCurArh(int ArhType)
        {
            if(ArhType == 2)
                return 0x0000;
            if(ArhType == 3)
                return 0x0010;
            if(ArhType == 4)
                return 0x0020;
            if(ArhType == 5)
                return 0x0030;
            if(ArhType == 7)
                return 0x0040;
            if(ArhType == 8)
                return 0x0050;
            return 0xFFFF;
        }
        /// <summary>
        /// Same codes as RegCurArh, each offset 5 higher: type 4 gives 0x025; other codes give
        /// 0xFFFF.
        /// </summary>
        private uint RegIncArh(int ArhType)
        {
            if(ArhType == 2)
                return 0x005;
            if (ArhType == 3)
                return 0x015;
            if (ArhType == 4)
                return 0x025;
            if (ArhType == 5)
                return 0x035;
            if (ArhType == 7)
                return 0x045;
            if (ArhType == 8)
                return 0x055;
            return 0xFFFF;
        }

        /// <summary>
        /// Reads archive pages for pQuery.CurData into pQuery.CData. It first reads the state block
        /// for the start page and the latest record time, then requests pages one at a time, keeps
        /// every page that arrived even if a later request fails, and finally dates each page and
        /// keeps values only inside dtBeg to dtEnd. Returns -1 only when the device cannot be
        /// opened or the state read fails; no pages gives 0.
        /// </summary>
        public override int GetPrbArhive(ref PriborQuery pQuery)
        {
            ArrayList cArh = new ArrayList();
            int i, j;
            int cStop = 0;
            ProtData cData = new ProtData(31);
            pQuery.InfoStat = "Прочитано 0 записей";

            Device.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(),"Чтение архива: "+pQuery.CurData.Name);
            if (Device.OpenDevice() == -1)
            {
                MessageBox.Show("Нет связи с прибором - проверьте параметры соединения.", "Сообщение", MessageBoxButtons.OK);
                return -1;
            }


            // Записываем текущее количество записей архива для определения начального дня
            ProtData cDataR = cData;
            // cDataR is the same ProtData object as cData; the page loop assigns new objects to
            // cData, so this state response stays readable through cDataR. The request asks for 7
            // registers from 0x0102.
            byte[] bBytes = new byte[6];
            bBytes[0] = CurAddr;
            bBytes[1] = (byte)ModBusFunc.mfReadRegisters;
            bBytes[2] = 0x01;
            bBytes[3] = 0x02;
            bBytes[5] = 7;
            cDataR.AddReq(bBytes);
            cProtocol.AddHeader = "Текущее состояние";
            int mAttempt = 0, cResult;
            do
            {
                cResult = cProtocol.Transmit(cDataR);
                // Unlike ReadSysParam, every failure counts as an attempt here, -2 included.
                mAttempt++;
                if (cResult == -5)
                    mAttempt = 10;
            } while (cResult != 0 && mAttempt < 2);
            if(cResult!=0)
            {
                Device.CloseDevice();
                return -1;
            }

            //  Номер записи в архиве, с которой начинается чтение
            int NFirstRec = cDataR.Response[8];
            // NFirstRec starts as response byte 8, the page count the daily branch begins from;
            // DispPos1 tracks a page's position for the stop test and later for its date.
            int DispPos1 = 0;


            // Дата/время последней записи
            ushort RawDate = (ushort)((cDataR.Response[16] << 8) + cDataR.Response[15]);
            // Bytes 15-16 (date) and 13-14 (time) are little-endian words. The hour is the top 5
            // bits and the low 11 bits count two-second steps. Example: 0x5078 gives hour 10 and
            // 120 steps, 240 seconds, so 10:04:00.
            ushort RawTime = (ushort)((cDataR.Response[14] << 8) + cDataR.Response[13]);
            ushort Hours = (ushort)((RawTime & 0xF800)>>11);
            ushort TwoSecs = (ushort)(RawTime & 0x7FF); 
            int FirstOffset = 0;
            if(pQuery.CurData.TypeArh == 2) // Почасовой
            {
                //  Количество записей на странице
                int Count = 24;
                // Hourly reads always cover 24 pages starting at segment 0x80, whatever the state
                // block reported.
                NFirstRec = 24;
                DispPos1 = 0;
                FirstOffset = 0x80; // Номер сегмента

                // The latest record time is days from the 2012 base plus hours and seconds; dtBeg
                // is raised to it if earlier, and the later filter keeps only records strictly
                // after dtBeg.
                DateTime RawDateT = new DateTime(2012, 1, 1);
                RawDateT = RawDateT.AddDays(RawDate);
                RawDateT = RawDateT.AddHours(Hours);
                RawDateT = RawDateT.AddSeconds(TwoSecs * 2);
                if (pQuery.dtBeg < RawDateT)
                    pQuery.dtBeg = RawDateT;
            }

            else if (pQuery.CurData.TypeArh == 3) // Посуточный
            {
                // Daily reads go backwards from page NFirstRec; TTB is the day that many days
                // before today.
                NFirstRec = cDataR.Response[8];
                DispPos1 = NFirstRec;
                FirstOffset = NFirstRec;
                DateTime dtbycur = DateTime.Today;
                DateTime TTB = dtbycur.AddDays(-NFirstRec);
                // If the requested start is later, fewer pages are read: the start page becomes
                // the whole days between today and dtBeg. Example: 10 pages stored and dtBeg three
                // days ago at midnight gives NFirstRec 3.
                if (pQuery.dtBeg.Date > TTB)
                {
                    TimeSpan T = DateTime.Today - pQuery.dtBeg;
                    NFirstRec = T.Days;
                    DispPos1 = NFirstRec;
                    FirstOffset = NFirstRec;
                    Device.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(), "Чтение архива. Требуется записи с" + pQuery.dtBeg.ToString());
                }
            }
            i = 0;
            do
            {
                int Count = 1-(pQuery.CurData.TypeArh - 2);
                // A new ProtData per page lets each response be kept in cArh.
                cData = new ProtData(31);
                // Each item takes two registers, so the count is twice the item count, placed only
                // in the low count byte; the start register is 0x02 high byte with FirstOffset as
                // low byte.
                byte cLen = (byte)(pQuery.CurData.Items.Count*2);
                byte[] cBytes = new byte[6];
                cBytes[0] = CurAddr;
                cBytes[1] = (byte)ModBusFunc.mfReadRegisters;
                cBytes[2] = 0x02;
                cBytes[3] = (byte)FirstOffset;
                cBytes[5] = cLen;
                cData.AddReq(cBytes);

                int cAttempt = 0;
                do
                {
                    cProtocol.AddHeader = "Запрос архива";
                    cResult = cProtocol.Transmit(cData);
                    cAttempt++;
                    if (cResult == -5)
                        cAttempt = 10;
                } while (cResult != 0 && cAttempt < 2);
                if (cResult != 0)
                {
                    // A failed page ends the whole read but keeps the pages already collected.
                    cStop = 1; break;
                }
                // Hourly: offsets rise from 0x80 and the read stops after DispPos1 23, giving 24
                // pages, 0x80 to 0x97. Other types: offsets fall and the read stops once DispPos1
                // is 1 or less. Example: NFirstRec 3 reads pages 3, 2, 1; NFirstRec 0, or any type
                // other than 2 and 3, reads one page.
                if(pQuery.CurData.TypeArh == 2)
                {
                    if (DispPos1 == 23)
                        cStop = 1;
                    DispPos1++;
                    FirstOffset++;
                }
                else
                {
                    if (DispPos1 <= 1)
                        cStop = 1;
                    DispPos1--;
                    FirstOffset--;
                }
                cArh.Add(cData);
            } while (cStop == 0);
            Device.CloseDevice();
            // With no page back nothing is stored and 0 is returned, so the caller sees success
            // with no data.
            if (cArh.Count <= 0)
                return 0;
            
            // One PriborData per item is added in item order; the decode loop finds them by the
            // same index in CData.Items, which matches only if CData held nothing before.
            for (i = 0; i < pQuery.Items.Count; i++)
            {
                PriborQuery NPQ = (PriborQuery)pQuery.Items[i];
                NPQ.ReadStatus = 1;
                PriborData NPD = pQuery.CData.AddData(NPQ.CurData,2, NPQ.CurData.DBCode,4);
                NPD.ParamName = NPQ.CurData.Name;
            }
            // Daily pages are dated today minus DispPos1 days, counting down per page: NFirstRec 3
            // dates its three pages two days ago, yesterday and today.
            DispPos1 = NFirstRec-1;
            for (i = 0; i < cArh.Count; i++)
            {
                cData = (ProtData)cArh[i];
                int Offs = 0x03;
                DateTime LDT;
                if (pQuery.CurData.TypeArh == 3)
                {
                    DateTime DT = DateTime.Today;
                    LDT = DT.AddDays(-DispPos1);
                }
                else
                {
                    LDT = DateTime.Today;
                    // Page i is today at hour i when i is not past the current hour, else
                    // yesterday at hour i. Example at 14:xx: page 14 is today 14:00, page 15 is
                    // yesterday 15:00.
                    if(i>DateTime.Now.Hour)
                        LDT = LDT.AddHours(-(24 - i));
                    else
                        LDT = LDT.AddHours(i);
                    
                }
                // Both bounds are exclusive, so a page timestamp exactly at dtBeg or dtEnd is
                // skipped.
                if (LDT > pQuery.dtBeg && LDT < pQuery.dtEnd)
                {
                    for (j = 0; j < pQuery.Items.Count; j++)
                    {

                        PriborQuery NPQ = (PriborQuery)pQuery.Items[j];
                        int NVal, NVal1, NVal2, NVal3, NSum;
                        // Each value is four bytes, least significant first, starting at byte 3
                        // after the address, function and byte-count bytes. Example: 0x10 0x27
                        // 0x00 0x00 gives 10000.
                        NVal = cData.Response[Offs];
                        NVal1 = cData.Response[Offs + 1] << 8;
                        NVal2 = cData.Response[Offs + 2] << 16;
                        NVal3 = cData.Response[Offs + 3] << 24;
                        NSum = NVal + NVal1 + NVal2 + NVal3;
                        PriborData NPD = (PriborData)pQuery.CData.Items[j];
                        NPD.CRValue.AddValue(1,1, LDT, DateTime.Now, NSum, NPQ);
                        Offs = Offs + 4;
                    }
                }
                DispPos1--;
            }
            return 0;
        }
        
        /// <summary>
        /// Reads current counter values for every item of pQuery, except code 49, which goes to
        /// ReadCurrTimer. It first reads the 7-register state block at 0x0102, checking only that
        /// it succeeds, then reads two registers per item from 0x0200; any failed open or transfer
        /// returns -1.
        /// </summary>
        public override int GetPrbCurrent(ref PriborQuery pQuery)
        {
            if(pQuery.CurData.ParamCode == 49)  // Для конфигурации прибора
                return ReadCurrTimer(pQuery);

            ProtData cDataR;
            cDataR = new ProtData((int)ModBusFunc.mfReadRegisters);
            pQuery.InfoStat = "Прочитано 0 записей";
            Device.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(),"Чтение архива: "+pQuery.CurData.Name);
            if (Device.OpenDevice() == -1)
            {
                MessageBox.Show("Нет связи с прибором - проверьте параметры соединения.", "Сообщение", MessageBoxButtons.OK);
                return -1;
            }
            byte[] cBytes = new byte[6];
            cBytes[0] = CurAddr;
            cBytes[1] = (byte)ModBusFunc.mfReadRegisters;
            cBytes[2] = 0x01;
            cBytes[3] = 0x02;
            cBytes[5] = 7;
            cDataR.AddReq(cBytes);

            int i = 0, cResult;
            do
            {
                cResult = cProtocol.Transmit(cDataR);
                i++;
                if (cResult == -5)
                    i = 10;
            } while (cResult != 0 && i < 2);
            if(cResult!=0)
            {
                Device.CloseDevice();
                return -1;
            }

            ushort Length = (ushort)(pQuery.CurData.Items.Count * 2);
            cDataR.Init();
            cBytes = new byte[6];
            cBytes[0] = CurAddr;
            cBytes[1] = (byte)ModBusFunc.mfReadRegisters;
            cBytes[2] = 0x02;
            // The register count, two per item, goes into bytes 4 and 5 through ProtData.Hi and
            // ProtData.Lo; bytes 2-3 give start register 0x0200.
            cBytes[4] = ProtData.Hi(Length);
            cBytes[5] = ProtData.Lo(Length);
            cDataR.AddReq(cBytes);
            i = 0;
            do
            {
                cResult = cProtocol.Transmit(cDataR);
                i++;
                if (cResult == -5)
                    i = 10;
            } while (cResult != 0 && i < 2);
            // The device is closed before the result check, so it is closed on both paths.
            Device.CloseDevice();
            if (cResult != 0)
                return -1;

            for (i = 0; i < pQuery.Items.Count; i++)
            {
                PriborQuery NPQ = (PriborQuery)pQuery.Items[i];
                NPQ.ReadStatus = 1;
                PriborData NPD = pQuery.CData.AddData(NPQ.CurData, 2, NPQ.CurData.DBCode, 4);
                NPD.ParamName = NPQ.CurData.Name;
            }
            int nOffset = 3;
            // One timestamp is taken for all items so they share the same reading time.
            DateTime DTNow = DateTime.Now;
            for (i = 0; i < pQuery.Items.Count; i++)
            {
                PriborQuery NPQ = (PriborQuery)pQuery.Items[i];
                // Here each register is big-endian and the low register comes first, unlike the
                // archive values. Example: 0x27 0x10 0x00 0x01 gives 0x2710 + 0x10000 = 75536.
                int nByte1 = cDataR.Response[nOffset]<<8;
                int nByte0 = cDataR.Response[nOffset + 1];
                int nByte3 = cDataR.Response[nOffset + 2]<<24;
                int nByte2 = cDataR.Response[nOffset + 3] << 16;
                int nSum = nByte1 + nByte0 + nByte3+ nByte2; 
                PriborData NPD = (PriborData)pQuery.CData.Items[i];
                NPD.CRValue.AddValue(1, 1, DTNow, DateTime.Now, nSum, NPQ);
                nOffset = nOffset + 4;
            }

            return 0;
        }
        /// <summary>
        /// Branches on ParamCode: 49 reads the device clock, 50 and 51 read a date from input
        /// registers 0x0400 and 0x034F. Each branch opens and closes the device itself, adds one
        /// PriborData holding a DateTime to pQuery.CData, and returns -1 on open, transfer or date
        /// failure; any other code returns 0 with nothing added.
        /// </summary>
        private int ReadCurrTimer(PriborQuery pQuery)
        {
            ProtData cDataR;
            int i, cResult;
            ushort Offs;
            DateTime LDT;
            PriborData NPD;
            byte[] cBytes;
            if(pQuery.CurData.ParamCode == 49)  // Для конфигурации прибора   
            {
                cDataR = new ProtData((int)ModBusFunc.mfReadRegisters);
                i = 0;
                cResult = 0;
                Offs = 0;
                ushort Length = 3;
                if (Device.OpenDevice() == -1)
                {
                    MessageBox.Show("Нет связи с прибором - проверьте параметры соединения.", "Сообщение", MessageBoxButtons.OK);
                    return -1;
                }
                // This request is three bytes, address then 0xFF and 0x82, rather than a standard
                // register read.
                cBytes = new byte[3];
                cBytes[0] = CurAddr;
                cBytes[1] = 0xFF;
                cBytes[2] = 0x82;
                cDataR.AddReq(cBytes);
                cProtocol.AddHeader = "Запрос текущего состояния - для определения времени прибора";
                do
                {
                    cResult = cProtocol.Transmit(cDataR);
                    if (cResult != -2)
                        i++;
                    if (cResult == -5)
                        i = 10;
                } while (cResult != 0 && i < 2);
                Device.CloseDevice();
                if (cResult != 0)
                    return -1;

                if(fSetProgr!=null)
                    fSetProgr(15);
                // Дата/время последней записи
                ushort RawDate = (ushort)((cDataR.Response[8] << 8) + cDataR.Response[7]);
                // Same date and time layout as the archive state block, four bytes earlier: date
                // in bytes 7-8, time in bytes 5-6.
                ushort RawTime = (ushort)((cDataR.Response[6] << 8) + cDataR.Response[5]);
                ushort Hours = (ushort)((RawTime & 0xF800) >> 11);
                ushort TwoSecs = (ushort)(RawTime & 0x7FF);

                try
                {
                    LDT = new DateTime(2012, 1, 1);
                    LDT = LDT.AddDays(RawDate);
                    LDT = LDT.AddHours(Hours);
                    LDT = LDT.AddSeconds(TwoSecs * 2);
                }
                catch
                {
                    return -1;
                }
                // The PriborData is built directly rather than through AddData; its value is the
                // decoded device time, stamped with the current time.
                NPD = new PriborData();
                NPD.CurData = pQuery.CurData;
                pQuery.CData.Items.Add(NPD);
                NPD.DataType = 2;
                NPD.VarType = NPD.CurData.VarType;
                NPD.DBCode = NPD.CurData.DBCode;
                NPD.CRValue.AddValue(1, 1, DateTime.Now, DateTime.Now, LDT, pQuery);
                pQuery.ReadStatus = 1;
                pQuery.ProgressPos++;
            }

            else if (pQuery.CurData.ParamCode == 50) // Версия ПО
            {
                cDataR = new ProtData((int)ModBusFunc.mfReadRegisters);
                i = 0;
                cResult = 0;
                Offs = 0x400;
                ushort Length = 2;
                cBytes = new byte[6];
                cBytes[0] = CurAddr;
                // Function 0x04 with start register 0x0400 and a count of 2, each field high byte
                // first.
                cBytes[1] = 0x4;
                cBytes[2] = ProtData.Hi(Offs);
                cBytes[3] = ProtData.Lo(Offs);
                cBytes[4] = ProtData.Hi(Length);
                cBytes[5] = ProtData.Lo(Length);
                cDataR.AddReq(cBytes);

                if (Device.OpenDevice() == -1)
                {
                    MessageBox.Show("Нет связи с прибором - проверьте параметры соединения.", "Сообщение", MessageBoxButtons.OK);
                    return -1;
                }
                CurProject.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(), "Чтение версии ПО");
                do
                {
                    cResult = cProtocol.Transmit(cDataR);
                    if (cResult != -2)
                        i++;
                    if (cResult == -5)
                        i = 10;
                } while (cResult != 0 && i < 2);
                Device.CloseDevice();
                if (cResult != 0)
                    return -1;

                // Response bytes 3, 4 and 5 are a year offset from 2000, the month and the day; an
                // impossible date such as month 0 makes the constructor throw and the method
                // return -1.
                int cYear = cDataR.Response[3] + 2000;
                int cMonth = cDataR.Response[4];
                int cDay = cDataR.Response[5];
                LDT = DateTime.MinValue;
                try
                {
                    LDT = new DateTime(cYear, cMonth, cDay);
                }
                catch
                {
                    return -1;
                }
                NPD = new PriborData();
                NPD.DataType = 2;
                NPD.CurData = pQuery.CurData;
                NPD.VarType = NPD.CurData.VarType;
                NPD.DBCode = NPD.CurData.DBCode;
                pQuery.CData.Items.Add(NPD);
                NPD.CRValue.AddValue(1, 1, DateTime.Now, DateTime.Now, LDT, pQuery);
            }

            else if (pQuery.CurData.ParamCode ==51) // Версия конфигурации
            {
                cDataR = new ProtData((int)ModBusFunc.mfReadRegisters);
                i = 0;
                cResult = 0;
                // Same request and decoding as the branch above, from register 0x034F.
                Offs = 0x34F;
                ushort Length = 2;
                cBytes = new byte[6];
                cBytes[0] = CurAddr;
                cBytes[1] = 0x4;
                cBytes[2] = ProtData.Hi(Offs);
                cBytes[3] = ProtData.Lo(Offs);
                cBytes[4] = ProtData.Hi(Length);
                cBytes[5] = ProtData.Lo(Length);
                cDataR.AddReq(cBytes);
                if (Device.OpenDevice() == -1)
                {
                    MessageBox.Show("Нет связи с прибором - проверьте параметры соединения.", "Сообщение", MessageBoxButtons.OK);
                    return -1;
                }
                // ProgressPos rises once before the transfer, once after it and once after
                // storing, three steps on success; the code 50 branch does not advance it.
                pQuery.ProgressPos++;

                CurProject.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(), "Чтение даты конфигурации");
                do
                {
                    cResult = cProtocol.Transmit(cDataR);
                    if (cResult != -2)
                        i++;
                    if (cResult == -5)
                        i = 10;
                } while (cResult != 0 && i < 2);
                pQuery.ProgressPos++;
                Device.CloseDevice();
                if (cResult != 0)
                    return -1;

                int cYear = cDataR.Response[3] + 2000;
                int cMonth = cDataR.Response[4];
                int cDay = cDataR.Response[5];
                LDT = DateTime.MinValue;
                try
                {
                    LDT = new DateTime(cYear, cMonth, cDay);
                }
                catch
                {
                    return -1;
                }
                NPD = new PriborData();
                NPD.DataType = 2;
                NPD.CurData = pQuery.CurData;
                NPD.VarType = NPD.CurData.VarType;
                NPD.DBCode = NPD.CurData.DBCode;
                pQuery.CData.Items.Add(NPD);
                NPD.CRValue.AddValue(1, 1, DateTime.Now, DateTime.Now, LDT, pQuery);
                pQuery.ProgressPos++;
            }
            return 0;
        }

        /// <summary>
        /// Estimates the number of progress steps from the dtBeg to dtEnd span: hours for type 2,
        /// days for types 3, 7 and 8, days divided by 30 for types 4 and 5, 3 for type 0 and 5
        /// otherwise. The cast comes before the division, so 95.5 days gives 95 / 30 = 3; dtEnd
        /// before dtBeg gives a negative count.
        /// </summary>
        public override int GetProgressMax(PriborQuery pQuery)
        {
            int NC = 5;
            TimeSpan cSpan = pQuery.dtEnd.Subtract(pQuery.dtBeg);
            if(pQuery.CurData.TypeArh ==2)  // Почасовой архив
                NC = (int)cSpan.TotalHours;
            else if(pQuery.CurData.TypeArh ==3)     // посуточный
                    NC = (int)cSpan.TotalDays;
            else if (pQuery.CurData.TypeArh == 4)     // помесячный
                NC = (int)cSpan.TotalDays / 30;
            else if (pQuery.CurData.TypeArh == 5)
                NC = (int)cSpan.TotalDays / 30;
            else if (pQuery.CurData.TypeArh == 7)
                NC = (int)cSpan.TotalDays;
            else if (pQuery.CurData.TypeArh == 8)
                NC = (int)cSpan.TotalDays;
            else if (pQuery.CurData.TypeArh == 0)
                NC = 3;
            

            return NC;
        }

        /// <summary>
        /// Returns 1 only for ModBus and 0 for any other protocol.
        /// </summary>
        public override int CheckExProtocol(ProtocolType pNProt)
        {
            if (pNProt == ProtocolType.ModBus)
                return 1;
            else
                return 0;
        }

        /// <summary>
        /// Sets the device clock to the PC's local time in two write-multiple-registers requests,
        /// returning 0 on success or -1 if either fails. It does not call OpenDevice but closes the
        /// device on each return after a transfer.
        /// </summary>
        public override int SetTime()
        {
            ProtData cDataR = new ProtData((int)ModBusFunc.mfReadRegisters);
            int i = 0;
            Device.bProc = 1;// Внешняя инструкция
            // First request writes 2 registers from 0x0063 with four 0xFF data bytes; byte 6 is
            // the data byte count.
            byte[] cBytes = new byte[11];
            cBytes[0] = CurAddr;
            cBytes[1] = (byte)ModBusFunc.mfWriteMultipleRegisters;
            cBytes[3] = 0x63;
            cBytes[5] = 0x02;
            cBytes[6] = 0x04;
            cBytes[7] = 0xFF;
            cBytes[8] = 0xFF;
            cBytes[9] = 0xFF;
            cBytes[10] = 0xFF;
            cDataR.AddReq(cBytes);
            int cResult;
            do
            {
                cResult = cProtocol.Transmit(cDataR);
                if (cResult != -2)
                    i++;
                if (cResult == -5)
                    i = 10;
            } while (cResult != 0 && i < 2);


            // If this first write fails, the time is not sent.
            if (cResult != 0)
            {
                Device.CloseDevice();
                return -1;
            }
            cDataR.Init();
            uint cHour = (uint)(DateTime.Now.Hour);
            // Same time layout the reads decode. Example 14:25:37: 25*30 + 37/2 = 768, and (14 <<
            // 11) | 768 = 0x7300. The low part peaks at 1799, so it never reaches the hour bits.
            uint cMin = (uint)(DateTime.Now.Minute * 30 + DateTime.Now.Second / 2);
            uint cTime = (cHour << 11) | cMin;
            TimeSpan cSpan = ((DateTime.Now - new DateTime(2012, 1, 1)));
            // Whole days since the 2012 base, matching RawDate in the reads.
            uint cDate = (uint)cSpan.Days;
            cBytes = new byte[13];
            cBytes[0] = CurAddr;
            cBytes[1] = (byte)ModBusFunc.mfWriteMultipleRegisters;
            // Second request writes 3 registers from 0x0062 with 6 data bytes: a zero byte, the
            // time word low byte first, the date word low byte first, and a final zero byte.
            cBytes[3] = 0x62;
            cBytes[5] = 0x03;
            cBytes[6] = 0x06;
            cBytes[8] = ProtData.Lo(cTime);
            cBytes[9] = ProtData.Hi(cTime);
            cBytes[10] = ProtData.Lo(cDate);
            cBytes[11] = ProtData.Hi(cDate);
            cDataR.AddReq(cBytes);
            i = 0;
            do
            {
                cResult = cProtocol.Transmit(cDataR);
                if (cResult != -2)
                    i++;
                if (cResult == -5)
                    i = 10;
            } while (cResult != 0 && i < 2);

            Device.CloseDevice();
            if (cResult != 0)
                return -1;
            return 0;
        }
       
    }
}
