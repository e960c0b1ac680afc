/*
 * Accepts TCP connections on one port, reads a ten-byte number from each, and stores the
 * connection in a table keyed by that number for later lookup or removal. The constructor starts
 * listening at once, and each accepted connection is handled in a callback. A shared lock guards
 * table updates, lookups and the byte read. Status goes out through two optional delegates. CLog
 * is called without a null check, so it must be assigned before connections arrive or lookups are
 * made.
 */
using System;
using System.Collections;
using System.Net.Sockets;

namespace WelviDex.TallaRen
{
	/// <summary>
	/// Класс работы с TCP подключениями, обеспечивает ожидание.
	/// </summary>
	public class ClassTCPServer
	{
		public delegate void delegateSetStatusAddPribor(string sMes);
		public delegate void delegateSetStatusLabel(int iStatusCode);

		private object LockObj;					// Запирающий объект для потоков.

		private TcpListener lst;				// Слушатель порта.
		private int NumPort;					// Порт прослушки.

		/// <summary>
		/// Maps the number string built in ReceiveCallback to its TMyClient; a newer connection
		/// with the same number replaces the older entry.
		/// </summary>
		private Hashtable ClientList;			// Список подключения с определенным номером телефона.

		/// <summary>
		/// Set to 1 once an accepted connection yields a client.
		/// </summary>
		public int ExCon;						// Шлюз подключения.
		public ClassLog CLog;					// Класс лога.

		public delegateSetStatusAddPribor funcSetStatusAddPribor;	// Функция сообщения о приборе.
		public delegateSetStatusLabel funcSetStatusLabel;			// Функция установки статуса подключения.

		/// <summary>
		/// Сообщение о приборе.
		/// </summary>
		/// <param name="sMes"></param>
		public void setStatusAddPribor(string sMes)
		{
			if (funcSetStatusAddPribor != null)
				funcSetStatusAddPribor(sMes);
		}

		/// <summary>
		/// Изменение статуса подключения.
		/// </summary>
		/// <param name="iStatusCode"></param>
		public void SetStatusLabel(int iStatusCode)
		{
			if (funcSetStatusLabel != null)
				funcSetStatusLabel(iStatusCode);
		}
				
		public ClassTCPServer(int pNumPort)
		{
			NumPort = pNumPort;
			
			ClientList = new Hashtable();

			LockObj = new Object();			
			// Listening starts inside the constructor, so a port that cannot be bound makes
			// construction throw.
			Execute();			
		}

        /// <summary>
        /// Поиск подключения в списке.
        /// </summary>
        /// <param name="pMyClient"></param>
        /// <returns></returns>
        public int GetClient(ref TMyClient pMyClient)
        {
            TMyClient pMyClientFind = null;

            string sNum = pMyClient.NumTel;
            // Keeps only the last ten characters so longer numbers match the table keys, e.g.
            // "12345678901" becomes "2345678901"; shorter numbers are looked up as given.
            if (sNum.Length > 10) sNum = sNum.Substring(sNum.Length - 10, 10);

            CLog.WriteLogTCP("Запрос клиента по номеру " + sNum);
            lock (LockObj)
            {
                pMyClientFind = (TMyClient)ClientList[sNum];

                if (pMyClientFind != null)
                {
                    // Copies the stored connection's fields into the caller's object instead of
                    // replacing the reference; a return of 1 means found, 0 means not found.
                    pMyClient.cClient = pMyClientFind.cClient;
                    pMyClient.ID = pMyClientFind.ID;
                    pMyClient.DTConn = pMyClientFind.DTConn;

                    return 1;
                }

                SetStatusLabel((int)KConst.stReq.gprsConnectedNumberNotEqual);

                return 0;
            }
        }
		
		/// <summary>
		/// Удаляем из списка.
		/// </summary>
		/// <param name="pMyClient"></param>
		public void DelClient(TMyClient pMyClient)
		{
			string sNum = pMyClient.NumTel;
			if (sNum.Length > 10) sNum = sNum.Substring(sNum.Length - 10, 10);

			CLog.WriteLogTCP("Удаляем клиента по номеру " + sNum);
			lock (LockObj)
				ClientList.Remove(sNum);
		}

		/// <summary>
		/// Очищаем список.
		/// </summary>
		/// <returns></returns>
		public int ClearClient()
		{	
			lock (LockObj)
			{
				ClientList.Clear();
				return 0;
			}
		}

		/// <summary>
		/// Получение списка.
		/// </summary>
		/// <returns></returns>
		public Object[] GetList() 
		{
			// Returns a new array of the stored TMyClient values, in no particular order.
			Object[] MyClients = new Object[ClientList.Count];
			ClientList.Values.CopyTo(MyClients, 0);
			
			return MyClients;
		}

		/// <summary>
		/// Выполняем.
		/// </summary>
		public void Execute() 
		{
			lst = new TcpListener(NumPort);
			lst.Start();
			lst.BeginAcceptTcpClient(new AsyncCallback(ReceiveCallback), null);
		}

		/// <summary>
		/// Коллбэк обратного вызова.
		/// </summary>
		/// <param name="pAsynRes"></param>
		public void ReceiveCallback(IAsyncResult pAsynRes) 
		{			
			setStatusAddPribor("Получено соединение");
			SetStatusLabel((int)KConst.stReq.gprsConnected);
			CLog.WriteLogTCP("Получено соединение");

			CUtils.PutMess("Получено TCP соединение");

			// Each accept has its own client and stream: the next accept is armed before this one
			// is read.
			TcpClient MyClient = null;
			try 
			{
				try 
				{
					MyClient = lst.EndAcceptTcpClient(pAsynRes);
				} 
				catch (Exception e) 
				{
					CLog.WriteLogTCP("Была ошибка при получении соединения (code 1): " + e.Message);
				} 
				finally 
				{
					// Because the next accept is armed in finally, listening continues even when
					// this accept failed; MyClient then stays null and GetStream throws into the
					// outer catch.
					lst.BeginAcceptTcpClient(new AsyncCallback(ReceiveCallback), null);
				}

				NetworkStream NStream = MyClient.GetStream();
				if (NStream == null) 
				{
					CLog.WriteLogTCP("Ошибка получения потока");					
					return;			
				}
			
				CLog.WriteLogTCP("Читаем номер (12 байт)");				
				
				Byte[] tmpNums = null;
				// The lock serializes reads across connections; one read can hold it for about ten
				// seconds while waiting for bytes.
				lock (LockObj)
				{					
					tmpNums = GetInStream(NStream);
				}

				TMyClient pMyClient = new TMyClient();
				pMyClient.cClient = MyClient;
				pMyClient.DTConn = DateTime.Now;

				if (pMyClient.cClient == null) 
				{
					CLog.WriteLogTCP("Ошибка получения потока");
                    setStatusAddPribor("Ошибка получения потока");
					return;
				}
				
				ExCon = 1;

				// Each byte is appended as its decimal text, e.g. bytes 9, 1, 6 give "916"; a byte
				// above 9 adds more than one character, so the key can be longer than ten.
				for (int iDigit = 0; iDigit < 10; iDigit++) 
				{
					pMyClient.NumTel += tmpNums[iDigit].ToString();
				}
				CUtils.PutMess("Получили номер телефона входящего соединения: " + pMyClient.NumTel);

				CLog.WriteLogTCP("Номер: " + pMyClient.NumTel);
				setStatusAddPribor("Получили номер: " + pMyClient.NumTel);

				lock (LockObj)
				{
					try 
					{
						// A repeated number drops the old entry first, since Hashtable.Add throws
						// on a duplicate key.
						if (ClientList[pMyClient.NumTel] != null) 
						{
							ClientList.Remove(pMyClient.NumTel);
						}

						ClientList.Add(pMyClient.NumTel, pMyClient);
					}
					catch (Exception e)
					{
						String sNum = (pMyClient.NumTel == null)?"нет номера":pMyClient.NumTel;
						CLog.WriteLogTCP("Ошибка при записи клиента в список (" + sNum + "): " + e.Message);
						setStatusAddPribor("Ошибка при записи клиента в список (" + sNum + "): " + e.Message);
						return;
					}
				}

				CLog.WriteLogTCP("Записали клиента в список");
				setStatusAddPribor("Записали клиента " + pMyClient.NumTel + " в список");				
			} 
			catch (Exception e) 
			{
				CLog.WriteLogTCP("Была ошибка при получении соединения: " + e.Message);
				setStatusAddPribor("Была ошибка при получении соединения: " + e.Message);
			}
		}

		/// <summary>
		/// Polls DataAvailable every 50 ms and stores one byte per poll until ten bytes arrive or
		/// 200 polls (about ten seconds) pass; slots that are never filled stay zero. A second loop
		/// then spends five more polls (about 250 ms) reading and logging any trailing bytes.
		/// </summary>
		private Byte[] GetInStream(NetworkStream NStream) 
		{
			Byte[] tmpNC = new Byte[10];
			Byte bData;
			int iCount = 0;
			int iCountR = 0;

			bool bDataAvailable;
			Boolean bCountR;
			do
			{
				bDataAvailable = NStream.DataAvailable;
				if (bDataAvailable) 
				{
					bData = (Byte)NStream.ReadByte();
					tmpNC[iCountR] = bData;
					iCountR ++;					
				}
				iCount++;
				System.Threading.Thread.Sleep(50);

				// For example, if no byte ever arrives, the loop ends after 200 polls with iCountR
				// still at 0.
				bCountR = ((iCountR < 10) && (iCount < 200));
			}
			while (bCountR);

			iCount = 0;
			do
			{
				bDataAvailable = NStream.DataAvailable;
				if (bDataAvailable) 
				{
					bData = (Byte)NStream.ReadByte();
					CLog.WriteLogTCP("Есть байт " + bData.ToString("X2"));					
				}
				iCount++;
				System.Threading.Thread.Sleep(50);
			}
			while (iCount < 5);

			return tmpNC;
		}
	}
}
