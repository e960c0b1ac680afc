namespace WelviDex.TallaRen
{
	/// <summary>
	/// Структура с параметрами соединения с прибором
	/// </summary>
	public class ConnParam
	{
		/// <summary>
		/// The device type mostly decides the protocol and which archive handler is used.
		/// </summary>
		public PriborType PrbType; //Тип прибора - в основном определяет протокол общения/обработчик архива
        public int PriborAddr;     //Адрес прибора в базе АСКУЭ - в основном для протокола конфигурации прибора
		public ConnType tConn;     //Канал связи		  
		public ProtocolType ProtType; 	//Тип протокола - в основном путем модема
		public string ComPort;     //Последовательный порт (может быть по impuls или иному каналу)
		public int BaudRate;       //Скорость 
		public int GPRSType;       //Тип соединения - моем-сервер или моем-клиент
		public int GPRSWait;       //Таймаут ответа от моема
		public int RadioSleep;		//Время бездействия канала до закрытия
		public uint RadioID;		//ID условное канала связи
		public uint RemoteAddr;		//Адрес прибора в сети
		public uint LocalAddr;		//Адрес сервера АСКУЭ в сети(локальный)
		public string TelNum;      //Номер телефона (GPRS,Impuls)
		public string ModemInit;   //Строка инициализации GSM модема
		public string IPAddr;      //IP адрес GPRS модема
		public string IPPort;      //IP порт для связи GPRS

		/// <summary>
		/// Builds a key for log grouping. All radio links share one key, and GPRS keys have a
		/// prefix so they stay separate from direct links that use the same port.
		/// </summary>
		public string sConnPrivate()
		{
			if(tConn == ConnType.GPRSConn)
				return("GPRS_"+this.ComPort + this.TelNum + this.IPAddr+this.IPPort);
			else  if(tConn == ConnType.RadioConn)
				return("RADIO");
			else
				return this.ComPort + this.TelNum + this.IPAddr+this.IPPort;
		}

		/// <summary>
		/// Key used to find conflicting connections: TCP links are keyed by IP address, and all
		/// other link types by COM port.
		/// </summary>
		public string sConnConfl()
		{
			if(tConn == ConnType.GPRSConn)
				return this.ComPort;
			else if(tConn == ConnType.TCPConn)
				return IPAddr;
			else
				return this.ComPort; 
		}


		public int bProc = 1;
		public ConnParam()
		{
		}
	}
}
