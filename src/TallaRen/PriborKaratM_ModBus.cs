/*
 * Reads the same device when its requests are carried over a Modbus-style channel. Tree, archive,
 * current, serial and timer requests start with a function byte instead of the four-byte native
 * header and are sent through ExecMBXModem. Reply offsets shift to match: the tree count is at
 * byte 2, the archive count at byte 7 and the current count at byte 8. The inherited RedrawArray
 * and RedrawArrayDA still do the value decoding. The timer reads that the base class leaves as
 * stubs are implemented here, each opening the device, retrying up to three times and closing it
 * after each attempt.
 */
using System;
using System.Threading;

namespace WelviDex.TallaRen
{
	// прибор по каналу КАРАТ-М
	class PriborKaratM_ModBus : PriborKaratM
	{
		/// <summary>
		/// Builds the tree request as 0x48 and cPart, followed by Level path bytes from index 3 of
		/// the GetXModemH buffer, padded with zero bytes from DataArr to three path bytes; for
		/// Level 2 that is two path bytes and one zero. cPart is the first buffer byte minus 2.
		/// </summary>
		protected override bool GetTree (WelviDex.TreeLogic.TreeData pData, ref RListData RListD)
		{
			int i;
			int Ind = 0;
			int Res = 0;
			
			ProtData pProtRes = new ProtData(3);

			byte[] Req1 = new byte[pData.Level + 3];
            byte[] DataArr = new byte[10];
            int nPos = 0;

            pData.GetXModemH(ref Req1, ref nPos);
            byte cPart = (byte)((Req1[0]) - 2);

            // несколько раз пытаемся получить ответ 
			do
			{
				// Init runs before each attempt so that every retry builds the request from the
				// start.
				pProtRes.Init(); // иницализировать структуру ответ
                pProtRes.AddReq(new byte[] { 0x48, cPart }); // заголовок запроса

                pProtRes.AddReq(Req1, 3, pData.Level);
                pProtRes.AddReq(DataArr, 0, 3 - pData.Level);

                Device.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(), "Запрос дерева для " + pData.Name);

                    Res = ExecMBXModem(pProtRes);
				
				Ind++;
				if (pProtRes.Response[1] != 0x0c)
				{
					if (Ind > 2)
					{
						throw new Exception("Ошибка списка ветвей в параметрах прибора");
					}
				}

				if (Res < 0)
				{
					if (Ind > 2)
					{
						throw new Exception("Ошибка протокола");
					}
					else
					{
						Thread.Sleep(3000);
					}
				
				}

                // The loop also retries when ExecMBXModem returned a non-zero result, even if byte
                // 1 equals 0x0c.
                if ((pProtRes.Response[1] != 0x0c) || Res != 0)
                {
                    continue;
                }
                else
                {
                    break;
                }

            } while (Ind <= 2); 

			// Here the child count is at byte 2 and the pairs at bytes 3 + 2i and 4 + 2i, three
			// bytes earlier than in the native reply.
			RListD.DataCount = pProtRes.Response[2];
			RListD.DataArr = new byte[RListD.DataCount];
			RListD.DataArr2 = new byte[RListD.DataCount];
		
			for (i = 0; i < RListD.DataCount; i++)
			{
				RListD.DataArr[i] = pProtRes.Response[3 + i * 2]; 
				RListD.DataArr2[i] = pProtRes.Response[4 + i * 2];
			}

			return true;
		}
		
		// чтение архивных параметров
		public override int ReadArchParam (PriborQuery pQuery)
		{
			ProtData pReq = new ProtData(3);
			int Ind = 0;
			int Func_Result = 0;
			byte[] DataArr = new byte[10];
			int len;
			int nPos = 0;
			pQuery.CurData.GetXModemH_KaratM(ref DataArr, ref nPos);

			// запрос по прибору без модема
            pReq.AddReq(new byte[] { 0x42, 0x02 }); // Запрос расчет архива

			len = pQuery.CurData.GetLevel();
			pReq.AddReq(DataArr, 3, len);

            pReq.AddReq(new byte[] { 0xff, 0xff, 0x0, 0xff, 0x04, 0x00, 0xf0 });

            pReq.ReqType = 1;

            // Up to two attempts, each reopening the device; the result is -1 on a failed open or
            // when both transmits fail.
            do
            {
                if (Device.OpenDevice() != 0) return -1;

                // запрос по прибору
                Func_Result = ExecMBXModem(pReq);

                Ind++;

            } while ((Ind < 2) && (Func_Result != 0));

			// запрос по прибору не правильный
			if (Func_Result != 0 ) return -1;

			RedrawArray (pReq, ref pQuery, 7);
		    return 0; // правильное чтение
		}
		
		// чтения текущих значений
		public override void ReadCurrParam (PriborQuery pQuery)
		{
			ProtData pReq = new ProtData(3);
			int Ind;
			int Func_Result = 0;
			byte[] DataArr = new byte[10];
			int len;
			int nPos = 0;
			pQuery.CurData.GetXModemH_KaratM(ref DataArr, ref nPos);

			// запрос по прибору без модема
			pReq.AddReq(new byte[]{0x42, 0x02}); // Запрос расчет архива

			// Builds the same request as ReadArchParam, but ReqType is left as it is and the reply
			// goes to RedrawArrayDA.
			len = pQuery.CurData.GetLevel();
			pReq.AddReq(DataArr, 3, len);

            pReq.AddReq(new byte[] { 0xff, 0xff, 0x0, 0xff, 0x04, 0x00, 0xf0 });

                Ind = 0;
                do
                {
                    if (Device.OpenDevice() != 0) return;

                    // запрос по прибору
                    Func_Result = ExecMBXModem(pReq);

                    Ind++;
                }
                while ((Ind < 2) && (Func_Result != 0));

			if (Func_Result != 0) return;

			// In a Modbus reply the value count is at byte 8.
			RedrawArrayDA (pReq, ref pQuery, 8);
			return ;
		}
		
        /// <summary>
        /// Reads only the clock (code 9) and returns 0 for any other code. The inherited
        /// ReadCurrTimer, which GetPrbCurrent calls, still dispatches all four branch-24 codes to
        /// the overrides below.
        /// </summary>
        public int ReadCurTimer(PriborQuery pQuery)
        {
            int Res = 0;

            if (pQuery.CurData.ParamCode == 9)
            {
                Res = GetCurDateTime(pQuery);

            }

            return Res;
        }

        public override int ReadSerial(out string Serial)
        {
            ProtData ModBusData = new ProtData(3);
            int Func_Result = 0;
            int Ind = 0;
            Serial = "";

            do
            {
                // Each of up to three attempts reopens the device and closes it afterwards. The
                // serial is the 8 reply bytes from offset 8; a failed open or exchange returns -1
                // with Serial left empty.
                ModBusData.Init();    // иницализируем текущий запрос

                // проверка открытия прибора 
                if (Device.OpenDevice() != 0) return -1;

                ModBusData.AddReq(new byte[] { 0x4A, 0x03, 0x48, 0x2F, 0x29 }); // заголовок запроса

                Func_Result = ExecMBXModem(ModBusData);

                Device.CloseDevice();

                Ind++;

            } while (Func_Result != 0 && Ind <= 2);

            // ошибок не обрабатываем
            if (Func_Result != 0) return -1;

            Serial = ProtData.BytesToString(ModBusData.Response, 8, 8);

            return 0;
        }

        public override int GetCurDateTime(PriborQuery pQuery)
        {
            ProtData ModBusData = new ProtData(3);
            int Func_Result = 0;
            int Ind = 0;

            do
            {
                ModBusData.Init();    // иницализируем текущий запрос

                // проверка открытия прибора 
                if (Device.OpenDevice() != 0) return 0;

                // The last two request bytes are the parent and node codes from the tree: 0x18 is
                // branch 24 and 0x09 is the clock code 9. The other timer reads change only the
                // last byte (0x29 = 41, 0x39 = 57, 0x0F = 15). A failed open returns 0 and a
                // failed exchange returns -1.
                ModBusData.AddReq(new byte[] { 0x4A, 0x02, 0x18, 0x09 }); // заголовок запроса

                Func_Result = ExecMBXModem(ModBusData);

                Device.CloseDevice();

                Ind++;
            } while ((Func_Result != 0) && (Ind <= 2));

            // ошибок - уходим
            if (Func_Result != 0) return -1;

            int y1;
            int m1;
            int d1;
            int h1;

            // The clock bytes start at byte 8 here, the same offset as in the native reply.
            y1 = ModBusData.Response[8] + 2000;
            m1 = ModBusData.Response[9];
            d1 = ModBusData.Response[10];
            h1 = ModBusData.Response[11];

            DateTime t1 = new DateTime(y1, m1, d1, h1, 0, 0);

            var Data = pQuery.CData.AddData(pQuery.CurData, 2, pQuery.CurData.DBCode, 7);
            Data.ParamName = pQuery.CurData.Name;
            Data.CRValue.AddValue(1, 1, DateTime.Now, DateTime.Now, t1, pQuery);

            return 0;
        }

        protected override int GetVersionPO(PriborQuery pQuery)
        {
            ProtData ModBusData = new ProtData(3);
            int Func_Result = 0;
            int Ind = 0;

            do
            {
                ModBusData.Init();    // иницализируем текущий запрос

                // проверка открытия прибора 
                if (Device.OpenDevice() != 0) return 0;

                ModBusData.AddReq(new byte[] { 0x4A, 0x02, 0x18, 0x29 }); // заголовок запроса

                Func_Result = ExecMBXModem(ModBusData);

                Device.CloseDevice();

                Ind++;
            } while ((Func_Result != 0) && (Ind <= 2));

            // ошибок - уходим
            if (Func_Result != 0) return -1;

            int y1;
            int m1;
            int d1;
            int h1;

            // The reply is decoded like the clock, with bytes 8 to 11 read as year byte, month,
            // day and hour. It is stored with type 7, the VarType that GetParamNameAndAttribs
            // gives this node.
            y1 = ModBusData.Response[8] + 2000;
            m1 = ModBusData.Response[9];
            d1 = ModBusData.Response[10];
            h1 = ModBusData.Response[11];

            DateTime t1 = new DateTime(y1, m1, d1, h1, 0, 0);

            var Data = pQuery.CData.AddData(pQuery.CurData, 2, pQuery.CurData.DBCode, 7);
            Data.ParamName = pQuery.CurData.Name;
            Data.CRValue.AddValue(1, 1, DateTime.Now, DateTime.Now, t1, pQuery);

            return Func_Result;
        }

        protected override int GetDateConfig(PriborQuery pQuery)
        {
            ProtData ModBusData = new ProtData(3);
            int Func_Result = 0;
            int Ind = 0;

            do
            {
                ModBusData.Init();    // иницализируем текущий запрос

                // проверка открытия прибора 
                if (Device.OpenDevice() != 0) return 0;

                ModBusData.AddReq(new byte[] { 0x4A, 0x02, 0x18, 0x39 }); // заголовок запроса

                Func_Result = ExecMBXModem(ModBusData);

                Device.CloseDevice();

                Ind++;
            } while ((Func_Result != 0) && (Ind <= 2));

            if (Func_Result != 0) return -1;

            int y1;
            int m1;
            int d1;
            int h1;

            // Decoded the same way as the clock and the version read; Func_Result is 0 by this
            // point, so 0 is returned.
            y1 = ModBusData.Response[8] + 2000;
            m1 = ModBusData.Response[9];
            d1 = ModBusData.Response[10];
            h1 = ModBusData.Response[11];

            DateTime t1 = new DateTime(y1, m1, d1, h1, 0, 0);

            var Data = pQuery.CData.AddData(pQuery.CurData, 2, pQuery.CurData.DBCode, 7);
            Data.ParamName = pQuery.CurData.Name;
            Data.CRValue.AddValue(1, 1, DateTime.Now, DateTime.Now, t1, pQuery);


            return Func_Result;
        }

        protected override int GetPriborState(PriborQuery pQuery)
        {
            ProtData ModBusData = new ProtData(3);
            int Func_Result = 0;
            int Ind = 0;

            do
            {
                ModBusData.Init();    // иницализируем текущий запрос

                // проверка открытия прибора 
                if (Device.OpenDevice() != 0) return 0;

                ModBusData.AddReq(new byte[] { 0x4A, 0x02, 0x18, 0x0F }); // заголовок запроса

                Func_Result = ExecMBXModem(ModBusData);

                Device.CloseDevice();

                Ind++;
            } while ((Func_Result != 0) && (Ind <= 2));

            if (Func_Result != 0) return -1;

            int MyResult = 0;

            // The state is the single reply byte 8, stored with type 3 to match the byte VarType
            // set for code 15 in the tree.
            MyResult = ModBusData.Response[8];

            var Data = pQuery.CData.AddData(pQuery.CurData, 2, pQuery.CurData.DBCode, 3);
            Data.ParamName = pQuery.CurData.Name;
            Data.CRValue.AddValue(1, 1, DateTime.Now, DateTime.Now, MyResult, pQuery);

            return Func_Result;
        }
	}
}
