/*
 * Builds a tree of TreeData nodes from a Jet database and copies selected property and data rows
 * into the current project. OpenBase must run first: it opens the connection, creates the shared
 * DataTables and the single adapter, and fills the structure tables with their keys. GetOPCConfig
 * may then load an optional XML file. ReadConfig picks the root element and has ReadTree walk the
 * link table recursively. For each child ReadTree calls ReadListProp, ReadUserProp, SetOPCConfig
 * and ReadData, and SaveData later walks the built tree to register its leaves with
 * CurProject.DM1.
 */
namespace WelviDex {
    using System;
    using System.Collections.Generic;
    using System.Data.Sql;
    using System.Xml;
    using System.Data.OleDb;
    using System.Data;
    using System.IO;
    using WelviDex.TreeLogic;
    using WelviDex.TallaRen;

    internal class DbImport {

        /// <summary>
        /// Target project: supplies DM1 and CBase for writes and is passed to every TreeData
        /// created by ReadTree.
        /// </summary>
        public ClProject CurProject;

        /// <summary>
        /// Connection opened by OpenBase and shared by DBReader for all later queries.
        /// </summary>
        public OleDbConnection CConn;

        /// <summary>
        /// One adapter serves every query. ReadData and ReadUserProp rewrite its SelectCommand text
        /// and parameters, so each call clears the old parameters before adding its own.
        /// </summary>
        private OleDbDataAdapter DBReader;

        public DataModule DM1;

        /// <summary>
        /// Source tables. refObject, refLink, refObjectProp and Items are filled in OpenBase. Data
        /// and refProperty are refilled per node, and DData and TextData are only created.
        /// </summary>
        public DataTable refObject, refLink, refObjectProp, Items, Data,DData, TextData, refProperty;

        /// <summary>
        /// View of refLink sorted by ObjectMainCode, so FindRows on a parent code returns all of
        /// its child links.
        /// </summary>
        private DataView LinkView;

        public TreeData TopData;

        public PriborData PrbData;

        /// <summary>
        /// Path of the Jet database file. Its directory is also where GetOPCConfig looks for the
        /// XML connection file.
        /// </summary>
        public string BaseName;

        private XmlDocument XMLDocOPC;

        /// <summary>
        /// Becomes 1 only when GetOPCConfig has loaded the XML file. ReadTree checks it before
        /// calling SetOPCConfig, which needs XMLDocOPC to be loaded.
        /// </summary>
        private int SetOPC = 0;


        public DbImport() {
         
        }

        /// <summary>
        /// Needs OpenBase to have filled refObject and refLink. If no row has ElemType 1, TopData
        /// stays an empty node with no children.
        /// </summary>
        public void ReadConfig() {
            TopData = new TreeData();

            // The sort must be set before ReadTree, because FindRows searches by the sort column.
            LinkView = refLink.DefaultView;
            LinkView.Sort = "ObjectMainCode";
            DataRow[] FindedRow;
            // Only the first matching row becomes the root, and any other ElemType 1 rows are
            // ignored.
            FindedRow = refObject.Select("ElemType = 1");
            if (FindedRow.Length > 0) {
                TopData.ElemCode = (int)FindedRow[0]["ElemCode"];
                TopData.TypeReq = 3;
                TopData.Type = 1;
                ReadTree(TopData);
                string i = TopData.Name;
            }
        }

        /// <summary>
        /// Returns 0 whether or not the file exists; the outcome is visible only through SetOPC.
        /// For BaseName "D:\x\base.mdb" the file looked for is "D:\x\OPCExpress4.xml".
        /// </summary>
        public int GetOPCConfig() {
            string fname = Path.GetDirectoryName(BaseName) + @"\OPCExpress4.xml";
            if (File.Exists(fname)) {
                XMLDocOPC = new XmlDocument();
                XMLDocOPC.Load(fname);
                XmlNode i = XMLDocOPC.DocumentElement.ChildNodes[0];
                SetOPC = 1;
            }
            return 0;
        }

        /// <summary>
        /// For every top-level XML element whose Name attribute equals the node's name, builds a
        /// new Connection from the first child of that element. Its child nodes are read purely by
        /// position, 0 through 11. A later match replaces an earlier one.
        /// </summary>
        public void SetOPCConfig(TreeData PrbData) {
            int i, j;
            int x;
            x = XMLDocOPC.DocumentElement.ChildNodes.Count;
            for (i = 0; i < x; i++) {
                int address, inttype, baud, proto;
                string DevName, PortName, TelN, IPAddr, IPPort, Init;
                int icount;
                XmlNode Child = XMLDocOPC.DocumentElement.ChildNodes[i];
                string name = Child.Attributes["Name"].Value;
                if (name == PrbData.Name) {
                    PrbData.Connection = new ConnParam();
                    XmlNode ChildConn = Child.ChildNodes[0];
                    // Positions 0 to 2 (address, device name, interface type) are read without a
                    // HasChildNodes check, so an empty element there throws. Positions 3 to 11
                    // fall back to defaults.
                    address = Convert.ToInt32(ChildConn.ChildNodes[0].ChildNodes[0].Value);
                    DevName = ChildConn.ChildNodes[1].ChildNodes[0].Value;
                    inttype = Convert.ToInt32(ChildConn.ChildNodes[2].ChildNodes[0].Value);
                    if (ChildConn.ChildNodes[3].HasChildNodes)
                        PortName = ChildConn.ChildNodes[3].ChildNodes[0].Value;
                    else PortName = "";
                    if (ChildConn.ChildNodes[4].HasChildNodes)
                        TelN = ChildConn.ChildNodes[4].ChildNodes[0].Value;
                    else TelN = "";
                    if (ChildConn.ChildNodes[5].HasChildNodes)
                        IPAddr = ChildConn.ChildNodes[5].ChildNodes[0].Value;
                    else IPAddr = "";
                    if (ChildConn.ChildNodes[6].HasChildNodes)
                        IPPort = ChildConn.ChildNodes[6].ChildNodes[0].Value;
                    else IPPort = "";
                    if (ChildConn.ChildNodes[7].HasChildNodes)
                        proto = Convert.ToInt32(ChildConn.ChildNodes[7].ChildNodes[0].Value);
                    else proto = 0;
                    PriborType mode;
                    string stMode = "";
                    if (ChildConn.ChildNodes[8].HasChildNodes)
                        stMode = ChildConn.ChildNodes[8].ChildNodes[0].Value;
                    else stMode = "";
                    mode = FabricaClass.GetPrbType(stMode);

                    // An empty baud element gives 4800, and an empty init element gives the modem
                    // string below.
                    if (ChildConn.ChildNodes[9].HasChildNodes)
                        baud = Convert.ToInt32(ChildConn.ChildNodes[9].ChildNodes[0].Value);
                    else baud = 4800;
                    if (ChildConn.ChildNodes[10].HasChildNodes)
                        icount = Convert.ToInt32(ChildConn.ChildNodes[10].ChildNodes[0].Value);
                    else icount = 0;
                    if (ChildConn.ChildNodes[11].HasChildNodes)
                        Init = ChildConn.ChildNodes[11].ChildNodes[0].Value;
                    else Init = "ATE0Q0V0X4";
                    ProtocolType tProt;
                    ConnType tConn;
                    // Protocol code 1 gives ModBus and 2 gives MBus. Code 0, a missing value and
                    // any unknown code all give XModem.
                    switch (proto) {
                        case 0:
                            tProt = ProtocolType.XModem;
                            break;
                        case 1:
                            tProt = ProtocolType.ModBus;
                            break;
                        case 2:
                            tProt = ProtocolType.MBus;
                            break;
                        default:
                            tProt = ProtocolType.XModem;
                            break;
                    }
                    // Interface codes 0, 1, 3 and 5 map to port, modem, TCP and GPRS. Any other
                    // code, for example 2 or 4, gives NoneConn.
                    switch (inttype) {
                        case 0:
                            tConn = ConnType.ComPort;
                            break;
                        case 1:
                            tConn = ConnType.Modem;
                            break;
                        case 3:
                            tConn = ConnType.TCPConn;
                            break;
                        case 5:
                            tConn = ConnType.GPRSConn;
                            break;
                        default:
                            tConn = ConnType.NoneConn;
                            break;
                    }
                    PrbData.Connection.ComPort = PortName;
                    PrbData.Connection.TelNum = TelN;
                    PrbData.Connection.tConn = tConn;
                    PrbData.Connection.IPAddr = IPAddr;
                    PrbData.Connection.IPPort = IPPort;
                    PrbData.Connection.ProtType = tProt;
                    PrbData.Connection.PriborAddr = address;
                    PrbData.Connection.BaudRate = baud;
                    PrbData.Connection.ModemInit = Init;
                    PrbData.Connection.PrbType = mode;

                }
            }
        }

        /// <summary>
        /// Adds the children of pData, recursing depth-first. Always returns 0. Child links come
        /// from LinkView, and each child row is looked up in refObject by its primary key, which
        /// OpenBase set up through FillSchema.
        /// </summary>
        public int ReadTree(TreeData pData) {
            int x, i, eltype, SubCode;
            string s;
            DataRow Row;
            TreeData cData;
            DataRowView[] Finder;


            Finder = LinkView.FindRows(pData.ElemCode);
            x = Finder.Length;
            for (i = 0; i < x; i++) {
                SubCode = (int)Finder[i]["ObjectSubCode"];//SubCode элемента
                // A link whose sub code has no refObject row is skipped.
                Row = refObject.Rows.Find(SubCode);
                if (Row != null) {
                    eltype = (int)Row["ElemType"];
                    // A DB null name becomes "Empty", so the name tests below always compare a
                    // string.
                    if (Convert.IsDBNull(Row["ElemName"])) s = "Empty";
                    else s = (string)Row["ElemName"];

                    // Elements named "Текущие данные" are skipped with their whole subtree, and
                    // "Статус" is skipped too. "Архивные данные" goes to the else branch, which
                    // reads its children directly into pData.
                    if (s != "Текущие данные") {
                        if (s != "Архивные данные") {
                            if (s == "Статус") continue;
                            int tArh = (int)Row["ArhType"];
                            // An element type of 0 inherits the parent's Type. For example, under
                            // a parent of Type 5 it is treated as 5.
                            if (eltype == 0) eltype = pData.Type;
                            cData = new TreeData(CurProject, eltype, 1);
                            pData.AddItem(cData);
                            cData.PParent = pData;
                            cData.ElemCode = SubCode;
                            cData.TypeArh = tArh;
                            cData.TechType = 1;
                            // Keeps TreeData.MaxCode above every element code read. A code of 120
                            // above the current maximum sets it to 121.
                            if (cData.ElemCode > TreeData.MaxCode)
                                TreeData.MaxCode = cData.ElemCode + 1;
                            cData.Name = s;

                            ReadListProp(cData);
                            // Archive type 10 marks nodes whose user properties are copied into
                            // the project and whose connection may come from the XML file.
                            if (cData.TypeArh == 10) {
                                ReadUserProp(cData);
                                if(SetOPC == 1)
                                    SetOPCConfig(cData);
                            }
                            // Collapses one level of double spaces and trims after the property
                            // reads, so SetOPCConfig matched on the untrimmed name.
                            cData.Name = cData.Name.Replace("  ", " ").Trim();

                            if (cData.Type == 6) {
                                // A child named "Значение" is merged into its parent: it is
                                // removed from Items, and its type, property codes and variable
                                // type move up. The parent then receives the data and stops
                                // further recursion, because its Type becomes 6.
                                if (cData.Name == "Значение") {
                                    pData.Items.Remove(cData);
                                    pData.Type = 6;
                                    pData.PropSys = cData.PropSys;
                                    pData.DBCode = cData.DBCode;
                                    pData.VarType = cData.VarType;
                                    cData = pData;
                                }
                                ReadData(cData);
                                // Set to -1 after the values are read, so that SaveData later
                                // assigns a fresh code from UpdateItem.
                                cData.DBCode = -1;
                            }

                            if (cData.TechType == 1) {
                                if (eltype == 5) {
                                }
                            }

                            // Only types 5 and 6 get a dotted FullName built from the parent; a
                            // folded "Значение" keeps its parent's. Other elements keep whatever
                            // FullName they already have.
                            if ((eltype == 5 || eltype == 6) && cData != pData)
                                cData.FullName = pData.FullName + "." + cData.Name;
                            // Type 6 nodes are leaves, so recursion stops at them.
                            if (cData.Type != 6) ReadTree(cData);

                            if (cData.TechType == 2 && pData.TechType == 1)
                                cData.TechType = 1;
                        }
                        else {
                            // Moves pData onto the archive folder's code and reads that folder's
                            // children as pData's own. pData.ElemCode keeps the folder code
                            // afterwards.
                            pData.ElemCode = SubCode;
                            ReadTree(pData);
                        }
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Opens two fixed files, which throws if either is missing, and parses only the first one
        /// through ReadStruct.
        /// </summary>
        public void ReadOPCParam() {
            string kofile, ofile;
            kofile = @"c:\Program Files\Example Vendor\KARAT OPC DAHDA\Config.kopc";
            ofile = @"c:\Program Files\Example Vendor\KARAT OPC DAHDA\tconn.dat";
            FileStream SR = new FileStream(kofile, FileMode.Open);
            FileStream F1 = new FileStream(ofile, FileMode.Open);

            BinaryReader KReader = new BinaryReader(SR);
            ReadStruct(KReader);
        }

        /// <summary>
        /// Reads one fixed binary record field by field. ReadString reads a length-prefixed string,
        /// so the order of reads must match the file exactly. A count field then gives how many
        /// int, float and string triples follow before a final int.
        /// </summary>
        public void ReadStruct(BinaryReader CReader) {
            int iconn=CReader.ReadInt32();
            int iprot=CReader.ReadInt32();
            int iPort =CReader.ReadInt32();
            int iBaud=CReader.ReadInt32();
            Type ffd = CReader.GetType();
            string baud = CReader.ReadString();
            int port=CReader.ReadInt32();
            string ComName=CReader.ReadString();
            bool DA=CReader.ReadBoolean();
            bool AE=CReader.ReadBoolean();
            string CallBack= CReader.ReadString();
            int o1=CReader.ReadInt32();
            int addr=CReader.ReadInt32();
            string TelNum=CReader.ReadString();
            string InitS=CReader.ReadString();
            string IPAddres = CReader.ReadString();
            int portIP = CReader.ReadInt32();
            int o2 =CReader.ReadInt32();
            string OPCItemDB=CReader.ReadString();
            int am=CReader.ReadInt32();
            for (int i = 0; i < am; i++) {
                int k=CReader.ReadInt32();
                float speed=CReader.ReadSingle();
                string g=CReader.ReadString();
            }
            int o4=CReader.ReadInt32();
            
        }

        /// <summary>
        /// Recursion visits every descendant. Only nodes without children are registered with
        /// CurProject.DM1 under their dotted FullName.
        /// </summary>
        public void  SaveData(TreeData pData) {
            if (pData == null) return;
            int i;
            int x = pData.Items.Count;
            int ic;
            string SubDir;
            TreeData cData;
            if (x > 0) {
                for (i = 0; i < x; i++) {
                    cData =(TreeData)pData.Items[i];
                    SaveData(cData);
                }
            }
            else {
                SubDir = pData.FullName;
                CurProject.DM1.UpdateItem(SubDir, out ic);
                // Only nodes marked -1, such as the type 6 leaves after ReadData, take the code
                // returned by UpdateItem. Any other DBCode is kept.
                if (pData.DBCode == -1) {
                    int? y = null;
                    pData.DBCode = ic;
                }
                
            }
            DataRow row;
            row = Items.Rows.Find(pData.DBCode);
        }

        /// <summary>
        /// Clears Data first so that rows from the previous node don't build up. OleDb binds "?" by
        /// position, so the parameter name has no effect.
        /// </summary>
        public void  ReadData(TreeData pData) {
            Data.Clear();
            DBReader.SelectCommand.Parameters.Clear();
            DBReader.SelectCommand.CommandText = "SELECT * FROM Data WHERE ItemID = ?";
            DBReader.SelectCommand.Parameters.AddWithValue("@ItemID", pData.DBCode);
            DBReader.Fill(Data);
            DBReader.FillSchema(Data, SchemaType.Source);
            pData.CurDataVal = new PriborData();
            pData.CurDataVal.DataType = 1;
            PriborData CurData;
            // All rows go into one value list of the node's VarType. Each row adds one value
            // marked StatusGood, with its Time, LocalTime and raw Value.
            CurData = pData.CurDataVal.AddData(pData,PData.PrbDataType.Prb_VarVal, pData.DBCode, pData.VarType);
            for (int i = 0; i < Data.Rows.Count; i++) {
                DateTime ValTime = (DateTime)Data.Rows[i]["Time"];
                DateTime ValLocalTime = (DateTime)Data.Rows[i]["LocalTime"];
                object Val = Data.Rows[i]["Value"];
                CurData.CRValue.AddValue(pData.VarType, StatusValue.StatusGood, ValTime, ValLocalTime, Val, null);
            }
        }

        /// <summary>
        /// refObjectProp is looked up by the pair (element code, property code). A missing row
        /// leaves the field unchanged, and a DB null sets the default shown.
        /// </summary>
        public void ReadListProp(TreeData pData)
        {
            DataRow Row, Row2;
            object o;

            if (pData.Type == 5)
            {
                // Property 9 is TechType (null gives 1) and property 2 is DataCode (null gives
                // -1), the source object code for ReadUserProp.
                Row = refObjectProp.Rows.Find(new object[] { pData.ElemCode, 9 });
                if (Row != null) {
                    o = Row["ElemPropValueI"];
                    if (!Convert.IsDBNull(o))
                        pData.TechType = (int)o;
                    else pData.TechType = 1;
                }
                Row2 = refObjectProp.Rows.Find(new object[] { pData.ElemCode, 2 });
                if (Row2 != null)
                {
                    o = Row2["ElemPropValueI"];
                    if (!Convert.IsDBNull(o))
                        pData.DataCode = (int)o;
                    else pData.DataCode = -1;
                }
            }
            else if (pData.Type == 6)
            {
                Row = refObjectProp.Rows.Find(new object[] { pData.ElemCode, 9 });
                if (Row != null) {
                    o = Row["ElemPropValueI"];
                    if (!Convert.IsDBNull(o))
                        pData.TechType = (int)o;
                    else pData.TechType = 1;
                }
                Row = refObjectProp.Rows.Find(new object[] { pData.ElemCode, 1 });//VarType
                if (Row != null)
                {
                    o = Row["ElemPropValueI"];
                    if (!Convert.IsDBNull(o))
                        pData.VarType = (int)o;
                    else pData.VarType = 4;
                }
                // Property 10 is the item ID that ReadData uses to select rows from the Data
                // table.
                Row = refObjectProp.Rows.Find(new object[] { pData.ElemCode, 10 });
                if (Row != null)
                {
                    o = Row["ElemPropValueI"];
                    if (!Convert.IsDBNull(o))
                        pData.DBCode = (int)o;
                    else pData.DBCode = 0;
                }

            }
        }

        public void ReadUserProp(TreeData pData) {
            // LastPropCode stays -1 until the first row, so the target's MAX(PropCode) is queried
            // only when there is something to copy.
            int LastPropCode = -1;

            // Source rows are selected by the node's current DataCode before it is replaced with
            // NewCode.
            refProperty.Clear();
            DBReader.SelectCommand.Parameters.Clear();
            DBReader.SelectCommand.CommandText = "SELECT * FROM refProperty WHERE ObjectCode = ?";
            DBReader.SelectCommand.Parameters.AddWithValue("@ObjectCode", pData.DataCode);
            DBReader.Fill(refProperty);
            DBReader.FillSchema(refProperty, SchemaType.Source);
            // The project table is emptied so that SaveTable receives only the rows copied here.
            // SaveTable still runs when there are no rows.
            CurProject.DM1.refProperty.Clear();
            object d;
            int i, PropTypeCode;
            // All copied properties share one new object code NewCode. pData.DataCode takes it only
            // when at least one row exists.
            int NewCode =ClProject.GetNextDataCode();
            DataRow Row;
            for (i = 0; i < refProperty.Rows.Count; i++) {
                if (LastPropCode == -1) {
                    // A DB null maximum, meaning an empty table, starts the count at 1, so the
                    // first copied PropCode is 2.
                    d = CurProject.CBase.ExecuteScalar("SELECT MAX(PropCode) FROM refProperty");
                    if (!Convert.IsDBNull(d))
                        LastPropCode = Convert.ToInt32(d);
                    else LastPropCode = 1;
                }
                
                PropTypeCode = (int)refProperty.Rows[i]["PropTypeCode"];
                pData.DataCode = NewCode;
                Row = CurProject.DM1.refProperty.NewRow();
                Row["PropTypeCode"] = PropTypeCode;
                Row["ObjectCode"] = NewCode;
                Row["ObjectType"] = refProperty.Rows[i]["ObjectType"];
                Row["PropName"] = "";
                Row["DateChange"] = DateTime.Today;
                // Codes are numbered in sequence from the maximum. With MAX 40 and three source
                // rows, the copies get 41, 42 and 43.
                Row["PropCode"] = LastPropCode + 1;
                string PropText = refProperty.Rows[i]["PropValueS"].ToString();
                Row["PropValueI"] = refProperty.Rows[i]["PropValueI"];
                Row["PropValueS"] = refProperty.Rows[i]["PropValueS"];
                Row["PropValueF"] = refProperty.Rows[i]["PropValueF"];
                LastPropCode++;
                CurProject.DM1.refProperty.Rows.Add(Row);

                // Property type 1 holds display text. If several rows have it, the last one wins.
                if (PropTypeCode == 1)
                    pData.AddDisplay = PropText;
            }
            CurProject.DM1.SaveTable("refProperty", CurProject.DM1.refProperty);
        }

        /// <summary>
        /// Открывает рабочую базу
        /// </summary>
        public void OpenBase()
        {
            // Uses the Jet 4.0 OLE DB provider on the file at BaseName, and opens the connection
            // immediately.
            string optStr = "Provider = Microsoft.Jet.OLEDB.4.0; Data Source=" + BaseName;
            CConn = new OleDbConnection(optStr);
            CConn.Open();
            //crearing datasets
            refObject = new DataTable();
            refLink = new DataTable();
            refObjectProp = new DataTable();
            refProperty = new DataTable();
            Items = new DataTable();
            Data = new DataTable();
            DData = new DataTable();
            TextData = new DataTable();
            // Starts with empty command text, and each query below sets its own before Fill.
            DBReader = new OleDbDataAdapter("", CConn);

            //Заполнение TreeData
            DBReader.SelectCommand.CommandText = "SELECT * FROM TTree";
            DBReader.Fill(refObject);
            // FillSchema supplies the primary keys that Rows.Find uses in ReadTree, ReadListProp
            // and SaveData. Without it, Find throws for lack of a key.
            DBReader.FillSchema(refObject, SchemaType.Source);

            DBReader.SelectCommand.CommandText = "SELECT * FROM refLink";
            DBReader.Fill(refLink);
            DBReader.FillSchema(refLink, SchemaType.Source);
                
            //Заполнение TreeDataProperty
            DBReader.SelectCommand.CommandText = "SELECT * FROM TTreeProp";
            DBReader.Fill(refObjectProp);
            DBReader.FillSchema(refObjectProp, SchemaType.Source);

            DBReader.SelectCommand.CommandText = "SELECT * FROM Items";
            DBReader.Fill(Items);
            DBReader.FillSchema(Items, SchemaType.Source);

        }
    }

}
