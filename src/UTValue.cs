using System;
using System.Collections.Generic;
using WelviDex.TallaRen;

namespace WelviDex
{
    /// <summary>
    /// объект значений оперативной или архивной базы данных
    /// </summary>
    public class RetValue
    {
        /// <summary>
        /// Время опроса параметра
        /// </summary>
        public DateTime Time;

        /// <summary>
        /// Время последнего обновления значений параметра
        /// </summary>
        public DateTime CurTime;
        public int VarType;
        public int Quality;
        /// <summary>
        /// Keeps one value per timestamp in time order, so archive records read twice don't
        /// duplicate.
        /// </summary>
        public int Flags;
        public object Value;
        public System.Collections.Generic.SortedList<DateTime, WelviDex.UTValue> CArrayVal;

        /// <summary>
        /// флаг добавлять или не добавлять последующие записи к одному параметру в одной секунде
        /// </summary>
        public int AddCurTime = 0;
        public int nRec;
        public RetValue()
        {
            CArrayVal = new SortedList<DateTime, UTValue>();
        }

        /// <summary>
        /// This constructor leaves CArrayVal null, so AddValue and GetLastValue must not be called
        /// on an instance built this way.
        /// </summary>
        public RetValue(int pVarType, int pCQuality, DateTime pTime, DateTime pCurTime, object pValue)
        {
            VarType = pVarType;
            Quality = pCQuality;
            Time = pTime;
            CurTime = pCurTime;
            Value = pValue;
        }
        
        /// <summary>
        /// объект значений опроса прибора одного параметра за определённое время с возможностью записи нескольких значений
        /// </summary>
        /// <param name="pVarType"> тип значения (VT_R8...)</param>
        /// <param name="pCQuality"> качество данных</param>
        /// <param name="pTime"> время опроса</param>
        /// <param name="pCurTime"> текущее время</param>
        /// <param name="pValue"> значение</param>
        /// <param name="pQuery"> запрос обновления</param>
        /// <returns>0 - значение добавлено, -1 - значение за это время уже есть</returns>
        public int AddValue(int pVarType, int pCQuality, DateTime pTime, DateTime pCurTime, object pValue, PriborQuery pQuery)
        {
            UTValue newVal = new UTValue(pCQuality, pTime, pCurTime, pValue);

            // Timestamps are unique keys. For a repeat, the method returns -1 and either fills a
            // stored zero or, for string logs, appends to the stored value.
            if (CArrayVal.IndexOfKey(pTime) == -1)
            {
                CArrayVal.Add(pTime, newVal);
                // The query and the groups above it are read, and count the value.
                for (PriborQuery q = pQuery; q != null; q = q.ParQuery)
                {
                    q.ReadStatus = 1;
                    q.ReadVal++;
                }
                return 0;
            }
            else
            {
                UTValue cVal = CArrayVal[pTime];
                // если ранее записан ноль, заменяем его новым значением
                try
                {
                    // The cast throws for anything that isn't a boxed double, and the catch
                    // swallows it, so floats and strings are never replaced here.
                    if ((double)cVal.Value == 0)
                        cVal.Value = newVal.Value;
                }
                catch { } 

                //если добавляем сообщения в журнал, то объединяем их
                if (AddCurTime == 1)
                {
                    // Joining works only when this object's VarType is VT_BSTR. For example "A"
                    // then "B" gives "A; B".
                    if (this.VarType == (int)Constante.VarType.VT_BSTR)
                    {
                        string s1 = (string)CArrayVal[pTime].Value;
                        s1 = s1.Trim(new char[] { '\0' });
                        string s2 = (string)pValue;
                        s2 = s2.Trim(new char[] { '\0' });
                        s1 = s1 + "; " + s2;
                        CArrayVal[pTime].Value = s1;
                    }
                }
                return -1;
            }
        }

        /// <summary>
        /// возвращает последнее значение
        /// </summary>
        public UTValue GetLastValue()
        {
            // Throws when no value has been added yet.
            return CArrayVal.Values[CArrayVal.Count - 1];
        }
    }

    public class UTValue
    {
        public DateTime Time;
        public DateTime CurTime;
        public int Quality;
        public int Flags;
        public object Value;

        public UTValue(int pCQuality, DateTime pTime, DateTime pCurTime, object pValue)
        {
            Quality = pCQuality;
            Time = pTime;
            CurTime = pCurTime;
            Value = pValue;
        }
    }
}
