/*
 * Holds one parameter read from a device, together with a flat list of child entries of the same
 * type. AddData creates a child, appends it to Items and binds it to a tree node and its type
 * codes. GetData finds a direct child by the ParamCode of that node.
 */
using System;

using WelviDex.TreeLogic;
using WelviDex.UTDataBase;

namespace WelviDex.TallaRen
{
    public class PriborData
    {
        public DateTime    dtBeg;
        public DateTime    dtEnd;

        public System.Collections.ArrayList Items;

        public DateTime     pDate;
        public object       pVal;
        public int          iCount;
        
        public int          BData;
        public int          DBCode;
        public int          ParamCode;

        public int          DataType;
        public int          VarType;

        public int          MIndex;

        public RetValue     CRValue;
     
        public string       ParamName;
        
        public TreeData     CurData;
        
        public int          NeedRead;

        /// <summary>
        /// Static, so one value is shared by every instance.
        /// </summary>
        public static string        sConn;

        // Function byte of the PriborRCounter frames (3 = read registers, as in the
        // frames beside it; 8 and 0x1F would change how ModBusProtocol reads the reply).
        public static class DeviceCode
        {
            public const int Counter = 3;
        }

        // Codes used by PriborRCounter: PriborValue as the VarType argument of AddValue,
        // PriborCurrent as DataType (2 = a value item, 1 = a table holding Items).
        public enum DataTypes
        {
            PriborValue = 1,
            PriborCurrent = 2
        }

        public PriborData()
        {
            BData       = 0;
            DataType    = 1;

            Items = new System.Collections.ArrayList();
            Items.Clear();
            
            CRValue = new RetValue();
        }


        /// <summary>
        /// Searches the direct children only, in order, and returns the first whose
        /// CurData.ParamCode matches, or null; a child without CurData makes this throw a
        /// NullReferenceException.
        /// </summary>
        public PriborData GetData(int pParamCode)
        {
            for (int i = 0; i < Items.Count; i++)
            {
                PriborData pr = (PriborData)Items[i];
                if ( pr.CurData.ParamCode == pParamCode )
                    return pr;
            }
            
            return null;
        }

        public PriborData AddData(TreeData pData, int pDataType, int pDBCode, int pVarType)
        {
            PriborData  pd = new PriborData();

            // The new child is returned so the caller can fill its value fields.
            Items.Add(pd);
            pd.SetParam(pData,pDataType,pDBCode,pVarType);
            return pd;
        }
        
        public void SetParam(TreeData pData, int pDataType, int pDBCode, int pVarType)
        {
            DataType    = pDataType;
            DBCode      = pDBCode;
            VarType     = pVarType;
            CurData     = pData;
        }

    }
}
