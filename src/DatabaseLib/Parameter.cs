using System.Collections.Generic;
using System.Data;

namespace DatabaseLib
{
    /// <summary>
    /// One column with its value: a value to write, or a condition (column, operator, value).
    /// </summary>
    public class Parameter
    {
        public string ColumnName;
        public string Operator = "=";
        public DbType DbType = DbType.Object;
        public object Value;

        public Parameter()
        {
        }

        public Parameter(string pColumnName, object pValue)
        {
            ColumnName = pColumnName;
            Value = pValue;
        }

        public Parameter(string pColumnName, string pOperator, object pValue)
        {
            ColumnName = pColumnName;
            Operator = pOperator;
            Value = pValue;
        }
    }

    public class ParametersCollection : List<Parameter>
    {
        public void Add(string pColumnName, object pValue, DbType pDbType)
        {
            Parameter p = new Parameter(pColumnName, pValue);
            p.DbType = pDbType;
            Add(p);
        }
    }

    /// <summary>
    /// Field and property type codes of the project file (OLE VARTYPE codes).
    /// </summary>
    public static class OleDbLib
    {
        public const int fdINT32 = 3;
        public const int fdINT16 = 4;
        public const int fdDCT = 7;
        public const int fdDAT = 8;
        public const int IntegrD = 5;
        public const int PropInt = 3;
        public const int PropDouble = 4;
        public const int PropWideStr = 8;
        public const int tdnValue = 0;
    }
}
