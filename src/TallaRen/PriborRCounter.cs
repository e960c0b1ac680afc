/*
 * Drives a counter device through the inherited Device connection and the cProtocol framer. It
 * builds the device's configuration tree, reads its serial number, current counter values, hourly
 * and daily archives and its clock, and sets that clock. Each operation opens the device, sends
 * byte requests through cProtocol.Transmit inside a short retry loop, closes the device, and
 * decodes fixed offsets of pd.Response into PriborData values attached to the PriborQuery.
 * ReadConfig runs ReadSerial and then ReadSysParam before it builds nodes, because ReadSysParam
 * fills the shared MParam list that AddSysParam copies into each archive node. Device times are
 * packed as the hour in bits 11..15 and two-second steps in bits 0..10, plus a day count from a
 * fixed epoch.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using WelviDex.TreeLogic;

namespace WelviDex.TallaRen
{
    /// <summary>
    /// Overrides PriborClass's configuration, serial, archive, current-value, progress,
    /// protocol-check and clock methods. It works through Device, cProtocol, CurAddr, CurProject,
    /// MParam, SerialNum and fSetProgr, none of which are declared in this class.
    /// </summary>
    public class PriborRCounter : PriborClass
    {
        #region Массивы параметров

        /// <summary>
        /// Both this array and ElfCodeParam are 6 by 10, so their first dimension has the same size
        /// as the six entries ParamCount gets in ReadConfig.
        /// </summary>
        private string[,] ElfParam = new string[6, 10];
        private int[,] ElfCodeParam = new int[6, 10];
        /// <summary>
        /// Null until ReadConfig runs. Each ReadConfig call replaces it with a new array of six
        /// zeros.
        /// </summary>
        int[] ParamCount;
        /// <summary>
        /// Four archive display names, indexed 0..3 in the order instant, hourly, daily, monthly.
        /// </summary>
        string[] mArhiv = { "Мгновенные значения", "Почасовой архив", "Посуточный архив", "Помесячный архив" };
        /// <summary>
        /// Starts at 0.
        /// </summary>
        int mArhType = 0;

        #endregion

        #region Подпрограммы для работы с портом

        /// <summary>
        /// Gives the inherited MParam an empty list before any read. ReadSysParam appends to it and
        /// AddSysParam reads from it.
        /// </summary>
        public PriborRCounter()
            : base()
        {
            MParam = new ArrayList();
        }

        /// <summary>
        /// Builds the device's tree node in pNodePrb and returns 0, or -1 if the connection, the
        /// serial read or the system-parameter read fails. It reports progress 3, 10 and 100
        /// itself, and ReadSerial and ReadSysParam each report 15 in between. The device is closed
        /// on every return path after a successful open.
        /// </summary>
        public override int ReadConfig(out TreeData pNodePrb)
        {
            //----------------------------------------- Подготовка------------
            pNodePrb = new TreeData(CurProject, TreeNodeType.TechType.Counter, FolderImages.USPD);
            pNodePrb.Name = "Радио-Модуль";
            pNodePrb.NodeType = TreeNodeType.DeviceType;
            pNodePrb.TechType = (int)TreeNodeTechType.CounterType;
            pNodePrb.DataCode = -1;
            // The node takes the current connection parameters, and its PriborAddr is then set to
            // this device's address.
            pNodePrb.Connection = Device.cConnParam;
            pNodePrb.Connection.PriborAddr = CurAddr;

            TreeData tempNode,tempItemNode;
            // A fresh, empty query is handed to the device before it is opened.
            PriborQuery pQuery = new PriborQuery();
            Device.cQuery = pQuery;

            //-------------------- Подключение----------------
            if (Device.OpenDevice() == -1)
            {
                MessageBox.Show("Нет связи с прибором - проверьте параметры соединения.", "Сообщение", MessageBoxButtons.OK);
                // No serial read is tried when the open fails, and no close is needed because
                // nothing was opened.
                return -1;
            }
            Device.bProc = 0;

            // fSetProgr is optional, so each progress report is guarded against a null delegate.
            if (fSetProgr != null) fSetProgr(3);
            //----------------Чтение Серийного номера----------- 
            if (ReadSerial(out SerialNum)<0)
            {
                // The close comes before the -1 return so that a failed serial read does not leave
                // the port open.
                Device.CloseDevice();
                return -1;
            }

            if (fSetProgr != null) fSetProgr(10);
            //--------------- Структура параметров--------------
            ParamCount = new int[6];

            // The log entry is written before the request so that it appears even when
            // ReadSysParam fails.
            CurProject.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(), "Чтение параметров");
            // This must run before the archive nodes are built, because AddSysParam copies MParam
            // into each node.
            if (ReadSysParam() != 0)
            {
                // No nodes are built when the parameter read fails. MParam keeps whatever entries
                // were added before the failure.
                Device.CloseDevice();
                return -1;
            }

            //-------------------Формирование структуры настроек--------------
            pNodePrb.Name = pNodePrb.Name + " (" + SerialNum + ")";

            // Each archive node gets a ParamCode (9 here, 26 hourly, 27 daily) and a copy of every
            // MParam entry. The instant node is added first, so it is the first child of pNodePrb.
            tempNode = pNodePrb.AddNewItem("Мгновенные значения");
            tempNode.NodeType = TreeNodeType.ArhNodeType;
            tempNode.PrbNodeType = (int)TreeNodePrbNodeType.PrbCurrentType;
            tempNode.TechType = (int)TreeNodeTechType.CounterType;
            tempNode.ParamCode = 9;
            AddSysParam(tempNode);

            tempNode = pNodePrb.AddNewItem("Почасовой архив");
            tempNode.NodeType = TreeNodeType.ArhNodeType;
            tempNode.PrbNodeType = (int)TreeNodePrbNodeType.PrbCurrentType;
            // Only the hourly node sets Type, here to 5.
            tempNode.Type = 5;
            tempNode.TechType = (int)TreeNodeTechType.CounterType;
            tempNode.ParamCode = 26;
            AddSysParam(tempNode);

            tempNode = pNodePrb.AddNewItem("Посуточный архив");
            tempNode.NodeType = TreeNodeType.ArhNodeType;
            tempNode.PrbNodeType = (int)TreeNodePrbNodeType.PrbCurrentType;
            tempNode.TechType = (int)TreeNodeTechType.CounterType;
            tempNode.ParamCode = 27;
            AddSysParam(tempNode);

            // The timer node gets no MParam copies. Its only child is a DateTime item with
            // ParamCode 49.
            tempNode = pNodePrb.AddNewItem("Таймер");
            tempNode.NodeType = TreeNodeType.ArhNodeType;
            tempNode.PrbNodeType = (int)TreeNodePrbNodeType.PrbCurrentType;
            tempNode.TechType = (int)TreeNodeTechType.CounterType;
            tempNode.ParamCode = 31;
            tempItemNode = tempNode.AddNewItemType("Время", (int)TreeNodeTechType.DateTimeType);
            tempItemNode.NodeType = TreeNodeType.ArhNodeType;
            tempItemNode.PrbNodeType = (int)TreeNodePrbNodeType.PrbCurrentType;
            tempItemNode.ParamCode = 49;
            tempItemNode.VarType = (int)PriborStaticValue.enTypeDataParam.DateTime;

            // Progress is set to 100 before the close. The method then returns 0 with the tree
            // fully built.
            if (fSetProgr != null) fSetProgr(100);
            Device.CloseDevice();
            return 0;

        }

        /// <summary>
        /// Returns 0 in every case.
        /// </summary>
        private int GetMonthType()
        {
            return 0;
        }

        /// <summary>
        /// Sends the same six-byte request as ReadSerial and takes two things from the reply:
        /// SerialNum, decoded as in ReadSerial, and one Boolean "InputN" parameter for each set bit
        /// among the low four bits of Response[13]. It returns 0 on success and -1 if the exchange
        /// fails. MParam is only appended to here, so each call adds entries after any already
        /// held.
        /// </summary>
        private int ReadSysParam()
        {

            ProtData pd = new ProtData((int)PriborData.DeviceCode.Counter);
            TreeData tempData;
            TreeData tempNode = null;
            int ErrorCount = 0;
            int ErrCode = 0;
            uint m_Time = 0;
            uint m_Date = 0x7;
            byte[] Data = { CurAddr, 3, 1, 1, 0, 6 };

            pd.AddReq(Data);
            // Results of -2 do not count as attempts, so a run of -2 results keeps the loop going.
            // Any other failure counts once, and -5 ends the loop at once by setting the count to
            // 10. At most two counted attempts are made.
            do
            {
                ErrCode = cProtocol.Transmit(pd);
                if (ErrCode != -2) ErrorCount++;
                if (ErrCode == -5) ErrorCount = 10;
            }
            while (ErrCode != 0 && ErrorCount < 2);
            // A failure returns before any reply byte is read, so neither SerialNum nor MParam
            // changes.
            if (ErrCode != 0) return -1;

            if (fSetProgr != null) fSetProgr(15);


            // The serial number is taken from reply bytes 5..8, the same offsets ReadSerial uses
            // for the same request.
            Byte SerialByte1 = pd.Response[5];
            Byte SerialByte2 = pd.Response[6];
            Byte SerialByte3 = pd.Response[7];
            Byte SerialByte4 = pd.Response[8];
            // Each byte is split into its high and low nibble, and each nibble is written as a
            // decimal number in the byte order 2, 1, 4, 3. The unary plus turns the low nibble
            // into an int that is concatenated as text. Example: bytes 12 34 56 78 (hex) give
            // "34127856". A nibble above 9 gives two digits, so 0xA1 gives "101".
            SerialNum = (((SerialByte2 & 0xF0) >> 4).ToString()).Trim() + +(SerialByte2 & 0x0F) +
                     (((SerialByte1 & 0xF0) >> 4).ToString()).Trim() + +(SerialByte1 & 0x0F) +
                     (((SerialByte4 & 0xF0) >> 4).ToString()).Trim() + +(SerialByte4 & 0x0F) +
                     (((SerialByte3 & 0xF0) >> 4).ToString()).Trim() + +(SerialByte3 & 0x0F);

            //--------------- Конфигурация прибора
            byte PrbConfig = pd.Response[13];
            // Only bits 0..3 are checked. Bit i set adds "Input(i+1)". Example: PrbConfig 0x05
            // adds Input1 and Input3, in that order, and the higher four bits are ignored.
            for (int i = 0; i < 4; i++)
            {
                int bitMask = 0x1 << i;
                if (((PrbConfig & bitMask) >> i) == 1)
                {
                    tempData = new TreeData(CurProject, TreeNodeType.TechType.Data, FolderImages.USPD);
                    tempData.Name = "Input" + (i + 1).ToString();
                    tempData.ParamCode = 1;
                    tempData.NodeType = (int)TreeNodeType.ArhTechType;
                    tempData.TechType = (int)TreeNodeTechType.ParamType;
                    tempData.VarType = (int)PriborStaticValue.enTypeDataParam.Boolean;
                    // All added entries share ParamCode 1 and differ only by name.
                    MParam.Add(tempData);
                }
            }

            return 0;
        }



        /// <summary>
        /// Uses the second request layout, with 255 as the second byte and 132 as the third. The
        /// serial number and input configuration sit one byte later in the reply than in
        /// ReadSysParam. The method then sends requests with third bytes 130, 133 and 130 on the
        /// same ProtData, resetting it with Init before each one.
        /// </summary>
        private int ReadSysParamRR()
        {

            ProtData pd = new ProtData((int)PriborData.DeviceCode.Counter);
            TreeData tempData;
            TreeData tempNode = null;
            int ErrorCount = 0;
            int ErrCode = 0;
            uint m_Time = 0;
            uint m_Date = 0x7;
            // Same third byte, 132, as ReadSerialRR, so the serial number is decoded from the same
            // offsets 6..9.
            byte[] Data = { CurAddr, 255, 132 };

            pd.AddReq(Data);
            do
            {
                ErrCode = cProtocol.Transmit(pd);
                if (ErrCode != -2) ErrorCount++;
                if (ErrCode == -5) ErrorCount = 10;
            }
            while (ErrCode != 0 && ErrorCount < 2);
            if (ErrCode != 0) return -1;

            if (fSetProgr != null) fSetProgr(15);


            // The serial bytes are at 6..9 and the configuration byte is at 14, each one past the
            // offsets ReadSysParam uses for its reply. The decoding is the same.
            Byte SerialByte1 = pd.Response[6];
            Byte SerialByte2 = pd.Response[7];
            Byte SerialByte3 = pd.Response[8];
            Byte SerialByte4 = pd.Response[9];
            SerialNum = (((SerialByte2 & 0xF0) >> 4).ToString()).Trim() + +(SerialByte2 & 0x0F) +
                     (((SerialByte1 & 0xF0) >> 4).ToString()).Trim() + +(SerialByte1 & 0x0F) +
                     (((SerialByte4 & 0xF0) >> 4).ToString()).Trim() + +(SerialByte4 & 0x0F) +
                     (((SerialByte3 & 0xF0) >> 4).ToString()).Trim() + +(SerialByte3 & 0x0F);

            //--------------- Конфигурация прибора
            byte PrbConfig = pd.Response[14];
            // The same bit test as in ReadSysParam, applied to Response[14].
            for (int i = 0; i < 4; i++)
            {
                int bitMask = 0x1 << i;
                if (((PrbConfig & bitMask) >> i) == 1)
                {
                    tempData = new TreeData(CurProject, TreeNodeType.TechType.Data, FolderImages.USPD);
                    tempData.Name = "Input" + (i + 1).ToString();
                    tempData.ParamCode = 1;
                    tempData.NodeType = (int)TreeNodeType.ArhTechType;
                    tempData.TechType = (int)TreeNodeTechType.ParamType;
                    tempData.VarType = (int)PriborStaticValue.enTypeDataParam.Boolean;
                    MParam.Add(tempData);
                }
            }


            // Init clears the previous request and reply so that the same ProtData can carry the
            // next request.
            pd.Init();
            byte[] Data2 = { CurAddr, 255, 130 };
            pd.AddReq(Data2);

            cProtocol.AddHeader = "Запрос аппаратной конфигурации";
            do
            {
                ErrCode = cProtocol.Transmit(pd);
                if (ErrCode != -2) ErrorCount++;
                if (ErrCode == -5) ErrorCount = 10;
            }
            while (ErrCode != 0 && ErrorCount < 2);
            if (fSetProgr != null) fSetProgr(15);
            if (ErrCode != 0) return -1;

            pd.Init();
            byte[] Data3 = { CurAddr, 255, 133 };
            pd.AddReq(Data3);

            cProtocol.AddHeader = "Запрос программной конфигурации";
            do
            {
                ErrCode = cProtocol.Transmit(pd);
                if (ErrCode != -2) ErrorCount++;
                if (ErrCode == -5) ErrorCount = 10;
            }
            while (ErrCode != 0 && ErrorCount < 2);
            if (ErrCode != 0) return -1;

            if (fSetProgr != null) fSetProgr(15);
            byte Result = pd.Response[1];

            pd.Init();
            byte[] Data4 = { CurAddr, 255, 130 };
            pd.AddReq(Data4);

            cProtocol.AddHeader = "Запрос текущего состояния";
            do
            {
                ErrCode = cProtocol.Transmit(pd);
                if (ErrCode != -2) ErrorCount++;
                if (ErrCode == -5) ErrorCount = 10;
            }
            while (ErrCode != 0 && ErrorCount < 2);
            if (fSetProgr != null) fSetProgr(15);

            // The date and time words are little-endian pairs at 7..8 and 5..6, split into hour
            // and two-second steps as in ReadCurrTimer.
            UInt32 PrbDate = ((uint)pd.Response[8] << 8) + pd.Response[7];
            UInt32 PrbTime = ((uint)pd.Response[6] << 8) + pd.Response[5];
            uint PrbHour = (PrbTime & 0xF800) >> 11;
            uint PrbSec = PrbTime & 0x07FF;

            // Returns 0 once the third exchange has succeeded.
            return 0;

        }

        /// <summary>
        /// Очистка строки SL от управляющих символов
        /// </summary>
        /// <param name="psl"></param>
        /// <returns></returns>
        private string SlConvert(string psl)
        {
            string res = "";
            // Walks every character. '/', '\\' and '^' become the suffixes "_под", "_обр" and
            // "_лим", NUL characters are dropped, and all other characters are lower-cased except
            // the one at index 0. Example: "AB/C" gives "Ab_подc". An empty string returns "", and
            // a null string throws on Length.
            for (int i = 0, imax = psl.Length; i < imax; i++)
            {
                if (psl[i] == '/')
                    res = res + "_под";
                else if (psl[i] == '\\')
                    res = res + "_обр";
                else if (psl[i] == '^')
                    res = res + "_лим";
                else if (psl[i] == 0)
                { }
                else
                {
                    // Первая буква без изменений, остальные - малые
                    if (i > 0)
                        res = res + char.ToLower(psl[i]);
                    else
                        res = res + psl[i];
                }
            }
            return res;
        }



        /// <summary>
        /// Добавление параметров текущих значений
        /// </summary>
        public void AddSysParam(TreeData pData)
        {
            // Adds a copy of every MParam entry under pData, in list order, through
            // AddNewItemCopy. When MParam is empty, pData gets no children.
            for (int i = 0; i < MParam.Count; i++)
            {
                TreeData chTD = (TreeData)MParam[i];
                TreeData tempNode = pData.AddNewItemCopy(chTD);
                // Each copy takes the parent's TypeArh. The archive-reading methods branch on this
                // value.
                tempNode.TypeArh = pData.TypeArh;
            }
        }

        /// <summary>
        /// Returns null for any code.
        /// </summary>
        private TreeData ReadParam(byte ParamCode)
        {
            return null;
        }

        private void SetParam()
        {
        }

        /// <summary>
        /// Reads and decodes the serial number without opening or closing the device, so the caller
        /// must already hold an open connection, as ReadConfig does. It returns 0 with Serial
        /// filled, or -1 with Serial empty.
        /// </summary>
        public override int ReadSerial(out string Serial)
        {
            ProtData pd = new ProtData((int)PriborData.DeviceCode.Counter);
            int ErrCode = 0;
            int ErrorCount = 0;
            uint m_Time = 0x342;
            uint m_Date = 0x15;//21

            Device.bProc = 0;

            #region Серийный номер
            byte[] Data = { CurAddr, 3, 1, 1, 0, 6 };
            pd.AddReq(Data);

            // The header is set again before every attempt, so each retry carries the same label.
            do
            {
                cProtocol.AddHeader = "Чтение серийного номера.";
                ErrCode = cProtocol.Transmit(pd);
                if (ErrCode != -2) ErrorCount++;
                if (ErrCode == -5) ErrorCount = 10;
            }
            while (ErrCode != 0 && ErrorCount < 2);

            if (fSetProgr != null) fSetProgr(15);

            // Serial is assigned before the error check so that the out parameter is set on the -1
            // path as well.
            Serial = "";
            if (ErrCode != 0) return -1;

            // Reply bytes 5..8 are decoded with the nibble order shown in ReadSysParam.
            byte SerialByte1 = pd.Response[5];
            byte SerialByte2 = pd.Response[6];
            byte SerialByte3 = pd.Response[7];
            byte SerialByte4 = pd.Response[8];

            {
                Serial = (((SerialByte2 & 0xF0) >> 4).ToString()).Trim() + +(SerialByte2 & 0x0F) +
                         (((SerialByte1 & 0xF0) >> 4).ToString()).Trim() + +(SerialByte1 & 0x0F) +
                         (((SerialByte4 & 0xF0) >> 4).ToString()).Trim() + +(SerialByte4 & 0x0F) +
                         (((SerialByte3 & 0xF0) >> 4).ToString()).Trim() + +(SerialByte3 & 0x0F);

            }
            #endregion

            return 0;
        }

        /// <summary>
        /// The same work as ReadSerial, but with the 255/132 request. The serial bytes are read
        /// from offsets 6..9.
        /// </summary>
        public int ReadSerialRR(out string Serial)
        {
            ProtData pd = new ProtData((int)PriborData.DeviceCode.Counter);
            int ErrCode = 0;
            int ErrorCount = 0;
            uint m_Time = 0x342;
            uint m_Date = 0x15;//21

            Device.bProc = 0;

            #region Серийный номер
            // The same request ReadSysParamRR sends first.
            byte[] Data = { CurAddr, 255, 132 };
            pd.AddReq(Data);

            do
            {
                cProtocol.AddHeader = "Чтение серийного номера.";
                ErrCode = cProtocol.Transmit(pd);
                if (ErrCode != -2) ErrorCount++;
                if (ErrCode == -5) ErrorCount = 10;
            }
            while (ErrCode != 0 && ErrorCount < 2);

            if (fSetProgr != null) fSetProgr(15);

            Serial = "";
            if (ErrCode != 0) return -1;

            // One byte later than in ReadSerial, matching this reply's layout.
            byte SerialByte1 = pd.Response[6];
            byte SerialByte2 = pd.Response[7];
            byte SerialByte3 = pd.Response[8];
            byte SerialByte4 = pd.Response[9];

            {
                Serial = (((SerialByte2 & 0xF0) >> 4).ToString()).Trim() + +(SerialByte2 & 0x0F) +
                         (((SerialByte1 & 0xF0) >> 4).ToString()).Trim() + +(SerialByte1 & 0x0F) +
                         (((SerialByte4 & 0xF0) >> 4).ToString()).Trim() + +(SerialByte4 & 0x0F) +
                         (((SerialByte3 & 0xF0) >> 4).ToString()).Trim() + +(SerialByte3 & 0x0F);

            }
            #endregion
            return 0;
        }
        /// <summary>
        /// Maps archive types 2, 3, 4, 5, 7 and 8 to 0, 16, 32, 48, 64 and 80, which are steps of
        /// 16 in that order. Any other type gives 0xFFFF.
        /// </summary>
        private uint RegCurArh(int ArhType)
        {
            if (ArhType == 2)
                return 0;
            if (ArhType == 3)
                return 16;
            if (ArhType == 4)
                return 32;
            if (ArhType == 5)
                return 48;
            if (ArhType == 7)
                return 64;
            if (ArhType == 8)
                return 80;
            return 0xFFFF;
        }

        /// <summary>
        /// Возвращает сдвиг в архиве
        /// </summary>
        /// <param name="ArhType"></param>
        /// <returns></returns>
        private uint RegIncArh(int ArhType)
        {
            // Each result is 5 more than RegCurArh gives for the same type, for example 2 gives 5
            // and 8 gives 85. Unknown types give 0xFFFF.
            if (ArhType == 2)
                return 5;
            if (ArhType == 3)
                return 21;
            if (ArhType == 4)
                return 37;
            if (ArhType == 5)
                return 53;
            if (ArhType == 7)
                return 69;
            if (ArhType == 8)
                return 85;
            return 0xFFFF;
        }


        /// <summary>
        /// Reads the hourly (TypeArh 2) or daily (TypeArh 3) archive of pQuery.CurData. First a
        /// status request sets the record count and time, then one request per slot is sent and
        /// every reply is stored in ReadData, and after the device is closed each reply is dated
        /// and decoded into pQuery.CData. It returns -1 only when the open or the status request
        /// fails. A failure during the slot loop keeps the records read so far and still returns 0.
        /// </summary>
        public override int GetPrbArhive(ref PriborQuery pQuery)
        {
            ArrayList ReadData = new ArrayList();
            int wRes, ErrorCount;
            int CountStGr = 0;
            ProtData pd = new ProtData((int)PriborData.DeviceCode.Counter);

            pQuery.InfoStat = "Прочитано 0 записей";
            // Device.CLog is used here, while ReadConfig logs through CurProject.CLog.
            Device.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(), "Чтение архива: " + pQuery.CurData.Name);

            if (Device.OpenDevice() == -1) // не отвечает по порту
            {
                MessageBox.Show("Нет связи с прибором - проверьте параметры соединения.", "Сообщение", MessageBoxButtons.OK);
                return -1;
            }

            /// -------------------------------------Чтение архива---------------------------->

            /// Получение указателя на последнее прочитанное значение
            /// Завершение при atEarhiveEnd или atReadError

            byte[] Data = { CurAddr, 3, 1, 2, 0, 0x0e};

            // Status request. Its reply gives the daily record count at index 9 and the packed day
            // and time at indexes 13..16.
            pd.AddReq(Data);
            ErrorCount = 0;
            // Unlike ReadSysParam, every failure counts here, -2 included, so at most two attempts
            // are made. A -5 stops after the first attempt.
            do
            {
                wRes = cProtocol.Transmit(pd);
                ErrorCount++;
                if (wRes == -5) ErrorCount = 10;
            }
            while ((wRes != 0) && (ErrorCount < 2));

            if (wRes != 0)
            {
                Device.CloseDevice();
                return -1;
            }

            /// Просмотр архива в обратном порядке --------------------->
            int TCount = pd.Response[9];
            // TDate is the slot index sent with each request. It starts at 0 and stays 0 for
            // archive types other than 2 and 3.
            int TDate = 0;
            // Little-endian words: days at 15..16 and packed time at 13..14.
            UInt32 RegData = ((uint)pd.Response[16] << 8) + pd.Response[15];
            UInt32 TimeData = ((uint)pd.Response[14] << 8) + pd.Response[13];
            uint DataHour = (TimeData & 0xF800) >> 11;
            uint DataSec = TimeData & 0x07FF;
            // For the hourly archive (TypeArh 2), the loop reads 24 slots counting up from 0.
            // dtBeg is pulled forward to the time in bytes 13..16 of the status reply (not the
            // device clock, which ReadCurrTimer reads with its own request), so only records
            // after it pass the range filter below.
            if (pQuery.CurData.TypeArh == 2)
            {
                int Kol = 24;
                TCount = 24;
                TDate = 0;
                DateTime CurrArhTime = new DateTime(2012, 1, 1);
                // Example: RegData 10 and TimeData 0x5000 give hour (0x5000 & 0xF800) >> 11 = 10
                // and a zero seconds field, so CurrArhTime is the epoch plus 10 days and 10 hours.
                CurrArhTime = CurrArhTime.AddDays(RegData);
                CurrArhTime = CurrArhTime.AddHours(DataHour);
                CurrArhTime = CurrArhTime.AddSeconds(DataSec * 2);

                if (pQuery.dtBeg < CurrArhTime)
                    pQuery.dtBeg = CurrArhTime;
            }

            else if (pQuery.CurData.TypeArh == 3)
            {
                // For the daily archive the loop starts at the reported record count and counts
                // down. Example: a count of 3 sends slots 3, 2 and 1.
                TCount = pd.Response[9];
                TDate = TCount;
            }

            do
            {

                // SDvig is 1 for hourly, 0 for daily, and negative for any higher TypeArh.
                int SDvig = 1 - (pQuery.CurData.TypeArh - 2);

                // Hourly requests set bit 7, so TDate 5 gives 5 | 128 = 133. Daily requests send
                // TDate unchanged. With TypeArh 4, SDvig is -1, so TSD is -128, and the byte cast
                // below sends 128. The else branch further down then stops the loop after that
                // single request.
                int TSD = TDate | (SDvig << 7);
                // TSD can be 0 only on the first daily pass, when the status reply reported zero
                // records. Later passes cannot reach 0, because the loop ends as soon as TDate
                // drops to 0. The break leaves ReadData empty.
                if (pQuery.CurData.TypeArh == 3)
                    if (TSD == 0)
                    {
                        CountStGr = 2;
                        break;
                    }


                // A new ProtData is made for each slot because the object is stored in ReadData.
                // Reusing one object with Init would make every stored entry hold the last reply.
                pd = new ProtData((int)PriborData.DeviceCode.Counter);

                int Kol = pQuery.CurData.Items.Count;
                // Kol is the number of children of the archive node, so the device is asked for
                // one value per child parameter.
                byte[] Data1 = { CurAddr, (byte)PriborData.DeviceCode.Counter, 2, (byte)TSD, 0, 131, (byte)Kol };
                pd.AddReq(Data1);

                ErrorCount = 0;
                do
                {
                    wRes = cProtocol.Transmit(pd);
                    ErrorCount++;
                    if (wRes == -5) ErrorCount = 10;
                }
                while ((wRes != 0) && (ErrorCount < 2));

                // The result code is logged for every slot, including failed ones.
                Device.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(), "Результат запроса: " + wRes);
                if (wRes != 0)
                {
                    // A failed slot ends the loop. Its ProtData is not added, so ReadData keeps
                    // only successful replies.
                    CountStGr = 1;
                    break;
                }

                // Hourly reading stops once TDate reaches 24, which gives slots 0..23, that is 24
                // requests. Daily reading counts down from TCount to 1.
                if (pQuery.CurData.TypeArh == 2)
                {
                    TDate = TDate + 1;
                    if (TDate == 24)
                        CountStGr = 1;
                }

                else
                {
                    // Example: starting at 3, passes send 3, 2 and 1, and the third pass sets
                    // TDate to 0 and stops. Types other than 2 and 3 start at 0, drop to -1 and
                    // stop after one request.
                    TDate = TDate - 1;
                    if (TDate <= 0)
                        CountStGr = 1;
                }

                ReadData.Add(pd);
            }
            while (CountStGr == 0);
            // The device is closed before decoding, because decoding only reads the stored
            // replies.
            Device.CloseDevice();
            // When no slot reply was read, no PriborData entries are created and the method still
            // returns 0.
            if (ReadData.Count > 0)
            {
                for (int j = 0; j < pQuery.Items.Count; j++)
                {
                    PriborQuery tq = (PriborQuery)pQuery.Items[j];
                    tq.ReadStatus = 1;

                    // One PriborData is created for each child query, in pQuery.Items order. The
                    // decode loop below writes into them by the same index.
                    PriborData pr = pQuery.CData.AddData(tq.CurData, (int)PriborData.DataTypes.PriborCurrent, tq.CurData.DBCode, (int)PropertyType.ArhType);
                    pr.ParamName = tq.CurData.Name;

                }
                // TDate is reused as a countdown of days-ago for dating daily records. With TCount
                // 3, records 0, 1 and 2 are dated today minus 2, minus 1 and minus 0 days.
                TDate = TCount - 1;
                for (int i = 0; i < ReadData.Count; i++)
                {
                    pd = (ProtData)ReadData[i];
                    // Values start at reply index 6. Each child takes four bytes, so index 6 + 4*j
                    // belongs to child j.
                    int ic = 6;

                    DateTime DT;
                    if (pQuery.CurData.TypeArh == 3)
                    {
                        DT = DateTime.Today;
                        DT = DT.AddDays(-TDate);
                    }
                    else
                    {
                        // Hourly slot i is dated i o'clock today when i is not past the current
                        // hour, otherwise i o'clock yesterday. At 10:20, slot 5 gives 05:00 today
                        // and slot 15 gives 15:00 yesterday.
                        DT = DateTime.Today;
                        if (i <= DateTime.Now.Hour)
                            DT = DT.AddHours(i);
                        else DT = DT.AddHours(-(24 - i));
                    }
                    // Both bounds are exclusive, so a record stamped exactly dtBeg or dtEnd is
                    // skipped. For hourly reads, dtBeg may already have been raised from the
                    // status reply.
                    if ((DT > pQuery.dtBeg) && (DT < pQuery.dtEnd))
                    {

                        for (int j = 0; j < pQuery.Items.Count; j++)
                        {
                            PriborQuery tq = (PriborQuery)pQuery.Items[j];

                            int NV1 = pd.Response[ic];
                            int NV2 = pd.Response[ic + 1] << 8;
                            int NV3 = pd.Response[ic + 2] << 16;
                            int NV4 = pd.Response[ic + 3] << 24;
                            // Four bytes are combined least significant first. Bytes 10 27 00 00
                            // (hex) give 10000, and a top byte of 0x80 or more makes NV negative.
                            int NV = NV1 + NV2 + NV3 + NV4;

                            // Index j lines up with the entry added for Items[j] only if
                            // CData.Items held nothing before this call.
                            PriborData tempPData1 = (PriborData)pQuery.CData.Items[j];
                            tempPData1.CRValue.AddValue((int)PriborData.DataTypes.PriborValue,
                                (int)PriborStaticValue.enPResult.prOK, DT, DateTime.Now, NV, tq);
                            ic = ic + 4;
                        }
                    }
                    // Decremented for every stored reply, including those the date filter skips,
                    // so daily dates stay in step with i.
                    TDate = TDate - 1;
                }
            }
            // Returns 0 whether or not any record passed the date filter.
            return 0;

        }

        /// <summary>
        /// Follows GetPrbArhive step by step but uses the other request layout. The status request
        /// carries LocalAddr and 130, and each slot request carries LocalAddr, 131 and TSD with no
        /// count byte. Reply offsets, dating and decoding are the same.
        /// </summary>
        public int GetPrbArhiveRR(ref PriborQuery pQuery)
        {
            ArrayList ReadData = new ArrayList();
            int wRes, ErrorCount;
            int CountStGr = 0;
            ProtData pd = new ProtData((int)PriborData.DeviceCode.Counter);

            pQuery.InfoStat = "Прочитано 0 записей";
            Device.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(), "Чтение архива: " + pQuery.CurData.Name);

            if (Device.OpenDevice() == -1) // не отвечает по порту
            {
                MessageBox.Show("Нет связи с прибором - проверьте параметры соединения.", "Сообщение", MessageBoxButtons.OK);
                return -1;
            }

            /// -------------------------------------Чтение архива---------------------------->

            /// Получение указателя на последнее прочитанное значение
            /// Завершение при atEarhiveEnd или atReadError

            byte[] Data = { CurAddr,(byte)Device.cConnParam.LocalAddr, 130 };
            // Its reply is read at the same offsets, 9 and 13..16, as GetPrbArhive's status reply.
            pd.AddReq(Data);
            ErrorCount = 0;
            do
            {
                wRes = cProtocol.Transmit(pd);
                ErrorCount++;
                if (wRes == -5) ErrorCount = 10;
            }
            while ((wRes != 0) && (ErrorCount < 2));

            if (wRes != 0)
            {
                Device.CloseDevice();
                return -1;
            }

            /// Просмотр архива в обратном порядке --------------------->
            int TCount = pd.Response[9];
            int TDate = 0;
            UInt32 RegData = ((uint)pd.Response[16] << 8) + pd.Response[15];
            UInt32 TimeData = ((uint)pd.Response[14] << 8) + pd.Response[13];
            uint DataHour = (TimeData & 0xF800) >> 11;
            uint DataSec = TimeData & 0x07FF;
            // The hourly branch raises dtBeg from the packed status time, as in GetPrbArhive.
            if (pQuery.CurData.TypeArh == 2)
            {
                int Kol = 24;
                TCount = 24;
                TDate = 0;
                DateTime CurrArhTime = new DateTime(2012, 1, 1);
                CurrArhTime = CurrArhTime.AddDays(RegData);
                CurrArhTime = CurrArhTime.AddHours(DataHour);
                CurrArhTime = CurrArhTime.AddSeconds(DataSec * 2);

                if (pQuery.dtBeg < CurrArhTime)
                    pQuery.dtBeg = CurrArhTime;
            }

            else if (pQuery.CurData.TypeArh == 3)
            {
                TCount = pd.Response[9];
                TDate = TCount;
            }

            do
            {

                // The same SDvig and TSD encoding as GetPrbArhive, so hourly slot 5 is sent as
                // 133.
                int SDvig = 1 - (pQuery.CurData.TypeArh - 2);

                int TSD = TDate | (SDvig << 7);
                if (pQuery.CurData.TypeArh == 3)
                    if (TSD == 0)
                    {
                        CountStGr = 2;
                        break;
                    }


                pd = new ProtData((int)PriborData.DeviceCode.Counter);
                // The request does not carry the child count, so each reply's length depends only
                // on the device. The decoder below still reads four bytes for every child query.
                byte[] Data1 = { CurAddr, (byte)Device.cConnParam.LocalAddr, 131, (byte)TSD };
                pd.AddReq(Data1);

                ErrorCount = 0;
                do
                {
                    wRes = cProtocol.Transmit(pd);
                    ErrorCount++;
                    if (wRes == -5) ErrorCount = 10;
                }
                while ((wRes != 0) && (ErrorCount < 2));

                // As in GetPrbArhive, a failed request stops the loop; the records read before it
                // are kept.
                if (wRes != 0)
                {
                    CountStGr = 1;
                    break;
                }

                // The same termination rule as GetPrbArhive: 24 hourly slots, or a countdown to 1
                // for daily.
                if (pQuery.CurData.TypeArh == 2)
                {
                    TDate = TDate + 1;
                    if (TDate == 24)
                        CountStGr = 1;
                }

                else
                {
                    TDate = TDate - 1;
                    if (TDate <= 0)
                        CountStGr = 1;
                }

                ReadData.Add(pd);
            }
            while (CountStGr == 0);
            Device.CloseDevice();
            if (ReadData.Count > 0)
            {
                for (int j = 0; j < pQuery.Items.Count; j++)
                {
                    PriborQuery tq = (PriborQuery)pQuery.Items[j];
                    tq.ReadStatus = 1;

                    PriborData pr = pQuery.CData.AddData(tq.CurData, (int)PriborData.DataTypes.PriborCurrent, tq.CurData.DBCode, (int)PropertyType.ArhType);
                    pr.ParamName = tq.CurData.Name;

                }
                // Dating and value decoding match GetPrbArhive, including the exclusive date
                // bounds.
                TDate = TCount - 1;
                for (int i = 0; i < ReadData.Count; i++)
                {
                    pd = (ProtData)ReadData[i];
                    int ic = 6;

                    DateTime DT;
                    if (pQuery.CurData.TypeArh == 3)
                    {
                        DT = DateTime.Today;
                        DT = DT.AddDays(-TDate);
                    }
                    else
                    {
                        DT = DateTime.Today;
                        if (i <= DateTime.Now.Hour)
                            DT = DT.AddHours(i);
                        else DT = DT.AddHours(-(24 - i));
                    }
                    if ((DT > pQuery.dtBeg) && (DT < pQuery.dtEnd))
                    {

                        for (int j = 0; j < pQuery.Items.Count; j++)
                        {
                            PriborQuery tq = (PriborQuery)pQuery.Items[j];

                            int NV1 = pd.Response[ic];
                            int NV2 = pd.Response[ic + 1] << 8;
                            int NV3 = pd.Response[ic + 2] << 16;
                            int NV4 = pd.Response[ic + 3] << 24;
                            int NV = NV1 + NV2 + NV3 + NV4;

                            PriborData tempPData1 = (PriborData)pQuery.CData.Items[j];
                            tempPData1.CRValue.AddValue((int)PriborData.DataTypes.PriborValue,
                                (int)PriborStaticValue.enPResult.prOK, DT, DateTime.Now, NV, tq);
                            ic = ic + 4;
                        }
                    }
                    TDate = TDate - 1;
                }
            }
            // Returns 0 once the status request has succeeded, even if every slot request failed.
            return 0;

        }

        /// <summary>
        /// Опрашивает прибор по текущим параметрам
        /// </summary>
        /// <param name="pQuery"></param>
        /// <returns></returns>
        public override int GetPrbCurrent(ref PriborQuery pQuery)
        {

            // Timer queries are passed straight to ReadCurrTimer, which opens and closes the
            // device itself.
            if (pQuery.CurData.ParamCode == (int)PriborStaticValue.enPList.Timer1)
                return ReadCurrTimer(pQuery);

            int ErrorCount;
            int wRes;
            ProtData pd = new ProtData((int)PriborData.DeviceCode.Counter);

            pQuery.InfoStat = "Прочитано 0 записей";
            Device.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(), "Чтение архива: " + pQuery.CurData.Name);

            if (Device.OpenDevice() == -1) // не отвечает по порту
            {
                MessageBox.Show("Нет связи с прибором - проверьте параметры соединения.", "Сообщение", MessageBoxButtons.OK);
                return -1;
            }

            /// -------------------------------------Чтение архива---------------------------->

            /// Получение указателя на последнее прочитанное значение
            /// Завершение при atEarhiveEnd или atReadError

            byte[] Data = { CurAddr, 3, 1, 2, 0, 0x0e };

            // The same status request as GetPrbArhive. It has to succeed before the values are
            // requested, but none of its reply is used here.
            pd.AddReq(Data);
            ErrorCount = 0;
            do
            {
                wRes = cProtocol.Transmit(pd);
                ErrorCount++;
                // -5 sets the count to 4, which ends the loop as the value 10 does elsewhere.
                if (wRes == -5) ErrorCount = 4;
            }
            while ((wRes != 0) && (ErrorCount < 2));

            if (wRes != 0)
            {
                Device.CloseDevice();
                return -1;
            }

            /// Просмотр архива в обратном порядке --------------------->

            byte Kol = (byte)pQuery.CurData.Items.Count;

            // Init lets the same ProtData carry the value request. This is possible here because
            // only one reply has to be kept.
            pd.Init();
            // Requests as many current values as the node has children, starting at register 0.
            byte[] Data1 = { CurAddr, 3, 2, 0, 0, Kol };
            pd.AddReq(Data1);

            ErrorCount = 0;
            do
            {
                wRes = cProtocol.Transmit(pd);
                ErrorCount++;
                if (wRes == -5) ErrorCount = 4;
            }
            while ((wRes != 0) && (ErrorCount < 2));
            // The device is closed before the result check, so both success and failure leave it
            // closed.
            Device.CloseDevice();
            if (wRes != 0)
                return -1;

            // One PriborData is added for each child query. The decoding loop addresses them by
            // the same index j, which needs CData.Items to have been empty beforehand.
            for (int j = 0; j < pQuery.Items.Count; j++)
            {
                PriborQuery tq = (PriborQuery)pQuery.Items[j];
                tq.ReadStatus = 1;

                PriborData pr = pQuery.CData.AddData(tq.CurData, (int)PriborData.DataTypes.PriborCurrent,
                        tq.CurData.DBCode, (int)PropertyType.ArhType);
                pr.ParamName = tq.CurData.Name;

            }
            // Reply values start at index 6, four little-endian bytes for each child. For example,
            // three children take bytes 6..17.
            int ic = 6;
            DateTime DT;

            // Every value in one read gets the same timestamp, taken once after the exchange.
            DT = DateTime.Now;
            for (int j = 0; j < pQuery.Items.Count; j++)
            {
                PriborQuery tq = (PriborQuery)pQuery.Items[j];
                int NV1 = pd.Response[ic];
                int NV2 = pd.Response[ic + 1] << 8;
                int NV3 = pd.Response[ic + 2] << 16;
                int NV4 = pd.Response[ic + 3] << 24;
                // Bytes FF FF FF 7F (hex) give int.MaxValue, and a top byte of 0x80 or above gives
                // a negative value.
                int NV = NV1 + NV2 + NV3 + NV4;

                PriborData tempPData1 = (PriborData)pQuery.CData.Items[j];
                tempPData1.CRValue.AddValue((int)PriborData.DataTypes.PriborValue,
                   (int)PriborStaticValue.enPResult.prOK, DT, DateTime.Now, NV, tq);
                ic = ic + 4;
            }
            return 0;
        }

        /// <summary>
        /// Опрашивает радио прибор по текущим параметрам
        /// </summary>
        /// <param name="pQuery"></param>
        /// <returns></returns>
        public int GetPrbCurrentRR(ref PriborQuery pQuery)
        {

            // The same steps as GetPrbCurrent, but with the LocalAddr/130 status request and a
            // LocalAddr/131 request for slot 0. Decoding starts at reply index 6 with four bytes
            // per child.
            if (pQuery.CurData.ParamCode == (int)PriborStaticValue.enPList.Timer1)
                return ReadCurrTimer(pQuery);

            int ErrorCount;
            int wRes;
            ProtData pd = new ProtData((int)PriborData.DeviceCode.Counter);

            pQuery.InfoStat = "Прочитано 0 записей";
            Device.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(), "Чтение архива: " + pQuery.CurData.Name);

            if (Device.OpenDevice() == -1) // не отвечает по порту
            {
                MessageBox.Show("Нет связи с прибором - проверьте параметры соединения.", "Сообщение", MessageBoxButtons.OK);
                return -1;
            }

            /// -------------------------------------Чтение архива---------------------------->

            /// Получение указателя на последнее прочитанное значение
            /// Завершение при atEarhiveEnd или atReadError

            byte[] Data = { CurAddr, (byte)Device.cConnParam.LocalAddr, 130 };
           
            // The status reply is not read. Only success is needed before the value request is
            // sent.
            pd.AddReq(Data);
            ErrorCount = 0;
            do
            {
                wRes = cProtocol.Transmit(pd);
                ErrorCount++;
                if (wRes == -5) ErrorCount = 4;
            }
            while ((wRes != 0) && (ErrorCount < 2));

            if (wRes != 0)
            {
                Device.CloseDevice();
                return -1;
            }

            /// Просмотр архива в обратном порядке --------------------->

            pd.Init();
            // Slot byte 0, with bit 7 clear.
            byte[] Data1 = { CurAddr, (byte)Device.cConnParam.LocalAddr, 131, 0 };
            pd.AddReq(Data1);

            ErrorCount = 0;
            do
            {
                wRes = cProtocol.Transmit(pd);
                ErrorCount++;
                if (wRes == -5) ErrorCount = 4;
            }
            while ((wRes != 0) && (ErrorCount < 2));
            Device.CloseDevice();
            if (wRes != 0)
                return -1;

            for (int j = 0; j < pQuery.Items.Count; j++)
            {
                PriborQuery tq = (PriborQuery)pQuery.Items[j];
                tq.ReadStatus = 1;

                PriborData pr = pQuery.CData.AddData(tq.CurData, (int)PriborData.DataTypes.PriborCurrent,
                        tq.CurData.DBCode, (int)PropertyType.ArhType);
                pr.ParamName = tq.CurData.Name;

            }
            int ic = 6;
            DateTime DT;

            DT = DateTime.Now;
            for (int j = 0; j < pQuery.Items.Count; j++)
            {
                PriborQuery tq = (PriborQuery)pQuery.Items[j];
                int NV1 = pd.Response[ic];
                int NV2 = pd.Response[ic + 1] << 8;
                int NV3 = pd.Response[ic + 2] << 16;
                int NV4 = pd.Response[ic + 3] << 24;
                int NV = NV1 + NV2 + NV3 + NV4;

                PriborData tempPData1 = (PriborData)pQuery.CData.Items[j];
                tempPData1.CRValue.AddValue((int)PriborData.DataTypes.PriborValue,
                   (int)PriborStaticValue.enPResult.prOK, DT, DateTime.Now, NV, tq);
                ic = ic + 4;
            }
            return 0;
        }

        /// <summary>
        /// Опрашивает прибор по параметрам с типом даты
        /// </summary>
        /// <param name="pQuery"></param>
        private int ReadCurrTimer(PriborQuery pQuery)
        {
            ProtData pd;
            int ErrCode;
            int ErrorCount;
            UInt32 m_Time;
            UInt32 m_Date;
            UInt32 RegAddr;

            // Handles three timer codes, each with its own open, request and close, and stores one
            // DateTime value in pQuery.CData. It returns -1 when the device does not open, the
            // exchange fails, or the reply does not form a valid date.
            if (pQuery.CurData.ParamCode == (int)PriborStaticValue.enPList.Timer1)
            {
                pd = new ProtData((int)PriborData.DeviceCode.Counter);

                ErrCode = 0;
                ErrorCount = 0;
                m_Time = 0X00;
                m_Date = 0X03;

                if (Device.OpenDevice() == -1) // не отвечает по порту
                {
                    MessageBox.Show("Нет связи с прибором - проверьте параметры соединения.", "Сообщение", MessageBoxButtons.OK);
                    return -1;
                }

                // The 255/130 status request. Its reply carries the time word at 5..6 and the day
                // count at 7..8.
                byte[] Data = { CurAddr, 255, 130 };
                pd.AddReq(Data);

                cProtocol.AddHeader = "Запрос текущего состояния - для определения времени прибора";
                do
                {
                    ErrCode = cProtocol.Transmit(pd);
                    if (ErrCode != -2) ErrorCount++;
                    if (ErrCode == -5) ErrorCount = 10;
                }
                while (ErrCode != 0 && ErrorCount < 2);
                // The device is closed straight after the exchange. Decoding below works on the
                // stored reply.
                Device.CloseDevice();
                if (ErrCode != 0)
                    return -1;

                if (fSetProgr != null) fSetProgr(15);

                UInt32 PrbDate = ((uint)pd.Response[8] << 8) + pd.Response[7];
                UInt32 PrbTime = ((uint)pd.Response[6] << 8) + pd.Response[5];

                // The top five bits are the hour (0..31), and the low eleven bits count two-second
                // steps (0..2047, up to about 68 minutes).
                uint PrbHour = (PrbTime & 0xF800) >> 11;
                uint PrbSec = PrbTime & 0x07FF;

                DateTime DT;
                try
                {
                    // Example: PrbDate 100 and PrbTime 0x7384 give hour 14 and 900 steps of 2
                    // seconds. DT is then the epoch plus 100 days, 14 hours and 1800 seconds,
                    // which is 14:30:00 on that day.
                    DT = new DateTime(2012, 1, 1);
                    DT = DT.AddDays(PrbDate);
                    DT = DT.AddHours(PrbHour);
                    DT = DT.AddSeconds(PrbSec * 2);
                }
                catch
                {
                    return -1;
                }

                // The entry is added to CData.Items before its fields are filled in. The value is
                // stamped with the read time, DateTime.Now, and carries the device time DT.
                PriborData tempDateTime = new PriborData();
                tempDateTime.CurData = pQuery.CurData;
                pQuery.CData.Items.Add(tempDateTime);

                tempDateTime.DataType = (int)PriborData.DataTypes.PriborCurrent;
                tempDateTime.VarType = tempDateTime.CurData.VarType;
                tempDateTime.DBCode = tempDateTime.CurData.DBCode;
                tempDateTime.CRValue.AddValue((int)PriborData.DataTypes.PriborValue,
                         (int)PriborStaticValue.enPResult.prOK, DateTime.Now, DateTime.Now, DT, pQuery);
                pQuery.ReadStatus = 1;
                // Timer1 advances ProgressPos once. Timer3 advances it three times, and Timer2
                // does not advance it.
                pQuery.ProgressPos++;

            }
            else if (pQuery.CurData.ParamCode == (int)PriborStaticValue.enPList.Timer2)
            {
                pd = new ProtData((int)PriborData.DeviceCode.Counter);

                ErrCode = 0;
                ErrorCount = 0;
                // Timer2 reads two registers starting at 1024 with function byte 4. Timer3 sends
                // the same request at 847.
                RegAddr = 1024;

                // The register address is split into its high and low bytes by ProtData.Hi and
                // ProtData.Lo.
                byte[] Data = { CurAddr, 4, ProtData.Hi(RegAddr), ProtData.Lo(RegAddr), 0, 2 };
                pd.AddReq(Data);

                if (Device.OpenDevice() == -1) // не отвечает по порту
                {
                    MessageBox.Show("Нет связи с прибором - проверьте параметры соединения.", "Сообщение", MessageBoxButtons.OK);
                    return -1;
                }

                CurProject.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(), "Чтение версии ПО");
                do
                {
                    ErrCode = cProtocol.Transmit(pd);
                    if (ErrCode != -2) ErrorCount++;
                    if (ErrCode == -5) ErrorCount = 10;
                }
                while (ErrCode != 0 && ErrorCount < 2);
                Device.CloseDevice();
                if (ErrCode != 0)
                    return -1;
                // The year comes in as an offset from 2000, followed by the month and the day.
                int Year = pd.Response[3] + 2000;
                int Month = pd.Response[4];
                int Day = pd.Response[5];

                // The year is Response[3] plus 2000, so 2000..2255. A month or day out of range
                // makes the DateTime constructor throw, and the method returns -1 with the device
                // already closed.
                DateTime DT = DateTime.MinValue;
                try
                {
                    DT = new DateTime(Year, Month, Day);
                }
                catch
                {
                    return -1;
                }

                PriborData tempDateTime = new PriborData();
                tempDateTime.DataType = (int)PriborData.DataTypes.PriborCurrent;
                tempDateTime.CurData = pQuery.CurData;
                tempDateTime.VarType = tempDateTime.CurData.VarType;
                tempDateTime.DBCode = tempDateTime.CurData.DBCode;
                pQuery.CData.Items.Add(tempDateTime);
                tempDateTime.CRValue.AddValue((int)PriborData.DataTypes.PriborValue,
                         (int)PriborStaticValue.enPResult.prOK, DateTime.Now, DateTime.Now, DT, pQuery);
            }
            else if (pQuery.CurData.ParamCode == (int)PriborStaticValue.enPList.Timer3)
            {
                pd = new ProtData((int)PriborData.DeviceCode.Counter);

                ErrCode = 0;
                ErrorCount = 0;
                // The same register request as Timer2, at a different starting address.
                RegAddr = 847;

                byte[] Data = { CurAddr, 4, ProtData.Hi(RegAddr), ProtData.Lo(RegAddr), 0, 2 };
                pd.AddReq(Data);

                if (Device.OpenDevice() == -1) // не отвечает по порту
                {
                    MessageBox.Show("Нет связи с прибором - проверьте параметры соединения.", "Сообщение", MessageBoxButtons.OK);
                    return -1;
                }

                // Progress is counted before the exchange, after it, and again after the value is
                // stored.
                pQuery.ProgressPos++;
                CurProject.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(), "Чтение даты конфигурации");
                do
                {
                    ErrCode = cProtocol.Transmit(pd);
                    if (ErrCode != -2) ErrorCount++;
                    if (ErrCode == -5) ErrorCount = 10;
                }
                while (ErrCode != 0 && ErrorCount < 2);
                pQuery.ProgressPos++;
                Device.CloseDevice();
                if (ErrCode != 0)
                    return -1;
                // The same year, month and day layout as Timer2.
                int Year = pd.Response[3] + 2000;
                int Month = pd.Response[4];
                int Day = pd.Response[5];

                DateTime DT = DateTime.MinValue;
                try
                {
                    DT = new DateTime(Year, Month, Day);
                }
                catch
                {
                    return -1;
                }

                PriborData tempDateTime = new PriborData();
                tempDateTime.DataType = (int)PriborData.DataTypes.PriborCurrent;
                tempDateTime.CurData = pQuery.CurData;
                tempDateTime.VarType = tempDateTime.CurData.VarType;
                tempDateTime.DBCode = tempDateTime.CurData.DBCode;
                pQuery.CData.Items.Add(tempDateTime);
                tempDateTime.CRValue.AddValue((int)PriborData.DataTypes.PriborValue,
                         (int)PriborStaticValue.enPResult.prOK, DateTime.Now, DateTime.Now, DT, pQuery);
                pQuery.ProgressPos++;
            }

            // A ParamCode that matches none of the three timers comes here and returns 0 without
            // touching the device or the query.
            return 0;
        }

        /// <summary>
        /// Estimates the number of progress steps from the query's date span. Hourly counts hours,
        /// daily and types 7 and 8 count days, types 4 and 5 count 30-day blocks, type 0 gives 3,
        /// and any other type gives 5. Example: a 2-day span gives 48 for type 2, 2 for type 3 and
        /// 0 for type 4. A span where dtEnd comes before dtBeg gives a negative result.
        /// </summary>
        public override int GetProgressMax(PriborQuery pQuery)
        {
            int result = 5;
            TimeSpan ts = pQuery.dtEnd - pQuery.dtBeg;
            if (pQuery.CurData.TypeArh == 2)
                result = (int)ts.TotalHours;
            else if (pQuery.CurData.TypeArh == 3)
                result = (int)ts.TotalDays;
            else if (pQuery.CurData.TypeArh == 4)
                result = (int)ts.TotalDays / 30;
            else if (pQuery.CurData.TypeArh == 5)
                result = (int)ts.TotalDays / 30;
            else if (pQuery.CurData.TypeArh == 7)
                result = (int)ts.TotalDays;
            else if (pQuery.CurData.TypeArh == 8)
                result = (int)ts.TotalDays;
            else if (pQuery.CurData.TypeArh == 0)
                result = 3;

            return result;
        }

        public override int CheckExProtocol(ProtocolType pNProt)
        {
            // Returns 1 only for ProtocolType.Simple and 0 for every other protocol.
            if (pNProt == ProtocolType.Simple)
                return 1;
            else return 0;
        }

        /// <summary>
        /// Sends two requests on one ProtData. The first has third byte 136 and four 0xFF bytes,
        /// and the second has third byte 140 and carries the PC's current time and day count. It
        /// returns 0 when the second exchange succeeds, otherwise -1.
        /// </summary>
        public override int SetTime()
        {
            ProtData pd = new ProtData((int)PriborData.DeviceCode.Counter);
            int ErrorCount = 0;

            // This request is retried under the usual rule, but its result is not checked. wRes is
            // reassigned by the second exchange, and only that result decides the return value.
            byte[] Data3 = { CurAddr, (byte)Device.cConnParam.LocalAddr, 136, 0xFF, 0xFF, 0xFF, 0xFF };

            pd.AddReq(Data3);

            int wRes;
            do
            {
                wRes = cProtocol.Transmit(pd);
                if (wRes != -2) ErrorCount++;
                if (wRes == -5) ErrorCount = 10;
            }
            while (wRes != 0 && ErrorCount < 2);

            // Init clears the first exchange so that the time-setting request goes out on its own.
            pd.Init();

            uint sHour = (uint)DateTime.Now.Hour;
            // Minutes and seconds become two-second steps. At 14:30:05 this gives 30*30 + 5/2 =
            // 902 and MinHour = (14 << 11) | 902 = 0x7386, the same layout ReadCurrTimer decodes.
            uint sMin = (uint)(DateTime.Now.Minute * 30 + DateTime.Now.Second / 2);
            uint MinHour = (sHour << 11) | sMin;
            // Whole days since the epoch that ReadCurrTimer adds to. DateTime.Now is read again
            // here, so a second boundary can fall between this value and the time word.
            TimeSpan sDTime = DateTime.Now - new DateTime(2012, 1, 1);
            uint Days = (uint)sDTime.Days;

            // The time word is sent low byte first, then the day count low byte first. The
            // (UInt16) casts keep only the low 16 bits of the day count.
            byte[] Data = {CurAddr, (byte)Device.cConnParam.LocalAddr, 140, 0, ProtData.Lo(MinHour), ProtData.Hi(MinHour),
                                       ProtData.Lo((UInt16)Days), ProtData.Hi((UInt16)Days)};

            pd.AddReq(Data);
            ErrorCount = 0;
            do
            {
                wRes = cProtocol.Transmit(pd);
                if (wRes != -2) ErrorCount++;
                if (wRes == -5) ErrorCount = 10;
            }
            while (wRes != 0 && ErrorCount < 2);

            // Returns -1 when the second exchange has not succeeded within its attempts, and 0
            // when it has.
            if (wRes != 0)
                return -1;
            return 0;
        }
        #endregion
    }
}
