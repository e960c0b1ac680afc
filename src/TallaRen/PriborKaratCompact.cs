/*
 * Reads a Karat-Compact meter over the MBus protocol, the only one CheckExProtocol accepts.
 * ReadConfig builds the device's parameter tree, GetPrbCurrent and GetPrbArhive fill a PriborQuery
 * with current and archived values, and ReadSerial returns only the serial number. Every exchange
 * builds a ProtData request, passes it to cProtocol.Transmit, makes a second attempt when the
 * result is nonzero, and then reads Response at fixed offsets. The two-byte manufacturer field at
 * offsets 11–12 chooses the branch: one value selects the Engelman routines and any other value
 * the Zenner ones. ScanParam is the shared table that turns each identifier byte into a name, tree
 * code, decimal exponent, coefficient and group code, and the read routines look up tree items by
 * those same codes.
 */
using System;
using System.Collections.Generic;

namespace WelviDex.TallaRen
    {//Прибор Карат Компакт

    //Класс для процедур считывания прибора Карат-Компакт
    class PriborKaratCompact : PriborClass
        {
        /// <summary>
        /// Root node of the tree being built. ReadConfig sets it before GetData runs, because
        /// GetData writes SerNum here and both configuration parsers add their groups under it.
        /// </summary>
        TreeLogic.TreeData CParData;

        //Считать конфигурацию и вернуть указатель на конфигурацию
        override public int ReadConfig(out TreeLogic.TreeData pNodePrb)
            {
            // CurAddr is the address that every later request in this class embeds, so it is
            // copied from the connection settings first.
            CurAddr = (byte)Device.cConnParam.PriborAddr;

            // Starts empty because GetData appends the serial digits to it.
            string sNameSer = "";

            // The root node and its fixed type values are set up before the device is contacted,
            // so the node exists even if reading fails.
            pNodePrb = new TreeLogic.TreeData(CurProject, 5, 1);
            pNodePrb.Name = "КАРАТ-Компакт";
            pNodePrb.NodeType = 4;
            pNodePrb.TechType = 1;
            pNodePrb.DataCode = -1;
            pNodePrb.Connection = Device.cConnParam;
            pNodePrb.Connection.PriborAddr = CurAddr;
            // Must be stored before GetData, which writes the serial number into this node and
            // hangs the parameter groups under it.
            CParData = pNodePrb;

            // A fresh query object is attached to the device for this configuration session.
            PriborQuery pQuery = new PriborQuery();
            Device.cQuery = pQuery;

            //Прочитать серийный номер и конфигурацию прибора
            int iRes = GetData(ref sNameSer);

            // The serial is appended whether or not GetData succeeded. If the first exchange
            // failed it is still empty, and the name then ends in empty parentheses.
            pNodePrb.Name = pNodePrb.Name + " (" + sNameSer + ")";
            // SerialNum gets the same digits as the node name and CParData.SerNum.
            SerialNum = sNameSer;

            // Progress reaches 100 even on failure. The caller learns the outcome from iRes: 0 on
            // success, -1 on a failed exchange or an unaccepted type byte.
            fSetProgr(100);

            return iRes;
            }

        //Конфигурация прибора по протоколу Zenner
        private int ProcConfZenner()
            {
            // Builds the tree for the non-Engelman branch. It sends its own two requests, walks
            // the records of the second reply from offset 19 and files each recognised identifier
            // under one of three group nodes. Returns 0 on success and -1 if either exchange still
            // fails after its retry. The group nodes are added before that check, so a failure
            // leaves them in the tree.
            string xStr, sStr, sUnit;
            int ParIdent, CurPos, wLenMask, wStmask, j, cnt;
            int ParIndex, SubSt, VarType, SystCode;
            int cntArh, cntCur, iTry, iok;
            byte bProg;
            // SetOfParam holds names already placed in the monthly group, and SetOfPark holds
            // name-plus-group keys already placed in the other two groups. Each keeps one entry
            // per distinct parameter, up to 20.
            string[] SetOfParam = new string[20];
            string[] SetOfPark = new string[20];
            double Coeff;
            TreeLogic.TreeData pIntMonth, pIntMens, pIntTimer, p1;

            ProtData dr = new ProtData(68);
            // The reply to this first exchange is not parsed; its success only gates the second
            // request. The loop makes at most two attempts and leaves iok at the last Transmit
            // result.
            dr.AddReq(new byte[] { 0x68, 5, 5, 0x68, 0x43, CurAddr, 0x51, 0x7F, 0x7E });
            iTry = 0;
            do
                {
                iok = cProtocol.Transmit(dr);
                iTry++;
                }
            while (iok != 0 && iTry < 2);

            fSetProgr(60);

            //Добавляем узелки для различных параметров
            //мгновенных
            pIntMens = CParData.AddNewItem("Мгновенные значения");
            // ReadCurrEngelman later finds these groups by ParamCode 0 and 1: code 1 when
            // ScanParam reports SystCode 1, code 0 otherwise.
            pIntMens.ParamCode = 0;
            pIntMens.NodeType = 5;
            pIntMens.TechType = 1;
            pIntMens.TypeArh = 0;

            //интегратор
            pIntTimer = CParData.AddNewItem("Интегратор");
            pIntTimer.ParamCode = 1;
            pIntTimer.NodeType = 5;
            pIntTimer.TechType = 1;
            pIntTimer.TypeArh = 0;

            //помесячный интегратор
            pIntMonth = CParData.AddNewItem("Помесячный интегратор");
            // The monthly group uses NodeType 4 and TypeArh 5, unlike the two groups above, and it
            // is removed again at the end if nothing was filed into it.
            pIntMonth.ParamCode = 2;
            pIntMonth.NodeType = 4;
            pIntMonth.TechType = 1;
            pIntMonth.TypeArh = 5;

            // ScanParam writes these only for matching identifiers, so they start at zero and
            // otherwise carry over from the previous record.
            ParIndex = 0;
            SubSt = 0;
            VarType = 0;
            cntCur = 0;
            cntArh = 0;

            if (iok == 0)
                {
                // The same ProtData is reset and reused for the request whose reply holds the
                // configuration records parsed below.
                dr.Init();
                dr.AddReq(new byte[] { 0x10, 0x4B, CurAddr });
                iTry = 0;
                do
                    {
                    iok = cProtocol.Transmit(dr);
                    iTry++;
                    }
                while (iok != 0 && iTry < 2);
                if (iok != 0) return -1;

                fSetProgr(90);

                // Each record is a header byte followed by optional header extension bytes while
                // bit 0x80 is set, then an identifier byte with its own optional extensions, then
                // the data bytes. The header's low nibble gives the data length, and its bit 0x40
                // sends the record to the monthly group.
                CurPos = 19;  //По смещению 19
                do
                    {
                    //Разбираем конфигурацию
                    bProg = dr.Response[CurPos];
                    wLenMask = bProg & 0xf;
                    wStmask = (bProg & 0x40) >> 6;

                    // Header extension bytes follow while bit 0x80 is set. The loop stops on the
                    // first byte with that bit clear, leaving CurPos on it.
                    if ((bProg & 0x80) == 0x80)
                        {
                        do
                            {
                            CurPos++;
                            bProg = dr.Response[CurPos];
                            }
                        while ((bProg & 0x80) != 0);
                        }

                    //Забили указатель
                    CurPos++;
                    // One step past the last header byte is the identifier byte. Only its low
                    // seven bits identify the parameter; bit 0x80 is the extension flag checked
                    // further down.
                    bProg = dr.Response[CurPos];
                    //Теперь получим параметр
                    ParIdent = bProg & 0x7f;
                    Device.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(), "Найден параметр: " + bProg.ToString("X2") + "  " + ParIdent.ToString("X2"));

                    //получить название идентификации параметра
                    xStr = ScanParam(ParIdent, ref ParIndex, ref SubSt, ref VarType,
                                            out Coeff, out SystCode, out sUnit);
                    Device.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(), "Получено имя: " + xStr + " ; " + wStmask.ToString());

                    // ScanParam returns "No" for identifiers that the tree does not show. Such
                    // records are still skipped over by length below.
                    if (xStr != "No")
                        {
                        // Identifier 108 is one of the two date/time codes. Even with the storage
                        // bit set it is kept out of the monthly group and falls through to the
                        // else branch instead.
                        if ((wStmask == 1) && (ParIdent != 108))
                            {
                            //Параметр помесячного архива - проверить, не добавлен ли он ранее
                            cnt = 0;
                            // Linear search over names already added. If a later record repeats a
                            // name, cnt becomes 1 and nothing is added.
                            for (j = 0; j < cntArh; j++)
                                {
                                if (xStr == SetOfParam[j]) cnt = 1;
                                }

                            if (cnt == 0)
                                {
                                p1 = pIntMonth.AddNewItemType(xStr, 6);
                                p1.ParamCode = ParIndex;
                                p1.NodeType = 5;
                                p1.VarType = VarType;
                                p1.TechType = 2;
                                SetOfParam[cntArh] = xStr;
                                cntArh++;
                                }
                            }
                        else
                            {
                            Device.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(), "Параметр оказался не архивным");

                            cnt = 0;
                            // The key joins the name and SystCode, so Q with SystCode 1 ("Q1") and
                            // Q with SystCode 0 ("Q0") are separate entries in different groups.
                            sStr = xStr + SystCode.ToString();

                            for (j = 0; j < cntCur; j++)
                                {
                                if (sStr == SetOfPark[j]) cnt = 1;
                                }

                            if (cnt == 0)
                                {
                                // SystCode 1 files the parameter under the integrator group; any
                                // other value files it under the instantaneous group.
                                if (SystCode == 1)
                                    {
                                    p1 = pIntTimer.AddNewItemType(xStr, 6);
                                    p1.ParamCode = ParIndex;
                                    p1.VarType = VarType;
                                    p1.NodeType = 5;
                                    p1.TechType = 2;
                                    SetOfPark[cntCur] = sStr;
                                    cntCur++;
                                    }
                                else
                                    {
                                    p1 = pIntMens.AddNewItemType(xStr, 6);
                                    p1.ParamCode = ParIndex;
                                    p1.VarType = VarType;
                                    p1.NodeType = 5;
                                    p1.TechType = 2;
                                    SetOfPark[cntCur] = sStr;
                                    cntCur++;
                                    }
                                }
                            }
                        }

                    //Если после идентификатора было добавлено смещение
                    if ((bProg & 0x80) == 0x80)
                        {
                        // bProg still holds the identifier byte here, so this skips the
                        // identifier's extension bytes up to the first one without bit 0x80.
                        do
                            {
                            //Найден признак наличия смещения - пропустить все смещение
                            CurPos++;
                            bProg = dr.Response[CurPos];
                            } while ((bProg & 0x80) != 0);
                        }

                    //Перейти к следующему параметру
                    CurPos += wLenMask + 1;

                    // CurPos has just moved past the data bytes onto the next header: from an
                    // identifier at position q with length 4 it lands on q + 5. The loop goes on
                    // until the byte after that position is 22.
                    if (CurPos == 0xFFFF)
                        {
                        break;
                        }
                    }
                while (dr.Response[CurPos + 1] != 22);

                // The monthly group is kept only if at least one record was filed into it.
                if (pIntMonth.Items.Count == 0) CParData.Items.Remove(pIntMonth);
                }
            else return -1;

            return 0;
            }

        //Конфигурация прибора по протоколу Engelmann
        private int ProcConfEngelman(ProtData pReq)
            {
            // Builds the tree for the Engelman branch from the reply GetData already received, so
            // it sends nothing itself and always returns 0. It creates the same three groups as
            // ProcConfZenner, without TypeArh, and pre-fills the monthly group with fixed V and Q
            // entries.
            string xStr, sStr, sUnit;
            int ParIdent, CurPos, wLenMask, wStmask, j, cnt, SystCode;
            int ParIndex = 0, SubSt = 0, VarType = 0;
            int cntArh, cntCur;
            byte bProg;
            double Coeff;
            TreeLogic.TreeData pIntTimer, pIntMonth, pIntMens, p1;
            string[] SetOfParam = new string[20];
            string[] SetOfPark = new string[20];

            cntCur = 0;
            cntArh = 0;

            //Добавляем узелки для различных параметров
            //мгновенных
            pIntMens = CParData.AddNewItem("Мгновенные значения");
            pIntMens.ParamCode = 0;
            pIntMens.NodeType = 5;
            pIntMens.TechType = 1;

            //интегратор
            pIntTimer = CParData.AddNewItem("Интегратор");
            pIntTimer.ParamCode = 1;
            pIntTimer.NodeType = 5;
            pIntTimer.TechType = 1;

            //помесячный интегратор
            pIntMonth = CParData.AddNewItem("Помесячный интегратор");
            pIntMonth.ParamCode = 2;
            pIntMonth.NodeType = 4;
            pIntMonth.TechType = 1;

            // The fixed monthly entries use ParamCode 1 and 2, the codes under which
            // ReadArchEngelman stores its two monthly series.
            p1 = pIntMonth.AddNewItemType("V", 6);
            p1.ParamCode = 1;
            p1.NodeType = 5;
            p1.TechType = 2;
            p1.VarType = 4;

            p1 = pIntMonth.AddNewItemType("Q", 6);
            p1.ParamCode = 2;
            p1.NodeType = 5;
            p1.TechType = 2;
            p1.VarType = 4;

            CurPos = 19;  //По смещению 19
            do
                {
                //Разбираем конфигурацию
                bProg = pReq.Response[CurPos];
                wLenMask = bProg & 0xf;
                // In this branch, bit 0x20 of the header (not 0x40) decides whether a record goes
                // to the monthly group, and identifier 108 is not excluded.
                wStmask = (bProg & 0x20) >> 5;

                if ((bProg & 0x80) == 0x80)
                    {
                    do
                        {
                        CurPos++;
                        bProg = pReq.Response[CurPos];
                        }
                    while ((bProg & 0x80) != 0);
                    }

                //Забили указатель
                CurPos++;
                bProg = pReq.Response[CurPos];
                //Теперь получим параметр
                ParIdent = bProg & 0x7f;

                //получить название идентификации параметра
                xStr = ScanParam(ParIdent, ref ParIndex, ref SubSt, ref VarType,
                                        out Coeff, out SystCode, out sUnit);

                if (xStr != "No")
                    {
                    if (wStmask == 1)
                        {
                        //Параметр помесячного архива - проверить, не добавлен ли он ранее
                        cnt = 0;
                        for (j = 0; j < cntArh; j++)
                            {
                            if (xStr == SetOfParam[j]) cnt = 1;
                            }

                        if (cnt == 0)
                            {
                            p1 = pIntMonth.AddNewItemType(xStr, 6);
                            p1.ParamCode = ParIndex;
                            p1.NodeType = 5;
                            p1.TechType = 2;
                            p1.VarType = VarType;
                            SetOfParam[cntArh] = xStr;
                            cntArh++;
                            }
                        }
                    else
                        {
                        cnt = 0;
                        // Same name-plus-group key as in ProcConfZenner, so one name can appear
                        // once under each of the two non-monthly groups.
                        sStr = xStr + SystCode.ToString();

                        for (j = 0; j < cntCur; j++)
                            {
                            if (sStr == SetOfPark[j]) cnt = 1;
                            }

                        if (cnt == 0)
                            {
                            if (SystCode == 1)
                                {
                                p1 = pIntTimer.AddNewItemType(xStr, 6);
                                p1.ParamCode = ParIndex;
                                SetOfPark[cntCur] = sStr;
                                p1.NodeType = 5;
                                p1.TechType = 2;
                                p1.VarType = VarType;
                                cntCur++;
                                }
                            else
                                {
                                p1 = pIntMens.AddNewItemType(xStr, 6);
                                p1.ParamCode = ParIndex;
                                p1.TechType = 2;
                                p1.VarType = VarType;
                                SetOfPark[cntCur] = sStr;
                                p1.NodeType = 5;
                                cntCur++;
                                }
                            }
                        }
                    }

                //Если после идентификатора было добавлено смещение
                if ((bProg & 0x80) == 0x80)
                    {
                    do
                        {
                        CurPos++;
                        bProg = pReq.Response[CurPos];
                        } while ((bProg & 0x80) != 0);
                    }

                //Перейти к следующему параметру
                CurPos += wLenMask + 1;
                }
            while (pReq.Response[CurPos + 1] != 22);

            return 0;
            }

        //Чтение данных - прибор Карат - Компакт
        private int GetData(ref string Res)
            {
            // Reads the identification reply, extracts the serial number and the type and
            // manufacturer fields, and hands control to the matching configuration parser. Returns
            // -1 if the exchange fails after its retry or the type byte is not accepted; otherwise
            // it returns the parser's result.
            byte bType;
            int iTry, iok;
            ushort wManuf;

            ProtData dr = new ProtData(68);
            // The device is opened here, before the first Transmit of a configuration read.
            Device.OpenDevice();
            // Uses the connection's address directly; ReadConfig has already copied the same value
            // into CurAddr.
            dr.AddReq(new byte[] { 0x10, 0x5B, (byte)Device.cConnParam.PriborAddr });
            iTry = 0;
            do
                {
                iok = cProtocol.Transmit(dr);
                iTry++;
                }
            while (iok != 0 && iTry < 2);

            if (iok != 0) return -1;

            fSetProgr(30);

            //Серийный номер прибора
            for (int j = 10; j >= 7; j--)
                {
                // Bytes 10 down to 7 each become two decimal digits, high nibble first. For
                // example, 0x12, 0x34, 0x56 and 0x78 at offsets 10, 9, 8 and 7 give "12345678".
                Res += ((dr.Response[j] & 0xF0) >> 4).ToString();
                Res += (dr.Response[j] & 0xF).ToString();
                }
            // Also stored on the root node, which is why CParData must be set first.
            CParData.SerNum = Res;

            // Byte 6 must be 0x72 or 0x76. Any other value ends the read with -1 before any group
            // nodes are created.
            bType = dr.Response[6];
            if (bType == 0x72 || bType == 0x76)
                {
                //Код производителя Engelmann
                wManuf = (ushort)((dr.Response[12] << 8) + dr.Response[11]);
                // The manufacturer field is little-endian, with byte 11 as the low byte and byte
                // 12 as the high byte. Only 0x14C5 selects the Engelman parser, which reuses this
                // reply; every other value goes to ProcConfZenner, which sends its own requests.
                if (wManuf == 0x14C5) iok = ProcConfEngelman(dr);
                else iok = ProcConfZenner();
                }
            else
                {
                return -1;
                }
            return iok;
            }

        private bool SetTreeNode(ref TreeLogic.TreeData pData, TreeLogic.TreeData pParData, int pImInd, int pSelInd)
            {
            return true;
            }


        //******************************************************
        //***                                                ***
        //***          чтение текущих данных                 ***
        //***                                                ***
        //******************************************************


        //Получить текущие характеристики прибора
        override public int GetPrbCurrent(ref PriborQuery pQuery)
            {
            // Always returns 0 because the boolean from ReadCurrParam is not passed on. Read
            // success shows only through the ReadStatus values set on pQuery.
            ReadCurrParam(pQuery);
            return 0;
            }


        //Чтение текущих параметров прибора Карат-Компакт
        private bool ReadCurrParam(PriborQuery pQuery)
            {
            int iTry, iok;
            ushort wManuf;

            // Sends one request only to learn the manufacturer bytes at offsets 11–12 and then
            // dispatches on them. Each branch sends its own request afterwards.
            ProtData dr = new ProtData(68);
            dr.AddReq(new byte[] { 0x10, 0x4B, CurAddr });
            iTry = 0;
            do
                {
                iok = cProtocol.Transmit(dr);
                iTry++;
                }
            while (iok != 0 && iTry < 2);

            wManuf = (ushort)((dr.Response[12] << 8) + dr.Response[11]);
            if (wManuf == 0x14C5)
                {
                ReadCurrEngelman(pQuery);
                }
            else
                {
                ReadCurrZenner(pQuery);
                }
            return true;
            }

        //Чтение текущих параметров по Zenner
        private bool ReadCurrZenner(PriborQuery pQuery)
            {
            int iok, iTry, CurPos;

            ProtData dr = new ProtData(68);
            dr.Init();
            dr.AddReq(new byte[] { 0x10, 0x5B, CurAddr });
            iTry = 0;
            CurPos = 19;
            do
                {
                iok = cProtocol.Transmit(dr);
                iTry++;
                if (iok == 0 || iTry >= 3) return false;
                }
            while (dr.Response[CurPos + 1] != 22);
            return true;
            }

        //Чтение текущих параметров по Engelmann
        private bool ReadCurrEngelman(PriborQuery pQuery)
            {
            // Reads current values for the Engelman branch. It requests the data reply, walks its
            // records the same way the configuration parser does, decodes each wanted value and
            // appends it to the PriborData entry for its parameter code in pQuery.CData, creating
            // that entry from the tree on first use. Returns false only when the exchange fails
            // after its retry.
            string xStr, sUnit;
            int iok, iTry, CurPos, ParIdent, wLenMask, wStmask, iOffset, j, SystCode;
            int ParIndex = 0, SubSt = 0, VarType = 0;
            int iDay, iMonth, iYear, iHour, iMin;
            byte bProg, Ident;
            // Scratch copy of the current record's data bytes, indexed from 0.
            byte[] DataBuf = new byte[16];
            double Coeff, Val;
            object oVal;
            PriborData pPD;
            PriborQuery pSubQuery;
            TreeLogic.TreeData pGroup, pItem;

            ProtData dr = new ProtData(68);
            dr.AddReq(new byte[] { 0x10, 0x4B, CurAddr });
            iTry = 0;
            do
                {
                iok = cProtocol.Transmit(dr);
                iTry++;
                }
            while (iok != 0 && iTry < 2);

            if (iok == 0)
                {
                CurPos = 19;  //По смещению 19
                do
                    {
                    bProg = dr.Response[CurPos];
                    // The header's bits 0x30 go into Ident and bit 0x40 into wStmask. A value is
                    // decoded as a number only when both are zero.
                    Ident = (byte)((bProg & 0x30) >> 4);
                    wLenMask = bProg & 0xf;
                    wStmask = (bProg & 0x40) >> 6;

                    // iOffset stays -1 unless header extension bytes follow; in that case it holds
                    // the low nibble of the last one. Records with extensions are not stored as
                    // current values.
                    iOffset = -1;
                    if ((bProg & 0x80) == 0x80)
                        {
                        do
                            {
                            CurPos++;
                            bProg = dr.Response[CurPos];
                            iOffset = bProg & 0xf;
                            }
                        while ((bProg & 0x80) != 0);
                        }

                    //Забили указатель
                    CurPos++;
                    bProg = dr.Response[CurPos];
                    //Теперь получить параметр
                    ParIdent = bProg & 0x7f;

                    //получить название идентификации параметра
                    xStr = ScanParam(ParIdent, ref ParIndex, ref SubSt, ref VarType,
                                            out Coeff, out SystCode, out sUnit);

                    if ((bProg & 0x80) == 0x80)
                        {
                        do
                            {
                            CurPos++;
                            bProg = dr.Response[CurPos];
                            } while ((bProg & 0x80) != 0);
                        }

                    //Данные в буфер
                    CurPos++;
                    // Copying starts at the first data byte. After the advance, CurPos sits on the
                    // next record's header, wLenMask bytes further on.
                    for (j = CurPos; j <= CurPos + wLenMask; j++) DataBuf[j - CurPos] = dr.Response[j];
                    CurPos += wLenMask;

                    // oVal stays null for records that pass the filter but are neither identifier
                    // 109 nor plain values, and such null values are still stored.
                    oVal = null;
                    // && binds tighter than ||, so this accepts a recognised record that has no
                    // extensions and is not 108, and it accepts identifier 109 in every case.
                    if (xStr != "No" && iOffset == -1 && ParIdent != 108 || ParIdent == 109)
                        {
                        if (ParIdent == 109)
                            {
                            //текущая дата и время
                            iDay = DataBuf[2] & 0x1F;
                            iMonth = DataBuf[3] & 0x0F;
                            iYear = ((DataBuf[2] & 0xE0) >> 5) + ((DataBuf[3] & 0xF0) >> 1);
                            iYear += 2000;
                            iHour = DataBuf[1] & 0x1F;
                            iMin = DataBuf[0] & 0x3F;
                            oVal = new DateTime(iYear, iMonth, iDay, iHour, iMin, 0, 0);
                            }
                        else if (wStmask == 0 & Ident == 0)
                            {
                            //Читаем параметры нормально
                            Val = 0;
                            // Little-endian sum over the first wLenMask bytes: with length 4 and
                            // bytes 0x10 0x27 0 0, Val is 0x2710 = 10000. The result is then
                            // scaled by 10^SubSt and Coeff, so for V from identifier 0x13 (SubSt
                            // -3, Coeff 1) it becomes 10.
                            for (j = wLenMask - 1; j >= 0; j--)
                                {
                                Val += DataBuf[j] << j * 8;
                                }
                            oVal = Val * Math.Pow(10, SubSt) * Coeff;
                            }

                        // The CData entry for ParIndex is looked up first. A new entry is created
                        // only for the first value with that code in this query.
                        pPD = pQuery.CData.GetData(ParIndex);
                        pSubQuery = pQuery.GetData(ParIndex);
                        if (pPD == null)
                            {
                            pPD = new PriborData();
                            pPD.DataType = 2;
                            pQuery.CData.Items.Add(pPD);
                            // Group code 1 or 0 is chosen by SystCode, the same way the
                            // configuration parsers filed the parameter, so the lookup by ParIndex
                            // finds the item created there.
                            if (SystCode == 1) pGroup = pQuery.CurData.GetItemByCode(1);
                            else pGroup = pQuery.CurData.GetItemByCode(0);
                            pItem = pGroup.GetItemByCode(ParIndex);
                            pPD.CurData = pItem;
                            pPD.DBCode = pItem.DBCode;
                            pPD.VarType = pItem.VarType;
                            }
                        // The current time is passed for both time arguments of each value.
                        pPD.CRValue.AddValue(7, 0, DateTime.Now, DateTime.Now, oVal, pPD.CurData.CurAddQuery);
                        // ReadStatus 1 is set on the query and, if one exists for this code, on
                        // its sub-query.
                        pQuery.ReadStatus = 1;
                        if (pSubQuery != null) pSubQuery.ReadStatus = 1;
                        }
                    }
                while (dr.Response[CurPos + 1] != 22);
                }
            else return false;
            return true;
            }


        //******************************************************
        //***                                                ***
        //***          чтение архивных данных                ***
        //***                                                ***
        //******************************************************


        //Получить архивные данные прибора
        override public int GetPrbArhive(ref PriborQuery pQuery)
            {
            // Like GetPrbCurrent, returns 0 whatever ReadArchParam reports.
            ReadArchParam(pQuery);
            return 0;
            }

        //Чтение архивных параметров прибора Карат-Компакт
        private bool ReadArchParam(PriborQuery pQuery)
            {
            int iTry, iok;
            ushort wManuf;

            // Same manufacturer dispatch as ReadCurrParam, sending its own request before either
            // archive routine sends another.
            ProtData dr = new ProtData(68);
            dr.AddReq(new byte[] { 0x10, 0x4B, CurAddr });
            iTry = 0;
            do
                {
                iok = cProtocol.Transmit(dr);
                iTry++;
                }
            while (iok != 0 && iTry < 2);

            wManuf = (ushort)((dr.Response[12] << 8) + dr.Response[11]);
            if (wManuf == 0x14C5)
                {
                ReadArchEngelman(pQuery);
                }
            else
                {
                ReadArchZenner(pQuery);
                }
            return true;
            }

        //Чтение архивных параметров по Zenner
        private bool ReadArchZenner(PriborQuery pQuery)
            {
            // Reads archived values for the non-Engelman branch from a single reply. A record with
            // identifier 108 sets the archive date, and later records that carry header extensions
            // are stored under that date. Returns false only when the exchange fails after its
            // retry.
            string xStr, sUnit;
            int iok, iTry, CurPos, ParIdent, wLenMask, iOffset, j, SystCode, DateOk;
            int ParIndex = 0, SubSt = 0, VarType = 0;
            int iDay, iMonth, iYear, Val;
            byte bProg;
            DateTime pArhiveDT = DateTime.Now;
            byte[] DataBuf = new byte[16];
            double Coeff;
            PriborData pPD;

            ProtData dr = new ProtData(68);
            dr.Init();
            dr.AddReq(new byte[] { 0x10, 0x4B, CurAddr });
            iTry = 0;
            do
                {
                iok = cProtocol.Transmit(dr);
                iTry++;
                }
            while (iok != 0 && iTry < 2);
            if (iok != 0) return false;

            CurPos = 19;  //По смещению 19
            // DateOk becomes 1 once a date record is seen; values that come before it in the reply
            // are skipped.
            DateOk = 0;
            do
                {
                bProg = dr.Response[CurPos];
                wLenMask = bProg & 0xf;

                iOffset = -1;
                if ((bProg & 0x80) == 0x80)
                    {
                    do
                        {
                        CurPos++;
                        bProg = dr.Response[CurPos];
                        // Any extension byte sets iOffset to 0 or more, which marks the record as
                        // an archived value.
                        iOffset = bProg & 0xf;
                        }
                    while ((bProg & 0x80) != 0);
                    }

                //Забили указатель
                CurPos++;
                bProg = dr.Response[CurPos];
                //Теперь получить параметр
                ParIdent = bProg & 0x7f;

                xStr = ScanParam(ParIdent, ref ParIndex, ref SubSt, ref VarType,
                                        out Coeff, out SystCode, out sUnit);
                Device.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(), "Par: " + ParIdent.ToString("X2") + " Descr: " + xStr);

                if ((bProg & 0x80) == 0x80)
                    {
                    do
                        {
                        CurPos++;
                        bProg = dr.Response[CurPos];
                        } while ((bProg & 0x80) != 0);
                    }

                //Данные в буфер
                CurPos++;
                for (j = CurPos; j <= CurPos + wLenMask; j++) DataBuf[j - CurPos] = dr.Response[j];
                CurPos += wLenMask;

                if (xStr != "No")
                    {
                    // The date needs both the name and identifier 108, because ScanParam gives the
                    // same name to 109. Day is the low five bits of byte 0 and month the low
                    // nibble of byte 1. The year bits are split across the two bytes as in
                    // ReadCurrEngelman, only two bytes lower.
                    if (xStr == "Астрономическое дата и время" && ParIdent == 108)
                        {
                        //Дата архива
                        iDay = DataBuf[0] & 0x1F;
                        iMonth = DataBuf[1] & 0x0F;
                        iYear = ((DataBuf[0] & 0xE0) >> 5) + ((DataBuf[1] & 0xF0) >> 1);
                        iYear += 2000;
                        pArhiveDT = new DateTime(iYear, iMonth, iDay);
                        Device.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(), "Дата: " + pArhiveDT.ToString());
                        DateOk = 1;
                        }
                    else if (ParIdent != 109)
                        {
                        //Архивный параметр со смещением после получения даты
                        if (iOffset >= 0 && DateOk == 1)
                            {
                            // If no tree item is found for a new entry, the entry is removed
                            // again. Its CurData then stays null, so the value is not added.
                            pPD = pQuery.CData.GetData(ParIndex);
                            if (pPD == null)
                                {
                                pPD = new PriborData();
                                pPD.DataType = 2;
                                pQuery.CData.Items.Add(pPD);
                                // The item is looked up directly on the query's CurData by
                                // ParIndex, not through a group node as in ReadCurrEngelman.
                                CurData = pQuery.CurData.GetItemByCode(ParIndex);
                                if (CurData != null)
                                    {
                                    pPD.CurData = CurData;
                                    pPD.DBCode = CurData.DBCode;
                                    pPD.VarType = CurData.VarType;
                                    }
                                else pQuery.CData.Items.Remove(pPD);
                                }
                            // Four little-endian bytes form an int: 0x10 0x27 0 0 gives 10000. It
                            // is then scaled by Coeff and 10^SubSt when stored.
                            Val = (DataBuf[3] << 24) + (DataBuf[2] << 16) + (DataBuf[1] << 8) + DataBuf[0];
                            Device.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(), Val.ToString());
                            if (pPD.CurData != null)
                                pPD.CRValue.AddValue(4, StatusValue.StatusGood, pArhiveDT, DateTime.Now, Val * Coeff * Math.Pow(10, SubSt), pPD.CurData.CurAddQuery);
                            Device.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(),
                                "Параметр:" + xStr + "  " + (Val * Math.Pow(10, SubSt)).ToString() + " D " + pArhiveDT.ToString());
                            }
                        }
                    }
                }
            while (dr.Response[CurPos + 1] != 22);

            return true;
            }

        //Чтение архивных параметров по Engelmann
        private bool ReadArchEngelman(PriborQuery pQuery)
            {
            // Reads the Engelman monthly archive from two replies with a fixed layout instead of
            // walking records. Each entry is 14 bytes: two date bytes, a four-byte value for code
            // 1 at +2..+5 and a four-byte value for code 2 at +6..+9, all little-endian.
            string xStr;
            string sUnit = "";
            int iok, iTry, CurPos, i, SystCode;
            int ParIndex = 0, VarType = 0, SubSt1 = 0, SubSt2 = 0;
            int iDay, iMonth, iYear;
            DateTime pArhiveDT;
            double Val, Coeff;
            PriborData pPD;
            PriborQuery pSubQuery;

            ProtData dr = new ProtData(68);
            // The reply to this first request is read from offset 47 for eight entries. The second
            // request below is read from offset 19 for ten.
            dr.AddReq(new byte[] { 0x68, 8, 8, 0x68, 0x53, CurAddr, 0x51, 0x0F, 0x90, 1, 0x8C, 0 });
            iTry = 0;
            do
                {
                iok = cProtocol.Transmit(dr);
                iTry++;
                }
            while (iok != 0 && iTry < 2);

            // If the first exchange fails, the method returns true without storing anything. Only
            // a failure of the second exchange returns false.
            if (iok == 0)
                {
                // The exponents come from ScanParam with fixed identifiers. 21 falls in the 0x10
                // group, giving V with SubSt 5 − 6 = −1; 6 falls in the 0x00 group, giving Q with
                // SubSt 6 − 3 = 3. Only SubSt1 and SubSt2 are used later; the names and Coeff are
                // overwritten and not read.
                xStr = ScanParam(21, ref ParIndex, ref SubSt1, ref VarType, out Coeff, out SystCode, out sUnit);
                xStr = ScanParam(6, ref ParIndex, ref SubSt2, ref VarType, out Coeff, out SystCode, out sUnit);

                //Первый архив
                CurPos = 47;
                for (i = 0; i <= 7; i++)
                    {
                    // Same date packing as ReadArchZenner, read from the entry's first two bytes.
                    iDay = dr.Response[CurPos] & 0x1F;
                    iMonth = dr.Response[CurPos + 1] & 0x0F;
                    iYear = ((dr.Response[CurPos] & 0xE0) >> 5) + ((dr.Response[CurPos + 1] & 0xF0) >> 1);
                    iYear = 2000 + iYear;
                    // An entry whose day or month is zero is skipped, but CurPos still advances by
                    // 14 so that the next entry stays aligned.
                    if (iDay == 0 || iMonth == 0) { CurPos += 14; continue; }
                    pArhiveDT = new DateTime(iYear, iMonth, iDay);

                    // The value for code 1 is scaled by 10^SubSt1; with SubSt1 = −1, a raw 1234
                    // becomes 123.4.
                    Val = ((dr.Response[CurPos + 5] << 24) + (dr.Response[CurPos + 4] << 16)
                        + (dr.Response[CurPos + 3] << 8) + dr.Response[CurPos + 2]) * Math.Pow(10, SubSt1);
                    pPD = pQuery.CData.GetData(1);
                    if (pPD == null)
                        {
                        pPD = new PriborData();
                        pPD.DataType = 2;
                        pQuery.CData.Items.Add(pPD);
                        // When the entry for code 1 is first created, the tree node's CurAddQuery
                        // is cleared, so the AddValue calls for this entry below pass null as
                        // their last argument.
                        CurData = pQuery.CurData.GetItemByCode(1);
                        CurData.CurAddQuery = null;
                        pPD.CurData = CurData;
                        pPD.DBCode = CurData.DBCode;
                        pPD.VarType = CurData.VarType;
                        }
                    pPD.CRValue.AddValue(4, StatusValue.StatusGood, pArhiveDT, DateTime.Now, Val, pPD.CurData.CurAddQuery);

                    // The value for code 2 is scaled by 0.98849 / 1e6 and by 10^SubSt2; with
                    // SubSt2 = 3, a raw 1000000 becomes 988.49.
                    Val = ((dr.Response[CurPos + 9] << 24) + (dr.Response[CurPos + 8] << 16)
                        + (dr.Response[CurPos + 7] << 8) + dr.Response[CurPos + 6]) * 0.98849 / 1e+06 * Math.Pow(10, SubSt2);
                    pPD = pQuery.CData.GetData(2);
                    if (pPD == null)
                        {
                        pPD = new PriborData();
                        pPD.DataType = 2;
                        pQuery.CData.Items.Add(pPD);
                        CurData = pQuery.CurData.GetItemByCode(2);
                        pPD.CurData = CurData;
                        pPD.DBCode = CurData.DBCode;
                        pPD.VarType = CurData.VarType;
                        }
                    pPD.CRValue.AddValue(4, StatusValue.StatusGood, pArhiveDT, DateTime.Now, Val, pPD.CurData.CurAddQuery);
                    CurPos += 14;
                    }

                //Второй архив
                dr.Init();
                // The buffer is reset and reused for the second archive request.
                dr.AddReq(new byte[] { 0x68, 8, 8, 0x68, 0x53, CurAddr, 0x51, 0x0F, 0x1C, 2, 0x8D, 0 });
                iTry = 0;
                do
                    {
                    iok = cProtocol.Transmit(dr);
                    iTry++;
                    }
                while (iok != 0 && iTry < 2);
                if (iok != 0) return false;

                // The second reply's entries start at 19 with the same 14-byte layout. Here
                // ReadStatus is also set on the matching sub-query for each code.
                CurPos = 19;
                for (i = 0; i <= 9; i++)
                    {
                    iDay = dr.Response[CurPos] & 0x1F;
                    iMonth = dr.Response[CurPos + 1] & 0x0F;
                    iYear = ((dr.Response[CurPos] & 0xE0) >> 5) + ((dr.Response[CurPos + 1] & 0xF0) >> 1);
                    iYear = 2000 + iYear;
                    if (iDay == 0 || iMonth == 0) { CurPos += 14; continue; }
                    pArhiveDT = new DateTime(iYear, iMonth, iDay);

                    Val = ((dr.Response[CurPos + 5] << 24) + (dr.Response[CurPos + 4] << 16)
                        + (dr.Response[CurPos + 3] << 8) + dr.Response[CurPos + 2]) * Math.Pow(10, SubSt1);
                    pPD = pQuery.CData.GetData(1);
                    pSubQuery = pQuery.GetData(1);
                    if (pPD == null)
                        {
                        pPD = new PriborData();
                        pPD.DataType = 2;
                        pQuery.CData.Items.Add(pPD);
                        CurData = pQuery.CurData.GetItemByCode(1);
                        pPD.CurData = CurData;
                        pPD.DBCode = CurData.DBCode;
                        pPD.VarType = CurData.VarType;
                        }
                    pPD.CRValue.AddValue(4, StatusValue.StatusGood, pArhiveDT, DateTime.Now, Val, pPD.CurData.CurAddQuery);
                    if (pSubQuery != null) pSubQuery.ReadStatus = 1;

                    Val = ((dr.Response[CurPos + 9] << 24) + (dr.Response[CurPos + 8] << 16)
                        + (dr.Response[CurPos + 7] << 8) + dr.Response[CurPos + 6]) * 0.98849 / 1e+06 * Math.Pow(10, SubSt2);
                    pPD = pQuery.CData.GetData(2);
                    pSubQuery = pQuery.GetData(2);
                    if (pPD == null)
                        {
                        pPD = new PriborData();
                        pPD.DataType = 2;
                        pQuery.CData.Items.Add(pPD);
                        CurData = pQuery.CurData.GetItemByCode(2);
                        pPD.CurData = CurData;
                        pPD.DBCode = CurData.DBCode;
                        pPD.VarType = CurData.VarType;
                        }
                    pPD.CRValue.AddValue(4, StatusValue.StatusGood, pArhiveDT, DateTime.Now, Val, pPD.CurData.CurAddQuery);
                    if (pSubQuery != null) pSubQuery.ReadStatus = 1;
                    CurPos += 14;
                    }
                }
            return true;
            }


        //Чтение и запись таймера в приборе
        private bool ReadCurrTimer()
            {
            return true;
            }

        private bool WriteCurrTimer()
            {
            return true;
            }

        private bool WriteCurrParam()
            {
            return true;
            }

        //Запрос даты и времени
        private bool GetCurDateTime()
            {
            return true;
            }


        /// <summary>
        /// Maps an identifier byte to a display name and fills in the tree code, decimal exponent,
        /// variable type, coefficient and group code; it returns "No" for identifiers the tree does
        /// not show. MyCoeff, SystCode and SUnit are reset on each call. ParIndex, SubSt and
        /// VarType are written only by the branches that set them, so a caller that keeps them
        /// across records carries the previous values into a record that does not match.
        /// </summary>
        string ScanParam(int ParIdent, ref int ParIndex, ref int SubSt, ref int VarType,
                                 out double MyCoeff, out int SystCode, out string SUnit)
            {
            string Result = "No";

            MyCoeff = 1.0;
            SystCode = 0;
            SUnit = "";

            // Only the low seven bits count. The default branch tests masks in order: first the
            // two-code date pair, then four-code groups under mask 0x7C, then eight-code groups
            // under mask 0x78, and the first match wins.
            switch ((ParIdent & 0x7f))
                {
                case 0x6E:
                    Result = "No";
                    break;
                case 0x6f:
                    Result = "No";
                    break;
                case 0x78:
                    Result = "No";
                    break;
                case 0x79:
                    Result = "No";
                    break;
                case 0x7a:
                    Result = "No";
                    break;
                case 0x7b:
                    Result = "No";
                    break;
                default:
                    // Mask 0x7E matches both 0x6C and 0x6D, that is 108 and 109, so both get the
                    // same date/time name.
                    if (((ParIdent & 0x7e) == 0x6c))
                        {
                        Result = "Астрономическое дата и время";
                        ParIndex = 0xb;
                        VarType = 7;
                        SystCode = 0;
                        }
                    else
                        {
                        if (((ParIdent & 0x7c) == 0x20))
                            {
                            Result = "No";
                            // The name is "No", yet a tree code and variable type are still
                            // written, and these carry into later records.
                            ParIndex = 2;
                            VarType = 4;
                            SystCode = 0;
                            }
                        else if (((ParIdent & 0x7c) == 0x24))
                            {
                            Result = "Operating Time";
                            ParIndex = 3;
                            VarType = 4;
                            SubSt = 0;
                            }
                        else if (((ParIdent & 0x7c) == 0x58))
                            {
                            Result = "Tпод";
                            ParIndex = 4;
                            VarType = 4;
                            // The low two bits set the exponent: 0x5A gives SubSt 2 − 3 = −1, so a
                            // raw 215 reads 21.5.
                            SubSt = (ParIdent & 3) - 3;
                            SystCode = 0;
                            MyCoeff = 1.0;
                            }
                        else if (((ParIdent & 0x7c) == 0x5c))
                            {
                            Result = "Tобр";
                            ParIndex = 5;
                            VarType = 4;
                            SubSt = (ParIdent & 3) - 3;
                            SystCode = 0;
                            MyCoeff = 1.0;
                            }
                        else if (((ParIdent & 0x7c) == 0x60))
                            {
                            Result = "Tдт";
                            ParIndex = 6;
                            VarType = 4;
                            SubSt = (ParIdent & 3) - 3;
                            SystCode = 0;
                            MyCoeff = 1.0;
                            }
                        else if (((ParIdent & 0x7c) == 0x64))
                            {
                            Result = "Tнар";
                            ParIndex = 7;
                            VarType = 4;
                            SubSt = (ParIdent & 3) - 3;
                            SystCode = 0;
                            MyCoeff = 1.0;
                            }
                        else if (((ParIdent & 0x7c) == 0x68))
                            {
                            Result = "P";
                            ParIndex = 8;
                            VarType = 4;
                            SubSt = (ParIdent & 3) - 3;
                            SystCode = 0;
                            }
                        else if (((ParIdent & 0x7c) == 0x70))
                            {
                            Result = "Operating Time";
                            ParIndex = 9;
                            VarType = 4;
                            SubSt = 0;
                            }
                        else if (((ParIdent & 0x7c) == 0x74))
                            {
                            Result = "Operating Time";
                            ParIndex = 10;
                            VarType = 4;
                            SubSt = 0;
                            }
                        else if (((ParIdent & 0x78) == 0x00))
                            {
                            //Расход
                            Result = "Q";
                            ParIndex = 1;
                            VarType = 4;
                            // Exponent offset 3 with coefficient 1e-6: identifier 0x05 gives SubSt
                            // 2, so a raw 7 reads 7 × 100 × 1e-6 = 0.0007. SystCode 1 places the
                            // value in the integrator group.
                            SubSt = (ParIdent & 7) - 3;
                            SystCode = 1;
                            MyCoeff = 1e-6;
                            }
                        else if (((ParIdent & 0x78) == 0x08))
                            {
                            Result = "Q";
                            ParIndex = 1;
                            VarType = 4;
                            // Here the low three bits are the exponent with no offset, combined
                            // with the fixed coefficient below.
                            SubSt = ParIdent & 7;
                            SystCode = 1;
                            MyCoeff = 2.388458966274959e-07;
                            }
                        else if (((ParIdent & 0x78) == 0x10))
                            {
                            //Объем
                            Result = "V";
                            ParIndex = 12;
                            VarType = 4;
                            // Volume uses exponent offset 6: 0x16 gives SubSt 0 and 0x13 gives −3.
                            SubSt = (ParIdent & 7) - 6;
                            SystCode = 1;
                            MyCoeff = 1.0;
                            }
                        else if (((ParIdent & 0x78) == 0x28))
                            {
                            Result = "Q";
                            // Same bit layout as the 0x00 group, but with tree code 13 and
                            // SystCode 0, so it goes to the instantaneous group.
                            ParIndex = 13;
                            VarType = 4;
                            SubSt = (ParIdent & 7) - 3;
                            SystCode = 0;
                            MyCoeff = 2.388458966274959e-07;
                            }
                        else if (((ParIdent & 0x78) == 0x30))
                            {
                            Result = "Q";
                            ParIndex = 1;
                            VarType = 4;
                            SubSt = ParIdent & 7;
                            SystCode = 0;
                            MyCoeff = 2.388458966274959e-07;
                            }
                        else if (((ParIdent & 0x78) == 0x38))
                            {
                            Result = "V";
                            ParIndex = 14;
                            VarType = 4;
                            SubSt = (ParIdent & 7) - 6;
                            SystCode = 0;
                            MyCoeff = 1.0;
                            }
                        else if (((ParIdent & 0x78) == 0x40))
                            {
                            Result = "Vвнеш";
                            ParIndex = 15;
                            VarType = 4;
                            // The two external volume inputs use exponent offsets 7 and 9, so 0x47
                            // gives SubSt 0 and 0x4F gives −2.
                            SubSt = (ParIdent & 7) - 7;
                            SystCode = 0;
                            MyCoeff = 1.0;
                            }
                        else if (((ParIdent & 0x78) == 0x48))
                            {
                            Result = "Vвнеш2";
                            ParIndex = 16;
                            VarType = 4;
                            SubSt = (ParIdent & 7) - 9;
                            SystCode = 0;
                            MyCoeff = 1.0;
                            }
                        else if (((ParIdent & 0x78) == 0x50))
                            {
                            //Энергия
                            Result = "F";
                            ParIndex = 1;
                            VarType = 4;
                            SubSt = ParIdent & 7;
                            SystCode = 0;
                            MyCoeff = 1.0;
                            }
                        }
                    break;
                }
            return Result;
            }

        //Опрос типа прибора
        bool GetPrbType(byte Addr)
            {
            return true;
            }


        //Обработать серийный номер
        override public int ReadSerial(out string Serial)
            {
            // Serial read on its own, without building the tree; it uses the same request and
            // digit layout as GetData. Serial is set to empty before the failure check, so the out
            // value is defined on the −1 path too.
            int iok;
            int iTry = 0;
            ProtData dr = new ProtData(68);
            dr.AddReq(new byte[] { 0x10, 0x5B, CurAddr });
            do
                {
                iok = cProtocol.Transmit(dr);
                iTry++;
                }
            while (iok != 0 && iTry < 2);

            //Обработать строку получения данных
            Serial = "";
            if (iok != 0) return -1;
            for (int j = 10; j >= 7; j--)
                {
                Serial += ((dr.Response[j] & 0xF0) >> 4).ToString();
                Serial += (dr.Response[j] & 0xF).ToString();
                }

            return 0;
            }

        /// <summary>
        /// Returns 1 only for ProtocolType.MBus and 0 for every other protocol.
        /// </summary>
        override public int CheckExProtocol(ProtocolType pNProt)
            {
            if (pNProt == ProtocolType.MBus) return 1;
            else return 0;
            }
        }
    }
