/*
 * Drives a meter over a Modbus-style link: it builds the device's parameter tree and reads current
 * values, clock fields and archive records. ReadConfig opens the device and calls ReadSerial,
 * which also sets mArhType. It then calls ReadSysParam, which fills ElfParam, ElfCodeParam and
 * ParamCount, and AddSysParam turns those tables into subsystem and channel nodes under each
 * archive folder. GetPrbArhive writes a start request, collects raw 120-register responses until
 * an end marker, and hands them to RedrawArray for decoding. GetPrbCurrent dispatches on the
 * node's ParamCode. Both decoders find a channel's value at byte 7 + subsystem × 40 + slot × 4 of
 * a response.
 */
using System;
using System.Collections;
using System.Text;

using WelviDex.TreeLogic;

namespace WelviDex.TallaRen
{
    /// <summary>
    /// Meter driver built on PriborClass; it only accepts the ModBus protocol (see CheckExProtocol)
    /// and sends every request through the inherited cProtocol and Device.
    /// </summary>
    class PriborElf : PriborClass
    {

        private string[] mArhiv = {"Мгновенные значения", "Почасовой архив", "Посуточный архив", "Помесячный архив" };

        /// <summary>
        /// Retry limit for the Transmit loops. A result of -5 sets the counter straight to this
        /// limit, so the loop stops after that try. Most loops do not count a result of -2 as a
        /// try.
        /// </summary>
        private int iNumTry = 4;
        /// <summary>
        /// Per-subsystem count of filled entries in ElfParam, six subsystems. It starts at 2 for
        /// the two fixed entries and grows by one for each named slot. ReadConfig allocates it
        /// before ReadSysParam fills it and before AddSysParam reads it.
        /// </summary>
        private int[] ParamCount;

        /// <summary>
        /// Entry names per subsystem, packed without gaps: entries 0 and 1 are fixed, and up to
        /// eight device-supplied names follow.
        /// </summary>
        private string[,] ElfParam = new string[6, 10];
        /// <summary>
        /// Slot number for each ElfParam entry: 0 and 1 for the fixed entries, and the device slot
        /// 2..9 for the others. It becomes the leaf ParamCode, which the decoders multiply by 4 to
        /// find the value's byte offset.
        /// </summary>
        private int[,] ElfCodeParam = new int[6, 10];

        /// <summary>
        /// Taken from bit 2 of byte 44 of the serial-number response. A value of 1 gives the
        /// ParamCode 28 folder one label; any other value gives it the other label.
        /// </summary>
        private int mArhType = 0;

        public PriborElf() : base()
        {
            MParam = new ArrayList();
        }

        //Чтение конфигурации прибора -> возвращает дерево TreeData
        public override int ReadConfig(out TreeLogic.TreeData pNodePrb)
        {
            // The root node is created before any I/O, so every -1 return still leaves pNodePrb
            // assigned.
            pNodePrb = new TreeData(CurProject, (int)TreeModel.RootTypes.ntPriborType, (int)TreeModel.NodeTypes.ntFolder);
            pNodePrb.Name = "Эльф";
            pNodePrb.NodeType = (int)TreeModel.PrbNodeTypes.ptPribor;
            pNodePrb.TechType = (int)TreeModel.TechTypes.tPribor;
            pNodePrb.DataCode = -1;            

            pNodePrb.Connection = Device.cConnParam;
            // CurAddr is also the first byte of every request frame this class builds.
            pNodePrb.Connection.PriborAddr = CurAddr;

            PriborQuery pQuery = new PriborQuery();
            Device.cQuery = pQuery;

            // If the device cannot be opened, a message box is shown and nothing needs closing.
            // After a successful open, each failure path closes the device before returning -1.
            if (Device.OpenDevice() == -1)
            {
                System.Windows.Forms.MessageBox.Show("Нет связи с прибором - проверьте параметры соединения.", "Сообщение", System.Windows.Forms.MessageBoxButtons.OK);
                return -1;
            }
            if (fSetProgr != null)
            {
                fSetProgr(3);
            }

            // ReadSerial must run before the folders are built, because it sets mArhType, which
            // chooses the label at the ParamCode 28 folder.
            if (ReadSerial(out SerialNum) < 0)
            {
                Device.CloseDevice();
                return -1;
            }
            pNodePrb.Name = pNodePrb.Name + " (" + SerialNum + ")";
            if (fSetProgr != null) fSetProgr(10);

            // Allocated here, ahead of ReadSysParam and the AddSysParam calls below. AddSysParam
            // dereferences this array, so it cannot run before this line.
            ParamCount = new int[6];
            CurProject.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(), "Чтение параметров");
            if (ReadSysParam() != 0)
            {
                Device.CloseDevice();
                return -1;
            }

            TreeLogic.TreeData p, pp;
            p = pNodePrb.AddNewItem("Мгновенные значения");
            p.NodeType = (int)TreeModel.PrbNodeTypes.ptSubSystem;
            p.PrbNodeType = (int)TreeModel.TechPrbNodeTypes.tptChannel;
            p.TechType = (int)TreeModel.TechTypes.tChannel;
            // GetPrbCurrent routes ParamCode 9 to ReadCurrParam. AddSysParam also skips entry 1
            // under a folder with this code.
            p.ParamCode = 9;
            AddSysParam(p);
            
            p = pNodePrb.AddNewItem("Почасовой архив");
            p.NodeType = (int)TreeModel.PrbNodeTypes.ptSubSystem;
            p.PrbNodeType = (int)TreeModel.TechPrbNodeTypes.tptChannel;
            // This is the only folder here that is given Type ntArhive.
            p.Type = (int)TreeModel.NodeTypes.ntArhive;
            p.TechType = (int)TreeModel.TechTypes.tChannel;
            // Folder ParamCodes 26, 27 and 28 are what GetPrbArhive sends as IskMonth in its start
            // request.
            p.ParamCode = 26;
            AddSysParam(p);

            p = pNodePrb.AddNewItem("Посуточный архив");
            p.NodeType = (int)TreeModel.PrbNodeTypes.ptSubSystem;
            p.PrbNodeType = (int)TreeModel.TechPrbNodeTypes.tptChannel;
            p.TechType = (int)TreeModel.TechTypes.tChannel;
            p.ParamCode = 27;
            AddSysParam(p);

            // Both branches build the same folder with ParamCode 28; only the label depends on
            // mArhType.
            if (mArhType == 1) {
                p = pNodePrb.AddNewItem("Помесячный архив");
                p.NodeType = (int)TreeModel.PrbNodeTypes.ptSubSystem;
                p.PrbNodeType = (int)TreeModel.TechPrbNodeTypes.tptChannel;
                p.TechType = (int)TreeModel.TechTypes.tChannel;
                p.ParamCode = 28;
                AddSysParam(p);
            } else {
                p = pNodePrb.AddNewItem("Помесячный интегратор");
                p.NodeType = (int)TreeModel.PrbNodeTypes.ptSubSystem;
                p.PrbNodeType = (int)TreeModel.TechPrbNodeTypes.tptChannel;
                p.TechType = (int)TreeModel.TechTypes.tChannel;
                p.ParamCode = 28;
                AddSysParam(p);
            }
            
            // The timer folder gets no subsystems. Its three children use ParamCodes 49, 50 and
            // 51, each handled by its own branch in ReadCurrTimer. Because none of these codes is
            // 9, GetPrbCurrent sends them there.
            p = pNodePrb.AddNewItem("Таймер");
            p.NodeType = (int)TreeModel.PrbNodeTypes.ptSubSystem;
            p.PrbNodeType = (int)TreeModel.TechPrbNodeTypes.tptChannel;
            p.TechType = (int)TreeModel.TechTypes.tChannel;
            p.ParamCode = 31;

            pp = p.AddNewItemType("Время", (int)TreeModel.NodeTypes.ntParam);
            pp.NodeType = (int)TreeModel.PrbNodeTypes.ptSubSystem;
            pp.PrbNodeType = (int)TreeModel.TechPrbNodeTypes.tptChannel;
            pp.ParamCode = 49;
            pp.VarType = (int)DictLogic.VarTypes.valDateTime;

            pp = p.AddNewItemType("Версия ПО", (int)TreeModel.NodeTypes.ntParam);
            pp.NodeType = (int)TreeModel.PrbNodeTypes.ptSubSystem;
            pp.PrbNodeType = (int)TreeModel.TechPrbNodeTypes.tptChannel;
            pp.ParamCode = 50;
            pp.VarType = (int)DictLogic.VarTypes.valDateTime;

            pp = p.AddNewItemType("Дата изменения конфигурации", (int)TreeModel.NodeTypes.ntParam);
            pp.NodeType = (int)TreeModel.PrbNodeTypes.ptSubSystem;
            pp.PrbNodeType = (int)TreeModel.TechPrbNodeTypes.tptChannel;
            pp.ParamCode = 51;
            pp.VarType = (int)DictLogic.VarTypes.valDateTime;
            if (fSetProgr != null) fSetProgr(100);
            // The device stays open for the whole of ReadConfig, across ReadSerial and
            // ReadSysParam, and is closed only here on success.
            Device.CloseDevice();
            return 0;
        }

        private int GetMonthType()
        {
            return 0;
        }

        /// <summary>
        /// Fills the per-subsystem name tables and returns 0, or -1 on a failed transfer. It
        /// neither opens nor closes the device; ReadConfig does both.
        /// </summary>
        private int ReadSysParam()
        {
            UInt32 StartAdr, n;
            int i, pos;

            ProtData ReqData = new ProtData(3);

            //Прочитать заголовок подсистемы из прибора;
            StartAdr = 0;
            n = 7;
            // Modbus function 0x10 writes 7 registers starting at register 0; the register data
            // follows in the next AddReq.
            ReqData.AddReq(new byte[] { CurAddr, 0x10, ProtData.Hi(StartAdr), ProtData.Lo(StartAdr), ProtData.Hi(n), ProtData.Lo(n) });
            ReqData.AddReq(new byte[] { 14, 0, 0, 0, 0, 0, 0, 0, 9, 0, 0, 0, 0, 0, 0x10 });            
            int rt, err = 0;
            // The write is retried up to iNumTry counted tries. Any non-zero result after that
            // makes the method return -1.
            do
            {
                rt = cProtocol.Transmit(ReqData);
                if (rt != -2) err++;
                if (rt == -5) err = iNumTry;
            } while ((rt != 0) && err < iNumTry);

            if (rt != 0) return -1;
            if (fSetProgr != null) fSetProgr(15);

            for (pos = 0; pos < 6; pos++)
            {
                // Each subsystem's header is 20 registers. Subsystem 0 starts at 0x0102 and
                // subsystem 5 at 0x0102 + 100 = 0x0166.
                StartAdr = (UInt32)(0x0102 + 20 * pos);
                n = 20;
                ReqData.Init();
                ReqData.RFunc = 0x1f;
                ReqData.AddReq(new byte[] { CurAddr, 4, ProtData.Hi(StartAdr), ProtData.Lo(StartAdr), ProtData.Hi(n), ProtData.Lo(n) });
                err = 0;
                do
                {
                    cProtocol.AddHeader = "Чтение " + (pos + 1).ToString() + "-й подсистемы";
                    rt = cProtocol.Transmit(ReqData);
                    if (rt != -2) err++;
                    if (rt == -5) err = iNumTry;
                } while ((rt != 0) && err < iNumTry);

                if (rt != 0) return -1;

                if (fSetProgr != null) fSetProgr(20 + pos * 10);
                i = 0;
                // The response starts with a 3-byte header (address, function, byte count), so k =
                // 3 is the first data byte. Adding 8 skips the first four registers, and names
                // start at byte 11. Eight 4-byte names then end at byte 43, which is exactly 3 +
                // 40 bytes.
                int k = 3;
                ElfParam[pos, i] = "Причина ненаработки";
                ElfCodeParam[pos, i] = 0;
                i++;
                ElfParam[pos, i] = "Наработка";
                ElfCodeParam[pos, i] = 1;
                i++;
                k = k + 8;
                ParamCount[pos] = 2;
                for (int j=2;j<10;j++)
                {
                    // An all-NUL slot converts to an empty string and is skipped, so entries stay
                    // packed. For example, if only slots 2 and 5 are named, entry 2 gets code 2,
                    // entry 3 gets code 5, and ParamCount is 4.
                    ElfParam[pos, i] = SlConvert(Encoding.Default.GetString(ReqData.Response, k, 4));
                    if (ElfParam[pos,i].Length>0) {
                        ElfCodeParam[pos,i] = j;
                        i++;
                        ParamCount[pos]++;
                    }
                    k = k + 4;
                }           
            }
            return 0;
        }

        /// <summary>
        /// Builds a display name from a 4-byte device field. '/', '\\' and '^' are replaced by
        /// fixed suffixes and NULs are dropped. Any other character is lowercased unless it is at
        /// input position 0. For example, "AB/" + NUL gives "Ab_под". If the first byte is a NUL,
        /// the next character is lowercased too.
        /// </summary>
        private string SlConvert(String psl)
        {
            String pRet = "";
            int ii = psl.Length;
            for (int i=0;i<ii;i++) {
                if (psl[i] == '/') pRet += "_под";
                else if (psl[i] == '\\') pRet += "_обр";
                else if (psl[i] == '^') pRet += "_лим";
                else if (psl[i]!='\0')
                {
                    if (i>0) pRet += Char.ToLower(psl[i]);
                    else pRet += psl[i];
                }
            }
            return pRet;
        }
        
        /// <summary>
        /// Adds one child per subsystem that has at least one device-named slot (ParamCount &gt;
        /// 2), with ParamCode set to the subsystem index. Each subsystem child gets one leaf per
        /// packed entry, with ParamCode set to the slot number; the decoders combine both codes
        /// into a byte offset. The call expects ReadSysParam to have run.
        /// </summary>
        public void AddSysParam(TreeLogic.TreeData pData)
        {
            for (int pos = 0; pos < 6; pos++)
            {
                if (ParamCount[pos] > 2)
                {

                    TreeLogic.TreeData pNode = pData.AddNewItem((pos+1).ToString() + "-я подсстема");
                    pNode.PrbNodeType = (int)TreeModel.UtNodeTypes.uChannelSys;
                    pNode.NodeType = (int)TreeModel.PrbNodeTypes.ptChannel;
                    pNode.TechType = (int)TreeModel.TechTypes.tSubSystem;

                    pNode.ParamCode = pos;

                    for (int i=0;i<ParamCount[pos];i++) {
                        // Under the ParamCode 9 folder, entry 1 (code 1) gets no leaf, so
                        // ReadCurrParam never reads it.
                        if ((pData.ParamCode == 9) && (i == 1)) continue;

                        TreeLogic.TreeData pCh = new TreeData(CurProject, (int)TreeModel.NodeTypes.ntParam, (int)TreeModel.NodeTypes.ntFolder);
                        pCh.Name = ElfParam[pos,i];
                        pCh.ParamName = ElfParam[pos, i];
                        // The leaf is added through AddNewItemCopy of the temporary pCh, and the
                        // node it returns is the one configured below.
                        TreeLogic.TreeData pNm = pNode.AddNewItemCopy(pCh);
                        pNm.ParamCode = ElfCodeParam[pos,i];
                        pNm.NodeType = (int)TreeModel.PrbNodeTypes.ptChannel;
                        pNm.PrbNodeType = (int)TreeModel.TechPrbNodeTypes.tptParam;
                        pNm.TechType = (int)TreeModel.TechTypes.tSubSystem;
                        // Entry 0 is typed as a word and every other entry as a double. The
                        // decoders pick an integer or a float read from this VarType.
                        if (i == 0) pNm.VarType = (int)DictLogic.VarTypes.valWord;
                        else pNm.VarType = (int)DictLogic.VarTypes.valDouble;
                    }

                }
            }
        }

        /// <summary>
        /// Чтение параметра по коду
        /// </summary>
        private TreeLogic.TreeData ReadParam(byte ParamCode)
        {
            return null;
        }

        /// <summary>
        /// Установка параметра в приборе
        /// </summary>
        private void SetParam()
        {

        }

        /// <summary>
        /// Чтение серийного номера прибора
        /// </summary>
        public override int ReadSerial(out string Serial)
        {
            // Reads 21 registers from register 834 with function 4, giving 42 data bytes after the
            // 3-byte header. The device must already be open, as ReadConfig arranges.
            ProtData ReqData = new ProtData(3);

            ReqData.AddReq(new byte[] { CurAddr, 4, ProtData.Hi(834), ProtData.Lo(834), ProtData.Hi(21), ProtData.Lo(21) });
            CurProject.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(), "Чтение серийного номера");
            int rt, err = 0;
            do
            {
                rt = cProtocol.Transmit(ReqData);
                if (rt != -2) err++;
                if (rt == -5) err = iNumTry;
            } while ((rt != 0) && err < iNumTry);

            // Serial is assigned before the failure check, so the out parameter is set on every
            // path.
            Serial = "";
            if (rt != 0) return -1;

            int i;

            // Concatenates the decimal text of data bytes 3..10 with no separator; for example,
            // bytes 1, 23, 0 give "1230".
            for (i=0;i<8;i++) {
                Serial += ReqData.Response[i+3].ToString();
            }

            // Byte 44 is the last of the 45 response bytes (3 header bytes + 42 data bytes).
            mArhType = (ReqData.Response[44] >> 2) & 0x0001;

            return 0;
        }


        /// <summary>
        /// Вычисляет регистр тек. часа соответствующего архива
        /// </summary>
        private UInt32 RegCurArh(int ArhType)
        {
            // Codes 2, 3, 4, 5, 7 and 8 map to 0, 16, 32, 48, 64 and 80, a step of 16 registers;
            // for example, code 4 gives 32. Any other code gives 65535.
            if (ArhType == 2) return 0;
            else if (ArhType == 3) return 16;
            else if (ArhType == 4) return 32;
            else if (ArhType == 5) return 48;
            else if (ArhType == 7) return 64;
            else if (ArhType == 8) return 80;
            return 65535;
        }

        private UInt32 RegIncArh(int ArhType)
        {
            // This follows the same mapping as RegCurArh, offset by 5; for example, code 4 gives
            // 37. Any other code gives 65535.
            if (ArhType == 2) return 5;
            else if (ArhType == 3) return 21;
            else if (ArhType == 4) return 37;
            else if (ArhType == 5) return 53;
            else if (ArhType == 7) return 69;
            else if (ArhType == 8) return 85;
            return 65535;
        }

        /// <summary>
        /// Чтение глубинного архива
        /// </summary>
        public override int GetPrbArhive(ref PriborQuery pData)
        {
            // Opens the device and writes the start request. It then keeps reading one
            // 120-register block per pass and stores each raw response, and finally closes the
            // device and decodes everything in RedrawArray. It returns 0 once the loop has ended,
            // even if the loop stopped on an error or a user break.
            ArrayList ReadList = new ArrayList();
            int rt, err, i;
            int BreakFlag = 0;
            int NoGoodDate = 0;
            UInt32  StartAdr, StartAdrLogicChannel, ReadAdr, ReadLen, n;
            ProtData ReqData;
            ProtData WriteData = new ProtData(3);

            pData.InfoStat = "Прочитано 0 записей";
            Device.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(), "Чтение архива: " + pData.CurData.Name);

            if (Device.OpenDevice() == -1)
            {
                System.Windows.Forms.MessageBox.Show("Нет связи с прибором - проверьте параметры соединения.", "Сообщение", System.Windows.Forms.MessageBoxButtons.OK);
                return -1;
            }

            //Устанавливаем начальную дату
            DateTime dat = pData.dtBeg;

            // The start time is sent as four bytes: year minus 2000, month, day and hour. Minutes
            // and seconds are not sent.
            byte YY, Mon, DD, hh;
            YY  = (byte)(pData.dtBeg.Year - 2000);
            if (YY < 0) YY = 0;
            Mon = (byte)pData.dtBeg.Month;
            DD  = (byte)pData.dtBeg.Day;
            hh  = (byte)pData.dtBeg.Hour;

            // The queried folder's ParamCode (26, 27 or 28 from ReadConfig) goes in the eighth
            // data byte.
            byte IskMonth = (byte)pData.CurData.ParamCode;

            // Устанавливаем регистр начальной даты чтения
            StartAdr = 0;
            n = 7;
            ReqData = new ProtData(3);
            // A 7-register write from register 0 (function 0x10, 14 = 7 × 2 data bytes). The data
            // bytes are year, month, day, hour, three zeros, IskMonth, 960 as high and low bytes,
            // three zeros and 98, 14 bytes in all.
            ReqData.AddReq(new byte[] { CurAddr, 0x10, ProtData.Hi(StartAdr), ProtData.Lo(StartAdr), ProtData.Hi(n), ProtData.Lo(n), 14 });
            StartAdrLogicChannel = 960;
            ReqData.AddReq(new byte[] { YY, Mon, DD, hh, 0, 0, 0, IskMonth, ProtData.Hi(StartAdrLogicChannel), ProtData.Lo(StartAdrLogicChannel), 0, 0, 0, 98 });

            err = 0;
            // Unlike most loops in this class, every failed try counts here, -2 included.
            do
            {
                rt = cProtocol.Transmit(ReqData);
                err++;
                if (rt == -5) err = iNumTry;
            } while ((rt != 0) && err < iNumTry);
            if (rt != 0) return -1;

            // Each pass reads the same 120 registers from register 256. A response holds 3 header
            // bytes and 240 data bytes, and the whole response is kept as one record.
            ReadAdr = 256;
            ReadLen = 120;
            //Цикл перед началом которого устанавливается счетчик прочитанных записей
            do
            {
                // A new ProtData is created on every pass, so each list entry keeps its own
                // response buffer.
                ReqData = new ProtData(3);
                ReqData.AddReq(new byte[] { CurAddr, 4, ProtData.Hi(ReadAdr), ProtData.Lo(ReadAdr), ProtData.Hi(ReadLen), ProtData.Lo(ReadLen) });
                err = 0; rt = 0;
                do
                {
                    //Ожидание готовности
                    System.Threading.Thread.Sleep(10);
                    rt = cProtocol.Transmit(ReqData);
                    err++;
                    if (rt == -5) err = iNumTry;
                    // After a failed read, the start request is written again with the date of the
                    // last parsed record, and the read is retried. rt = 10 forces another pass;
                    // err keeps counting, so the read is tried 3 times in all.
                    if ((rt != 0) && (err < 3))
                    {
                        i = 0;
                        do
                        {
                            WriteData.Init();
                            // StartAdr and n still hold 0 and 7 from the first write, so the same
                            // registers are rewritten. Here the header and all 14 data bytes go
                            // into one AddReq. dat holds the last parsed record date, or dtBeg if
                            // no record has been parsed yet.
                            WriteData.AddReq(new byte[] { CurAddr, 0x10, ProtData.Hi(StartAdr), ProtData.Lo(StartAdr), ProtData.Hi(n), ProtData.Lo(n), 14, (byte)(dat.Year - 2000), (byte)dat.Month, (byte)dat.Day, (byte)dat.Hour, 0, 0, 0, IskMonth, ProtData.Hi(StartAdrLogicChannel), ProtData.Lo(StartAdrLogicChannel), 0, 0, 0, 98 });
                            rt = cProtocol.Transmit(WriteData);
                            i++;
                        } while ((rt != 0) && i < iNumTry);
                        // If every rewrite attempt fails, this break leaves the read loop with rt
                        // non-zero, and the outer loop then stops.
                        if (rt != 0) break;
                        rt = 10;
                    }
                } while ((rt != 0) && err < 3);

                if (rt != 0)
                {
                    // Responses gathered before the failure stay in ReadList and are still decoded
                    // below.
                    BreakFlag = 1;
                    break;
                }
                
                // The status text shows the count before this record is added.
                pData.InfoStat = "Прочитано " + pData.ProgressPos.ToString() + " записей";
                pData.ProgressPos++;
               
                // Data byte 4 holds the year, byte 3 the month, byte 6 the day and byte 5 the
                // hour, the same positions RedrawArray uses. A year byte of 255 stops reading
                // before this response is added.
                YY = ReqData.Response[4];
                //Если байт года 255 - заканчиваем чтение
                if (YY == 255) 
                {
                    BreakFlag = 1;
                    break;
                }
                try
                {
                    // dat is updated so that a retry restarts from this record. A year byte over
                    // 100 counts as a bad date even when the DateTime can be built. A good date
                    // resets the counter, so the fourth bad date in a row sets BreakFlag, and that
                    // record is still added.
                    dat = new DateTime(YY + 2000, ReqData.Response[3], ReqData.Response[6]);
                    Device.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(), "Разбор даты: " + dat);
                    if (YY>100) {
                        NoGoodDate++;
                        if (NoGoodDate > 3) BreakFlag = 1; 
                        Device.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(), "Неверная дата");
                    } else NoGoodDate = 0;
                }
                catch
                {
                        NoGoodDate++;
                        if (NoGoodDate > 3) BreakFlag = 1;
                        Device.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(), "Ошибка разбора даты");
                }
                
                // A break request from the caller still lets the current record be added before
                // the loop ends.
                if (pData.BreakRead == 1) BreakFlag = 1;
                //Добавление PDU в список обработки
                ReadList.Add(ReqData);
            } while (BreakFlag == 0);
            Device.CloseDevice();       //Закрываем устройство
            RedrawArray(ReadList, ref pData);
            return 0;
        }

        public override int GetPrbCurrent(ref PriborQuery pQuery)
        {
            // ParamCode 9 reads current values; any other code goes to ReadCurrTimer. The results
            // of both are ignored, so this method always returns 0.
            if (pQuery.CurData.ParamCode == 9) ReadCurrParam(pQuery);
            else ReadCurrTimer(pQuery);
            return 0;
        }

        /// <summary>
        /// Writes a start request with only IskMonth set, reads one 120-register block, and decodes
        /// one value per channel from it. The nesting is the same as in RedrawArray, but values are
        /// timestamped with the read time.
        /// </summary>
        private int ReadCurrParam(PriborQuery pQuery)
        {
            ArrayList ReadList = new ArrayList();
            int rt, err;
            UInt32 StartAdr, StartAdrLogicChannel, n;
            int i;
            ProtData ReqData = new ProtData(3);

            pQuery.InfoStat = "Прочитано 0 записей";
            Device.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(), "Чтение текущих данных: " + pQuery.CurData.Name);

            if (Device.OpenDevice() == -1)
            {
                System.Windows.Forms.MessageBox.Show("Нет связи с прибором - проверьте параметры соединения.", "Сообщение", System.Windows.Forms.MessageBoxButtons.OK);
                return -1;
            }

            byte YY;
            YY = (byte)(pQuery.dtBeg.Year - 2000);
            if (YY < 0) YY = 0;

            // 9 matches the ParamCode of the folder that routes here.
            byte IskMonth = 9;

            StartAdr = 0;
            n = 7;
            ReqData.AddReq(new byte[] { CurAddr, 0x10, ProtData.Hi(StartAdr), ProtData.Lo(StartAdr), ProtData.Hi(n), ProtData.Lo(n), 14 });
            // All date and channel bytes are zero; only the eighth data byte (IskMonth) is set.
            ReqData.AddReq(new byte[] { 0, 0, 0, 0, 0, 0, 0, IskMonth, 0, 0, 0, 0, 0, 0 });
            StartAdrLogicChannel = 960;

            err = 0;
            do
            {
                rt = cProtocol.Transmit(ReqData);
                if (rt != -2) err++;
                if (rt == -5) err = iNumTry;
            } while ((rt != 0) && err < iNumTry);
            if (rt != 0)
            {
                Device.CloseDevice();
                return -1;
            }

            StartAdr = 256;
            n = 120;
            ReqData = new ProtData(3);
            ReqData.AddReq(new byte[] { CurAddr, 4, ProtData.Hi(StartAdr), ProtData.Lo(StartAdr), ProtData.Hi(n), ProtData.Lo(n) });
            err = 0;
            do
            {
                System.Threading.Thread.Sleep(10);
                rt = cProtocol.Transmit(ReqData);
                if (rt != -2) err++;
                if (rt == -5) err = iNumTry;
            } while ((rt != 0) && err < iNumTry);
            // The device is closed before rt is checked, so both the success and failure paths
            // close it.
            Device.CloseDevice();       //Закрываем устройство
            if (rt != 0) return -1;
                
            pQuery.InfoStat = "Прочитано " + pQuery.ProgressPos.ToString() + " записей";
            pQuery.ProgressPos++;

            YY = ReqData.Response[4];
            float fVal;
            i = 0;
            PriborData pCData;
            // pQuery.Items are subsystem queries, and their Items are channel queries. One
            // PriborData per channel is appended to pQuery.CData.Items in this nested order.
            for (int j = 0; j < pQuery.Items.Count; j++)
            {
                PriborQuery pp = (PriborQuery)pQuery.Items[j];
	            for (int k = 0; k < pp.Items.Count; k++){
                    PriborQuery pCh = (PriborQuery)pp.Items[k];
                    pCData = new PriborData();
                    pCData.CurData = pCh.CurData;
                    pQuery.CData.Items.Add(pCData);
                    pCData.DataType = 2;
                    pCData.VarType = pCh.CurData.VarType;
                    pCData.ParamName = pCh.CurData.Name;
                    pCData.DBCode = pCh.CurData.DBCode;
                    // Offset is 7 + subsystem ParamCode (pos) × 40 + slot × 4, as in RedrawArray.
                    UInt32 adrIn = (UInt32)(7 + pp.CurData.ParamCode * 40 + pCh.CurData.ParamCode * 4);

                    //Чтение аналогового параметра
                    fVal = BitConverter.ToSingle(ReqData.Response, (int)adrIn);
                    DateTime dTime = DateTime.Now;
                    
                    // Entry 0 (a word) is an integer, as RedrawArray reads it.
                    pCData.CRValue.AddValue(1, 1, dTime, DateTime.Now, pCData.VarType == (int)DictLogic.VarTypes.valDouble ? (object)fVal : ProtData.BytesToLong(ReqData.Response, (int)adrIn), pCh);
                    adrIn += 4;
                    i++;
                }
            }
            pQuery.ProgressPos++;
            return 0;
        }

        /// <summary>
        /// Each code opens and closes the device on its own. A failed read or an unparseable date
        /// returns without adding any data.
        /// </summary>
        private void ReadCurrTimer(PriborQuery pQuery)
        {
            ProtData ReqData;
            int rt, err;
            int y, m, d, h, min;
            DateTime TimePrb;
            PriborData pData;
            
            // Code 49 reads 3 registers from register 0. Byte 3 is the month, byte 4 the year
            // minus 2000, byte 5 the hour, byte 6 the day and byte 8 the minute. Of the three
            // codes, only this branch sets ReadStatus.
            if (pQuery.CurData.ParamCode == 49)
            {
                ReqData = new ProtData(3);
                ReqData.AddReq(new byte[] { CurAddr, 4, 0, 0, 0, 3 });            //Запрос на чтение времени
                err = 0; y = 0;
                if (Device.OpenDevice() == -1)
                {
                    System.Windows.Forms.MessageBox.Show("Нет связи с прибором - проверьте параметры соединения.", "Сообщение", System.Windows.Forms.MessageBoxButtons.OK);
                    return;
                }
                pQuery.ProgressPos++;
                CurProject.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(), "Чтение времени прибора");
                do
                {
                    rt = cProtocol.Transmit(ReqData);
                    if (rt != -2) err++;
                    if (rt == -5) err = iNumTry;
                } while ((rt != 0) && err < iNumTry);
                pQuery.ProgressPos++;
                Device.CloseDevice();       //Закрываем устройство
                if (rt != 0) return;
                y = ReqData.Response[4] + 2000;
                m = ReqData.Response[3];
                d = ReqData.Response[6];
                h = ReqData.Response[5];
                min = ReqData.Response[8];
                try
                {
                    TimePrb = new DateTime(y, m, d, h, min, 0);
                }
                catch
                {
                    return;
                }
                pData = new PriborData();
                pData.CurData = pQuery.CurData;
                pQuery.CData.Items.Add(pData);
                pData.DataType = 2;
                pData.VarType = pData.CurData.VarType;
                pData.DBCode = pData.CurData.DBCode;
                // The device time is stored as the value, while the sample time is the local read
                // time.
                pData.CRValue.AddValue(1, 1, DateTime.Now, DateTime.Now, TimePrb, pQuery);
                pQuery.ReadStatus  = 1;
                pQuery.ProgressPos++;
            } else if (pQuery.CurData.ParamCode == 50)
            {
                ReqData = new ProtData(3);
                // Code 50 reads 2 registers from register 4 × 256 = 1024. Bytes 3, 4 and 5 give
                // year minus 2000, month and day, stored as a DateTime value. This branch does not
                // advance ProgressPos.
                ReqData.AddReq(new byte[] { CurAddr, 4, 4, 0, 0, 2 });            //Запрос на чтение версии ПО
                err = 0; y = 0;
                if (Device.OpenDevice() == -1)
                {
                    System.Windows.Forms.MessageBox.Show("Нет связи с прибором - проверьте параметры соединения.", "Сообщение", System.Windows.Forms.MessageBoxButtons.OK);
                    return;
                }
                CurProject.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(), "Чтение версии ПО");
                do
                {
                    rt = cProtocol.Transmit(ReqData);
                    if (rt != -2) err++;
                    if (rt == -5) err = iNumTry;
                } while ((rt != 0) && err < iNumTry);
                Device.CloseDevice();       //Закрываем устройство
                if (rt != 0) return;
                y = ReqData.Response[3] + 2000;
                m = ReqData.Response[4];
                d = ReqData.Response[5];
                TimePrb = DateTime.MinValue;
                try
                {
                    TimePrb = new DateTime(y, m, d);
                }
                catch
                {
                    return;
                }
                pData = new PriborData();
                pData.DataType = 2;
                pData.CurData = pQuery.CurData;
                pData.VarType = pData.CurData.VarType;
                pData.DBCode = pData.CurData.DBCode;
                pQuery.CData.Items.Add(pData);
                pData.CRValue.AddValue(1, 1, DateTime.Now, DateTime.Now, TimePrb, pQuery);
            } else if (pQuery.CurData.ParamCode == 51)
            {
                ReqData = new ProtData(3);
                // Code 51 reads 2 registers from register 3 × 256 + 79 = 847, with the same byte
                // layout as code 50.
                ReqData.AddReq(new byte[] { CurAddr, 4, 3, 79, 0, 2 });            //Запрос на чтение даты конфигурации
                err = 0; y = 0;
                if (Device.OpenDevice() == -1)
                {
                    System.Windows.Forms.MessageBox.Show("Нет связи с прибором - проверьте параметры соединения.", "Сообщение", System.Windows.Forms.MessageBoxButtons.OK);
                    return;
                }
                pQuery.ProgressPos++;
                CurProject.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(), "Чтение даты конфигурации");
                do
                {
                    rt = cProtocol.Transmit(ReqData);
                    if (rt != -2) err++;
                    if (rt == -5) err = iNumTry;
                } while ((rt != 0) && err < iNumTry);
                pQuery.ProgressPos++;
                Device.CloseDevice();       //Закрываем устройство
                if (rt != 0) return;
                y = ReqData.Response[3] + 2000;
                m = ReqData.Response[4];
                d = ReqData.Response[5];
                TimePrb = DateTime.MinValue;
                try
                {
                    TimePrb = new DateTime(y, m, d);
                }
                catch
                {
                    return;
                }
                pData = new PriborData();
                pData.DataType = 2;
                pData.CurData = pQuery.CurData;
                pData.VarType = pData.CurData.VarType;
                pData.DBCode = pData.CurData.DBCode;
                pQuery.CData.Items.Add(pData);
                pData.CRValue.AddValue(1, 1, DateTime.Now, DateTime.Now, TimePrb, pQuery);
                pQuery.ProgressPos++;
            }
        }

        /// <summary>
        /// Decodes the raw responses collected by GetPrbArhive. Each response adds one value to
        /// every channel's PriborData, so N usable responses give N values per channel.
        /// </summary>
        private void RedrawArray(ArrayList pList, ref PriborQuery pQuery)
        {
            ProtData ReqData;
            int YY;
            DateTime dTim = DateTime.Now;
            //Дата получения данных

            PriborData pCData = pQuery.CData;
            // The first pass creates the PriborData objects in the same subsystem and channel
            // order as the decode loop below, so the running index cc finds each channel's object.
            // cc restarts at 0 for each response.
            for (int j = 0; j < pQuery.Items.Count; j++)
            {
                PriborQuery pp = (PriborQuery)pQuery.Items[j];
                for (int k = 0; k < pp.Items.Count; k++)
                {
                    PriborQuery pCh = (PriborQuery)pp.Items[k];
                    PriborData pVal = new PriborData();
                    pVal.CurData = pCh.CurData;
                    pQuery.CData.Items.Add(pVal);

                }
            }

            for (int j = 0; j < pList.Count; j++)
            {
                ReqData = (ProtData)pList[j];

                // Only the 2-hour archive type includes the hour from byte 5; the other three
                // types use the date only. If TypeArh matches none of them, dTim keeps its
                // previous value, which starts as the current time. A record whose date cannot be
                // built is skipped entirely.
                try {
                    YY = ReqData.Response[4] + 2000;
                    if (pQuery.CurData.TypeArh == (int)TreeModel.TechTypes.tArch2Hour) dTim = new DateTime(YY, ReqData.Response[3], ReqData.Response[6], ReqData.Response[5], 0, 0);
                    else if (pQuery.CurData.TypeArh == (int)TreeModel.TechTypes.tArch1Hour) dTim = new DateTime(YY, ReqData.Response[3], ReqData.Response[6]);
                    else if (pQuery.CurData.TypeArh == (int)TreeModel.TechTypes.tArchDay) dTim = new DateTime(YY, ReqData.Response[3], ReqData.Response[6]);
                    else if (pQuery.CurData.TypeArh == (int)TreeModel.TechTypes.tArchMon) dTim = new DateTime(YY, ReqData.Response[3], ReqData.Response[6]);
                } catch {
                    continue;
                }

                int cc = 0;
                int IK;
                //Перебор подсистем
                for (int k = 0; k < pQuery.Items.Count; k++){
                    PriborQuery pp = (PriborQuery)pQuery.Items[k];
                    //Перебор каналов
                    for (int j1 = 0; j1 < pp.Items.Count; j1++)
                    {
                        PriborQuery pCh = (PriborQuery)pp.Items[j1];
                        PriborData pVal = (PriborData)pCData.Items[cc];

                        pVal.DataType = 2;
                        pVal.VarType = pCh.CurData.VarType;
                        pVal.ParamName = pCh.CurData.Name;
                        pVal.DBCode = pCh.CurData.DBCode;
                        // For example, subsystem 1 and slot 3 give 7 + 40 + 12 = 59. A double is
                        // read as a float; any other VarType is read through BytesToLong.
                        IK = 7 + pp.CurData.ParamCode * 40 + pCh.CurData.ParamCode * 4;
                        object val;
                        if (pVal.VarType == (int)DictLogic.VarTypes.valDouble)
                        {
                            val = BitConverter.ToSingle(ReqData.Response, IK);
                        } else {
                            val = ProtData.BytesToLong(ReqData.Response, IK);
                        }

                        pVal.CRValue.AddValue(1, 1, dTim, System.DateTime.Now, val, pCh);

                        pCh.ReadStatus = 1;
                        IK += 4;
                        cc++;
                    }
                }
            }
        }

        public override int GetProgressMax(PriborQuery pQuery)
        {
            // The default of 5 applies when TypeArh matches none of the cases. Day and month spans
            // are cast to int before dividing, so 75.5 days gives 75 / 30 = 2.
            int ResVal = 5;
            TimeSpan ts = pQuery.dtEnd - pQuery.dtBeg;
            if (pQuery.CurData.TypeArh == (int)TreeModel.TechTypes.tArch2Hour) ResVal = (int)ts.TotalHours;
            else if (pQuery.CurData.TypeArh == (int)TreeModel.TechTypes.tArch1Hour) ResVal = (int)ts.TotalDays;                              //Часовой архив
            else if (pQuery.CurData.TypeArh == (int)TreeModel.TechTypes.tArchDay) ResVal = (int)ts.TotalDays / 30;
            else if (pQuery.CurData.TypeArh == (int)TreeModel.TechTypes.tArchMon) ResVal = (int)ts.TotalDays / 30;
            else if (pQuery.CurData.TypeArh == (int)TreeModel.TechTypes.tArchEv) ResVal = (int)ts.TotalDays;
            else if (pQuery.CurData.TypeArh == (int)TreeModel.TechTypes.tArchSec) ResVal = (int)ts.TotalDays;
            else if (pQuery.CurData.TypeArh == (int)TreeModel.TechTypes.tPribor) ResVal = 3;
            return ResVal;
        }

        public override int CheckExProtocol(ProtocolType pNProt)
        {
            // Only ModBus is reported as supported (1); every other protocol gives 0.
            if (pNProt == ProtocolType.ModBus) return 1;
            else return 0;
        }
    }
}
