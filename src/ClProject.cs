/*
 * Keeps a metering project as a tree of TreeData nodes shown in a WinForms tree, stores it through
 * the dbFacade CBase and the DataModule DM1, and turns stored readings into grids and report
 * tables. ReadProject rebuilds the tree from refObject and refLink, MakeDataProp derives archive
 * types and full names, and UpdateItem gives each leaf the DBCode that keys its rows in Data,
 * DData and DataText. AddHDAData writes polled values, and the Do* and GetItem* methods read them
 * back; these methods share DM1's result tables and the MParam column list under LockThis. Polling
 * goes through TaskProcessor and is started by hand, by timer or for gaps.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using System.IO;
using System.Data;
using System.Data.OleDb;
using System.Globalization;
using System.Threading;
using OPCClient;
using FastReport;
using System.Collections.Generic;
using WelviDex.TreeLogic;
using WelviDex.TallaRen;
using DatabaseLib;
using System.Data.SQLite;

namespace WelviDex
{
    /// <summary>
    /// MaxDataCode is static, so each new instance's constructor resets the counter for every
    /// instance.
    /// </summary>
    public class ClProject
    {
        public static int AppTerm = 0;
        /// <summary>
        /// Source of the settings read here: column widths and number formats (MColWidth), the
        /// month report template path, the TCP port and the polling interval in minutes.
        /// </summary>
        public ProjectLib CProjectLib = null;
        /// <summary>
        /// Form-side partner created in the constructor. This class reads from it the selected node
        /// (CurData, CurNode), the top node and data, and the controls of CFormProj.
        /// </summary>
        public FormProc CPForm = null;
        public string ProjectName;
        public string ProjectFileName;
        public string NServer;
        public string NDataBase;
        public bool BDataBase;
        public bool BMnemoStart;
        /// <summary>
        /// Set to 1 by the constructor and by Stop, and to 2 by Start, so it shows whether the
        /// scheduled polling timer runs.
        /// </summary>
        public int Mode;
        public int iLevel;
        public int CurMyIndex = 1;
        /// <summary>
        /// SaveProject resets it to 0 after its commit.
        /// </summary>
        public int ProjectChange = 0;//Признак того, что проект изменился
        int iPos;
        /// <summary>
        /// Shared counter for device DataCodes. GetNextDataCode hands out values from it, ReadTree
        /// renumbers devices against it and ReadProject lifts it above the largest stored code.
        /// </summary>
        public static int MaxDataCode;
        System.Xml.XmlWriter CWriter;
        System.Xml.XmlReader MyXmlR;
        public TreeNode RootNode;
        public TreeLogic.TreeData RootData;
        TreeLogic.TreeData[] MClients;
        int lClient;
        public ClassLog CLog;
        public DateTime CurShowBeg;
        public DateTime CurShowEnd;
        public TreeNode CurShowNode;
        /// <summary>
        /// Holds the result tables of the last query (Data, DData, DataText, refProperty,
        /// TPriborRasp) and the cached Items table TItems. Readers here overwrite DM1.Data and then
        /// walk it row by row, so two such reads must not interleave. DoGetDataBranch, DoReport and
        /// ReadNullBlank do their reads inside LockThis.
        /// </summary>
        public DataModule DM1;
        public System.Windows.Forms.Timer MyTimerDA;
        public System.Windows.Forms.Timer MyTimerSave;
        /// <summary>
        /// Guards the shared DM1 tables and the report state. Callers first call SleepLock, which
        /// only waits for the lock to come free. They then take it with Monitor.Enter and release
        /// it in a finally block.
        /// </summary>
        private object LockThis = new object();

        StreamWriter CSWriter;
        BinaryWriter CBWriter;
        StreamReader CSReader;

        /// <summary>
        /// Copied from the constructor argument. The value 1 means an existing database file is
        /// opened and loaded during construction.
        /// </summary>
        int CreateMode;
        //Переменные для формирования отчетов
        public int BTypeBase = 1;
        /// <summary>
        /// Report period stored by DoReport. CreateBlank counts its blank rows from these fields,
        /// and ReadNullBlank sets DTBeg from the period last shown.
        /// </summary>
        private DateTime DTBeg;
        private DateTime DTEnd;
        /// <summary>
        /// Report body. For DoReport it holds PDate plus one column per MParam entry; for
        /// DoReportMonth it holds fixed device columns plus the parameters. Each report starts with
        /// a new table.
        /// </summary>
        public DataTable TReport;
        /// <summary>
        /// One-row header table. For DoReport it holds the device, the period, the integral totals
        /// and the three-row averages; for DoReportMonth it holds the parameters' unit names.
        /// </summary>
        public DataTable TReportTitle;
        /// <summary>
        /// One-row summary built by BuildTableTitle: per-parameter sums, the operating-time
        /// shortfall, and the requested, covered and empty ranges in hours.
        /// </summary>
        public DataTable TReportSumm;
        /// <summary>
        /// One-row table of the device properties flagged for reports, built by Create_Prop.
        /// </summary>
        public DataTable PropTable;
        OleDbDataAdapter CDAReport;
        public OleDbConnection MyConnection;
        private double[] MValFields;
        /// <summary>
        /// MValIntFields holds the integral totals that GetItemDataIntegral writes into the title
        /// row, indexed like MParam. Both arrays are reallocated with 100 entries before each table
        /// build.
        /// </summary>
        private double[] MValIntFields;
        /// <summary>
        /// Number of parameters GetItemStruct has appended. It is also the index of the entry just
        /// added, so it must equal MParam.Count when GetItemStruct starts; each outside caller
        /// clears MParam and sets this to 0 first. It is capped at 100.
        /// </summary>
        public int NFields;
        /// <summary>
        /// Raised by ReadTree from the ObjectSubCodes it reads.
        /// </summary>
        public int MaxElemCode = 0;
        private int[] mCodeFields;
        private float CWorkM = 0;
        /// <summary>
        /// Count of nodes below the root that the last SaveProject wrote.
        /// </summary>
        private int SavedNodes = 0;
        /// <summary>
        /// Span of the rows used for the three-row averages. GetItemData sets it and
        /// BuildTableTitle copies it into the title row.
        /// </summary>
        private DateTime CDTAVGBeg;
        private DateTime CDTAVGEnd;
        /// <summary>
        /// PDate of the last report row that kept data after GetItemData drops its empty rows.
        /// BuildTableTitle measures the covered range up to this date, and the IntegrD fill starts
        /// the day after it.
        /// </summary>
        private DateTime CDTExistEnd;
        /// <summary>
        /// Column list for the current grid or report, rebuilt by GetItemStruct or GetItemStruct_C.
        /// Each RecParam carries the column name, the item DBCode, the field and value types, and
        /// the sums and averages that GetItemData and BuildTableTitle share.
        /// </summary>
        public List<RecParam> MParam;
        //Для работы с Таблицами базы данных
        public ArrayList ListPlots;
        public ArrayList MDelNode;
        public Thread UpdateThread;
        public Thread ReadHDADataThread;
        public Thread SaveThread;
        /// <summary>
        /// Hours requested, covered by data and missing, computed in BuildTableTitle.
        /// </summary>
        private float ReqRange;
        private float ExistRange;
        private float ErrorRange;
        private float EmptyRange;
        /// <summary>
        /// Names SeekData has already passed in the current search. It must be cleared before each
        /// search so that suffix numbering starts fresh.
        /// </summary>
        private ArrayList MOList;
        private ArrayList MConnection;
        private SortedList MRead;
        public dbFacade CBase;
        /// <summary>
        /// refObject and refLink are loaded once by ReadProject. LinkView sorts refLink by
        /// ObjectMainCode, so ReadTree can fetch a node's links with FindRows on its ElemCode.
        /// </summary>
        private System.Data.DataTable refObject;
        private System.Data.DataTable refLink;
        private System.Data.DataView LinkView;
        /// <summary>
        /// Depth of the ReadTree recursion: raised on entry and lowered on exit.
        /// </summary>
        private int RecurseCount = 0;
        /// <summary>
        /// WriteLog writes only while this writer is set.
        /// </summary>
        StreamWriter CWr;
        /// <summary>
        /// Queues and runs read tasks. ProcTaskNode adds tasks for a node with a mode number, and
        /// ReleaseQue starts the queued work.
        /// </summary>
        public TaskProcessor cTaskProc;
        /// <summary>
        /// Status thread started after each read request. Each start replaces the previous
        /// reference without waiting for that thread.
        /// </summary>
        private Thread MessUpd;
        public ClassTCPServer CTCPServer;
        /// <summary>
        /// Created by Start and disposed by Stop. Its callback StartTask runs on a thread-pool
        /// thread.
        /// </summary>
        private System.Threading.Timer AdviseTimer;
        /// <summary>
        /// Returns the counter and then advances it. Starting from 5, three calls return 5, 6 and 7
        /// and leave the counter at 8.
        /// </summary>
        public static int GetNextDataCode()
        {
            int nRes = ClProject.MaxDataCode;
            ClProject.MaxDataCode++;
            return nRes;
        }
        /// <summary>
        /// Month passed to GetItemDataMonth by DoReportMonth as the start of the reported month.
        /// </summary>
        public DateTime RepDate;
        /// <summary>
        /// Loop counters kept as fields. SeekData sets both afresh on each pass.
        /// </summary>
        private int nl,il;
        /// <summary>
        /// The build order matters. CPForm must exist before InitProject uses it, and CBase before
        /// DM1, which shares it. With pCreateMode 1, the file name is set and DM1 is loaded before
        /// the tree root is made; any other mode leaves loading to NewProject or ReadProject. The
        /// task processor is created after the log it is given.
        /// </summary>
        public ClProject(string pName, ProjectLib pProjectLib,
                            string FileName, int pCreateMode)
        {
            CProjectLib = pProjectLib;
            CreateMode = pCreateMode;
            ProjectName = pName;
            NServer = "";
            NDataBase = "";
            Mode = 1;
            CurMyIndex = 1;
            MClients = new TreeData[50000];
            lClient = 1;
            // Resets the static code counter, which every instance shares.
            MaxDataCode = 0;
            BMnemoStart = false;
            MyTimerDA = new System.Windows.Forms.Timer();
            MyTimerDA.Enabled = false;
            MyTimerDA.Interval = 120000;
            MyTimerDA.Tick += new System.EventHandler(MyTimerDA_Tick);
            ListPlots = new ArrayList();
            LockThis = new object();
            iPos = 0;
            string sGUID = "{B158641B-142F-4459-9708-63DA5916BEA6}";
            Guid ClassGuid = new Guid(sGUID);
            Type CType = Type.GetTypeFromCLSID(ClassGuid);
            string sPath = Path.GetDirectoryName(Application.ExecutablePath);
            CLog = new ClassLog();
            ProjectChange = 0;
            //Инициализация таймера для выполнения операций с базой данных
            MyTimerSave = new System.Windows.Forms.Timer();
            MyTimerSave.Enabled = false;
            MyTimerSave.Interval = 60000;
            MyTimerSave.Enabled = true;
            //Объекты для построения отчетов
            MParam = new List<RecParam>();
            MDelNode = new ArrayList();
            MOList = new ArrayList();
            MRead = new SortedList();
            CPForm = new FormProc(this);
            CBase = new dbFacade();
            DM1 = new DataModule(CBase);
            DM1.CBase = CBase;
            if (pCreateMode == 1)
            {
                CBase.Filename = FileName;
                DM1.LoadData();
            }
            InitProject();
            SaveReadData DD = new SaveReadData(this.fSavePrbData);
            cTaskProc = new TaskProcessor(this,CLog);
            // The field is static, so every device class the factory creates sees this project's
            // settings. A later project replaces the value.
            FabricaClass.cProjectLib = CProjectLib;
        }
        /// <summary>
        /// The root TreeData of type Project is created and named, then handed to the form. The
        /// form's resulting top node becomes RootNode, so RootNode is only valid after AddRoot.
        /// </summary>
        private void InitProject()
        {
            CPForm.InitForm(this); //Инициализация окна с проектом
            RootData = new TreeLogic.TreeData(this, TreeLogic.TreeData.Project,1);
            RootData.Name = "Проект";
            CPForm.AddRoot(RootData);
            RootNode = CPForm.TopNode;
        }
        ~ClProject()
        {
        }
        /// <summary>
        /// Closes the log first. Then it aborts the worker thread of each asynchronous read in the
        /// task processor's MRead list.
        /// </summary>
        public void Dispose()
        {
            CLog.CloseLog();
            for (int i = 0; i < cTaskProc.MRead.Count; i++)
            {
                CASyncRead ARead = (CASyncRead)cTaskProc.MRead.GetByIndex(i);
                ARead.CurThread.Abort();
            }
        }
        /// <summary>
        /// Line format: the current local date-time, " | ", then the message.
        /// </summary>
        public void WriteLog(string pMess)
        {
            if (CWr != null) CWr.WriteLine(System.DateTime.Now.ToString() + " | "
                                               + pMess);
        }
        /// <summary>
        /// True while any of SaveThread, UpdateThread or ReadHDADataThread is alive. All three
        /// fields must be assigned first; a null one throws NullReferenceException.
        /// </summary>
        public bool IsWaitThread()
        {
            if (SaveThread.IsAlive || UpdateThread.IsAlive || ReadHDADataThread.IsAlive)
            {
                return true;
            }
            else return false;
        }
        public void WaitThreads(int pThread)
        {
        }

        void MyTimerDA_Tick(object Sender, System.EventArgs e)
        {
        }
        /// <summary>
        /// Waits for the lock to be free for at most ten rounds of a 100 ms TryEnter plus a 100 ms
        /// sleep, about two seconds. It never returns holding the lock: on success it releases it
        /// at once, and on timeout it just returns. Callers therefore still take the lock with
        /// Monitor.Enter, which can then block without limit.
        /// </summary>
        public void SleepLock(object LObject)
        {
            for (int i = 0; i < 10; i++)
            {
                if (Monitor.TryEnter(LObject,100))
                {
                    Monitor.Exit(LObject);
                    return;
                }
                else Thread.Sleep(100);
            }
        }
        public void BegUpdate()
        {
        }
        public void EndUpdate()
        {
        }
        /// <summary>
        /// Depth-first search that returns the first node whose lower-cased text contains sNode. A
        /// node is tested before its children, and children are tested in order. Only the node text
        /// is lowered, so sNode must be lower case to match, as with "помесячный". Returns null
        /// when nothing matches.
        /// </summary>
        public TreeNode FindMonthNode(TreeNode pNode, string sNode)
        {
            int Cnt = pNode.Nodes.Count;
            for (int i = 0; i < Cnt; i++)
            {
                TreeNode CNode = pNode.Nodes[i];
                if (CNode.Text.ToLower().IndexOf(sNode) >= 0)
                {
                    return CNode;
                }
                TreeNode FNode = null;
                if (CNode.Nodes.Count > 0) FNode = FindMonthNode(CNode, sNode);
                if (FNode != null) return FNode;
            }
            return null;
        }
        //Сохранение проекта в БД
        public int SaveProject(string pFileName)
        {
            // An empty pFileName saves to ProjectFileName. The whole tree is written inside one
            // transaction, so all nodes are committed together. The method returns 0 whenever it
            // completes.
            if (pFileName != "") CBase.Filename = pFileName;
            else CBase.Filename = ProjectFileName;
            CBase.Open();
            DateTime TST = System.DateTime.Now;
            SavedNodes = 0;
            CBase.BeginTransaction();
            SaveTree(RootData);
            CLog.WriteLog("Comitbeg");
            CBase.CommitTransaction();
            CLog.WriteLog("Comitend");
            ProjectChange = 0;
            return 0;
        }


        /// <summary>
        /// Pre-order walk: each node saves itself through TreeData.SaveTree before its children.
        /// SavedNodes counts each child after its subtree is written, so the root is not counted. A
        /// root with two children, each with one child, gives 4.
        /// </summary>
        private void SaveTree(TreeData pData)
        {
            CLog.WriteLog("SaveTree begin "+pData.Name+"  "+pData.ElemCode.ToString());
            pData.SaveTree(ref CBase);
            CLog.WriteLog("SaveTree end " + pData.Name);
            int Cnt = pData.Items.Count;
            for (int i = 0; i < Cnt; i++)
            {
                TreeLogic.TreeData CData = (TreeLogic.TreeData)pData.Items[i];
                SaveTree(CData);
                SavedNodes++;
            }
        }

        /// <summary>
        /// Loads DM1's tables without reading any tree; the root made by the constructor stays the
        /// only node.
        /// </summary>
        public int NewProject()
        {
            DM1.LoadData();
            return 0;
        }
        /// <summary>
        /// Rebuilds the tree from the file. BeginUpdate and EndUpdate on the tree view bracket the
        /// whole load, so the view is redrawn once. bFillSchema is 1 only while refObject and
        /// refLink are read. ReadTree later calls refObject.Rows.Find, which needs a primary key on
        /// that table.
        /// </summary>
        public int ReadProject(String ProjectFileName)
        {
            CPForm.CFormProj.TWTreeMain.BeginUpdate();
            this.ProjectFileName = ProjectFileName;
            CBase.Filename = ProjectFileName;
            CBase.Open();
            CBase.bFillSchema = 1;
            refObject = CBase.Execute("SELECT * FROM refObject");
            refLink = CBase.Execute("SELECT * FROM refLink");
            LinkView = refLink.DefaultView;
            LinkView.Sort = "ObjectMainCode";

            CBase.bFillSchema = 0;
            TreeData MainData = RootData;
            DM1.LoadData();
            // The root is the first object with ObjectType 1. If there is none, the tree stays
            // empty and only the code counter is adjusted.
            DataRow[] FRows = refObject.Select("ObjectType = 1");
            if (FRows.Length > 0) //Нашли данные о главном элементе структуры
            {
                MainData.ElemCode = (int)FRows[0]["ObjectCode"];
                MainData.TypeReq = 3; //По умолчанию опрос часовых архивов
                MainData.Type = TreeLogic.TreeData.Project;
                MainData.bAdd = 0;
                MainData.bAddLink = 0;
                MainData.bChange = 0;
                ReadTree(MainData);
            }
            CPForm.CFormProj.TWTreeMain.EndUpdate();
            CPForm.TopNode.Expand();
            int TempCode = GetMaxCode();
            // Codes assigned from here on must not collide with stored ones: a MaxDataCode of 5
            // or 12 and a stored maximum of 12 give 13.
            if (ClProject.MaxDataCode <= TempCode) ClProject.MaxDataCode = TempCode + 1;
            return 0;
        }
        /// <summary>
        /// Recursive loader for the children of pData. For each link whose ObjectMainCode is
        /// pData.ElemCode, it looks up the object by ObjectSubCode and skips codes with no object
        /// row. It then creates the child TreeData, reads its properties, adds a tree node for
        /// visible nodes, and recurses into the child. Children are added in LinkView order.
        /// refLink must not contain a cycle, since nothing stops the recursion. Returns 0.
        /// </summary>
        public int ReadTree(TreeData pData)
        {
            int iCnt, i,iType,iTypeArh;
            string sName;
            DataRow CRow;
            DataRowView[] DRows = LinkView.FindRows(pData.ElemCode);
            iCnt = DRows.Length;
            TreeLogic.TreeData CData;
            RecurseCount++;
            TreeNode NNode;
            for (i = 0; i < iCnt; i++)
            {
                int iCode = (int)DRows[i]["ObjectSubCode"];
                // Raises MaxElemCode to code + 1 only when the code exceeds it. Codes 5, 7, 6 give
                // 6, 8, 8. A code equal to it, such as 6 after 5, leaves it at 6.
                if (iCode > MaxElemCode) 
                    MaxElemCode = iCode+1;
                CRow = refObject.Rows.Find(iCode);
                if (CRow != null)
                {
                    iType = (int)CRow["ObjectType"];
                    if (System.Convert.IsDBNull(CRow["ObjectName"])) sName = "Empty";
                    else sName = (string)CRow["ObjectName"];
                    iTypeArh = (int)CRow["ArhType"];
                    // Type 0 in the table means the child takes its parent's type.
                    if (iType == 0) iType = pData.Type;
                    CData = new TreeLogic.TreeData(this, iType,0);
                    pData.AddItem(CData);
                    CData.PParent = pData;
                    CData.ElemCode = iCode;
                    CData.TypeArh = iTypeArh;
                    // TreeData.MaxCode follows the same rule: it is raised to code + 1 only when a
                    // code exceeds it.
                    if (CData.ElemCode > TreeLogic.TreeData.MaxCode) TreeLogic.TreeData.MaxCode = CData.ElemCode + 1;
                    CData.Name = sName;
                    CData.ReadListProp(DM1);
                    if (CData.TechType == 1 && 
                        pData.pNode != null)
                    {
                        NNode = CPForm.CFormProj.AddSimpNode(pData.pNode, sName);
                        NNode.Text = sName;
                        NNode.Tag = CData;

                        // Devices with ArhType 10 read their connection settings here. The same
                        // test chooses the node's image.
                        if (iType == TreeLogic.TreeData.Pribor)
                        {
                            if (iTypeArh == 10)
                            {
                                CData.ReadConn(DM1);
                                NNode.ImageIndex = 77;
                                NNode.SelectedImageIndex = 77;
                            }
                            else
                            {
                                NNode.ImageIndex = 57;
                                NNode.SelectedImageIndex = 57;
                            }
                            if(CData.TechType == 1)
                            {
                                // Makes device DataCodes unique and rising in load order. With the
                                // counter at 4, a stored 2 becomes 4 and the counter becomes 5; a
                                // stored 9 is kept and the counter becomes 10. A code of -1 is
                                // left alone.
                                if (CData.DataCode != -1)
                                {
                                    if (CData.DataCode < ClProject.MaxDataCode)
                                    {
                                        CData.DataCode = ClProject.MaxDataCode;
                                        ClProject.MaxDataCode++;
                                    }
                                    else ClProject.MaxDataCode = CData.DataCode + 1;
                                }
                            }
                            CData.ReadBranch(DM1);
                            // For ArhType 10 devices, a non-empty AddDisplay is shown in brackets
                            // after the name.
                            if (CData.TypeArh == 10 && CData.AddDisplay != "" && CData.AddDisplay != null) NNode.Text = NNode.Text + " (" + CData.AddDisplay + ")";
                        }
                        else
                        {
                            NNode.ImageIndex = 57; 
                            NNode.SelectedImageIndex = 57;
                        }
                        CData.pNode = NNode;
                    }
                    else
                    {
                        int Cod = (int)CRow["objectcode"];
                    }
                    
                    // Devices and type-6 nodes get a dotted full name built from the parent's:
                    // parent "A" and child "B" give "A.B". Without a parent full name, the child's
                    // own name is used.
                    if (iType == TreeLogic.TreeData.Pribor || iType == 6)
                    {
                        if (pData.FullName != null) CData.FullName = pData.FullName +
                            "." + CData.Name;
                        else CData.FullName = CData.Name;
                    }
                    ReadTree(CData);
                }
            }
            RecurseCount--;
            return 0;
        }
        public void SaveDataToBase(object Sender, EventArgs e)
        {
        }
        /// <summary>
        /// Does nothing unless the form has a current node. AddMode 1 appends the device to the
        /// root; other modes expect it to be linked already. MakeDataProp then derives archive
        /// types and full names, and a tree node is added only for TechType 1.
        /// </summary>
        public void AddPribor(TreeData pDataPrb, int AddMode)
        {
            if (CPForm.CurData != null)
            {
                if (AddMode == 1)
                {
                    RootData.AddItem(pDataPrb);
                }
                MakeDataProp(pDataPrb);
                if (pDataPrb.TechType == 1) CPForm.AddNode(CPForm.TopNode, pDataPrb, AddMode);
            }
        }
        /// <summary>
        /// Inserts the device in front of PosData among the root's children. PosData must be a root
        /// child: otherwise IndexOf returns -1 and Insert throws ArgumentOutOfRangeException.
        /// </summary>
        public void AddPribor(TreeData pDataPrb, TreeData PosData)
        {
            if (CPForm.CurData != null)
            {
                RootData.Items.Insert(RootData.Items.IndexOf(PosData),pDataPrb);
                pDataPrb.PParent = RootData;
                MakeDataProp(pDataPrb);
                CPForm.AddNode(CPForm.TopNode, pDataPrb, 1);
            }
        }
        /// <summary>
        /// Добавление архивов в качестве дочернего устройства
        /// </summary>
        /// <param name="pPribor"></param>
        /// <param name="pArhiv"></param>
        public void AddArhiv(TreeData pPribor, TreeData pArhiv)
        {
            CPForm.AddNode(pPribor.pNode, pArhiv, 1);
        }
        
        public void UpdEditPribor()
        {
        }
        
        public void AddUSel()
        {
        }
        /// <summary>
        /// Normalises a subtree in place, top down. It first fixes pData's archive type. Each child
        /// then gets a dotted FullName from its parent, an archive and request type chosen from its
        /// name, and an OPCHead; children that have children are recursed into before the OPCHead
        /// step. A child's archive type comes from the first name test that matches, so the order
        /// of the tests decides overlaps.
        /// </summary>
        public void MakeDataProp(TreeData pData)
        {
            object CVal;
            string sKey, sName, sBlankName;
            TreeNode CNode;
            TreeData CData;
            int i, Cnt, ArhType;
            int SortNeed = 0;
            // A non-zero high byte marks a type set explicitly. Only the low byte is kept, so
            // 0x0203 becomes 3, and no name test runs.
            if ((pData.TypeArh & 0xFF00) > 0)
            {
                pData.TypeArh = (pData.TypeArh & 0xFF);
            }
            else if (pData.Name.IndexOf("Эльф") >= 0 || pData.Name.IndexOf("КАРАТ") >= 0 || pData.Name.IndexOf("КМ") >= 0 || pData.Name.ToLower().IndexOf("радио") >= 0)
            {
                // Device nodes recognised by model substrings in the name get TypeArh 10 and Type
                // 5, and (below) their FullName restarts at their own name.
                pData.TypeArh = 10;
                pData.Type = 5;
            }
            if (pData.TypeArh == 10)
            {
                // A device node, also one with an explicit type (SET-4TM), restarts its FullName.
                pData.FullName = pData.Name;
            }
            CData = null;
            Cnt = pData.Items.Count;
            for (i = 0; i < Cnt; i++)
            {
                CData = (TreeData)pData.Items[i];
                // FullName is the parent's FullName + '.' + Name, so "Прибор" and "T1" give
                // "Прибор.T1". A missing or empty parent FullName leaves the bare name.
                if (CData.PParent != null && CData.PParent.FullName != "" && CData.PParent.FullName != null) CData.FullName = CData.PParent.FullName + '.' + CData.Name;
                else CData.FullName = CData.Name;
                int CCnt = CData.Items.Count;
                // Children with children become devices (TreeData.Pribor) and get a request type.
                // They keep their own if it is non-zero, otherwise take the parent's if positive,
                // otherwise 1. PParent must be set for this step.
                if (CCnt > 0)
                {
                    CData.Type = TreeData.Pribor;
                    if(CData.TypeReq == 0) 
                        if(CData.PParent.TypeReq > 0) CData.TypeReq = CData.PParent.TypeReq;
                        else CData.TypeReq = 1;
                    //Дополнительные проверки для корректности архивов
                    if ((CData.TypeArh & 0xFF00) > 0)
                    {
                        CData.TypeArh = (CData.TypeArh & 0xFF);
                    }
                    else if (CData.Name.IndexOf("Эльф") >= 0 || CData.Name.IndexOf("КАРАТ") >= 0 || CData.Name.IndexOf("КМ") >= 0)
                    {
                        // Unlike the test applied to pData, this one has no "радио" case.
                        CData.TypeArh = 10;
                        CData.Type = 5;
                    }
                    else if (CData.Name.IndexOf("Мгновенные") >= 0) //Мгновешнные - текучие
                    {
                        CData.TypeArh = 0;
                    }
                    else if (CData.Name.IndexOf("ход") >= 0) //баланс расхода
                    {
                        // Any name containing "ход" lands here, including longer words that end in
                        // it. It is tested after "Мгновенные" and before every archive name.
                        CData.TypeArh = 0;
                    }
                    else if (CData.Name.IndexOf("Текущие") >= 0) //Текущие
                    {
                        CData.TypeArh = 0;
                    }
                    else if (CData.Name.IndexOf("Оперативный") >= 0) //Оперативный
                    {
                        CData.TypeArh = 1;
                        SortNeed = 1;
                    }
                    else if (CData.Name.ToLower().IndexOf("интегратор") >= 0)//интегратор
                    {
                        // An integrator under a parent whose name contains "компакт" is type 0
                        // unless its own name contains "месячный"; every other integrator is type
                        // 5. "интегратор" is tested before "месячный", so a monthly integrator is
                        // type 5, not 4.
                        if (CData.PParent.Name.ToLower().IndexOf("компакт") >= 0 && CData.Name.IndexOf("месячный") < 0) CData.TypeArh = 0;
                        else CData.TypeArh = 5;
                        SortNeed = 1;
                    }
                    else if (CData.Name.IndexOf("Таймер") >= 0)//таймер
                    {
                        CData.TypeArh = 0;
                    }
                    else if (CData.Name.IndexOf("Почасовой аварийный") >= 0)//Протокл Аварий почасовой
                    {
                        // Tested before the plain "часовой" and "суточный" names, so alarm
                        // archives get 6 or 7 rather than 2 or 3.
                        CData.TypeArh = 6;
                        SortNeed = 1;
                    }
                    else if (CData.Name.IndexOf("Посуточный аварийный") >= 0)//Протокл Аварий посуточный
                    {
                        CData.TypeArh = 7;
                        SortNeed = 1;
                    }
                    else if (CData.Name.IndexOf("часовой") >= 0)//Почасовой
                    {
                        CData.TypeArh = 2;
                        SortNeed = 1;
                    }
                    else if (CData.Name.IndexOf("суточный") >= 0)//Посуточный
                    {
                        CData.TypeArh = 3;
                        SortNeed = 1;
                    }
                    else if (CData.Name.IndexOf("месячный") >= 0)//помесячный
                    {
                        CData.TypeArh = 4;
                        SortNeed = 1;
                    }
                    else if (CData.Name.IndexOf("Журнал") >= 0)//Журнал
                    {
                        CData.TypeArh = 8;
                        SortNeed = 1;
                    }
                    else if (CData.Name.IndexOf("Годовой") >= 0)//Год
                    {
                        CData.TypeArh = 9;
                        SortNeed = 1;
                    }
                    else
                    {
                        // A group under an ArhType 10 device with no matching name becomes type
                        // 11. Under any other parent it inherits pData's type.
                        if (pData.TypeArh == 10) CData.TypeArh = 11; //Logi
                        else CData.TypeArh = pData.TypeArh;
                    }
                    // The recursion runs after the child's type is set. An ArhType 10 child
                    // therefore restarts its FullName in that call, and its own children build on
                    // the restarted name.
                    MakeDataProp(CData);
                }
                else
                {
                    // Leaves take their parent's archive type, except names containing "ход",
                    // which become 0. Their request type follows the same rule as for groups.
                    CData.TypeArh = pData.TypeArh;
                    if (CData.Name.IndexOf("ход") >= 0) //баланс расхода
                    {
                        CData.TypeArh = 0;
                    }
                    if (CData.TypeReq == 0) 
                        if(CData.PParent.TypeReq > 0) CData.TypeReq = CData.PParent.TypeReq;
                        else CData.TypeReq = 1;
                }
                // OPCHead is the text before the first dot of FullName, or empty if there is no
                // dot. If FullName contains "Устройства", everything through that first dot is cut
                // off; otherwise OPCHead is replaced by "Устройства". "Устройства.A.T" gives head
                // "Устройства" and FullName "A.T"; "A.T" gives head "Устройства" and keeps
                // FullName.
                int p = CData.FullName.IndexOf(".");

                if (p >= 0) CData.OPCHead = CData.FullName.Substring(0, p);
                else
                {
                    CData.OPCHead = "";
                }
                if (CData.FullName.IndexOf("Устройства") >= 0) CData.FullName = CData.FullName.Remove(0, p + 1);
                else CData.OPCHead = "Устройства";

            }
            // pData takes the OPCHead of its last child; with no children it gets an empty one.
            if (Cnt > 0)
            {
                pData.OPCHead = CData.OPCHead;
            }
            else
             {
                 pData.OPCHead = "";
             }
            // Sorting runs only when some child matched one of the archive names that set
            // SortNeed.
            if(SortNeed == 1)pData.SortNodesArh();
        }

       
        /// <summary>
        /// Stores one polled history block. A DataType 1 block is a container: each child is stored
        /// with pSave 2, then DM1.EndSave runs once for the batch. Otherwise VarType picks the
        /// writer: 3, 4 and 19 store numbers, 7 stores dates and 8 stores text; any other VarType
        /// writes nothing. Each writer runs under LockThis and ends with EndAdd. pSave 1 adds a
        /// final EndSave.
        /// </summary>
        public void AddHDAData(WelviDex.TallaRen.PriborData pPrbData, int pSave)
        {
            int i,Cod,LenPrm;
            DateTime LastTime = DateTime.MinValue;
            string PN = "";
            DataRow[] DRW = null;
            if (pPrbData.DataType == 1)
            {
                for (int v = 0; v < pPrbData.Items.Count; v++)
                {
                    PriborData CData1 = (PriborData)pPrbData.Items[v];
                    AddHDAData(CData1, 2);
                }
                DM1.EndSave();
            }
            else if (pPrbData.VarType == 3 || pPrbData.VarType == 4 || pPrbData.VarType == 19)
            {
                SleepLock(LockThis);
                {
                    Monitor.Enter(LockThis);
                    try
                    {
                        for (i = 0; i < pPrbData.CRValue.CArrayVal.Count; i++)
                        {
                            System.Globalization.DateTimeFormatInfo format =
                                     new System.Globalization.DateTimeFormatInfo();
                            format.DateSeparator = "/";
                            format.TimeSeparator = ":";
                            Cod = 0;
                            
                            if (Cod == 0)
                            {
                                double val = Convert.ToDouble(pPrbData.CRValue.CArrayVal.Values[i].Value);
                                LastTime = pPrbData.CRValue.CArrayVal.Values[i].Time;
                                DM1.AddValue(OleDbLib.tdnValue, pPrbData.DBCode,
                                                pPrbData.CRValue.CArrayVal.Values[i].Time,
                                                pPrbData.CRValue.CArrayVal.Values[i].CurTime,
                                                pPrbData.CRValue.Quality,
                                                val);
                            }
                            if (LastTime < pPrbData.CRValue.CArrayVal.Values[i].Time) LastTime = pPrbData.CRValue.CArrayVal.Values[i].Time;
                        }
                        // EndAdd gets the Time of the array's last value, or MinValue for an empty
                        // array, together with the current time.
                        DM1.EndAdd(OleDbLib.tdnValue, pPrbData.DBCode, LastTime, System.DateTime.Now);
                        CLog.WriteLogByCan(PriborData.sConn, "HDAAdvise Конец записи чисел");
                    }
                    finally
                    {
                        Monitor.Exit(LockThis);
                    }
                }
            }
            else if (pPrbData.VarType == 7)
            {
                SleepLock(LockThis);
                {
                    Monitor.Enter(LockThis);
                    try
                    {
                        for (i = 0; i < pPrbData.CRValue.CArrayVal.Count; i++)
                        {
                            DateTime CSTVal = Convert.ToDateTime(pPrbData.CRValue.CArrayVal.Values[i].Value);
                            LastTime = pPrbData.CRValue.CArrayVal.Values[i].Time;
                            // Dates are stored under the DBCode of CurData, while the number and
                            // text branches use the block's own DBCode.
                            DM1.AddDateValue(OleDbLib.tdnValue, pPrbData.CurData.DBCode,
                                            pPrbData.CRValue.CArrayVal.Values[i].Time,
                                            pPrbData.CRValue.CArrayVal.Values[i].CurTime,
                                            pPrbData.CRValue.Quality,
                                            CSTVal);
                            if (LastTime < pPrbData.CRValue.CArrayVal.Values[i].Time) LastTime = pPrbData.CRValue.CArrayVal.Values[i].Time;
                        }
                        DM1.EndAdd(OleDbLib.tdnValue, pPrbData.CurData.DBCode, LastTime, System.DateTime.Now);
                        CLog.WriteLogByCan(PriborData.sConn, "HDAAdvise Конец записи дат");
                    }
                    finally
                    {
                        Monitor.Exit(LockThis);
                    }
                }
            }
            else if (pPrbData.VarType == 8)
            {
                SleepLock(LockThis);
                {
                    Monitor.Enter(LockThis);
                    try
                    {
                        for (i = 0; i < pPrbData.CRValue.CArrayVal.Count; i++)
                        {
                            string CSTVal = Convert.ToString(pPrbData.CRValue.CArrayVal.Values[i].Value);
                            LastTime = pPrbData.CRValue.CArrayVal.Values[i].Time;
                            DM1.AddTextValue(1, pPrbData.DBCode,
                                            pPrbData.CRValue.CArrayVal.Values[i].Time,
                                            pPrbData.CRValue.CArrayVal.Values[i].CurTime,
                                            pPrbData.CRValue.Quality,
                                            CSTVal);
                        }
                        DM1.EndAdd(OleDbLib.tdnValue, pPrbData.DBCode, LastTime, System.DateTime.Now);
                        CLog.WriteLogByCan(PriborData.sConn, "HDAAdvise Конец записи строк");
                    }
                    finally
                    {
                        Monitor.Exit(LockThis);
                    }
                }
            }
            if (pSave == 1) DM1.EndSave();
            CLog.WriteLogByCan(PriborData.sConn, "HDAAdvise Конец записи");
        }

        /// <summary>
        /// Вывод данных за указанный период на экран
        /// </summary>
        /// <param name="pNode">Выводимый прибор</param>
        /// <param name="pDGV">Таблица для вывода</param>
        /// <param name="pDTBeg">Начало периода</param>
        /// <param name="pDTEnd">Конец периода</param>
        /// <param name="bType">тип вывода 1-дата, иначе дата начала и конца</param>
        public void DoGetDataBranch(TreeNode pNode, DataGridView pDGV, System.DateTime pDTBeg, System.DateTime pDTEnd, int bType)
        {
            // Rebuilds pDGV for one node and period. Columns come from GetItemStruct. Each
            // parameter's rows in [pDTBeg, pDTEnd) are read into DM1 one parameter at a time and
            // merged into grid rows by time, so all parameters of one time share a row. Numeric
            // values are formatted and added to that column's RecPlot, while error and state codes
            // become text. The period and node are kept for ReadNullBlank, and the whole build
            // runs under LockThis.
            Object CVal;
            System.DateTime CTime;
            DateTime LastTime;
            DateTime LastTimeI = DateTime.MinValue ;
            string sCName;
            int i,Cnt,Pos;
            
            DTBeg = pDTBeg;
            this.CurShowBeg = pDTBeg;
            this.CurShowEnd = pDTEnd;
            this.CurShowNode = pNode;
            // The field count is reset with the arrays because GetItemStruct appends to MParam at
            // index NFields.
            mCodeFields = new int[100];
            MValFields = new double[100];
            MValIntFields = new double[100];
            System.Globalization.DateTimeFormatInfo format =
                     new System.Globalization.DateTimeFormatInfo();
            format.DateSeparator = "/";
            LastTime = System.DateTime.MinValue;
            NFields = 0;
            string sDate;
            SleepLock(LockThis);
            {
               Monitor.Enter(LockThis);
               try
               {
                   pDGV.Columns.Clear();
                   string sValF = "";
                   MParam.Clear();
                   GetItemStruct((TreeData)pNode.Tag, ref MParam);
                   double fValF = 0;
                   // bType 1 shows one date column. Any other value shows a start and an end
                   // column, used for alarm spans.
                   if (bType == 1)
                   {
                       Pos = pDGV.Columns.Add("PDate", "Дата");
                       if (pNode.Text.IndexOf("Почасовой") >= 0) pDGV.Columns[Pos].Width = CProjectLib.MColWidth.GetWidth("Дата");
                       else pDGV.Columns[Pos].Width = CProjectLib.MColWidth.GetWidth("Дата");
                       pDGV.Columns[Pos].DefaultCellStyle.Format = "g";
                   }
                   else
                   {
                       Pos = pDGV.Columns.Add("PDate", "Дата начала");
                       pDGV.Columns[Pos].Width = 130;
                       Pos = pDGV.Columns.Add("PDateEnd", "Дата конца");
                       pDGV.Columns[Pos].Width = 130;
                   }
                   ListPlots.Clear(); 
                   for (i = 0; i < MParam.Count; i++)
                   {
                       RecPlot CPlot = null;

                       sCName = MParam[i].ParamName;
                       // Only columns whose FieldType is neither date (fdDCT) nor text (fdDAT) get
                       // a plot. Error and reason parameters get FieldType fdDAT from
                       // GetItemStruct, so they have no plot. Their VarType stays numeric, so they
                       // still read Data below and are turned into text in a branch that never
                       // touches CPlot.
                       if (MParam[i].FieldType != OleDbLib.fdDCT && MParam[i].FieldType != OleDbLib.fdDAT)
                       {
                           CPlot = new RecPlot();
                           ListPlots.Add(CPlot);
                           CPlot.Label = sCName;
                       }
                       pDGV.Columns.Add(MParam[i].ParamName, sCName);
                       pDGV.Columns[MParam[i].ParamName].Width = CProjectLib.MColWidth.GetWidth(sCName);
                       int ParamId = MParam[i].ParamCode;
                       TreeData pData = (TreeData)pNode.Tag;
                       // Table choice tests VarType first and FieldType second: numeric parameters
                       // read Data, fdDCT reads DData and fdDAT reads DataText. Each query result
                       // replaces the previous parameter's in DM1.
                       if (MParam[i].VarType != OleDbLib.fdDCT && MParam[i].VarType != OleDbLib.fdDAT)
                       {
                           if (bType == 1)
                           {
                               DM1.Data = CBase.Execute("Data", new Parameter("ItemID", ParamId), new Parameter("Time", ">=", pDTBeg), new Parameter("Time", "<", pDTEnd));
                           }
                           else
                           {
                               DM1.Data = CBase.Execute("Data", new Parameter("ItemID", ParamId), new Parameter("Time", ">=", pDTBeg), new Parameter("Time", "<", pDTEnd));
                           }
                           sValF = CProjectLib.MColWidth.GetFormat(sCName);
                           Cnt = DM1.Data.Rows.Count;
                       }
                       else if (MParam[i].FieldType == OleDbLib.fdDCT)
                       {
                           sValF = "";
                           DM1.DData = CBase.Execute("DData", new Parameter("ItemID", ParamId), new Parameter("Time", ">=", pDTBeg), new Parameter("Time", "<", pDTEnd));
                           Cnt = DM1.DData.Rows.Count;
                       }
                       else if (MParam[i].FieldType == OleDbLib.fdDAT)
                       {
                           sValF = "";
                           if (bType == 1)
                           {
                               DM1.DataText = CBase.Execute("DataText", new Parameter("ItemID", ParamId), new Parameter("Time", ">=", pDTBeg), new Parameter("Time", "<", pDTEnd));
                           }
                           else
                           {
                               DM1.DataText = DM1.Data = CBase.Execute("DataText", new Parameter("ItemID", ParamId), new Parameter("Time", ">=", pDTBeg), new Parameter("Time", "<", pDTEnd));
                           }
                           Cnt = DM1.DataText.Rows.Count;
                       }
                       else
                       {
                           Cnt = 0;
                           sValF = "";
                       }
                       // The column format is kept aside because the branches below overwrite
                       // sValF with each row's cell text.
                       string sFormat = sValF;
                       for (int j = 0; j < Cnt; j++)
                       {
                           sValF = sFormat;
                           //Очень важный кусок корректировать формат  в зависимости от типа данных
                           if (MParam[i].VarType != OleDbLib.fdDCT && MParam[i].VarType != OleDbLib.fdDAT)
                               CVal = DM1.Data.Rows[j]["Value"];
                           else if (MParam[i].FieldType == OleDbLib.fdDCT)
                               CVal = DM1.DData.Rows[j]["Value"];
                           else CVal = DM1.DataText.Rows[j]["Value"];

                           
                           if (!System.Convert.IsDBNull(CVal))
                           {
                               if (MParam[i].VarType != OleDbLib.fdDCT && MParam[i].VarType != OleDbLib.fdDAT)
                               {
                                   fValF = (double)CVal ;
                                   if (bType == 1)
                                       CTime = (DateTime)DM1.Data.Rows[j]["Time"];
                                   else
                                       CTime = (DateTime)DM1.Data.Rows[j]["LocalTime"];
                                   // Error and reason codes are decoded by device model, found in
                                   // the parameter node's FullName. One model uses a signed code,
                                   // another has its own table, and all others use the default
                                   // 32-bit table.
                                   if (MParam[i].ParamName.IndexOf("Причина ненаработки") >= 0 || MParam[i].ParamName.IndexOf("Ошибк") >= 0)
                                   {
                                       if (MParam[i].pData.FullName.IndexOf("КАРАТ-307") >= 0)
                                       {
                                           int Err = AConvert.ToIntDef(fValF, 0);
                                           sValF = GetKarat307Errors(Err);
                                       }
                                       else if (MParam[i].pData.FullName.IndexOf("КАРАТ-520") >= 0)
                                       {
                                           UInt32 uErr = AConvert.ToUIntDef(fValF, 0);
                                           sValF = GetKarat520Errors(uErr);
                                       }
                                       else                                            
                                       {
                                           UInt32 uErr = AConvert.ToUIntDef(CVal, 0);
                                           sValF = GetElfErrors(uErr);
                                       }
                                   }
                                   else if (MParam[i].ParamName.IndexOf("T") >= 0)
                                   {
                                       // Readings with "T" in the name that fall outside -200..800
                                       // show "Ошибка" and plot as 0. For example, 950 shows
                                       // "Ошибка", while 65.5 is formatted with the column format.
                                       if (fValF < -200 || fValF > 800)
                                       {
                                           sValF = "Ошибка";
                                           CPlot.AddPoint(CTime, 0);
                                       }
                                       else
                                       {
                                           sValF = fValF.ToString(sValF);
                                           CPlot.AddPoint(CTime, fValF);
                                       }
                                   }
                                   else if (MParam[i].ParamName.IndexOf("P") >= 0)
                                   {
                                       sValF = fValF.ToString(sValF);
                                       CPlot.AddPoint(CTime, fValF);
                                   }
                                   else if (MParam[i].ParamName.IndexOf("Состояние прибора") >= 0)
                                   {
                                       // Status and error-code bytes use GetKaratErrors8, with the
                                       // table chosen from the selected node's FullName rather
                                       // than the parameter's.
                                       int iErr = (int)fValF;
                                       if (CPForm.CurData.FullName.IndexOf("КАРАТ-М") >= 0) sValF = GetKaratErrors8(iErr, KConst.SEKaratM);
                                       else sValF = GetKaratErrors8(iErr, KConst.SEKarat2001);
                                   }
                                   else if (MParam[i].ParamName.IndexOf("Код ошибки") >= 0)
                                   {
                                       int iErr = (int)fValF;
                                       if (CPForm.CurData.FullName.IndexOf("КАРАТ-М") >= 0)
                                       {
                                           sValF = GetKaratErrors8(iErr, KConst.SEKaratMA);
                                       }
                                       else
                                       {
                                           sValF = GetKaratErrors8(iErr, KConst.SEKarat2001A);
                                       }
                                   }
                                   else if (MParam[i].ParamName.IndexOf("Наработка") >= 0)
                                   {
                                       sValF = fValF.ToString(sValF);
                                       CPlot.AddPoint(CTime, fValF);
                                   }
                                   else
                                   {
                                       sValF = fValF.ToString(sValF);
                                       CPlot.AddPoint(CTime, fValF);
                                   }
                               }
                               else if (MParam[i].FieldType == OleDbLib.fdDCT)
                               {
                                   // fdDCT columns have an empty format, and DateTime.ToString
                                   // with an empty format gives the general date-time pattern.
                                   LastTimeI = (DateTime)CVal;
                                   sValF = LastTimeI.ToString(sValF);
                                   if (bType == 1)
                                       CTime = (DateTime)DM1.DData.Rows[j]["Time"];
                                   else
                                       CTime = (DateTime)DM1.DData.Rows[j]["LocalTime"];
                               }
                               else
                               {
                                   sValF = (string)CVal;
                            
                                   CTime = (DateTime)DM1.DataText.Rows[j]["Time"];
                               }
                               //Корректируем время, часовые интеграторы всегда имеют время на хвосте часа
                               if (bType == 1 && pData.TypeArh == OleDbLib.IntegrD)
                                   CTime = CTime.Date;

                               sDate = CTime.ToString("d", format);
                               int bAdd = 0;
                               int RowCnt = pDGV.Rows.Count;
                               DateTime PrevRowBeg = DateTime.MinValue;
                               DateTime PrevRowEnd = DateTime.MinValue;
                               DateTime RowEnd = DateTime.MinValue;
                               DateTime RowBeg = DateTime.MinValue;
                               // Grid rows stay in ascending PDate. A value with an equal time
                               // joins that row, one earlier than a row is inserted in front of
                               // it, and one later than every row is appended. With rows at 10:00
                               // and 12:00, a value at 11:00 gets a new row between them.
                               for (int k = 0; k < RowCnt; k++)
                               {
                                   if (bType == 1)
                                   {
                                       RowBeg = (DateTime)pDGV.Rows[k].Cells["PDate"].Value;
                                       if (RowBeg == CTime)
                                       {
                                           pDGV.Rows[k].Cells[MParam[i].ParamName].Value = sValF;
                                           bAdd = 1;
                                           break;
                                       }
                                       else if (CTime < RowBeg)
                                       {
                                           pDGV.Rows.Insert(k, 1);
                                           SetDGVParam(pDGV, k, MParam[i].ParamName, CTime, sValF);
                                           bAdd = 1;
                                           break;
                                       }
                                   }
                                   else//Для аварий вьюха по двум датахам
                                   {
                                       // Alarm view: each row is a span from PDate to PDateEnd.
                                       // The loop finds the first row whose start is not before
                                       // CTime; PrevRowBeg and PrevRowEnd hold the previous
                                       // row's start and end.
                                       RowBeg = (DateTime)pDGV.Rows[k].Cells["PDate"].Value;
                                       RowEnd = (DateTime)pDGV.Rows[k].Cells["PDateEnd"].Value;
                                       if (CTime <= RowBeg)
                                       {
                                           if (k > 0)
                                           {
                                               // When there is a previous row, a value after that
                                               // row's end and nearer to this row's start moves
                                               // this row's start to it. Otherwise the value joins
                                               // the previous row, widening its start or end if it
                                               // lies outside. Example: previous row 10:00–10:05,
                                               // next start 11:00. A value at 10:50 moves the start
                                               // to 10:50; a value at 10:20 sets the previous end
                                               // to 10:20.
                                               if (CTime > PrevRowEnd && RowBeg - CTime < CTime - PrevRowEnd)
                                               {
                                                   pDGV.Rows[k].Cells["PDate"].Value = CTime;
                                                   pDGV.Rows[k].Cells[MParam[i].ParamName].Value = sValF;
                                               }
                                               else
                                               {
                                                   pDGV.Rows[k - 1].Cells[MParam[i].ParamName].Value = sValF;
                                                   if (CTime < PrevRowBeg)
                                                       pDGV.Rows[k - 1].Cells["PDate"].Value = CTime;
                                                   else if (CTime > PrevRowEnd)
                                                       pDGV.Rows[k - 1].Cells["PDateEnd"].Value = CTime;
                                               }
                                           }
                                           else
                                           {
                                               // Before the first row, SetDGVParam moves row 0's
                                               // start to the value's time instead of inserting a
                                               // row.
                                               SetDGVParam(pDGV, k, MParam[i].ParamName, CTime, sValF);
                                           }
                                           bAdd = 1;
                                           break;
                                       }
                                       PrevRowBeg = RowBeg;
                                       PrevRowEnd = RowEnd;
                                   }
                               }
                               if (bAdd == 0)
                               {
                                   if (bType == 1)
                                   {
                                       int CRow;
                                       CRow = pDGV.Rows.Add();
                                       pDGV.Rows[CRow].Cells["PDate"].Value = CTime;
                                       pDGV.Rows[CRow].Cells[MParam[i].ParamName].Value = sValF;
                                   }
                                   else
                                   {
                                       // Here the value is later than every row start, and RowBeg
                                       // and RowEnd hold the last row's span. Within 60 s of that
                                       // row's start or 30 s of its end, the value extends the
                                       // row; otherwise a new one-point row starts. On an empty
                                       // grid both are MinValue, so a new row is made.
                                       if (CTime <= RowBeg.AddSeconds(60) || CTime<=RowEnd.AddSeconds(30))
                                       {
                                           int CRow = pDGV.Rows.Count;
                                           pDGV.Rows[CRow - 1].Cells["PDateEnd"].Value = CTime;
                                           pDGV.Rows[CRow - 1].Cells[MParam[i].ParamName].Value = sValF;
                                       }
                                       else
                                       {
                                           int CRow;
                                           CRow = pDGV.Rows.Add();
                                           pDGV.Rows[CRow].Cells["PDate"].Value = CTime;
                                           pDGV.Rows[CRow].Cells["PDateEnd"].Value = CTime;
                                           pDGV.Rows[CRow].Cells[MParam[i].ParamName].Value = sValF;
                                       }
                                   }
                               }
                           }
               
                       }
                   }
               }
               finally
               {
                   Monitor.Exit(LockThis);
               }

            }
        }
      
        /// <summary>
        /// Builds the tables for a single-node report in a fixed order under LockThis.
        /// BuildReportTable makes the columns, GetItemData fills rows, sums and averages,
        /// BuildTableTitle uses those to make the title and summary tables, and Create_Prop adds
        /// the device properties. The period is stored in DTBeg and DTEnd first because CreateBlank
        /// reads those fields.
        /// </summary>
        public void DoReport(TreeNode pNode, DateTime pDTBeg, DateTime pDTEnd,
                             int pModePrint,bool pIncVal)
        {
            TreeData CurData = (TreeData)pNode.Tag;
            TReport = new DataTable();
            DTBeg = pDTBeg;
            DTEnd = pDTEnd;
            SleepLock(LockThis);
            {
                Monitor.Enter(LockThis);
                try
                {
                    BuildReportTable(pNode,1);
                    CWorkM = 0;
                    GetItemData(pNode, pDTBeg, pDTEnd, pIncVal);
                    BuildTableTitle(CurData, pDTBeg, pDTEnd);
                    int DataCode = 0;
                    TreeNode CNode = pNode;
                    // Walks from the node up to the root's child. DataCode ends as that of the
                    // ArhType 10 node nearest the root, or 0 when there is none.
                    while (CNode.Parent != null)
                    {
                        TreeData pData = (TreeData)CNode.Tag;
                        if (pData.TypeArh == 10)
                        {
                            DataCode = pData.DataCode;
                        }
                        CNode = CNode.Parent;
                    }
                    Create_Prop(DataCode);
                    System.Threading.Thread.Sleep(500);
                }
                finally
                {
                    Monitor.Exit(LockThis);
                }
            }
        }
        /// <summary>
        /// Builds the monthly statement for the devices checked in the month list. A first pass
        /// collects the parameters of each device's monthly archive or integrator into MParam,
        /// merged by name. TReport then gets fixed device columns plus one column per parameter,
        /// and TReportTitle one row of units. A second pass adds a row per checked device and fills
        /// it through GetItemDataMonth for RepDate. The template at MonthVedPath is then previewed
        /// (pMode 1) or opened in the designer (pMode 2).
        /// </summary>
        public void DoReportMonth(int pMode)
        {
            Report MyReport;
            TreeNode CNode, PNode;
            OleDbCommand QuitCom;
            string TableName = "TableReport_Data";
            TReport = new DataTable();
            TReportTitle = new DataTable();
            NFields = 0;
            MParam.Clear();
            Object CVal;
            string sName;
            int i;
            int Cnt = CPForm.CFormProj.LVRepMonth.Items.Count;
            ListViewItem lVI;
            TreeData CData, PData = null;
            MParam.Clear();
            RecParam CParam;
            int RealRows = 0;
            for (i = 0; i < Cnt; i++)
            {
                lVI = CPForm.CFormProj.LVRepMonth.Items[i];
                if (lVI.Checked)
                {
                    CData = (TreeData)lVI.Tag;
                    PNode = CData.pNode;
                    CNode = FindMonthNode(PNode, "помесячный");
                    // A device with no "помесячный" node falls back to an "интегратор" node. The
                    // device still counts as a row when neither exists.
                    if (CNode == null) CNode = FindMonthNode(PNode, "интегратор");
                    if (CNode != null)
                    {
                        PData = (TreeData)CNode.Tag;
                        GetItemStruct_C(PData);
                    }
                    RealRows++;
                }
            }
            // With no checked devices, the method returns before any columns are added.
            if (RealRows == 0) return;
            int j, k;
            k = MParam.Count;
            string sKName = "";
            string sName1 = "";
            string sKCode = "";
            TReport.Columns.Add("PUsel", Type.GetType("System.Int32"));
            TReport.Columns.Add("PDatePrev", Type.GetType("System.DateTime"));
            TReport.Columns.Add("PDateCur", Type.GetType("System.DateTime"));
            TReport.Columns.Add("PriborName", Type.GetType("System.String"));
            TReport.Columns.Add("UselName", Type.GetType("System.String"));
            TReport.Columns.Add("pDescr", Type.GetType("System.String"));
            TReport.Columns.Add("NoFindCur", Type.GetType("System.String"));
            TReport.Columns.Add("NoFindPrev", Type.GetType("System.String"));
            for (j = 0; j < k; j++)
            {
                TReport.Columns.Add(MParam[j].ParamName, Type.GetType(GetTypeName(MParam[j].FieldType)));
                TReportTitle.Columns.Add(MParam[j].ParamName, Type.GetType("System.String"));
            }
            System.Globalization.DateTimeFormatInfo format =
                     new System.Globalization.DateTimeFormatInfo();
            format.DateSeparator = "/";
            format.TimeSeparator = ":";
            System.Data.DataRow CRow = TReportTitle.NewRow();
            for (j = 0; j < k; j++)
            {
                CParam = MParam[j];
                CRow[CParam.ParamName] = CParam.UnitName;
            }
            TReportTitle.Rows.Add(CRow);
            for (i = 0; i < Cnt; i++)
            {
                lVI = CPForm.CFormProj.LVRepMonth.Items[i];
                if (lVI.Checked)
                {
                    CData = (TreeData)lVI.Tag;
                    PNode = CData.pNode;
                    CNode = FindMonthNode(PNode, "помесячный");
                    if (CNode == null) CNode = FindMonthNode(PNode, "интегратор");
                    CRow = TReport.NewRow();
                    CRow["PUsel"] = CData.ElemCode;
                    CRow["PriborName"] = CData.Name;
                    // UselName comes from the device's property with PropTypeCode 1, when that
                    // property is a non-empty string.
                    DM1.refProperty = CBase.Execute("refProperty", new Parameter("ObjectCode", CData.DataCode));
                    System.Data.DataRow[] xRows = DM1.refProperty.Select("ObjectCode = " + CData.DataCode.ToString() + " AND PropTypeCode = 1");
                    if (xRows.Length > 0)
                    {
                        CVal = xRows[0]["PropValueS"];
                        if (!Convert.IsDBNull(CVal) && ((string)CVal) != "")
                        {
                            sName = (string)CVal;
                            CRow["UselName"] = sName;
                        }
                    }
                    // The row is added before GetItemDataMonth runs, because that method writes
                    // into the table's last row.
                    TReport.Rows.Add(CRow);
                    if (CNode != null)
                    {
                        PData = (TreeData)CNode.Tag;
                        GetItemDataMonth(PData, RepDate);
                    }
                }
            }
            if (File.Exists(CProjectLib.MonthVedPath))
            {
                // Any pMode other than 1 or 2 builds the tables but shows nothing.
                if (pMode == 1)
                {
                    MyReport = new Report();
                    MyReport.Load(CProjectLib.MonthVedPath);
                    MyReport.RegisterData(TReport, "TCard");
                    MyReport.RegisterData(TReportTitle, "TTitle");
                    MyReport.Show();
                }
                else if (pMode == 2)
                {
                    MyReport = new Report();
                    MyReport.Load(CProjectLib.MonthVedPath);
                    MyReport.RegisterData(TReport, "TCard");
                    MyReport.RegisterData(TReportTitle, "TTitle");
                    MyReport.Design();
                }
            }
            else
            {
                MessageBox.Show("Указанный файл не найден. Выберите другой файл или обратитесь к администратору.", "Сообщение программы", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        /// <summary>
        /// Collects leaf parameters for the month report, merging equal names across devices. A
        /// name already in MParam is skipped, so the first device's DBCode and field type are the
        /// ones kept. "Статус" leaves are ignored, and "Значение" leaves are named after their
        /// parent, the same naming GetItemDataMonth uses for column names. VarType is not set here.
        /// </summary>
        private void GetItemStruct_C(TreeData pData)
        {
            int i, j;
            int iCnt = pData.Items.Count;
            for (i = 0; i < iCnt; i++)
            {
                int iCntI,iFind;
                string sName1;
                TreeData CData = (TreeData)pData.Items[i];
                iCntI = CData.Items.Count;
                if (iCntI > 0)
                {
                    GetItemStruct_C(CData);
                }
                else
                {
                    if (CData.Name != "Статус")
                    {
                        RecParam CParam;
                        if (CData.Name == "Значение")
                        {
                            sName1 = CData.PParent.Name;
                            iFind = 0;
                            for (j = 0; j < MParam.Count; j++)
                            {
                                CParam = MParam[j];
                                if (CParam.ParamName == sName1)
                                {
                                    iFind = 1;
                                    break;
                                }
                            }

                            if (iFind == 0)
                            {
                                CParam = new RecParam();
                                CParam.ParamName = sName1;
                                CParam.ParamCode = CData.DBCode;
                                CParam.FieldType = CData.VarType;
                                CParam.FieldName = CData.Name;
                                CParam.pData = CData;
                                MParam.Add(CParam);
                            }
                        }
                        else
                        {
                            sName1 = CData.Name;
                            iFind = 0;
                            for (j = 0; j < MParam.Count; j++)
                            {
                                CParam = MParam[j];
                                if (CParam.ParamName == sName1)
                                {
                                    iFind = 1;
                                    break;
                                }
                            }
                            if (iFind == 0)
                            {
                                CParam = new RecParam();
                                CParam.ParamName = sName1;
                                CParam.ParamCode = CData.DBCode;
                                CParam.FieldType = CData.VarType;
                                CParam.FieldName = CData.Name;
                                CParam.pData = CData;
                                MParam.Add(CParam);
                            }
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Fills TReport for the period from each parameter's rows. CreateBlank first lays out one
        /// row per expected hour, day or month for archive types 2–7; types 0, 1 and 8 instead get
        /// one row per distinct time found. Values are matched to rows by time (by month for types
        /// 4 and 5), error codes are decoded to text, and rows never filled are dropped. Sums,
        /// running totals, three-row averages and, for IntegrD, the fill up to the period end
        /// follow.
        /// </summary>
        public void GetItemData(TreeNode pNode, DateTime DTBeg, DateTime DTEnd, bool pIncVal)
        {
            TreeData CNData = (TreeData)pNode.Tag;
            CreateBlank(TReport, CNData.TypeArh);
            int i, j, CntF, CntV = 0;
            CntF = MParam.Count;
            int CntD = 0;
            Object CVal;
            double value;
            DateTime CTime;
            DateTime TCTime = DateTime.MinValue;
            System.Globalization.DateTimeFormatInfo format =
                     new System.Globalization.DateTimeFormatInfo();
            format.DateSeparator = "/";
            DateTime LastTime = DateTime.MinValue;
            int iArh = CNData.TypeArh;
            int Hi = -1;
            int[] RowFilled;
            ArrayList LstPrim = new ArrayList();
            int AvgEndRow;
            RecParam CParam;
            int CntJ = TReport.Rows.Count;
            // RowFilled has one flag per blank row from CreateBlank and is indexed by original row
            // position. A set flag keeps the row in the deletion pass.
            RowFilled = new Int32[CntJ];
            for (j = 0; j < CntJ; j++) RowFilled[j] = 0;
            for (i = 0; i < CntF; i++)
            {
                CParam = MParam[i];
                // These assign the method's parameters, which hide the DTBeg and DTEnd fields, so
                // CreateBlank keeps the unaligned field values. The end becomes 23:59 of the last
                // day: 10 Mar 15:00 gives 10 Mar 23:59. Because the bound uses "<", a value at
                // exactly 23:59 is left out.
                DTBeg = DTBeg.Date; //Выравнивание начала по началу дня
                DTEnd = DTEnd.Date.AddDays(1); DTEnd = DTEnd.AddMinutes(-1);//Выравнивание конца по концу дня
                int ParamId = CParam.ParamCode;
                // The table is chosen by VarType: numeric types (the radio counter's varUInt too)
                // and 0 read Data, fdDAT reads DataText into DM1.Data, and fdDCT is not reported.
                // Error parameters read Data because GetItemStruct forces their VarType to fdINT32.
                if (CParam.VarType == OleDbLib.fdINT16 || CParam.VarType == OleDbLib.fdINT32 || CParam.VarType == 0 || CParam.VarType == VariableType.varUInt)
                {
                    DM1.Data = CBase.Execute("Data", new Parameter("ItemID", ParamId), new Parameter("Time", ">=", DTBeg), new Parameter("Time", "<", DTEnd));
                    CntV = DM1.Data.Rows.Count;
                }
                else if (CParam.VarType == OleDbLib.fdDCT)
                {
                    CntV = 0;
                }
                else if (CParam.VarType == OleDbLib.fdDAT)
                {
                    DM1.Data = CBase.Execute("DataText", new Parameter("ItemID", ParamId), new Parameter("Time", ">=", DTBeg), new Parameter("Time", "<", DTEnd));
                    CntV = DM1.Data.Rows.Count;
                }
                else
                {
                    CntV = 0;
                }
                for (j = 0; j < CntV; j++)
                {
                    CVal = DM1.Data.Rows[j]["Value"];
                    if (!System.Convert.IsDBNull(CVal))
                    {
                        CTime = (DateTime)DM1.Data.Rows[j]["Time"];
                        // From type 3 up, times are cut to midnight so they match the blank day
                        // and month rows.
                        if (CNData.TypeArh > 2) CTime = CTime.Date;
                        string sCVal = CTime.ToString("d", format);
                        if (LastTime < CTime) LastTime = CTime;
                        // Types 1, 8 and 0 get no blank rows, so a row is added for each new time.
                        // The filter uses a DataTable date literal written with the invariant "G"
                        // pattern.
                        if (iArh == 1 || iArh == 8 || iArh == 0) 
                        {
                            string sTCTime = CTime.ToString("G", format);
                            if (TReport.Select("PDate = #"+sTCTime+"#").Length == 0)
                            {
                                DataRow xRow = TReport.NewRow();
                                xRow["PDate"] = CTime;
                                TReport.Rows.Add(xRow);
                            }
                        }
                        string sParamName = CParam.ParamName;
                        // The sums gathered here are reset and recomputed once the empty rows are
                        // dropped, except for reason, error and message columns.
                        if (CParam.ParamName.IndexOf("Ошибк") < 0 && CParam.VarType != OleDbLib.fdDAT)
                        {
                            CParam.cValSumm = CParam.cValSumm + (double)CVal;
                            CParam.cValCount++;
                        }
                        CntD = TReport.Rows.Count;
                        for (int NRow = 0; NRow < CntD; NRow++)
                        {
                            DateTime DTReport = (DateTime)TReport.Rows[NRow]["PDate"];
                            if (iArh != 4 && iArh != 5)
                            {
                                if (DTReport == CTime)
                                {
                                    // Error and reason values are turned into text according to
                                    // the device model found in the parameter node's FullName, and
                                    // the row then counts as filled.
                                    if (CParam.ParamName.IndexOf("Ошибк") >= 0 || CParam.ParamName.IndexOf("Причина ненаработки") >= 0)
                                    {
                                        string CSVal = "";
                                        if (CParam.pData.FullName.IndexOf("КАРАТ-307") >= 0)
                                        {
                                            try
                                            {
                                                if (CVal == "") CVal = "ОК";
                                            }
                                            catch
                                            {
                                            }
                                            if (Char.IsNumber(Convert.ToString(CVal), 0))
                                            {
                                                int Err = AConvert.ToIntDef(CVal, 0);
                                                CSVal = GetKarat307Errors(Err);
                                            }
                                            else CSVal = (string)CVal;
                                        }
                                        else if (CParam.pData.FullName.IndexOf("КАРАТ-520") >= 0)
                                        {
                                            UInt32 uErr = AConvert.ToUIntDef(CVal, 0);
                                            CSVal = GetKarat520Errors(uErr);
                                        }
                                        else
                                        {
                                            UInt32 uVal = AConvert.ToUIntDef(CVal, 0);
                                            CSVal = GetElfErrors(uVal);
                                        }
                                        TReport.Rows[NRow][CParam.ParamName] = CSVal;
                                        RowFilled[NRow] = 1;
                                    }
                                    else
                                    {
                                        // Types 1, 8 and 0 do not set the row flag. Their rows
                                        // exist only because a value was found, and they are never
                                        // deleted.
                                        if (iArh != 1 && iArh != 8 && iArh != 0) RowFilled[NRow] = 1;
                                        TReport.Rows[NRow][CParam.FieldName] = CVal;
                                    }
                                }
                            }
                            else//Месячные суточные и иные агрегаты
                            {
                                // Month archives match on year and month alone. The row's PDate
                                // then moves to the value's date, so a blank 1 Mar row filled by a
                                // 31 Mar reading shows 31 Mar.
                                if (DTReport.Year == CTime.Year && DTReport.Month == CTime.Month)
                                {
                                    if (MParam[i].ParamName.IndexOf("Ошибки") >= 0 || MParam[i].ParamName.IndexOf("Причина ненаработки") >= 0)
                                    {
                                        string CSVal = "";
                                        if (MParam[i].pData.FullName.IndexOf("КАРАТ-307") >= 0)
                                        {
                                            int Err = AConvert.ToIntDef(CVal, 0);
                                            CSVal = GetKarat307Errors(Err);
                                        }
                                        else if (MParam[i].pData.FullName.IndexOf("КАРАТ-520") >= 0)
                                        {
                                            UInt32 uErr = AConvert.ToUIntDef(CVal, 0);
                                            CSVal = GetKarat520Errors(uErr);
                                        }
                                        else
                                        {
                                            UInt32 uErr = AConvert.ToUIntDef(CVal, 0);
                                            CSVal = GetElfErrors(uErr);
                                        }
                                        TReport.Rows[NRow][CParam.FieldName] = CSVal;
                                        RowFilled[NRow] = 1;
                                    }
                                    else
                                    {
                                        TReport.Rows[NRow][CParam.FieldName] = CVal;
                                        TReport.Rows[NRow]["PDate"] = CTime.Date;
                                        RowFilled[NRow] = 1;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            //Удаляем строки без данных
            int RRow = 0;
            int LastDataRow = 0;
            CDTExistEnd = DTBeg;
            // Only archive types with blank rows drop the rows that got no reading. CDTExistEnd
            // ends as the PDate of the last kept row, and LastDataRow as the number of kept rows; with
            // none kept they stay DTBeg and 0.
            if (iArh > 1 && iArh != 8)
            {
                // RowFilled has an entry for every row present here, because the archive types
                // handled in this pass add no rows while matching values.
                j = 0;
                while (j < TReport.Rows.Count)
                {
                    CTime = (DateTime)TReport.Rows[j]["PDate"];
                    if (RowFilled[RRow] == 0)
                    {
                        // Rows made by NewRow/Add are in the Added state, so Delete removes them
                        // from Rows at once. j stays put while RRow keeps following the original
                        // positions in RowFilled.
                        TReport.Rows[j].Delete();
                    }
                    else
                    {
                        j++;
                        CDTExistEnd = CTime;
                        LastDataRow = j;
                    }
                    RRow++;
                }
            }
            
            CntD = TReport.Rows.Count;
            // Sums are recomputed over the kept rows. With pIncVal set, accumulating columns
            // (ParIsNar) are rewritten as running totals: 5, 3, 4 become 5, 8, 12, and the sum is
            // 12. A value that will not convert resets the sum to 0. CalcAverage then turns
            // temperature and pressure sums into means.
            for (i = 0; i < CntF; i++)
            {
                CParam = MParam[i];
                if ((CParam.ParamName.IndexOf("Причина ненаработки") < 0 &&
                    CParam.ParamName.IndexOf("Ошибки") < 0) &&
                    CParam.ParamName.IndexOf("Сообщение") < 0)
                {
                    CParam.cValSumm = 0;
                    CParam.cValCount = 0;
                    for (j = 0; j < CntD; j++)
                    {
                        CVal = TReport.Rows[j][CParam.FieldName];
                        if (!System.Convert.IsDBNull(CVal))
                        {
                            try
                            {
                                CParam.cValSumm = CParam.cValSumm + Convert.ToDouble(CVal);
                            }
                            catch
                            {
                                CParam.cValSumm = 0;
                            }
                            if (pIncVal)
                                if (ParIsNar(CParam.ParamName))
                                    TReport.Rows[j][CParam.FieldName] = CParam.cValSumm;
                            CParam.cValCount++;
                        }
                    }
                    CalcAverage(ref CParam);
                }
            }
            //Расчет среднего по трем последним значениям
            AvgEndRow = TReport.Rows.Count - 1;
            int Cr = 0;
            if (AvgEndRow >= 0)
            {
                for (i = 0; i < CntF; i++)
                {
                    Cr = 0;
                    CParam = MParam[i];
                    if (CParam.ParamName.IndexOf("Наработка") >= 0)
                    {
                        for (j = TReport.Rows.Count - 1; j >= 0; j--)
                        {
                            CTime = (DateTime)TReport.Rows[j]["PDate"];
                            CVal = TReport.Rows[j][CParam.FieldName];
                            if (!System.Convert.IsDBNull(CVal)) value = Convert.ToSingle(CVal);
                            else value = 0;
                            CParam.cValAvg = CParam.cValAvg + value;
                            Cr++;
                            CDTAVGBeg = CTime;
                            if (Cr == 3)
                            {
                                break;
                            }
                        }
                        //Доверяем только ненулевой наработке
                        if (CParam.cValAvg < 70)
                        {
                            if (AvgEndRow > 3) AvgEndRow--;
                            break;
                        }
                    }
                }
                if (AvgEndRow >= 0)
                {
                    CDTAVGEnd = (DateTime)TReport.Rows[AvgEndRow]["PDate"];
                    i = 0;
                    while (i < CntF)
                    {
                        CParam = MParam[i];
                        if (CParam.ParamName.IndexOf("Ошибк") >= 0 ||
                            CParam.ParamName.IndexOf("Причин") >= 0) { i++; continue; }
                        if (CParam.ParamName.IndexOf("Сообщение") < 0)
                        {
                            Cr = 0;
                            CParam.cValAvg = 0;
                            // Takes up to three rows ending at AvgEndRow. An empty or non-numeric cell
                            // counts as 0 but still counts toward the divisor: 10, empty, 14 gives
                            // 8.
                            for (j = AvgEndRow; j >= 0; j--)
                            {
                                CTime = (DateTime)TReport.Rows[j]["PDate"];
                                CVal = TReport.Rows[j][CParam.FieldName];
                                if (!System.Convert.IsDBNull(CVal))
                                {
                                    try
                                    {
                                        value = Convert.ToSingle(CVal);
                                    }
                                    catch
                                    {
                                        value = 0;
                                    }
                                }
                                else value = 0;
                                CParam.cValAvg = CParam.cValAvg + value;
                                Cr++;
                                if (Cr == 3)
                                {
                                    break;
                                }
                            }
                            CParam.cValAvg = CParam.cValAvg / Cr;
                        }
                        i++;
                    }
                }
                else
                {
                    CDTAVGBeg = DTBeg;
                    CDTAVGEnd = DTEnd;
                }
            }
            ///Хотим заполнить отчет до конца даже если нет данных
            LastDataRow--;
            if (TReport.Rows.Count > 0 && 
                iArh == OleDbLib.IntegrD
                && (CPForm.CFormProj.RBFillAveOne.Checked 
                || CPForm.CFormProj.RBFillCurr.Checked
                ))
            {
                // One row is added per whole day between the last kept date and 23:59 of the end
                // day. Last data on 25 Mar and an end of 31 Mar give 6 days 23:59, so rows for
                // 26–31 Mar. RBFillAveOne fills every row from the same last three real rows.
                // RBFillCurr moves the window forward after each added row: values 10, 20, 30 fill
                // 20, then about 23.33, then about 24.44.
                TimeSpan CTS1 = DTEnd.Subtract(this.CDTExistEnd);
                int iDayRazn = CTS1.Days;
                for (i = 0; i < iDayRazn; i++)
                {
                    DataRow ARow = TReport.NewRow();
                    for (j = 0; j < TReport.Columns.Count; j++)
                    {
                        string CName1 = TReport.Columns[j].ColumnName;
                        if (CName1 == "PDate") ARow[CName1] = this.CDTExistEnd.AddDays(i + 1);
                        else if (CName1.IndexOf("Ошибки") >= 0 ||
                                 CName1.IndexOf("Причина ненаработки") >= 0)
                        {
                        }
                        else
                        {
                            float fVal = 0;
                            int iFind = 0;
                            int SFi = 0;
                            // Each filled value is the mean of up to three cells ending at row
                            // LastDataRow. Empty cells add 0 to the sum but still count in the
                            // divisor. Error and reason columns stay empty.
                            for (SFi = LastDataRow; SFi >= 0; SFi--)
                            {
                                CVal = TReport.Rows[SFi][CName1];
                                if (!System.Convert.IsDBNull(CVal)) fVal = fVal + Convert.ToSingle(CVal);
                                iFind++;
                                if (iFind == 3)
                                {
                                    break;
                                }
                            }
                            value = fVal / iFind;
                            ARow[CName1] = value;
                        }
                    }
                    if (CPForm.CFormProj.RBFillCurr.Checked) LastDataRow++;
                    TReport.Rows.Add(ARow);
                }
            }
            SleepLock(LockThis);
        }
        /// <summary>
        /// True for names treated as accumulating quantities. That means the letters G, Q or V
        /// anywhere (case-sensitive), or, ignoring case, "объем" (also with "ё"), "масса",
        /// "количество теплоты" or "нар". Such columns become running totals in GetItemData when
        /// pIncVal is set.
        /// </summary>
        private bool ParIsNar(string ParName)
        {
            if (ParName.IndexOf("G") >= 0 ||
                ParName.IndexOf("Q") >= 0 ||
                ParName.IndexOf("V") >= 0 ||
                ParName.ToLower().Replace('ё', 'е').IndexOf("объем") >= 0 ||
                ParName.ToLower().IndexOf("масса") >= 0 ||
                ParName.ToLower().IndexOf("количество теплоты") >= 0 ||
                ParName.ToLower().IndexOf("нар") >= 0)
                return true;
            else return false;
        }
        /// <summary>
        /// Turns the sum into a mean for names containing T or P, or the temperature or pressure
        /// words. A sum of 300 over 4 values gives 75, and with no values the sum becomes 0. Other
        /// parameters keep their sum.
        /// </summary>
        private void CalcAverage(ref RecParam pParam)
        {
            if ((pParam.ParamName.IndexOf("T") >= 0 ||
                pParam.ParamName.IndexOf("P") >= 0 ||
                pParam.ParamName.IndexOf("Температура") >= 0 ||
                pParam.ParamName.IndexOf("Давление") >= 0))
            {
                if (pParam.cValCount > 0) pParam.cValSumm = pParam.cValSumm / pParam.cValCount;
                else pParam.cValSumm = 0;
            }
        }
        /// <summary>
        /// Builds a one-row PropTable for the device with DataCode pDataCode. It has a key column
        /// ID with value 1 and one column per property type flagged Report. Each column is named
        /// ShortName + "1", or "[PoleN]1" with N the type's row index when ShortName is null.
        /// Values come from refProperty by the type's VarType: integers, strings, or doubles
        /// rounded to 4 places. A property with a null PropTypeCode ends the fill at that point.
        /// </summary>
        public void Create_Prop(int pDataCode)
        {
            int i, Cnt, iVar;
            bool bRep;
            string sCode;
            string sCol="";
            Cnt = DM1.refPropertyType.Rows.Count;
            PropTable = new DataTable();
            PropTable.Columns.Add("ID", Type.GetType("System.Int32"));
            for (i = 0; i < Cnt; i++)
            {
                Object CVal = DM1.refPropertyType.Rows[i]["Report"];
                if (!Convert.IsDBNull(CVal)) bRep = (bool)CVal;
                else bRep = false;
                if (bRep)
                {
                    sCol = ",";
                    CVal = DM1.refPropertyType.Rows[i]["ShortName"];
                    if (!Convert.IsDBNull(CVal)) sCode = (string)CVal;
                    else sCode = "[Pole" + i.ToString() + "]";
                    iVar = (int)DM1.refPropertyType.Rows[i]["VarType"];
                    string sType = "";
                    if (iVar == OleDbLib.PropInt) sType = "System.Int32";
                    else if (iVar == OleDbLib.PropWideStr) sType = "System.String";
                    else if (iVar == OleDbLib.PropDouble) sType = "System.Single";
                    PropTable.Columns.Add(sCode + "1", Type.GetType(sType));
                }
            }
            DataColumn[] Mycl = new DataColumn[1];
            Mycl[0] = PropTable.Columns[0];
            PropTable.PrimaryKey = Mycl;
            DataRow CRow;
            // PropTable was just created, so this branch always runs and the single row is made
            // here.
            if (PropTable.Rows.Count == 0)
            {
                CRow = PropTable.NewRow();
                CRow[0] = 1;
                PropTable.Rows.Add(CRow);
            }
            else CRow = PropTable.Rows[0];
            DM1.refProperty = CBase.Execute("SELECT * FROM refProperty WHERE  ObjectCode = " + pDataCode);
            Cnt = DM1.refProperty.Rows.Count;
            for (i = 0; i < Cnt; i++)
            {
                Object CVal = DM1.refProperty.Rows[i]["PropTypeCode"];
                int iPropCode;
                if (!Convert.IsDBNull(CVal)) iPropCode = (int)CVal;
                else return;
                DataRow tRow = null;
                // Rows.Find needs a primary key on refPropertyType.
                tRow = DM1.refPropertyType.Rows.Find(iPropCode);
                if (tRow != null)
                {
                    CVal = tRow["Report"];
                    if (!Convert.IsDBNull(CVal)) bRep = (bool)CVal;
                    else bRep = false;
                    if (bRep)
                    {
                        CVal = tRow["ShortName"];
                        if (!Convert.IsDBNull(CVal)) sCode = (string)CVal + "1";
                        else sCode = "[Pole" + DM1.refPropertyType.Rows.IndexOf(tRow).ToString() + "]1";
                        CVal = tRow["VarType"];
                        if (!Convert.IsDBNull(CVal)) iVar = (int)CVal;
                        else iVar = 0;
                        if (iVar == OleDbLib.PropInt)
                        {
                            CVal = DM1.refProperty.Rows[i]["PropValueI"];
                            if (!Convert.IsDBNull(CVal)) PropTable.Rows[0][sCode] = (int)CVal;
                        }
                        else if (iVar == OleDbLib.PropWideStr)
                        {
                            CVal = DM1.refProperty.Rows[i]["PropValueS"];
                            if (!Convert.IsDBNull(CVal)) PropTable.Rows[0][sCode] = (string)CVal;
                        }
                        else if (iVar == OleDbLib.PropDouble)
                        {
                            CVal = DM1.refProperty.Rows[i]["PropValueF"];
                            if (!Convert.IsDBNull(CVal)) PropTable.Rows[0][sCode] = Math.Round((double)CVal, 4);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Fills the last TReport row with each leaf's value for the month starting at DTBeg.
        /// Readings are taken from DTBeg up to the month's last minute, and the value is the
        /// month's newest reading. For an integrator (TypeArh 5) with RBMonthC checked, the window
        /// starts a month earlier and the value is the newest current reading minus the newest
        /// previous one: 1500 and 1200 give 300. Names with no current reading go to NoFindCur and
        /// get 0. A missing previous reading goes to NoFindPrev, and the current reading is used as
        /// is.
        /// </summary>
        void GetItemDataMonth(TreeData pData, DateTime DTBeg)
        {
            int i, iCnt, ParamId;
            string sFN;
            Object CVal;
            double ByFirst,bgValue = 0, eValue = 0;
            iCnt = pData.Items.Count;
            // DTStep is the month's last minute: RepDate 1 Mar gives 31 Mar 23:59.
            DateTime DTStep = DTBeg.AddMonths(1).AddMinutes(-1);
            int bSteped;
            if (CPForm.CFormProj.RBMonthC.Checked && pData.TypeArh == 5)
            {
                DTBeg = DTBeg.AddMonths(-1);
                bSteped = 1;
            }
            else bSteped = 0;
            DateTime SeekDT;
            TreeData CData;
            RecParam CParam;
            string strNF = "";
            string strPF = "";
            for (i = 0; i < iCnt; i++)
            {
                CData = (TreeData)pData.Items[i];
                int CCnt = CData.Items.Count;
                if (CCnt > 0)
                {
                    // The child gets the month back unshifted, because a child that is itself an
                    // integrator under RBMonthC shifts it again.
                    GetItemDataMonth(CData, DTBeg.AddMonths(bSteped));
                }
                else
                {
                    if (CData.Name != "Статус")
                    {
                        if (CData.Name == "Значение")
                        {
                            sFN = CData.PParent.Name;
                        }
                        else
                        {
                            sFN = CData.Name;
                        }
                        
                        ParamId = CData.DBCode;
                        DM1.Data = CBase.Execute("Data", new Parameter("ItemID", ParamId), new Parameter("Time", ">=", DTBeg), new Parameter("Time", "<", DTStep));
                        int CData2Cnt = DM1.Data.Rows.Count;
                        SeekDT = DTStep;
                        eValue = 0;
                        bgValue = 0;
                        if (GetValueMonth(ref SeekDT, 0, ref eValue) == 1)
                        {
                            TReport.Rows[TReport.Rows.Count - 1]["pDateCur"] = SeekDT;
                            SeekDT = DTBeg;
                            ByFirst = 0;
                            if (bSteped == 1 && pData.TypeArh == 5)
                            {
                                if (GetValueMonth(ref SeekDT, 1, ref ByFirst) == 1)
                                {
                                    bgValue = ByFirst;
                                    TReport.Rows[TReport.Rows.Count - 1]["pDatePrev"] = SeekDT;
                                }
                                else
                                {
                                    if (strPF != "") strPF = strPF + ", ";
                                    strPF = strPF + sFN;
                                }
                            }
                        }
                        else
                        {
                            if (strNF != "") strNF = strNF + ", ";
                            strNF = strNF + sFN;
                        }
                        // The column name must match the one GetItemStruct_C gave, which uses the
                        // same rule of naming a "Значение" leaf after its parent.
                        TReport.Rows[TReport.Rows.Count - 1][sFN] = eValue - bgValue;
                    }
                }
            }
            if (strPF != "")
            {
                TReport.Rows[TReport.Rows.Count - 1]["pDescr"] = "Значения " + strPF + " за предыдущий месяц не найдены";
                TReport.Rows[TReport.Rows.Count - 1]["NoFindPrev"] = strPF;
            }
            if (strNF != "")
            {
                TReport.Rows[TReport.Rows.Count - 1]["pDescr"] = TReport.Rows[TReport.Rows.Count - 1]["pDescr"] + "Значения " + strNF + " за текущий месяц не найдены";
                TReport.Rows[TReport.Rows.Count - 1]["NoFindCur"] = strNF;
            }
        }
        /// <summary>
        /// Searches DM1.Data from the last row back, so the rows must be in ascending time. Returns
        /// 1 with the newest reading of DTSeek's month. On reaching an earlier month, bS 1 accepts
        /// that reading and bS 0 fails.
        /// Rows of later months are passed over.
        /// </summary>
        private int GetValueMonth(ref DateTime DTSeek, int bS, ref double fVal)
        {
            int j;
            int Cnt = DM1.Data.Rows.Count;
            Object CVal;
            for (j = (Cnt - 1); j >= 0; j--)
            {
                CVal = DM1.Data.Rows[j]["Value"];
                DateTime CTime = (DateTime)DM1.Data.Rows[j]["Time"];
                if (CTime.Year == DTSeek.Year && CTime.Month == DTSeek.Month)
                {
                    fVal = (double)CVal;
                    DTSeek = CTime;
                    return 1;
                }
                if (CTime < new DateTime(DTSeek.Year, DTSeek.Month, 1))
                {
                    if (bS == 1)
                    {
                        fVal = (double)CVal;
                        DTSeek = CTime;
                        return 1;
                    }
                    else
                    {
                        fVal = 0;
                        return 0;
                    }
                }
            }
            return 0;
        }
        /// <summary>
        /// Queues a full read. It clears the global break flag, adds mode-1 tasks from the top
        /// data, releases the queue, starts the form's read display and starts a thread running
        /// UpdateReadNotes. ReadSelPrb differs only in using task mode 4, and ReadCurPrb only in
        /// starting from the selected node.
        /// </summary>
        public void ReadAllPrb()
        {
            PriborQuery.GBreak = 0;
            WaitThreads(4);
            SaveDataToBase(null, null);
            TreeData CData = CPForm.TopData;
            cTaskProc.AppendMode = 1;
            cTaskProc.ProcTaskNode(1, CData);
            cTaskProc.ReleaseQue();
            CPForm.CFormProj.StartRead();
            //Запуск потока для проверки состояния запусков
            MessUpd = new System.Threading.Thread(new System.Threading.ThreadStart(CPForm.UpdateReadNotes ));
            MessUpd.Start();
            CPForm.CFormProj.ProcStatus(CPForm.CurData);
        }
        public void ReadSelPrb()
        {
            PriborQuery.GBreak = 0;
            WaitThreads(4);
            SaveDataToBase(null, null);
            TreeData CData = CPForm.TopData;
            cTaskProc.AppendMode = 1;
            cTaskProc.ProcTaskNode(4, CData);
            cTaskProc.ReleaseQue();
            CPForm.CFormProj.StartRead();
            //Запуск потока для проверки состояния запусков
            MessUpd = new System.Threading.Thread(new System.Threading.ThreadStart(CPForm.UpdateReadNotes));
            MessUpd.Start();
            CPForm.CFormProj.ProcStatus(CPForm.CurData);
        }
        public void ReadCurPrb()
        {
            PriborQuery.GBreak = 0;
            WaitThreads(4);
            SaveDataToBase(null, null);
            TreeData CData = CPForm.CurData;
            cTaskProc.AppendMode = 1;
            cTaskProc.ProcTaskNode(1, CData);
            cTaskProc.ReleaseQue();
            CPForm.CFormProj.StartRead();
            //Запуск потока для проверки состояния запусков
            MessUpd = new System.Threading.Thread(new System.Threading.ThreadStart (CPForm.UpdateReadNotes));
            MessUpd.Start();
            CPForm.CFormProj.ProcStatus(CData);
        }
        /// <summary>
        /// Запуск опроса и сохранения в соответствии с заданным расписанием
        /// </summary>
        /// <returns></returns>
        public int Start()
        {
            // Gives the leaves under each top child a DBCode where they lack one. It then starts a
            // thread-pool timer that first calls StartTask after 500 ms and then every
            // IntervalCurr minutes; 15 gives 900 000 ms.
            PriborQuery.GBreak = 0;
            SetStart(RootData);
            System.Threading.TimerCallback CB = new System.Threading.TimerCallback(StartTask);
            AdviseTimer = new System.Threading.Timer(CB, null, 500, CProjectLib.IntervalCurr * 60000);
            Mode = 2;
            return 0;
        }

        /// <summary>
        /// With children, each child gets UpdateItem in mode 1. A childless node only has
        /// LastTimeReq reset to MinValue.
        /// </summary>
        private void SetStart(TreeData pData)
        {
            if (pData == null) return;
            int i;
            int iCnt = pData.Items.Count;
            if (iCnt > 0)
            {
                for (i = 0; i < iCnt; i++) UpdateItem((TreeData)pData.Items[i], 1);
            }
            else
            {
                pData.LastTimeReq = DateTime.MinValue;
            }
        }
        /// <summary>
        /// Looks for gaps in the stored data of the selected node's parameters over the period last
        /// shown by DoGetDataBranch, and queues a mode-3 read task for each gap. A gap is two
        /// neighbouring values further apart than FindBlank allows; the task covers LastTime to
        /// EndTime between them. A final task covers the stretch from the last value in the period
        /// to the item's last stored time, when that is later. If no period was shown, it only
        /// warns.
        /// </summary>
        public void ReadNullBlank()
        {
            Object CVal;
            DateTime LastTime = DateTime.MinValue;
            this.DTBeg = this.CurShowBeg;
            mCodeFields = new int[100];
            MValFields = new double[100];
            MValIntFields = new double[100];
            System.Globalization.DateTimeFormatInfo format =
                     new System.Globalization.DateTimeFormatInfo();
            format.DateSeparator = "/";
            DateTime CBeg = DateTime.MinValue;//Для выравнивания начала отрезка
            NFields = 0;
            SleepLock(LockThis);
            TreeData CurData = this.CPForm.CurData;
            MParam.Clear();
            string sName1, sNZ;
            int CodeF, i, j, ResEnd;
            double fValF;
            DateTime TDTEnd, TDTPrev;
            if (this.CurShowNode == null)
            {
                MessageBox.Show("ВЫберите данные для просмотра", "Сообщение программы",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            else
            {
                {
                    // GetItemLastTime takes LockThis again inside this block. Monitor is
                    // re-entrant, so that nested lock does not block.
                    Monitor.Enter(LockThis);
                    try
                    {
                        sNZ = "";
                        GetItemStruct(CurData, ref MParam);
                        fValF = 0;
                        ListPlots.Clear();
                        for (i = 0; i < MParam.Count; i++)
                        {
                            sName1 = MParam[i].ParamName;
                            CodeF = mCodeFields[i];
                            CodeF = MParam[i].pData.DBCode; 
                            if (MParam[i].FieldType != OleDbLib.fdDCT)
                            {
                                DM1.Data = CBase.Execute("Data", new Parameter("ItemID", CodeF), new Parameter("Time", ">=", DTBeg), new Parameter("Time", "<", CurShowEnd));
                                sNZ = "0.#####";
                                ResEnd = DM1.Data.Rows.Count;
                            }
                            else
                            {
                                sNZ = "";
                                DM1.DData = CBase.Execute("DData", new Parameter("ItemID", CodeF), new Parameter("Time", ">=", DTBeg), new Parameter("Time", "<", CurShowEnd));
                                ResEnd = DM1.DData.Rows.Count;
                            }
                            CurData = MParam[i].pData;
                            TDTPrev = DateTime.MinValue;
                            TDTEnd = DateTime.MinValue;
                            for (j = 0; j < ResEnd; j++)
                            {
                                if (MParam[i].FieldType != OleDbLib.fdDCT)
                                {
                                    CVal = DM1.Data.Rows[j]["Value"];
                                    TDTEnd = (DateTime)DM1.Data.Rows[j]["Time"];
                                }
                                else
                                {
                                    CVal = DM1.DData.Rows[j]["Value"];
                                    TDTEnd = (DateTime)DM1.DData.Rows[j]["Time"];
                                }
                                if (j > 0)
                                {
                                    if (FindBlank(TDTPrev, TDTEnd) == 1)
                                    {
                                        CurData.LastTime = TDTPrev;
                                        CurData.EndTime = TDTEnd;
                                        cTaskProc.ProcTaskNode(3, CurData);
                                    }
                                }
                                TDTPrev = TDTEnd;
                            }
                            GetItemLastTime(ref CurData);
                            // With no values in the period, TDTEnd stays MinValue, so the tail
                            // task starts at MinValue.
                            if (TDTEnd < CurData.LastTime)
                            {
                                DateTime LCBeg = Convert.ToDateTime(CurData.LastTime);
                                CurData.LastTime = TDTEnd;
                                CurData.EndTime = LCBeg;
                                cTaskProc.ProcTaskNode(3, CurData);
                            }
                        }
                    }
                    finally
                    {
                        Monitor.Exit(LockThis);
                    }
                }
                cTaskProc.ReleaseQue();
                MessUpd = new System.Threading.Thread(new System.Threading.ThreadStart(CPForm.UpdateReadNotes));
                MessUpd.Start();
            }
        }


        /// <summary>
        /// Проверить наличие пропуска между соседними значениями архива
        /// </summary>
        /// <param name="CTimePrev"></param>
        /// <param name="CTimeNext"></param>
        private int FindBlank(DateTime CTimePrev, DateTime CTimeNext)
        {
            // The archive type comes from the selected node. Hourly archives (2) report a gap
            // when more than an hour passes; daily ones (3) when more than one whole day passes
            // (e.g. 2 days 1 h). Other types never report one.
            TimeSpan CDtTime;
            CDtTime = CTimeNext.Subtract(CTimePrev);
            if (this.CPForm.CurData.TypeArh == 2)
            {
                if (CDtTime.TotalHours > 1) return 1;

            }
            else if (this.CPForm.CurData.TypeArh == 3)
            {
                if (CDtTime.Days > 1) return 1;
            }
            return 0;
        }
        /// <summary>
        /// Calling Stop before Start, or twice, throws, because AdviseTimer is null then.
        /// </summary>
        public void Stop()
        {
            Mode = 1;
            AdviseTimer.Dispose();
            AdviseTimer = null;
        }
        /// <summary>
        /// Runs on a thread-pool thread at each timer tick. It queues mode-2 tasks from the root
        /// and starts a new status thread.
        /// </summary>
        private void StartTask(object StateObj)
        {
            cTaskProc.AppendMode = 1;
            cTaskProc.ProcTaskNode(2, RootData);
            cTaskProc.ReleaseQue();
            //Запуск потока для проверки состояния запусков
            MessUpd = new System.Threading.Thread(new System.Threading.ThreadStart(CPForm.UpdateReadNotes));
            MessUpd.Start();
        }
        /// <summary>
        /// Reads the item's last stored time from DM1 under LockThis. When no value exists, the
        /// result is MinValue.
        /// </summary>
        public void GetItemLastTime(ref TreeData pData)
        {
            
            int PBaseCode = pData.DBCode;

            DateTime? RDT;
            RDT = new DateTime? ();
            DateTime? LDT;
            LDT = new DateTime? (DateTime.MinValue);
            SleepLock(LockThis);
            {
                Monitor.Enter(LockThis);
                try
                {
                    RDT = new DateTime? (DateTime.MinValue);
                    DM1.GetLastItemValue(PBaseCode, out RDT, out LDT);
                }
                finally
                {
                    Monitor.Exit(LockThis);
                }
            }
            if (!RDT.HasValue )
                pData.LastTime = DateTime.MinValue;
            else pData.LastTime = RDT.Value;
        }
        /// <summary>
        /// Decides from TPriborRasp whether the device may be polled now. A row applies when
        /// today's weekday flag is set and now falls between the row's begin and end times of day,
        /// each widened by one second. DayOfWeek's Sunday (0) maps to "Day7" and Monday to "Day1".
        /// Each applying row sets the archive flags through SetRaspArh, so the last one wins. With
        /// no rows every archive is enabled and the result is 1; otherwise it is 1 if any row
        /// applied, else 0. Only times of day count, so a 22:00–02:00 window never applies.
        /// </summary>
        public int GetMayStart(TreeData pData)
        {
            DM1.TPriborRasp = CBase.Execute("SELECT * FROM TPriborRasp WHERE PriborCode = " + pData.DataCode.ToString());
            Object CVal;
            int CntR = DM1.TPriborRasp.Rows.Count;
            SleepLock(LockThis);
            int MayStart = 0;
            {
                Monitor.Enter(LockThis);
                try
                {
                    int i;
                    bool bDay;
                    DateTime StartTime,EndTime;
                    DayOfWeek TDOF;
                    int iDay;
                    RaspArhM RA;
                    string sDOW;
                    for (i = 0; i < CntR; i++)
                    {
                        CVal = DM1.TPriborRasp.Rows[i]["BeginTime"];
                        if (!Convert.IsDBNull(CVal))
                        {
                            StartTime = (DateTime)CVal;
                            StartTime = System.DateTime.Today + StartTime.TimeOfDay;
                            CVal = DM1.TPriborRasp.Rows[i]["EndTime"];
                            if (!Convert.IsDBNull(CVal))
                            {
                                EndTime = (DateTime)CVal;
                                EndTime = System.DateTime.Today + EndTime.TimeOfDay;
                                TDOF = System.DateTime.Now.DayOfWeek;
                                iDay = (int)TDOF;
                                if (iDay == 0) iDay = 7;
                                sDOW = "Day" + iDay.ToString();
                                CVal = DM1.TPriborRasp.Rows[i][sDOW];
                                if (!Convert.IsDBNull(CVal)) bDay = (bool)CVal;
                                else bDay = false;
                                if (System.DateTime.Now.AddSeconds(1) > StartTime && System.DateTime.Now <= EndTime.AddSeconds(1) && bDay)
                                {
                                    RA = new RaspArhM();
                                    MayStart = 1;
                                    SetRaspArh(pData, DM1.TPriborRasp.Rows[i]);

                                }
                            }
                        }
                    }
                }
                finally
                {
                    Monitor.Exit(LockThis);
                }
            }
            if (CntR == 0)
            {
                SetRaspArh(pData, null);
                return 1;
            }
            else if (MayStart == 1) return 1;
            else return 0;
        }
        /// <summary>
        /// Sets BRaspRead for each child archive from the row's "Arh" + TypeArh column. Type 9
        /// reads the type-4 column, so a yearly archive follows the monthly flag. A null row sets
        /// every flag to 1.
        /// </summary>
        private void SetRaspArh(TreeData pData, DataRow pRow)
        {
            for (int i = 0; i < pData.Items.Count; i++)
            {
                int iArh;
                TreeData CTD = (TreeData)pData.Items[i];
                iArh = CTD.TypeArh;
                if (iArh == 9) iArh = 4;
                bool bRasp;
                if (pRow != null) bRasp = (bool)pRow["Arh" + iArh.ToString()];
                else bRasp = true;
                if(bRasp) CTD.BRaspRead = 1;
                else CTD.BRaspRead = 0;
            }
        }
        private void UpdateBase()
        {
        }
        
        /// <summary>
        /// Walks down to the leaves. A leaf without a DBCode (-1), or every leaf when iMode is 2,
        /// gets its code from DM1.UpdateItem keyed by FullName. That code keys the leaf's rows in
        /// Data, DData and DataText, so this must run before values are written or read.
        /// </summary>
        public void UpdateItem(TreeData pData,int iMode)
        {
            if (pData == null) return;
            int i;
            int iCnt = pData.Items.Count;
            if (iCnt > 0)
            {
                for (i = 0; i < iCnt; i++)
                {
                    TreeData CData = (TreeData)pData.Items[i];
                    UpdateItem(CData,iMode);
                }
            }
            else
            {
                if(pData.DBCode == -1 || iMode == 2)
                {
                    string ItemFName = pData.FullName;
                    int? ItemResID = null;
                    int ItemRes;
                    DM1.UpdateItem(ItemFName, out ItemRes);
                    pData.DBCode = ItemRes;
                    WriteLog(ItemFName+ "  "+
                        pData.TypeReq.ToString()+"  "+
                        ItemRes.ToString());
                }
            }
        }
        /// <summary>
        /// Writes the cached TItems table back to the Items table.
        /// </summary>
        public void SaveItems()
        {
            DM1.SaveTable("Items", DM1.TItems);
        }
        /// <summary>
        /// Sets the row's PDate and one parameter cell; the row must already exist.
        /// </summary>
        private void SetDGVParam(DataGridView pDGV, int pRow, string pCol, DateTime pTime, Object pValue)
        {
            pDGV.Rows[pRow].Cells["PDate"].Value = pTime;
            pDGV.Rows[pRow].Cells[pCol].Value = pValue;
        }

        /// <summary>
        /// Получение состава записей в указанном приборе для формирования таблиц и отчетов
        /// </summary>
        /// <param name="ParData"></param>
        /// <param name="pMParam"></param>
        public void GetItemStruct(TreeData ParData, 
            ref List<RecParam> pMParam)
        {
            Type CType = Type.GetType("");
            int i, j;
            TreeData CData ;
            // Appends one RecParam per leaf under ParData in tree order, skipping "Статус" leaves;
            // a "Значение" leaf is named after its parent, trimmed. A new entry is renamed when
            // its name matches an earlier one. Error and reason entries become text columns read
            // from numeric values. The 100-field check counts across the whole walk, and each
            // level that reaches it shows the message and returns.
            int Cnt = ParData.Items.Count;
            for (i = 0; i < Cnt; i++)
            {
                if (NFields >= 100)
                {
                    MessageBox.Show("Слишком много параметров. Вероятно конфигурация неправильная.", "Сообщение программы",
                                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                CData = (TreeData)ParData.Items[i];
                int CCnt = CData.Items.Count;
                if (CCnt > 0)
                {
                    GetItemStruct(CData, ref pMParam);
                }
                else if (CData.Name != "Статус")
                {
                    RecParam CParam;
                    if (CData.Name == "Значение")
                    {
                        CParam = new RecParam();
                        CParam.ParamName = CData.PParent.Name.Trim();
                        CParam.ParamCode = CData.DBCode;
                        CParam.pData = CData;
                        CParam.FieldType = CData.VarType;
                        CParam.VarType = CData.VarType;
                        CParam.FieldName = CData.PParent.Name.Trim();
                        pMParam.Add(CParam);
                        CData = CData.PParent;
                    }
                    else   if (((CData.Name == "Наработка") && 
                         (CData.TypeArh == 6 || CData.TypeArh == 7))
                        || CData.Name == "Код ошибки")
                    {
                        // Operating time under alarm archives (TypeArh 6 or 7) and "Код ошибки"
                        // leaves are qualified by their parent. ParamName and FieldName become
                        // "Parent.Name", e.g. "Авария.Код ошибки".
                        CParam = new RecParam();
                        CParam.ParamName = CData.PParent.Name + "." + CData.Name;
                        CParam.ParamCode = CData.DBCode;
                        CParam.pData = CData;
                        CParam.FieldType = CData.VarType;
                        CParam.VarType = CData.VarType;
                        CParam.FieldName = CData.PParent.Name + "." + CData.Name;
                        pMParam.Add(CParam);
                        CData = CData.PParent;
                    }
                    else
                    {
                        CParam = new RecParam();
                            CParam.ParamName = CData.Name;
                            CParam.ParamCode = CData.DBCode;
                            CParam.FieldType = CData.VarType;
                            CParam.VarType = CData.VarType;
                            CParam.FieldName = CData.Name;
                        CParam.pData = CData;
                        pMParam.Add(CParam);
                    }
                    // Duplicate names get "_2", "_3" and so on. The comparison ignores case and
                    // spaces at the ends and uses the entry's current name. With earlier "T" and
                    // "T_2", a new "T" matches "T" and becomes "T_2", then matches "T_2" and ends
                    // as "T_3".
                    int k;
                    int RFld = 2;
                    string ss = pMParam[NFields].ParamName;
                    for (k = 0; k < NFields; k++)
                    {
                        if (pMParam[NFields].ParamName.ToLower().Trim() == pMParam[k].ParamName.ToLower().Trim())
                        {
                            pMParam[NFields].FieldName = ss + "_" + RFld.ToString();
                            pMParam[NFields].ParamName = ss + "_" + RFld.ToString();
                            pMParam[NFields].FieldType = CData.VarType;
                            RFld++;
                        }
                    }
                    // FieldType fdDAT makes the report column a string. Unless the value was
                    // already text, VarType fdINT32 keeps the reads on the Data table so the code
                    // can be decoded.
                    if (pMParam[NFields].ParamName.IndexOf("Причина ненаработки") >= 0 ||
                        pMParam[NFields].ParamName.IndexOf("Ошибк") >= 0)
                    {
                        if (CParam.FieldType != OleDbLib.fdDAT) CParam.VarType = OleDbLib.fdINT32;
                        pMParam[NFields].FieldType = OleDbLib.fdDAT;
                    }
                    else
                    {
                        if (pMParam[NFields].ParamName.IndexOf("Наработка") >= 0)
                        {
                        }
                    }
                    NFields++;
                    int gg = ParData.DBCode;
                }
            }

        }
        /// <summary>
        /// Maps a field type to a column type name: fdINT32 to Int32, fdINT16 to Single, fdDCT to
        /// DateTime, fdDAT and 0 to String, anything else to Int32.
        /// </summary>
        private string GetTypeName(int pVarType)
        {
            Type MyType = System.Type.GetType("System.Single");
            if (pVarType == OleDbLib.fdINT32) return "System.Int32";
            else if (pVarType == OleDbLib.fdINT16) return "System.Single";
            else if (pVarType == OleDbLib.fdDCT) return "System.DateTime";
            else if (pVarType == OleDbLib.fdDAT) return "System.String";
            else if (pVarType == 0) return "System.String";
            else return "System.Int32";
        }
        /// <summary>
        /// Appends KConst.SErr[i] for each set bit i of the 32, lowest bit first, with no
        /// separators. A value of 5 gives SErr[0] followed by SErr[2], and 0 gives "Ok". SErr needs
        /// 32 entries.
        /// </summary>
        private string GetElfErrors(UInt32 CVal)
        {
            string Res = "";
            int iCVal,i;
            for (i = 0; i < 32; i++)
            {
                iCVal = ((int)CVal >> i) & 1;
                if (iCVal == 1) Res = Res + KConst.SErr[i];
            }
            if (Res.Length == 0) Res = "Ok";
            return Res;
        }
        /// <summary>
        /// Same bit scan as GetElfErrors, using the SErr520 table.
        /// </summary>
        private string GetKarat520Errors(UInt32 CVal)
        {
            string Res = "";
            int iCVal, i;
            for (i = 0; i < 32; i++)
            {
                iCVal = ((int)CVal >> i) & 1;
                if (iCVal == 1) Res = Res + KConst.SErr520[i];
            }
            if (Res.Length == 0) Res = "Ok";
            return Res;
        }
        /// <summary>
        /// Same as GetElfErrors with the SErr307 table, except that entries after the first are
        /// joined by "; ". A value of 6 gives SErr307[1] + "; " + SErr307[2].
        /// </summary>
        private string GetKarat307Errors(int CVal)
        {
            string Res = "";
            string Del = "";
            int iVal = CVal;
            for (int i = 0; i < 32; i++)
            {
                iVal = (CVal >> i) & 1;
                if(iVal==1)
                {
                    if (Res != "") Del = "; ";
                    Res = Res + Del + KConst.SErr307[i];
                }
            }
            if (Res.Length == 0) Res = "Ok";
            return Res;
        }
        /// <summary>
        /// Scans only the low 16 bits and appends MKarat[i] for each set bit, with no separator; 0
        /// gives "Ok".
        /// </summary>
        public string GetKaratErrors(int CVal, string[] MKarat)
        {
            string sRes = "";
            int iVal = CVal;
            for (int i = 0; i < 16; i++)
            {
                iVal = (CVal >> i) & 1;
                if (iVal == 1)
                {
                    sRes = sRes + MKarat[i];
                }
            }
            if (sRes.Length == 0) sRes = "Ok";
            return sRes;
        }
        /// <summary>
        /// Scans the low 8 bits with the table reversed: bit i selects MKarat[7 - i]. So 0x81 gives
        /// MKarat[7] then MKarat[0]. MKarat needs 8 entries.
        /// </summary>
        public string GetKaratErrors8(int CVal, string[] MKarat)
        {
            string sRes = "";
            int iVal = CVal;
            for (int i = 0; i < 8; i++)
            {
                iVal = (CVal >> i) & 1;
                if (iVal == 1)
                {
                    sRes = sRes + MKarat[7-i];
                }
            }
            if (sRes.Length == 0) sRes = "Ok";
            return sRes;
        }
        /// <summary>
        /// Adds PDate and one column per parameter of the node's subtree to TReport, typed by
        /// GetTypeName. Column names must be unique, so TReport must not have these columns yet;
        /// DoReport passes a new table.
        /// </summary>
        public void BuildReportTable(TreeNode pNode, int bType)
        {
            TreeNode mainNode;
            TreeData CND = (TreeData)pNode.Tag;
            if (TReport == null) TReport = new DataTable();
            mCodeFields = new int[100];
            MValFields = new double[100];
            MValIntFields = new double[100];
            OleDbCommand QuitCom;
            string TableName = "TableReport_Data";
            int i;
            int Cnt = pNode.Nodes.Count;
            NFields = 0;
            MParam.Clear();
            TReport.Columns.Add("PDate", Type.GetType("System.DateTime"));//Обязательный столбец для отчета
            GetItemStruct(CND, ref MParam);
            for (i = 0; i < MParam.Count; i++) TReport.Columns.Add(MParam[i].ParamName, Type.GetType(GetTypeName(MParam[i].FieldType)));
        }
        /// <summary>
        /// Drops every table in the open MyConnection's schema whose name equals pTableName
        /// exactly.
        /// </summary>
        public void DropTable(string pTableName)
        {
            DataTable schemaTable = MyConnection.GetSchema("Tables");
            for (int i = 0; i < schemaTable.Rows.Count; i++)
            {
                if ((string)schemaTable.Rows[i]["TABLE_NAME"] == pTableName)
                {
                    OleDbCommand QuitCom = new OleDbCommand("DROP TABLE [" + pTableName + "];", MyConnection);
                    QuitCom.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Builds the one-row title table (key CKey 1) and the one-row summary table from what
        /// GetItemData left behind: MParam sums and averages, CDTAVGBeg and CDTAVGEnd, and
        /// CDTExistEnd. It must therefore run after GetItemData. The title gets the owning device's
        /// name, the period, the integral totals from GetItemDataIntegral and one "_Avg" column per
        /// parameter.
        /// </summary>
        public void BuildTableTitle(TreeData pData, DateTime pDateBeg, DateTime pDateEnd)
        {
            TReportTitle = new DataTable();
            DataColumn CColKey = TReportTitle.Columns.Add("CKey", Type.GetType("System.Int32"));
            TReportTitle.Columns.Add("Pribor", Type.GetType("System.String"));
            TReportTitle.Columns.Add("PDateBeg", Type.GetType("System.DateTime"));
            TReportTitle.Columns.Add("PDateEnd", Type.GetType("System.DateTime"));
            TReportTitle.Columns.Add("ArhType", Type.GetType("System.String"));
            TReportTitle.Columns.Add("TimeWork", Type.GetType("System.Single"));
            TReportTitle.Columns.Add("TimeWorkM", Type.GetType("System.Single"));
            TReportTitle.Columns.Add("AVGBeg", Type.GetType("System.DateTime"));
            TReportTitle.Columns.Add("AVGEnd", Type.GetType("System.DateTime"));
            DataColumn[] Mkey = new DataColumn[1];
            Mkey[0] = CColKey;
            TReportTitle.PrimaryKey = Mkey;
            int i;
            for (i = 0; i < MParam.Count; i++) TReportTitle.Columns.Add(MParam[i].ParamName, Type.GetType(GetTypeName(MParam[i].FieldType)));
            for (i = 0; i < MParam.Count; i++) TReportTitle.Columns.Add(MParam[i].ParamName + "_Avg", Type.GetType(GetTypeName(MParam[i].FieldType)));
            DataRow CRow = TReportTitle.NewRow();
            CRow["CKey"] = 1;
            string sTName = "";
            //Здесь ищем прибор, которому принадлежат данные
            TreeData TData = pData;
            int iFind = 0;
            // Climbs at most 100 parents to the first ArhType 10 node not named "Пользовательские
            // данные". Reaching a node with no parent first throws, and finding none leaves the
            // name empty.
            for (i = 0; i < 100; i++)
            {
                TData = TData.PParent ;
                if (TData.TypeArh == 10 && TData.Name != "Пользовательские данные")
                {
                    sTName = TData.Name;
                    break;
                }
            }
            CRow["Pribor"] = sTName;
            // "pDateBeg", "AvgBeg" and similar names differ from the column names only in case.
            // DataColumnCollection lookup ignores case when names are otherwise unique, so they
            // reach PDateBeg and AVGBeg.
            CRow["pDateBeg"] = pDateBeg;
            CRow["pDateEnd"] = pDateEnd;

            int j,n;
            double NValue;
            TimeSpan CTSR = (pDateEnd.Date.AddDays(1) - pDateBeg.Date);
            TimeSpan CTSExist = CDTExistEnd - pDateBeg.Date;
            GetItemDataIntegral(pData, ref CRow, pDateBeg, pDateEnd);
            RecParam CParam;
            int Cnt = MParam.Count;
            for (i = 0; i < Cnt; i++)
            {
                CParam = MParam[i];
                CRow[CParam.FieldName + "_Avg"] = CParam.cValAvg;
            }
            CRow["AvgBeg"] = CDTAVGBeg;
            CRow["AvgEnd"] = CDTAVGEnd;
            TReportTitle.Rows.Add(CRow);
            TReportSumm = new DataTable();
            DataColumn CColKey1 = TReportSumm.Columns.Add("CKey", Type.GetType("System.Int32"));
            // All ranges are in hours. For a period of 1–10 Mar, CTSR is 10 days, so ReqRange is
            // 240. A last kept date of 7 Mar gives CTSExist 6 days and ExistRange 168, so
            // EmptyRange is 72. An operating-time sum of 160 then gives a _FinErr of 8.
            ReqRange = CTSR.Days * 24;
            ExistRange = (CTSExist.Days+1) * 24;
            EmptyRange = ReqRange - ExistRange;
            string sk = "";
            string sName = "";
            System.Globalization.CultureInfo provider = new System.Globalization.CultureInfo("en-us");
            System.Globalization.NumberFormatInfo nfi = new System.Globalization.NumberFormatInfo();
            nfi.CurrencyDecimalSeparator = ".";
            for (i = 0; i < Cnt; i++)
            {
                CParam = MParam[i];
                TReportSumm.Columns.Add(CParam.ParamName + "_Summ", Type.GetType(GetTypeName(MParam[i].FieldType)));
                if (CParam.ParamName.IndexOf("Наработка") >= 0)
                {
                    TReportSumm.Columns.Add(CParam.FieldName + "_FinErr", Type.GetType(GetTypeName(MParam[i].FieldType)));
                }
            }
            TReportSumm.Columns.Add("ExistEnd", Type.GetType("System.DateTime"));
            TReportSumm.Columns.Add("ReqRange", Type.GetType("System.Single"));
            TReportSumm.Columns.Add("ExistRange", Type.GetType("System.Single"));
            TReportSumm.Columns.Add("EmptyRange", Type.GetType("System.Single"));
            CRow = TReportSumm.NewRow();
            CRow["CKey"] = 1;
            for (i = 0; i < Cnt; i++)
            {
                CParam = MParam[i];
                CRow[CParam.FieldName + "_Summ"] = CParam.cValSumm;
                if (CParam.ParamName.IndexOf("Причина ненаработки") < 0 &&
                    CParam.ParamName.IndexOf("Ошибк") < 0)
                {
                    if (CParam.ParamName.IndexOf("Наработка") >= 0)
                    {
                        CParam.cValError = ExistRange - CParam.cValSumm;
                        CRow[CParam.FieldName + "_FinErr"] = CParam.cValError;
                    }
                }
            }
            CRow["ExistEnd"] = CDTExistEnd;
            CRow["ReqRange"] = ReqRange;
            CRow["ExistRange"] = ExistRange;
            CRow["EmptyRange"] = EmptyRange;
            TReportSumm.Rows.Add(CRow);
            System.Globalization.DateTimeFormatInfo format =
                     new System.Globalization.DateTimeFormatInfo();
            format.DateSeparator = "/";
        }
       
        /// <summary>
        /// Writes into the title row each parameter's total up to the day before the report starts.
        /// It works only for nodes whose parent, or grandparent when the parent is type 11, has
        /// ArhType 10. It uses the monthly archive or integrator next to pNodeData and adds the
        /// daily archive's values after the last monthly reading. TimeWork is set to the hours
        /// between the earliest and latest readings used.
        /// </summary>
        private void GetItemDataIntegral(TreeData pNodeData, ref DataRow CRow, DateTime pDTBeg, DateTime pDTEnd)
        {
            double val = 0;
            float NVal;
            DateTime CToDT = System.DateTime.Now;
            DateTime CFromDT = System.DateTime.Now;
            DateTime CFirstDT = System.DateTime.MaxValue;
            DateTime CLastDT = System.DateTime.MinValue;
            int RepCnt, RRC;
            int i;
            int iTypeArh = 0;
            int PArhType = 3;
            TreeData CParentData = pNodeData.PParent;
            TreeData TDMonth, TDParam, TDDay;
            TreeData CParentDataZ = pNodeData.PParent;
            if (CParentData.TypeArh == 11) CParentData = CParentData.PParent;
            if (CParentData.TypeArh == 10)
            {
                TDMonth = SeekDataByName(CParentDataZ, "Помесячный архив");
                if (TDMonth == null) TDMonth = SeekDataByName(CParentDataZ, "Помесячный интегратор");
                                                                                  
                if (TDMonth != null)
                {
                    // PArhType 1 (integrator) takes the last reading as the total, and 2 (archive)
                    // sums the monthly values. With 3 (neither found), only TimeWork is written.
                    if (TDMonth.Name == "Помесячный интегратор") PArhType = 1;
                    else if (TDMonth.Name == "Помесячный архив") PArhType = 2;
                }
                else PArhType = 3;
                if (PArhType == 1 || PArhType == 2)
                {
                    int CntMD = TDMonth.Items.Count;
                    TDDay = SeekDataByName(CParentDataZ, "Посуточный архив");
                    for (i = 0; i < NFields; i++)
                    {
                        val = 0;
                        // The monthly window runs from two years back up to the day before the
                        // report start. For a report from 10 Mar, months before 9 Mar are read. If
                        // the last monthly reading is at 1 Mar, daily values from 2 Mar up to, but
                        // not including, 9 Mar are then added.
                        CToDT = pDTBeg.AddDays(-1);
                        CFromDT = CToDT.AddYears(-2);
                        MValIntFields[i] = 0;
                        MOList.Clear(); 
                        TDParam = SeekData(TDMonth, MParam[i]);
                        if (TDParam!= null)
                        if (GetData(TDParam, ref CFromDT, ref CToDT, ref val, PArhType))
                        {
                            // CFirstDT is the first monthly reading's time moved back one month.
                            CFromDT = CFromDT.AddMonths(-1);
                            MValIntFields[i] = val;
                            if (CFromDT < CFirstDT) CFirstDT = CFromDT;
                            if (CToDT > CLastDT) CLastDT = CToDT;
                        }
                        // After a failed monthly read, CToDT is still the day before the start.
                        // The daily window then runs from the start to the day before and finds
                        // nothing.
                        CFromDT = CToDT.AddDays(1);
                        MValIntFields[i] = val;
                        CToDT = pDTBeg.AddDays(-1);
                        if (TDDay != null)
                        {
                            MOList.Clear();
                            TDParam = SeekData(TDDay, MParam[i]);
                            if (TDParam != null)
                            if (GetData(TDParam, ref CFromDT, ref CToDT, ref val, 2))
                            {
                                if (CToDT > CLastDT) CLastDT = CToDT;
                                MValIntFields[i] = MValIntFields[i] + val;
                            }
                        }
                        CRow[MParam[i].FieldName] = MValIntFields[i];
                    }
                }
                NVal = (float)CLastDT.Subtract(CFirstDT).Days * 24;
                CRow["TimeWork"] = NVal;
            }
        }
        /// <summary>
        /// Reads pData's rows in [pDTBeg, pDTEnd); fVal starts at 0 either way. Mode 1 returns the
        /// last row's value. Mode 2 sums the values, skipping a row whose time equals the row just
        /// before it: times 1, 1, 2 with values 5, 5, 7 give 12. When rows are found, pDTBeg and
        /// pDTEnd become the first and last row times and it returns true. With no rows it returns
        /// false and leaves both dates unchanged.
        /// </summary>
        private bool GetData(TreeData pData, ref DateTime pDTBeg, ref DateTime pDTEnd,
            ref double fVal, int pMode)
        {
            fVal = 0;
            Object CVal;
            DateTime CTime;
            DateTime CTimePrev = DateTime.MinValue;
            DM1.Data = CBase.Execute("Data", new Parameter("ItemID", pData.DBCode), new Parameter("Time", ">=", pDTBeg), new Parameter("Time", "<", pDTEnd));
            int Cnt = DM1.Data.Rows.Count;
            if (Cnt > 0)
            {
                if (pMode == 1)
                {
                    CVal = DM1.Data.Rows[Cnt - 1]["Value"];
                    pDTEnd = (DateTime)DM1.Data.Rows[Cnt - 1]["Time"];
                    if (!System.Convert.IsDBNull(CVal))
                    {
                        fVal = fVal + (double)CVal;
                    }
                    pDTBeg = (DateTime)DM1.Data.Rows[0]["Time"];
                }
                else if (pMode == 2)
                {
                    int i;
                    for (i = 0; i < Cnt; i++)
                    {
                        CVal = DM1.Data.Rows[i]["Value"];
                        CTime = (DateTime)DM1.Data.Rows[i]["Time"];
                        if (!System.Convert.IsDBNull(CVal) && CTime != CTimePrev)
                        {
                            fVal = fVal + (double)CVal;
                        }
                        CTimePrev = CTime;
                    }
                    pDTEnd = (DateTime)DM1.Data.Rows[Cnt - 1]["Time"];
                    pDTBeg = (DateTime)DM1.Data.Rows[0]["Time"];
                }
                return true;
            }
            else return false;
        }
        /// <summary>
        /// Finds an exact text match among the node's children. When the first child is
        /// "Пользовательские данные", that child's children are searched instead.
        /// </summary>
        private TreeNode SeekNode(TreeNode pNode, string NodeName)
        {
            int i;
            int iCnt = pNode.Nodes.Count;
            if (pNode.Nodes.Count > 0)
                if (pNode.Nodes[0].Text == "Пользовательские данные") pNode = pNode.Nodes[0];
            for (i = 0; i < pNode.Nodes.Count; i++)
            {
                TreeNode NNode = pNode.Nodes[i];
                if (NNode.Text == NodeName)
                {
                    return NNode;
                }
            }
            return null;
        }
        /// <summary>
        /// Same rule as SeekNode, applied to TreeData items.
        /// </summary>
        private TreeData SeekDataByName(TreeData pData, string NodeName)
        {
            int i;
            int iCnt = pData.Items.Count;
            if (iCnt > 0)
            {
                TreeData TData = (TreeData)pData.Items[0];
                if (TData.Name == "Пользовательские данные") pData = (TreeData)pData.Items[0];
            }
            for (i = 0; i < pData.Items.Count; i++)
            {
                TreeData CNData = (TreeData)pData.Items[i];
                if (CNData.Name == NodeName)
                {
                    return CNData;
                }
            }
            return null;
        }
        /// <summary> 
        /// Поиск данных по наименованию параметра
        /// </summary>
        /// <param name="pData">Прибор или архив, в котором выполняется поиск</param>
        /// <param name="pParam">Структура параметра (запись о параметре)</param>
        /// <returns></returns>
        private TreeData SeekData(TreeData pData, RecParam pParam)
        {
            // Depth-first search for the node whose name, numbered like GetItemStruct's
            // duplicates, equals pParam.ParamName. Every non-matching name is added to MOList
            // before descending, so a later node with the same name becomes "name_2", then
            // "name_3". A match with children returns its first child; a leaf match returns
            // itself.
            int i;
            int CntD = pData.Items.Count;
            for (i = 0; i < CntD; i++)
            {
                string sName = ((TreeData)pData.Items[i]).Name;
                nl = MOList.Count;
                int CntNameFnd = 1;
                for (il = 0; il < nl; il++)
                {
                    if (((TreeData)pData.Items[i]).Name == (string)MOList[il])
                    {
                        CntNameFnd++;
                        sName = ((TreeData)pData.Items[i]).Name + "_" + CntNameFnd.ToString();
                    }
                }
                if (sName == pParam.ParamName)//Находим чего ищем
                {
                    TreeData CTD;
                    if ((((TreeData)pData.Items[i])).Items.Count > 0) CTD = (TreeData)((TreeData)pData.Items[i]).Items[0];
                    else CTD = (TreeData)pData.Items[i];
                    return CTD;
                }
                else
                {
                    MOList.Add((((TreeData)pData.Items[i]).Name).Clone());
                    if (pData.Items.Count > 0)
                    {
                        TreeData TDFound;
                        TDFound = SeekData((TreeData)pData.Items[i], pParam);
                        if (TDFound != null) return TDFound;

                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Adds blank rows to TReport, which is the table GetItemData passes. Rows start at
        /// midnight of the DTBeg field and are spaced by archive type: hourly for 2 and 6, daily
        /// for 3 and 7, monthly for 4 and 5, none otherwise. From 1 Mar to 3 Mar 12:00 the span is
        /// 2 days, giving 72 hourly or 3 daily rows. From 1 Jan to 31 Mar it is 89 days, giving 89
        /// / 30 + 1 = 3 monthly rows.
        /// </summary>
        public void CreateBlank(DataTable pTable, int pArh)
        {
            SleepLock(LockThis);
            {
                Monitor.Enter(LockThis);
                try
                {
                }
                finally
                {
                    Monitor.Exit(LockThis);
                }
            }
            TimeSpan CTSR = DTEnd.Subtract(DTBeg);
            int RowCnt = 0;
            DateTime CTimeBeg = DTBeg.Date;
            if (pArh == 2)
            {
                RowCnt = (CTSR.Days + 1) * 24;
                CTimeBeg = DTBeg.Date;
            }
            else if (pArh == 3)
            {
                RowCnt = CTSR.Days + 1;
                CTimeBeg = DTBeg.Date;

            }
            else if (pArh == 4)
            {
                RowCnt = CTSR.Days / 30 + 1;
                CTimeBeg = DTBeg.Date;

            }
            else if (pArh == 5)
            {
                RowCnt = CTSR.Days / 30 + 1;
                CTimeBeg = DTBeg.Date;

            }
            else if (pArh == 6)
            {
                RowCnt = (CTSR.Days + 1) * 24;
                CTimeBeg = DTBeg.Date;
            }
            else if (pArh == 7)
            {
                RowCnt = CTSR.Days + 1;
                CTimeBeg = DTBeg.Date;
            }
            DataRow CRow;
            for (int i = 0; i < RowCnt; i++)
            {
                CRow = TReport.NewRow();
                CRow["PDate"] = CTimeBeg;
                if (pArh == 2) CTimeBeg = CTimeBeg.AddHours(1);
                else if (pArh == 3)
                    CTimeBeg = CTimeBeg.AddDays(1);
                else if (pArh == 4)
                    CTimeBeg = CTimeBeg.AddMonths(1);
                else if (pArh == 5)
                    CTimeBeg = CTimeBeg.AddMonths(1);
                else if (pArh == 6)
                    CTimeBeg = CTimeBeg.AddHours(1);
                else if (pArh == 7)
                    CTimeBeg = CTimeBeg.AddDays(1);
                TReport.Rows.Add(CRow);
            }
        }
        public void fSavePrbData(PriborData pPrbData)
        {
            for (int i = 0; i < pPrbData.Items.Count; i++)
            {
                PriborData CData = (PriborData)pPrbData.Items[i];
                if (CData.iCount == 1)
                {
                }
            }
        }
        
        public void InsTest()
        {
            SQLiteCommand cmd = new SQLiteCommand(CBase.connect);
            cmd.CommandText = "INSERT INTO Data (DataID, Time) VALUES (@T1, @T2)";
            cmd.Parameters.Add("@T1", DbType.Int32).Value = 1;
            cmd.Parameters.Add("@T2", DbType.DateTime2).Value = System.DateTime.Today;
            cmd.ExecuteNonQuery();
        }
        public void SelTest()
        {
            DataTable dd = CBase.Execute("Data", new Parameter("ItemID", "=", 39), new Parameter("Time", ">", new DateTime(2011, 1, 1)), new Parameter("Time", "<", new DateTime(2011, 12, 20)));
        }
        /// <summary>
        /// Returns the larger of MAX(PriborCode) in TPriborRasp and MAX(ObjectCode) in refProperty.
        /// A null or DBNull result, as MAX gives on an empty table, counts as 0. For example, 12
        /// and 30 give 30.
        /// </summary>
        public int GetMaxCode()
        {
            Object CVal;
            int iRes = 0;
            CVal = CBase.ExecuteScalar("SELECT MAX(PriborCode) FROM TPriborRasp");
            if (!System.Convert.IsDBNull(CVal) && CVal != null) iRes = Convert.ToInt32(CVal);
            CVal = CBase.ExecuteScalar("SELECT MAX(ObjectCode) FROM refProperty");
            if (!System.Convert.IsDBNull(CVal) && CVal != null)
            {
                int iRes1 = Convert.ToInt32(CVal);
                if (iRes1 > iRes) iRes = iRes1;
            }
            return iRes;
        }
        /// <summary>
        /// Removes the selected node in this order: its items and numeric data in one transaction,
        /// then the cached item table, the object and its link, and finally the tree references.
        /// CurData must not be the root, since its parent is taken first; the parent is then selected
        /// and becomes the current node.
        /// </summary>
        public void RemoveNodes()
        {
            TreeData CTD = CPForm.CurData.PParent;
            DM1.CBase.BeginTransaction();
            // All leaf deletions run inside one transaction, so they are committed together.
            RemoveNodeBase(CPForm.CurData);
            DM1.CBase.CommitTransaction();
            SaveItems();
            DM1.RemoveObject(CPForm.CurData);
            CBase.Delete("refLink", "ObjectSubCode = " + CPForm.CurData.ElemCode);
            // The tree lists and the view change only after the database rows are gone.
            CTD.Items.Remove(CPForm.CurData);
            CPForm.CurNode.Remove();
            CPForm.CFormProj.TWTreeMain.SelectedNode = CTD.pNode;
        }
        /// <summary>
        /// Only leaves delete anything: the cached TItems row and the Items, Data, DData and
        /// DataText rows for the leaf's DBCode. Inner nodes just recurse.
        /// </summary>
        public void RemoveNodeBase(TreeData pData)
        {
            int i;
            int iCnt = pData.Items.Count;
            if (iCnt > 0)
            {
                for (i = 0; i < iCnt; i++)
                {
                    TreeData CData = (TreeData)pData.Items[i];
                    RemoveNodeBase(CData);
                }
            }
            else
            {
                DataRow CRow = DM1.TItems.Rows.Find(pData.DBCode);
                if (CRow != null)
                {

                    DM1.TItems.Rows.Remove(CRow);
                }
                DM1.CBase.Delete("Items", "ID = " + pData.DBCode);
                DM1.CBase.Delete("Data", "ItemID = " + pData.DBCode);
                DM1.CBase.Delete("DData", new Parameter("ItemID", pData.DBCode));
                DM1.CBase.Delete("DataText", new Parameter("ItemID", pData.DBCode));
            }
        }
        /// <summary>
        /// Удаление загруженных данных для указанного параметра или структуры данных
        /// </summary>
        /// <param name="pData"></param>
        public void DelData(TreeData pData)
        {
            // Clears a subtree's stored values but keeps its items. Each leaf's cached LastTime
            // and LastLocalTime become DBNull. Its rows are deleted from the table chosen by
            // VarType: Data for the integer types and 19, DData for fdDCT, DataText for fdDAT, and
            // none otherwise.
            int i;
            int iCnt = pData.Items.Count;
            if (iCnt > 0)
            {
                for (i = 0; i < iCnt; i++)
                {
                    TreeData CData = (TreeData)pData.Items[i];
                    DelData(CData);
                }
            }
            else
            {
                DataRow CRow = DM1.TItems.Rows.Find(pData.DBCode);
                if (CRow != null)
                {
                    CRow["LastTime"] = DBNull.Value;
                    CRow["LastLocalTime"] = DBNull.Value;
                }
                //Выполняем удаление данных для параметра
                if( pData.VarType == OleDbLib.fdINT32 || pData.VarType == OleDbLib.fdINT16 || pData.VarType == 19)
                    DM1.CBase.Delete("Data", "ItemID = " + pData.DBCode);
                else if (pData.VarType == OleDbLib.fdDCT)
                    DM1.CBase.Delete("DData", "ItemID = " + pData.DBCode);
                else if (pData.VarType == OleDbLib.fdDAT)
                    DM1.CBase.Delete("DataText", "ItemID = " + pData.DBCode);
            }
        }

        /// <summary>
        /// Определение последнего времени данных по всем параметрам прибора или архива
        /// </summary>
        /// <param name="pData"></param>
        /// <param name="LastTime"></param>
        /// <param name="LastTimeStatus"></param>
        /// <param name="nControl"></param>
        public void GetLastTimeArh(TreeData pData,
             out DateTime LastTime,
            out int LastTimeStatus,  int nControl)
        {
            // LastTime receives the newest last-stored time over all parameters of pData.
            // LastTimeStatus is 1, or 2 when a parameter's time is earlier than the newest one
            // seen before it; for TypeArh 0 a lag of up to 60 s still counts as 1. MParam and
            // NFields are reset like in the other table builders.
            BegUpdate();
            mCodeFields = new int[100];
            MValFields = new double[100];
            MValIntFields = new double[100];
            NFields = 0;
            MParam.Clear();
            GetItemStruct(pData, ref MParam);
            int i;
            int Cnt = MParam.Count;
            LastTime = System.DateTime.MinValue;
            LastTimeStatus = 1;
            SleepLock(LockThis);
            {
                Monitor.Enter(LockThis);
                try
                {
                    RecParam CParam;
                    for (i = 0; i < Cnt; i++)
                    {
                        CParam = MParam[i];

                        GetItemLastTime(ref CParam.pData);
                        if (CParam.pData.LastTime > LastTime) LastTime = CParam.pData.LastTime;
                        else if (CParam.pData.LastTime < LastTime)
                        {
                            if (pData.TypeArh == 0) //Если происходит запрос не архивов то +-60 секунд разница возможна по причине обхождения прибора
                            {
                                if (CParam.pData.LastTime < LastTime.AddSeconds(-60)) LastTimeStatus = 2;
                            }
                            else LastTimeStatus = 2;
                        }
                    }
                }
                finally
                {
                    Monitor.Exit(LockThis);
                }
            }
        }
        /// <summary>
        /// Запуск TCP сервера
        /// </summary>
        public void StartGPRSRead()
        {
            // Starts the TCP server on the configured port and gives it the project log.
            CTCPServer = new ClassTCPServer(CProjectLib.nTCPPort);
            CTCPServer.CLog = CLog;
        }
        public void SetSelRead(TreeData pData, int SetSel)
        {
            // Sets BSelRead on the node FindData returns for "таймер", if there is one.
            TreeData CTD = pData.GetPriborData().FindData("таймер");
            if (CTD != null)
                CTD.BSelRead = SetSel;
        }
     

        /// <summary>
        /// Reads a device's configuration over its connection. The factory builds a driver for the
        /// connection's device type, protocol and link; an unsupported protocol shows a message and
        /// returns -1. The driver gets the connection, log, progress callback and address, and a
        /// log channel named by the connection is opened around the read. pData is replaced by the
        /// driver's result, the channel is closed, the device is destroyed, and the driver's code
        /// is returned.
        /// </summary>
        public int ReadConfig(ref TreeData pData, SetProgressCallback dd)
        {
            PriborClass CData;
            ConnParam CCParam = pData.GetConnection();
            CData = FabricaClass.CreatePribor(CCParam.PrbType, CCParam.ProtType, CCParam.tConn);
            if (CData.CheckExProtocol(CCParam.ProtType) == 0)
            {
                System.Windows.Forms.MessageBox.Show("Данный прибор не поддерживает протокол " + CCParam.ProtType, "Сообщение программы",
                                                                               MessageBoxButtons.OK, MessageBoxIcon.Error);
                return -1;
            }
            CData.Device.SetConnection(CCParam);
            CData.Device.CLog = CLog;
            CData.Device.DisconnectOperation = false; //На ручной режим при обмене
            CData.Device.cQuery = new PriborQuery();
            CData.CurProject = this;
            CData.fSetProgr = dd;
            // Convert.ToByte throws for an address above 255.
            CData.CurAddr = Convert.ToByte(CCParam.PriborAddr);
            CLog.AddLog(CCParam.sConnPrivate());
            int Res = CData.ReadConfig(out pData);
            CLog.CloseLogCanal(CCParam.sConnPrivate());
            CData.Device.Destroy();
            return Res;
        }
        /// <summary>
        /// Imports devices from a chosen .mdb file. While a wait form is shown, DbImport reads the
        /// file's configuration. Each top device is added to the root with a default no-connection
        /// link and given DB codes, then the Items table is saved and the stored values are
        /// written. AddPribor adds nothing while the form has no current node. Returns 0 whether or
        /// not a file was chosen.
        /// </summary>
        public int ImportProject()
        {
            OpenFileDialog OD = new OpenFileDialog();
            OD.Filter = "База проекта Карат Экспресс 3 (*.mdb)|*.mdb";
            if (OD.ShowDialog() == DialogResult.OK)
            {
                FormWait FW = new FormWait(1);
                FW.Show();
                Application.DoEvents();
                string baseName = OD.FileName;
                DbImport CFileBase = new DbImport();
                CFileBase.BaseName = baseName;
                CFileBase.CurProject = this;
                CFileBase.OpenBase();
                CFileBase.GetOPCConfig();
                CFileBase.ReadConfig();
                for (int i = 0; i < CFileBase.TopData.Items.Count; i++)
                {
                    TreeData CD = (TreeData)CFileBase.TopData.Items[i];
                    AddPribor(CD, 1);
                    //Присваиваем соединение по умолчанию
                    if (CD.Connection == null)
                    {
                        CD.Connection = new ConnParam();
                        CD.Connection.tConn = ConnType.NoneConn;
                    }
                    UpdateItem(CD, 1);
                }
                SaveItems();
                SaveImportData(CFileBase.TopData);
                FW.Close();
                }
        return 0;
        }
        /// <summary>
        /// For each leaf, CurDataVal's first item takes the leaf's DBCode, and the whole CurDataVal
        /// then goes to AddHDAData with pSave 1. CurDataVal must have at least one item.
        /// CASyncRead.LockSave is held around the call, and AddHDAData takes LockThis inside it.
        /// </summary>
        public void SaveImportData(TreeData pData)
        {
            if (pData == null) return;
            int i;
            int iCnt = pData.Items.Count;
            if (iCnt > 0)
            {
                for (i = 0; i < iCnt; i++)
                {
                    TreeData CData = (TreeData)pData.Items[i];
                    SaveImportData(CData);
                }
            }
            else
            {
                PriborData CPriborData = (PriborData)pData.CurDataVal.Items[0];
                CPriborData.DBCode = pData.DBCode;
                lock (CASyncRead.LockSave) AddHDAData(pData.CurDataVal, 1);
            }
        }
        /// <summary>
        /// Returns the first top-level device whose name contains sPriborName, ignoring case. If
        /// none does, a new device with that name and no connection is set up through SetData,
        /// appended to the root and returned. It gets no tree node or DB codes here.
        /// </summary>
        public TreeData GetPriborData(string sPriborName)
        {
            int iFind = 0;
            TreeData CData = null;
            for (int i=0; i < RootData.Items.Count; i ++)
            {
                CData = (TreeData)RootData.Items[i];
                if (CData.Name.ToLower().IndexOf(sPriborName.ToLower()) >= 0)
                {
                    iFind = 1;
                    break;
                }
            }
            if (iFind == 1)
            {
                return CData;
            }
            else
            {
                CData = new TreeData(this, TreeData.Pribor, 1);
                RootData.AddItem(CData);
                CData.Name = sPriborName;
                CData.SetData(TreeData.Pribor, 10, 3, 1, sPriborName, sPriborName, null,-1);
                CData.Connection = new ConnParam();
                CData.Connection.tConn = ConnType.NoneConn;
            }
            return CData;
        }
    }
}
