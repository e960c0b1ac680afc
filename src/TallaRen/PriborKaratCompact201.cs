/*
 * Reads configuration, current values and archives from a metering device that answers request
 * frames starting with 0x10 followed by a control byte and the device address. ReadConfig fills
 * the CParData root node, then GetData fetches the first telegram, takes the serial digits from it
 * and hands it to ProcConf. ProcConf walks the data records and builds child nodes for instant
 * values, the hourly, daily and monthly archives, and two inputs. GetPrbCurrent and GetPrbArhive
 * later reuse CurAddr and the same record walk: ReadCurr stores instant values, then ReadArch runs
 * through the following telegrams and stores dated archive values. ScanParam maps each record
 * identifier to a name, code, scale and type for all three walks.
 */
using System;
using System.Windows.Forms;
using System.Data;
using System.Data.Common;
using WelviDex.TreeLogic;
using System.Xml.Linq;
using System.Collections.Generic;

namespace WelviDex.TallaRen
{
    /// <summary>
    /// Device driver built on PriborClass; every exchange goes through cProtocol.Transmit with a
    /// ProtData request whose reply bytes are read by fixed offsets.
    /// </summary>
    internal class PriborKaratCompact201 : PriborClass
    {
        /// <summary>
        /// Root node created by ReadConfig; GetData writes its SerNum and ProcConf hangs every
        /// child table on it, so it must be set before GetData runs.
        /// </summary>
        private WelviDex.TreeLogic.TreeData CParData;

        /// <summary>
        /// чтение конфигурации прибора
        /// </summary>
        /// <param name="pNodePrb"></param>
        /// <returns></returns>
        public override int ReadConfig(out WelviDex.TreeLogic.TreeData pNodePrb)
        {
            // The address is narrowed to a byte here and every later request frame sends CurAddr,
            // not the connection's own value.
            CurAddr = (byte)Device.cConnParam.PriborAddr;

            string Ser = "";
            pNodePrb = new WelviDex.TreeLogic.TreeData(CurProject, (int)TreeNodeCode.NodePriborKaratNew, 1);
            pNodePrb.Name = "КАРАТ-Компакт201";
            pNodePrb.NodeType = (int)TreeNodeType.NodePribor;
            pNodePrb.TechType = (int)TechType.ByProtocol;
            pNodePrb.DataCode = -1;
            pNodePrb.Connection = Device.cConnParam;
            pNodePrb.Connection.PriborAddr = this.CurAddr;
            // Assigned before GetData because GetData and ProcConf both write through CParData.
            this.CParData = pNodePrb;

            PriborQuery Query = new PriborQuery();
            Device.cQuery = Query;

            // On a failed exchange GetData returns -1 before filling Ser, so the node name ends
            // with " ()" and SerialNum is empty.
            int gerr = this.GetData(ref Ser);
            pNodePrb.Name += " (" + Ser + ")";
            this.SerialNum = Ser;
            this.fSetProgr(100);

            return gerr;
        }

        /// <summary>
        /// A fixed scale of 100 that matches the fSetProgr steps 0, 30, 60, 90 and 100 and
        /// ReadArch's ProgressPos of (PackNum-1)*10, which tops out at 90.
        /// </summary>
        public override int GetProgressMax(PriborQuery pQuery)
        {
            return 100;
        }

        /// <summary>
        /// Builds the configuration subtree from the first telegram in cReq. It first creates the
        /// fixed tables, then walks the data records from offset 19 and adds instant-value
        /// parameters, then fills the archive and input tables with fixed parameter sets. It always
        /// returns 0.
        /// </summary>
        private int ProcConf(ref ProtData cReq)
        {
            string ParRef, ParKey, SUnit;
            int ParCode, CurPos, TmpInd, IsPresOld, j;
            int VarType, SubSt, SFuncCode, ch_len, RealIdent, SystCode, RecCommand;
            int NameCnt, KeyCnt;

            // Names and name+SystCode keys already added, used to skip duplicate records; each
            // array holds up to 20 entries.
            string[] ParNames = new string[20];
            string[] ParKeys = new string[20];

            this.fSetProgr(60);
            double Coeff;

            // Fixed layout: instant values, hourly, daily and monthly archives under the root, and
            // two input nodes each with daily and monthly archives. ReadArch later finds these by
            // their TreeNodeCode values.
            TreeData ParInstV = this.CParData.AddNewItem("Мгновенные значения");
            ParInstV.ParamCode = (int)TreeNodeCode.NodeECDRInstData;
            ParInstV.NodeType = (int)TreeNodeType.NodeTableInst;
            ParInstV.TechType = (int)TechType.ByProtocol;
            ParInstV.TypeArh = (int)TreeNodeCode.NodeECDRInstData;
            TreeData ParArhive1 = this.CParData.AddNewItem("Почасовой");
            ParArhive1.ParamCode = (int)TreeNodeCode.NodeECDRHourly;
            ParArhive1.NodeType = (int)TreeNodeType.NodeTableInst;
            ParArhive1.TechType = (int)TechType.ByProtocol;
            ParArhive1.TypeArh = 2;
            TreeData ParArhiveD3 = this.CParData.AddNewItem("Посуточный");
            ParArhiveD3.ParamCode = (int)TreeNodeCode.NodeECDRDayly;
            ParArhiveD3.NodeType = (int)TreeNodeType.NodeTableInst;
            ParArhiveD3.TechType = (int)TechType.ByProtocol;
            ParArhiveD3.TypeArh = 3;
            TreeData ParArhiveM4 = this.CParData.AddNewItem("Помесячный");
            ParArhiveM4.ParamCode = (int)TreeNodeCode.NodeECDRMounthly;
            ParArhiveM4.NodeType = (int)TreeNodeType.NodeTableInst;
            ParArhiveM4.TechType = (int)TechType.ByProtocol;
            ParArhiveM4.TypeArh = 4;
            TreeData InPut2 = this.CParData.AddNewItem("Вход2");
            InPut2.ParamCode = (int)TreeNodeCode.NodeECDRInput2;
            InPut2.NodeType = (int)TreeNodeType.NodeTableInst;
            InPut2.TechType = (int)TechType.ByProtocol;
            TreeData ParArhiveD31 = InPut2.AddNewItem("Посуточный");
            ParArhiveD31.ParamCode = (int)TreeNodeCode.NodeECDRInput2Dayly;
            ParArhiveD31.NodeType = (int)TreeNodeType.NodeTableInst;
            ParArhiveD31.TechType = (int)TechType.ByProtocol;
            ParArhiveD31.TypeArh = 3;
            TreeData ParArhiveM41 = InPut2.AddNewItem("Помесячный");
            ParArhiveM41.ParamCode = (int)TreeNodeCode.NodeECDRInput2Mounthly;
            ParArhiveM41.NodeType = (int)TreeNodeType.NodeTableInst;
            ParArhiveM41.TechType = (int)TechType.ByProtocol;
            ParArhiveM41.TypeArh = 4;
            TreeData InPut3 = this.CParData.AddNewItem("Вход3");
            InPut3.ParamCode = (int)TreeNodeCode.NodeECDRInput3;
            InPut3.NodeType = (int)TreeNodeType.NodeTableInst;
            InPut3.TechType = (int)TechType.ByProtocol;
            TreeData ParArhiveD32 = InPut3.AddNewItem("Посуточный");
            ParArhiveD32.ParamCode = (int)TreeNodeCode.NodeECDRInput3Dayly;
            ParArhiveD32.NodeType = (int)TreeNodeType.NodeTableInst;
            ParArhiveD32.TechType = (int)TechType.ByProtocol;
            ParArhiveD32.TypeArh = 3;
            TreeData ParArhiveM42 = InPut3.AddNewItem("Помесячный");
            ParArhiveM42.ParamCode = (int)TreeNodeCode.NodeECDRInput3Mounthly;
            ParArhiveM42.NodeType = (int)TreeNodeType.NodeTableInst;
            ParArhiveM42.TechType = (int)TechType.ByProtocol;
            ParArhiveM42.TypeArh = 4;
            // ScanParam takes these by ref and leaves them unchanged for unknown identifiers, so
            // they start at zero.
            ParCode = SubSt = VarType = KeyCnt = NameCnt = 0;
            this.fSetProgr(90);
            // Data records start at offset 19 of the reply; ReadCurr and ReadArch use the same
            // start.
            CurPos = 19;
            // Each pass handles one record: a leading byte, optional extension bytes with bit 0x80
            // set, an identifier byte, optional extension bytes again, then the data. The walk
            // ends at a 0x1F byte two before a 0x16, or when the byte after the next record start
            // is 0x16.
            do
            {
                SFuncCode = cReq.Response[CurPos];
                // The low nibble gives the data length in bytes, with 0x0C counted as 4; for
                // example 0x04 gives 4 and 0x02 gives 2.
                ch_len = SFuncCode & 0x0F; if (ch_len == 0x0C) ch_len = 4; // длина параметра
                // Bit 0x40 of the leading byte; 1 marks a stored record, 0 a current one.
                RecCommand = (SFuncCode & 0x40) >> 6;
                // Skips the extension bytes, leaving CurPos on the last one, so the next byte read
                // is the identifier.
                if ((SFuncCode & 0x80) == 0x80)
                {
                    do
                    {
                        CurPos++; SFuncCode = cReq.Response[CurPos];
                    } while ((SFuncCode & 0x80) == 0x80);
                }
                CurPos++;

                SFuncCode = cReq.Response[CurPos];
                // Bit 0x80 of the identifier only signals further extension bytes, so it is masked
                // off before lookup.
                RealIdent = SFuncCode & 0x7F;
                ParRef = "No";
                Device.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(), "Найден параметр: " + SFuncCode.ToString("X2") + "  " + RealIdent.ToString("X2"));

                // ParCode, SubSt and VarType keep their values from the previous record when the
                // identifier is unknown.
                ParRef = ScanParam(RealIdent, ref ParCode, ref SubSt, ref VarType, out Coeff, out SystCode, out SUnit);
                Device.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(), "Получено имя: " + ParRef + " ; " + RecCommand.ToString());
                if (ParRef != "No")
                {

                    // Stored records with an identifier other than 0x6C are added once per name;
                    // for example two records both named "Q" give one node.
                    if (RecCommand == 1 && RealIdent != 0x6C) // Мгновенные значения
                    {
                        IsPresOld = 0;
                        for (j = 0; j < NameCnt; j++)
                        {
                            if (ParRef == ParNames[j]) IsPresOld = 1;
                        }
                        if (IsPresOld == 0)
                        {

                            TreeData ParInstance = ParInstV.AddNewItemType(ParRef, 6);
                            ParInstance.ParamCode = ParCode;
                            ParInstance.NodeType = (int)TreeNodeType.NodeParInst;
                            ParInstance.VarType = VarType;
                            ParInstance.TechType = (int)TechType.ByIdent;
                            ParNames[NameCnt] = ParRef;
                            NameCnt++;
                        }
                    }
                    else
                    {
                        // Records with the stored bit clear, or with identifier 0x6C, are
                        // deduplicated by name plus SystCode, so "Q" with SystCode 1 gives the key
                        // "Q1".
                        Device.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(), "Параметр оказался не архивным");
                        IsPresOld = 0;
                        ParKey = ParRef + SystCode.ToString();
                        for (j = 0; j < KeyCnt; j++)
                        {
                            if (ParKey == ParKeys[j]) IsPresOld = 1;
                        }
                        if (IsPresOld == 0)
                        {
                            // Either SystCode value adds a table node under the instant-values
                            // node.
                            if (SystCode == 1)
                            {
                                TreeData ParInstance = ParInstV.AddNewItemType(ParRef, 6);
                                ParInstance.ParamCode = ParCode;
                                ParInstance.VarType = VarType;
                                ParInstance.NodeType = (int)TreeNodeType.NodeTableInst;
                                ParInstance.TechType = (int)TechType.ByIdent;
                                ParKeys[KeyCnt] = ParKey;
                                KeyCnt++;
                            }
                            else
                            {
                                TreeData ParInstance = ParInstV.AddNewItemType(ParRef, 6);
                                ParInstance.ParamCode = ParCode;
                                ParInstance.VarType = VarType;
                                ParInstance.NodeType = (int)TreeNodeType.NodeTableInst;
                                ParInstance.TechType = (int)TechType.ByIdent;
                                ParKeys[KeyCnt] = ParKey;
                                KeyCnt++;
                            }
                        }
                    }
                }
                // The identifier's own extension bytes are skipped so CurPos ends on the last
                // identifier byte.
                if ((SFuncCode & 0x80) == 0x80)
                {
                    do
                    {
                        CurPos++;
                        SFuncCode = cReq.Response[CurPos];
                    } while ((SFuncCode & 0x80) == 0x80);
                }
                // Jumps past the identifier byte and the data; for example an identifier at offset
                // 20 with ch_len 4 moves CurPos to 25, the next record's leading byte.
                CurPos += ch_len + 1; if (CurPos == 0xFFFF) break;
                // 0x1F followed two bytes later by 0x16 ends the walk at the data's end marker.
                if (cReq.Response[CurPos] == 0x1F && cReq.Response[CurPos + 2] == 0x16)
                    break;
            } while (cReq.Response[CurPos + 1] != 0x16);

            // The instant-values node is removed when no record added a parameter to it.
            if (ParInstV.Items.Count == 0) CParData.Items.Remove(ParInstV);

            // One pass: identifier 6 masks to 0x00 in ScanParam, giving "Q" with code 1 and SubSt
            // 6&7-3 = 3, so the hourly table holds Q only.
            for (TmpInd = 0; TmpInd < 1; TmpInd++)
            {
                ParRef = "No";
                if (TmpInd == 0) RealIdent = 6;

                ParRef = ScanParam(RealIdent, ref ParCode, ref SubSt, ref VarType, out Coeff, out SystCode, out SUnit);
                TreeData ParInstance = ParArhive1.AddNewItemType(ParRef, 6);
                ParInstance.ParamCode = ParCode;
                ParInstance.NodeType = (int)TreeNodeType.NodeTableInst;
                ParInstance.VarType = VarType;
                ParInstance.TechType = (int)TechType.ByIdent;
            }
            // Identifiers 6 and 16 give Q and V; 16 is 0x10, which gives "V" with code 12 and
            // SubSt 0-6 = -6.
            for (TmpInd = 0; TmpInd < 2; TmpInd++)
            {
                ParRef = "No";
                if (TmpInd == 0) RealIdent = 6;
                if (TmpInd == 1) RealIdent = 16;

                ParRef = ScanParam(RealIdent, ref ParCode, ref SubSt, ref VarType, out Coeff, out SystCode, out SUnit);
                TreeData ParInstance = ParArhiveD3.AddNewItemType(ParRef, 6);
                ParInstance.ParamCode = ParCode;
                ParInstance.NodeType = (int)TreeNodeType.NodeTableInst;
                ParInstance.VarType = VarType;
                ParInstance.TechType = (int)TechType.ByIdent;
            }
            for (TmpInd = 0; TmpInd < 2; TmpInd++)
            {
                ParRef = "No";
                if (TmpInd == 0) RealIdent = 6;
                if (TmpInd == 1) RealIdent = 16;

                ParRef = ScanParam(RealIdent, ref ParCode, ref SubSt, ref VarType, out Coeff, out SystCode, out SUnit);
                TreeData ParInstance = ParArhiveM4.AddNewItemType(ParRef, 6);
                ParInstance.ParamCode = ParCode;
                ParInstance.NodeType = (int)TreeNodeType.NodeTableInst;
                ParInstance.VarType = VarType;
                ParInstance.TechType = (int)TechType.ByIdent;
            }

            // The V parameter from identifier 16 is reused for the daily and monthly tables of
            // both inputs.
            RealIdent = 16;
            ParRef = ScanParam(RealIdent, ref ParCode, ref SubSt, ref VarType, out Coeff, out SystCode, out SUnit);
            TreeData ParInstance2 = ParArhiveD31.AddNewItemType(ParRef, 6);
            ParInstance2.ParamCode = ParCode;
            ParInstance2.NodeType = (int)TreeNodeType.NodeTableInst;
            ParInstance2.VarType = VarType;
            ParInstance2.TechType = (int)TechType.ByIdent;

            ParInstance2 = ParArhiveM41.AddNewItemType(ParRef, 6);
            ParInstance2.ParamCode = ParCode;
            ParInstance2.NodeType = (int)TreeNodeType.NodeTableInst;
            ParInstance2.VarType = VarType;
            ParInstance2.TechType = (int)TechType.ByIdent;

            ParInstance2 = ParArhiveD32.AddNewItemType(ParRef, 6);
            ParInstance2.ParamCode = ParCode;
            ParInstance2.NodeType = (int)TreeNodeType.NodeTableInst;
            ParInstance2.VarType = VarType;
            ParInstance2.TechType = (int)TechType.ByIdent;
            ParInstance2 = ParArhiveM42.AddNewItemType(ParRef, 6);
            ParInstance2.ParamCode = ParCode;
            ParInstance2.NodeType = (int)TreeNodeType.NodeTableInst;
            ParInstance2.VarType = VarType;
            ParInstance2.TechType = (int)TechType.ByIdent;

            return 0;
        }

        /// <summary>
        /// Requests the first telegram, moves the device back to the start of its telegram sequence
        /// if needed, then extracts the serial digits into Res and runs ProcConf on the same reply.
        /// </summary>
        private int GetData(ref string Res)
        {
            int i, num_err;
            int IERR;

            ProtData cReq = new ProtData(0x44);
            Device.OpenDevice();
            // Short request: start byte 0x10, control byte 0x5B, then the device address.
            cReq.AddReq(new byte[] { 0x10, 0x5B, (byte)Device.cConnParam.PriborAddr });
            this.fSetProgr(0);
            num_err = 0;
            // Up to five attempts. A successful reply whose length byte at offset 1 is not 0x46 is
            // treated as not being the first telegram; ReadAll then reads through to the last
            // telegram, and the request is rebuilt and sent again with the attempt count reset.
            do
            {
                IERR = cProtocol.Transmit(cReq);
                this.fSetStatus("Чтение конфигурации");
                num_err++;
                if (IERR == 0 && cReq.Response[1] != 0x46)
                {
                    this.ReadAll();
                    num_err = 0;
                    IERR = -1;
                    cReq.Init();
                    cReq.AddReq(new byte[] { 0x10, 0x5B, (byte)Device.cConnParam.PriborAddr });
                }
            } while (IERR != 0 && num_err < 5);

            // After five failures the configuration is left without child tables.
            if (IERR != 0)
            {
                return -1;
            }


            this.fSetProgr(30);
            // Bytes 24 down to 21 each become two characters, high nibble then low nibble as
            // decimal numbers. For example bytes 0x12, 0x34, 0x56, 0x78 at offsets 24..21 give
            // "12345678".
            for (i = 24; i > 20; i--)
            {
                Res += ((cReq.Response[i] & 0xF0) >> 4).ToString();
                Res += (cReq.Response[i] & 0x0F).ToString();
            }
            this.CParData.SerNum = Res;

            IERR = ProcConf(ref cReq);
            return IERR;
        }

        private bool SetTreeNode(ref WelviDex.TreeLogic.TreeData pData, WelviDex.TreeLogic.TreeData pParData, int pImInd, int pSelInd)
        {
            return true;
        }

        /// <summary>
        /// Returns 0 whatever ReadCurrParam reports.
        /// </summary>
        public override int GetPrbCurrent(ref PriborQuery pQuery)
        {
            ReadCurrParam(pQuery);

            return 0;
        }

        /// <summary>
        /// Sends one request with up to two attempts and ignores its result, then ReadCurr sends
        /// its own request and parses that reply.
        /// </summary>
        private bool ReadCurrParam(PriborQuery pQuery)
        {
            int num_err, IERR;

            ProtData cReq = new ProtData(0x44);

            cReq.AddReq(new byte[] { 0x10, 0x5B, CurAddr });
            num_err = 0;
            do
            {
                IERR = cProtocol.Transmit(cReq);
                num_err++;
            } while (IERR != 0 && num_err < 2);

            // Always returns true.
            ReadCurr(pQuery);
            return true;
        }

        /// <summary>
        /// чтение текущих значений, затем архивов
        /// </summary>
        private bool ReadCurr(PriborQuery pQuery)
        {
            // Parses the record walk of a fresh first-telegram reply into instant values for
            // pQuery, then calls ReadArch for the archives. It returns false only when both
            // attempts at the request fail.
            string ParRef, SUnit;
            int j, TmpInd, num_err, IERR;
            int ParCode = 0, SubSt = 0, VarType = 0;
            int SFuncCode, ch_len, ch_ext, RecCommand, RealIdent, SystCode;
            double Coeff;
            System.DateTime ReadTime;
            byte[] tmp_read = new Byte[8];

            object oPar;

            ProtData cReq = new ProtData(0x44);
            // IERR is set to 0 just above, so the block below always runs.
            IERR = 0;

            if (IERR == 0)
            {
                cReq.Init();
                cReq.AddReq(new byte[] { 0x10, 0x5B, CurAddr });
                num_err = 0;

                do
                {
                    IERR = cProtocol.Transmit(cReq);
                    num_err++;
                } while (IERR != 0 && num_err < 2);
                if (IERR != 0) return false;

                TmpInd = 19;//Устанавливаем указатель активной области
                do
                {
                    SFuncCode = cReq.Response[TmpInd];

                    // Data length comes from the low nibble, with 0x0C read as 4 bytes.
                    if ((SFuncCode & 0x0F) == 0x0C) ch_len = 4; else ch_len = SFuncCode & 0x0F; // длинна параметра
                    RecCommand = (SFuncCode & 0x40) >> 6;
                    // ch_ext stays -1 when there are no extension bytes after the leading byte;
                    // otherwise it takes the low nibble of the last one.
                    ch_ext = -1;
                    if ((SFuncCode & 0x80) == 0x80)
                    {
                        do
                        {
                            TmpInd++; SFuncCode = cReq.Response[TmpInd];
                            ch_ext = (SFuncCode & 0x0F);
                        } while ((SFuncCode & 0x80) == 0x80);
                    }
                    TmpInd++; SFuncCode = cReq.Response[TmpInd];

                    RealIdent = SFuncCode & 0x7F;

                    // ScanParam's result replaces this value at once.
                    ParRef = "No";//Чтобы таблица была пуста, так как параметр может не записться
                    ParRef = ScanParam(RealIdent, ref ParCode, ref SubSt, ref VarType, out Coeff, out SystCode, out SUnit);

                    if ((SFuncCode & 0x80) == 0x80)
                    {
                        do
                        {
                            TmpInd++; SFuncCode = cReq.Response[TmpInd];
                        } while ((SFuncCode & 0x80) == 0x80);
                    }
                    // TmpInd moves to the first data byte. The copy takes ch_len+1 bytes into
                    // tmp_read, and TmpInd ends on the next record's leading byte.
                    TmpInd++;
                    for (j = TmpInd; j <= TmpInd + ch_len; j++)
                        tmp_read[j - TmpInd] = cReq.Response[j];
                    TmpInd = TmpInd + ch_len;



                    // A null oPar means no value was decoded for this record.
                    oPar = null; //Признак, есть распарсенный параметр или нет
                    // Only records without extension bytes and with a known name are stored,
                    // except identifier 0x6D, which is taken even with extension bytes.
                    if ((ParRef != "No" && ch_ext == -1) || RealIdent == 0x6D)
                    {
                        if (ParRef == "Астрономическое дата и время" && RealIdent == 0x6D)
                        {
                            int iday, imonth, iyear, ihour, imin;
                            // Four date-time bytes: minute in byte 0's low 6 bits, hour in byte
                            // 1's low 5 bits, day in byte 2's low 5 bits, month in byte 3's low
                            // nibble. The year offset joins byte 2's top 3 bits with byte 3's top
                            // nibble shifted into bits 3..6, then adds 2000.
                            iday = tmp_read[2] & 0x1F;
                            imonth = (tmp_read[3] & 0xF);
                            iyear = ((tmp_read[2] & 0xE0) >> 5) + ((tmp_read[3] & 0xF0) >> 1);
                            iyear += 2000;
                            ihour = tmp_read[1] & 0x1F;
                            imin = tmp_read[0] & 0x3F;
                            ReadTime = new DateTime(iyear, imonth, iday, ihour, imin, 0, 0);
                            oPar = ReadTime;
                        }
                        else if (RecCommand == 0)//Текущие параметры
                        {
                            // Little-endian integer times Coeff times 10^SubSt. For example,
                            // identifier 0x59 gives SubSt (1)-3 = -2, so data bytes 0x10 0x27 0 0
                            // give 10000 × 10^-2 = 100.
                            int num_degr;
                            double sum;
                            num_degr = SubSt;
                            sum = 0.0;
                            for (int k = ch_len - 1; k >= 0; k--)
                            {
                                sum = sum + (tmp_read[k] << k * 8);
                            }
                            oPar = (sum * Coeff * Math.Pow(10, num_degr));
                        }

                        // Looks up any existing entry and sub-query for this parameter code, and
                        // the instant-values node that holds its tree item.
                        PriborData dataval = pQuery.CData.GetData(ParCode);
                        PriborQuery pSubQuery = pQuery.GetData(ParCode);
                        TreeData InstNode = pQuery.CurData.GetItemByCode((int)TreeNodeCode.NodeECDRInstData);

                        // First value for this code: creates a parameter entry bound to the tree
                        // item with the same code under the instant node.
                        if (dataval == null)
                        {
                            dataval = new PriborData();
                            dataval.DataType = (int)EnumPriborDataType.PriborDataTypeParam;

                            pQuery.CData.Items.Add(dataval);
                            TreeData pItem = InstNode.GetItemByCode(ParCode);
                            dataval.CurData = pItem;

                            // A code with no tree item is dropped again; continue jumps to the
                            // loop test, so the walk goes on with the next record.
                            if (pItem == null) { pQuery.CData.Items.Remove(dataval); continue; }

                            dataval.DBCode = pItem.DBCode;
                            dataval.VarType = pItem.VarType;
                        }
                        // Stored as an instant value stamped with the current time for both time
                        // fields.
                        dataval.CRValue.AddValue((int)TableType.Instant, (int)StatusValue.ECDRNotStatus, DateTime.Now, DateTime.Now, oPar, dataval.CurData.CurAddQuery);

                        // Marks both the sub-query and the query as read.
                        if (pSubQuery != null) pSubQuery.ReadStatus = 1;
                        pQuery.ReadStatus = 1;
                    }

                } while (cReq.Response[TmpInd + 2] != 0x16);
            }

            // Archives are read right after the current values, with the same pQuery.
            ReadArch(pQuery);// чтение диапазона архивных запросов

            return true;
        }

        /// <summary>
        /// Returns 0 whatever ReadArchParam reports.
        /// </summary>
        public override int GetPrbArhive(ref PriborQuery pQuery)
        {
            ReadArchParam(pQuery);
            return 0;
        }

        /// <summary>
        /// чтение архивных данных
        /// </summary>
        /// <param name="pQuery"></param>
        /// <returns></returns>
        private bool ReadArchParam(PriborQuery pQuery)
        {
            // Sends one request with up to five attempts and ignores its outcome, then ReadArch
            // reads the archives.
            int num_err, IERR;

            ProtData cReq = new ProtData(0x44);

            cReq.AddReq(new byte[] { 0x10, 0x5B, CurAddr });
            num_err = 0;
            do
            {
                IERR = cProtocol.Transmit(cReq);
                num_err++;
            } while (IERR != 0 && num_err < 5);

            ReadArch(pQuery);  // чтение диапазона архивных запросов
            return true;
        }

        /// <summary>
        /// вычитывание оставшихся пакетов прибора до последнего
        /// </summary>
        private void ReadAll()
        {
            // Reads telegrams until the device's last one, so that the next request 0x5B returns a
            // first telegram. CountReq starts at 1, so the first request uses control byte 0x7B
            // and later ones alternate with 0x5B.
            int CountReq = 1;
            ProtData cReq;
            // The loop goes on while the byte at index length+3, the last data byte before the
            // checksum, is non-zero.
            do
            {
                cReq = new ProtData(0x44);
                if (CountReq % 2 == 0)
                {
                    cReq.AddReq(new byte[] { 0x10, 0x5B, CurAddr });

                }
                else
                {
                    cReq.AddReq(new byte[] { 0x10, 0x7B, CurAddr });
                }
                int tIERR = -1;
                int num_err = 0;
                // Up to three attempts per telegram; the loop moves on even if all three fail.
                do
                {
                    tIERR = cProtocol.Transmit(cReq);
                    if (tIERR != 0) num_err++;
                } while (tIERR != 0 && num_err < 3);

                if (dfSetStatus != null) dfSetStatus("Чтение не с начала. Пакет №" + Convert.ToString(CountReq));
                CountReq++;
                cProtocol.CDevice.CLog.WriteLogByCan(cProtocol.CDevice.cConnParam.sConnPrivate(), "iNumReq=" + Convert.ToString(CountReq));
            }
            while (cReq.Response[cReq.Response[1] + 3] != 0);
        }

        /// <summary>
        /// Reads telegrams one after another. PackNum counts them: 1 is the first telegram, which
        /// holds no archive data here, and 2..10 are sent to fixed archive tables. Within each
        /// telegram, date records set ArhTime, and each following record with extension bytes is
        /// stored as an archive value at a time derived from those dates.
        /// </summary>
        private bool ReadArch(PriborQuery pQuery)
        {
            string ParRef, SUnit;
            int ParCode = 0, VarType = 0, SubSt = 0;
            int j, num_err = 0, TmpInd, IERR, SFuncCode, ch_len, ch_ext, RealIdent, SystCode;
            int iday = 0, imonth = 0, iyear = 0, ihour = 0, imin = 0, isec = 0;
            int DateOk, cnt, lval, num_degr;
            double Coeff;

            // ArhTime, PrevDate and DateStep carry over from one telegram to the next.
            DateTime ArhTime = DateTime.Now;
            DateTime PrevDate;
            TimeSpan DateStep;

            PrevDate = new DateTime();
            DateStep = new TimeSpan();

            byte[] tmp_read = new Byte[8];

            TreeData ArchTable, InputTable;
            PriborData prbdata, prbpardata, inputdata;
            // The returned value is not used.
            GetProgressMax(pQuery);

            int PackNum = 1;

            // Runs until PackNum passes 10, the reply end test below matches, or the error limit
            // returns false.
            do
            {
                DateOk = 0;
                ProtData cReq = new ProtData(0x44);
                cReq.Init();

                // While bFirstReq is set, the first-telegram request is sent and PackNum restarts
                // at 1.
                if (pQuery.bFirstReq)
                {
                    cReq.AddReq(new byte[] { 0x10, 0x5B, CurAddr });
                    PackNum = 1;
                }
                else
                {
                    // Later telegrams alternate control bytes: even PackNum sends 0x7B and odd
                    // sends 0x5B.
                    if (PackNum % 2 == 0)
                        cReq.AddReq(new byte[] { 0x10, 0x7B, CurAddr });
                    else
                        cReq.AddReq(new byte[] { 0x10, 0x5B, CurAddr });
                    // The break comes after the request is built but before it is sent, so
                    // telegram 11 is never requested.
                    if (PackNum > 10) break;
                }
                TmpInd = 19;

                IERR = -1;
                IERR = cProtocol.Transmit(cReq);

                // A failed exchange only raises num_err, and the same PackNum is requested again
                // on the next pass.
                if (IERR != 0 && num_err < 4) { num_err++; }
                else
                {
                    // This branch is reached on success or after four counted failures. With
                    // num_err at 3 or more it returns false; otherwise it resets the count.
                    if (!(num_err < 3)) return false;
                    num_err = 0;

                    // A reply whose length byte is not 0x46 is not the first telegram: ReadAll
                    // reads through to the end, and bFirstReq stays set so the first request
                    // repeats.
                    if (pQuery.bFirstReq && cReq.Response[1] != 0x46)
                    {
                        ReadAll();
                        pQuery.bFirstReq = true;
                    }
                    else if (pQuery.bFirstReq)
                    {
                        // The first telegram is only acknowledged; PackNum becomes 2 for the first
                        // archive telegram.
                        pQuery.bFirstReq = false;
                        PackNum++;
                    }
                    else
                    {
                        // cnt counts the records walked in this telegram, date records included,
                        // and sets how the time step is applied.
                        cnt = 0;

                        do
                        {
                            cnt++;
                            num_err = 0;
                            SFuncCode = cReq.Response[TmpInd];
                            // Same record layout as in ProcConf: the low nibble is the length,
                            // with 0x0C read as 4.
                            ch_len = SFuncCode & 0x0F; if (ch_len == 0x0C) ch_len = 4; // длинна параметра

                            ch_ext = -1;
                            if ((SFuncCode & 0x80) == 0x80)
                            {
                                do
                                {
                                    TmpInd++; SFuncCode = cReq.Response[TmpInd];
                                    ch_ext = (SFuncCode & 0x0F);
                                } while ((SFuncCode & 0x80) == 0x80);
                            }
                            TmpInd++; SFuncCode = cReq.Response[TmpInd];
                            RealIdent = SFuncCode & 0x7F;

                            ParRef = "No";//Чтобы таблица была пуста, так как параметр может не записться
                            ParRef = ScanParam(RealIdent, ref ParCode, ref SubSt, ref VarType, out Coeff, out SystCode, out SUnit);

                            Device.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(), "Par: " + RealIdent.ToString("X2") + " Descr: " + ParRef);
                            if ((SFuncCode & 0x80) == 0x80)
                            {
                                do
                                {
                                    TmpInd++; SFuncCode = cReq.Response[TmpInd];
                                } while ((SFuncCode & 0x80) == 0x80);
                            }
                            TmpInd++;
                            // Copies ch_len+1 bytes starting at the first data byte; TmpInd then
                            // ends on the next leading byte.
                            for (j = TmpInd; j <= TmpInd + ch_len; j++)
                                tmp_read[j - TmpInd] = cReq.Response[j];
                            TmpInd = TmpInd + ch_len;


                            if (ParRef != "No")
                            {
                                if (ParRef == "Астрономическое дата и время" && RealIdent == 0x6C)
                                {
                                    // Two-byte date: day in byte 0's low 5 bits, month in byte 1's
                                    // low nibble, year offset from byte 0's top 3 bits plus byte
                                    // 1's top nibble shifted right by one. For example 0x2F and
                                    // 0x13 give day 15, month 3 and offset 1+8 = 9.
                                    iday = tmp_read[0] & 0x1F;
                                    imonth = (tmp_read[1] & 0xF);
                                    iyear = ((tmp_read[0] & 0xE0) >> 5) + ((tmp_read[1] & 0xF0) >> 1);
                                    iyear += 2000;
                                    ArhTime = new DateTime(iyear, imonth, iday);

                                    // DateStep is the previous date minus this one. For the first
                                    // date, PrevDate is still DateTime's default, so the step is
                                    // large and negative.
                                    DateStep = PrevDate - ArhTime;
                                    PrevDate = ArhTime;
                                    Device.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(), "Дата: " + ArhTime.ToString());

                                    DateOk = 1;
                                }
                                else if (ParRef == "Астрономическое дата и время" && RealIdent == 0x6D)
                                {
                                    // Four-byte date-time, decoded as in ReadCurr; seconds are
                                    // always 0.
                                    isec = 0;
                                    imin = tmp_read[0] & 0x3F;
                                    ihour = tmp_read[1] & 0x1F;
                                    iday = tmp_read[2] & 0x1F;
                                    imonth = (tmp_read[3] & 0xF);
                                    iyear = ((tmp_read[2] & 0xE0) >> 5) + ((tmp_read[3] & 0xF0) >> 1);
                                    iyear += 2000;

                                    ArhTime = new DateTime(iyear, imonth, iday, ihour, imin, isec);

                                    DateStep = PrevDate - ArhTime;
                                    PrevDate = ArhTime;

                                    Device.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(), "Дата: " + ArhTime.ToString());
                                    DateOk = 1;//Мы узнали время;
                                }
                                else if (RealIdent != 0x6D)
                                {
                                    // Only records with extension bytes that follow a decoded date
                                    // are stored.
                                    if (ch_ext >= 0 && DateOk == 1)
                                    {
                                        // At the fourth record the time moves forward by one step.
                                        // When the step is over two days, the date is rebuilt one
                                        // month later from the last decoded day, month and year
                                        // instead.
                                        if (cnt == 4)
                                        {
                                            ArhTime = ArhTime.Add(DateStep);
                                            if (DateStep.TotalDays > 2.0)
                                            {
                                                imonth++;
                                                if (imonth > 12) { imonth = 1; iyear++; }
                                                if (imonth < 1) { imonth = 12; iyear--; }
                                                ArhTime = new DateTime(iyear, imonth, iday, 0, 0, 0);
                                            }
                                        }
                                        // From the fifth record on, each record moves the time
                                        // back one step, or one month when the step is over two
                                        // days; imonth and iyear wrap across year ends.
                                        if (cnt >= 5)
                                        {
                                            ArhTime = ArhTime.Subtract(DateStep);
                                            if (DateStep.TotalDays > 2.0)
                                            {
                                                imonth--;
                                                if (imonth > 12) { imonth = 1; iyear++; }
                                                if (imonth < 1) { imonth = 12; iyear--; }
                                                ArhTime = new DateTime(iyear, imonth, iday, 0, 0, 0);
                                            }
                                        }

                                        ArchTable = null;
                                        InputTable = null;
                                        inputdata = null;
                                        // Telegram number selects the table: 2 and 3 monthly, 4
                                        // and 5 daily, 6 hourly, 7 and 8 input 2 monthly and
                                        // daily, 9 and 10 input 3 monthly and daily.
                                        switch (PackNum)
                                        {
                                            case 2:
                                            case 3:
                                                ArchTable = pQuery.CurData.GetItemByCode((int)TreeNodeCode.NodeECDRMounthly);
                                                break;
                                            case 4:
                                            case 5:
                                                ArchTable = pQuery.CurData.GetItemByCode((int)TreeNodeCode.NodeECDRDayly);
                                                break;
                                            case 6:
                                                ArchTable = pQuery.CurData.GetItemByCode((int)TreeNodeCode.NodeECDRHourly);
                                                break;
                                            case 7:
                                                InputTable = pQuery.CurData.GetItemByCode((int)TreeNodeCode.NodeECDRInput2);
                                                ArchTable = InputTable.GetItemByCode((int)TreeNodeCode.NodeECDRInput2Mounthly);
                                                break;
                                            case 8:
                                                InputTable = pQuery.CurData.GetItemByCode((int)TreeNodeCode.NodeECDRInput2);
                                                ArchTable = InputTable.GetItemByCode((int)TreeNodeCode.NodeECDRInput2Dayly);
                                                break;
                                            case 9:
                                                InputTable = pQuery.CurData.GetItemByCode((int)TreeNodeCode.NodeECDRInput3);
                                                ArchTable = InputTable.GetItemByCode((int)TreeNodeCode.NodeECDRInput3Mounthly);
                                                break;
                                            case 10:
                                                InputTable = pQuery.CurData.GetItemByCode((int)TreeNodeCode.NodeECDRInput3);
                                                ArchTable = InputTable.GetItemByCode((int)TreeNodeCode.NodeECDRInput3Dayly);
                                                break;
                                        }
                                        // For input telegrams an input-level entry wraps the
                                        // archive table entry; otherwise the table entry goes
                                        // straight into CData.
                                        if (PackNum >= 7 && PackNum <= 10)
                                        {
                                            inputdata = new PriborData();
                                            inputdata.DataType = (int)EnumPriborDataType.PriborDataTypeTable;
                                            inputdata.CurData = InputTable;
                                            pQuery.CData.Items.Add(inputdata);
                                        }

                                        // A new table entry is created for each stored record.
                                        prbdata = new PriborData();
                                        prbdata.DataType = (int)EnumPriborDataType.PriborDataTypeTable;
                                        prbdata.CurData = ArchTable;
                                        if (PackNum < 7)
                                            pQuery.CData.Items.Add(prbdata);
                                        else
                                            inputdata.Items.Add(prbdata);

                                        // Parameter entries are found by ParCode inside the table
                                        // entry, and one is created when absent.
                                        prbpardata = prbdata.GetData(ParCode);
                                        if (prbpardata == null)
                                        {
                                            prbpardata = new PriborData();
                                            prbpardata.DataType = (int)EnumPriborDataType.PriborDataTypeParam;
                                            prbpardata.CurData = ArchTable.GetItemByCode(ParCode);
                                            prbdata.Items.Add(prbpardata);
                                        }
                                        // Writes the inherited CurData member; when the table has
                                        // no item for ParCode, the value below is not stored.
                                        CurData = ArchTable.GetItemByCode(ParCode);
                                        if (CurData != null)
                                        {
                                            prbpardata.CurData = CurData;
                                            prbpardata.DBCode = CurData.DBCode;
                                            prbpardata.VarType = CurData.VarType;
                                        }

                                        // Four data bytes, least significant first; for example
                                        // 0x10 0x27 0x00 0x00 gives 10000.
                                        lval = (tmp_read[3] << 24) + (tmp_read[2] << 16) + (tmp_read[1] << 8) + tmp_read[0];
                                        Device.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(), lval.ToString());
                                        num_degr = SubSt;
                                        // Stored with table code 4 and good status, stamped with
                                        // the derived ArhTime; the value is lval × Coeff ×
                                        // 10^SubSt.
                                        if (CurData != null)
                                            prbpardata.CRValue.AddValue(4, (int)StatusValue.StatusGood, ArhTime, DateTime.Now,
                                                lval * Coeff * Math.Pow(10.0, num_degr), prbpardata.CurData.CurAddQuery);
                                        Device.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(), "Параметр:" + ParRef + "  " +
                                            (lval * Math.Pow(10.0, num_degr)).ToString() + " D " + ArhTime.ToString());
                                    }
                                }
                            }

                            // A checksum byte followed by 0x16, with no 0x1F end marker before it,
                            // ends this telegram's walk.
                            if (cReq.Response[TmpInd + 1] == 0x16 && cReq.Response[TmpInd] != 0x1F)
                            {
                                break;
                            }
                        } while (cReq.Response[TmpInd + 2] != 0x16);

                        // Progress rises by 10 per archive telegram, reaching 90 for telegram 10.
                        pQuery.ProgressPos = (PackNum - 1) * 10;
                        PackNum++;
                    }
                }
                // Ends reading when the byte at length+6 of the reply is 0x16.
                if (cReq.Response[cReq.Response[1] + 6] == 0x16) break;
            } while (true);
            return true;
        }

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

        private bool GetCurDateTime()
        {
            return true;
        }

        //Функция по идентификатору параметра возвращает его имя, размерность и коэффициент
        private string ScanParam(int ParIdent, ref int ParIndex, ref int SubSt, ref int VarType,
            out double MyCoeff, out int SystCode, out string SUnit)
        {
            // Tries the masks 0x7F, 0x7E, 0x7C and 0x78 in turn, each clearing more low bits so
            // that the low bits can give the decimal exponent. Unmatched identifiers return "No"
            // and leave ParIndex, SubSt and VarType as the caller passed them; MyCoeff resets to
            // 1, SystCode to 0 and SUnit to empty on every call.
            int RealIdent;
            int Found = 1;
            RealIdent = ParIdent & 0x7F;
            string RealName = "No";
            MyCoeff = 1;
            SystCode = 0;
            SUnit = "";
            // These identifiers are recognized but return "No", so callers skip their records.
            switch (RealIdent)
            {
                case 0x6E: // диагностика 1
                case 0x6F: // диагностика 2
                case 0x78: // тип прибора
                case 0x79: // версия
                case 0x7A: // заводской номер
                case 0x7B: // размер конфигурации
                    RealName = "No";
                    break;
                default:
                    Found = 0;
                    break;
            }
            if (Found == 0)
            {
                Found = 1;
                // Mask 0x7E joins 0x6C and 0x6D; callers tell them apart by the unmasked
                // identifier.
                RealIdent = ParIdent & 0x7E;
                switch (RealIdent)
                {
                    case 0x6C: // Астрономическое дата и время 
                    case 0x6D: // Астрономическое дата и время 
                        RealName = "Астрономическое дата и время"; ParIndex = 11; VarType = 7; SystCode = 0; break;
                    default:
                        Found = 0;
                        break;
                }
            }
            if (Found == 0)
            {
                Found = 1;
                // Mask 0x7C clears the low two bits, so only the group base values listed first in
                // each case block can match.
                RealIdent = ParIdent & 0x7C;
                switch (RealIdent)
                {
                    case 0x20: // A+ 
                    case 0x21: // A- 
                    case 0x22: // R1 
                    case 0x23: // R2
                        RealName = "No"; ParIndex = 2; VarType = 4; SystCode = 0; break;
                    case 0x24: // M 
                    case 0x25: // Tо 
                    case 0x26: // Tн 
                    case 0x27: // V
                        // Sets SubSt to 0 and does not change SystCode, so it stays 0.
                        RealName = "Operating Time"; ParIndex = 3; VarType = 4; SubSt = 0; break;
                    case 0x58: // Тподающей
                    case 0x59: // Тподающей
                    case 0x5A: // Тподающей
                    case 0x5B: // Тподающей
                        // The two low bits set the exponent: for example 0x5A gives the 0x58 group
                        // and SubSt = 2-3 = -1, so a raw value of 215 reads as 21.5.
                        RealName = "Tпод"; ParIndex = 4; VarType = 4; SubSt = (ParIdent & 0x03) - 3; SystCode = 0; MyCoeff = 1; break;
                    case 0x5C: // Тобратной 
                    case 0x5D: // Тобратной 
                    case 0x5E: // Тобратной 
                    case 0x5F: // Тобратной
                        RealName = "Tобр"; ParIndex = 5; VarType = 4; SubSt = (ParIdent & 0x03) - 3; SystCode = 0; MyCoeff = 1; break;
                    case 0x60: // ΔT1 
                    case 0x61: // ΔT2 
                    case 0x62: // ΔT3 
                    case 0x63: // ΔT4
                        RealName = "Tдт"; ParIndex = 6; VarType = 4; SubSt = (ParIdent & 0x03) - 3; SystCode = 0; MyCoeff = 1; break;
                    case 0x64: // Tнар.пов 
                    case 0x65: // Tнар.пов 
                    case 0x66: // Tнар.пов 
                    case 0x67: // Tнар.пов
                        RealName = "Tнар"; ParIndex = 7; VarType = 4; SubSt = (ParIdent & 0x03) - 3; SystCode = 0; MyCoeff = 1; break;
                    case 0x68: // P1 
                    case 0x69: // P2 
                    case 0x6A: // P3 
                    case 0x6B: // P4
                        RealName = "P"; ParIndex = 8; VarType = 4; SubSt = (ParIdent & 0x03) - 3; SystCode = 0; break;
                    case 0x70: // tо 
                    case 0x71: // tо 
                    case 0x72: // tо 
                    case 0x73: // tо
                        RealName = "Operating Time"; ParIndex = 9; VarType = 4; SubSt = 0; break;
                    case 0x74: // tн 
                    case 0x75: // tн 
                    case 0x76: // tн 
                    case 0x77: // tн
                        RealName = "Operating Time"; ParIndex = 10; VarType = 4; SubSt = 0; break;
                    default:
                        Found = 0;
                        break;
                }
            }
            if (Found == 0)//if 2
            {
                Found = 1;
                // Mask 0x78 clears the low three bits, which then give the exponent for each group
                // below. This switch has no default, so unmatched identifiers keep Found set and
                // still return "No".
                RealIdent = ParIdent & 0x78;
                switch (RealIdent)
                {
                    case 0x00: // Q1 
                        // For example identifier 0x06 gives SubSt 6&7-3 = 3 and coefficient
                        // 0.000001, so a raw value of 5 reads as 5 × 10^-6 × 10^3 = 0.005.
                        RealName = "Q"; ParIndex = 1; VarType = 4; SubSt = (ParIdent & 0x07) - 3; SystCode = 1; MyCoeff = 0.000001; break;
                    case 0x08: // Q2 .. Q, энергия в Дж
                        RealName = "Q"; ParIndex = 1; VarType = 4; SubSt = (ParIdent & 0x07); SystCode = 1; MyCoeff = 0.0000002388458966274959; break;
                    case 0x10: // V1 
                    case 0x11: // V2 
                    case 0x12: // V3 
                    case 0x13: // V4 
                    case 0x14: // Vдетекторов1 
                    case 0x15: // Vдетекторов2 
                    case 0x16: // Vдетекторов3 
                    case 0x17: // Vдетекторов4 
                        // For example identifier 0x13 gives SubSt 3-6 = -3, so a raw value of 1500
                        // reads as 1.5.
                        RealName = "V"; ParIndex = 12; VarType = 4; SubSt = (ParIdent & 0x07) - 6; SystCode = 1; MyCoeff = 1; break;
                    case 0x28: // ΣQф 
                    case 0x29: // Qф1 
                    case 0x2A: // Qф2 
                    case 0x2B: // Qф3 
                    case 0x2C: // Qф4 
                    case 0x2D: // Qф5 
                    case 0x2E: // Qф6 
                    case 0x2F: // Qф
                        RealName = "Power"; ParIndex = 13; VarType = 4; SubSt = (ParIdent & 0x07) - 3; SystCode = 0; MyCoeff = 0.0000002388458966274959; break;
                    case 0x30: // Vфакт.1 
                    case 0x31: // Vфакт.2 
                    case 0x32: // Vфакт.3 
                    case 0x33: // Vфакт.4 
                    case 0x34: // ΣVф.1рас.дет 
                    case 0x35: // ΣVф.2рас.дет 
                    case 0x36: // ΣVф.3рас.дет 
                    case 0x37: // ΣVф.4рас.дет 
                        RealName = "Power"; ParIndex = 1; VarType = 4; SubSt = (ParIdent & 0x07); SystCode = 0; MyCoeff = 0.0000002388458966274959; break;
                    case 0x38: // V1прям 
                    case 0x39: // V2прям 
                    case 0x3A: // V3прям 
                    case 0x3B: // V4прям 
                    case 0x3C: // V1обр 
                    case 0x3D: // V2обр 
                    case 0x3E: // V3обр 
                    case 0x3F: // V4обр
                        RealName = "F"; ParIndex = 14; VarType = 4; SubSt = (ParIdent & 0x07) - 6; SystCode = 0; MyCoeff = 1; break;
                    case 0x40: // ΔVимп1 
                    case 0x41: // ΔVимп2 
                    case 0x42: // ΔVимп3 
                    case 0x43: // ΔVимп4 
                    case 0x44: // ΣΔVимп1 
                    case 0x45: // ΣΔVимп2 
                    case 0x46: // ΣΔVимп3 
                    case 0x47: // ΣΔVимп4
                        RealName = "Vвнеш"; ParIndex = 15; VarType = 4; SubSt = (ParIdent & 0x07) - 7; SystCode = 0; MyCoeff = 1; break;
                    case 0x48: // Vрасх.внеш. 
                    case 0x49: // Vрасх.внеш. 
                    case 0x4A: // Vрасх.внеш. 
                    case 0x4B: // Vрасх.внеш. 
                    case 0x4C: // Vрасх.внеш. 
                    case 0x4D: // Vрасх.внеш. 
                    case 0x4E: // ΣVрасх.внеш. 
                    case 0x4F: // ΣVрасх.внеш.
                        RealName = "Vвнеш2"; ParIndex = 16; VarType = 4; SubSt = (ParIdent & 0x07) - 9; SystCode = 0; MyCoeff = 1; break;
                    case 0x50: // ΣMф1 
                    case 0x51: // ΣMф2 
                    case 0x52: // ΣMф3 
                    case 0x53: // ΣMф4 
                    case 0x54: // ΣMф5 
                    case 0x55: // ΣMф6 
                    case 0x56: // Mф.вн. 
                    case 0x57: // Mф
                        RealName = "MF"; ParIndex = 1; VarType = 4; SubSt = ParIdent & 0x07; SystCode = 0; MyCoeff = 1; break;
                }
            }
            // Returns "No" for any identifier no group matched, and for the identifiers listed
            // first.
            return RealName;
        }

        private bool GetPrbType(byte Addr)
        {
            return true;
        }


        /// <summary>
        /// читаем серийный номер КС
        /// </summary>
        /// <returns></returns>
        public override int ReadSerial(out string Serial)
        {
            // Sends one first-telegram request with up to five attempts and reads the serial
            // digits from offsets 24 down to 21, as GetData does. It does not check the length
            // byte.
            ProtData cReq = new ProtData(0x44);           
            int IERR;
            int num_err = 0;
            cReq.AddReq(new byte[] { 0x10, 0x5B, CurAddr });
            do
            {
                IERR = cProtocol.Transmit(cReq);
                num_err++;
            } while (IERR != 0 && num_err < 5);
            // Serial is empty and -1 is returned when all five attempts fail.
            Serial = "";
            if (IERR != 0) return -1;
            for (int i = 24; i > 20; i--)
            {
                Serial += ((cReq.Response[i] & 0xF0) >> 4).ToString();
                Serial += (cReq.Response[i] & 0x0F).ToString();
            }
            return 0;
        }


        /// <summary>
        /// Returns 1 only for MBus and 0 for any other protocol type.
        /// </summary>
        public override int CheckExProtocol(ProtocolType pNProt)
        {
            if (pNProt == ProtocolType.MBus) return 1;
            return 0;
        }
    }
}
