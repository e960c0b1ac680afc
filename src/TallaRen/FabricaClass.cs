/*
 * Builds the objects needed to talk to a metering device from three enum choices: a protocol
 * object, a connection object and the device object itself. The first CreatePribor overload
 * creates all three, links the protocol to the connection through CDevice, and then attaches both
 * the protocol and the connection to the device. The second overload does the same with a
 * connection built elsewhere, and CreateConnection builds only the connection. For GPRS
 * connections, the first request lazily starts a single shared ClassTCPServer on the port held by
 * cProjectLib, so cProjectLib must be assigned before any GPRS connection is requested.
 */
using System.Collections;



namespace WelviDex.TallaRen
{
	//--------------------------------------------------------------------------------
    //  Класс FabricaClass. 
    //  Фабрика для выпуска приборов по типу
	//--------------------------------------------------------------------------------
    public class FabricaClass
    {
        /// <summary>
        /// Shared TCP server for every GPRS connection; it stays null until the first GPRS request
        /// from CreatePribor or CreateConnection, which creates it once under LockObj.
        /// </summary>
        public static ClassTCPServer CGTCPServer;
        /// <summary>
        /// Source of the TCP port number and of the log given to the server; it is read only when
        /// the server is first created.
        /// </summary>
        public static ProjectLib cProjectLib;
        // Таблица ресурсов модемов по номерам
        public static Hashtable MModemRes = new Hashtable();
        // Объект для блокировки операций
        static object LockObj = new object();
        //------------------
    	// Создание прибора
		//------------------
        public static PriborClass CreatePribor(PriborType cPrbType, ProtocolType cProtType, ConnType cConnType)
        {
            PriborClass PrbUTE = null;
            Protocols Prot = null;
            ConnectionDevice CDev = null;

            // These checks are independent ifs over one enum value, so at most one matches;
            // cProtType must be one of these five for Prot to be set before it is used below.
            if (cProtType == ProtocolType.ModBus)
                Prot = new ModBusProtocol();
            if (cProtType == ProtocolType.XModem)
                Prot = new XModemProtocol();
            if (cProtType == ProtocolType.MBus)
                Prot = new MBusProtocol();
            if (cProtType == ProtocolType.USP1)
                Prot = new USPProtocol();
            if (cProtType == ProtocolType.Simple)
                Prot = new SimpleProtocol();

            if (cConnType == ConnType.ComPort)
            {
                CDev = new ComPort();
            }

            if (cConnType == ConnType.TCPConn)
            {
                CDev = new TCPDevice();
            }

            if (cConnType == ConnType.Modem)
            {
                CDev = new Modem_Device();
            }

            // GPRS connections are served by one listening TCP server; the server is created here
            // only if no earlier request has done it.
            if (cConnType == ConnType.GPRSConn)
            {
                lock (LockObj)
                {
                    if (CGTCPServer == null)
                    {
                        // запускаем сервер
                        cProjectLib.CProject.CLog.WriteLogTCP("Запуск сервера " + cProjectLib.nTCPPort.ToString());
                        CGTCPServer = new ClassTCPServer(cProjectLib.nTCPPort);
                        CGTCPServer.CLog = cProjectLib.CProject.CLog;
                    }

                }
                CDev = new GPRSDevice();
            }

            if (cConnType == ConnType.RadioConn)
                CDev = new Radio_Device();

            if (cConnType == ConnType.RadioConn485)
                CDev = new Radio485_Device();

            // cConnType must be one of the six types handled above for CDev to be non-null at this
            // point.
            Prot.CDevice = CDev;
            
            // For some device families the protocol picks the class, e.g. Karat with ModBus gives
            // PriborKarat_ModBus and with any other protocol PriborKarat; Karat307, the Kompact
            // models, KM and SET4TM ignore the protocol.
            if (cPrbType == PriborType.Karat307)
                PrbUTE = new PriborKarat307();
            if (cPrbType == PriborType.Elf)
            {
                // Elf with ModBus and Elf with an unlisted protocol both give PriborElf; only USP1
                // selects PriborElf_USP1.
                if (cProtType == ProtocolType.ModBus)
                    PrbUTE = new PriborElf();
                else
                    if (cProtType == ProtocolType.USP1)
                        PrbUTE = new PriborElf_USP1();
                    else 
                        PrbUTE = new PriborElf();
            }
            
            if (cPrbType == PriborType.Karat)
            {
                if (cProtType == ProtocolType.ModBus)
                    PrbUTE = new PriborKarat_ModBus();
                else 
                    PrbUTE = new PriborKarat();
            }
            if (cPrbType == PriborType.Karat2001)
            {
                if (cProtType == ProtocolType.ModBus)
                    PrbUTE = new PriborKarat2001_ModBus();
                else
                    PrbUTE = new PriborKarat2001();
            }
            if (cPrbType == PriborType.KaratM)
            {
                if (cProtType == ProtocolType.ModBus)
                    PrbUTE = new PriborKaratM_ModBus();
                else
                    PrbUTE = new PriborKaratM();

            }
            // Karat520 always gets the same class, whatever protocol is passed.
            if (cPrbType == PriborType.Karat520)
            {
                // как ModBus мы всегда работали через ComModBus
                PrbUTE = new PriborKarat520();

            }
            if (cPrbType == PriborType.Karat_Kompact)
                PrbUTE = new PriborKaratCompact();
            if (cPrbType == PriborType.Karat_Kompact201)
                PrbUTE = new PriborKaratCompact201();
            if (cPrbType == PriborType.KM)
                PrbUTE = new PriborKM();
            // Only ModBus selects PriborRCounterMB; Simple and every other protocol give
            // PriborRCounter.
            if (cPrbType == PriborType.RadioCounter)
            {
                if (cProtType == ProtocolType.Simple )
                    PrbUTE = new PriborRCounter();
                else
                    if (cProtType == ProtocolType.ModBus)
                        PrbUTE = new PriborRCounterMB();
                    else
                        PrbUTE = new PriborRCounter();
            }
            if (cPrbType == PriborType.SET4TM)
            {
                PrbUTE = new PriborSET4TM();
            }

            // cPrbType must be one of the listed families, because PrbUTE is used here without a
            // null check.
            PrbUTE.cProtocol = Prot;
            PrbUTE.Device = CDev;

            return PrbUTE;
        }

        //----------------------
        // Создание прибора
        // pConnDev - готовое соединение
        //----------------------
        public static PriborClass CreatePribor(PriborType cPrbType, ProtocolType cProtType, ConnectionDevice pConnDev)
        {
            PriborClass PrbUTE = null;
            Protocols Prot = null;

            if (cProtType == ProtocolType.ModBus)
                Prot = new ModBusProtocol();
            if (cProtType == ProtocolType.XModem)
                Prot = new XModemProtocol();
            if (cProtType == ProtocolType.MBus)
                Prot = new MBusProtocol();
            if (cProtType == ProtocolType.USP1)
                Prot = new USPProtocol();
            if (cProtType == ProtocolType.Simple)
                Prot = new SimpleProtocol();
            
            // pConnDev is attached unchanged to both the protocol and the device, so any state it
            // holds is shared by both.
            Prot.CDevice = pConnDev;

            if (cPrbType == PriborType.Karat307)
                PrbUTE = new PriborKarat307();
            if (cPrbType == PriborType.Elf)
            {
                if (cProtType == ProtocolType.ModBus)
                    PrbUTE = new PriborElf();
                else
                    if (cProtType == ProtocolType.USP1)
                        PrbUTE = new PriborElf_USP1();
                    else 
                        PrbUTE = new PriborElf();
            }

            // Same choice as the block form in the first overload; the cast gives the conditional
            // expression a common type.
            if (cPrbType == PriborType.Karat)
                PrbUTE = cProtType == ProtocolType.ModBus ? (PriborClass)new PriborKarat_ModBus() : new PriborKarat();
            if (cPrbType == PriborType.Karat2001)
                PrbUTE = cProtType == ProtocolType.ModBus ? (PriborClass)new PriborKarat2001_ModBus() : new PriborKarat2001();
            if (cPrbType == PriborType.KaratM)
            {
                if (cProtType == ProtocolType.ModBus)
                    PrbUTE = new PriborKaratM_ModBus();
                else
                    PrbUTE = new PriborKaratM();

            }
            if (cPrbType == PriborType.Karat_Kompact)
                PrbUTE = new PriborKaratCompact();
            if (cPrbType == PriborType.Karat_Kompact201)
                PrbUTE = new PriborKaratCompact201();
            if (cPrbType == PriborType.KM)
                PrbUTE = new PriborKM();
            // As in the first overload, Karat520 ignores the protocol.
            if (cPrbType == PriborType.Karat520)
                PrbUTE = new PriborKarat520();
            if (cPrbType == PriborType.RadioCounter)
            {
                if (cProtType == ProtocolType.Simple )
                    PrbUTE = new PriborRCounter();
                else
                    if (cProtType == ProtocolType.ModBus)
                        PrbUTE = new PriborRCounterMB();
                    else
                        PrbUTE = new PriborRCounter();
            }
            if (cPrbType == PriborType.SET4TM)
            {
                PrbUTE = new PriborSET4TM();
            }

            PrbUTE.cProtocol = Prot;
            PrbUTE.Device = pConnDev;

            return PrbUTE;
        }
        //-------------------------
        // Создание соединения
        //-------------------------
        public static ConnectionDevice CreateConnection(ConnType cConnType)
        {
            ConnectionDevice CDev = null;

            if (cConnType == ConnType.ComPort)
            {
                CDev = new ComPort();
            }
            if (cConnType == ConnType.TCPConn)
            {
                CDev = new TCPDevice();
            }
            if (cConnType == ConnType.Modem)
            {
                CDev = new Modem_Device();
            }
            if (cConnType == ConnType.GPRSConn)
            {
                lock (LockObj)
                {
                    if (CGTCPServer == null)
                    {
                        // запускаем сервер
                        cProjectLib.CProject.CLog.WriteLogTCP("Запуск сервера " + cProjectLib.nTCPPort.ToString());
                        CGTCPServer = new ClassTCPServer(cProjectLib.nTCPPort);
                        CGTCPServer.CLog = cProjectLib.CProject.CLog;
                    }
                }
                CDev = new GPRSDevice();
            }
            if (cConnType == ConnType.RadioConn)
            {
                CDev = new Radio_Device();
            }
            if (cConnType == ConnType.RadioConn485)
            {
                CDev = new Radio485_Device();
            }

            return CDev;
        }
        //-------------------------------------
        // Получить значение типа по строке
        //-------------------------------------
        public static PriborType GetPrbType(string sType)
        {
            switch (sType)
            {
                case "Эльф":
                    return PriborType.Elf;
            }
            return PriborType.No;
        }
    }
}
