using System.Collections;

using HTA_NET;
using FastReport;

using WelviDex.TreeLogic;
using WelviDex.TallaRen;

namespace WelviDex.TallaRen
{
    /// <summary>
    /// Класс описывающий один прибор
    /// </summary>
    public class PriborClass
    {

        #region Public Data

        /// <summary>
        /// Base device. Every operation returns a neutral default until a device-specific subclass
        /// overrides it.
        /// </summary>
        public ClProject CurProject;
        public ConnectionDevice Device;
        public Protocols cProtocol;

        public TreeData CurData;

        private string PriborName; // Имя прибора
        public byte CurAddr; //Адрес устройства
        public byte PriborType;
        public int PrbNodeType;
        public int Status;

        public string SerialNum;

        public SetProgressCallback fSetProgr;
        public SetStatusCallback dfSetStatus;

        /// <summary>
        /// Параметры данного прибора
        /// </summary>
        public ArrayList MParam;

        /// <summary>
        /// Системные параметры
        /// </summary>
        public ArrayList MSystem;                   // Системные параметры данного прибора

        /// <summary>
        /// Тип внешнего протокола для передачи данных
        /// </summary>
        public ProtocolType ExProt;                 // Тип внешнего протокола для передачи данных

        /// <summary>
        /// Запрос на чтение архива
        /// </summary>
        /// <param name="pData">Информация о запросе</param>
        /// <returns></returns>
        public virtual int GetPrbArhive(ref PriborQuery pData)
        {
            // 0 is the default result. The comment on GetPrbCurrent says that 0 means no error.
            return 0;
        }

        /// <summary>
        /// Запрос на чтение текущих данных
        /// </summary>
        /// <param name="pQuery">Информация о запросе</param>
        /// <returns>pQuery.Error  Если 0 то все хорошо</returns>
        public virtual int GetPrbCurrent(ref PriborQuery pQuery)
        {
            return 0;
        }

        /// <summary>
        /// Запрос на чтеню конфигурации прибора
        /// </summary>
        /// <param name="pNodePrb">Ветка соответствующая дереву системных параметров</param>
        /// <returns></returns>
        public virtual int ReadConfig(out TreeData pNodePrb)
        {
            // Callers must handle a null branch when the subclass does not override this.
            pNodePrb = null;
            return 0;
        }

        /// <summary>
        /// Запрос на чтеню серийного номера прибора
        /// </summary>
        /// <returns></returns>
        public virtual int ReadSerial(out string Serial)
        {
            // The default serial is an empty string, not null.
            Serial = "";
            return 0;
        }

        /// <summary>
        /// Запрос на чтеню текущих данных
        /// </summary>
        /// <param name="pReqData"></param>
        /// <returns></returns>
        public virtual int ReadCurrent(ref RecData pReqData)
        {
            return 0;
        }

        public virtual int GetProgressMax(PriborQuery pQuery)
        {
            // Default number of progress steps for a query.
            return 5;
        }

        public virtual int GetCurDateTime(PriborQuery pQuery)
        {
            return 0;
        }

        /// <summary>
        /// Установка времени прибора
        /// </summary>
        /// <returns></returns>
        public virtual int SetTime()
        {
            return 0;
        }

        /// <summary>
        /// Проверка подключения к внешнему протоколу
        /// </summary>
        /// <param name="pNProt"></param>
        /// <returns></returns>
        public virtual int CheckExProtocol(ProtocolType pNProt)
        {
            // Unlike the other defaults this returns 1, not 0.
            return 1;
        }

        protected virtual int GetVersionPO(PriborQuery pQuery)
        {
            return 0;
        }

        protected virtual int GetDateConfig(PriborQuery pQuery)
        {
            return 0;
        }

        protected virtual int GetPriborState(PriborQuery pQuery)
        {
            return 0;
        }

        /// <summary>
        /// The status callback is optional. Without a subscriber, messages are dropped.
        /// </summary>
        protected void fSetStatus(string sMess) { if (dfSetStatus != null) dfSetStatus(sMess); }

        #endregion
    }
}
