namespace WelviDex.TreeLogic
{
    /// <summary>
    /// Контейнер для хранения флагов об изменениях в таблице arhm
    /// </summary>
    public class RaspArhM
    {
        public RaspArhM()
        {
            // Nine slots, one per archive type listed beside the field; all start at 0, meaning
            // not set.
            RaspArh = new int[9];
        }
        private bool bRaspCurr;
        private bool bRaspOper;
        private bool bRaspHour;
        private bool bRaspDay;
        private bool bRaspMonth;
        private int[] RaspArh;//0-CURR,1-OPER,2-HOUR,3-DAY,4-RES_DAY,5-COMM_DAY,6-MON,7-RES_MON,8-COMM_MON
     
        public int GetArhM(int pArhType)
        {
            // Indexes outside 0..8 throw, unlike SetArhM, which ignores them.
            return (RaspArh[pArhType]);
        }
        public bool GetArhMBool(int pArhType)
        {
            // Only the stored value 1 reads as true.
            if (RaspArh[pArhType] == 1) return true; else return false;
        }
        /// <summary>
        /// Устанавливает состояние флага для заданного типа
        /// </summary>
        /// <param name="ArhType"></param>
        /// <param name="State"></param>
        public void SetArhM(int ArhType, bool State)
        {
            // Out-of-range types are ignored silently, so a wrong index gives no error.
            if (ArhType >= 0 && ArhType < 9)
            {
                if (State) RaspArh[ArhType] = 1; else RaspArh[ArhType] = 0;
            }
        }
    }
}
