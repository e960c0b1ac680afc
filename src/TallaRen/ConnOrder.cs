using System.IO.Ports;
using System.Threading;

namespace WelviDex.TallaRen
{
	// очередь запросов конкретного канала связи
	class ConnOrder
	{
		private ConnParam cConnection = null;
        private Thread WorkThread = null; // рабочий поток
        private int Busy = 0;

		public ConnOrder()
		{
		}
	}
}
