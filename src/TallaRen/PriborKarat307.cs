/*
 * Reads a meter over Modbus and turns its replies into tree nodes and time-stamped values.
 * ReadConfig opens the device and reads the serial number and the list of parameter codes into
 * MSystem. It then builds nodes for instant values, archives, the journal and the timer, and
 * AddSysParam copies every subsystem's parameters under each archive node. GetPrbArhive writes a
 * start time, pages through records until a stop condition, and passes the stored answers to
 * RedrawArray or, for type 8, to RedrawArrayMess. GetPrbCurrent reads either the instant-value
 * block or one clock or date register, chosen by ParamCode. Every exchange uses one retry rule: a
 * -2 result is repeated without counting, other failures count up to two attempts, and -5 ends the
 * retries at once.
 */
using System;
using System.Text;
using WelviDex.TreeLogic;
using System.Windows.Forms;
using System.Collections;

namespace WelviDex.TallaRen
{
    /// <summary>
    /// Meter driver built on PriborClass. It works only through Modbus reads and writes issued via
    /// cProtocol.Transmit on a ProtData request. In every request built here, byte 0 is CurAddr,
    /// byte 1 is the function code, and then come the high and low bytes of the start register and
    /// of the register count.
    /// </summary>
    public class PriborKarat307 : PriborClass
    {
        /// <summary>
        /// Starts with an empty MParam list and sets ModBus as the protocol, which is the only one
        /// CheckExProtocol accepts.
        /// </summary>
        public PriborKarat307()
            : base()
        {
            MParam = new ArrayList();
            ExProt = ProtocolType.ModBus;
        }
        /// <summary>
        /// Чтение конфигурации прибора (текущий серийный номер, список параметров подсистем, архивов и журнала)
        /// </summary>
        /// <param name="pNodePrb">узел прибора с прочитанными объектами</param>
        /// <returns>0 - успешно, -1 - ошибка</returns>
        override public int ReadConfig(out TreeData pNodePrb)
        {
            // The whole device node is built locally and returned through pNodePrb. It is assigned
            // before the first exit, so callers always receive a node, even when the method
            // returns -1.
            pNodePrb = new TreeData(CurProject, 5, 1);
            pNodePrb.Name = "КАРАТ-307";
            pNodePrb.NodeType = 3;
            pNodePrb.TechType = 1;
            pNodePrb.DataCode = -1;
            pNodePrb.Connection = Device.cConnParam;
            pNodePrb.Connection.PriborAddr = CurAddr;
            TreeData NewNode;
            TreeData TNode;

            PriborQuery pQuery = new PriborQuery();
            // The query object is attached to Device before OpenDevice is called.
            Device.cQuery = pQuery;
            if (Device.OpenDevice() == -1)
            {
                MessageBox.Show("Нет связи с прибором - проверьте параметры соединения.", "Сообщение программы", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return -1;
            }

            // Progress runs 3, 10, then 11 up to 65 inside ReadSysParam, then 66, 76, 80, 90 and
            // 100 as the groups are added.
            fSetProgr(3);

            fSetStatus("Чтение конфигурации");
            // The serial number read here is also added to the node name. For example, "12345678"
            // gives "КАРАТ-307 (12345678)".
            if (ReadSerial(out SerialNum) != 0) return -1; 
            pNodePrb.Name += " (" + SerialNum + ")";
            CUtils.PutMess("Прочитан серийный номер " + SerialNum);
            fSetProgr(10);

            CurProject.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(), "Чтение параметров");

            // ReadSysParam must succeed before any AddSysParam call, because it fills MSystem,
            // which AddSysParam walks.
            if (ReadSysParam() != 0) return -1;

            NewNode = pNodePrb.AddNewItem("Мгновенные значения");
            NewNode.NodeType = 4;
            NewNode.PrbNodeType = 2;
            NewNode.TechType = 1;
            // ParamCode 9 on this node is what GetPrbCurrent tests to choose ReadCurrParam over
            // ReadCurrTimer.
            NewNode.ParamCode = 9;
            AddSysParam(NewNode);
            fSetProgr(66);

            NewNode = pNodePrb.AddNewItem("Почасовой архив");
            NewNode.NodeType = 4;
            NewNode.PrbNodeType = 2;
            NewNode.Type = 5;
            NewNode.TechType = 1;
            NewNode.ParamCode = 26;
            AddSysParam(NewNode);
            fSetProgr(76);
            NewNode = pNodePrb.AddNewItem("Посуточный архив");
            NewNode.NodeType = 4;
            NewNode.PrbNodeType = 2;
            NewNode.TechType = 1;
            NewNode.ParamCode = 27;
            AddSysParam(NewNode);
            NewNode = pNodePrb.AddNewItem("Помесячный архив");
            NewNode.NodeType = 4;
            NewNode.PrbNodeType = 2;
            NewNode.TechType = 1;
            NewNode.ParamCode = 28;
            AddSysParam(NewNode);
            fSetProgr(80);
            NewNode = pNodePrb.AddNewItem("Помесячный интегратор");
            NewNode.NodeType = 4;
            NewNode.PrbNodeType = 2;
            NewNode.TechType = 1;
            NewNode.ParamCode = 25;
            AddSysParam(NewNode);
            NewNode = pNodePrb.AddNewItem("Посуточный аварийный архив");
            NewNode.NodeType = 4;
            NewNode.PrbNodeType = 2;
            NewNode.TechType = 1;
            NewNode.ParamCode = 29;
            AddSysParam(NewNode);

            fSetProgr(90);
            // The journal node gets a single "Сообщение" child with VarType 8. RedrawArrayMess
            // stores the journal text with the same VarType.
            NewNode = pNodePrb.AddNewItem("Журнал сообщений");
            NewNode.NodeType = 3;
            NewNode.PrbNodeType = 2;
            NewNode.TechType = 1;
            NewNode.ParamCode = 30;
            TNode = NewNode.AddNewItemType("Сообщение", 6);
            TNode.NodeType = 3;
            TNode.PrbNodeType = 2;
            TNode.VarType = 8;
            TNode.TechType = 2;
            NewNode.ParamCode = 16;
            NewNode = pNodePrb.AddNewItem("Таймер");
            NewNode.NodeType = 3;
            NewNode.PrbNodeType = 2;
            NewNode.TechType = 1;
            NewNode.ParamCode = 31;
            // ParamCodes 49 and 51 on these timer children select the clock branch and the
            // configuration-date branch in ReadCurrTimer.
            TNode = NewNode.AddNewItemType("Время", 6);
            TNode.NodeType = 3;
            TNode.PrbNodeType = 2;
            TNode.ParamCode = 49;
            TNode.VarType = 7;
            TNode = NewNode.AddNewItemType("Дата изменения конфигурации", 6);
            TNode.NodeType = 3;
            TNode.PrbNodeType = 2;
            TNode.ParamCode = 51;
            TNode.VarType = 7;

            fSetProgr(100);
            Device.CloseDevice();

            return 0;
        }

        /// <summary>
        /// Reads 28 registers from 0x106 and walks them byte by byte as parameter codes. It splits
        /// the codes into subsystems inside MSystem and returns 0, or -1 when the read fails or any
        /// ReadParam call fails.
        /// </summary>
        private int ReadSysParam()
        {
            ProtData Answer = new ProtData(31);
            TreeData NewParam;
            TreeData prevParam = null;
            TreeData pSubsystem;
            int nError = 0;
            int nErrCount = 0;
            uint CAddress = 0x106;
            uint CCount = 28;

            Answer.AddReq(new byte[] { CurAddr, 3, ProtData.Hi(CAddress), ProtData.Lo(CAddress), ProtData.Hi(CCount), ProtData.Lo(CCount) });
            do
            {
                nError = cProtocol.Transmit(Answer);
                // A -2 result does not count as an attempt, so it is simply repeated. Any other
                // failure counts once, so there are at most two counted tries, and -5 pushes the
                // count to 10 so the loop ends at once.
                if (nError != -2) nErrCount++;
                if (nError == -5) nErrCount = 10;
            }
            while ((nError != 0) && (nErrCount < 2));

            if (nError != 0) return -1;

            fSetProgr(11);

            // MSystem is replaced on each call. The first subsystem exists before any code is
            // read, so a list that is empty from the start still yields one empty subsystem.
            MSystem = new ArrayList();
            pSubsystem = new TreeData(CurProject, 5, 1); ;
            MSystem.Add(pSubsystem);

            int i;
            byte pParamCode;
            // Reads the bytes at offsets 4 through 58 of the reply, one code per byte. The
            // progress value grows with the index.
            for (i = 0; i < 55; i++)
            {
                fSetProgr(11 + i);
                pParamCode = Answer.Response[i + 4];

                // A code of 0xFF ends the list, and the codes after it are ignored.
                if (pParamCode == 0xFF)
                {
                    break;
                }
                // Codes 0x60 to 0x9F get a local name with no further request. The name is built
                // as "C" plus the high nibble minus 5, so 0x60 gives C1 and 0x9F gives C4.
                if (pParamCode >= 0x60 && pParamCode < 0xA0)
                {
                    NewParam = new TreeData(CurProject, 6, 1);
                    NewParam.ParamCode = pParamCode;
                    NewParam.ParamName = "C" + ((NewParam.ParamCode >> 4) - 5).ToString();
                    NewParam.Name = NewParam.ParamName;
                    pSubsystem.AddItem(NewParam);
                }
                else
                {
                    // Every other code costs one more exchange in ReadParam. A null result aborts
                    // the whole read with -1.
                    NewParam = ReadParam(pParamCode);
                    if (NewParam == null)
                        return -1;
                    pSubsystem.AddItem(NewParam);
                    // A new subsystem starts only when 0xB0 directly follows 0xC0 and the next
                    // byte is not 0xFF. For example, C0 B0 13 opens a second subsystem that
                    // receives 0x13 and the codes after it, while C0 B0 FF opens none. The 0xB0
                    // itself stays in the earlier subsystem.
                    if (NewParam.ParamCode == 0xB0)
                    {
                        if (prevParam != null && prevParam.ParamCode == 0xC0)
                        {
                            if (Answer.Response[i + 5] != 0xff)
                            {
                                pSubsystem = new TreeData(CurProject, 5, 1);
                                MSystem.Add(pSubsystem);
                            }
                        }
                    }
                }
                // prevParam is also updated for the locally named C-codes, so a C-code between
                // 0xC0 and 0xB0 stops the split.
                prevParam = NewParam;
            }
            return 0;
        }

        /// <summary>
        /// Добавить список параметров одной подсистемы
        /// </summary>
        /// <param name="pData">подсистема</param>
        public void AddSysParam(TreeData pData)
        {
            // For each subsystem in MSystem, adds one child named by its position, such as "1-я
            // Подсистема", under pData. It then copies every parameter of that subsystem under the
            // child and marks each copy with node types 5 and 4.
            int i;
            int j = MSystem.Count;
            for (i = 0; i < j; i++)
            {
                int k, ic;
                TreeData pSubsystem = (TreeData)MSystem[i];
                ic = pSubsystem.Items.Count;
                TreeData pParam;
                TreeData pNewNode = pData.AddNewItem(((i + 1).ToString()) + "-я Подсистема");
                pNewNode.PrbNodeType = 3;
                pNewNode.NodeType = 5;
                pNewNode.TechType = 2;
                for (k = 0; k < ic; k++)
                {
                    pParam = (TreeData)pSubsystem.Items[k];
                    TreeData pTNew;
                    pTNew = pNewNode.AddNewItemCopy(pParam);
                    pTNew.NodeType = 5;
                    pTNew.PrbNodeType = 4;
                    pTNew.TechType = 2;
                }
            }
        }

        /// <summary>
        /// Maps the high nibble of the code to a register block. Codes 0x1n through 0x5n read 12
        /// registers from base plus n, so 0x13 reads from 0x204 and 0x25 from 0x226. 0xB0 and 0xC0
        /// get fixed names, and any other code keeps an empty name with CAddress 0.
        /// </summary>
        private TreeData ReadParam(byte ParamCode)
        {
            TreeData NewParam;
            int nError;
            int nError_count = 0;
            uint CAddress = 0;
            uint CCount = 12;
            string s = "";

            ProtData Answer = new ProtData(31);

            NewParam = new TreeData(CurProject, 6, 1);
            // VarType defaults to 4. Only 0xC0 switches it to 3.
            NewParam.VarType = 4;
            if ((ParamCode & 0xF0) == 0x10)
            {
                CAddress = 0x201 + (ParamCode & 0xFu);
            }
            else if ((ParamCode & 0xF0) == 0x20)
            {
                CAddress = 0x221 + (ParamCode & 0xFu);
            }
            else if ((ParamCode & 0xF0) == 0x30)
            {
                CAddress = 0x301 + (ParamCode & 0xFu);
            }
            else if ((ParamCode & 0xF0) == 0x40)
            {
                CAddress = 0x401 + (ParamCode & 0xFu);
            }
            else if ((ParamCode & 0xF0) == 0x50)
            {
                CAddress = 0x501 + (ParamCode & 0xFu);
            }
            else if (ParamCode == 0xC0)
            {
                s = "Причина ненаработки";
                NewParam.VarType = 3;
            }
            else if (ParamCode == 0xB0) s = "Наработка";

            // CAddress stays 0 when a code needs no request, so the 0xB0 and 0xC0 names are kept
            // without any exchange with the meter.
            if (CAddress != 0)
            {
                Answer.AddReq(new byte[] { CurAddr, 3, ProtData.Hi(CAddress), ProtData.Lo(CAddress), ProtData.Hi(CCount), ProtData.Lo(CCount) });

                do
                {
                    // The header text is set again before each attempt.
                    cProtocol.AddHeader = "Чтение параметра";
                    nError = cProtocol.Transmit(Answer);
                    if (nError != -2) nError_count++;
                    if (nError == -5) nError_count = 10;
                }
                while ((nError != 0) && (nError_count < 2));

                if (nError != 0)
                {
                    return null;
                }

                // Each group takes its 10-byte name from a different offset in the same
                // 12-register reply: 22, 14, 18, 26 or 5.
                if ((ParamCode & 0xF0) == 0x10)
                {
                    s = ProtData.BytesToString(Answer.Response, 22, 10);
                }
                else if ((ParamCode & 0xF0) == 0x20)
                {
                    s = ProtData.BytesToString(Answer.Response, 14, 10);
                    s = s.Trim();
                }
                else if ((ParamCode & 0xF0) == 0x30)
                {
                    s = ProtData.BytesToString(Answer.Response, 18, 10);
                }
                else if ((ParamCode & 0xF0) == 0x40)
                {
                    s = ProtData.BytesToString(Answer.Response, 26, 10);
                }
                else if ((ParamCode & 0xF0) == 0x50)
                {
                    s = ProtData.BytesToString(Answer.Response, 5, 10);
                }
                s = s.Trim();
            }
            NewParam.ParamName = s;
            NewParam.Name = s;
            NewParam.ParamCode = ParamCode;
            return NewParam;
        }

        private void SetParam()
        {
        }

        /// <summary>
        /// Reads 27 registers from 0x101. The serial number is the 8 bytes at offset 4, decoded as
        /// ASCII. On failure Serial is set to an empty string and -1 is returned.
        /// </summary>
        public override int ReadSerial(out string Serial)
        {
            ProtData Answer = new ProtData(31);
            int nError;
            int nError_count = 0;
            uint CAddress = 0x101;
            uint CCount = 27;

            Answer.AddReq(new byte[] { CurAddr, 3, ProtData.Hi(CAddress), ProtData.Lo(CAddress), ProtData.Hi(CCount), ProtData.Lo(CCount) });
            CurProject.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(), "Чтение серийного номера");
            do
            {
                nError = cProtocol.Transmit(Answer);
                if (nError != -2) nError_count++;
                if (nError == -5) nError_count = 10;
            }
            while ((nError != 0) && (nError_count < 2));

            if (nError != 0)
            {
                Serial = "";
                return -1;
            }
            Serial = Encoding.ASCII.GetString(Answer.Response, 4, 8);

            return 0;
        }

        /// <summary>
        /// Gives the register that returns the current record for each archive type. Types 2, 3, 4,
        /// 5, 7 and 8 map to 0x00, 0x10, 0x20, 0x30, 0x40 and 0x50, and any other type maps to
        /// 0xFFFF.
        /// </summary>
        private uint RegCurArh(int ArhType)
        {
            if (ArhType == 2) return 0;
            else if (ArhType == 3) return 0x10;
            else if (ArhType == 4) return 0x20;
            else if (ArhType == 5) return 0x30;
            else if (ArhType == 7) return 0x40;
            else if (ArhType == 8) return 0x50;
            else return 0xFFFF;
        }
        /// <summary>
        /// Gives the second register used for each archive type, always the RegCurArh value plus 5.
        /// For example, type 3 gives 0x15, and any other type gives 0xFFFF.
        /// </summary>
        private uint RegIncArh(int ArhType)
        {
            if (ArhType == 2) return 0x5;
            else if (ArhType == 3) return 0x15;
            else if (ArhType == 4) return 0x25;
            else if (ArhType == 5) return 0x35;
            else if (ArhType == 7) return 0x45;
            else if (ArhType == 8) return 0x55;
            else return 0xFFFF;
        }

        /// <summary>
        /// Writes the start time to registers 0x60 and 0x61, then pages through the archive 120
        /// registers at a time. Reading stops at a 0xFF day byte, at a record at or past dtEnd, on
        /// a failed request, or when BreakRead is set. The kept answers are then parsed, and the
        /// method returns -1 only when opening the device or writing the start time fails.
        /// </summary>
        public override int GetPrbArhive(ref PriborQuery pQuery)
        {
            ArrayList ArrayAns = new ArrayList();
            int nError;
            int nErrCount = 0;
            int EndRead = 0;
            int nDateErr = 0;
            int nAllQuery = 0;
            int nErrQuery = 0;
            uint regCurrent;
            uint regIncr;
            uint rCount;
            DateTime eTime;
            DateTime eCurTime = DateTime.MinValue;
            ProtData Answer = new ProtData(31);
            regCurrent = 0x60;
            regIncr = 0x02;
            pQuery.InfoStat = "Прочитано 0 записей";

            Device.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(), "Чтение архива: "+pQuery.CurData.Name);
            if (Device.OpenDevice() == -1)
            {
                MessageBox.Show("Нет связи с прибором - проверьте параметры соединения.", "Сообщение", MessageBoxButtons.OK);
                return -1;
            }

            byte bYear;
            bYear = (byte)(pQuery.dtBeg.Year - 2000);
            if (bYear < 0) bYear = 0x00;
            // Function 0x10 with a count of 2 registers and a byte count of 4. The four data bytes
            // follow in the next AddReq.
            Answer.AddReq(new byte[] { CurAddr, 0x10, ProtData.Hi(regCurrent), ProtData.Lo(regCurrent), ProtData.Hi(regIncr), ProtData.Lo(regIncr), 0x4 });

            // The start time is sent as hour, day, month and year minus 2000. For example, 15
            // March 2021 at 14:00 is sent as 14, 15, 3, 21.
            Answer.AddReq(new byte[] { (byte)(pQuery.dtBeg.Hour), (byte)(pQuery.dtBeg.Day), (byte)(pQuery.dtBeg.Month), bYear});

            nError = 0;
            do
            {
                nError = cProtocol.Transmit(Answer);
                if (nError != -2) nErrCount++;
                if (nError == -5) nErrCount = 10;
            }
            while ((nError != 0) && (nErrCount < 2));
            if (nError != 0) return -1;

            // The first read of the loop always uses the current-record register.
            regCurrent = RegCurArh(CurData.TypeArh);
            rCount = 120;

            do
            {
                // The error count is reset on each pass, so the two-attempt limit applies to each
                // record separately.
                nErrCount = 0;
                do
                {
                    Answer = new ProtData(31);
                    Answer.AddReq(new byte[] { CurAddr, 3, ProtData.Hi(regCurrent), ProtData.Lo(regCurrent), ProtData.Hi(rCount), ProtData.Lo(rCount) });
                    // Waits 50 ms before every request, retries included.
                    System.Threading.Thread.Sleep(50);
                    nError = cProtocol.Transmit(Answer);
                    // nAllQuery counts every request, including failed ones. nErrQuery counts only
                    // the failed ones.
                    if (nError != 0) nErrQuery++;
                    nAllQuery++;
                    if (nError != -2) nErrCount++;
                    if (nError == -5) nErrCount = 10;
                    // After a failed attempt, the retry goes back to the current-record register
                    // instead of the RegIncArh register set after the previous success.
                    regCurrent = RegCurArh(CurData.TypeArh);
                }
                while ((nError != 0) && (nErrCount < 2));

                if (nError != 0)
                {
                    EndRead = 1;
                    break;
                }
                // The status text shows ProgressPos before it is increased, so the first record is
                // reported as 0.
                pQuery.InfoStat = "Прочитано " + pQuery.ProgressPos.ToString() + " записей";
                pQuery.ProgressPos++;
                if (nError == 0)
                    regCurrent = RegIncArh(CurData.TypeArh);

                // A day byte of 0xFF at offset 18 ends the read. The answer holding it is not
                // stored.
                if (Answer.Response[18] == 0xFF)
                {
                    EndRead = 1;
                    break;
                }

                try
                {
                    // For types 8 and 2 the time includes hour and minute from bytes 17 and 16.
                    // The other types use only the date from bytes 18 to 20.
                    if ((CurData.TypeArh == 8) || (CurData.TypeArh == 2))
                        eTime = new DateTime(Answer.Response[20] + 2000, Answer.Response[19], Answer.Response[18], Answer.Response[17], Answer.Response[16], 0);
                    else eTime = new DateTime(Answer.Response[20] + 2000, Answer.Response[19], Answer.Response[18]);
                    Device.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(), "Разбор даты: " + eTime);
                    // The first record at or after dtEnd stops the read and is itself discarded.
                    if (eTime >= pQuery.dtEnd)
                    {
                        EndRead = 1;
                        break;
                    }
                    nDateErr = 0;
                }
                catch
                {
                    // A bad date skips the record. For the first two failures in a row, the next
                    // pass re-reads the current-record register. From the third failure on,
                    // regCurrent keeps the RegIncArh value, and a valid date resets the count.
                    nDateErr++;
                    if (nDateErr < 3) regCurrent = RegCurArh(CurData.TypeArh);
                    continue;
                }

                // A break request still keeps the record just read, because EndRead is tested only
                // at the end of the pass.
                if (pQuery.BreakRead == 1) EndRead = 1;

                // A later time is appended. An equal time is appended for the journal (type 8), so
                // several messages can share a time, and for other types it replaces the last
                // answer. An earlier time is dropped, but it still becomes eCurTime.
                if ((eTime > eCurTime) || ((eTime == eCurTime) && (pQuery.CurData.TypeArh == 8))) ArrayAns.Add(Answer);
                else if (eTime == eCurTime) ArrayAns[ArrayAns.Count - 1] = Answer;
                eCurTime = eTime;
            }
            while (EndRead == 0);

            // ReadRec receives the number of requests, not the number of stored records.
            pQuery.ReadType = 2;
            pQuery.ReadRec = nAllQuery;
            Device.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(), "Опрос " + pQuery.CurData.Name + " закончен. Всего запросов" + nAllQuery.ToString() + "; Запросов с ошибкой: " + nErrQuery.ToString());

            Device.CloseDevice();
            if (CurData.TypeArh == 8) RedrawArrayMess(ArrayAns, ref pQuery);
            else RedrawArray(ArrayAns, ref pQuery);

            return 0;
        }

        /// <summary>
        /// Always returns 0, even when the chosen read fails.
        /// </summary>
        public override int GetPrbCurrent(ref PriborQuery pQuery)
        {
            if (pQuery.CurData.ParamCode == 9)
                ReadCurrParam(pQuery);
            else
                ReadCurrTimer(pQuery);

            return 0;
        }

        /// <summary>
        /// Запрос значений мгновенных параметров от прибора и их разбор
        /// </summary>
        /// <param name="pQuery">параметры запроса</param>
        /// <returns>0 - успешно, -1 - ошибка</returns>
        private int ReadCurrParam(PriborQuery pQuery)
        {
            // Reads 120 registers from 0x2000 in one request. It then gives every grandchild query
            // of pQuery a PriborData node with one value, time-stamped when the reply arrived.
            int i, nError;
            uint cAddr;
            uint cCount;
            ProtData Answer = new ProtData(31);
            pQuery.InfoStat = "Прочитано 0 записей";

            if (Device.OpenDevice() == -1)
            {
                MessageBox.Show("Нет связи с прибором - проверьте параметры соединения.", "Сообщение", MessageBoxButtons.OK);
                return -1;
            }

            cAddr = 0x2000;
            cCount = 0x78;
            Answer = new ProtData(31);
            Answer.AddReq(new byte[] { CurAddr, 3, ProtData.Hi(cAddr), ProtData.Lo(cAddr), ProtData.Hi(cCount), ProtData.Lo(cCount) });
            i = 0;
            pQuery.ProgressPos++;
            do
            {
                nError = cProtocol.Transmit(Answer);
                if (nError != -2) i++;
                if (nError == -5) i = 10;
            }
            while ((nError != 0) && (i < 2));
            // The same time is used for every value, so all the parameters share one key in their
            // RetValue lists.
            DateTime curTime = DateTime.Now;
            pQuery.InfoStat = "Прочитано " + pQuery.ProgressPos.ToString() + " записей";
            pQuery.ProgressPos++;
            Device.CloseDevice();
            if (nError != 0) return -1;

            int n = 0;
            PriborData CData;

            CData = pQuery.CData;

            PriborQuery q1, q2;
            int j;
            // The first pass adds one node per grandchild query, in nested order. The second pass
            // walks CData.Items with n in that same order, which starts at 0, so the pairing holds
            // only when CData.Items held no earlier nodes.
            for (i = 0; i < pQuery.Items.Count; i++)
            {
                q1 = (PriborQuery)pQuery.Items[i];
                for (j = 0; j < q1.Items.Count; j++)
                {
                    q2 = (PriborQuery)q1.Items[j];
                    PriborData newCData = new PriborData();
                    newCData.CurData = q2.CurData;
                    pQuery.CData.Items.Add(newCData);
                }
            }
            for (i = 0; i < pQuery.Items.Count; i++)
            {
                q1 = (PriborQuery)pQuery.Items[i];
                for (j = 0; j < q1.Items.Count; j++)
                {
                    q2 = (PriborQuery)q1.Items[j];
                    CData = (PriborData)pQuery.CData.Items[n];
                    CData.DataType = 2;
                    CData.VarType = 4;
                    CData.ParamName = q2.CurData.Name;
                    CData.DBCode = q2.CurData.DBCode;
                    UInt32 nDataAddr;

                    // Each value is 4 bytes at 3 plus four times the parameter's index, which
                    // skips the address, function and byte-count bytes. For example, index 2 reads
                    // offset 11.
                    nDataAddr = (uint)(3 + (CData.CurData.GetIndex() * 4));

                    float f;
                    // As in the archive: "Наработк" is an integer divided by 60, "причин" an integer
                    // kept as is (fault bits). All other values are IEEE floats.
                    if (CData.ParamName.IndexOf("Наработк") >= 0)
                    {
                        // Run time is stored as a whole number divided by 60. For example, 7200
                        // becomes 120.
                        f = (float)(BitConverter.ToInt32(Answer.Response, (int)nDataAddr) / 60d);
                    }
                    else if (CData.ParamName.ToLower().IndexOf("причин") >= 0)
                        f = BitConverter.ToInt32(Answer.Response, (int)nDataAddr);
                    else
                        f = BitConverter.ToSingle(Answer.Response, (int)nDataAddr);

                    CData.CRValue.AddValue(1, 1, curTime, DateTime.Now, f, q2);
                    nDataAddr += 4;
                    n++;
                }
            }
            pQuery.ProgressPos++;

            return 0;
        }

        /// <summary>
        /// чтение значений регистров даты и времени прибора (0x62), версии ПО (0x600) и даты конфигурации (0x601)
        /// </summary>
        /// <param name="pQuery">Информация о параметре запроса</param>
        private void ReadCurrTimer(PriborQuery pQuery)
        {
            // Chooses one register by ParamCode: 49 is the device clock, 50 is a date at 0x600,
            // and 51 is a date at 0x601. Any other code does nothing. Failures return quietly
            // without adding a value.
            ProtData Answer;
            int nError;
            uint cAddr;
            uint cCount;
            int nYear;
            int nMonth;
            int nDay;
            int nHour;
            int nMinute;
            DateTime retData;
            PriborData CData;

            //Чтение времени прибора
            if (pQuery.CurData.ParamCode == 49)
            {

                Answer = new ProtData(31);
                nError = 0;
                int nError_count = 0;
                cAddr = 0x62;
                cCount = 4;
                Answer.AddReq(new byte[] { CurAddr, 3, ProtData.Hi(cAddr), ProtData.Lo(cAddr), ProtData.Hi(cCount), ProtData.Lo(cCount) });
                if (Device.OpenDevice() == -1)
                {
                    MessageBox.Show("Нет связи с прибором - проверьте параметры соединения.", "Сообщение", MessageBoxButtons.OK);
                    return;
                }
                pQuery.ProgressPos++;
                CurProject.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(),
                    "Чтение времени прибора");
                do
                {
                    nError = cProtocol.Transmit(Answer);
                    if (nError != -2) nError_count++;
                    if (nError == -5) nError_count = 10;
                }
                while ((nError != 0) && (nError_count < 2));
                pQuery.ProgressPos++;
                Device.CloseDevice();
                if (nError != 0) return;

                // The clock at 0x62 uses a little-endian 16-bit year at byte 9 and single bytes
                // for month, day, hour and minute.
                nYear = BitConverter.ToUInt16(Answer.Response, 9);
                // The remaining clock fields sit at single offsets, with byte 7 unused. For
                // example, bytes 4 to 10 of 30, 14, 15, x, 3, 0xE5, 0x07 give 15 March 2021 14:30.
                nMonth = Answer.Response[8];
                nDay = Answer.Response[6];
                nHour = Answer.Response[5];
                nMinute = Answer.Response[4];
                // A field out of range makes the DateTime constructor throw, and nothing in this
                // method catches it.
                retData = new DateTime(nYear, nMonth, nDay, nHour, nMinute, 0);

                CData = new PriborData();
                CData.CurData = pQuery.CurData;
                pQuery.CData.Items.Add(CData);
                CData.DataType = 2;
                CData.VarType = CData.CurData.VarType;
                CData.CRValue.AddValue(1, 1, DateTime.Now, DateTime.Now, retData, pQuery);
                pQuery.ProgressPos++;
            }
            // Читаем версию ПО
            else if (pQuery.CurData.ParamCode == 50)
            {

                Answer = new ProtData(31);
                nError = 0;
                int nError_count = 0;
                cAddr = 0x600;
                cCount = 2;
                Answer.AddReq(new byte[] { CurAddr, 3, ProtData.Hi(cAddr), ProtData.Lo(cAddr), ProtData.Hi(cCount), ProtData.Lo(cCount) });
                if (Device.OpenDevice() == -1)
                {
                    MessageBox.Show("Нет связи с прибором - проверьте параметры соединения.", "Сообщение", MessageBoxButtons.OK);
                    return;
                }
                CurProject.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(),
                    "Чтение версии ПО");
                do
                {
                    nError = cProtocol.Transmit(Answer);
                    if (nError != -2) nError_count++;
                    if (nError == -5) nError_count = 10;
                }
                while ((nError != 0) && (nError_count < 2));

                Device.CloseDevice();
                if (nError != 0) return;

                // Both date registers store the day at 4, the month at 5 and the year minus 2000
                // at 6. For example, 15, 3, 21 gives 15 March 2021.
                nYear = Answer.Response[6] + 2000;
                nMonth = Answer.Response[5];
                nDay = Answer.Response[4];
                retData = new DateTime(nYear, nMonth, nDay);

                CData = new PriborData();
                CData.CurData = pQuery.CurData;
                pQuery.CData.Items.Add(CData);
                CData.CRValue.AddValue(1, 1, DateTime.Now, DateTime.Now, retData, pQuery);
            }
            // Читаем дату конфигурации
            else if (pQuery.CurData.ParamCode == 51)
            {
                Answer = new ProtData(31);
                nError = 0;
                int nError_count = 0;
                cAddr = 0x601;
                cCount = 2;
                Answer.AddReq(new byte[] { CurAddr, 3, ProtData.Hi(cAddr), ProtData.Lo(cAddr), ProtData.Hi(cCount), ProtData.Lo(cCount) });
                if (Device.OpenDevice() == -1)
                {
                    MessageBox.Show("Нет связи с прибором - проверьте параметры соединения.", "Сообщение", MessageBoxButtons.OK);
                    return;
                }
                pQuery.ProgressPos++;
                CurProject.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(),
                    "Чтение даты конфигурации");
                do
                {
                    nError = cProtocol.Transmit(Answer);
                    if (nError != -2) nError_count++;
                    if (nError == -5) nError_count = 10;
                }
                while ((nError != 0) && (nError_count < 2));
                pQuery.ProgressPos++;

                Device.CloseDevice();
                if (nError != 0) return;

                nYear = Answer.Response[6] + 2000;
                nMonth = Answer.Response[5];
                nDay = Answer.Response[4];
                retData = new DateTime(nYear, nMonth, nDay);

                CData = new PriborData();
                CData.DataType = 2;
                CData.CurData = pQuery.CurData;
                CData.VarType = CData.CurData.VarType;
                pQuery.CData.Items.Add(CData);
                CData.CRValue.AddValue(1, 1, DateTime.Now, DateTime.Now, retData, pQuery);
                pQuery.ProgressPos++;
            }
        }

        /// <summary>
        /// Разбор прочитанных значений регистров архива, методом заполнения значений ранее созданного класса
        /// </summary>
        /// <param name="pList">массив прочитанных значений</param>
        /// <param name="pQuery">Информация о запросе</param>
        private void RedrawArray(ArrayList pList, ref PriborQuery pQuery)
        {
            // First adds one node per grandchild query through CData.AddData. It then takes each
            // stored answer, reads its time, and adds one value per parameter at offset 21 plus
            // four times its index.
            ProtData Val;
            int i, k, j, n;
            PriborQuery q1, q2;

            PriborData tCNode;
            float f;
            DateTime vTime = DateTime.Now;
            PriborData CData = pQuery.CData;
            for (i = 0; i < pQuery.Items.Count; i++)
            {
                q1 = (PriborQuery)pQuery.Items[i];
                for (j = 0; j < q1.Items.Count; j++)
                {
                    q2 = (PriborQuery)q1.Items[j];
                    tCNode = pQuery.CData.AddData(q2.CurData, 2, q2.CurData.DBCode, 4);
                    tCNode.ParamName = q2.CurData.Name;
                }
            }
            for (n = 0; n < pList.Count; n++)
            {
                k = 0x15; //21
                Val = (ProtData)pList[n];
                try
                {
                    // Type 2 keeps the hour but drops the minute. Types 3, 4, 5 and 7 keep only
                    // the date. Any other type leaves vTime at its value from the previous record,
                    // or at the current time for the first one.
                    if (pQuery.CurData.TypeArh == 3) vTime = new DateTime(Val.Response[20] + 2000, Val.Response[19], Val.Response[18]);
                    else if (pQuery.CurData.TypeArh == 2) vTime = new DateTime(Val.Response[20] + 2000, Val.Response[19], Val.Response[18], Val.Response[17], 0, 0);
                    else if (pQuery.CurData.TypeArh == 4) vTime = new DateTime(Val.Response[20] + 2000, Val.Response[19], Val.Response[18]);
                    else if (pQuery.CurData.TypeArh == 5) vTime = new DateTime(Val.Response[20] + 2000, Val.Response[19], Val.Response[18]);
                    else if (pQuery.CurData.TypeArh == 7) vTime = new DateTime(Val.Response[20] + 2000, Val.Response[19], Val.Response[18]);
                }
                catch
                {
                    // A record with an invalid date is skipped for every parameter.
                    continue;
                }
                int index = 0;
                for (i = 0; i < pQuery.Items.Count; i++)
                {
                    q1 = (PriborQuery)pQuery.Items[i];
                    for (j = 0; j < q1.Items.Count; j++)
                    {
                        q2 = (PriborQuery)q1.Items[j];
                        // index walks CData.Items in the order the nodes were added above. The
                        // pairing relies on those nodes being the only ones in the list.
                        tCNode = (PriborData)CData.Items[index];
                        // Same layout as ReadCurrParam but shifted. For example, index 0 reads
                        // offset 21 and index 3 reads offset 33.
                        k = 0x15 + (tCNode.CurData.GetIndex() * 4);
                        if (tCNode.ParamName.IndexOf("Наработк") >= 0)
                        {
                            f = (float)(BitConverter.ToInt32(Val.Response, k) / 60d);
                        }
                        else if (tCNode.ParamName.ToLower().IndexOf("причин") >= 0)
                        {
                            f = BitConverter.ToInt32(Val.Response, k);
                        }
                        else
                            f = BitConverter.ToSingle(Val.Response, k);
                        // Through RetValue.AddValue, a second record with the same time keeps the
                        // first value, unless the first stored value is zero.
                        tCNode.CRValue.AddValue(1, 1, vTime, DateTime.Now, f, q2);

                        q2.ReadStatus = 1;

                        k += 4;
                        index++;
                    }
                }
            }
        }

        /// <summary>
        /// Разбор сообщений в журнале
        /// </summary>
        /// <param name="pList">массив прочитанных значений</param>
        /// <param name="pQuery">Информация о запросе</param>
        private void RedrawArrayMess(ArrayList pList, ref PriborQuery pQuery)
        {
            // Puts all journal records into a single node with VarType 8. Each record gets a time
            // with minutes and up to 200 bytes of text starting at offset 21.
            ProtData Val;
            int i;
            PriborData tCNode;
            DateTime vTime;

            tCNode = new PriborData();
            tCNode.CurData = pQuery.CurData;
            tCNode.DBCode = pQuery.CurData.DBCode;
            tCNode.DataType = 2;
            tCNode.ParamName = pQuery.CurData.Name;
            tCNode.VarType = 8;
            tCNode.CRValue.VarType = 8;
            pQuery.CData.Items.Add(tCNode);

            for (i = 0; i < pList.Count; i++)
            {
                Val = (ProtData)pList[i];
                try
                {
                    vTime = new DateTime(Val.Response[20] + 2000, Val.Response[19], Val.Response[18], Val.Response[17], Val.Response[16], 0);
                }
                catch
                {
                    continue;
                }
                {
                    string s = "";
                    string s1 = "";
                    // Code page 1251 is used to decode the message bytes.
                    s = System.Text.Encoding.GetEncoding(1251).GetString(Val.Response, 21, 200);
                    char[] ss = s.ToCharArray();
                    char oldc = '0';
                    // Stops at the first NUL and drops characters with codes up to 10. It keeps
                    // only one space of a run of spaces and adds two spaces after each ';'. For
                    // example, "A  B;C" becomes "A B;  C".
                    for (int j = 0; j < ss.Length; j++)
                    {
                        if (ss[j] == 0) break;
                        if (((ss[j] > 10) && ((oldc != ' ') || (ss[j] != ' '))))
                        {
                            s1 = s1 + ss[j];
                        }
                        if (ss[j] == ';') s1 = s1 + "  ";
                        oldc = ss[j];
                    }
                    // With AddCurTime at 1, RetValue.AddValue joins a second message with the same
                    // time to the first one using "; ", when the node's VarType is VT_BSTR. The
                    // flag is set back to 0 right after the call.
                    tCNode.CRValue.AddCurTime = 1;
                    tCNode.CRValue.AddValue(1, 1, vTime, DateTime.Now, s1, pQuery);
                    tCNode.CRValue.AddCurTime = 0;
                }
            }
        }

        override public int CheckExProtocol(ProtocolType pNProt)
        {
            // Returns 1 for ModBus and 0 for any other protocol.
            if (pNProt == ProtocolType.ModBus) return 1;
            else return 0;
        }

        /// <summary>
        /// Estimates the progress-bar length from the date range: hours for type 2, days for types
        /// 3, 7 and 8, and days divided by 30 for types 4 and 5. Type 0 gives 3 and any other type
        /// gives 5. For example, a 95-day range gives 95 for type 3 and 3 for type 4, and a 20-day
        /// range gives 0 for type 5.
        /// </summary>
        override public int GetProgressMax(PriborQuery pQuery)
        {
            System.TimeSpan dT;
            int k;
            k = 5;
            dT = pQuery.dtEnd - pQuery.dtBeg;
            if (pQuery.CurData.TypeArh == 2) k = (int)dT.TotalHours;
            else if (pQuery.CurData.TypeArh == 3) k = (int)dT.TotalDays;
            else if (pQuery.CurData.TypeArh == 4) k = (int)dT.TotalDays / 30;
            else if (pQuery.CurData.TypeArh == 5) k = (int)dT.TotalDays / 30;
            else if (pQuery.CurData.TypeArh == 7) k = (int)dT.TotalDays;
            else if (pQuery.CurData.TypeArh == 8) k = (int)dT.TotalDays;
            else if (pQuery.CurData.TypeArh == 0) k = 3;

            return k;
        }
    }
}
