/*
 * Drives one metering device over the USP1 protocol (see CheckExProtocol). It reads the device
 * identity, builds a tree of archive, subsystem and parameter nodes, and later reads current
 * values, archive records and clock values back through that tree. ReadSerial must run first in
 * each entry point, because it sets ProtVersion, and every frame layout, tree shape and date
 * decoding branches on that value. At configuration time, ReadParamBySys surveys the subsystems
 * once, caches the result in RequeryData and copies it under each archive node. The entry codes
 * kept in ParamCode (low nibble = kind, 0x0d = two-byte runtime, flag 0x8000) later fix the byte
 * offsets that ReadArchParamBySys and ReadCurrParamBySys read values from. Every exchange goes
 * through the same Transmit retry loop.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using WelviDex.TreeLogic;


namespace WelviDex.TallaRen
{
    /// <summary>
    /// Device class whose public overrides are the entry points. The fields below carry state
    /// between calls, so any method that tests ProtVersion depends on ReadSerial having run in the
    /// same object.
    /// </summary>
    class PriborElf_USP1 : PriborClass
    {
        /// <summary>
        /// Names of the four archive kinds. They are the same texts ReadConfig gives its archive
        /// nodes.
        /// </summary>
        private string[] mArhiv = 
        {
            "Мгновенные значения", 
            "Почасовой архив", 
            "Посуточный архив", 
            "Помесячный архив" 
        };

        /// <summary>
        /// Table of names for up to 6 subsystems × 10 parameters, read by AddSysParam. ElfCodeParam
        /// holds the codes at the same indices, and ParamCount[i] gives how many entries of row i
        /// are in use.
        /// </summary>
        string[,] ElfParam = new string[6, 10];
        /// <summary>
        /// Parameter codes paired index-for-index with ElfParam. AddSysParam copies them into
        /// ParamCode of the nodes it builds.
        /// </summary>
        int[,] ElfCodeParam = new int[6, 10];

        /// <summary>
        /// Cache of the subsystem survey. ReadConfig creates a new one on every run, ReadParamBySys
        /// fills it on its first call and then copies its children under each archive node.
        /// </summary>
        TreeData RequeryData;
        /// <summary>
        /// Per-subsystem entry counts used by AddSysParam. ReadConfig allocates six zero entries
        /// before reading the archives.
        /// </summary>
        int[] ParamCount;

        /// <summary>
        /// Set by ReadSerial to 1, 3 or 4 from byte 20 of the identification reply. Because only
        /// these three values occur, a test "&gt; 3" in this class selects version 4.
        /// </summary>
        int ProtVersion;

        /// <summary>
        /// 0 tells ReadParamBySys to survey the device; it sets 1 once the survey is done.
        /// ReadConfig sets 0 at its start and again when the instant-value survey found nothing.
        /// </summary>
        int ExReq = 0; //Проверять ессть ли уже запрос в массиве

        /// <summary>
        /// Result and attempt counter of the exchange in ReadParamNoSys. The other methods declare
        /// locals with these names and leave these fields alone.
        /// </summary>
        int hRes = 0;
        int iCount = 0;

        /// <summary>
        /// Only creates the empty MParam list. The tree and the protocol state come from ReadConfig
        /// and ReadSerial.
        /// </summary>
        public PriborElf_USP1()
        {
            this.MParam = new System.Collections.ArrayList();
        }

        /// <summary>
        /// Чтение конфигурациии конкретного счетчика
        /// </summary>
        /// <returns>Возвращает элемент UTTreeData</returns>
        public override Int32 ReadConfig(out TreeData pNodePrb)
        {
            // Root device node. Its Connection is the device's connection parameters, with the bus
            // address of this instance written in.
            pNodePrb = new TreeData(CurProject, 5, 1);
            pNodePrb.Name = "Эльф";
            pNodePrb.NodeType = 3;
            pNodePrb.TechType = 1; //UTSchema.TechType=1 //Тип для дерева устройтв
            pNodePrb.DataCode = -1;
            pNodePrb.Connection = Device.cConnParam;
            pNodePrb.Connection.PriborAddr = this.CurAddr;

            // A fresh cache plus ExReq = 0 makes the first ReadParamBySys call of this run survey
            // the device, instead of reusing the nodes of an earlier run.
            RequeryData = new TreeData(CurProject, 5, 1);
            ExReq = 0;
            
            Device.cQuery = new PriborQuery();

            // If the device cannot be opened, a message box is shown and -1 is returned before any
            // request is sent.
            if (Device.OpenDevice() == -1)
            {
                MessageBox.Show("Нет связи с прибором - проверьте параметры соединения.", "Сообщение", MessageBoxButtons.OK);
                return -1;
            }

            // Progress steps seen during a configuration read: 3 here, 10 after the serial number,
            // 30 to 90 during a subsystem survey, and 100 at the end.
            fSetProgr(3);

            // ReadSerial sets SerialNum and ProtVersion. Everything below tests ProtVersion, so
            // this call must come first; on failure -1 is returned and no archive nodes are added.
            if (this.ReadSerial(out this.SerialNum) < 0) return -1;
            pNodePrb.Name += " (" + SerialNum + ")";

            fSetProgr(10);
            ParamCount = new int[6];

            CurProject.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(), "Чтение параметров");

            //Помесячный архив может быть одного из двух типов
            //в зависимости от версии прибора или конфигурации
            Int32 vMonthType = 1;
            // Only version 4 asks the device for the monthly kind. Older versions keep vMonthType
            // at 1, but still get both monthly nodes through the ProtVersion < 4 tests below.
            if (ProtVersion == 4)
                vMonthType = GetMonthType();

            TreeData pDataArch;
            TreeData pParamband;

            //Чтение мгновенных данных Эльфа
            pDataArch = pNodePrb.AddNewItem("Мгновенные значения");
            // Instant node gets NodeType 4 and code 9, while the archive nodes get NodeType 3.
            // Code 9 is also what makes ReadParamBySys drop runtime leaves and set NodeType 5 on
            // the copies.
            pDataArch.NodeType = 4;
            pDataArch.PrbNodeType = 2; //Тип дочернего узла
            pDataArch.TechType = 1; //Тип для дерева устройтв
            pDataArch.ParamCode = 9;

            CurProject.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(), "Чтение параметров эльфа");

            // For version 4, the return value decides whether the instant node stays. A return of
            // 0 means no subsystem reported entries, so the node is removed and ExReq is cleared;
            // the hourly node then runs the survey again.
            if (ProtVersion > 3)
            {
                if (ReadParamBySys(pDataArch) == 0)
                {
                    pNodePrb.Items.Remove(pDataArch);
                    ExReq = 0;
                }
            }
            else
                ReadParamNoSys(pDataArch);


            //Чтение часового архива Эльфа
            pDataArch = pNodePrb.AddNewItem("Почасовой архив");
            // Hourly node (code 26) is the only archive node that also sets Type, here to 5. Code
            // 26 later selects hour-resolution dates in ReadArchParamBySys.
            pDataArch.NodeType = 3;
            pDataArch.PrbNodeType = 2; //Тип дочернего узла
            pDataArch.Type = 5; //Тип дочернего узла подключения
            pDataArch.TechType = 1; //Тип для дерева устройтв
            pDataArch.ParamCode = 26;

            // For version 4 this call normally reuses the survey cached by the instant node and
            // only copies it.
            if (ProtVersion > 3)
                ReadParamBySys(pDataArch);
            else
                ReadParamNoSys(pDataArch);


            //Чтение суточного архива Эльфа
            pDataArch = pNodePrb.AddNewItem("Посуточный архив");
            pDataArch.NodeType = 3;
            pDataArch.PrbNodeType = 2; //Тип дочернего узла
            pDataArch.TechType = 1; //Тип для дерева устройтв
            pDataArch.ParamCode = 27;

            if (ProtVersion > 3)
                ReadParamBySys(pDataArch);
            else
                ReadParamNoSys(pDataArch);


            //Чтение регистров помесячного архива Эльфа
            if (vMonthType == 1 || ProtVersion < 4)
            {
                pDataArch = pNodePrb.AddNewItem("Помесячный архив");
                pDataArch.NodeType = 3;
                pDataArch.PrbNodeType = 2; //Тип дочернего узла
                pDataArch.TechType = 1; //Тип для дерева устройтв
                pDataArch.ParamCode = 28;

                if (ProtVersion > 3)
                    this.ReadParamBySys(pDataArch);
                else
                    this.ReadParamNoSys(pDataArch);
            }


            //Чтение помесячного интегратора Эльфа
            if (vMonthType == 0 || ProtVersion < 4)
            {
                pDataArch = pNodePrb.AddNewItem("Помесячный интегратор");
                pDataArch.NodeType = 3;
                pDataArch.PrbNodeType = 2;
                pDataArch.TechType = 1;
                pDataArch.ParamCode = 25;

                if (ProtVersion > 3)
                    this.ReadParamBySys(pDataArch);
                else
                    this.ReadParamNoSys(pDataArch);
            }


            //Добавление списка параметров таймера
            pDataArch = pNodePrb.AddNewItem("Таймер");
            pDataArch.NodeType = 4;
            pDataArch.PrbNodeType = 2; //Тип дочернего узла
            pDataArch.TechType = 1; //Тип для дерева устройтв
            pDataArch.ParamCode = 31;

            // VarType 7 is copied by ReadCurrTimer onto the value it stores for this leaf.
            pParamband = pDataArch.AddNewItemType("Время", 6);
            pParamband.NodeType = 4;
            pParamband.PrbNodeType = 2;
            pParamband.ParamCode = 49;
            pParamband.TechType = 2;
            pParamband.VarType = 7;

            pParamband = pDataArch.AddNewItemType("Версия ПО", 6);
            pParamband.NodeType = 4;
            pParamband.PrbNodeType = 2;
            pParamband.ParamCode = 50;
            pParamband.VarType = 7;
            pParamband.TechType = 2;



            // The configuration-date child (code 51) is added only for version 4.
            if (ProtVersion == 4)
            {
                pParamband = pDataArch.AddNewItemType("Дата изменения конфигурации", 6);
                pParamband.NodeType = 4;
                pParamband.PrbNodeType = 2;
                pParamband.ParamCode = 51;
                pParamband.TechType = 2;
                pParamband.VarType = 7;
            }


            // Progress ends at 100, the same value GetProgressMax reports.
            fSetProgr(100);
            Device.CloseDevice();
            CurProject.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(), "Чтение конфигурации закончено");
            return 0;
        }

        /// <summary>
        /// Дополнительные запросы для эльфа
        /// </summary>
        /// <returns></returns>
        private int GetMonthType()
        {
            // Sends one request and returns 1 when bit 0x04 of reply byte 12 is set, otherwise 0.
            // For example, byte 0x05 gives 1 and byte 0x03 gives 0. ReadConfig treats 1 as
            // "monthly archive" and 0 as "monthly integrator".
            int Res = 0;
            int iCount = 0;

            ProtData pPD = new ProtData(3);

            TreeData pMonth;
            TreeData pDop = null;

            byte[] pData;

            pData = new byte[11];
            pData[0] = CurAddr;
            pData[1] = 255; pData[2] = 10; pData[3] = 4; pData[5] = 241;
            pData[6] = 4; pData[7] = 3; pData[8] = 53; pData[9] = 37;
            pPD.AddReq(pData);

            // Retry loop used for every exchange in this class. Result 0 ends it. -5 sets the
            // counter to 10, so it ends at once. -2 is not counted, so that attempt is repeated.
            // Any other result counts, which allows at most two counted attempts: for example -1
            // followed by -1 stops after the second try.
            do
            {
                Res = cProtocol.Transmit(pPD);

                if (Res != -2) iCount++;
                if (Res == -5) iCount = 10;
            }
            while ((Res != 0) && (iCount < 2));

            if ((pPD.Response[12] & 0x04) == 0x04)  //Итегратор
                return 1;
            else
                return 0;


        }

        /// <summary>
        /// Чтение параметров идентификации
        /// </summary>
        /// <param name="pDataArch"></param>
        private void ReadParamIdent(TreeData pDataArch)
        {
            // Sends one identification request and adds a child for each reply entry whose low
            // nibble is 13, 0, 3 or 4. Unlike ReadParamNoSys, the count sits at byte 3 and the
            // codes start at byte 4, and every child gets ParamCode 31.
            ProtData pPD = new ProtData(3);

            int Res = 0;
            int iCount = 0;

            TreeData pParamband;
            TreeData pDop = null;

            uint AddrBeg;
            uint coLength;
            int Count, Pos;
            byte Code;
            int RegID;
            int i;
            byte[] pData;

            AddrBeg = 0x0000;
            coLength = 0x0007; //может быть 7, 13 или 25 регистров


            pPD.Init();
            pPD.RFunc = 31;

            pData = new byte[10];
            pData[0] = CurAddr;
            pData[1] = 255; pData[2] = 8; pData[3] = 3; pData[5] = 241;
            pData[6] = 3; pData[7] = 2; pData[8] = 5; pData[9] = 27;
            pPD.AddReq(pData);

            do
            {
                Res = cProtocol.Transmit(pPD);

                if (Res != -2) iCount++;
                if (Res == -5) iCount = 10;
            }
            while ((Res != 0) && (iCount < 2));

            fSetProgr(20);

            // Entry i is read from byte 4 + 2·i, so the third entry (i = 2) is at byte 8.
            Count = pPD.Response[3];
            Pos = 3;
            Res = 0;
            // The four tests compare against different values, so at most one child is added per
            // entry; any other kind adds nothing.
            for (i = 0; i < Count; i++)
            {
                Code = pPD.Response[4 + i * 2];
                if ((Code & 0x0f) == 13) //Наработка
                {
                    pParamband = pDataArch.AddNewItem("Наработка");
                    pParamband.NodeType = 4;
                    pParamband.PrbNodeType = 2;
                    pParamband.TechType = 1; //Тип для дерева устройтв
                    pParamband.ParamCode = 31;
                }
                if ((Code & 0x0f) == 0) //Q
                {
                    pParamband = pDataArch.AddNewItem("Q");
                    pParamband.NodeType = 4;
                    pParamband.PrbNodeType = 2;
                    pParamband.TechType = 1; //Тип для дерева устройтв
                    pParamband.ParamCode = 31;
                }
                if ((Code & 0x0f) == 3) //Хранитель Времени
                {
                    pParamband = pDataArch.AddNewItem("T");
                    pParamband.NodeType = 4;
                    pParamband.PrbNodeType = 2;
                    pParamband.TechType = 1; //Тип для дерева устройтв
                    pParamband.ParamCode = 31;
                }
                if ((Code & 0x0f) == 4) //Объем
                {
                    pParamband = pDataArch.AddNewItem("V");
                    pParamband.NodeType = 4;
                    pParamband.PrbNodeType = 2;
                    pParamband.TechType = 1; //Тип для дерева устройтв
                    pParamband.ParamCode = 31;
                }
            }
        }

        /// <summary>
        /// Чтение конфигурации без системного запроса
        /// </summary>
        /// <param name="pDataArch"></param>
        private void ReadParamNoSys(TreeData pDataArch)
        {
            // Reads the entry list of one archive in a single request, for devices below version 4
            // that get no subsystem survey. Adds a leaf for each recognised entry code directly
            // under the archive node.
            TreeData pParamband;
            int Pos = 7;
            int Count = 0;
            int ParamLen = 0;
            byte Code = 0;
            int BytePos = 4;

            int i, len;
            string StrDop;

            ProtData pPD = new ProtData(3);

            // The archive's code (9, 25, 26, 27 or 28) goes into the frame. Byte 8 is 37 for the
            // instant node (code 9) and 5 for every other node.
            byte RegType = (byte)pDataArch.ParamCode;
            byte coLength = (byte)(RegType == 9 ? 37 : 5);

            byte[] pData;

            pData = new byte[11];
            pData[0] = CurAddr;
            pData[1] = 255; pData[2] = 8; pData[3] = 4; pData[5] = 241;
            pData[6] = 4; pData[7] = 2; pData[8] = coLength; pData[9] = RegType;
            pPD.AddReq(pData);

            // Uses the class fields hRes and iCount, resetting the counter first so an earlier
            // call does not shorten this loop.
            iCount = 0;
            do
            {
                hRes = cProtocol.Transmit(pPD);
                if (hRes != -2) iCount++;

                if (hRes == -5) iCount = 10;
            }
            while ((hRes != 0) && (iCount < 2));



            // Byte 6 of the reply holds the entry count; entry codes start at byte 7, two bytes
            // apart. A failed exchange gives no entries.
            len = hRes == 0 ? pPD.Response[6] : 0;
            for (i = 0; i < len; i++)
            {
                // BytePos restarts at 4 for every entry and becomes 3 only for the idle-reason
                // kind; it ends up as the leaf's VarType.
                BytePos = 4;
                Code = pPD.Response[Pos + i * 2];

                // Dispatch on the low nibble: 13 is runtime (2 data bytes), and 0 (Q), 2 (P1), 3
                // (T), 4 (V) and 0x0b (idle reason) take 4 bytes each. 0x0e adds 4 bytes without a
                // leaf, and any other code is skipped without being counted.
                if ((Code & 0x0f) == 13) //Наработка
                {
                    // Runtime name is numbered when bit 0x80 is clear, otherwise it gets a letter
                    // from GetCharIndex. For example, 0x2D gives "Наработка_2", and 0x8D (bit 0x40
                    // clear, bits 4–5 = 0) gives "Наработка_o".
                    if ((Code & 0x80) == 0)  //Наработка
                    {
                        // Bit 0x20 gives the suffix: "1" or "2".
                        StrDop = ((((Code & 0x20) >> 5) + 1)).ToString();
                        pParamband = pDataArch.AddNewItemType("Наработка_" + StrDop, 6);
                    }
                    else
                        pParamband = pDataArch.AddNewItemType("Наработка_" + GetCharIndex(Code), 6);
                    Count += 2;
                }
                else if ((Code & 0x0f) == 0) //Q
                {
                    // Letter form only when bits 0x80 and 0x40 are both set. Example: 0x30 gives
                    // number 2 and, with 0x10 set, "Q2_обр"; 0xD0 gives GetCharIndex2003 = 1, so
                    // "Qb".
                    if ((Code & 0xc0) != 0xc0)  //Q
                    {
                        StrDop = ((((Code & 0x20) >> 5) + 1)).ToString();
                        if ((Code & 0x10) == 0)
                            StrDop += "_под";
                        else
                            StrDop += "_обр";
                        pParamband = pDataArch.AddNewItemType("Q" + StrDop, 6);
                    }
                    else
                        pParamband = pDataArch.AddNewItemType("Q" + GetCharIndex2003(Code), 6);
                    // Count is the running total of data bytes, advanced by each entry's size;
                    // ParamLen copies it after every counted entry.
                    Count += 4;
                }
                else if ((Code & 0x0f) == 2) //Хранитель времени
                {
                    pParamband = pDataArch.AddNewItemType("P1", 6);
                    Count += 4;
                }
                else if ((Code & 0x0f) == 3) //Хранитель давления
                {
                    // For T the direction bit is 0x40 rather than 0x10, and the letter form
                    // depends on bit 0x80 alone. Example: 0x63 gives "T2_обр".
                    if ((Code & 0x80) == 0)  //Часы реального времени
                    {
                        StrDop = ((((Code & 0x20) >> 5) + 1)).ToString();
                        if ((Code & 0x40) == 0)
                            StrDop += "_под";
                        else
                            StrDop += "_обр";
                        pParamband = pDataArch.AddNewItemType("T" + StrDop, 6);
                    }
                    else
                        pParamband = pDataArch.AddNewItemType("T" + GetCharIndex2003(Code), 6);
                    Count += 4;
                }
                else if ((Code & 0x0f) == 4) //Расход
                {
                    if ((Code & 0xc0) != 0xc0)  //Q
                    {
                        StrDop = ((((Code & 0x20) >> 5) + 1)).ToString();
                        if ((Code & 0x10) == 0)
                            StrDop += "_под";
                        else
                            StrDop += "_обр";
                        pParamband = pDataArch.AddNewItemType("V" + StrDop, 6);
                    }
                    else
                        pParamband = pDataArch.AddNewItemType("V" + GetCharIndex2003(Code), 6);
                    Count += 4;
                }
                else if ((Code & 0x0f) == 0x0b) //Причина простоя
                {
                    // The idle-reason leaf takes VarType 3 instead of 4 through BytePos.
                    BytePos = 3;
                    pParamband = pDataArch.AddNewItemType("Причина ненаработки", 6);
                    Count += 4;
                }
                else
                {
                    // 0x0e entries still advance the byte total, so later sizes stay aligned, but
                    // they create no leaf.
                    if ((Code & 0x0f) == 0x0e)
                    {
                        Count += 4;
                        ParamLen = Count;
                        continue;
                    }
                    else
                        continue;
                }
                // Shared tail for every leaf created. The raw code is kept as ParamCode; its low
                // nibble later decides whether 2 or 4 bytes are decoded.
                pParamband.ParamCode = Code;
                ParamLen = Count;
                pParamband.NodeType = 5;
                pParamband.PrbNodeType = 2;
                pParamband.TechType = 2;
                pParamband.VarType = BytePos;

            }
        }

        /// <summary>
        /// Чтение конфигурации с системным запросом
        /// </summary>
        /// <param name="pDataArch"></param>
        /// <returns></returns>
        private int ReadParamBySys(TreeData pDataArch)
        {
            // Builds the subsystem and parameter subtree of an archive node for version 4. The
            // first call after a reset surveys the device into RequeryData; every call then copies
            // the cached subsystems under pDataArch.
            ProtData pPD = new ProtData(3);
            TreeData pParamband;
            TreeData pDop = null;
            TreeData pDop2 = null;
            TreeData pSubSys;
            // Progress position: starts at 20 and rises by 10 per surveyed subsystem, reaching 90
            // after the seventh.
            int pos = 20;

            int i, Res, len;
            int Count = 0;
            uint AddrBeg;
            uint coLength;
            byte RegSys;
            string StrDop, STrDop2;
            int Pos, LenDops = 0;
            int pos1, pos2, pos3; 
            int BytePos = 4;
            byte Code;
            string st;

            int curpos;

            int i2, i3, i4;
            TreeData pDataArch2;
            TreeData pParamband2;

            


            // The subsystem survey is sent only once per configuration read and kept in
            // RequeryData; later archive nodes copy it. ReadConfig resets ExReq at its start and
            // when nothing was found.
            if (ExReq == 0)
            {
                int iCount = 0;

                AddrBeg = 0x0000;
                coLength = 0x0007; //может быть 7, 13 или 25 регистров

                LenDops = 0;
                pos1 = 0;
                pos2 = 0;

                // Seven subsystem registers are polled: 0x85, 0x95, … up to 0xE5 (0x85 + 6·16).
                // Each frame also carries pDataArch's code, so the survey is made for whichever
                // archive node triggers it, and the result is reused for the others.
                for (i = 0; i < 7; i++)
                {
                    pPD.Init();
                    pPD.RFunc = 31;

                    RegSys = (byte)(0x85 + i * 16);

                    byte[] pData;

                    pData = new byte[11];
                    pData[0] = CurAddr;
                    pData[1] = 255; pData[2] = 8; pData[3] = 4; pData[5] = 241;
                    pData[6] = 4; pData[7] = 2; pData[8] = RegSys; pData[9] = (byte)pDataArch.ParamCode;
                    pPD.AddReq(pData);

                    iCount = 0;
                    do
                    {
                        Res = cProtocol.Transmit(pPD);

                        if (Res != -2) iCount++;
                        if (Res == -5) iCount = 10;
                    }
                    while ((Res != 0) && (iCount < 2));

                    pos += 10;
                    fSetProgr(pos);

                    // Response byte 6 gives how many 2-byte entries follow from byte 7; zero, or a
                    // failed exchange, means the subsystem is missing and no node is created.
                    Count = Res == 0 ? pPD.Response[6] : 0;
                    // LenDops sums the entry counts of all subsystems and becomes the return
                    // value.
                    LenDops += Count;

                    if (Count > 0)
                    {
                        // Subsystem node named by its 1-based index, with the register as
                        // ParamCode. When it later becomes CurData, ReadArchParamBySys and
                        // ReadCurrParamBySys put that code into their request frames.
                        pDataArch2 = RequeryData.AddNewItem((i + 1).ToString() + "-я Подсистема");
                        pDataArch2.ParamCode = RegSys;
                        pDataArch2.NodeType = 4;
                        pDataArch2.PrbNodeType = 2;
                        pDataArch2.TechType = 2;
                    }
                    else
                        continue;

                    // Entry codes are laid out as in ReadParamNoSys: count at byte 6, codes from
                    // byte 7, two bytes apart.
                    Pos = 7;
                    pos1 = 0;
                    pos2 = 0;
                    BytePos = 4;
                    for (i2 = 0; i2 < Count; i2++)
                    {
                        BytePos = 4;
                        Code = pPD.Response[Pos + i2 * 2];
                        // Runtime always gets the plain name here, unlike in ReadParamNoSys, and
                        // takes 2 data bytes; all other created kinds take 4.
                        if ((Code & 0x0f) == 13) //Наработка
                        {
                            pParamband2 = pDataArch2.AddNewItemType("Наработка", 6);
                            pParamband2.VarType = 4;
                            pos1 += 2;
                        }
                        else if ((Code & 0x0f) == 0) //Q
                        {

                            // Here the letter form depends on bit 0x80 alone, and GetCharIndex is
                            // used, so bit 0x40 gives "n".
                            if ((Code & 0x80) == 0)  //Q
                            {
                                StrDop = ((((Code & 0x20) >> 5) + 1)).ToString();
                                if ((Code & 0x10) == 0)
                                    StrDop += "_под";
                                else
                                    StrDop += "_обр";
                                pParamband2 = pDataArch2.AddNewItemType("Q" + StrDop, 6);
                                pParamband2.VarType = 4;
                            }
                            else
                            {
                                st = "Q" + GetCharIndex(Code);
                                // pDop is the last leaf created and pDop2 the one before, tracked
                                // across all subsystems of the survey. If both have this entry's
                                // kind, the letter-form entry is named as a difference: "d", the
                                // kind letter, then the second character of pDop's name. Example:
                                // after "Qb" and "Qc" it becomes "dQc".
                                if (pDop != null && pDop2 != null)
                                    if ((pDop.ParamCode & 0x0f) == 0 && (pDop2.ParamCode & 0x0f) == 0)
                                        st = "dQ" + pDop.Name[1];

                                pParamband2 = pDataArch2.AddNewItemType(st, 6);
                                pParamband2.VarType = 4;
                            }
                            pos1 += 4;
                        }
                        else if ((Code & 0x0f) == 2) //Давление
                        {

                            if ((Code & 0x80) == 0)  //P
                            {
                                StrDop = ((((Code & 0x20) >> 5) + 1)).ToString();
                                if ((Code & 0x10) == 0)
                                    StrDop += "_под";
                                else
                                    StrDop += "_обр";
                                pParamband2 = pDataArch2.AddNewItemType("P" + StrDop, 6);
                                pParamband2.VarType = 4;
                            }
                            else
                            {
                                // Pressure letter entries never get the difference name; only Q,
                                // T, V and G do.
                                st = "P" + GetCharIndex(Code);
                                pParamband2 = pDataArch2.AddNewItemType(st, 6);
                                pParamband2.VarType = 4;
                            }
                            pos1 += 4;
                        }
                        else if ((Code & 0x0f) == 3) //Хранитель времени
                        {

                            if ((Code & 0x80) == 0)  //Часы реального времени
                            {
                                StrDop = ((((Code & 0x20) >> 5) + 1)).ToString();
                                if ((Code & 0x10) == 0)
                                    StrDop += "_под";
                                else
                                    StrDop += "_обр";
                                pParamband2 = pDataArch2.AddNewItemType("T" + StrDop, 6);
                                pParamband2.VarType = 4;
                            }
                            else
                            {
                                st = "T" + GetCharIndex(Code);
                                // Same difference rule as for Q, applied to T entries (low nibble
                                // 3).
                                if (pDop != null && pDop2 != null)
                                    if ((pDop.ParamCode & 0x0f) == 3 && (pDop2.ParamCode & 0x0f) == 3)
                                        st = "dT" + pDop.Name[1];

                                pParamband2 = pDataArch2.AddNewItemType(st, 6);
                                pParamband2.VarType = 4;
                            }
                            pos1 += 4;
                        }
                        else if ((Code & 0x0f) == 4) //Расход
                        {

                            if ((Code & 0x80) == 0)  //Q
                            {
                                StrDop = ((((Code & 0x20) >> 5) + 1)).ToString();
                                if ((Code & 0x10) == 0)
                                    StrDop += "_под";
                                else
                                    StrDop += "_обр";
                                pParamband2 = pDataArch2.AddNewItemType("V" + StrDop, 6);
                                pParamband2.VarType = 4;
                            }
                            else
                            {
                                st = "V" + GetCharIndex(Code);
                                if (pDop != null && pDop2 != null)
                                    if ((pDop.ParamCode & 0x0f) == 4 && (pDop2.ParamCode & 0x0f) == 4)
                                        st = "dV" + pDop.Name[1];

                                pParamband2 = pDataArch2.AddNewItemType(st, 6);
                                pParamband2.VarType = 4;
                            }
                            pos1 += 4;
                        }
                        else if ((Code & 0x0f) == 1) //Калорийность
                        {
                            if ((Code & 0x80) == 0)  //Калорийность
                            {
                                StrDop = ((((Code & 0x20) >> 5) + 1)).ToString();
                                if ((Code & 0x10) == 0)
                                    StrDop += "_под";
                                else
                                    StrDop += "_обр";
                                pParamband2 = pDataArch2.AddNewItemType("G" + StrDop, 6);
                                pParamband2.VarType = 4;
                            }
                            else
                            {
                                st = "G" + GetCharIndex(Code);
                                if (pDop != null && pDop2 != null)
                                    if ((pDop.ParamCode & 0x0f) == 1 && (pDop2.ParamCode & 0x0f) == 1)
                                        st = "dG" + pDop.Name[1];

                                pParamband2 = pDataArch2.AddNewItemType(st, 6);
                                pParamband2.VarType = 4;
                            }
                            pos1 += 4;
                        }
                        else if ((Code & 0x0f) == 0x0b) //Причина простоя
                        {
                            BytePos = 3;
                            pParamband2 = pDataArch2.AddNewItemType("Причина ненаработки", 6);
                            pos1 += 4;
                        }
                        else
                        {
                            // 0x0e is counted but makes no leaf and leaves the pDop history
                            // unchanged.
                            if ((Code & 0x0f) == 0x0e)
                            {
                                pos1 += 4;
                                pos2 = pos1;
                                continue;
                            }
                            else
                                continue;
                        }
                        // The history shifts only when a leaf was created, so skipped codes do not
                        // break a run of same-kind entries.
                        pDop2 = pDop;
                        pDop = pParamband2;
                        pParamband2.ParamCode = Code;
                        pos2 = pos1;
                        pParamband2.NodeType = 5;
                        pParamband2.PrbNodeType = 2;
                        pParamband2.TechType = 2;


                    }
                }
                // The cache is marked as filled even when no subsystem answered. ReadConfig clears
                // the flag in that case for the instant node.
                ExReq = 1;
            }

            int flag = 0;
            int k;

            // Copy phase, run on every call. For the instant node (code 9), the copied subsystem
            // and its leaves get NodeType 5.
            for (k = 0; k < RequeryData.Items.Count; k++)
            {
                pSubSys = (TreeData)RequeryData.Items[k];

                pDataArch2 = pDataArch.AddNewItemCopy(pSubSys);
                if (pDataArch.ParamCode == 9)
                    pDataArch2.NodeType = 5;

                for (i2 = 0; i2 < pSubSys.Items.Count; i2++)
                {
                    pParamband2 = (TreeData)pSubSys.Items[i2];
          
                    // Under the instant node, runtime leaves (low nibble 0x0d) are left out, and
                    // the next copied leaf gets 0x8000. ReadCurrParamBySys then adds the 2 bytes
                    // the left-out runtime still takes in the reply. Example: [runtime, Q1_под
                    // (code 0x00)] copies only Q1_под, with code 0x8000.
                    if ((pParamband2.ParamCode & 0x0f) == 0x0d &&
                        pDataArch.ParamCode == 9)
                    {
                        flag = 1;
                        continue;
                    }

                    pParamband = pDataArch2.AddNewItemCopy(pParamband2);

                    if (flag == 1)
                    {
                        flag = 0;
                        pParamband.ParamCode |= 0x8000;
                    }

                    if (pDataArch.ParamCode == 9)
                        pParamband.NodeType = 5;
                }
            }


            // The entry total of this call's survey. It stays 0 when the cache was reused, so only
            // the surveying call can return a nonzero value.
            return LenDops;
        }

        private string GetCharIndex(byte pCode)
        {
            // Letter for kind-coded entries. Bit 0x40 wins and gives "n"; otherwise bits 4–5 give
            // 0 = o, 1 = b, 2 = c, 3 = d. Example: 0xA0 has 0x40 clear and (0xA0 >> 4) & 3 = 2, so
            // "c".
            if ((pCode & 0x40) == 0x40)
            {
                return("n");
            }

            byte b = (byte)((pCode >> 4) & 0x03);

            if (b == 0) return ("o"); //Объемный
            if (b == 1) return ("b"); //Массовый
            if (b == 2) return ("c"); //Тепло
            if (b == 3) return ("d"); //Тепло по разности
            return ("");
        }

        private string GetCharIndex2003(byte pCode)
        {
            // Same mapping as GetCharIndex but without the 0x40 case, so 0xF0 gives "d" here and
            // "n" there.
            byte b = (byte)((pCode & 0x30) >> 4);
            if (b == 0) return ("o"); //Объемный
            if (b == 1) return ("b"); //Массовый
            if (b == 2) return ("c"); //Тепло
            if (b == 3) return ("d"); //Тепло по разности

            return ("");
        }

        private string SlConvert(string psl)
        {
            // Rewrites marker characters: '/' becomes "_под", '\\' becomes "_обр", '^' becomes
            // "_лим", NUL characters are dropped and everything else is kept. For example "T/1\0"
            // gives "T_под1", and an empty input gives "".
            string StrDop = "";

            for (int jj = psl.Length, ii = 0; ii < jj; ii++)
            {
                if (psl[ii] == '/')
                    StrDop += "_под";
                else if (psl[ii] == '\\')
                    StrDop += "_обр";
                else if (psl[ii] == '^')
                    StrDop += "_лим";
                else if (psl[ii] != '\0')
                    StrDop += psl[ii];
            }
            return (StrDop);
        }

        public void AddSysParam(TreeData pData)
        {
            // For each of the six subsystems with a nonzero count, adds a subsystem node and one
            // leaf per table entry, taking the name from ElfParam and the code from ElfCodeParam.
            // Leaves are made by copying a temporary node.
            int i, j;
            int TruboCount = 6;

            for (i = 0; i < TruboCount; i++)
            {
                if (ParamCount[i] > 0)
                {
                    TreeData pParamband, pParamband2;
                    TreeData pDataArch = pData.AddNewItem((i + 1).ToString() + "-я подсстема");
                    pDataArch.PrbNodeType = 3;
                    pDataArch.NodeType = 5;
                    pDataArch.TechType = 2;

                    for (j = 0; j < ParamCount[i]; j++)
                    {
                        // Under an instant parent (code 9), entry 1 of every row is left out; with
                        // ParamCount[i] = 3, only entries 0 and 2 are added.
                        if (pData.ParamCode == 9 && j == 1)
                            continue;

                        pParamband = new TreeData(CurProject, 6, 1);
                        pParamband.Name = ElfParam[i, j];
                        pParamband.ParamName = ElfParam[i, j];
                        pParamband2 = pDataArch.AddNewItemCopy(pParamband);
                        pParamband2.ParamCode = ElfCodeParam[i, j];
                        pParamband2.NodeType = 5;
                        pParamband2.PrbNodeType = 4;
                        pParamband2.TechType = 2;
                    }
                }
            }
        }

        private TreeData ReadParam(byte ParamCode)
        {
            TreeData pParamband = null;
            return pParamband;
        }

        private void SetParam()
        {
        }

        #region Set Function

        public override Int32 ReadSerial(out String Serial)
        {
            ProtData pPD = new ProtData(3);

            Serial = "";

            Int32 Res = 0;
            Int32 iCount = 0;

            uint AddrBeg;
            uint coLength;
            AddrBeg = 0x0342;
            coLength = 0x0015;

            byte[] pData;

            pData = new byte[7];
            pData[0] = CurAddr;
            pData[1] = 255;
            pData[2] = 129;
            pData[5] = 241;
            pPD.AddReq(pData);

            CurProject.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(), "Чтение сер номера");

            do
            {
                Res = cProtocol.Transmit(pPD);
                if (Res != -2) iCount++;

                if (Res == -5) iCount = 10;
            }
            while ((Res != 0) && (iCount < 2));

            if (Res != 0)
                return -1;



            pPD.Init();

            pData = new byte[12];
            pData[0] = CurAddr;
            pData[1] = 255; pData[2] = 18; pData[3] = 4; pData[5] = 241;
            pData[6] = 128; pData[7] = 4; pData[8] = 3; pData[9] = 69;
            pData[10] = 79; pData[11] = 41;
            pPD.AddReq(pData);

            iCount = 0;
            do
            {
                Res = cProtocol.Transmit(pPD);
                if (Res != -2) iCount++;

                if (Res == -5) iCount = 10;
            }
            while ((Res != 0) && (iCount < 2));

            if (Res != 0)
                return -1;

            int i;
            for (i = 0; i < 8; i++)
            {
                Serial += pPD.Response[i + 12];
            }
            CurProject.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(), "Сер номер: " + Serial);


            ProtVersion = pPD.Response[20];
            if (ProtVersion >= 4)
                ProtVersion = 4;
            else if (ProtVersion > 1)
                ProtVersion = 3;
            else
                ProtVersion = 1;

            CurProject.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(), "Версия: " + ProtVersion.ToString());

            return 0;
        }

        #endregion

        private uint RegCurArh(int ArhType)
        {
            // Maps an archive type to its start register in steps of 0x10 (type 2 gives 0x0000,
            // type 8 gives 0x0050). Type 6 and any unlisted type give 0xffff.
            if (ArhType == 2) return 0x0000;
            if (ArhType == 3) return 0x0010;
            if (ArhType == 4) return 0x0020;
            if (ArhType == 5) return 0x0030;
            if (ArhType == 7) return 0x0040;
            if (ArhType == 8) return 0x0050;

            return 0xffff;
        }

        private uint RegIncArh(int ArhType)
        {
            // For every listed type the result is 5 above RegCurArh (type 3: 0x0010 there, 0x0015
            // here); unlisted types give 0xffff.
            if (ArhType == 2) return 0x0005;
            if (ArhType == 3) return 0x0015;
            if (ArhType == 4) return 0x0025;
            if (ArhType == 5) return 0x0035;
            if (ArhType == 7) return 0x0045;
            if (ArhType == 8) return 0x0055;

            return 0xffff;
        }

        public override int GetPrbArhive(ref PriborQuery pQuery)
        {
            // Opens the device, lets ReadArchParamBySys do all the work, sets Status to 1 on
            // success and closes the device. If opening fails, Status and the result are -2 and
            // nothing is sent.
            System.Collections.ArrayList List1 = new System.Collections.ArrayList();
            int Res = 0;
            int iCount = 0;

            uint AddrBeg;
            uint coLength;
            ProtData pPD = new ProtData(3);

            pQuery.InfoStat = "Прочитано 0 записей";

            Device.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(), "Чтение архива: " + pQuery.CurData.Name);

            if (Device.OpenDevice() == -1)
            {
                CurProject.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(), "Нет связи с прибором - проверьте параметры соединения.");
                Status = -2;
                return -2;
            }

            byte Datay = (byte)(pQuery.dtBeg.Year - 2000);
            if (Datay < 0) Datay = 0;

            byte pTypeGrpArh = (byte)pQuery.CurData.ParamCode;

            AddrBeg = 0;
            coLength = 7;


            // Status stays 3 when ReadArchParamBySys failed, and its result is returned.
            Res = ReadArchParamBySys(pQuery);
            if (Res == 0)
                Status = 1; //OK

            Device.CloseDevice();

            return Res;
        }

        /// <summary>
        /// Чтение архива с системными запросами
        /// </summary>
        /// <param name="pQuery"></param>
        /// <returns></returns>

        private int ReadArchParamBySys(PriborQuery pQuery)
        {
            // Sends one archive request, lays out each parameter's offset from the node tree, then
            // walks the returned records. It stores the values of records whose time falls inside
            // [dtBeg, dtEnd].
            ProtData pPD = new ProtData(3);
            TreeData pParamband;
            TreeData pDataArch;
            PriborQuery mQuery;

            int Res = 0;

            String SerNumber;
            // Re-reading the identity refreshes ProtVersion, which chooses the frame and the date
            // layout below.
            this.ReadSerial(out SerNumber);

            /*   Читаем запись на начало монитора */
            if (CurProject.CProjectLib.LastRec_ReadTime == 1)
            {
                //Для начала дата последней записи не важна
                PriborQuery pQuery1 = new PriborQuery();
                GetCurDateTime(pQuery1);
            }


            pQuery.ProgressPos++;

            int iCount = 0;
            uint AddrBeg;
            uint coLength;
            int i, len;
            int Narabotka;
            int Pos1;
            int pos;
            int iRec;
            int BytePos;
            int pos3;
            string StrDop;
            byte pSysReg;
            byte Code;
            byte pTypeGrpArh;
            PriborData mParam;
            TreeData pParamb;
            object pRes;
            float haResRecord;
            int iRes;
            DateTime Time;

            AddrBeg = 0x0342;
            coLength = 0x0015;

            pQuery.InfoStat = "";

            // Version 4: CurData is a subsystem node and its parent is the archive node; both
            // codes go into the frame. Integrator code 25 is sent as 28.
            if (ProtVersion == 4)
            {
                //    База часовых      = 01(счетчик) 02(архив)      02 Часовой архив
                //    База посуточных   = 01(счетчик) 03             03 Посуточный архив
                //    База помесячных   = 01(счетчик) 04 ()          04 Помесячный архив
                //    База регистров    = 01(счетчик) 05 (количество)05 Регистры
                //    База интеграторов = 01(счетчик) 38(ч2)(количество)06 Помесячные интеграторы
                //    База мгновенных   = 01(счетчик) 25(ч.1)(количество)09 Мгновенные значения
                //    База настроек     = 01 (счетчик) 28(счетчик) 07 Настройки

                pTypeGrpArh = (byte)pQuery.CurData.PParent.ParamCode;
                if (pTypeGrpArh == 25)
                    pTypeGrpArh = 28;

                pPD.AddReq(new byte[21] 
                { 
                    CurAddr, 255, 18, 10, 0, 
                    241, 128, 4, 2, (byte)pQuery.CurData.ParamCode, pTypeGrpArh,
                    0, 
                    241, 129, 6, 255, 255, 255, 255,
                    0, 0
                });
            }
            else
            {
                //База регистров    = 5
                //База интегратор   = 37
                byte BaseTypeArh = 5;

                // Older versions: CurData is the archive node itself. The instant node (code 9)
                // uses base 37 and the others base 5, and code 25 is again sent as 28.
                pTypeGrpArh = (byte)pQuery.CurData.ParamCode;
                if (pTypeGrpArh == 9)
                    BaseTypeArh = 37;

                if (pTypeGrpArh == 25)
                    pTypeGrpArh = 28;

                pPD.AddReq(new byte[21] 
                { 
                    CurAddr, 255, 18, 10, 0, 
                    241, 128, 4, 2, (byte)BaseTypeArh, pTypeGrpArh,
                    0, 
                    241, 129, 6, 255, 255, 255, 255,
                    0, 0
                });
            }
            CurProject.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(), "Чтение архива Эльфа по УСП");

            pPD.pQuery = pQuery;
            do
            {
                Res = cProtocol.Transmit(pPD);
                if (Res != -2) iCount++;
                if (Res == -5) iCount = 10;
            }
            while ((Res != 0) && (iCount < 2));

            // A failed exchange is copied into Status. The layout and value objects are still
            // built below, so each query can be marked -1 before returning.
            if (Res != 0) Status = Res;

            // Record count as a little-endian 16-bit number from bytes 10 and 11. For example
            // 0x05, 0x01 gives 0x0105 = 261.
            i = (pPD.Response[11] << 8) + pPD.Response[10];

            Pos1 = 0x00;
            BytePos = 12;
            // Each record starts with 4 date bytes, so every leaf's DataPos is Pos1 + 4. Runtime
            // takes 2 bytes and the others 4. Example [runtime, Q, T]: DataPos 4, 6, 10; Pos1 ends
            // at 10, and the record stride Pos1 + 4 is 14.
            for (pos3 = 0; pos3 < pQuery.CurData.Items.Count; pos3++)
            {
                pParamb = (TreeData)pQuery.CurData.Items[pos3];
                pParamb.DataPos = Pos1 + 4;

                if ((pParamb.ParamCode & 0x000f) == 0x000d)
                {
                    len = Pos1 + 4;
                    Pos1 += 2;
                }
                else
                    Pos1 += 4;
            }

            // First pass: one PriborData per query item is appended to CData in order, and the
            // second pass finds them again by the same index. The runtime of the first record
            // (BytePos 12) replaces the default 24 in haResRecord.
            haResRecord = 24.0F;
            for (pos3 = 0; pos3 < pQuery.Items.Count; pos3++)
            {
                mQuery = (PriborQuery)pQuery.Items[pos3];
                mParam = new PriborData();
                mParam.CurData = mQuery.CurData;
                mParam.CurData.CurAddQuery = null;
                mParam.DataType = 2;
                mParam.VarType = 4;
                mParam.ParamName = mParam.CurData.Name;
                mParam.DBCode = mParam.CurData.DBCode;
                pQuery.CData.Items.Add(mParam);

                pos = BytePos + mParam.CurData.DataPos;

                if ((mParam.CurData.ParamCode & 0x000f) == 0x000d)
                {
                    // Runtime is a little-endian Int16. It is kept raw for the integrator (25) or
                    // monthly group (28), and divided by 180 otherwise, so 4320 becomes 24.0.
                    Narabotka = BitConverter.ToInt16(pPD.Response, pos);

                    if (pQuery.CurData.ParamCode == 25 || pTypeGrpArh == 28)
                        pRes = Narabotka;
                    else
                        pRes = Narabotka / 180.0;

                    haResRecord = Convert.ToSingle(pRes);
                }

                if (Res != 0)
                    mQuery.ReadStatus = -1;
            }
            // On a failed exchange Status becomes 3 and -1 is returned, after all queries were
            // marked -1 above.
            if (Res != 0)
            {
                Status = 3;
                return -1;
            }

            // When CurData's own code is 25 or 28, one record fewer is walked.
            if (pQuery.CurData.ParamCode == 25 || pQuery.CurData.ParamCode == 28)
                i--;

            // Each pass decodes the timestamp at BytePos. Every path, including skips, moves
            // BytePos on by the stride Pos1 + 4.
            for (iRec = 0; iRec < i; iRec++)
            {
                // Version 4 date: year + 2000, month, day, and the low 5 bits of the hour. Only
                // hourly archives (parent code 26) keep the hour; others use midnight. An
                // impossible date, such as month 0, skips the record.
                if (ProtVersion > 3)
                {
                    uint y, m, d, h, min, sec;
                    y = (uint)pPD.Response[BytePos + 0];
                    m = (uint)pPD.Response[BytePos + 1];
                    d = (uint)pPD.Response[BytePos + 2];
                    h = (uint)pPD.Response[BytePos + 3] & 0x1f;
                    min = 0;
                    sec = 0;

                    try
                    {
                        if (pQuery.CurData.PParent.ParamCode == 26)
                            Time = new DateTime((int)y + 2000, (int)m, (int)d, (int)h, (int)min, (int)sec);
                        else
                            Time = new DateTime((int)y + 2000, (int)m, (int)d);
                    }
                    catch
                    {
                        BytePos += Pos1 + 4;
                        continue;
                    }
                }
                else
                {
                    uint y, m, d, h, min, sec;

                    // Older hourly archives store hour, month, day and take the year from the
                    // current clock. Other archives store year, month, day. An invalid date
                    // becomes MinValue, which the range test rejects.
                    if (pQuery.CurData.ParamCode == 26)
                    {
                        h = (uint)pPD.Response[BytePos + 0];
                        m = (uint)pPD.Response[BytePos + 1];
                        d = (uint)pPD.Response[BytePos + 2];
                        y = (uint)DateTime.Now.Year;
                        min = 0;
                        sec = 0;
                        try
                        {
                            Time = new DateTime((int)y, (int)m, (int)d, (int)h, (int)min, (int)sec);
                        }
                        catch
                        {
                            Time = DateTime.MinValue;
                        }
                    }
                    else
                    {
                        d = (uint)pPD.Response[BytePos + 2];
                        m = (uint)pPD.Response[BytePos + 1];
                        y = (uint)pPD.Response[BytePos + 0] + 2000;
                        try
                        {
                            Time = new DateTime((int)y, (int)m, (int)d);
                        }
                        catch
                        {
                            Time = DateTime.MinValue;
                        }
                    }

                }

                //Если стоим на чтении последний записей - уследим за датой
                if (CurProject.CProjectLib.LastRecRemove == 0)
                {
                    // While LastRecRemove is 0, hourly records from the last hour and daily or
                    // monthly records dated today are skipped. At 14:20, a 13:00 record is kept
                    // and a 14:00 record is skipped.
                    if (pTypeGrpArh == 26)
                    {
                        if (Time >= DateTime.Now.AddHours(-1))
                        {
                            BytePos += Pos1 + 4;
                            continue;
                        }
                    }
                    else if (pTypeGrpArh == 27 || pTypeGrpArh == 28)
                    {
                        if (Time.Date >= DateTime.Today)
                        {
                            BytePos += Pos1 + 4;
                            continue;
                        }
                    }
                }


                // Only records inside the requested range are stored; MinValue marks a date that
                // could not be decoded.
                if (Time >= (DateTime)pQuery.dtBeg && Time <= (DateTime)pQuery.dtEnd
                    && Time != DateTime.MinValue)
                {
                    len = -1;
                    
                    // Second pass reads each leaf at BytePos + DataPos, with the type chosen by
                    // the low nibble: runtime as a scaled Int16, 0x0b through
                    // ProtData.BytesToLongUSP, everything else as a float.
                    for (pos3 = 0; pos3 < pQuery.Items.Count; pos3++)
                    {
                        mQuery = (PriborQuery)pQuery.Items[pos3];
                        mParam = (PriborData)pQuery.CData.Items[pos3];

                        pParamb = mParam.CurData;

                        pos = BytePos + (int)pParamb.DataPos;

                        if ((pParamb.ParamCode & 0x000f) == 0x000D)
                        {
                            Narabotka = BitConverter.ToInt16(pPD.Response, pos);

                            if (pQuery.CurData.ParamCode == 25 || pTypeGrpArh == 28)
                                pRes = Narabotka;
                            else
                                pRes = Narabotka / 180.0;

                            if (len == -1)
                                len = pos;
                        }
                        else if ((pParamb.ParamCode & 0x0f) == 0x0b)
                            pRes = ProtData.BytesToLongUSP(pPD.Response, pos);
                        else
                            pRes = BitConverter.ToSingle(pPD.Response, pos);

                        // With LastRecRemove 1, the first record of a non-monthly archive is
                        // dropped whole when its runtime is below 24 (daily) or below 1 (hourly).
                        // The break comes at the first parameter, before anything is stored.
                        if (iRec == 0 &&
                           CurProject.CProjectLib.LastRecRemove == 1)
                        {
                            if ((pQuery.CurData.ParamCode != 25 && pQuery.CurData.ParamCode != 28))
                            {
                                if ((pTypeGrpArh == 27 && haResRecord < 24.0))
                                    break;

                                if ((pTypeGrpArh == 26 && haResRecord < 1.0F))
                                    break;
                            }
                        }

                        mParam.CRValue.AddValue(1, 1,
                            Time, DateTime.Now, pRes, mQuery);

                        // A query is marked 1 as soon as one of its values is stored; queries with
                        // no matching record keep their earlier status.
                        mQuery.ReadStatus = 1;
                    }
                }

                BytePos += Pos1 + 4;

            }

            return 0;
        }


        private int GetFullNar(Int32 pTypeArh)
        {
            int Narabotka = 24;

            return Narabotka;
        }

        private void SetStatus(PriborQuery pQuery, int Status)
        {
        }


        private bool SkipLimit(Int32 pSys, Int32 pIsLim)
        {
            return false;
        }
        #region Client query

        public override int GetPrbCurrent(ref PriborQuery pQuery)
        {
            // Timer leaf codes 49, 50 and 51 go to ReadCurrTimer; everything else is read as
            // parameters. The result is 0 whatever either read returned.
            if (pQuery.CurData.ParamCode != 49 && pQuery.CurData.ParamCode != 50 && pQuery.CurData.ParamCode != 51)
                ReadCurrParamBySys(pQuery);
            else
                ReadCurrTimer(pQuery);
            return 0;
        }

        private int ReadCurrParamBySys(PriborQuery pQuery)
        {
            int i2 = 15;

            ProtData pPD = new ProtData(3);

            TreeData pDataArch;
            TreeData pParamband;
            TreeData pParamband2;
            TreeData pParamband3;

            int Res = 0;

            String SerNumber;
            // Refreshes ProtVersion, which decides below how the node and query trees are walked.
            this.ReadSerial(out SerNumber);

            int iCount = 0;

            uint AddrBeg;
            uint coLength;

            pQuery.ProgressPos++;

            

            pQuery.InfoStat = "";

            int lResp;
            int lUSP;
            int lLim;
            PriborData pParam;
            object pres;
            int Narabotka;

            pDataArch = pQuery.CurData;


            // Both versions send the same frame, carrying CurData's code.
            if (ProtVersion == 4)
            {
                pPD.AddReq(new byte[17] {
                    CurAddr, 255, 18, 9, 0, 
                    241, 128, 9, 3, 37,
                    (byte)pQuery.CurData.ParamCode,
                    0x00,
                    255, 255, 255, 255,
                    0
                });
            }
            else
            {
                pPD.AddReq(new byte[17] {
                    CurAddr, 255, 18, 9, 0, 
                    241, 128, 9, 3, 37,
                    (byte)pQuery.CurData.ParamCode,
                    0x00,
                    255, 255, 255, 255,
                    0
                });
            }
            CurProject.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(), "Чтение текущих данных Эльфа по УСП");

            do
            {
                Res = cProtocol.Transmit(pPD);
                if (Res != -2) iCount++;

                if (Res == -5) iCount = 10;
            }
            while ((Res != 0) && (iCount < 2));
            // A failed exchange returns the Transmit result and stores no values.
            if (Res != 0)
                return Res;

            // Values start at reply byte 12 (lResp), and each leaf's DataPos is added to that.
            lUSP = pPD.Response[0x0A];
            lLim = 0;
            lResp = 0x0c;

            TreeData pParamb, pSLim, pParamb2;
            int pos3, pos, i;

            int pLen;
            // Version 4: CurData is the instant node and its children are subsystems. Older
            // versions: CurData itself holds the leaves, so the loop runs once.
            if (ProtVersion == 4)
            {
                pLen = pQuery.CurData.Items.Count;
            }
            else
            {
                pLen = 1;
            }

            for (i = 0; i < pLen; i++)
            {
                if (ProtVersion == 4)
                    pSLim = (TreeData)pQuery.CurData.Items[i];
                else
                    pSLim = pQuery.CurData;

                // lLim carries on across subsystems, so offsets continue from one subsystem to the
                // next. A 0x8000 leaf first skips the 2 bytes of the runtime value that was left
                // out. Example: [Q flagged, T] gives DataPos 6 and 10 and lLim 10, so the next
                // subsystem's first leaf is at 14.
                for (pos3 = 0; pos3 < pSLim.Items.Count; pos3++)
                {
                    pParamb = (TreeData)pSLim.Items[pos3];
                    if ((pParamb.ParamCode & 0x8000) == 0x8000)
                    {
                        lLim += 2;
                    }
                    pParamb.DataPos = lLim + 4;

                    if ((pParamb.ParamCode & 0x000f) == 0x000d)
                        lLim += 2;
                    else
                        lLim += 4;
                }
            }

            if (ProtVersion == 4)
            {
                pLen = pQuery.Items.Count;
            }
            else
            {
                pLen = 1;
            }

            //pQuery - наш запрос
            pQuery.CurData.CurAddQuery = null;

            // Walks the query tree in parallel with the node tree. Version 4 has one child query
            // per subsystem, each holding one query per leaf.
            for (i = 0; i < pLen; i++)
            {
                PriborQuery pQuery2;

                // The older path reuses pQuery itself, so its Items are read as parameters and the
                // outer loop runs once.
                if (ProtVersion == 4)
                {
                    pQuery2 = (PriborQuery)pQuery.Items[i];
                }
                else
                    pQuery2 = pQuery;

                pQuery2.CurData.CurAddQuery = null;

                for (pos3 = 0; pos3 < pQuery2.Items.Count; pos3++)
                {
                    PriborQuery mQuery = (PriborQuery)pQuery2.Items[pos3];
                    pParam = new PriborData();
                    pParam.CurData = mQuery.CurData;
                    pQuery.CData.Items.Add(pParam);
                    pParam.DataType = 2;
                    pParam.VarType = 4;
                    pParam.ParamName = pParam.CurData.Name;
                    pParam.DBCode = pParam.CurData.DBCode;

                    pos = lResp + (int)pParam.CurData.DataPos;
                    pParam.CurData.CurAddQuery = null;


                    // Runtime is an Int16 divided by 180 (90 gives 0.5), 0x0b is an Int32, and
                    // everything else is a float, all in the machine byte order BitConverter uses.
                    // Values are stamped with the current time.
                    if ((pParam.CurData.ParamCode & 0x000f) == 0x000d)
                    {
                        Narabotka = BitConverter.ToInt16(pPD.Response, pos);
                        pres = ((float)Narabotka / 180.0);
                    }
                    else if ((pParam.CurData.ParamCode & 0x0f) == 0x0b)
                        pres = BitConverter.ToInt32(pPD.Response, pos);
                    else
                        pres = BitConverter.ToSingle(pPD.Response, pos);

                    pParam.CRValue.AddValue(1, 1, DateTime.Now, DateTime.Now, pres, mQuery);
                }
            }

            return 0;
        }


        private int ReadCurrParam(PriborQuery pQuery)
        {
            // Opens the device itself, reads a register block and stores one float per grandchild
            // query, stamped with the time the read finished.
            Int32 i, Res;

            uint AddrBeg;
            uint coLength;
            ProtData pPD = new ProtData(31);

            pQuery.InfoStat = "Прочитано 0 записей";

            if (Device.OpenDevice() == -1)
            {
                MessageBox.Show("Нет связи с прибором - проверьте параметры соединения.", "Сообщение", MessageBoxButtons.OK);
                return -1;
            }

            AddrBeg = 0x2000;
            coLength = 120;

            pPD = new ProtData(31);

            // Frame bytes: device address, function 3, then start 0x2000 and count 120, each given
            // as high byte then low byte.
            pPD.AddReq(new byte[6] { CurAddr, 3, ProtData.Hi(AddrBeg), ProtData.Lo(AddrBeg), ProtData.Hi(coLength), ProtData.Lo(coLength) });

            int iCount = 0;

            pQuery.ProgressPos++;
            do
            {
                Res = cProtocol.Transmit(pPD);
                if (Res != -2) iCount++;

                if (Res == -5) iCount = 10;
            }
            while ((Res != 0) && (iCount < 2));

            DateTime Time = DateTime.Now;
            pQuery.InfoStat = "Прочитано " + pQuery.ProgressPos.ToString() + " записей";

            pQuery.ProgressPos++;
            Device.CloseDevice();

            int pos = 0;
            int k = 0;
            int pos2;

            TreeData pParamb;
            PriborData pParam;
            PriborQuery mQuery;
            PriborQuery pQuery3;
            float res;
            PriborData pParent = pQuery.CData;

            // First pass appends one PriborData per grandchild query. The second pass walks the
            // same order and uses k as the index into CData.
            for (i = 0; i < pQuery.Items.Count; i++)
            {
                mQuery = (PriborQuery)pQuery.Items[i];

                for (pos2 = 0; pos2 < mQuery.Items.Count; pos2++)
                {
                    pQuery3 = (PriborQuery)mQuery.Items[pos2];
                    pParam = new PriborData();
                    pParam.CurData = pQuery3.CurData;
                    pQuery.CData.Items.Add(pParam);
                }
            }

            //используем один указатель для простоты
            for (i = 0; i < pQuery.Items.Count; i++)
            {
                mQuery = (PriborQuery)pQuery.Items[i];

                for (pos2 = 0; pos2 < mQuery.Items.Count; pos2++)
                {
                    pParam = (PriborData)pParent.Items[k];

                    pParam.DataType = 2;
                    pParam.VarType = 4;
                    pParam.ParamName = pParam.CurData.Name;
                    pParam.DBCode = pParam.CurData.DBCode;

                    pQuery3 = (PriborQuery)mQuery.Items[pos2];
                    pParamb = pParam.CurData;

                    // Value offset is 3 + GetIndex()·4, so index 5 is read from byte 23.
                    pos = 0x03;
                    pos = pos + pParamb.GetIndex() * 4;
                    res = BitConverter.ToSingle(pPD.Response, pos);

                    pParam.CRValue.AddValue(1, 1,
                        Time, DateTime.Now, res, pQuery3);
                    pos += 4;
                    k++;
                }
            }

            pQuery.ProgressPos++;
            return 0;
        }



        public override int GetCurDateTime(PriborQuery pQuery)
        {
            // Reads the device clock. Bytes 12 to 17 hold year − 2000, month, day, hour, minute
            // and second. Returns -1 if the device cannot be opened or the date is invalid;
            // otherwise stores the device time as a value stamped with the current time.
            ProtData pPD = new ProtData(31);

            int Res = 0;
            int iCount = 0;

            uint AddrBeg;
            uint coLength;
            AddrBeg = 0x62;
            coLength = 0x04;

            // The frame is built before the device is opened.
            pPD.AddReq(new byte[11] { CurAddr, 255, 10, 4, 0, 241, 4, 3, 21, 9, 0 });

            if (Device.OpenDevice() == -1)
            {
                MessageBox.Show("Нет связи с прибором - проверьте параметры соединения.", "Сообщение", MessageBoxButtons.OK);
                return -1;
            }

            pQuery.ProgressPos++;
            CurProject.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(), "Чтение времени прибора");
            do
            {
                Res = cProtocol.Transmit(pPD);
                if (Res != -2) iCount++;

                if (Res == -5) iCount = 10;
            }
            while ((Res != 0) && (iCount < 2));

            pQuery.ProgressPos++;
            Device.CloseDevice();

            int y = pPD.Response[12] + 2000;
            int m = pPD.Response[13];
            int d = pPD.Response[14];

            int h = pPD.Response[15];
            int min = pPD.Response[16];
            int sec = pPD.Response[17];

            CurProject.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(), "Время прибора: " +
                y.ToString() + " / " + m.ToString() + " / " + d.ToString() + " " +
                h.ToString() + ":" + min.ToString() + ":" + sec.ToString()
                );

            DateTime Time;
            try
            {
                Time = new DateTime(y, m, d, h, min, sec);
            }
            catch
            {
                return -1;
            }

            PriborData pParam = pQuery.CData.AddData(pQuery.CurData, 2,
                pQuery.CurData.DBCode, pQuery.CurData.VarType);

            pParam.CRValue.AddValue(1, 1,
                DateTime.Now, DateTime.Now, Time, pQuery);
            
            pQuery.ProgressPos++;
            return 0;
        }

        private void ReadCurrTimer(PriborQuery pQuery)
        {
            // One branch per timer leaf code. Each branch opens and closes the device and decodes
            // a date. An invalid date returns without adding any data.
            ProtData pPD;

            int Res = 0;
            int iCount = 0;

            uint AddrBeg;
            uint coLength;
            int y, m, d, h, min, sec;
            DateTime Time;
            byte[] pData;
            PriborData pParam;

            if (pQuery.CurData.ParamCode == 49)
            {
                pPD = new ProtData(31);

                AddrBeg = 0x62;
                coLength = 0x04;

                pData = new byte[11];
                pData[0] = CurAddr;
                pData[1] = 255; pData[2] = 10; pData[3] = 4; pData[5] = 241;
                pData[6] = 4; pData[7] = 3; pData[8] = 21; pData[9] = 9;
                pPD.AddReq(pData);

                if (Device.OpenDevice() == -1)
                {
                    MessageBox.Show("Нет связи с прибором - проверьте параметры соединения.", "Сообщение", MessageBoxButtons.OK);
                    return;
                }

                pQuery.ProgressPos++;
                CurProject.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(), "Чтение времени прибора");

                do
                {
                    Res = cProtocol.Transmit(pPD);
                    if (Res != -2) iCount++;

                    if (Res == -5) iCount = 10;
                }
                while ((Res != 0) && (iCount < 2));

                pQuery.ProgressPos++;
                Device.CloseDevice();

                y = pPD.Response[12] + 2000;
                m = pPD.Response[13];
                d = pPD.Response[14];

                h = pPD.Response[15];
                min = pPD.Response[16];
                // Seconds are masked with 0x7f, so 0xB5 gives 53; GetCurDateTime uses the raw
                // byte.
                sec = pPD.Response[17] & 0x7f;

                CurProject.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(), "Время прибора: " +
                    y.ToString() + " / " + m.ToString() + " / " + d.ToString() + " " +
                    h.ToString() + ":" + min.ToString() + ":" + sec.ToString()
                    );

                try
                {
                    Time = new DateTime(y, m, d, h, min, sec);
                }
                catch
                {
                    return;
                }

                pParam = new PriborData();
                pParam.CurData = pQuery.CurData;
                pQuery.CData.Items.Add(pParam);

                pParam.DataType = 2;
                pParam.VarType = pParam.CurData.VarType;
                pParam.DBCode = pParam.CurData.DBCode;

                pParam.CRValue.AddValue(1, 1,
                    DateTime.Now, DateTime.Now, Time, pQuery);

                pQuery.ProgressPos++;
            }
            else if (pQuery.CurData.ParamCode == 50)
            {

                // Code 50 sends the same identification frame as the second request in ReadSerial.
                // Byte 20 of its reply is also the byte ReadSerial reduces to ProtVersion.
                pPD = new ProtData(3);

                AddrBeg = 0x0600;
                coLength = 0x0002;

                pData = new byte[12];
                pData[0] = CurAddr;
                pData[1] = 255; pData[2] = 18; pData[3] = 4; pData[5] = 241;
                pData[6] = 128; pData[7] = 4; pData[8] = 3; pData[9] = 69;
                pData[10] = 79; pData[11] = 41;
                pPD.AddReq(pData);

                if (Device.OpenDevice() == -1)
                {
                    MessageBox.Show("Нет связи с прибором - проверьте параметры соединения.", "Сообщение", MessageBoxButtons.OK);
                    return;
                }
                CurProject.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(), "Чтение версии ПО");

                do
                {
                    Res = cProtocol.Transmit(pPD);
                    if (Res != -2) iCount++;

                    if (Res == -5) iCount = 10;
                }
                while ((Res != 0) && (iCount < 2));
                Device.CloseDevice();

                // Firmware date comes from bytes 20..22 of the identification reply; an invalid
                // date adds no data.
                y = pPD.Response[20] + 2000;
                m = pPD.Response[21];
                d = pPD.Response[22];
                try
                {
                    Time = new DateTime(y, m, d);
                }
                catch
                {
                    return;
                }

                pParam = new PriborData();
                pParam.CurData = pQuery.CurData;
                pParam.DBCode = pParam.CurData.DBCode;
                pParam.DataType = 2;
                pParam.VarType = pParam.CurData.VarType;
                pQuery.CData.Items.Add(pParam);

                pParam.CRValue.AddValue(1, 1,
                    DateTime.Now, DateTime.Now, Time, pQuery);
            }
            else if (pQuery.CurData.ParamCode == 51)
            {
                // Code 51 reads a date from bytes 12 to 14; the time part is zero.
                pPD = new ProtData(31);

                AddrBeg = 0x0601;
                coLength = 0x02;

                pData = new byte[11];
                pData[0] = CurAddr;
                pData[1] = 255; pData[2] = 10; pData[3] = 4; pData[5] = 241;
                pData[6] = 4; pData[7] = 3; pData[8] = 53; pData[9] = 32;
                pData[10] = 32;
                pPD.AddReq(pData);

                if (Device.OpenDevice() == -1)
                {
                    MessageBox.Show("Нет связи с прибором - проверьте параметры соединения.", "Сообщение", MessageBoxButtons.OK);
                    return;
                }

                pQuery.ProgressPos++;
                CurProject.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(), "Чтение даты конфигурации");
                do
                {
                    Res = cProtocol.Transmit(pPD);
                    if (Res != -2) iCount++;

                    if (Res == -5) iCount = 10;
                }
                while ((Res != 0) && (iCount < 2));

                pQuery.ProgressPos++;
                Device.CloseDevice();

                y = pPD.Response[12] + 2000;
                m = pPD.Response[13];
                d = pPD.Response[14];
                try
                {
                    Time = new DateTime(y, m, d);
                }
                catch
                {
                    return;
                }

                pParam = new PriborData();
                pParam.DataType = 2;
                pParam.CurData = pQuery.CurData;

                pParam.VarType = pParam.CurData.VarType;
                pParam.DBCode = pParam.CurData.DBCode;
                pQuery.CData.Items.Add(pParam);
                pParam.CRValue.AddValue(1, 1,
                    DateTime.Now, DateTime.Now, Time, pQuery);

                pQuery.ProgressPos++;
            }
        }

        /// <summary>
        /// Перерисовка массива данных новыми свойтсвами. Служебная функция
        /// </summary>
        /// <param name="pList"></param>
        /// <param name="pQuery"></param>
        private void RedrawArray(System.Collections.ArrayList pList, ref PriborQuery pQuery)
        {
            // Turns a list of ProtData replies into timed values for each grandchild query. The
            // first loop appends one PriborData per grandchild, and the second indexes them with
            // i3 in the same order.
            ProtData pPD;
            int i, j, k, d, i3;
            int res;
            PriborQuery pQuery2, mQuery;
            TreeData pDataArch;
            PriborData pParam, pPar;
            DateTime st = DateTime.Now;
            PriborData pParent = pQuery.CData;

            for (i = 0; i < pQuery.Items.Count; i++)
            {
                pQuery2 = (PriborQuery)pQuery.Items[i];
                for (j = 0; j < pQuery2.Items.Count; j++)
                {
                    mQuery = (PriborQuery)pQuery2.Items[j];
                    pParam = new PriborData();
                    pParam.CurData = mQuery.CurData;
                    pQuery.CData.Items.Add(pParam);
                }
            }


            for (k = 0; k < pList.Count; k++)
            {
                // Timestamp: year from byte 4 + 2000, month from byte 3, day from byte 6. The hour
                // (byte 5) is used only for TypeArh 2. For any other TypeArh, st keeps its value
                // from the previous reply, which starts as the current time. An invalid date skips
                // the reply.
                d = 21;

                pPD = (ProtData)pList[k];

                try
                {
                    int y = pPD.Response[4] + 2000;

                    if (pQuery.CurData.TypeArh == 2)
                        st = new DateTime(y, pPD.Response[3], pPD.Response[6],
                            pPD.Response[5], 0, 0);
                    else if (pQuery.CurData.TypeArh == 3)
                        st = new DateTime(y, pPD.Response[3], pPD.Response[6]);
                    else if (pQuery.CurData.TypeArh == 4)
                        st = new DateTime(y, pPD.Response[3], pPD.Response[6]);
                    else if (pQuery.CurData.TypeArh == 5)
                        st = new DateTime(y, pPD.Response[3], pPD.Response[6]);
                }
                catch
                {
                    continue;
                }

                i3 = 0;
                for (i = 0; i < pQuery.Items.Count; i++)
                {
                    pQuery2 = (PriborQuery)pQuery.Items[i];
                    for (j = 0; j < pQuery2.Items.Count; j++)
                    {
                        mQuery = (PriborQuery)pQuery2.Items[j];

                        pParam = (PriborData)pParent.Items[i3];
                        pParam.DataType = 2;
                        pParam.VarType = 4;
                        pParam.ParamName = mQuery.CurData.Name;
                        pParam.DBCode = mQuery.CurData.DBCode;
                        // Each group i takes 40 bytes, that is ten floats, and ParamCode indexes
                        // within the group. For i = 1 and code 2 the float is at 7 + 40 + 8 = 55.
                        d = 7 + i * 40 + mQuery.CurData.ParamCode * 4;

                        float f = BitConverter.ToSingle(pPD.Response, d);

                        pParam.CRValue.AddValue(1, 1,
                            st, DateTime.Now, f, mQuery);

                        d += 4;

                        i3++;
                    }
                }
            }
        }

        #endregion

        #region Системные функции

        public override int GetProgressMax(PriborQuery pQuery)
        {
            // 100 matches the final fSetProgr(100) in ReadConfig.
            int maxi = 100;// по опыту ничего не менялось 

            return maxi;
        }

        #endregion

        public override int CheckExProtocol(ProtocolType pNProt)
        {
            // Only USP1 is accepted: 1 for it, 0 for any other protocol.
            if (pNProt == ProtocolType.USP1)
                return 1;

            return 0;
        }
    }
}
