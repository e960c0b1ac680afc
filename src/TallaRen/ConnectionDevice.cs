/*
 * Base for device connections: it holds the connection parameters, log, status callback and flags,
 * and offers virtual transport methods that derived devices override. CheckEcho is the one
 * concrete exchange here, built only on WriteString, WaitByte and ReadByte, so it runs over
 * whatever transport a subclass supplies.
 */
using System.Threading;
using System.Windows.Forms;


namespace WelviDex.TallaRen
{
	public class ConnectionDevice
	{
        /// <summary>
        /// One lock object shared by every ConnectionDevice instance, created once in the static
        /// constructor.
        /// </summary>
        public static object LockModList;

		public ClassLog CLog;
		public ConnParam cConnParam;
		public int bEcho;
		public int bCheckEcho;
		public bool DisconnectOperation;
		public bool Connected;
        public PriborQuery cQuery;
        

		//Callbacks - методы для обратного вызова, для отображения текущей информации
        public SetStatusCallback dfSetStatus;	//Отображение текущего статуса

		//Вспомогательные методы, вызывающие CallBack-интерфейс
		protected void fSetStatus(string sMess)
		{
			if(dfSetStatus != null)
				dfSetStatus(sMess);
		}

        static ConnectionDevice()
        {
            LockModList = new object();
        }

		public int bProc = 1;
		public ConnectionDevice()
		{
		}

		/// <summary>
		/// The transport methods here do nothing and report 0; a usable device must override them.
		/// </summary>
		public virtual int OpenDevice()
		{
			return 0;
		}

		public virtual int CloseDevice()
		{
			return 0;
		}

		public virtual void Destroy()
		{
		}

		public virtual int SetConnection(ConnParam cParam)
		{
			return 0;
		}

		public virtual void DisConnect()
		{
		}

		public virtual void WriteString(params byte[] pBuff)
		{
		}

		public virtual int WriteString(byte[] pBuff, int nCount)
		{
			return 0;
		}
		
		public virtual byte ReadByte()
		{
			return 0;
		}
		
		public virtual void PurgeIn()
		{
		}
		
		public virtual int InQueueCount()
		{
			return 0;
		}
		
		public virtual int WaitByte(int nCount)
		{
			return 0;
		}


		//Узнать - включено ли эхо передачи в приборе
		//(Требуется для типов связи (ИК, кабель) с переключениями прием/передача 
		public void CheckEcho()
		{
			// The echo test runs once per object: bCheckEcho is set to 1 afterwards, even when an
			// exception ended the test.
			if(bCheckEcho==0)
			{
				bEcho = 0;
				byte[] buffReq = {1,2,3,4,5,4,3,2,1};
				byte lastByte = 0;
				System.Threading.Thread.Sleep(100);
				this.WriteString(buffReq,buffReq.Length);
				int j=0;
				int nTry=0;
				try
				{
					do{
						if(this.WaitByte(11)==1)
						{
							lastByte = this.ReadByte();
							j=j+1;
						}
						nTry = nTry + 1;
					} while ((!(j == buffReq.Length) && (nTry < 4)));
					// With at most four tries j can reach 4 but never the nine request bytes; four
					// received bytes, or a last byte of 0x04, count as echo.
					if(j == 4) bEcho = 1;
					else if((lastByte==0x04)) bEcho = 1;
					else bEcho = 0;
				}
				catch{ bEcho=0;}
	
				this.bCheckEcho=1;
			}
		}

        public virtual void SetParam(int ParamCode, int ParamValue)
        { }

        public virtual void ProcError()
        { }
	}
}
