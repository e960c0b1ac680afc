/*
 * Plain data cell for one timestamped reading: raw, corrected, averaged, input and balance values,
 * with no behavior.
 */
using System;

namespace WelviDex
{
    /// <summary>
    /// Ячейка значения
    /// </summary>
    public class ParamValue
    {
        public DateTime cTime;
        public double cValue;
        public double cValue_Corr;
        public double cValAvg;
        public double cValAvg_Corr;
        public double cValueIn;
        public double cBalans; //0-норма 1-перекачка 2-отбор
    }
}
