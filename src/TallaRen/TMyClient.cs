using System;
using System.Net.Sockets;


namespace WelviDex.TallaRen
{
    /// <summary>
    /// Описатель одного клиент на сервере
    /// </summary>
    public class TMyClient
    {
        public TcpClient cClient;   // Объект канала связи с клиентом
        public string NumTel;       // Номер телефона абонента
		/// <summary>
		/// Filled by the connecting code; the constructor sets only NumTel, so it starts at 0.
		/// </summary>
		public int ID;				// Уникальный номер подключения на ГВС
		public int TypeMKM;			// Тип МКМ подключения
		public DateTime DTConn;		// Время подключения
		/// <summary>
		/// Конструктор
		/// </summary>
		public TMyClient()
		{
			NumTel = "";
		}
    }
}
