/*
 * Represents a read task over a device's data, with nested subtasks linked both ways: AddSubTask
 * adds a child to Items and points its ParQuery back at the parent. SetDate widens the task's time
 * range and pushes the widened range up through every ancestor. GetData searches the whole subtree
 * for a node's ParamCode. The remaining fields carry read state, progress and display text for the
 * task.
 */
using System;

using WelviDex.TreeLogic;
using WelviDex.UTDataBase;

namespace WelviDex.TallaRen
{
    public class PriborQuery
    {
        public DateTime     dtBeg;
        public DateTime     dtEnd;

        public System.Collections.ArrayList    
                            Items;

        public System.Collections.ArrayList
                            DateVal;

        public DateTime     pDate;
        public object       pVal;
        public int          iCount;

        public int          BData;
        public int          DBCode;
        public int          DataType;
        public int          VarType;
        public int          ReadStatus;
        public Int32        iNumReq;
        public bool         bFirstReq;
        public Type_Requery ReqType;
        
        public RetValue     CRValue;

        public string       ParamName;

        public TreeData     CurData;
        
        public int          NeedRead;
        
        public int          StatusMode;
        public int          ExMess;
        public int          ProgressPos;
        public int          ProgressMax;
        public int          WorkMode;
        public int          PrevWorkMode;

        public int          BreakRead;
        public int          ReadRec;
        public int          ReadVal;
        public int          ReadType;
        public ReadNote     RNote;

        public byte         SyncByte;
        public PriborData   CData;

        public int          AddMode;

        public PriborQuery  ParQuery;

        public string       InfoPrb;
        public string       InfoArh;
        public string       InfoTime;
        public string       InfoStat;

        /// <summary>
        /// Static, so one value is shared by every query.
        /// </summary>
        public static int   GBreak;

        public PriborQuery()
        {
            BData       = 0;
            DataType    = 1;

            Items = new System.Collections.ArrayList();
            StatusMode = 0;
            
            CData = new PriborData();
            ExMess = 0;
            
            RNote = null;

            WorkMode    = 1;
            PrevWorkMode= 1;

            // Starting begin at MaxValue and end at MinValue makes the first SetDate call take
            // both of its dates as the range.
            dtBeg  = DateTime.MaxValue;
            dtEnd  = DateTime.MinValue;
            
            BreakRead = 0;

            DateVal   = new System.Collections.ArrayList();

        }

        public string GetDescrRetVal()
        {
            string rVal = "";

            // ReadType 2 reports the number of records read; any other value reports the number of
            // values.
            if (ReadType  == 2)
            {
                rVal = ReadRec.ToString()  + (" записей");
            }
            else
                rVal = ReadVal.ToString()  + (" значений");
            
            return rVal;
        }
        
        public void PauseRead()
        {
            
        }

        public void GetInfo(TreeData pData)
        {
            InfoArh = pData.Name;
            // GetPriborData must return a node, or reading Name throws.
            InfoPrb = pData.GetPriborData().Name;
        }
        
        public void SetDate(DateTime pDTBeg, DateTime pDTEnd)
        {
            // The range only grows: a range of days 10 to 20 given 12 to 25 becomes 10 to 25. The
            // parent then gets the merged range, so each ancestor's range covers all of its
            // descendants.
            if (dtEnd < pDTEnd)
                dtEnd = pDTEnd;
            if (dtBeg > pDTBeg)
                dtBeg = pDTBeg;

            if (ParQuery != null)
            {
                ParQuery.SetDate(dtBeg,dtEnd);
            }
        }

        public void AddSubTask(PriborQuery SubQuery)
        {
            // Nothing stops the same subquery from being added twice, in which case it appears
            // twice in Items.
            Items.Add(SubQuery);

            SubQuery.ParQuery = this;
        }


        public PriborQuery Clone()
        {
            PriborQuery pq = new PriborQuery( );
            // Only the node's parent and level carry over. The new query gets a fresh node with
            // fixed constructor arguments and ParamCode 14, and none of this query's dates, items
            // or read state.
            TreeData    td = new TreeData(CurData.CurProject,6,1);

            td.ParamCode = 14;
            td.PParent  = CurData.PParent;
            td.Level    = CurData.Level;
            
            pq.CurData      = td;

            return pq;

        }


        /// <summary>
        /// Depth-first and pre-order: each child is tested before its own subtree, and the first
        /// match in that order is returned, or null if none matches.
        /// </summary>
        public PriborQuery GetData(int pParamCode)
        {
            for (int i = 0; i < Items.Count; i++ )
            {
                PriborQuery pr = (PriborQuery)Items[i];
                if ( pr.CurData.ParamCode == pParamCode )
                    return pr;

                pr = pr.GetData(pParamCode);
                if (pr != null)
                    return pr;
            }
            return null;
        }



    }
}
