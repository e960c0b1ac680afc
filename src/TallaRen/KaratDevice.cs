/*
 * Discovers the parameter tree of a KARAT-family meter and reads current values, timer values and
 * ring-buffer archives into query results. ReadConfig reads the serial number and then calls
 * TreeRequest, which asks GetTree for each node's children and GetParamNameAndAttribs for their
 * names. Children that get no name are pruned, and a branch with no named descendants is dropped.
 * For KaratM devices, ProcConfigKaratM then regroups the root. On the read side, GetPrbArhive and
 * GetPrbCurrent send fixed request frames through cProtocol, decode the response bytes and add the
 * values to pQuery.CData. Archive values are paired by position with a date column held in the
 * shared DArrays field.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using System.Collections;

using FTD2XX_NET;
using WelviDex.TreeLogic;

namespace WelviDex.TallaRen
{
    /// <summary>
    /// Holds tree building and the gateway exchange for all KARAT variants. The virtual GetTree and
    /// GetParamNameAndAttribs here report success and an empty name, so a subclass must override
    /// both to get any named nodes.
    /// </summary>
    public class KaratCommon : PriborClass
    {
        /// <summary>
        /// Polling limits in milliseconds for ExecMBXModem, indexed by the request's ReqType. A
        /// ReqType outside 0..2 throws IndexOutOfRangeException.
        /// </summary>
        private int[] WaitTime = new int[] { 2000, 15000, 2000 };
        /// <summary>
        /// Progress percentage for configuration reading. ReadConfig sets it to 8 after the serial
        /// number is read, and every successful GetTree call in TreeRequest adds 2.
        /// </summary>
        private int ProgrPos;
        /// <summary>
        /// Set to -1 by any TreeRequest level whose listing fails or throws. Nested calls return
        /// only a count, so this flag is how a failure deep in the recursion reaches ReadConfig.
        /// </summary>
        private int StatusConf;

        #region Common members
        /// <summary>
        /// Builds the root node for the device, reads its serial number and fills the subtree below
        /// it. Returns 0 on success, or -1 if the serial read or any tree listing fails.
        /// </summary>
        public override int ReadConfig(out TreeData pNodePrb)
        {
            pNodePrb = new TreeData(CurProject, 5, (int)TreeData.TechTypes.Karat_Carat);
            // The root name is picked from the runtime type of this instance, and the serial
            // number is appended to it once it has been read.
            if (this is PriborKarat2001) pNodePrb.Name = "КАРАТ 2001";
            else if (this is PriborKaratM) pNodePrb.Name = "КАРАТ-М";
            else pNodePrb.Name = "КАРАТ";
            pNodePrb.NodeType = (int)TreeData.NodeTypes.Branch;
            pNodePrb.TechType = (int)TreeData.TechTypes.Karat_Carat;
            pNodePrb.DataCode = -1;
            pNodePrb.TypeArh = 10;
            pNodePrb.Connection = Device.cConnParam;
            pNodePrb.Connection.PriborAddr = CurAddr;
            pNodePrb.ParamCode = Device.cConnParam.PriborAddr;
            pNodePrb.Level = 0;
            // A fresh query object is installed before any device traffic starts.
            Device.cQuery = new PriborQuery();
            // A failed serial read aborts before any tree request is sent, so the root is returned
            // with no children.
            if (this.ReadSerial(out SerialNum) < 0) return -1;
            ProgrPos = 8;
            fSetProgr(ProgrPos);
            pNodePrb.Name += " (" + SerialNum + ")";
            pNodePrb.SerNum = SerialNum;
            // TreeRequest reports failure by returning 0 and setting StatusConf, so the StatusConf
            // test is the one that catches a failed listing.
            if (this.TreeRequest(pNodePrb) < 0 || StatusConf < 0) return -1;
            // Only KaratM roots are regrouped. Other variants keep the tree exactly as the device
            // listed it.
            if (this is PriborKaratM) this.ProcConfigKaratM(ref pNodePrb);
            fSetProgr(100);
            return 0;
        }

        /// <summary>
        /// Lists ParData's children, adds and names each one, then recurses into the named
        /// branches. Returns the number of direct children that got a name, or 0 with StatusConf =
        /// -1 on failure. A branch counts as named even if it is removed afterwards because its own
        /// subtree was empty.
        /// </summary>
        private int TreeRequest(TreeData ParData)
        {
            // One entry per child: the child count is a byte, so a level has at most 255.
            short[] DataCode = new short[256];
            int CopyNum = 0, Result, Prev, k;
            int cType = 0;
            int NamedCount = 0;
            TreeData CurDataTmp = ParData, NTreeData;
            string CopySuffix;
            string param_name = "";
            CurDataTmp = ParData;
            string LogRec;
            RListData RListData = new RListData();
            try
            {
                if (GetTree(CurDataTmp, ref RListData))
                {
                    ProgrPos += 2;
                    fSetProgr((int)ProgrPos);
                    for (k = 0; k < RListData.DataCount; k++)
                    {
                        if ((RListData.DataArr2[k] & 1) == 0) NTreeData = new TreeData(CurProject, 5, (int)TreeData.TechTypes.Karat_Carat);
                        else NTreeData = new TreeData(CurProject, (int)TreeData.NodeTypes.Item, (int)TreeData.TechTypes.Karat_Carat);
                        
                        NTreeData.Level = ParData.Level + 1;
                        NTreeData.ParamCode = RListData.DataArr[k];
                        // Nodes deeper than level 2 are typed as parameters. Levels 1 and 2 stay
                        // plain device nodes.
                        if (NTreeData.Level > 2) NTreeData.TechType = (int)TreeData.TechTypes.Karat_Carat_Param;
                        else NTreeData.TechType = (int)TreeData.TechTypes.Karat_Carat;
                        if (this is PriborKaratM)
                        {
                            if (ParData.Level == 0)
                            {
                                // On KaratM, a root child with code 0x88 renames the root itself.
                                // The serial number is kept in the new name.
                                if (RListData.DataArr[k] == 0x88) ParData.Name = "КАРАТ-011 (" + ParData.SerNum + ")";
                            }
                        }
                        NTreeData.NodeType = (int)TreeData.NodeTypes.Branch;
                        CurDataTmp.AddItem(NTreeData);
                        // Every child's code is recorded, named or not, so later siblings can
                        // detect duplicates.
                        DataCode[k] = (byte)NTreeData.ParamCode;
                        if (NTreeData.PParent != null && NTreeData.PParent.NodeType > 0)
                        {
                            // cType and param_name are reset before each call, so one child's
                            // attributes cannot carry into the next.
                            cType = 0; param_name = ""; param_name = GetParamNameAndAttribs(ref NTreeData, ref cType);
                            CopySuffix = ""; CopyNum = 0;
                            if (param_name != "")
                            {
                                NamedCount++;
                                // Counts earlier siblings with the same code. For codes 0x10,
                                // 0x20, 0x10 the third child is the first repeat, so CopyNum = 1
                                // and the copy suffix with 1 is appended to its name.
                                for (Prev = 0; Prev <= k - 1; Prev++) if (DataCode[Prev] == DataCode[k]) CopyNum++;
                                if (CopyNum > 0) CopySuffix = " (копия " + CopyNum.ToString() + ')';
                                param_name += CopySuffix;
                            }
                            LogRec = param_name;
                        }
                        // An unnamed child is removed and never recursed into, so nothing beneath
                        // it is requested from the device.
                        if (param_name == "") CurDataTmp.Items.Remove(NTreeData);
                        else
                        {
                            NTreeData.Name = param_name;
                            // A nonzero cType adds fixed sub-parameters; see CreateSubItems.
                            if (cType != 0)
                                CreateSubItems(NTreeData, cType);
                            if ((RListData.DataArr2[k] & 1) == 0)
                            {
                                // Only children with bit 0 clear are recursed into. A branch whose
                                // own children all went unnamed is removed, while leaves with bit
                                // 0 set are kept as they are.
                                int NamedChildren = TreeRequest(NTreeData);
                                if (NamedChildren == 0)
                                {
                                    CurDataTmp.Items.Remove(NTreeData);
                                }
                            }
                        }
                    }
                    Result = NamedCount;
                }
                else
                {
                    // GetTree returned false. Children already added at earlier levels stay in the
                    // tree, but this level adds nothing.
                    StatusConf = -1;
                    Result = 0;
                }
            }
            catch
            {
                // An exception thrown at this level, such as GetTree giving up after its retries,
                // is absorbed here. Deeper levels catch their own exceptions, so they never reach
                // this handler.
                StatusConf = -1;
                Result = 0;
            }
            return Result;
        }

        /// <summary>
        /// Inverts the two upper levels of a KaratM tree. Root children other than code 0x18 are
        /// detached, and each of their children becomes (or joins) a root node of the same name.
        /// That node holds a Group named after the detached parent, which takes over the
        /// grandchild's items. For example, A{X,Y} and B{X} become X{A,B} and Y{A}.
        /// </summary>
        private void ProcConfigKaratM(ref TreeData pData)
        {
            int ub, k, ik, ok;
            TreeData NTreeData, NTreeDataChild;
            ArrayList NTData = new ArrayList();
            // k advances only when a node is kept, because Remove shifts the following items down
            // into slot k.
            for (k = 0; k < pData.Items.Count; )
            {
                NTreeData = (TreeData)pData.Items[k];
                if (NTreeData.ParamCode != 0x18)
                {
                    pData.Items.Remove(NTreeData);
                    NTData.Add(NTreeData);
                }
                else k++;
            }
            for (k = 0; k < NTData.Count; k++)
            {
                NTreeData = (TreeData)NTData[k];
                for (ik = 0; ik < NTreeData.Items.Count; ik++)
                {
                    NTreeDataChild = (TreeData)NTreeData.Items[ik];
                    // The lookup is by name, so children with the same name under different
                    // detached nodes are merged under one regrouped node.
                    TreeData par = (TreeData)pData.GetItem(NTreeDataChild.Name);
                    if (par == null)
                    {
                        par = pData.AddNewItem(NTreeDataChild.Name);
                        par.TechType = (int)TreeData.TechTypes.Karat_Carat;
                        par.ParamCode = NTreeDataChild.ParamCode;
                        par.NodeType = (int)TreeData.NodeTypes.Branch;
                    }
                    TreeData nt = par.AddNewItem(NTreeData.Name);
                    // The new group takes the child's item list directly, so each moved item's
                    // PParent must be pointed at the group to keep parent links consistent.
                    nt.Items = NTreeDataChild.Items;
                    for (ok = 0; ok < nt.Items.Count; ok++)
                    {
                        ((TreeData)nt.Items[ok]).PParent = nt;
                    }
                    nt.TechType = (int)TreeData.TechTypes.Karat_Carat_Param;
                    nt.ParamCode = NTreeData.ParamCode;
                    nt.NodeType = (int)TreeData.NodeTypes.Group;
                }
            }
        }

        /// <summary>
        /// Default naming gives every node an empty name, so TreeRequest prunes every node unless a
        /// subclass overrides this.
        /// </summary>
        protected virtual string GetParamNameAndAttribs(ref TreeData pData, ref int cType)
        {
            return "";
        }

        /// <summary>
        /// Default listing reports success without filling RListData. PriborKarat overrides it with
        /// a real device request.
        /// </summary>
        protected virtual bool GetTree(TreeData pData, ref RListData RListData)
        {
            return true;
        }

        private bool ExistBranch(byte[] pExBranch)
        {
            return true;
        }

        /// <summary>
        /// Adds fixed leaf parameters under a named node, by type. Type 1 adds nothing. Type 2 adds
        /// codes 1, 2 and 3 (run time, error code, value). Type 3 adds codes 1 and 2. Type 4 adds
        /// value and status as codes 1 and 2. Any other value adds nothing.
        /// </summary>
        private void CreateSubItems(TreeData pNData, int pType)
        {
            TreeData NewTreeData;
            TreeData CurTreeData = pNData;
            switch (pType)
            {
                case 1: 
                    break;
                case 2:
                case 3:
                    // Types 2 and 3 turn the node into a Group unless it is already a Param. Type
                    // 4 leaves NodeType unchanged.
                    if (CurTreeData.NodeType != (int)TreeData.NodeTypes.Param)
                        CurTreeData.NodeType = (int)TreeData.NodeTypes.Group; // param 3_5
                    NewTreeData = pNData.AddNewItemType("Наработка", 6);
                    NewTreeData.NodeType = (int)TreeData.NodeTypes.Param;
                    NewTreeData.ParamCode = 1;
                    NewTreeData.VarType = (int)TreeData.VarTypes.Single;
                    NewTreeData = pNData.AddNewItemType("Код ошибки", 6);
                    NewTreeData.NodeType = (int)TreeData.NodeTypes.Param;
                    NewTreeData.ParamCode = 2;
                    NewTreeData.VarType = (int)TreeData.VarTypes.Long; //3
                    // Only type 2 gets the third child. RedrawArray relies on Items[0] and
                    // Items[1] existing for the alarm archives, which are created here with cType
                    // 2.
                    if (pType == 2) //param 4_5
                    {
                        NewTreeData = pNData.AddNewItemType("Значение", 6);
                        NewTreeData.NodeType = (int)TreeData.NodeTypes.Param;
                        NewTreeData.ParamCode = 3;
                        NewTreeData.VarType = (int)TreeData.VarTypes.Single;
                    }
                    break;
                case 4:
                    NewTreeData = pNData.AddNewItemType("Значение", 6);
                    NewTreeData.NodeType = (int)TreeData.NodeTypes.Param;
                    NewTreeData.ParamCode = 1;
                    NewTreeData.VarType = (int)TreeData.VarTypes.Single;
                    NewTreeData = pNData.AddNewItemType("Статус", 6);
                    NewTreeData.NodeType = (int)TreeData.NodeTypes.Param;
                    NewTreeData.ParamCode = 2;
                    NewTreeData.VarType = (int)TreeData.VarTypes.Long; //3
                    break;
            }
        }

        /// <summary>
        /// Runs one request through the gateway in two stages. First a 0x70 frame carrying pReq's
        /// request bytes is sent, and the reply yields a mode word. Then 0x71 frames are polled,
        /// each asking for up to 242 bytes at a growing offset, until the reply shows the remainder
        /// is shorter than a block. Payload bytes are appended to pReq with AddRes. Returns the
        /// first stage's transmit result, or -1 if polling times out.
        /// </summary>
        protected int ExecMBXModem(ProtData pReq)
        {
            ProtData pRes = new ProtData(3);
            int ub, k, Res, Waited, BytesLeft, Tries;
            byte BlockLen;
            int LastBlock = 0;
            int CopyLen;
            ushort oldMode;
            ushort h_offset = 0;
            byte h_length;
            // The request length travels as a single byte, so CountReq above 255 wraps.
            pRes.AddReq(new byte[] { this.CurAddr, 0x70, (byte)pReq.CountReq }); //Переход в режим шлюза
            for (k = 0; k < pReq.CountReq; k++)
                pRes.AddReq(new byte[] { pReq.Request[k] });
            Tries = 0;
            // Up to four attempts are made, with Tries running 1 to 4, and each attempt waits 100
            // ms first.
            do
            {
                System.Threading.Thread.Sleep(100);
                Res = cProtocol.Transmit(pRes);
                Tries++;
            }
            while (Res != 0 && Tries <= 3);
            if (Res != 0) return Res;
            // The mode word is big-endian in reply bytes 3 and 4, and it is echoed back in every
            // 0x71 frame.
            oldMode = (ushort)((pRes.Response[3] << 8) + pRes.Response[4]);
            LastBlock = 0;
            h_length = 242; //242 чась и 4 служебных байта приема Xmodem
            h_offset = 0;
            do
            {
                pRes.Init();
                pRes.AddReq(new byte[] { this.CurAddr, 0x71, 0x05, ProtData.Hi(oldMode), ProtData.Lo(oldMode), ProtData.Hi(h_offset), ProtData.Lo(h_offset), h_length });
                Waited = 0;
                // Polls every 200 ms until a transmit succeeds or Waited exceeds the limit. With
                // ReqType 0 (2000 ms) that is at most 11 attempts, since the loop stops when
                // Waited reaches 2200.
                do
                {
                    pRes.InitResp();
                    System.Threading.Thread.Sleep(200); //200 перед запросом
                    Res = cProtocol.Transmit(pRes);
                    Waited += 200;
                }
                while (!(Res == 0 || Waited > WaitTime[pReq.ReqType]));
                if (Res != 0) return -1;
                BlockLen = pRes.Response[9];
                // Reply bytes 5 and 6 hold the total length, big-endian. The offset grows by 242
                // per block. For a total of 500 with 242-byte blocks, BytesLeft is 500, then 258,
                // then 16, so the third block copies 16 bytes and ends the loop.
                BytesLeft = ((pRes.Response[5] << 8) + pRes.Response[6]) - h_offset; //высчитываем смещение
                if (BytesLeft < BlockLen)
                {
                    LastBlock = 1;
                    CopyLen = BytesLeft;
                }
                else CopyLen = BlockLen;
                // Payload starts at reply byte 10. Byte 9 holds the block length the device
                // reported.
                for (ub = 0; ub < CopyLen; ub++)
                    pReq.AddRes(new byte[] { pRes.Response[ub + 10] });
                h_offset += h_length;
            } while (LastBlock != 1);
            return 0;
        }
        #endregion
    }

    /// <summary>
    /// Concrete KARAT driver. Tree listing uses function 0x48 with a path header built by
    /// GetXModemH. Value reads use fixed 0x4A frames, and archive values are paired with a date
    /// column cached in DArrays.
    /// </summary>
    class PriborKarat : KaratCommon
    {
        /// <summary>
        /// Query clone that holds the archive's date column (DateVal) and the newest-record index
        /// it was read with (SyncByte). ReadArchParam reloads it whenever the device reports a
        /// different newest index.
        /// </summary>
        protected PriborQuery DArrays;
        /// <summary>
        /// Names a node from its level and the codes of its ancestors. Level 1 accepts codes 1 and
        /// 0x11. Level 2 under 1 names the archives and sets their timeout in milliseconds. Level 2
        /// under 0x11 names the timer items. Level 3 under 1 names channel values. Everything else
        /// returns an empty name, so TreeRequest prunes it.
        /// </summary>
        protected override string GetParamNameAndAttribs(ref TreeData pData, ref int cType)
        {
            cType = 0;
            int level;
            string name_ret = "";
            level = pData.Level;
            switch (level)
            {
                case 1:
                    switch (pData.ParamCode)
                    {
                        case 1: name_ret = "Пользовательские данные"; break;
                        case 0x11: name_ret = "Таймер"; break;
                    }
                    cType = 0;
                    break;
                case 2:
                    switch (pData.PParent.ParamCode)
                    {
                        case 1:
                            switch (pData.ParamCode)
                            {
                                case 9: name_ret = "Текущие данные"; break;
                                case 0x1a:
                                    name_ret = "Почасовой архив";
                                    // TimeOutParam is in milliseconds: 3600 * 1000 is 3,600,000
                                    // for an hour and 86400 * 1000 is 86,400,000 for a day. The
                                    // monthly archives use the daily figure as well.
                                    pData.TimeOutParam = 3600 * 1000;
                                    break;
                                case 0x1b:
                                    name_ret = "Посуточный архив";
                                    pData.TimeOutParam = 86400 * 1000;
                                    break;
                                case 0x1c:
                                    name_ret = "Помесячный архив";
                                    pData.TimeOutParam = 86400 * 1000;
                                    break;
                                case 0x19:
                                    name_ret = "Помесячный интегратор";
                                    pData.TimeOutParam = 86400 * 1000;
                                    break;
                                case 0x5a: 
                                    name_ret = "Почасовой аварийный архив";
                                    pData.TimeOutParam = 3600 * 1000;
                                    break;
                                case 0x5b:
                                    name_ret = "Посуточный аварийный архив";
                                    pData.TimeOutParam = 86400 * 1000;
                                    break;
                                default: name_ret = ""; break;
                            }
                            cType = 0;
                            break;
                        case 0x11:
                            switch (pData.ParamCode)
                            {
                                // Every timer item gets an hourly timeout and the Datetime type,
                                // except 0x0f, which is Long.
                                case 9: name_ret = "Астрономическое дата и время"; pData.VarType = (int)TreeData.VarTypes.Datetime; pData.TimeOutParam = 3600 * 1000; break;
                                case 0x39: name_ret = "Дата и время изменения конфигурации прибора"; pData.VarType = (int)TreeData.VarTypes.Datetime; pData.TimeOutParam = 3600 * 1000; break;
                                case 0x29: name_ret = "Версия ПО прибора"; pData.VarType = (int)TreeData.VarTypes.Datetime; pData.TimeOutParam = 3600 * 1000; break;
                                case 0x0f: name_ret = "Состояние прибора"; pData.VarType = (int)TreeData.VarTypes.Long; pData.TimeOutParam = 3600 * 1000; break;
                                default: name_ret = ""; break;
                            }
                            break;
                    }
                    break;
                case 3:
                    // Level 3 names depend on the grandparent, which is reachable only because
                    // TreeRequest attaches nodes before naming them.
                    switch (pData.PParent.PParent.ParamCode)
                    {
                        case 1:
                            switch (pData.PParent.ParamCode)
                            {
                                case 0x19:
                                case 0x1a:
                                case 0x1b:
                                case 0x1c:
                                    name_ret = GetArhValuesByCh((byte)pData.ParamCode, pData);
                                    // cType is still 0 here, since GetArhValuesByCh does not touch
                                    // it, so the value node always inherits its archive's timeout.
                                    if (cType != -1) pData.TimeOutParam = pData.PParent.TimeOutParam;
                                    cType = 0;
                                    break;
                                case 9:
                                    // Current-data values get a channel name but no timeout and no
                                    // sub-items.
                                    name_ret = GetArhValuesByCh((byte)pData.ParamCode, pData);
                                    break;
                                case 0x5a:
                                case 0x5b:
                                    // Alarm archive entries get cType 2, so CreateSubItems adds
                                    // run time, error code and value beneath them. VarType 8
                                    // replaces the 4 that GetArhValuesByCh has just set.
                                    name_ret = GetArhValuesByCh((byte)pData.ParamCode, pData);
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
            return name_ret;
        }

        /// <summary>
        /// The low nibble of the code selects the quantity and its unit, and the high nibble plus
        /// one gives the channel number. For example, 0x23 gives low nibble 3 (temperature, degrees
        /// C) and channel 2 + 1 = 3. Code 13 (0x0D) is run hours with no channel. Any other low
        /// nibble returns an empty name.
        /// </summary>
        private string GetArhValuesByCh(byte IndParam, TreeData tree_data_ptr)
        {
            string name_ret = "";
            switch (IndParam & 0x0f)
            {
                case 0:
                    if (tree_data_ptr != null) tree_data_ptr.Unit = "Гкал";
                    name_ret = "Количество теплоты - канал " + (((IndParam >> 4) + 1).ToString());
                    break;
                case 1:
                    if (tree_data_ptr != null) tree_data_ptr.Unit = "т";
                    name_ret = "Масса - канал " + (((IndParam >> 4) + 1).ToString());
                    break;
                case 2:
                    if (tree_data_ptr != null) tree_data_ptr.Unit = "кг/см2";
                    name_ret = "Давление - канал " + (((IndParam >> 4) + 1).ToString());
                    break;
                case 3:
                    if (tree_data_ptr != null) tree_data_ptr.Unit = "град С";
                    name_ret = "Температура - канал " + (((IndParam >> 4) + 1).ToString());
                    break;
                case 4:
                    if (tree_data_ptr != null) tree_data_ptr.Unit = "м3";
                    name_ret = "Объём - канал " + (((IndParam >> 4) + 1).ToString());
                    break;
                case 5:
                    if (tree_data_ptr != null) tree_data_ptr.Unit = "м3";
                    name_ret = "Объем газа приведенный к нормальным условиям - канал " + (((IndParam >> 4) + 1).ToString());
                    break;
                case 6:
                    if (tree_data_ptr != null) tree_data_ptr.Unit = "т";
                    name_ret = "Масса вод. пара - канал " + (((IndParam >> 4) + 1).ToString());
                    break;
                case 7:
                    if (tree_data_ptr != null) tree_data_ptr.Unit = "кВт*ч";
                    name_ret = "Количество потреблённой электроэнергии - канал " + (((IndParam >> 4) + 1).ToString());
                    break;
                case 13:
                    if (tree_data_ptr != null) tree_data_ptr.Unit = "час";
                    name_ret = "Наработка в часах";
                    break;
                default:
                    name_ret = "";
                    break;
            }
            // VarType 4 is set on every call, including when the name is empty.
            tree_data_ptr.VarType = 4;
            return name_ret;
        }

        /// <summary>
        /// Requests the child list of pData using function 0x48 and the node's path header. It
        /// tries up to three times, sleeping 3 s after a failed transmit, and throws on the third
        /// failure. The reply holds a count at byte 5 followed by pairs of code and flag bytes.
        /// </summary>
        protected override bool GetTree(TreeData pData, ref RListData RListD)
        {
            int k, Tries;
            bool ReqOk;
            ProtData ProtRes = new ProtData(3);
            Tries = 0;
            ReqOk = true;
            // The path buffer is sized Level + 3, and the same length goes into the request
            // header.
            byte[] param_code = new byte[pData.Level + 3];
            int offset = 0;
            pData.GetXModemH(ref param_code, ref offset);
            int buff_len = pData.Level + 3;
            do
            {
                this.Device.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(), "Запрос дерева для " + pData.Name);
                ReqOk = GetRequest(0x48, buff_len, param_code, ref ProtRes);
                Tries++;
                // A wrong byte 1 is tolerated on the first two tries and throws on the third. The
                // loop itself retries on byte 4, while Tries stays at 2 or below.
                if (ProtRes.Response[1] != 0x0c)
                    if (Tries > 2)
                    {
                        throw (new Exception("Ошибка списка ветвей в параметрах прибора"));
                    }
                if (!ReqOk)
                {
                    if (Tries > 2)
                    {
                        throw (new Exception("Ошибка протокола"));
                    }
                    System.Threading.Thread.Sleep(3000);
                }
            }
            while ((ProtRes.Response[4] != 0x0c || !ReqOk) && Tries <= 2);
            // With a count of 2, codes are read from bytes 6 and 8 and flags from bytes 7 and 9.
            // Bit 0 of each flag marks a leaf for TreeRequest.
            RListD.DataCount = ProtRes.Response[5];
            {
                RListD.DataArr = new byte[RListD.DataCount];
                RListD.DataArr2 = new byte[RListD.DataCount];
            }
            for (k = 0; k < RListD.DataCount; k++)
            {
                RListD.DataArr[k] = ProtRes.Response[(k * 2) + 6];
                RListD.DataArr2[k] = ProtRes.Response[(k * 2) + 7];
            }
             return true;
        }

        /// <summary>
        /// Builds a frame from 0, Func and Len as two bytes (low byte first), then all of ReqBuff,
        /// and transmits it up to twice. ProtRes is replaced with a new object, so the caller's
        /// reference ends up pointing to it.
        /// </summary>
        private bool GetRequest(byte Func, int Len, byte[] ReqBuff, ref ProtData ProtRes)
        {
            ProtRes = new ProtData(3);
            ProtRes.Init();
            int ub, Res;
            /*
             * |00|funcCode|QUANTITY|0x00
             */
            ProtRes.AddReq(new byte[] { 0, Func, (byte)Len, (byte)(Len>>8) });
            // The whole of ReqBuff is sent, whatever Len says. In GetTree the two are equal.
            for (ub = 0; ub < ReqBuff.Length; ub++) ProtRes.AddReq(new byte[] { ReqBuff[ub] });
            int ICop = 0;
            do
            {
                Res = cProtocol.Transmit(ProtRes);
                ICop++;
            }
            while (ICop < 2 && Res != 0);
            return Res == 0;
        }

        /// <summary>
        /// Reads the 8-byte serial number from reply byte 13. Up to three attempts are made, each
        /// opening and closing the device. The fixed frame differs from the clock request in
        /// GetCurDateTime only in the letter byte.
        /// </summary>
        public override int ReadSerial(out string Serial)
        {
            ProtData Pres = new ProtData(3);
            int Res = 0;
            int ICopy = 0;
            Serial = "";
            CurProject.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(), "Чтение серийного номера");
            do
            {
                Pres.Init();
                // An open failure returns -1 at once, without another attempt.
                if (Device.OpenDevice() != 0) return -1;
                Pres.AddReq(new byte[] { 0, 0x4A, 6, 0, 0x05, 3, this.CurAddr, (byte)'A', 0x2F, 0x29 });
                Res = cProtocol.Transmit(Pres);
                Device.CloseDevice();
                ICopy++;
            }
            while (Res != 0 && ICopy <= 2);
            if (Res == 0)
            {
                Serial = ProtData.BytesToString(Pres.Response, 13, 8);
                return 0;
            }
            return -1;
        }

        /// <summary>
        /// Always returns 0. Transmit errors are reported through Status, which ReadArchParam sets.
        /// </summary>
        public override int GetPrbArhive(ref PriborQuery pQuery)
        {
                ReadArchParam(pQuery);
            return 0;
        }

        /// <summary>
        /// Sends a 0x4A frame with the node's path header and up to two transmit attempts, opening
        /// the device for each. The node with code 14 loads the date column. Any other node makes
        /// sure the date column matches the reply's newest index and then maps its values.
        /// </summary>
        protected virtual void ReadArchParam(PriborQuery pQuery)
        {
            ProtData Pres = new ProtData(3);
            int Res;
            // The archive is a ring buffer of RecCount records, and byte 11 is the index of the newest
            // one. The first pass reads Newest+1..K0-1 and the second reads 0..kl. For example, with
            // Newest=3 and RecCount=6 the order is 4,5,0,1,2,3, so records come out in the same order as the
            // dates in DArrays.DateVal.
            int ICopy = 0;
            byte[] param_code = new byte[10];
            int offset = 0;
            // GetXModemH sets offset, and offset + 2 header bytes are sent after the fixed 0,
            // 0x4A, 6, 0 prefix.
            pQuery.CurData.GetXModemH(ref param_code, ref offset);

           Pres.AddReq(new byte[] { 0, 0x4A, 6, 0 });
            CurProject.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(), "Чтение архива параметра:" + pQuery.CurData.Name);
            for (int k = 0; k < offset + 2; k++)
                Pres.AddReq(new byte[] { param_code[k] });
            do
            {
                // If the device fails to open, the method returns without setting Status or adding
                // data.
                if (Device.OpenDevice() != 0) return;
                Res = cProtocol.Transmit(Pres);
                ICopy++;
            }
            while (Res != 0 && ICopy < 2); //попытки установки соединения
            if (Res != 0)
            {
                Status = Res;
                return;
            }

            // The date node records the newest index it was read with, so later value reads can
            // tell whether the cached dates still match.
            if (pQuery.CurData.ParamCode == 14)
            {
                DArrays.SyncByte = Pres.Response[11];
                RedrawDateArray(Pres);
            }
            else
            {
                // The dates are refreshed through a clone of the query, whose node is the
                // archive's date node (code 14), before values are mapped. Assigning SyncByte at
                // the branch above requires DArrays to exist already.
                if (DArrays == null || DArrays.SyncByte != Pres.Response[11])
                {
                    DArrays = pQuery.Clone();
                    ReadArchParam(DArrays);
                }
                // RedrawArray pairs values with DArrays.DateVal by index, in the same ring order
                // RedrawDateArray used.
                RedrawArray(Pres, ref pQuery, 1);
            }
        }

        /// <summary>
        /// Children of the 0x11 timer branch are read as timer items, and all other nodes as
        /// current parameters. Always returns 0.
        /// </summary>
        public override int GetPrbCurrent(ref PriborQuery pQuery)
        {
            if (pQuery.CurData.PParent.ParamCode == 0x11) ReadCurrTimer(pQuery);
            else ReadCurrParam(pQuery);
            return 0;
        }

        /// <summary>
        /// Reads one current float for a node. An open failure shows a message box and sets Status
        /// to -2. Otherwise the value is taken from reply bytes 14..17 and stamped with the current
        /// time. ProgressPos rises by 2 on success.
        /// </summary>
        protected virtual int ReadCurrParam(PriborQuery pQuery)
        {
            this.Device.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(), "КАРАТ-2001. Чтение текущих данных: " + pQuery.CurData.Name);
            if (this.Device.OpenDevice() == -1)
            {
                MessageBox.Show("Нет связи с прибором - проверьте параметры соединения.", "Сообщение", MessageBoxButtons.OK);
                this.Status = -2;
                return -1;
            }
            ProtData Pres = new ProtData(3);
            int Res =0;
            int ICopy = 0;
            byte[] param_code = new byte[10];
            int offset = 0;
            pQuery.CurData.GetXModemH(ref param_code, ref offset);
            Pres.AddReq(new byte[] { 0, 0x4A, 6, 0 });
            for (int k = 0; k < offset+2; k++)
                Pres.AddReq(new byte[] { param_code[k] });
            do
            {
                System.Threading.Thread.Sleep(10);
                Res = cProtocol.Transmit(Pres);
                // A result of -2 does not count as an attempt, so it is retried after 10 ms with
                // no limit. A result of -5 ends the loop at once. Any other failure allows two
                // attempts.
                if (Res != -2) ICopy++;
                if (Res == -5) ICopy = 10; //MB TimeOut
            }
            while (Res != 0 && ICopy < 2);
            if (Res != 0)
            {
                Status = Res;
                return -1;
            }
            pQuery.ProgressPos++;
            RedrawArrayDA(Pres, ref pQuery, 13);
            pQuery.ProgressPos++;
            return 0;
        }

        /// <summary>
        /// Codes other than the three handled here, such as 0x0f, read nothing and leave
        /// ProgressPos unchanged.
        /// </summary>
        private void ReadCurrTimer(PriborQuery pQuery)
        {
            // Timer leaves 0x09, 0x29 and 0x39 map to the clock, the firmware version and the
            // configuration date.
            if (pQuery.CurData.ParamCode == 0x09)
            {
                GetCurDateTime(pQuery); pQuery.ProgressPos++;
            }
            else if (pQuery.CurData.ParamCode == 0x29)
            {
                GetVersionPO(pQuery);
                pQuery.ProgressPos++;
            }
            else if (pQuery.CurData.ParamCode == 0x39)
            {
                GetDateConfig(pQuery);
                pQuery.ProgressPos++;
            }
        }

        /// <summary>
        /// Decodes an archive reply into values, paired with cached dates by position. Byte 12
        /// holds the record count and byte 11 the newest index. Normal archives use 5-byte records
        /// with a big-endian float starting at 5k + 13. Alarm archives use 3-byte records that fill
        /// the run-time and error-code children. Returns -1 if there are fewer dates than records,
        /// keeping the values added up to that point.
        /// </summary>
        protected int RedrawArray(ProtData pReq, ref PriborQuery pQuery, int nPos)
        {
            PriborData PD;
            int k, Newest;
            int RecCount = pReq.Response[12]; int cur_pos;
            if (pQuery.CurData.PParent.ParamCode != 0x5a && pQuery.CurData.PParent.ParamCode != 0x5b)
            {
                PD = pQuery.CData.AddData(pQuery.CurData, 2, pQuery.CurData.DBCode, (int)TreeData.VarTypes.Single);
                PD.ParamName = pQuery.CurData.Name;
                Newest = pReq.Response[11];
                int start_pos;  int final_pos;
                start_pos = Newest+1;
                final_pos = RecCount - 1;
                DateTime curDate;
                int DateIdx = 0;
                for(int Pass = 0;Pass<=1;Pass++)
                {
                    for (k = start_pos; k <= final_pos; k++)
                    {
                        if (DArrays.DateVal.Count <= DateIdx) return -1;
                        cur_pos = k * 5 + 1 + 12;
                        byte[] ValBytes = new byte[4];
                        for (int b = 0; b < 4; b++)
                        ValBytes[b] = pReq.Response[cur_pos + 0 + (3 - b)];
                        float val = BitConverter.ToSingle(ValBytes, 0);
                        curDate = (DateTime)DArrays.DateVal[DateIdx];
                        PD.CRValue.AddValue(1, (int)VarTypesV.ReadFromDev, curDate, DateTime.Now, val, pQuery);
                        DateIdx++;
                    }
                    start_pos = 0;
                    final_pos = Newest;
                }
            }
            else
            {
                TreeData oParamData = (TreeData)pQuery.CurData.Items[0];
                PriborData PD1 = pQuery.CData.AddData(oParamData, 2, oParamData.DBCode, (int)TreeData.VarTypes.Single);
                oParamData = (TreeData)pQuery.CurData.Items[1];
                PriborData PD2 = pQuery.CData.AddData(oParamData, 2, oParamData.DBCode, (int)TreeData.VarTypes.Single);
                Newest = pReq.Response[11];
                int start_pos, final_pos;
                start_pos = Newest + 1;
                final_pos = RecCount - 1;
                DateTime curDate;
                int DateIdx = 0;
                for (int Pass = 0; Pass <= 1; Pass++)
                {
                    for (k = start_pos; k <= final_pos; k++)
                    {
                        if (DArrays.DateVal.Count <= DateIdx) return -1;
                        // In an alarm record k, bytes 3k+13 and 3k+14 hold a big-endian count and
                        // byte 3k+15 holds the error count. A count of 0x01, 0x2C is 300, and 300
                        // / 60 gives a run time of 5.0.
                        byte nerrors = pReq.Response[k * 3 + 3 + 12];
                        cur_pos = k * 3 + 1 + 12;
                        float RunTime = pReq.Response[cur_pos + 0] ;
                        RunTime *= 256.0f;
                        RunTime += pReq.Response[cur_pos + 1];
                        RunTime /= 60.0f;
                        curDate = (DateTime)DArrays.DateVal[DateIdx];
                        PD1.CRValue.AddValue(1, (int)VarTypesV.ReadFromDev, curDate, DateTime.Now, RunTime, PD1.CurData.CurAddQuery);
                        PD2.CRValue.AddValue(1, (int)VarTypesV.ReadFromDev, curDate, DateTime.Now, nerrors, PD2.CurData.CurAddQuery);
                        DateIdx++;
                    }
                    start_pos = 0;
                    final_pos = Newest;
                }
            }
            return 0;
        }

        /// <summary>
        /// Appends one date per record to DArrays.DateVal, in ring order starting after the newest
        /// record. Each date is five bytes at 5k + 13 .. 5k + 17: year offset from 2000, month,
        /// day, hour, minute.
        /// </summary>
        protected void RedrawDateArray(ProtData pReq)
        {
            int offset = 12;
            int RecCount = pReq.Response[12];
            int Newest = pReq.Response[11];
            int start_pos, final_pos;
            start_pos = Newest+1;
            final_pos = RecCount-1;
            int record_size = 5;
            for(int Pass = 0;Pass<=1;Pass++)
            {
                for (int k = start_pos; k <= final_pos; k++)
                {
                    DateTime DateVal;
                    int year = pReq.Response[k * record_size + 1 + offset];
                    int month = pReq.Response[k * record_size + 2 + offset];
                    int day = pReq.Response[k * record_size + 3 + offset];
                    int hour = pReq.Response[k * record_size + 4 + offset];
                    int min = pReq.Response[k * record_size + 5 + offset];
                    // The raw bytes are logged before the year offset and the minute clamp are
                    // applied.
                    this.Device.CLog.WriteLogByCan(this.Device.cConnParam.sConnPrivate(), "Пазбор дат: " + year + " " + month + " " + day + " " + hour + " " + min);
                    year += 2000;
                    if (min < 0 || min > 59) min = 0;
                    try
                    {
                        DateVal = new DateTime(year, month, day, hour, min, 0);
                    }
                    catch (ArgumentOutOfRangeException)
                    { 
                        // An invalid date is replaced with a fixed placeholder rather than
                        // skipped. This keeps one DateVal entry per record, so value indices in
                        // RedrawArray stay aligned.
                        DateVal = new DateTime(1900,1,1,1,1,0);
                    }
                    DArrays.DateVal.Add(DateVal);
                }
                start_pos = 0;
                final_pos = Newest;
            }
        }

        /// <summary>
        /// Adds a single PriborData for the node and gives it one float, stamped with the current
        /// time. The float is read big-endian from RespPos + 1 .. RespPos + 4, which is bytes
        /// 14..17 for RespPos 13.
        /// </summary>
        protected void RedrawArrayDA(ProtData pReq, ref PriborQuery pQuery, int RespPos)
        {
            PriborData PD = new PriborData();
            PD.CurData = pQuery.CurData;
            PD.DataType = 2;
            PD.VarType = (int)TreeData.VarTypes.Single;
            PD.ParamName = pQuery.CurData.Name;
            PD.DBCode = pQuery.CurData.DBCode;
            pQuery.CData.Items.Add(PD);
            DateTime DateVal;
            byte[] ValBytes = new byte[4];
            for(int k = 0;k<4;k++)
                ValBytes[k] = pReq.Response[RespPos + 1 + (3 - (k))];
            float Val = BitConverter.ToSingle(ValBytes, 0);
            DateVal = DateTime.Now;
            PD.CRValue.AddValue(1, (int)VarTypesV.ReadFromDev, DateVal, DateTime.Now, Val, pQuery);
        }

        public override int CheckExProtocol(ProtocolType pNProt) // 1 là dùng
        {
            // Only the ModBus and XModem protocol types are accepted.
            if (pNProt == ProtocolType.ModBus || pNProt == ProtocolType.XModem) return 1;
            return 0;
        }

        /// <summary>
        /// Reads the device clock with up to three open, transmit and close attempts. The fields
        /// are taken from reply bytes 4 (year offset from 2000), 3 (month), 6 (day), 5 (hour) and 8
        /// (minute). An invalid combination returns -1 with no data, and an open failure returns 0
        /// with no data.
        /// </summary>
        public override int GetCurDateTime(PriborQuery pQuery)
        {
            ProtData Pres = new ProtData(3);
            int Res = 0;
            int ICopy = 0;
            do
            {
                Pres.Init();
                if (Device.OpenDevice() != 0) return 0;
                Pres.AddReq(new byte[] { 0, 0x4A, 6, 0, 0x05, 3, this.CurAddr, (byte)'H', 0x2F, 0x29 });
                Res = cProtocol.Transmit(Pres);
                Device.CloseDevice();
                ICopy++;
            }
            while (Res != 0 && ICopy <= 2); //попытки установки соединения
            if (Res != 0)
                return -1;
            int year = Pres.Response[4] + 2000;
            int month = Pres.Response[3];
            int day = Pres.Response[6];
            int hour = Pres.Response[5];
            int min = Pres.Response[8];
            DateTime DateTim;
            try
            {
                DateTim = new DateTime(year, month, day, hour, min, 0);
            }
            catch
            {
                return -1;
            }
            PriborData PD = pQuery.CData.AddData(pQuery.CurData, 2, pQuery.CurData.DBCode, (int)TreeData.VarTypes.Datetime);
            PD.ParamName = pQuery.CurData.Name;
            // The device time is stored as the value, and the current time is used as its
            // timestamp.
            PD.CRValue.AddValue(1, (int)VarTypesV.ReadFromDev, DateTime.Now, DateTime.Now, DateTim, pQuery);
            return 0;
        }

        /// <summary>
        /// Reads the firmware-version date through ExecMBXModem, using request code 0x29, which
        /// matches the tree code of the version node. Reply bytes 8..11 hold the year offset from
        /// 2000, month, day and hour. This constructor call has no catch, so out-of-range bytes
        /// throw to the caller.
        /// </summary>
        protected override int GetVersionPO(PriborQuery pQuery)
        {
            ProtData Pres = new ProtData(3);
            int Res = 0;
            int ICopy = 0;
            do
            {
                Pres.Init();
                if (Device.OpenDevice() != 0) return 0;
                Pres.AddReq(new byte[] { 0x4A, 2, 24, 0x29 });
                Res = this.ExecMBXModem(Pres);
                Device.CloseDevice();
                ICopy++;
            }
            while (Res != 0 && ICopy <= 2); //попытки установки соединения
            if (Res != 0)
                return -1;
            int year = Pres.Response[8] + 2000;
            int month = Pres.Response[9];
            int day = Pres.Response[10];
            int hour = Pres.Response[11];
            DateTime DateTim;
            DateTim = new DateTime(year, month, day, hour, 0, 0);
            PriborData PD = pQuery.CData.AddData(pQuery.CurData, 2, pQuery.CurData.DBCode, (int)TreeData.VarTypes.Datetime);
            PD.ParamName = pQuery.CurData.Name;
            PD.CRValue.AddValue(1,(int)VarTypesV.ReadFromDev, DateTime.Now, DateTime.Now, DateTim, pQuery);
            return Res;
        }

        /// <summary>
        /// Same exchange as GetVersionPO, but with request byte 57 (0x39), which matches the tree
        /// code of the configuration-date node.
        /// </summary>
        protected override int GetDateConfig(PriborQuery pQuery)
        {
            ProtData Pres = new ProtData(3);
            int Res = 0;
            int ICopy = 0;
            do
            {
                Pres.Init();
                if (Device.OpenDevice() != 0) return 0;
                Pres.AddReq(new byte[] { 0x4A, 2, 24, 57 });
                Res = this.ExecMBXModem(Pres);
                Device.CloseDevice();
                ICopy++;
            }
            while (Res != 0 && ICopy <= 2); //попытки установки соединения
            if (Res != 0)
                return -1;
            int year = Pres.Response[8] + 2000;
            int month = Pres.Response[9];
            int day = Pres.Response[10];
            int hour = Pres.Response[11];
            DateTime DateTim;
            DateTim = new DateTime(year, month, day, hour, 0, 0);
            PriborData PD = pQuery.CData.AddData(pQuery.CurData, 2, pQuery.CurData.DBCode, (int)TreeData.VarTypes.Datetime);
            PD.ParamName = pQuery.CurData.Name;
            PD.CRValue.AddValue(1, (int)VarTypesV.ReadFromDev, DateTime.Now, DateTime.Now, DateTim, pQuery);
            return Res;
        }
    }

}
