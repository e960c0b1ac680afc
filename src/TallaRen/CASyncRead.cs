/*
 * Runs the read queue of one connection on its own thread. AddTask appends queries to ReqList
 * under LockObj, and StartTask launches Execute, which works the head of the list until it is
 * empty. For a ready query it opens or reuses one ConnectionDevice, builds a device object through
 * Prepare, checks the serial number, reads current or archive data and saves it through SaveResult
 * under the static LockSave. ReleaseData and SetStatus push status through the query tree. When
 * the queue empties, the device is destroyed and the channel is deregistered.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using HTA_NET;
using System.Threading;
using System.Windows.Forms;

namespace WelviDex.TallaRen
{
    /// <summary>
    /// Асинхронный класс контроля соединения, поиска и обмена данными с приборами
    /// </summary>
    public class CASyncRead
    {

        #region public
        /// <summary>
        /// Guards ReqList: AddTask, the head read, the removals and the reordering in Execute all
        /// take it.
        /// </summary>
        public Object LockObj;
        /// <summary>
        /// One lock for all connections and the XML server: one save's values are added and
        /// written to the project's DataModule before the next save begins
        /// </summary>
        public static Object LockSave = new Object();

        /// <summary>
        /// Очередь с запросами
        /// </summary>
        public ArrayList ReqList;
        /// <summary>
        /// Must be set before StartTask. Its sConnPrivate() text names the log channel and the
        /// CTaskProc.MRead entry removed when Execute ends. Its tConn decides whether radio
        /// addresses are reapplied per query.
        /// </summary>
        public ConnParam Connection;

        public string SName;
        private ClassLog CLog;
        #endregion
        #region private + data

        public CASyncRead(ClProject pProject, ClassLog pLog)
        {
            CurProject = pProject;

            ReqList = new ArrayList();
            LockObj = new Object();
            CLog = pLog;
        }

        public void SetLog()
        {
            CLog.AddLog(Connection.sConnPrivate());

        }
        /// <summary>
        /// ProgressPos restarts at 0 on every enqueue. IndexOf &gt; 0 sets bFirstReq only when
        /// "Компакт201" is found after the first character of InfoPrb.
        /// </summary>
        public void AddTask(PriborQuery pPrbQuery)
        {
            lock (LockObj)
            {
                pPrbQuery.ProgressPos = 0;
                ReqList.Add(pPrbQuery);
                if (pPrbQuery.InfoPrb.IndexOf("Компакт201") > 0)
                    pPrbQuery.bFirstReq = true;
                else pPrbQuery.bFirstReq = false;
            }
        }

        #endregion


        #region Выполнение запросов

        /// <summary>
        /// Set by Prepare. ReleaseData also reads it, and while it is still null it maps to StReq
        /// 4.
        /// </summary>
        private PriborClass CPribor;
        private ClProject CurProject;
        private PriborQuery cQuery;
        /// <summary>
        /// Created for the first ready query and kept for every later one until the queue empties,
        /// then destroyed at the end of Execute.
        /// </summary>
        private ConnectionDevice CDevice;


        public void StartTask()
        {
            CurThread = new Thread(this.Execute);
            CurThread.Start();
        }
        public Thread CurThread;



        /// <summary>
        /// Clears CurAddQuery on the query's data and, recursively, on every child in Items.
        /// </summary>
        private void DelQuery(PriborQuery pQuery)
        {
            pQuery.CurData.CurAddQuery = null;
            for (int i = 0; i < pQuery.Items.Count; i++)
            {
                PriborQuery pq = (PriborQuery)pQuery.Items[i];
                DelQuery(pq);
            }
        }

        public TaskProcessor CTaskProc;
        public void Execute()
        {
            int res = 0;


            // Each pass handles the head of ReqList. Queries with AddMode not 0 are rotated to the
            // tail, so the loop polls every 500 ms until they become ready or are cancelled.
            while (ReqList.Count > 0)
            {
                CLog.WriteLogByCan(Connection.sConnPrivate(), "Чтение архива");


                lock (LockObj)
                    cQuery = (PriborQuery)ReqList[0];

                // Cancellation is checked before any I/O. ReleaseData must run before
                // SetStatus(6), because it reads ReadStatus -4 to choose StReq 6.
                if (cQuery.BreakRead == 1)
                {
                    cQuery.BreakRead = 0;
                    cQuery.ReadStatus = -4;
                    ReleaseData(cQuery, 1);
                    SetStatus(cQuery, 6);
                    DelQuery(cQuery);
                    lock (LockObj)
                        ReqList.Remove(cQuery);
                    continue;
                }

                if (cQuery.AddMode == 0)
                {
                    if (CDevice == null)
                    {
                        ConnParam cp = cQuery.CurData.GetConnection();
                        CDevice = FabricaClass.CreateConnection(cp.tConn);
                        CDevice.CLog = CLog;
                        CDevice.SetConnection(cp);
                        CDevice.cQuery = cQuery;
                        res = CDevice.OpenDevice();
                        CLog.WriteLogByCan(Connection.sConnPrivate(), "Прошла попытка открыть соединение");
                        // Opening may take long, so BreakRead is checked again. The opened device
                        // stays in CDevice for later queries even when this one is cancelled.
                        if (cQuery.BreakRead == 1)
                        {
                            cQuery.BreakRead = 0;
                            cQuery.ReadStatus = -4;
                            ReleaseData(cQuery, 1);
                            SetStatus(cQuery, 6);
                            DelQuery(cQuery);
                            lock (LockObj)
                                ReqList.Remove(cQuery);
                            continue;
                        }
                    }

                    else
                    {
                        CDevice.cQuery = cQuery;
                        // All radio meters share the channel "RADIO": each brings its own address.
                        if (Connection.tConn == ConnType.RadioConn)
                            CDevice.SetConnection(cQuery.CurData.GetConnection());
                        // A reused device is treated as already open.
                        res = 0;
                    }

                    if (res == 0)
                    {
                        CLog.WriteLogByCan(Connection.sConnPrivate(), "Соединение открыто");
                        cQuery.CurData.ParentQuery = null;
                        cQuery.CurData.CurAddQuery = null;
                        Prepare(out CPribor);



                        cQuery.InfoStat = "Идет чтение";
                        cQuery.WorkMode = 2;
                        cQuery.ProgressMax = CPribor.GetProgressMax(cQuery);
                        string strSNum;


                        // A failed serial read sets status 4 on the whole tree, which ReleaseData
                        // maps to StReq 5.
                        res = CPribor.ReadSerial(out strSNum);
                        if (res == 0)
                        {
                            string strSnCur = cQuery.CurData.GetSerialNum();
                            if (strSNum != strSnCur)
                            {
                                // StReq 555 marks the mismatch, but ReleaseData runs afterwards.
                                // With ReadStatus -3 and CPribor.Status neither -2 nor -3, it
                                // replaces the code with 9.
                                cQuery.CurData.StReq = 555;

                                CLog.WriteLogByCan(Connection.sConnPrivate(), "Обнаружен другой прибор");
                                SetStatus(cQuery, -3);
                                CUtils.PutMess("Обнаружен другой прибор");
                            }
                            else
                            {
                                if (cQuery.ReqType == Type_Requery.Current)
                                {
                                    res = CPribor.GetPrbCurrent(ref cQuery);

                                    if (res == 0)
                                        CUtils.PutMess(cQuery.CurData.GetNameWithPribor() + "; Данные прочитаны");
                                }
                                else
                                {

                                    res = CPribor.GetPrbArhive(ref cQuery);
                                    if (res == 0)
                                        CUtils.PutMess(cQuery.CurData.GetNameWithPribor() + "; Прочитано " + cQuery.GetDescrRetVal());
                                }

                                CLog.WriteLogByCan(Connection.sConnPrivate(), "Сохранение результатов");
                                // SaveResult is called whatever result the current or archive read
                                // returned.
                                SaveResult();
                            }
                        }
                        else SetStatus(cQuery, 4);
                    }
                    else
                    {
                        CUtils.PutMess("Не удалось открыть соединения");
                        CLog.WriteLogByCan(Connection.sConnPrivate(), "Соединение не открыто");
                        SetStatus(cQuery, 4);
                    }

                    CLog.WriteLogByCan(Connection.sConnPrivate(), "Чтение завершено");
                    // Runs on success and failure alike, before the query leaves ReqList and its
                    // data's ListQuery.
                    ReleaseData(cQuery, 1);
                    CLog.WriteLogByCan(Connection.sConnPrivate(), "Завершение задания");

                    lock (LockObj)
                        ReqList.Remove(cQuery);
                    cQuery.CurData.ListQuery.Remove(cQuery);
                }
                else
                {
                    // Moving the query to the tail lets other queued queries run first. The sleep
                    // keeps the loop from spinning when only waiting queries remain.
                    lock (LockObj)
                    {
                        ReqList.Remove(cQuery);
                        ReqList.Add(cQuery);
                    }

                    Thread.Sleep(500);
                }

            }
            if (CDevice != null)
                CDevice.Destroy();
            CDevice = null;
            // The reader that leaves MRead empty calls ButStop on the main form.
            CTaskProc.MRead.Remove(Connection.sConnPrivate());
            if (CTaskProc.MRead.Count == 0)
                CurProject.CProjectLib.CMainForm.ButStop();
            CLog.CloseLogCanal(Connection.sConnPrivate());
        }



        /// <summary>
        /// Writes the same status to the query and recursively to all its child queries.
        /// </summary>
        private void SetStatus(PriborQuery pQuery, int pStatus)
        {
            PriborQuery pd;
            int i;
            int count = pQuery.Items.Count;

            pQuery.ReadStatus = pStatus;

            for (i = 0; i < count; i++)
            {
                pd = (PriborQuery)pQuery.Items[i];
                SetStatus(pd, pStatus);
            }
        }

        /// <summary>
        /// Создание объекта прибора для текущего запроса
        /// </summary>
        /// <param name="pPribor"></param>
        private void Prepare(out PriborClass pPribor)
        {
            ConnParam cp = cQuery.CurData.GetConnection();

            pPribor = FabricaClass.CreatePribor(cp.PrbType,
                cp.ProtType,
                CDevice);

            // The byte cast keeps only the low 8 bits, so an address of 300 would become 44;
            // addresses must be 0 to 255.
            pPribor.CurAddr = (byte)cQuery.CurData.GetConnection().PriborAddr;


            pPribor.CurData = cQuery.CurData;
            pPribor.CurProject = CurProject;

        }


        private void ReleaseData(PriborQuery pQuery, int nLev)
        {
            // Karat2001 data shares a reference-counted RNote on its parent. Only the top-level
            // call (nLev 1) decrements nLink, and children are visited with nLev 2, so one query
            // releases one reference. The note is cleared when the count reaches 0.
            if (pQuery.CurData.GetConnection().PrbType == PriborType.Karat2001)
            {
                if (nLev == 1)
                {
                    if (pQuery.CurData.PParent.RNote != null)
                    {
                        pQuery.CurData.PParent.RNote.nLink--;

                        if (pQuery.CurData.PParent.RNote.nLink == 0)
                            pQuery.CurData.PParent.RNote = null;
                    }
                }
            }

            int i;
            for (i = 0; i < pQuery.Items.Count; i++)
            {
                PriborQuery pd = (PriborQuery)pQuery.Items[i];

                ReleaseData(pd, 2);
            }

            pQuery.CurData.CurAddQuery = null;


            // The static GBreak flag overrides every per-query result with StReq 6. Otherwise the
            // first matching test wins. For example, ReadStatus 1 with CPribor.Status 0 gives
            // StReq 2, while CPribor.Status -2 gives 4 even when ReadStatus is 1. A ReadStatus
            // matching no test leaves StReq unchanged.
            if (PriborQuery.GBreak == 1)
                pQuery.CurData.StReq = 6;
            else
            {

                if (pQuery.ReadStatus == -1 || pQuery.ReadStatus == 4) pQuery.CurData.StReq = 5;//Нет связи
                else if (pQuery.ReadStatus == -4) pQuery.CurData.StReq = 6; //прервано пользователем
                else if (CPribor == null) pQuery.CurData.StReq = 4;
                else if (CPribor.Status == -2) pQuery.CurData.StReq = 4;
                else if (CPribor.Status == -3) pQuery.CurData.StReq = 5;//Был другой прибор
                else if (pQuery.ReadStatus == 1) pQuery.CurData.StReq = 2;//Все прочитано
                else if (pQuery.ReadStatus == -2) pQuery.CurData.StReq = 4;//Ошибка в запросах данных
                else if (pQuery.ReadStatus == 0) pQuery.CurData.StReq = 5;
                else if (pQuery.ReadStatus == -3) pQuery.CurData.StReq = 9;
            }
            // The project form is refreshed only when it currently lists this data node.
            if (CurProject.CPForm.CurData != null && CurProject.CPForm.CurData.Contains(pQuery.CurData))
                CurProject.CPForm.CFormProj.ProcStatus(pQuery.CurData);
        }

        #endregion

        #region Сохранение результата

        /// <summary>
        /// Сохранение прочитанных данных
        /// </summary>
        public void SaveResult()
        {
            // LockSave is shared with ClassServerXML.AddXMLData, so one save's values are fully
            // added before another save starts. PriborData.sConn is static and is set inside the
            // lock, so a concurrent SaveResult on another connection cannot replace it during this
            // AddHDAData call.
            lock (LockSave)
            {
                PriborData.sConn = Connection.sConnPrivate();
                CurProject.AddHDAData(cQuery.CData, 1);
            }
        }

        #endregion



    }
}
