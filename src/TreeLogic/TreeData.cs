/*
 * Models one node of a tree of projects, devices and parameters, with children in Items and the
 * parent in PParent; most lookups walk down or up those links recursively. Typed values live in
 * PropSys, a SortedList of RecProperty records keyed by property name. CreatePropSys fills PropSys
 * from the project's template list for the node's Type, ReadListProp loads stored values from a
 * DataModule table, and setters mark records changed so SavePropSys writes only those. SaveTree
 * persists a node through dbFacade, driven by its bAdd, bAddLink and bChange flags. Connection
 * settings belong to the TypeArh 10 node and are found by descendants walking up PParent.
 */
using System;
using System.Collections;
using System.Data;
using System.Windows.Forms;

using DatabaseLib;

using WelviDex.TallaRen;

namespace WelviDex.TreeLogic
{
    /// <summary>
    /// Mutable tree node. Its database key is ElemCode, taken from the static MaxCode counter when
    /// a constructor creates a new node.
    /// </summary>
    public class TreeData
    {
        /// <summary>
        /// Counts leaves below this node: a child with no children counts as 1, otherwise it
        /// contributes its own leaf count. Example: child A has no items and child B has 3 leaf
        /// children, giving 1 + 3 = 4. A node with no children returns 0, not 1. Items must not be
        /// null, which the copy constructor leaves it.
        /// </summary>
        public int TotalCount()
        {
            int i;
            int RetV = 0;
            for (i = 0; i < Items.Count; i++)
            {
                TreeData t = (TreeData)Items[i];
                int Leaves = t.TotalCount();
                if (Leaves == 0) RetV++;
                else RetV += Leaves;
            }
            return RetV;
        }

        public int GetIndex()
        {
            int RetV = 0;
            int I = PParent.Items.IndexOf(this);
            if (NodeType == 5)
            {
                for (int J = 0; J < I; J++)
                {
                    TreeData TD = (TreeData)PParent.Items[J];
                    RetV += TD.TotalCount();
                }
                if (RetV == 0) RetV += PParent.GetIndex() + I; else RetV += PParent.GetIndex();
                return RetV;
            }
            return 0;
        }

        #region RecProperty

        #region FDataCode

        public int DataCode
        {
            get
            {
                // The non-generic SortedList indexer returns null for a missing key, so each
                // getter falls back to a default (-1 here) when the node's template had no such
                // record. In the same case the setter silently does nothing.
                if (PropSys["DataCode"] != null) return ((RecProperty)PropSys["DataCode"]).PropIntValue;
                else return -1;
            }
            set
            {
                SetPropInt("DataCode", value);
            }
        }

        #endregion

        #region FParamCode

        public int ParamCode
        {
            get
            {
                if (PropSys["ParamCode"] != null) return ((RecProperty)PropSys["ParamCode"]).PropIntValue;
                else return -1;
            }
            set
            {
                SetPropInt("ParamCode", value);
            }
        }

        #endregion

        #region FDBCode

        public int DBCode
        {
            get
            {
                if (PropSys["DBCode"] != null) return ((RecProperty)PropSys["DBCode"]).PropIntValue;
                else return -1;
            }
            set
            {
                SetPropInt("DBCode", value);
            }
        }


        #endregion

        #region FVarType

        public int VarType
        {
            get
            {
                if (PropSys["VarType"] != null) return ((RecProperty)PropSys["VarType"]).PropIntValue;
                else return -1;
            }
            set
            {
                SetPropInt("VarType", value);
            }
        }

        #endregion

        #region FOPCHead

        public string OPCHead
        {
            get
            {
                // Inherited: an unset value is taken from the nearest ancestor that has the
                // record, and is "" at the root.
                if (PropSys["OPCHead"] != null) return ((RecProperty)PropSys["OPCHead"]).PropStrValue;
                else if (PParent != null) return PParent.OPCHead;
                else return "";
            }
            set
            {
                SetPropStr("OPCHead", value);
            }
        }

        #endregion

        #region FProjHead

        public string ProjHead
        {
            get
            {
                if (PropSys["ProjHead"] != null) return ((RecProperty)PropSys["ProjHead"]).PropStrValue;
                else if (PParent != null) return PParent.ProjHead;
                else return "";
            }
            set
            {
                SetPropStr("ProjHead", value);
            }
        }

        #endregion

        #region FReport1

        public string SReport1
        {
            get
            {
                // Returns null, not "", when the record is absent, unlike OPCHead and ProjHead.
                if (PropSys["Report1"] != null) return ((RecProperty)PropSys["Report1"]).PropStrValue;
                else return null;
            }
            set
            {
                SetPropStr("Report1", value);
            }
        }

        #endregion

        #region FReport2

        public string SReport2
        {
            get
            {
                if (PropSys["Report2"] != null) return ((RecProperty)PropSys["Report2"]).PropStrValue;
                else return null;
            }
            set
            {
                SetPropStr("Report2", value);
            }
        }

        #endregion

        #region FReport3

        public string SReport3
        {
            get
            {
                if (PropSys["Report3"] != null) return ((RecProperty)PropSys["Report3"]).PropStrValue;
                else return null;
            }
            set
            {
                SetPropStr("Report3", value);
            }
        }

        #endregion

        #region FTechType

        public int TechType
        {
            get
            {
                // Defaults to 1 rather than -1 when the record is absent.
                if (PropSys["TechType"] != null) return ((RecProperty)PropSys["TechType"]).PropIntValue;
                else return 1;
            }
            set
            {
                SetPropInt("TechType", value);
            }
        }

        #endregion

        #region FTreeIndex

        public int TreeIndex
        {
            get
            {
                // Defaults to 1 when absent. SortNodes rewrites this value for every child it
                // sorts.
                if (PropSys["TreeIndex"] != null) return ((RecProperty)PropSys["TreeIndex"]).PropIntValue;
                else return 1;
            }
            set
            {
                SetPropInt("TreeIndex", value);
            }
        }

        #endregion

        #region FNodeType

        public int NodeType
        {
            get
            {
                if (PropSys["NodeType"] != null) return ((RecProperty)PropSys["NodeType"]).PropIntValue;
                else return -1;
            }
            set
            {
                SetPropInt("NodeType", value);
            }
        }

        #endregion

        #endregion


        #region GetConnection()

        public ConnParam GetConnection()
        {
            // Types 5 and 6 walk up PParent until a TypeArh 10 node and return its Connection,
            // which is null until ReadConn or GetData sets it. An ancestor of another type ends
            // the walk with a fresh ConnParam.
            if (Type == 5 || Type == 6)
            {
                if (TypeArh == 10) return Connection;
                else return PParent.GetConnection();
            }
            else
            {
                return new ConnParam();
            }
        }

        //Функция получения серийного номера по имени элемента дерева
        public string GetSerialNum()
        {
            string Ser = "";
            if (Type == 5 || Type == 6)
            {
                if (TypeArh == 10)
                {
                    // Takes the text between the first "(" and the first ")" of Name, e.g. "Meter
                    // (12345)" gives "12345". Both must be present with "(" first, otherwise
                    // Substring throws.
                    int pos1 = Name.IndexOf("(");
                    int pos2 = Name.IndexOf(")");
                    Ser = Name.Substring(pos1 + 1, pos2 - pos1 - 1);
                    return Ser;
                }
                else return PParent.GetSerialNum();
            }
            else
            {
                return "";
            }
        }

        #endregion

        //для данных - получение имени с именем прибора, для прибора - просто его имя
        public string GetNameWithPribor()
        {
            // Example: under TypeArh 10 node "D1", a chain "D1" > "Heat" > "Q" gives "D1.Heat.Q".
            if (Type == 5 || Type == 6)
            {
                if (TypeArh == 10) return Name;
                else return PParent.GetNameWithPribor() + "." + Name;
            }
            else return "";
        }
        //получение прибора, которому подчиняется данная ветка
        public TreeData GetPriborData()
        {
            if (Type == 5 || Type == 6)
            {
                // Returns the node itself at TypeArh 10, and null for any type other than 5 or 6.
                if (TypeArh == 10) return this;
                else return PParent.GetPriborData();
            }
            else
            {
                return null;
            }
        }
       
        #region Constructor

        /// <summary>
        /// pAdd 1 marks the node as new and needing a parent link, and consumes a code from
        /// MaxCode. Any other pAdd leaves ElemCode at 0 and both flags at 0.
        /// </summary>
        public TreeData(ClProject pProject, int pType, int pAdd)
        {
            CurProject = pProject;
            PropSys = new SortedList();
            PropUser = new SortedList();
            NodeType = 3;

            bChange = 0;
            bAdd = pAdd;
            if (pAdd == 1)
            {
                bAddLink = 1;
                // Example: MaxCode 7 gives ElemCode 8 and leaves MaxCode at 8.
                ElemCode = TreeData.MaxCode + 1;
                TreeData.MaxCode++;
            }
            Type = pType;
            // Must follow the Type assignment, because the template list is chosen by Type.
            // CurProject must already be set.
            CreatePropSys();
            // Runs after CreatePropSys, so the DBCode record exists when the template has one, and
            // this set marks it changed.
            DBCode = -1;

            BSelRead = -1;
            Items = new ArrayList();
            LastTime = DateTime.MaxValue;
            ListQuery = new ArrayList();
            BRaspRead = -1;


            DataCode = -1;
        }

        /// <summary>
        /// Used by Clone. It still consumes a code from MaxCode, so a clone gets its own ElemCode.
        /// CurProject, PropUser and ListQuery stay null.
        /// </summary>
        public TreeData()
        {
            Items = new ArrayList();
            ElemCode = MaxCode + 1;
            MaxCode++;
            PropSys = new SortedList();
        }

        /// <summary>
        /// Leaves Items null. PropSys is shared with pObj, as Clone does.
        /// </summary>
        public TreeData(TreeData pObj)
        {
            // The following DBCode and ParamCode assignments go through setters on the now shared
            // PropSys. They write the same values back and mark those records changed in pObj as
            // well.
            PropSys = pObj.PropSys;
            Name = pObj.Name;
            Type = pObj.Type;
            DBCode = pObj.DBCode;
            TypeArh = pObj.TypeArh;
            ParamCode = pObj.ParamCode;
        }

        #endregion

        /// <summary>
        /// Sorts the child TreeNodes of pNode by the TreeIndex of their TreeData tags, then
        /// renumbers them. Every tag must be a TreeData. Example: indices 3, 1, 2 are ordered to 1,
        /// 2, 3 and then renumbered 0, 1, 2.
        /// </summary>
        public void SortNodes()
        {
            TreeData TData;
            TreeData TData1;
            TreeNode TNode;
            TreeNode TNode1;

            int i, j;
            int NodeCount = pNode.Nodes.Count;
            for (i = 0; i < NodeCount; i++)
            {
                for (j = NodeCount - 1; j > i; j--)
                {
                    TNode = pNode.Nodes[j];
                    TData = (TreeData)TNode.Tag;
                    TNode1 = pNode.Nodes[j - 1];
                    TData1 = (TreeData)TNode1.Tag;
                    // Only a strictly smaller index moves, so equal indices keep their current
                    // order.
                    if (TData.TreeIndex < TData1.TreeIndex)
                    {
                        //перемещение узла
                        pNode.Nodes.Remove(TNode);
                        // After Remove, TNode1 still sits at j - 1, so inserting at its index
                        // places TNode just before it, which swaps the two.
                        pNode.Nodes.Insert(TNode1.Index, TNode);
                    }
                }
            }
            for (i = 0; i < NodeCount; i++)
            {
                TNode = pNode.Nodes[i];
                TData = (TreeData)TNode.Tag;
                // Goes through the TreeIndex setter, so every sorted child's record is marked
                // changed for the next save.
                TData.TreeIndex = i;
            }

        }

        public void SortNodesArh()
        {
        }
        
        #region FSetP

        public void SetPropStr(string PropName, string PropValue)
        {
            // Unknown property names are ignored. bChange is set explicitly because PropStrValue
            // is a plain field, unlike PropIntValue.
            if (PropSys != null)
                if (PropSys[PropName] != null)
                {
                    ((RecProperty)PropSys[PropName]).PropStrValue = PropValue;
                    ((RecProperty)PropSys[PropName]).bChange = 1;
                }
        }

        public void SetPropInt(string PropName, int PropValue)
        {
            // Unlike SetPropStr, this indexes PropSys without a null check on the list.
            if (PropSys[PropName] != null)
            {
                ((RecProperty)PropSys[PropName]).PropIntValue = PropValue;
                ((RecProperty)PropSys[PropName]).bChange = 1;
            }
        }
        public void SetPropFloat(string PropName, double PropValue)
        {
            if (PropSys[PropName] != null)
            {
                ((RecProperty)PropSys[PropName]).PropFloatValue = PropValue;
                ((RecProperty)PropSys[PropName]).bChange = 1;
            }
        }

        #endregion

        #region Save, Read запись и чтение данных из базы данных
        
        public void SaveTree(ref dbFacade CBase)
        {
            ParametersCollection pc;
            // bAdd stays 1 while SavePropSys and SaveConn run, which makes them insert rows rather
            // than update them. It is cleared only after both finish.
            if (bAdd == 1)
            {
                pc = new ParametersCollection();
                pc.Add("ObjectCode", ElemCode, DbType.Int32);
                pc.Add("ObjectName", Name, DbType.String);
                pc.Add("ObjectType", Type, DbType.Int32);
                pc.Add("ArhType", TypeArh, DbType.Int32);

                CBase.Insert("refObject", pc);
                SavePropSys(ref CBase);
                if (Type == 5 && TypeArh == 10)
                {
                    SaveConn(CBase);
                }
                bAdd = 0;
            }
            // The link row pairs the parent's ElemCode with this node's. The flag is cleared even
            // when there is no parent, so a root never gets a link row.
            if (bAddLink == 1)
            {
                if (PParent != null)
                {
                    pc = new ParametersCollection();
                    pc.Add("ObjectMainCode", PParent.ElemCode, DbType.Int32);
                    pc.Add("ObjectSubCode", ElemCode, DbType.Int32);
                    CBase.Insert("refLink", pc);
                }
                bAddLink = 0;
            }

            // Node-level change flag. SavePropSys still writes only the records whose own bChange
            // is 1.
            if (bChange == 1)
            {
                SavePropSys(ref CBase);
                if (Type == 5 && TypeArh == 10)
                {
                    SaveConn(CBase);
                }
            }

        }

        /// <summary>
        /// Writes this device node's ConnParam to refPriborConn.
        /// </summary>
        private void SaveConn(dbFacade CBase)
        {
            if (Connection != null)
            {
                ParametersCollection pc = new ParametersCollection();
                pc.Add("PriborType", Connection.PrbType, DbType.Int32);
                pc.Add("PriborAddr", Connection.PriborAddr, DbType.Int32);
                pc.Add("ProtType", Connection.ProtType, DbType.Int32);
                pc.Add("ConnType", Connection.tConn, DbType.Int32);
                pc.Add("PortName", Connection.ComPort, DbType.String);
                // The BaudRate column is skipped here for radio because the radio branch below
                // stores RemoteAddr in it.
                if (Connection.tConn != ConnType.RadioConn) pc.Add("BaudRate", Connection.BaudRate, DbType.Int32);
                pc.Add("TelNum", Connection.TelNum, DbType.String);
                pc.Add("ModemInit", Connection.ModemInit, DbType.String);
                if (Connection.tConn == ConnType.TCPConn)
                {
                    pc.Add("IPAddr", Connection.IPAddr, DbType.String);
                    pc.Add("IPPort", Connection.IPPort, DbType.Int32);
                }
                else if (Connection.tConn == ConnType.GPRSConn)
                {
                    pc.Add("GPRSType", Connection.GPRSType, DbType.Int32);
                    pc.Add("GPRSWait", Connection.GPRSWait, DbType.Int32);
                }
                else if (Connection.tConn == ConnType.RadioConn)
                {
                    // Radio settings reuse the IPPort, GPRSWait, GPRSType and BaudRate columns.
                    // ReadConn reads them back from the same columns.
                    pc.Add("IPPort", Connection.LocalAddr, DbType.UInt32);
                    pc.Add("GPRSWait", Connection.RadioSleep, DbType.Int32);
                    pc.Add("GPRStype", Connection.RadioID, DbType.UInt32);
                    pc.Add("BaudRate", Connection.RemoteAddr, DbType.UInt32);
                }
                else if (Connection.tConn == ConnType.RadioConn485)
                {

                }
                // Insert for a node still flagged new, otherwise update keyed by PriborCode.
                // SaveTree calls this before clearing bAdd.
                if (bAdd == 1)
                {
                    pc.Add("PriborCode", ElemCode, DbType.Int32);
                    CBase.Insert("refPriborConn", pc);
                }
                else
                {
                    ParametersCollection pcKey = new ParametersCollection();
                    pcKey.Add("PriborCode", ElemCode, DbType.Int32);
                    CBase.Update("refPriborConn", pc, pcKey, "AND");
                }
            }
            else
            {
                // A null Connection shows a message instead of throwing, and nothing is written.
                CUtils.ShowMessage("Произошла ошибка при сохранении параметров соединения", "", null);
            }
        }
        public void ReadConn(DataModule DM1)
        {
            try
            {
                // Only the first row for this ElemCode is used.
                DataRow[] Rows = DM1.refPriborConn.Select("PriborCode = " + ElemCode.ToString());
                // Connection is replaced by a fresh ConnParam even when no row matches.
                Connection = new ConnParam();

                if (Rows.Length > 0)
                {
                    Connection = new ConnParam();
                    Connection.PrbType = (PriborType)Rows[0]["PriborType"];
                    Connection.tConn = (ConnType)Rows[0]["ConnType"];
                    Connection.ProtType = (ProtocolType)Rows[0]["ProtType"];
                    if (Connection.tConn == ConnType.ComPort)
                    {
                        object oPort = Rows[0]["PortName"];
                        if (! Convert.IsDBNull(oPort)) Connection.ComPort = (string)oPort;
                        
                        // Direct casts throw on DBNull. The catch below then shows a message and
                        // leaves Connection partly filled.
                        Connection.BaudRate = (int)Rows[0]["BaudRate"];
                        Connection.PriborAddr = (int)Rows[0]["PriborAddr"];
                    }
                    else if (Connection.tConn == ConnType.TCPConn)
                    {
                        Connection.IPAddr = (string)Rows[0]["IPAddr"];
                        // Stored as an int column but held as a string in ConnParam.
                        Connection.IPPort = ((int)Rows[0]["IPPort"]).ToString();
                        Connection.PriborAddr = (int)Rows[0]["PriborAddr"];
                    }
                    else if (Connection.tConn == ConnType.Modem)
                    {
                        Connection.ComPort = (string)Rows[0]["PortName"];
                        Connection.BaudRate = (int)Rows[0]["BaudRate"];
                        Connection.TelNum = (string)Rows[0]["TelNum"];
                        Connection.ModemInit = (string)Rows[0]["ModemInit"];
                        Connection.PriborAddr = (int)Rows[0]["PriborAddr"];
                    }
                    else if (Connection.tConn == ConnType.GPRSConn)
                    {
                        // Convert.ToInt32 accepts any numeric column type, unlike the direct int
                        // casts.
                        Connection.GPRSType = Convert.ToInt32(Rows[0]["GPRSType"]);
                        Connection.TelNum = (string)Rows[0]["TelNum"];
                        Connection.PriborAddr = (int)Rows[0]["PriborAddr"];
                        Connection.GPRSWait = Convert.ToInt32(Rows[0]["GPRSWait"]);
                        // GPRSType 1 also reads the modem fields.
                        if (Connection.GPRSType == 1)
                        {
                            Connection.ModemInit = (string)Rows[0]["ModemInit"];
                            Connection.ComPort = (string)Rows[0]["PortName"];
                            Connection.BaudRate = (int)Rows[0]["BaudRate"];
                        }
                    }
                    else if (Connection.tConn == ConnType.RadioConn)
                    {
                        Connection.PriborAddr = (int)Rows[0]["PriborAddr"];
                        object oc = Rows[0]["IPPort"];
                        // Each null radio column falls back to a fixed default instead of
                        // throwing.
                        if (!Convert.IsDBNull(oc)) Connection.LocalAddr = Convert.ToUInt32(oc);
                        else Connection.LocalAddr = 0xFF;
                        oc = Rows[0]["GPRSWait"];
                        if (!Convert.IsDBNull(oc)) Connection.RadioSleep = (int)oc;
                        else Connection.RadioSleep = 2;
                        oc = Rows[0]["GPRSType"];
                        if (!Convert.IsDBNull(oc)) Connection.RadioID = Convert.ToUInt32(oc);
                        else Connection.RadioID = 1;
                        oc = Rows[0]["BaudRate"];
                        if (!Convert.IsDBNull(oc)) Connection.RemoteAddr = Convert.ToUInt32(oc);
                        else Connection.RemoteAddr = 1;
                    }
                    else if (Connection.tConn == ConnType.RadioConn485)
                    {
                        object oPort = Rows[0]["PortName"];
                        if (!Convert.IsDBNull(oPort)) Connection.ComPort = (string)oPort;
                        
                        Connection.BaudRate = (int)Rows[0]["BaudRate"];
                        Connection.PriborAddr = (int)Rows[0]["PriborAddr"];
                    }
                }
            }
            catch (Exception E)
            {
                // Any read failure is reported with the node's Name.
                CUtils.ShowMessage("Произошла ошибка при чтении параметров соединения", "Объект: " + Name, E);
            }
        }

      
        private void SaveProj()
        {
        }

        private void SaveItem()
        {
        }

        public void ReadListProp(DataModule DM)
        {
            int i;
            // Walks the records in SortedList key order and fills each from TObjectProp.
            int Ic = PropSys.Count;
            for (i = 0; i < Ic; i++)
            {
                RecProperty TempRec = (RecProperty)PropSys.GetByIndex(i);
                // Rows.Find needs a primary key on TObjectProp made of the object code and
                // property code, in that order.
                DataRow Row = DM.TObjectProp.Rows.Find(new object[] { this.ElemCode, TempRec.PropCode });
                if (Row != null)
                {
                    // Type codes: 3 is an integer, 8 is a string and 4 is a float.
                    if(TempRec.PropType ==3)
                    {

                        object oIntValue = Row["ObjectPropValueI"];
                        // Assigning PropIntValue also sets the record's bChange, so int values
                        // loaded here are written back by the next save. A null column becomes -1.
                        if (!Convert.IsDBNull(oIntValue)) TempRec.PropIntValue = (int)oIntValue;
                        else TempRec.PropIntValue = -1;
                    }
                    else if(TempRec.PropType == 8)
                    {
                        object oStrValue = Row["ObjectPropValueS"];
                        if (!Convert.IsDBNull(oStrValue)) TempRec.PropStrValue = (string)oStrValue;
                        else TempRec.PropStrValue = "";
                    }
                    else if(TempRec.PropType == 4)
                    {
                        TempRec.PropFloatValue = Convert.ToDouble(Row["ObjectPropValueF"]);
                    }
                }
                else
                {
                    TempRec.PropIntValue = -1;
                    TempRec.PropStrValue = "";
                    TempRec.PropFloatValue = 0.0;
                    // A record with no stored row gets neutral values and bAdd 1, so SavePropSys
                    // inserts it rather than updating it.
                    TempRec.bAdd = 1;
                }
            }
        }

        /// <summary>
        /// Writes only the records flagged bChange. For a new node, or a record with no row yet,
        /// each record is deleted and inserted again; otherwise it is updated by (ObjectCode,
        /// PropCode).
        /// </summary>
        private void SavePropSys(ref dbFacade CBase)
        {
            int i;
            int RecCount = PropSys.Count;
            for (i = 0; i < RecCount; i++)
            {
                RecProperty TempRec = (RecProperty)PropSys.GetByIndex(i);
                if (TempRec.bChange == 1)
                {
                    if (bAdd == 1 || TempRec.bAdd == 1)
                    {
                        // Deleting first means a re-insert for the same object and property pair
                        // cannot leave two rows.
                        CBase.Delete("refObjectProp", "ObjectCode = " + ElemCode.ToString() + " AND ObjectPropType = " + TempRec.PropCode.ToString());
                        ParametersCollection pc = new ParametersCollection();
                        pc.Add("ObjectCode", ElemCode, DbType.Int32);
                        pc.Add("ObjectPropType", TempRec.PropCode, DbType.Int32);
                        // The double is sent as DbType.Single, so it is stored with single
                        // precision.
                        pc.Add("ObjectPropValueF", TempRec.PropFloatValue, DbType.Single);
                        pc.Add("ObjectPropValueI", TempRec.PropIntValue, DbType.Int32);
                        pc.Add("ObjectPropValueS", TempRec.PropStrValue, DbType.String);
                        CBase.Insert("refObjectProp", pc);
                    }
                    else
                    {
                        ParametersCollection pc = new ParametersCollection();
                        pc.Add("ObjectPropValueF", TempRec.PropFloatValue, DbType.Single);
                        pc.Add("ObjectPropValueI", TempRec.PropIntValue, DbType.Int32);
                        pc.Add("ObjectPropValueS", TempRec.PropStrValue, DbType.String);
                        ParametersCollection pcKey = new ParametersCollection();
                        pcKey.Add("ObjectCode", ElemCode, DbType.Int32);
                        pcKey.Add("ObjectPropType", TempRec.PropCode, DbType.Int32);
                        CBase.Update("refObjectProp", pc, pcKey, "AND");

                    }
                }
            }
        }

        private void CreatePropSys()
        {
            SortedList SL = null;
            // Types 5, 6, 1, 3 and 4 each select a project template list. Any other Type leaves
            // PropSys empty, and every property getter then returns its default.
            if (Type == 5) SL = CurProject.CProjectLib.PropBranch;
            else if (Type == 6) SL = CurProject.CProjectLib.PropItem;
            else if (Type == 1) SL = CurProject.CProjectLib.PropProject;
            else if (Type == 3) SL = CurProject.CProjectLib.PropDA;
            else if (Type == 4) SL = CurProject.CProjectLib.PropHDA;
            if (SL == null) return;
            int i;
            int Ic = SL.Count;
            for (i = 0; i < Ic; i++)
            {
                RecProperty TempRec = (RecProperty)SL.GetByIndex(i);
                RecProperty NewRec = new RecProperty();
                NewRec.PropCode = TempRec.PropCode;
                NewRec.PropName = TempRec.PropName;
                NewRec.PropType = TempRec.PropType;
                NewRec.PropFloatValue = 0;
                // This goes through the PropIntValue setter, which marks each fresh record
                // changed. A first save therefore writes every record.
                NewRec.PropIntValue = 0;
                NewRec.PropStrValue = "";
                // Keyed by PropName, so a duplicate name in the template makes SortedList.Add
                // throw ArgumentException.
                PropSys.Add(NewRec.PropName, NewRec);
            }
        }

        public void ReadBranch(DataModule DM1)
        {
            // Only TypeArh 10 nodes read AddDisplay. They look up PropTypeCode 1 for ObjectCode
            // equal to DataCode, and AddDisplay becomes "" when there is no row or the value is
            // null.
            if (TypeArh == 10)
            {
                DataRow[] Rows = DM1.refProperty.Select("ObjectCode = " + DataCode + " AND PropTypeCode = 1");
                if (Rows.Length > 0)
                {
                    object oDisplay = Rows[0]["PropValueS"];
                    if (!Convert.IsDBNull(oDisplay)) AddDisplay = (string)oDisplay;
                    else AddDisplay = "";
                }
                else AddDisplay = "";
            }
        }

        private void ReadItem()
        {
            // Requires PParent and pNode. A null parent FullName makes the node's text its whole
            // FullName.
            if (PParent.FullName != null) FullName = PParent.FullName + "." + pNode.Text;
            else FullName = pNode.Text;

            pNode.ImageIndex = 61;
            pNode.SelectedImageIndex = 61;
        }

        public void SetData(int pType, int pTypeArh, int pTypeReq, int pTechType, string pFullName, string pName, TreeNode ppNode,int pDataCode)
        {
            // TechType and DataCode are stored in PropSys and need existing records. Changing Type
            // here does not rebuild PropSys, so the records stay those made for the constructor's
            // type.
            TechType = pTechType;
            TypeArh = pTypeArh;
            Type = pType;
            TypeReq = pTypeReq;
            FullName = pFullName;
            Name = pName;
            pNode = ppNode;
            DataCode = pDataCode;
        }

        public void GetXModemH(ref byte[] pSrc, ref int pIndex)
        {
            // The outermost call is the one that finds pSrc[0] not equal to 0xFF. It stores 0xFF
            // so the recursive calls up the parent chain see themselves as inner, and it
            // overwrites bytes 0 and 1 at the end.
            int bOuter = 0;
            if (pSrc[0] != 0xFF)
            {
                pSrc[0] = 0xFF;
                bOuter = 1;
            }
            // Recursion reaches the TypeArh 10 ancestor first, so codes are written from the top
            // of the chain down. Example from pIndex 0 with chain device > A > B, called on B:
            // device writes pSrc[2], A writes pSrc[3], B writes pSrc[4], then pSrc[0] = 4 and
            // pIndex ends at 3.
            if (TypeArh != 10) PParent.GetXModemH(ref pSrc, ref pIndex);
            // The byte cast keeps only the low 8 bits of ParamCode.
            pSrc[pIndex + 2] = (byte)ParamCode;
            if (bOuter == 1)
            {
                pSrc[0] = (byte)(pIndex + 2);
                pSrc[1] = 0x03;
            }
            pIndex = pIndex + 1;
        }


        public void GetXModemH_KaratM(ref byte[] pSrc, ref int pIndex)
        {
            int bOuter = 0;
            if (pSrc[0] != 0xFF)
            {
                pSrc[0] = 0xFF;
                bOuter = 1;
            }
            // Same recursion and header as GetXModemH, with the listed ParamCodes handled
            // differently below.
            if (TypeArh != 10) PParent.GetXModemH_KaratM(ref pSrc, ref pIndex);

            if (ParamCode == 200 || ParamCode == 216 || ParamCode == 232 || ParamCode == 248 || ParamCode == 8)
            {
                // After the parent wrote its code at pIndex + 1 (its own pIndex + 2), this code
                // takes that slot and the parent's code moves one place later, so the pair appears
                // child first.
                pSrc[pIndex + 1] = (byte)ParamCode;
                pSrc[pIndex + 2] = (byte)PParent.ParamCode;
            }
            else if (ParamCode == 26 || ParamCode == 27)
            {
                
            }
            else pSrc[pIndex + 2] = (byte)ParamCode;

            if (bOuter == 1)
            {
                pSrc[0] = (byte)(pIndex + 2);
                pSrc[1] = 0x03;
            }
            pIndex = pIndex + 1;
        }

        #endregion

        #region GetLevel()

        public int GetLevel()
        {
            // Depth below the TypeArh 10 ancestor: the device is 0, its child 1, a grandchild 2.
            // The Level field is not updated by this.
            if (TypeArh != 10) return (PParent.GetLevel() + 1);
            else return 0;
        }

        #endregion
        
        /// <summary>
        /// Shared by all instances. Only constructors that assign an ElemCode advance it.
        /// </summary>
        public static int MaxCode = 1;

        public int GetDataCode()
        {
            // An unset DataCode (-1) takes the project's current MaxDataCode.
            if (DataCode == -1)
                DataCode = ClProject.MaxDataCode;
            // Runs on every call, whether or not a new code was assigned above.
            ClProject.MaxDataCode++;
            return DataCode;
        }


        #region GetItem()

        public TreeData GetItem(string ItemName)
        {
            // Exact, case-sensitive match on direct children only, returning the first hit.
            for (int i = 0; i < Items.Count; i++)
            {
                TreeData CurItem = (TreeData)Items[i];
                if (CurItem.Name == ItemName) return CurItem;
            }
            return null;
        }

        #endregion

        /// <summary>
        /// Depth-first search that checks each child before that child's descendants. Only Name is
        /// lowercased, so sNode must be passed in lowercase. Any substring matches, e.g. "q" finds
        /// "Qsum".
        /// </summary>
        public TreeData FindData(string sNode)
        {
            int i;
            TreeData TData;
            TreeData FoundData = null;
            for (i = 0; i < Items.Count; i++)
            {
                TData = (TreeData)Items[i];
                if (TData.Name.ToLower().IndexOf(sNode) >= 0)
                {
                    return TData;
                }
                if (TData.Items.Count > 0)
                    FoundData = TData.FindData(sNode);
                if (FoundData != null) return FoundData;
            }
            return null;
        }


        public TreeData GetItemByCode(int pParamCode)
        {
            // First direct child with the given ParamCode, or null. Grandchildren are not
            // searched.
            for (int i = 0; i < Items.Count; i++)
            {
                TreeData CurItem = (TreeData)Items[i];
                if (CurItem.ParamCode == pParamCode) return CurItem;
            }
            return null;
        }
        //добавление элемента дерева к параметру
        public virtual void AddItem(TreeData pData)
        {
            // Does not remove pData from any earlier parent and does not set bAddLink.
            Items.Add(pData);
            pData.PParent = this;
        }

        //создание и добавление к параметру нового элемента дерева
        public TreeData AddNewItem(string pName)
        {
            // Passes this node's current bAdd as pAdd, so the child gets an ElemCode and is marked
            // for insert only while this node is itself unsaved. The child also inherits this
            // node's Type.
            TreeData TData = new TreeData(CurProject, Type, bAdd);
            Items.Add(TData);
            TData.Name = pName;
            TData.PParent = this;
            return TData;
        }

        public TreeData AddNewItemType(string pName, int pType)
        {
            TreeData TData = new TreeData(CurProject, pType, bAdd);
            Items.Add(TData);
            TData.Name = pName;
            TData.PParent = this;
            return TData;
        }

        //создание и добавление к параметру нового элемента дерева - копии заданного
        public TreeData AddNewItemCopy(TreeData pData)
        {
            // Copies only the listed values, and only where the new node's template has those
            // records.
            TreeData TData = new TreeData(CurProject, pData.Type, bAdd);
            Items.Add(TData);
            TData.VarType = pData.VarType;
            TData.Name = pData.Name;
            TData.ParamCode = pData.ParamCode;
            TData.TechType = pData.TechType;
            TData.VarType = pData.VarType;
            TData.NodeType = pData.NodeType;
            TData.PParent = this;
            return TData;
        }

        //проверка, есть ли заданный параметр у данного
        public bool Contains(TreeData pData)
        {
            // True for the node itself or for any descendant at any depth.
            if (pData == this) return true;
            else
            {
                for (int i = 0; i < Items.Count; i++)
                {
                    TreeData Data = (TreeData)Items[i];
                    if (Data.Contains(pData)) return true;
                }
                return false;
            }
        }

        public TreeData Clone()
        {
            // Shallow copy with a new ElemCode: PropSys, Connection, pNode and PParent are shared,
            // Items is a new empty list, and the clone is not added to its parent's Items.
            TreeData Ret = new TreeData();
            Ret.Name = Name;
            Ret.FullName = FullName;
            // Property assignments go through the shared PropSys, writing the same values back and
            // marking those records changed on the original too.
            Ret.DBCode = DBCode;
            Ret.Type = Type;
            Ret.Code = Code;
            Ret.TypeArh = TypeArh;
            Ret.TechType = TechType;
            Ret.CurProject = CurProject;
            Ret.pNode = pNode;
            Ret.Parent = Parent;
            Ret.PParent = PParent;
            Ret.PropSys = PropSys;
            Ret.NodeType = NodeType;
            Ret.VarType = VarType;
            Ret.ParamName = ParamName;
            Ret.Connection = Connection;
            Ret.ParamCode = ParamCode;

            return Ret;
        }

        //Получение описателя элемента дерева по его имени, если найдено - 0, если ненайдено - 1 и создание
        public int GetData(string sDataName, int pType, out TreeData CurPrbData)
        {
            int bFound = 0;
            CurPrbData = null;
            for (int i = 0; i < Items.Count; i++)
            {
                CurPrbData = (TreeData)Items[i];
                // Case-insensitive substring match on direct children, so "d1" finds "Meter D1".
                // The first match wins.
                if (CurPrbData.Name.ToLower().IndexOf(sDataName.ToLower()) >= 0) { bFound = 1; break; }
            }
            if (bFound == 1)
            {
                return 0;
            }
            else
            {
                // A new child is saved as new (pAdd 1), set to TypeArh 10, inherits TechType, gets
                // FullName from this node's FullName plus the name, has no TreeNode, and starts
                // with DataCode -1 and a NoneConn connection.
                CurPrbData = new TreeData(this.CurProject, pType, 1);
                this.AddItem(CurPrbData);
                CurPrbData.SetData(pType, 10, 3, this.TechType, this.FullName + "." + sDataName, sDataName, null, -1);
                CurPrbData.Connection = new ConnParam();
                CurPrbData.Connection.tConn = ConnType.NoneConn;
                return 1;
            }
        }
        public int TypeReq;
        public int TypeArh;
        public int StReq;
        private TreeData Next;
        private TreeData Prev;
        private TreeData Parent;
        /// <summary>
        /// Child nodes. Every element is cast to TreeData.
        /// </summary>
        public ArrayList Items;
        public ArrayList ListQuery;
        public string Name;
        public string FullName;
        public string Unit;
        public string SerNum;
        public string ParamName;
        //Расположение узлов в дереве, принадлежащих данному
        public TreeNode pNode;
        //циклические функции
        public int BRun;
        public int RTransID;
        public int RCancelID;
        //код в глобальном списке и код прибора
        public int Code;
        /// <summary>
        /// Key used for refObject, refLink, refPriborConn and refObjectProp rows.
        /// </summary>
        public int ElemCode;
        //уровень элемента в дереве
        public int Level;
        //позиция данного в массиве данных в COMObjectSetServer
        public int DataPos;
        //переменные для структуры
        public int Type;
        /// <summary>
        /// When 1, SaveTree rewrites changed properties and, for devices, the connection.
        /// </summary>
        public int bChange = 0;
        /// <summary>
        /// 1 until SaveTree has inserted the object row.
        /// </summary>
        public int bAdd;

        public int bNeedAdd;
        public int bNeedDel;

        public System.DateTime LastTime;
        public System.DateTime LastTimeReq;
        public System.DateTime EndTime;
        public RetValue CRetValue;
        /// <summary>
        /// 1 until SaveTree has handled the parent link row.
        /// </summary>
        public int bAddLink;

        //запись, выбранная пользователем в SCADA для чтения по ней архива
        public int BSelRead;
        //запись за данными распространятеля для чтения по ней архива
        public int BRaspRead;

        public WelviDex.TallaRen.PriborQuery CurAddQuery;
        public WelviDex.TallaRen.PriborQuery ParentQuery;
        public WelviDex.TallaRen.PriborData CurDataVal;
        //таймаут для опроса параметра
        public int TimeOutParam;

        //Тип узла (прибор или параметр)
        public int PrbNodeType;

        /// <summary>
        /// Set by AddItem and the AddNew methods, null at the root. Every upward walk in this class
        /// follows it.
        /// </summary>
        public TreeData PParent;

        public string AddDisplay;

        /// <summary>
        /// Property records keyed by name. Clone and the copy constructor share this list rather
        /// than copying it.
        /// </summary>
        public SortedList PropSys;
        public SortedList PropUser;

        public ClProject CurProject;
        /// <summary>
        /// Meaningful on the TypeArh 10 node. Descendants reach it through GetConnection.
        /// </summary>
        public ConnParam Connection;

        public ReadNote RNote;

        // Type codes (CreatePropSys): 1 project root, 5 device/branch node.
        public const int Project = 1;
        public const int Pribor = 5;

        // VarType codes (OLE VARTYPE; ClProject.AddHDAData stores 3/4/19 as numbers, 7 as dates).
        public static class VarTypes
        {
            public const int Long = 3;
            public const int Single = 4;
            public const int Datetime = 7;
        }

        // NodeType codes (TaskProcessor.AddTask: 5 joins its parent's query, others get their own).
        public static class NodeTypes
        {
            public const int Branch = 3;
            public const int Group = 4;
            public const int Param = 5;
            public const int Item = 6;      // used as Type: leaf node
        }

        // TechType codes (1 = shown in the tree view, see FormProc.AddNode).
        public static class TechTypes
        {
            public const int Karat_Carat = 1;   // also passed as pAdd (1 = new node)
            public const int Karat_Carat_Param = 2;
        }
    }

    /// <summary>
    /// One typed property value with its change and new flags, as used by TreeData.PropSys.
    /// </summary>
    public class RecProperty
    {
        public int PropCode;
        //Тип значения параметра: 3-целочисленный, 4-дробный, 8-строковый
        public int PropType;

        private int FPropIntValue;
        /// <summary>
        /// The setter always marks the record changed, including during loading and initialization.
        /// PropFloatValue and PropStrValue are plain fields, so SetPropStr and SetPropFloat set
        /// bChange themselves.
        /// </summary>
        public int PropIntValue
        {
            get
            {
                return FPropIntValue;
            }
            set
            {
                FPropIntValue = value;
                bChange = 1;
            }
        }
        public int bChange = 0;
        public double PropFloatValue;
        public string PropName;
        public string PropStrValue;
        /// <summary>
        /// 1 when ReadListProp found no stored row, which makes SavePropSys delete and insert.
        /// </summary>
        public int bAdd;
        public string Key;
        //Функция получения значения
        public object GetValue()
        {
            // Any code other than 3 or 4 yields PropStrValue. The value is returned boxed as
            // object.
            if (PropType == 3) return PropIntValue;
            else if (PropType == 4) return PropFloatValue;
            else return PropStrValue;
        }

        public int ExpType()
        {
            // Reads the backing field directly, so it never touches bChange.
            return this.FPropIntValue;
        }
    }

}
