/*
 * Reads a Modbus metering computer. ReadConfig opens the device, reads the serial number and
 * builds a fixed tree of nodes for instant values, archives, the message log and the timer;
 * GetPrbCurrent and GetPrbArhive then read data for a chosen node. Each read sends a function 0x03
 * request (device address, function, start register, register count) through cProtocol.Transmit,
 * and the first data byte of each reply is at index 3. An archive read fetches the current write
 * index and the archive capacity, walks records backwards from the newest, and passes the raw
 * replies to RedrawArray or RedrawArrayMess, which turn them into timestamped values. Capacities
 * are read from the device once per instance and then cached in fields.
 */
using System;
using System.Collections;
using System.Text;
using System.Windows.Forms;

using WelviDex.TreeLogic;

namespace WelviDex.TallaRen
{
    /// <summary>
    /// Класс для подключения к вычислителю СПЕЦПРИБОР Карат-520
    /// </summary>
    public class PriborKarat520 : PriborClass
    {
        // Адреса регистров
        private const UInt32 RegCalibr = 0x101;
        /// <summary>
        /// Start of five 16-bit archive capacities in the order hour, day, month, year, messages;
        /// GetMaxRecords reads them as one 10-byte block.
        /// </summary>
        private const UInt32 RegMaxRec = 0x102;
        /// <summary>
        /// Start of five 16-bit current write indices, in the same order as the capacities;
        /// GetCurIndex picks one out of the 5-register reply.
        /// </summary>
        private const UInt32 RegCurIndex = 0x1002;
        /// <summary>
        /// Device clock; ReadCurrTimer reads 4 registers here and takes hour, day, month, year
        /// offset, minute and second from reply bytes 3 to 8.
        /// </summary>
        private const UInt32 RegCurTime = 0x62;

        /// <summary>
        /// Cached archive capacities set by GetMaxRecords; they stay 0 until a read succeeds, and
        /// with capacity 0 GetPrbArhive's range test reads no records.
        /// </summary>
        private UInt32 MaxRHour, MaxRDay, MaxRMonth, MaxRYear, MaxRMess;
        private int ExMaxR; // =1 - если максимальное количество записей считано, иначе - нет

        /// <summary>
        /// Конструктор класса вычислителей Карат-520
        /// </summary>
        public PriborKarat520()
        {
            MParam = new ArrayList();
            // CheckExProtocol accepts only this protocol, so this is the only one this class ever
            // reports.
            ExProt = ProtocolType.ModBus;
            // Starting at 0 makes the first GetMaxRecords call go to the device instead of
            // returning the cached zeros.
            ExMaxR = 0;
        }

        /// <summary>
        /// Чтение конфигурации прибора в дерево
        /// </summary>
        /// <param name="pNodePrb">Конфигурация прибора</param>
        /// <returns>=-1 - неудачное чтение, 0 - чтение прошло успешно.</returns>
        public override int ReadConfig(out TreeData pNodePrb)
        {
            pNodePrb = new TreeData(CurProject, 5, 1); // Создаем объект-описатель узла дерева
            pNodePrb.Name = "КАРАТ-520";
            pNodePrb.NodeType = 3;
            pNodePrb.TechType = 1;
            pNodePrb.DataCode = -1;
            // The node carries the device's connection parameters with the current device address
            // stamped into them, so later queries on this node reach the same device.
            pNodePrb.Connection = this.Device.cConnParam;
            pNodePrb.Connection.PriborAddr = CurAddr;

            TreeData ipData, ipItemData;

            // Создаем объект опроса прибора
            PriborQuery pQuery = new PriborQuery();
            // The query object is attached before OpenDevice, so it is in place for the reads that
            // follow.
            this.Device.cQuery = pQuery;

            // On failure the method shows a message and returns -1, and pNodePrb keeps only its
            // name and connection.
            if (this.Device.OpenDevice() == -1)
            {
                // В случае неудачного соединения с прибором формируем сообщение
                MessageBox.Show("Нет связи с прибором - проверьте параметры соединения.", "Сообщение программы", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return (-1);
            }

            this.fSetProgr(3);

            // Считываем серийный номер
            if (ReadSerial(out this.SerialNum) != 0) return (-1);
            pNodePrb.Name = pNodePrb.Name + " (" + this.SerialNum + ")";
            this.fSetProgr(10);
            CurProject.CLog.WriteLogByCan(this.Device.cConnParam.sConnPrivate(), "Чтение параметров");

            // ParamCode 9 on this node is what GetPrbCurrent checks to send a query to
            // ReadCurrParam rather than ReadCurrTimer.
            ipData = pNodePrb.AddNewItem("Мгновенные значения");
            ipData.NodeType = 4;
            ipData.PrbNodeType = 2;
            ipData.TechType = 1;
            ipData.ParamCode = 9;

            // nArh 1 adds the fifth child V, so the instant node's values fill the 28-byte block
            // ReadCurrParam decodes.
            AddSysParam(ipData, 1);

            this.fSetProgr(66);

            ipData = pNodePrb.AddNewItem("Почасовой архив");
            ipData.NodeType = 4;
            ipData.PrbNodeType = 2;
            ipData.Type = 5;
            ipData.TechType = 1;
            ipData.ParamCode = 26;

            // nArh 2 gives each archive node four children without V; RedrawArray decodes 24 value
            // bytes from each record in that order.
            AddSysParam(ipData, 2);

            this.fSetProgr(76);

            ipData = pNodePrb.AddNewItem("Посуточный архив");
            ipData.NodeType = 4;
            ipData.PrbNodeType = 2;
            ipData.TechType = 1;
            ipData.ParamCode = 27;
            AddSysParam(ipData, 2);

            ipData = pNodePrb.AddNewItem("Помесячный архив");
            ipData.NodeType = 4;
            ipData.PrbNodeType = 2;
            ipData.TechType = 1;
            ipData.ParamCode = 28;
            AddSysParam(ipData, 2);

            this.fSetProgr(80);

            ipData = pNodePrb.AddNewItem("Годовой архив");
            ipData.NodeType = 4;
            ipData.PrbNodeType = 2;
            ipData.TechType = 1;
            ipData.ParamCode = 25;
            AddSysParam(ipData, 2);

            // The message log gets a single text child (VarType 8) instead of the numeric set;
            // RedrawArrayMess stores every log line in one value holder.
            ipData = pNodePrb.AddNewItem("Журнал сообщений");
            ipData.NodeType = 3;
            ipData.PrbNodeType = 2;
            ipData.TechType = 1;
            ipData.ParamCode = 30;
            ipItemData = ipData.AddNewItemType("Сообщение", 6);
            ipItemData.NodeType = 3;
            ipItemData.PrbNodeType = 2;
            ipItemData.VarType = 8;
            ipItemData.TechType = 2;
            ipData.ParamCode = 16;

            // The timer node's children use ParamCode 49 (device time) and 50 (software version),
            // and ReadCurrTimer branches on exactly these codes.
            ipData = pNodePrb.AddNewItem("Таймер");
            ipData.NodeType = 3;
            ipData.PrbNodeType = 2;
            ipData.TechType = 1;
            ipData.ParamCode = 31;
            ipItemData = ipData.AddNewItemType("Время", 6);
            ipItemData.NodeType = 3;
            ipItemData.PrbNodeType = 2;
            ipItemData.ParamCode = 49;
            ipItemData.VarType = 7;
            ipItemData = ipData.AddNewItemType("Версия ПО", 6);
            ipItemData.NodeType = 4;
            ipItemData.PrbNodeType = 2;
            ipItemData.ParamCode = 50;
            ipItemData.VarType = 7;
            this.fSetProgr(100);

            // The device is closed on the success path after the whole tree is built.
            this.Device.CloseDevice();
            return (0);
        }

        /// <summary>
        /// Добавление системных параметров к архиву.
        /// </summary>
        /// <param name="pData">Родительский объект</param>
        /// <param name="nArh">Тип архива:  1 - текущее значения (G), 2 - архив значений (gG).</param>
        public void AddSysParam(TreeData pData, int nArh)
        {
            // Children are added in the order the decoders walk the reply: Наработка as a 4-byte
            // float, Причина ненаработки as a 4-byte Int32, V1 and V2 as 8-byte doubles, and V as
            // a 4-byte float. ReadCurrParam and RedrawArray match items by position, so reordering
            // or inserting a child shifts every later offset.
            TreeData ipData;

            // Наработка
            ipData = pData.AddNewItemType("Наработка", 6);
            ipData.NodeType = 5;
            ipData.PrbNodeType = 4;
            ipData.TechType = 2;
            ipData.ParamCode = 1;
            ipData.VarType = 4;

            // Сообщение
            ipData = pData.AddNewItemType("Причина ненаработки", 6);
            ipData.NodeType = 5;
            ipData.PrbNodeType = 4;
            ipData.TechType = 2;
            ipData.ParamCode = 2;
            ipData.VarType = 3;

            ipData = pData.AddNewItemType("V1", 6);
            ipData.NodeType = 5;
            ipData.PrbNodeType = 4;
            ipData.TechType = 2;
            ipData.ParamCode = 3;
            ipData.VarType = 4;
            ipData = pData.AddNewItemType("V2", 6);
            ipData.NodeType = 5;
            ipData.PrbNodeType = 4;
            ipData.TechType = 2;
            ipData.ParamCode = 4;
            ipData.VarType = 4;
            // Only instant values get V. With it the fields take 4+4+8+8+4 = 28 bytes, which is
            // the 14 registers ReadCurrParam asks for.
            if (nArh == 1)
            {
                ipData = pData.AddNewItemType("V", 6);
                ipData.NodeType = 5;
                ipData.PrbNodeType = 4;
                ipData.TechType = 2;
                ipData.ParamCode = 5;
            }
        }

        /// <summary>
        /// Чтение серийного номера из прибора
        /// </summary>
        /// <param name="Serial">Серийный номер.</param>
        /// <returns>= -1 - неудачное чтение, 0 - чтение прошло успешно.</returns>
        public override int ReadSerial(out string Serial)
        {
            ProtData ipData = new ProtData(31);
            int ipRez = 0, ipTry = 0;
            UInt32 iRegAdr = RegCalibr;
            UInt32 iDataLen = 10;

            // Asks for 10 registers (20 data bytes) at RegCalibr. The same block also holds the
            // software version date that the ParamCode 50 timer branch reads.
            ipData.AddReq(new byte[] { this.CurAddr, 0x03, ProtData.Hi(iRegAdr), ProtData.Lo(iRegAdr), 
              ProtData.Hi(iDataLen), ProtData.Lo(iDataLen) });

            CurProject.CLog.WriteLogByCan(this.Device.cConnParam.sConnPrivate(), "Чтение сер номера");
            // Retry pattern used throughout: result 0 ends the loop, at most two Transmit calls
            // are made, and result -5 pushes the counter past the limit so no retry follows it.
            do
            {
                ipRez = cProtocol.Transmit(ipData);
                ipTry++;
                if (ipRez == -5)
                {
                    ipTry = 10;
                }
            } while (ipRez != 0 && ipTry < 2);
            // Serial is set to empty before the result check, so callers get an empty string
            // whenever -1 is returned.
            Serial = "";
            if (ipRez != 0) return (-1);
            // The serial number is taken as 8 ASCII bytes after the 3-byte reply header.
            Serial = Encoding.ASCII.GetString(ipData.Response, 3, 8);
            return 0;
        }


        /// <summary>
        /// Takes one 16-bit index from a RegCurIndex reply, low byte first. For hourly data,
        /// Response[3]=0x10 and Response[4]=0x02 give 0x0210 = 528. Any type other than 2, 3, 4, 8
        /// or 9 gives 0, and GetPrbArhive then reads nothing.
        /// </summary>
        private UInt32 GetCurIndex(int ArhType, ProtData ipData)
        {
            int iCurInd = 0;
            if (ArhType == 2)
            {
                // Час
                iCurInd = (ipData.Response[4] << 8) + ipData.Response[3];
            }
            else if (ArhType == 3)
            {
                // Сутки
                iCurInd = (ipData.Response[6] << 8) + ipData.Response[5];
            }
            else if (ArhType == 4)
            {
                // Месяц
                iCurInd = (ipData.Response[8] << 8) + ipData.Response[7];
            }
            else if (ArhType == 9)
            {
                // Год
                iCurInd = (ipData.Response[10] << 8) + ipData.Response[9];
            }
            else if (ArhType == 8)
            {
                // Сообщения
                iCurInd = (ipData.Response[12] << 8) + ipData.Response[11];
            }
            return ((UInt32)iCurInd);
        }

        /// <summary>
        /// Gives the base register of an archive's records; record N is read at base + N, so daily
        /// record 7 is at 0x3007. Unknown types give 0xFFFF.
        /// </summary>
        private UInt32 RegCurArh(int ArhType)
        {
            if (ArhType == 2)
            {
                return 0x2000;
            }
            else if (ArhType == 3)
            {
                return 0x3000;
            }
            else if (ArhType == 4)
            {
                return 0x4000;
            }
            else if (ArhType == 8)
            {
                return 0x6000;
            }
            else if (ArhType == 9)
            {
                return 0x5000;
            }
            return (0xFFFF);
        }

        // Получить максимальное количество записей в архиве
        // MaxRCur - максимальное количество записей запрошенного архива
        protected int GetMaxRecords(int ArhType, out UInt32 MaxRCur)
        {
            // irez stays 0 when the cache is used, so a nonzero return only comes from a failed
            // device read in this call.
            int irez = 0;
            // The device is queried only until the first success. Later calls for any archive type
            // reuse the five cached values for the life of this instance.
            if (this.ExMaxR == 0)
            {
                ProtData ipData = new ProtData(31);
                int iTry = 0;
                UInt32 iRegAdr = RegMaxRec;
                UInt32 iDataLen = 10;

                ipData.AddReq(new byte[] { this.CurAddr, 0x03, ProtData.Hi(iRegAdr), ProtData.Lo(iRegAdr), 
                    ProtData.Hi(iDataLen), ProtData.Lo(iDataLen) });

                CurProject.CLog.WriteLogByCan(this.Device.cConnParam.sConnPrivate(), "Чтение максим индексов");
                do
                {
                    irez = cProtocol.Transmit(ipData);
                    iTry++;
                    if (irez == -5)
                    {
                        iTry = 10;
                    }
                } while (irez != 0 && iTry < 2);
                if (irez == 0)
                {
                    // Same low-byte-first layout and archive order as GetCurIndex, read from the
                    // capacity block instead of the index block.
                    this.MaxRHour = ((UInt32)ipData.Response[4] << 8) + ipData.Response[3];
                    this.MaxRDay = ((UInt32)ipData.Response[6] << 8) + ipData.Response[5];
                    this.MaxRMonth = ((UInt32)ipData.Response[8] << 8) + ipData.Response[7];
                    this.MaxRYear = ((UInt32)ipData.Response[10] << 8) + ipData.Response[9];
                    this.MaxRMess = ((UInt32)ipData.Response[12] << 8) + ipData.Response[11];
                    this.ExMaxR = 1;
                }
            }
            // Archive types other than 2, 3, 4, 8 and 9 get capacity 0.
            MaxRCur = 0;
            if (ArhType == 2)
            {
                MaxRCur = this.MaxRHour;
            }
            else if (ArhType == 3)
            {
                MaxRCur = this.MaxRDay;
            }
            else if (ArhType == 4)
            {
                MaxRCur = this.MaxRMonth;
            }
            else if (ArhType == 9)
            {
                MaxRCur = this.MaxRYear;
            }
            else if (ArhType == 8)
            {
                MaxRCur = this.MaxRMess;
            }
            return irez;
        }

        /// <summary>
        /// Получение архива с прибора.
        /// </summary>
        /// <param name="pQuery">Описатель запроса.</param>
        /// <returns>=-1 - неудачное чтение, 0 - чтение прошло успешно.</returns>
        public override int GetPrbArhive(ref PriborQuery pQuery)
        {
            // Collects the raw record replies, newest first, for RedrawArray or RedrawArrayMess to
            // decode after the device is closed.
            ArrayList iBufBD = new ArrayList();
            DateTime iTDT, iTDTOld = DateTime.Today;
            int iFirst, iRez;
            int iTEx = 0;
            UInt32 iCurInd, iRegAdr, iMaxR;
            UInt32 iDataLen = 14;
            ProtData ipData = new ProtData(31);

            // The first request reads 5 registers at RegCurIndex, which hold the current indices
            // of all five archives at once.
            iRegAdr = RegCurIndex;
            iDataLen = 5;

            pQuery.InfoStat = "Прочитано 0 записей";
            this.Device.CLog.WriteLogByCan(this.Device.cConnParam.sConnPrivate(), "Чтение архива: " + pQuery.CurData.Name);

            if (this.Device.OpenDevice() == -1)
            {
                MessageBox.Show("Нет связи с прибором - проверьте параметры соединения.", "Сообщение", MessageBoxButtons.OK);
                return (-1);
            }

            // Устанавливаем год начала опроса
            byte ipYear = (byte)(pQuery.dtBeg.Year - 2000);
            if (ipYear < 0)
            {
                ipYear = 0;
            }

            ipData.AddReq(new byte[] { this.CurAddr, 0x03, ProtData.Hi(iRegAdr), ProtData.Lo(iRegAdr),
                ProtData.Hi(iDataLen), ProtData.Lo(iDataLen) });

            int ipTry = 0;
            do
            {
                iRez = cProtocol.Transmit(ipData);
                ipTry++;
                if (iRez == -5)
                {
                    ipTry = 10;
                }
            } while (iRez != 0 && ipTry < 2);
            // A failed index read returns -1 before anything is added to pQuery.
            if (iRez != 0) return (-1);

            // Получаем текущий индекс записи в архиве
            iCurInd = GetCurIndex(this.CurData.TypeArh, ipData);
            iRegAdr = RegCurArh(this.CurData.TypeArh);

            // Each record is 14 registers (28 bytes). Bytes 3 to 6 hold hour, day, month and year
            // minus 2000, and the values start at byte 7.
            iDataLen = 14;
            GetMaxRecords(this.CurData.TypeArh, out iMaxR);

            iFirst = 1;
            this.Device.CLog.WriteLogByCan(this.Device.cConnParam.sConnPrivate(), "Начальная дата: " + pQuery.dtBeg.ToString());
            // The walk runs only when the index is between 1 and capacity minus 1. An index of 0,
            // or a capacity of 0 after a failed capacity read, gives an empty result that still
            // goes through the redraw step.
            if (iCurInd > 0 && iCurInd < iMaxR)
            {
                // The walk starts one below the current index. With hourly index 5 and capacity
                // 1000 it reads 0x2004 down to 0x2000, then wraps to 0x2000 + 999 and keeps going
                // down.
                iCurInd--;
                do
                {
                    UInt32 iCurReg = iRegAdr + iCurInd;

                    // Формируем запрос на чтение архива
                    ipData = new ProtData(31);
                    ipData.AddReq(new byte[] { this.CurAddr, 0x03, ProtData.Hi(iCurReg), ProtData.Lo(iCurReg),
                        ProtData.Hi(iDataLen), ProtData.Lo(iDataLen) });

                    // Чтение запись из архива прибора
                    ipTry = 0;
                    do
                    {
                        // A 10 ms pause comes before every attempt, retries included.
                        System.Threading.Thread.Sleep(10);
                        iRez = cProtocol.Transmit(ipData);
                        ipTry++;
                        if (iRez == -5)
                        {
                            ipTry = 10;
                        }
                    } while (iRez != 0 && ipTry < 2);

                    // The status text shows the count before ProgressPos is incremented for this
                    // record.
                    pQuery.InfoStat = "Прочитано " + pQuery.ProgressPos.ToString() + " записей";
                    pQuery.ProgressPos++;

                    try
                    {
                        iTDT = new DateTime(ipData.Response[6] + 2000, ipData.Response[5], ipData.Response[4],
                                       ipData.Response[3], 0, 0);
                        // The first record only seeds iTDTOld; from the second on, a timestamp
                        // newer than the previous one means the walk has come round to records
                        // newer than the start and stops (log messages of one hour go on).
                        if (iFirst == 0)
                        {
                            if (iTDTOld < iTDT)
                            {
                                iTEx = 1;
                                break;
                            }
                        }
                        else
                        {
                            iFirst = 0;
                        }
                        // A record at or before dtBeg is still kept but ends the walk, so the
                        // oldest stored record is the first one not newer than dtBeg.
                        if (iTDT <= pQuery.dtBeg)
                        {
                            iTEx = 1;
                        }
                        iTDTOld = iTDT;
                        this.Device.CLog.WriteLogByCan(this.Device.cConnParam.sConnPrivate(), "Разбор даты: " + iTDT);
                    }
                    catch
                    {
                        // An impossible timestamp, such as month 0, ends the walk. The record is
                        // still added, and RedrawArray or RedrawArrayMess skips it later.
                        iTEx = 1;
                    }
                    // Если была нажата отмена завершаем чтение архивов
                    if (pQuery.BreakRead == 1) iTEx = 1;

                    // Wraps from index 0 to the top of the ring, so the walk can go past the start
                    // of the buffer.
                    if (iCurInd == 0) iCurInd = iMaxR - 1;
                    else
                        iCurInd--;
                    // A record that stopped the walk by being newer than the previous one is not
                    // stored, because the break leaves the loop before this line.
                    iBufBD.Add(ipData);
                } while (iTEx == 0);
            }
            this.Device.CloseDevice();

            // Archive type 8 is the message log and is decoded as text; every other type is
            // decoded as numbers.
            if (this.CurData.TypeArh == 8)
            {
                RedrawArrayMess(iBufBD, ref pQuery);
            }
            else
            {
                RedrawArray(iBufBD, ref pQuery);
            }
            return (0);
        }

        /// <summary>
        /// Чтение мгновенных значений
        /// </summary>
        /// <param name="pQuery">Описатель запроса.</param>
        /// <returns>=-1 - неудачное чтение, 0 - чтение прошло успешно.</returns>
        public override int GetPrbCurrent(ref PriborQuery pQuery)
        {
			// ParamCode 9 marks the instant values node from ReadConfig; every other code goes to
			// the timer reader.
			if (pQuery.CurData.ParamCode == 9)
			{
				ReadCurrParam(pQuery);
			}
			else
			{
				ReadCurrTimer(pQuery);
			}
            return (0);
        }

		private int ReadCurrParam(PriborQuery pQuery)
		{
            int iRezReq, iTry;
            UInt32 iRegAdr, iDataLen;
            ProtData ipData = new ProtData(31);

			pQuery.InfoStat = "Прочитано 0 записей";
            if (this.Device.OpenDevice() == -1)
            {
                MessageBox.Show("Нет связи с прибором - проверьте параметры соединения.", "Сообщение", MessageBoxButtons.OK);
                return (-1);
            }

            // Reads 14 registers (28 data bytes) from 0x1000, the instant block laid out as
            // AddSysParam describes for nArh 1.
            iRegAdr = 0x1000;
            iDataLen = 0xE;

            ipData = new ProtData(31);
            ipData.AddReq(new byte[] { this.CurAddr, 0x03, ProtData.Hi(iRegAdr), ProtData.Lo(iRegAdr), 
                ProtData.Hi(iDataLen), ProtData.Lo(iDataLen) });

            iTry = 0;
            pQuery.ProgressPos++;
            do
            {
                iRezReq = cProtocol.Transmit(ipData);
                // A -2 result does not count as an attempt, so the loop keeps transmitting for as
                // long as Transmit returns -2.
                if (iRezReq != -2)
                {
                    iTry++;
                }
                if (iRezReq == -5)
                {
                    iTry = 10;
                }
            } while (iRezReq != 0 && iTry < 2);

            // Every instant value gets this single timestamp, taken after the exchange ends.
            DateTime iTDT = DateTime.Now;
			pQuery.InfoStat = "Прочитано " + pQuery.ProgressPos.ToString() + " записей";
			pQuery.ProgressPos++;
			// The device is closed before the result is checked, so a failed read also closes it.
			this.Device.CloseDevice();
			if (iRezReq != 0) return (-1);

			int iCount = 0;
			PriborData ipRealPrbData = pQuery.CData;
			PriborData ipData2;
			PriborQuery ipCurData;
			// Appends one PriborData per requested item to pQuery.CData.Items, with VarType 4 and
			// the item's name and DBCode.
			for (iCount = 0; iCount < pQuery.Items.Count; iCount++)
			{
				ipCurData = (PriborQuery)pQuery.Items[iCount];

				PriborData ipData1 = new PriborData();
				ipData1.CurData = ipCurData.CurData;
				ipData1.DataType = 2;
				ipData1.VarType = 4;
				ipData1.ParamName = ipCurData.CurData.Name;
                ipData1.DBCode = ipCurData.CurData.DBCode;
				pQuery.CData.Items.Add(ipData1);
			}

			// Разбираем полученные значения мгновенных  параметров прибора
            int iZnachCount = 0;
            // Decoding starts at byte 3, right after address, function and byte count.
            int Count = 3;
            // Read PQV parameters
			for (iCount = 0; iCount < pQuery.Items.Count; iCount++)
			{
				ipCurData = (PriborQuery)pQuery.Items[iCount];
				// Values are matched by position from the start of CData.Items. These are the
				// entries added above only if the list was empty when the call began.
				ipData2 = (PriborData)ipRealPrbData.Items[iZnachCount];
				ipData2.DataType = 2;
				ipData2.VarType = 4;
				ipData2.ParamName = ipCurData.CurData.Name;
                ipData2.DBCode = ipCurData.CurData.DBCode;
				// The name test comes before the ParamCode test. With items in AddSysParam order,
				// Наработка is a float at byte 3, Причина an Int32 at 7, V1 a double at 11, V2 a
				// double at 19 and V a float at 27, ending at byte 30. BitConverter uses the
				// machine's byte order.
				if (ipData2.ParamName.ToLower().IndexOf("причин") >= 0)
				{
					Int32 iPQ = BitConverter.ToInt32(ipData.Response, Count);
					Count += 4;
					ipData2.CRValue.AddValue(1, 1, iTDT, DateTime.Now, iPQ, ipCurData);
				}
                else if (ipData2.CurData.ParamCode == 1 || ipData2.CurData.ParamCode == 5)
				{
					float iPQV = BitConverter.ToSingle(ipData.Response, Count);
					Count += 4;
					ipData2.CRValue.AddValue(1, 1, iTDT, DateTime.Now, iPQV, ipCurData);
				}
				else
				{
					Double iPQ = BitConverter.ToDouble(ipData.Response, Count);
					Count += 8;
					ipData2.CRValue.AddValue(1, 1, iTDT, DateTime.Now, iPQ, ipCurData);
				}
				iZnachCount++;
			}

            pQuery.ProgressPos++;
			return (0);
		}

		private void ReadCurrTimer(PriborQuery pQuery)
		{
			ProtData ipData;
            int iRezReq;
			int iErr, iTry;
			UInt32 iRegAdr, iDataLen;

			// ParamCode 49 reads the device clock from RegCurTime.
			if (pQuery.CurData.ParamCode == 49)
			{
				ipData = new ProtData(31);
				iErr = 0;
				iTry = 0;

				iRegAdr = RegCurTime;
				iDataLen = 4;

                ipData.AddReq(new byte[] { this.CurAddr, 0x03, ProtData.Hi(iRegAdr), ProtData.Lo(iRegAdr), 
                    ProtData.Hi(iDataLen), ProtData.Lo(iDataLen) });

				if (this.Device.OpenDevice() == -1)
				{
					MessageBox.Show("Нет связи с прибором - проверьте параметры соединения.", "Сообщение", MessageBoxButtons.OK);
				}
				else
				{
					pQuery.ProgressPos++;
					CurProject.CLog.WriteLogByCan(this.Device.cConnParam.sConnPrivate(), "Чтение времени прибора");
					do
					{
						iRezReq = cProtocol.Transmit(ipData);
						iTry++;
						if (iRezReq == -5)
						{
							iTry = 10;
						}
					} while (iRezReq != 0 && iTry < 2);
					pQuery.ProgressPos++;
					this.Device.CloseDevice();

					// Bytes 3 to 8 hold hour, day, month, year minus 2000, minute and second; the
					// year byte is shifted up by 2000.
					Int32 iYear = ipData.Response[6] + 2000, iMonth = ipData.Response[5], 
						iDay = ipData.Response[4], iHour = ipData.Response[3],
                        iMin = ipData.Response[7], iSec = ipData.Response[8];
					// An impossible date makes DateTime throw. The exception is swallowed, so no
					// value is added, but ProgressPos still advances afterwards.
					try
					{
                        DateTime iIstTime = new DateTime(iYear, iMonth, iDay, iHour, iMin, iSec);
                        
                        PriborData ipData1 = new PriborData();
                        ipData1.CurData = pQuery.CurData;
                        pQuery.CData.Items.Add(ipData1);
                        ipData1.DataType = 2;
                        ipData1.VarType = ipData1.CurData.VarType;
                        // The stored value is the device's own time, while both timestamps are the
                        // local current time.
                        ipData1.CRValue.AddValue(1, 1, DateTime.Now, DateTime.Now, iIstTime, pQuery);
					}
					catch
					{
					}
                    pQuery.ProgressPos++;
				}
			}
			else if (pQuery.CurData.ParamCode == 50)
			{
				ipData = new ProtData(31);
				iErr = 0;
				iTry = 0;

				// Same 10-register block ReadSerial uses. After the 8 serial bytes, reply bytes
				// 12, 13 and 14 hold the day, month and year minus 2000 of the software version
				// date.
				iRegAdr = RegCalibr;
				iDataLen = 10;

                ipData.AddReq(new byte[] { this.CurAddr, 0x03, ProtData.Hi(iRegAdr), ProtData.Lo(iRegAdr),
                    ProtData.Hi(iDataLen), ProtData.Lo(iDataLen) });

				if (this.Device.OpenDevice() == -1)
				{
					MessageBox.Show("Нет связи с прибором - проверьте параметры соединения.", "Сообщение", MessageBoxButtons.OK);
				}
				else
				{
					CurProject.CLog.WriteLogByCan(this.Device.cConnParam.sConnPrivate(), "Чтение версии ПО");
					do
					{
						iRezReq = cProtocol.Transmit(ipData);
						iTry++;
						if (iRezReq == -5)
						{
							iTry = 10;
						}
					} while (iRezReq != 0 && iTry < 2);
					this.Device.CloseDevice();

					Int32 iYear = ipData.Response[14] + 2000, iMonth = ipData.Response[13], 
						  iDay = ipData.Response[12];
					try
					{
                        DateTime iIstTime = new DateTime(iYear, iMonth, iDay);
                        PriborData ipData1 = new PriborData();
                        ipData1.CurData = pQuery.CurData;
                        ipData1.DataType = 2;
                        ipData1.VarType = ipData1.CurData.VarType;
                        pQuery.CData.Items.Add(ipData1);
                        ipData1.CRValue.AddValue(1, 1, DateTime.Now, DateTime.Now, iIstTime, pQuery);
					}
					catch
					{
					}
				}
			}
			else if (pQuery.CurData.ParamCode == 51)
			{
				ipData = new ProtData(31);
				iErr = 0;
				iTry = 0;

				// ParamCode 51 reads 2 registers at 0x601, with day, month and year minus 2000 in
				// reply bytes 4, 5 and 6.
				iRegAdr = 0x601;
				iDataLen = 2;

                ipData.AddReq(new byte[] { this.CurAddr, 0x03, ProtData.Hi(iRegAdr), ProtData.Lo(iRegAdr),
                    ProtData.Hi(iDataLen), ProtData.Lo(iDataLen) });

				if (this.Device.OpenDevice() == -1)
				{
					MessageBox.Show("Нет связи с прибором - проверьте параметры соединения.", "Сообщение", MessageBoxButtons.OK);
				}
				else
				{
					pQuery.ProgressPos++;
					CurProject.CLog.WriteLogByCan(this.Device.cConnParam.sConnPrivate(), "Чтение даты конфигурации");
					do
					{
						iRezReq = cProtocol.Transmit(ipData);
						// As in ReadCurrParam, a -2 result does not count toward the two attempts.
						if (iRezReq != -2) iTry++;
						if (iRezReq == -5)
						{
							iTry = 10;
						}
					} while (iRezReq != 0 && iTry < 2);
					pQuery.ProgressPos++;
					this.Device.CloseDevice();

					Int32 iYear = ipData.Response[6] + 2000, iMonth = ipData.Response[5],
						  iDay = ipData.Response[4];
					// This branch returns without adding a value when the exchange failed or the
					// date is impossible, and in that case the last ProgressPos step is skipped.
					if (iRezReq != 0) return;
					DateTime iIstTime;
					try
					{
						iIstTime = new DateTime(iYear, iMonth, iDay);
					}
					catch
					{
						return;
					}
					PriborData ipData1 = new PriborData();
					ipData1.CurData = pQuery.CurData;
					ipData1.DataType = 2;
					ipData1.VarType = ipData1.CurData.VarType;
					pQuery.CData.Items.Add(ipData1);
					ipData1.CRValue.AddValue(1, 1, DateTime.Now, DateTime.Now, iIstTime, pQuery);

					pQuery.ProgressPos++;
				}
			}
		}

        #region Функции перерисовки массивов

        private void RedrawArray(ArrayList pList, ref PriborQuery pQuery)
        {
            ProtData ipData;
            int iLog, iCount, iPosCount;
            PriborQuery ipCurData;
            DateTime iTDT = DateTime.Now;
            PriborData ipRealPrbData = pQuery.CData;
            // Creates one PriborData per item, as ReadCurrParam does. They are matched by position
            // below, so CData.Items is expected to start empty.
            for (iCount = 0; iCount < pQuery.Items.Count; iCount++)
            {
                ipCurData = (PriborQuery)pQuery.Items[iCount];
                PriborData ipData1 = new PriborData();
                ipData1.CurData = ipCurData.CurData;
                ipData1.DataType = 2;
                ipData1.VarType = 4;
                ipData1.ParamName = ipCurData.CurData.Name;
                ipData1.DBCode = ipCurData.CurData.DBCode;
                pQuery.CData.Items.Add(ipData1);
            }

            for (iLog = 0; iLog < pList.Count; iLog++)
            {
                // Values start at byte 7, after the 3 header bytes and the 4 timestamp bytes.
                int iPosStart = 7;
                ipData = (ProtData)pList[iLog];
                try
                {
                    // Daily, monthly and yearly records ignore the hour byte. For any other type
                    // iTDT keeps the previous record's time, or the current time for the first
                    // record.
                    if (pQuery.CurData.TypeArh == 3)
                    {
                        // Записываем время для суточного архива
                        iTDT = new DateTime(ipData.Response[6] + 2000, ipData.Response[5], ipData.Response[4]);
                    }
                    else if (pQuery.CurData.TypeArh == 2)
                    {
                        // Записываем время для часового архива
                        iTDT = new DateTime(ipData.Response[6] + 2000, ipData.Response[5], ipData.Response[4],
                            ipData.Response[3], 00, 00);
                    }
                    else if (pQuery.CurData.TypeArh == 4)
                    {
                        // Записываем время для месячного архива
                        iTDT = new DateTime(ipData.Response[6] + 2000, ipData.Response[5], ipData.Response[4]);
                    }
                    else if (pQuery.CurData.TypeArh == 9)
                    {
                        // Записываем время для годового архива
                        iTDT = new DateTime(ipData.Response[6] + 2000, ipData.Response[5], ipData.Response[4]);
                    }
                }
                catch
                {
                    // A record with an impossible timestamp is skipped whole, so none of its
                    // values are stored.
                    continue;
                }

                iPosCount = 0;
                PriborData ipData2;
                for (iCount = 0; iCount < pQuery.Items.Count; iCount++)
                {
                    ipCurData = (PriborQuery)pQuery.Items[iCount];
                    ipData2 = (PriborData)ipRealPrbData.Items[iPosCount];
                    // Decoding matches ReadCurrParam except that only ParamCode 1 is a float. In
                    // AddSysParam order for nArh 2: float at 7, Int32 at 11, doubles at 15 and 23,
                    // ending at byte 30 inside the 28-byte block.
                    if (ipData2.ParamName.ToLower().IndexOf("причин") >= 0)
                    {
                        Int32 iPQV1 = BitConverter.ToInt32(ipData.Response, iPosStart);
                        iPosStart += 4;
                        ipData2.CRValue.AddValue(1, 1, iTDT, DateTime.Now, iPQV1, ipCurData);
                    }
                    else if (ipData2.CurData.ParamCode == 1)
                    {
                        float iPQV2 = BitConverter.ToSingle(ipData.Response, iPosStart);
                        iPosStart += 4;
                        ipData2.CRValue.AddValue(1, 1, iTDT, DateTime.Now, iPQV2, ipCurData);
                    }
                    else
                    {
                        Double iPQV3 = BitConverter.ToDouble(ipData.Response, iPosStart);
                        iPosStart += 8;
                        ipData2.CRValue.AddValue(1, 1, iTDT, DateTime.Now, iPQV3, ipCurData);
                    }
                    // Each item is marked as read once per decoded record, so items stay unmarked
                    // when no record decodes.
                    ipCurData.ReadStatus = 1;
                    iPosCount++;
                }
            }
        }

        /// <summary>
        /// Перерисовка массива сообщений.
        /// </summary>
        /// <param name="pList"></param>
        /// <param name="pQuery"></param>
        private void RedrawArrayMess(ArrayList pList, ref PriborQuery pQuery)
        {
            ProtData ipData;
            int iLog, iCount;
            DateTime iTDT = DateTime.Now;
            DateTime iTDTOld = DateTime.Now;
            PriborData ipRealPrbData = pQuery.CData;
            // All log lines go into this one holder, added once to CData.Items, each line with its
            // own timestamp.
            PriborData ipData1 = new PriborData();
            ipData1.CurData = pQuery.CurData;
            ipData1.DBCode = pQuery.CurData.DBCode;
            ipData1.DataType = 2;
            ipData1.ParamName = pQuery.CurData.Name;
            ipData1.VarType = 8;
            pQuery.CData.Items.Add(ipData1);
            for (iLog = 0; iLog < pList.Count; iLog++)
            {
                ipData = (ProtData)pList[iLog];
                try
                {
                    // A timestamp equal to the previous stored one is moved on by one minute,
                    // comparing against the already shifted value. For three lines in the same
                    // hour, the first keeps the hour, the second gets minute 1, and the third is
                    // compared with minute 1, differs, and so keeps the bare hour.
                    iTDT = new DateTime(ipData.Response[6] + 2000, ipData.Response[5], ipData.Response[4],
                        ipData.Response[3], 00, 00);
                    // Перерасчитываем дату если она одинакова для всех записей
                    if (iTDT == iTDTOld)
                        iTDT = iTDT.AddMinutes(1);
                }
                catch
                {
                    continue;
                }

                int iPosCount = 0;
                string MessT = "";
                ProtData ipDataMes = new ProtData(31);
                // Text bytes are taken from index 7 up to two bytes before CountResp, stopping at
                // the first zero byte; a zero at byte 7 gives an empty line that is still stored.
                for (iCount = 7; iCount < ipData.CountResp - 2; iCount++)
                {
                    if (ipData.Response[iCount] != 0)
                    {
                        ipDataMes.AddRes(new byte[] { ipData.Response[iCount] });
                    }
                    else break;
                }
                // The collected bytes are decoded with code page 1251 (Windows Cyrillic).
                MessT = Encoding.GetEncoding(1251).GetString(ipDataMes.Response, 0, ipDataMes.CountResp);
                ipData1.CRValue.AddValue(1, 1, iTDT, DateTime.Now, MessT, pQuery);
                iTDTOld = iTDT;
                iPosCount++;
            }
        }
        #endregion

        /// <summary>
        /// Вспомогательная функция отвечающая на вопрос какие протоколы может поддерживать вычислитель 
        /// </summary>
        /// <param name="pNProt">Протокол опроса.</param>
        /// <returns>1, если протокол поддерживается, иначе 0.</returns>
        public override int CheckExProtocol(ProtocolType pNProt)
        {
            if (pNProt == ProtocolType.ModBus)
            {
                return (1);
            }
            return (0);
        }

        /// <summary>
        /// Получить максимальное значение прогресса опроса
        /// </summary>
        /// <param name="pQuery"></param>
        /// <returns></returns>
        public override int GetProgressMax(PriborQuery pQuery)
        {
            // Estimates how many records fall between dtBeg and dtEnd, for use as the progress
            // maximum; unlisted archive types give 5. A span of 2 days on the hourly archive gives
            // 48. For monthly, 95.5 days casts to 95 before the division, so 95 / 30 = 3.
            int iProgress = 5;
            TimeSpan iTS = pQuery.dtEnd - pQuery.dtBeg;
            if (pQuery.CurData.TypeArh == 2)
            {
                // Часовой
                iProgress = (int)iTS.TotalHours;
            }
            else if (pQuery.CurData.TypeArh == 3)
            {
                // Суточный
                iProgress = (int)iTS.TotalDays;
            }
            else if (pQuery.CurData.TypeArh == 4)
            {
                // Месячный
                iProgress = (int)iTS.TotalDays / 30;
            }
            else if (pQuery.CurData.TypeArh == 5)
            {
                // Годовой
                iProgress = (int)iTS.TotalDays / 30;
            }
            else if (pQuery.CurData.TypeArh == 7)
            {
                // Регламентный
                iProgress = (int)iTS.TotalDays;
            }
            else if (pQuery.CurData.TypeArh == 8)
            {
                // Сообщения
                iProgress = (int)iTS.TotalDays;
            }
            else if (pQuery.CurData.TypeArh == 9)
            {
                // Годовой
                iProgress = (int)iTS.TotalDays / 360;
            }
            else if (pQuery.CurData.TypeArh == 0)
            {
                // Мгновенные
                iProgress = 3;
            }
            // A reversed range gives a negative count that is flipped, so daily with dtEnd 10 days
            // before dtBeg gives 10.
            if (iProgress < 0) iProgress = Math.Abs(iProgress);
            return (iProgress);
        }
    }
}
