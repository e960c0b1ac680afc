// QueueBuffer: a first-in first-out buffer of received bytes.
using System.Collections.Generic;


namespace WelviDex.TallaRen
{
	public class QueueBuffer
	{
		Queue<byte> qData = new Queue<byte>();

		// Количество байт в буфере
		public int count
		{
			get { return qData.Count; }
		}

		// Извлечь первый байт; буфер не должен быть пуст
		public byte GetNext()
		{
			return qData.Dequeue();
		}

		public void Add(byte bData)
		{
			qData.Enqueue(bData);
		}

		// Очистка буфера
		public void reset()
		{
			qData.Clear();
		}
	}
}
