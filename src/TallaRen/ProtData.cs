/*
 * Holds one request/response exchange: a 256-byte request buffer filled from the front, a
 * 65535-byte response buffer, their byte counts and fields that steer the transport, plus static
 * helpers that split and assemble integers and convert byte strings. Callers fill Request with
 * AddReq, hand the object to a protocol, and read Response at fixed offsets; Init resets both
 * buffers for the next exchange.
 */
using System;
using System.Text;

namespace WelviDex.TallaRen
{
	public class ProtData
	{
		public byte[] Request;//отсылаемые данные
		public byte[] Response;//ответ
		public int CountReq;//количество отосланных байт
		public int CountResp;
		public int RFunc;
		public int ReqType;
		public int TMLength;//Число принятых байт в транзакции
        public PriborQuery pQuery;//Объект для мастер-зависимого прибора

		public ProtData(int pRFunc)
		{
			Init();
			RFunc = pRFunc;
		}
		
		public void Init()
		{
			// Init replaces the buffers and counts only; RFunc, ReqType, TMLength and pQuery keep
			// their values across exchanges.
			Request = new byte[256];
			Response = new byte[65535];
			CountReq = 0;
			CountResp = 0;
		}

		public void InitResp()
		{
			Response = new byte[65535];
			CountResp = 0;
		}

		public void AddReq(params byte[] pmByte)
		{
			foreach (byte bt in pmByte)
			{
				// Writing past 256 request bytes throws IndexOutOfRangeException.
				Request[CountReq]=bt;CountReq++;
			}
		}

		public void AddReq(byte[] pmByte,int pIndex, int pLen)
		{
            for (int i = pIndex; i < pIndex + pLen; i++)
			{
				Request[CountReq]=pmByte[i];
				CountReq++;
			}
		}

        /// <summary>
        /// Вставляет в запрос с заданной позиции
        /// </summary>
        /// <param name="pIndex">Позиция встабвки</param>
        /// <param name="pmByte">Массив байт</param>
        public void InsertReq(int pIndex, params byte[] pmByte)
        {
            int setIndex = pIndex;
            // Moves the tail from the end backwards so no byte is overwritten: with CountReq 5 and
            // two bytes inserted at index 1, bytes 1..4 shift to 3..6.
            for (int i = CountReq - 1; i >= pIndex; i--)
            {
                Request[i + pmByte.Length] = Request[i];
            }
            foreach (byte bt in pmByte)
            {
                Request[setIndex] = bt; setIndex++;
                CountReq++;
            }
        }

        public ProtData Clone()
        {
            // The copy takes RFunc through the constructor but not ReqType, TMLength or pQuery.
            ProtData pdOt = new ProtData(this.RFunc);
            pdOt.Request = (byte[])this.Request.Clone();
            pdOt.Response=(byte[])this.Response.Clone();
            pdOt.CountReq = this.CountReq;
            pdOt.CountResp = this.CountResp;
            return pdOt;
        }

		public void AddRes(params byte[] pmByte)
		{
			foreach (byte bt in pmByte)
			{
				Response[CountResp]=bt; CountResp++;
			}
		}
		
		//Старший
		public static byte Hi(uint pVar)
		{
			byte[] lpVar;
			// Hi and Lo read bytes 1 and 0 of BitConverter's layout, so on a little-endian host
			// 0x0102 gives Hi 0x01 and Lo 0x02.
			lpVar = BitConverter.GetBytes(pVar);
			return lpVar[1];
		}

		//Младший
		public static byte Lo(uint pVar)
		{
			byte[] lpVar;
			lpVar = BitConverter.GetBytes(pVar);
			return lpVar[0];
		}

		//Преобразование массива байт в строку
		public static string BytesToString(byte[] pBuff, int pIndex, int pCount )
		{
			string sRet="";
			byte[] buff2=new byte[20];
			int j=0;
			for(int i=pIndex;i<pIndex+pCount;i++)
			{
				// Zero bytes are skipped anywhere in the range; more than 20 kept bytes overflow
				// buff2.
				if(pBuff[i]!=0) {buff2[j]=pBuff[i];j++;}
			}
			sRet=System.Text.Encoding.GetEncoding("windows-1251").GetString(buff2,0,j);
			return sRet;
		}

        public static byte[] StringToBytes(string pMess)
        {
            byte[] buff = new byte[pMess.Length];
            for (int i = 0; i < pMess.Length; i++)
            {
                // Keeps only the low eight bits of each char.
                buff[i] = (byte)pMess[i];
            }
            return buff;
        }

        public int GetMBArhEnd()
		{
			if(this.Response[5]==0xFF)
				return 1;
			return 0;
		}

		public static uint BytesToLong(byte[] pReq, int CurPos)
		{
			byte[] lpLong = new byte[4];
			// Word-swapped order: bytes 34 12 78 56 at CurPos give 0x12345678 on a little-endian
			// host.
			lpLong[3] =   pReq[CurPos+1];
			lpLong[2] =   pReq[CurPos];
			lpLong[1] =   pReq[CurPos+3];
			lpLong[0] =   pReq[CurPos+2];
			return System.BitConverter.ToUInt32(lpLong,0);
		}

		public static uint BytesToLongUSP(byte[] pReq, int CurPos)
		{
			byte[] lpLong = new byte[4];
			// Plain big-endian: bytes 12 34 56 78 give 0x12345678 on a little-endian host.
			lpLong[3] =   pReq[CurPos];
			lpLong[2] =   pReq[CurPos+1];
			lpLong[1] =   pReq[CurPos+2];
			lpLong[0] =   pReq[CurPos+3];
			return System.BitConverter.ToUInt32(lpLong,0);
		}
	}
}
