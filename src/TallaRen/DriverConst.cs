// Code constants used by the device drivers, TaskProcessor, UTValue, DbImport and XMLProcessor:
// node Type/NodeType/TechType codes, VarType codes (OLE VARTYPE), TypeArh codes (KConst.arch),
// PriborData.DataType codes (1 table, 2 value item), quality codes and Modbus function codes.
namespace WelviDex.TallaRen
{
    // TypeArh codes (TaskProcessor.ProcTaskNode)
    public static class NodeConnType
    {
        public const int Current_Counter = (int)KConst.arch.timer;
        public const int Counter_Hour = (int)KConst.arch.hour;
        public const int Counter_Day = (int)KConst.arch.day;
        public const int Counter_Month = (int)KConst.arch.month;
        public const int Counter_Halfmonth = (int)KConst.arch.monthIntegr;
        public const int UT11_System = 10;                  // device node
        public const int TypePriborDefectCounter = 12;      // no node has these codes (0..11 are taken)
        public const int TypePriborRefridCounter = 13;
    }

    // Type (tConnection, tDataArchive, TechType.*) and NodeType codes
    public static class TreeNodeType
    {
        public const int DeviceType = 3;
        public const int ArhNodeType = 4;
        public const int ArhTechType = 5;
        public const int NodePribor = 3;
        public const int NodeTableInst = 5;
        public const int NodeParInst = 5;
        public const int tConnection = 5;
        public const int tDataArchive = 4;

        public static class TechType
        {
            public const int Counter = 5;
            public const int Data = 6;
        }
    }

    // PriborKaratCompact201: ParamCode/TypeArh of the table nodes, and the Type of the device node
    public static class TreeNodeCode
    {
        public const int NodeECDRInstData = (int)KConst.Kompakt201Param.curVals;
        public const int NodeECDRHourly = (int)KConst.Kompakt201Param.hourArch;
        public const int NodeECDRDayly = (int)KConst.Kompakt201Param.dayArch;
        public const int NodeECDRMounthly = (int)KConst.Kompakt201Param.monthArch;
        public const int NodeECDRInput2 = (int)KConst.Kompakt201Param.in2Item;
        public const int NodeECDRInput2Dayly = (int)KConst.Kompakt201Param.in2DayArch;
        public const int NodeECDRInput2Mounthly = (int)KConst.Kompakt201Param.in2MonthArch;
        public const int NodeECDRInput3 = (int)KConst.Kompakt201Param.in3Item;
        public const int NodeECDRInput3Dayly = (int)KConst.Kompakt201Param.in3DayArch;
        public const int NodeECDRInput3Mounthly = (int)KConst.Kompakt201Param.in3MonthArch;
        public const int NodePriborKaratNew = 5;
    }

    // TechType codes
    public static class TechType
    {
        public const int ByProtocol = 1;
        public const int ByIdent = 2;
    }

    public static class EnumPriborDataType
    {
        public const int PriborDataTypeTable = 1;
        public const int PriborDataTypeParam = 2;
    }

    public static class ePrbBlockType
    {
        public const int pbtCurrParam = 2;
    }

    public static class ChanelType
    {
        public const int Archive = 2;
    }

    public static class PData
    {
        public static class PrbDataType
        {
            public const int Prb_VarVal = 2;
        }
    }

    // Quality codes
    public static class StatusValue
    {
        public const int ECDRNotStatus = 0;
        public const int StatusGood = 192;
    }

    public static class VarTypesV
    {
        public const int ReadFromDev = 1;
    }

    // VarType argument of RetValue.AddValue (not used by it): the instant-values table
    public static class TableType
    {
        public const int Instant = TreeNodeCode.NodeECDRInstData;
    }

    // VarType codes
    public static class Constante
    {
        public static class VarType
        {
            public const int VT_BSTR = 8;
        }
    }

    public static class eVarType
    {
        public const int veBool = 3;
        public const int veDate = 7;
    }

    public static class VariableType
    {
        public const int varUInt = 19;
    }

    public static class PropertyType
    {
        public const int ArhType = 4;
    }

    public static class DictLogic
    {
        public static class VarTypes
        {
            public const int valWord = 3;
            public const int valDouble = 4;
            public const int valDateTime = 7;
        }
    }

    // PriborElf tree codes
    public static class TreeModel
    {
        public static class RootTypes
        {
            public const int ntPriborType = 5;
        }

        public static class NodeTypes
        {
            public const int ntFolder = 1;      // passed as pAdd
            public const int ntArhive = 5;
            public const int ntParam = 6;
        }

        public static class PrbNodeTypes
        {
            public const int ptPribor = 3;
            public const int ptSubSystem = 4;
            public const int ptChannel = 5;
        }

        public static class TechPrbNodeTypes
        {
            public const int tptChannel = 2;
            public const int tptParam = 4;
        }

        public static class UtNodeTypes
        {
            public const int uChannelSys = 3;
        }

        // tPribor/tChannel/tSubSystem are TechType codes; tArch* are compared with TypeArh
        // (GetProgressMax: hourly records, then daily, monthly, monthly integrator).
        public static class TechTypes
        {
            public const int tPribor = 1;
            public const int tChannel = 1;
            public const int tSubSystem = 2;
            public const int tArch2Hour = (int)KConst.arch.hour;
            public const int tArch1Hour = (int)KConst.arch.day;
            public const int tArchDay = (int)KConst.arch.month;
            public const int tArchMon = (int)KConst.arch.monthIntegr;
            public const int tArchEv = (int)KConst.arch.dayErr;
            public const int tArchSec = (int)KConst.arch.journal;
        }
    }

    // PriborRCounter tree codes
    public static class FolderImages
    {
        public const int USPD = 1;      // passed as pAdd
    }

    public static class TreeNodeTechType
    {
        public const int CounterType = 1;
        public const int ParamType = 2;
        public const int DateTimeType = 6;  // used as Type: leaf node
    }

    public static class TreeNodePrbNodeType
    {
        public const int PrbCurrentType = 2;
    }

    public static class PriborStaticValue
    {
        public static class enPList
        {
            public const int Timer1 = 49;
            public const int Timer2 = 50;
            public const int Timer3 = 51;
        }

        public static class enPResult
        {
            public const int prOK = 1;
        }

        public static class enTypeDataParam
        {
            public const int DateTime = 7;
            public const int Boolean = 19;
        }
    }

    // PriborRCounterMB tree codes
    public static class NodeTypEnum
    {
        public const int ntPribor = 3;
        public const int ntParam = 4;
        public const int ntValue = 5;
    }

    public static class TechTypeEnum
    {
        public const int clElectr = 1;
        public const int clRcounter = 2;
    }

    public static class PrbNodeTypeEnum
    {
        public const int ntCurrValue = 2;
    }

    // Modbus function codes
    public static class ModBusFunc
    {
        public const int mfReadRegisters = 3;
        public const int mfWriteMultipleRegisters = 16;
    }

    // ProtData.RFunc of the Karat 2001 requests (KaratDevice uses ProtData(3) for the same exchanges)
    public static class ObjectProp
    {
        public const int cModBus = 3;
    }

    // pSave argument of ClProject.AddHDAData (1 = EndSave at once)
    public static class HDAAddTypes
    {
        public const int Safe = 1;
    }
}

namespace WelviDex.TreeLogic
{
    // XMLProcessor: Type, TechType and the ClProject.UpdateItem/AddPribor mode (cf. the literals in
    // ClassServerXML.AddXMLData)
    public static class TreeLevels
    {
        public const int Project = 5;
        public const int ParGrp = 6;
    }

    public static class TechGrpTypes
    {
        public const int Archiv = 2;
    }

    public static class TreeChangeTypes
    {
        public const int Base = 1;
    }
}
