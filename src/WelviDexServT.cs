using System;
using System.Runtime.InteropServices;

namespace WelviDex
{
    /// <summary>
    /// Делегат обратного вызова для сообщений.
    /// </summary>
    public delegate void DMessageCB(string MessText, string MessDetail, Exception pExcept);

    /// <summary>
    /// Делегат обратного вызова для простых сообщений.
    /// </summary>
    /// <param name="MessText"></param>
    public delegate void PutMessageCB(string MessText);

    /// <summary>
    /// The arrays are references, so copying this struct shares the same arrays.
    /// </summary>
    internal struct LuchParam
    {
        public string ParamName;	// Имя параметра луча.
        public object ParamCode;	// Код параметра.
        public double[] MValue;		// Значение по ЭСО.
        public double[] CrData;		// Данные о зарядке по СМ.
        public double[] ltgData;	// ДАнные о разряде.
        public byte[] CrushType;	// Тип молнии, внутриоблачная/линейная.
        public DateTime[] DValue;	// Дата-время.
    }
}

namespace WelviDex.TallaRen
{
    #region Объявление перечислений и структур.

    /// <summary>
    /// Перечисление типов подключений.
    /// </summary>
    public enum ConnType 
    {
        /// <summary>
        /// Values are explicit, so reordering members does not change their numbers.
        /// </summary>
        ComPort = 0, Modem = 1, TCPConn = 2, GPRSConn = 3, NoneConn = 4, RadioConn = 5, RadioConn485 = 6
    }

    /// <summary>
    /// Виды протоколов.
    /// </summary>
    public enum ProtocolType
    {
        XModem = 0, ModBus = 1, MBus = 2, USP1 = 3, Simple = 4
    }

    /// <summary>
    /// Типы приборов.
    /// </summary>
    public enum PriborType
    {
        /// <summary>
        /// Only Karat307 has a value; the rest count up from it, from Karat = 1 to SET4TM = 11, so
        /// inserting a member renumbers all that follow.
        /// </summary>
        Karat307 = 0, Karat, Karat2001, KaratM, Elf, Karat_Kompact, Karat_Kompact201, KM, Karat520, No, RadioCounter, SET4TM
    }

    /// <summary>
    /// Структура калибровки.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    internal unsafe struct TCalibr
    {
        /// <summary>
        /// Pack = 1 places fields back to back in declared order, so changing a field's type or
        /// position moves every later offset.
        /// </summary>
        private char Version;
        private fixed char SerialNum[8];
        private Single RCalibr;
        private Single UCalibr;
        private fixed float ICalibr[6]; //Коэффициенты канала тока
        private UInt16 RTCcal;
        private char HardVersion;
        private char CrossVersion;
        private fixed char DataEdit[4];
        private char NumOfVchannel;
        private char NumOfRchannel;
        private char NumOfIchannel;
        private UInt16 CRC16;
    };
    #endregion

    #region Перечисление типов запрашиваемой информации.
/// <summary>
/// Тип запрашиваемой информации.
/// </summary>
    public enum Type_Requery
    {
        Current = 0,
        Arhive = 1
    }
    #endregion //enumTypeRequery

    public delegate void SetStatusCallback(String sStatus);
    public delegate void SetProgressCallback(int nPos);
    public delegate void SaveReadData(PriborData pPrbData);
}
