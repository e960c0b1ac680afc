using System;
using System.Collections.Generic;
using System.Collections;
using System.Windows.Forms;
using System.Xml.Serialization;
using WelviDex.TreeLogic;

namespace WelviDex
{
    /// <summary>
    /// Хранит значения или конфигурацию параметра
    /// </summary>
    public class RecParam
    {
        public string ParamName;
        public string ParamUserName;
        public string ParamTableName;
        public string FieldName;
        public string ParamOrigName;
        public string UnitName;
        public double ParamValue;
        public int ParamCode;
        public int ParamUserCode;
        public int ParamUserType;
        /// <summary>
        /// Nonzero marks a calculated parameter rather than a measured one.
        /// </summary>
        public int BProcess;//Расчетный или нет
        public int SystemType;
        public int PriborCode;
        //Тип переменной 0-переменное значение, 1-числовая константа, 2-строковая константа, 3-дата и время
        public int VarType;//VtString=8;VtDate=7; 
        //Тип поля 0-аналоговый(всегда числовой),1-дискретный(может быть как числовой так и строковой),2-аналитический время
        public int FieldType;

        public int cValCount;

        //Для запросов
        public DateTime DTBegin;
        public DateTime DTEnd;
        public DateTime DTEIntegral;

        //Значения хранятся тут 
        public SortedList MValues = new SortedList();

        public double cValIntegral;
        public double cValDog;
        public double cValProject;
        public double cValRep;
        public double cValAvg;
        public double cValSumm;
        public double cValError;

        /// <summary>
        /// Link back to the tree item this parameter belongs to; null until assigned.
        /// </summary>
        public TreeData pData;
        
    }
}
