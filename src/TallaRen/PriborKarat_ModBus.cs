/*
 * Reads a meter through ExecMBXModem exchanges: branch lists of its parameter tree, archive and
 * current values, the serial number and three clock-style fields. Each reader builds a ProtData
 * request, retries a small fixed number of times, records a failure code in Status where it keeps
 * one, and decodes fixed offsets of the response. The serial and date readers open and close the
 * device around every attempt, the archive and current readers only open it, and GetTree does
 * neither. Archive decoding depends on the DArrays date array kept between calls and refreshed
 * when the response's sync byte changes.
 */
using System;
using System.Windows.Forms;

using WelviDex.TreeLogic;

namespace WelviDex.TallaRen
{
	/// <summary>
	/// Карат-258-ii
	/// </summary>
	internal class PriborKarat_ModBus : PriborKarat
	{

		protected override bool GetTree(TreeLogic.TreeData pData, ref RListData RListD)
		{
			int i;
			int cycle = 0;
			int Res;
			int nPos = 0;
			ProtData pd = new ProtData(3);
			byte[] treeID = new byte[pData.Level+3];
			byte[] NullBuf = new byte[10];
			byte treeType;

			// treeID holds Level+3 bytes; the tree type sent is treeID[0] minus 2 and the branch
			// path is taken from index 3.
			pData.GetXModemH(ref treeID, ref  nPos);
			treeType = (byte)(treeID[0] - 2);
			do
			{
				pd.Init();
				pd.AddReq(0x48, treeType);
				pd.AddReq(treeID, 3, pData.Level);
				// The path is padded with zero bytes up to three; at Level 3 or more nothing is
				// added.
				pd.AddReq(NullBuf, 0, 3-pData.Level); 
				Device.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(), "Запрос дерева для "+pData.Name);
				Res = ExecMBXModem(pd);
				cycle++;
				// A wrong reply code on the third pass throws before Res is checked, so that error
				// wins over the protocol one.
				if (pd.Response[1] != 0x0C)
					if (cycle > 2)
						throw new Exception("Ошибка списка ветвей в параметрах прибора");
				if (Res < 0)
				{ 
					if (cycle > 2)
						throw new Exception("Ошибка протокола");
					// Failed exchanges wait three seconds before the next try; a good exchange
					// with a wrong reply code retries at once.
					System.Threading.Thread.Sleep(3000);
				}
			}
			while ((((pd.Response[1] != 0x0C) || (Res != 0))) && (cycle <= 2));
            // Reply layout: the count at Response[2], then count pairs from offset 3; with count
            // 2, DataArr gets Response[3] and [5] and DataArr2 gets [4] and [6].
            RListD.DataCount = pd.Response[2];
            RListD.DataArr = new byte[RListD.DataCount];
            RListD.DataArr2 = new byte[RListD.DataCount];
			for (i = 0; i < RListD.DataCount; i++)
			{
				RListD.DataArr[i] = pd.Response[3 + (i*2)];
				RListD.DataArr2[i] = pd.Response[4 + (i*2)];
			}
			return true;
		}

        protected override void ReadArchParam(PriborQuery pQuery)
        {
            ProtData pReq = new ProtData(3);
            int Res;
            int count=0;
            byte[] id = new byte[10];
            int nPos = 0;
 
            int LevelCount;

            // Archive requests encode the path with GetXModemH while ReadCurrParam uses
            // GetXModemH_KaratM; both copy LevelCount bytes from index 3 of id.
            pQuery.CurData.GetXModemH(ref id, ref nPos);
            pReq.AddReq(0x42,2);

            LevelCount = pQuery.CurData.GetLevel();
            pReq.AddReq(id, 3, LevelCount);
            pReq.AddReq(0xFF,0xFF,0x00,0xFF,0x04,0x00,0xF0);

            pReq.ReqType = 1;
            do
			{
				// An OpenDevice failure returns silently without setting Status.
				if (Device.OpenDevice() != 0)
					return;
				Res = ExecMBXModem(pReq);
				count ++;
			}
			while ((count < 2) && (Res != 0));
            // After two failed exchanges the last code goes to Status and the query gets no data.
            if (Res != 0)
            {
                this.Status = Res;
                return;
            }

            // The archive response is decoded from offset 7, while current values are decoded from
            // offset 8. As in the base class, code 14 fills the date array and other codes refresh
            // it first.
            if (pQuery.CurData.ParamCode == 14)
            {
                DArrays.SyncByte = pReq.Response[11];
                RedrawDateArray(pReq);
                return;
            }
            // A null or stale date array is rebuilt from a clone of this query and read first, so
            // RedrawArray decodes against current dates.
            if (DArrays == null || DArrays.SyncByte != pReq.Response[11])
            {
                DArrays = pQuery.Clone();
                ReadArchParam(DArrays);
            }
            RedrawArray(pReq, ref pQuery, 7);
        }

        //Чтение текущих значений
        protected override int ReadCurrParam(PriborQuery pQuery)
        {
            ProtData pReq = new ProtData(3);
            int Res;
            int count=0;
            byte[] id = new byte[10];
            int nPos = 0;
 
            int LevelCount;

            pQuery.CurData.GetXModemH_KaratM(ref id, ref nPos);
            pReq.AddReq(0x42,2);

            LevelCount = pQuery.CurData.GetLevel();
            pReq.AddReq(id, 3, LevelCount);
            pReq.AddReq(0xFF,0xFF,0x00,0xFF,0x04,0x00,0xF0);
            // Two attempts at most; an open failure returns -1 with Status unchanged, while an
            // exchange failure stores its code in Status and returns -1.
            do
            {
                if (Device.OpenDevice() != 0)
                    return -1;
                Res = ExecMBXModem(pReq);
                count++;
            }
            while ((count < 2) && (Res != 0));

            if (Res != 0)
            {
                this.Status = Res;
                return -1;
            }
            else
                RedrawArrayDA(pReq, ref pQuery, 8);
            return 0;
        }

        public int ReadCurTimer(PriborQuery pQuery)
        {
            int Res=0;
            // Only ParamCode 9 reads the clock; any other code returns 0 and adds nothing.
            if (pQuery.CurData.ParamCode == 9)
            {
                Res = GetCurDateTime(pQuery);
            }
            return Res;
        }

        /// <summary>
        /// Makes up to three attempts, closing the device after each one.
        /// </summary>
        public override int ReadSerial(out string Serial)
        {
           ProtData pd = new ProtData(3);
            int Res = 0;
            int cycle =0;
           
            Serial = "";
            do
            {
                pd.Init();
                // An open failure returns -1 at once, without further attempts.
                if (Device.OpenDevice() != 0)
                    return -1;
                pd.AddReq(0x4A, 0x03, 0x48, 0x2F, 0x29); 
                Res = ExecMBXModem(pd);
                Device.CloseDevice();
                cycle++;
            }
            while (Res != 0 && cycle <= 2);
            if (Res != 0)
                return -1;
            // The serial is the eight bytes from Response[8], with zero bytes dropped and the rest
            // read as windows-1251.
            Serial = ProtData.BytesToString(pd.Response, 8, 8);
            return 0;
        }

        public override int GetCurDateTime(PriborQuery pQuery)
        {
            ProtData pd = new ProtData(3);
            int Res = 0;
            int cycle =0;
            do
            {
                pd.Init();
                // Unlike an exchange failure, an open failure returns 0 with no value added and
                // Status untouched.
                if (Device.OpenDevice() != 0)
                    return 0;
                pd.AddReq(0x4A, 0x02, 0x18, 0x09);

                Res = ExecMBXModem(pd);
                Device.CloseDevice();
                cycle++;
            }
            while ((Res != 0) && (cycle <= 2));
            if (Res != 0)
            {
                this.Status = Res;
                return -1;
            }
            // Year, month, day and hour come from Response[8..11], the year as an offset from
            // 2000; minutes and seconds are zero, and an out-of-range byte makes the DateTime
            // constructor throw.
            int iYear=pd.Response[8] + 2000;
            int iMonth = pd.Response[9] ;
            int iDay = pd.Response[10] ;
            int iHour = pd.Response[11] ;
            DateTime curDT = new System.DateTime(iYear,iMonth,iDay, iHour,0,0);
            PriborData pDataRes = pQuery.CData.AddData(pQuery.CurData, 2,pQuery.CurData.DBCode,7);
            pDataRes.ParamName = pQuery.CurData.Name;
            pDataRes.CRValue.AddValue(1,1,DateTime.Now,DateTime.Now, curDT, pQuery);

            return 0;
        }

  
        /// <summary>
        /// Repeats GetCurDateTime's exchange and decoding with a different last request byte, and
        /// returns Res, which is 0 after a success.
        /// </summary>
        protected int GetVersionPO(PriborQuery pQuery)
        {
            ProtData pd = new ProtData(3);
            int Res = 0;
            int cycle = 0;
            do
            {
                pd.Init();
                if (Device.OpenDevice() != 0)
                    return 0;
                pd.AddReq(0x4A, 0x02, 0x18, 0x29);
    
                Res = ExecMBXModem(pd);
                Device.CloseDevice();
                cycle++;
            }
            while ((Res != 0) && (cycle <= 2));
            if (Res != 0)
            {
                this.Status = Res;
                return -1;
            }
            int iYear = pd.Response[8] + 2000;
            int iMonth = pd.Response[9];
            int iDay = pd.Response[10];
            int iHour = pd.Response[11];
            DateTime curDT = new System.DateTime(iYear, iMonth, iDay, iHour, 0, 0);
            PriborData pDataRes = pQuery.CData.AddData(pQuery.CurData, 2, pQuery.CurData.DBCode, 7);
            pDataRes.ParamName = pQuery.CurData.Name;
            pDataRes.CRValue.AddValue(1, 1, DateTime.Now, DateTime.Now, curDT, pQuery);
            return Res;
        }

        /// <summary>
        /// The same pattern again with its own last request byte; an open failure returns 0 and a
        /// failed exchange -1.
        /// </summary>
        protected int GetDateConfig(PriborQuery pQuery)
        {
            ProtData pd = new ProtData(3);
            int Res = 0;
            int cycle = 0;
            do
            {
                pd.Init();
                if (Device.OpenDevice() != 0)
                    return 0;
                pd.AddReq(0x4A, 0x02, 0x18, 0x39);

                Res = ExecMBXModem(pd);
                Device.CloseDevice();
                cycle++;
            }
            while ((Res != 0) && (cycle <= 2));
            if (Res != 0)
            {
                this.Status = Res;
                return -1;
            }
            int iYear = pd.Response[8] + 2000;
            int iMonth = pd.Response[9];
            int iDay = pd.Response[10];
            int iHour = pd.Response[11];
            DateTime curDT = new System.DateTime(iYear, iMonth, iDay, iHour, 0, 0);
            PriborData pDataRes = pQuery.CData.AddData(pQuery.CurData, 2, pQuery.CurData.DBCode, 7);
            pDataRes.ParamName = pQuery.CurData.Name;
            pDataRes.CRValue.AddValue(1, 1, DateTime.Now, DateTime.Now, curDT, pQuery);
            return Res;
        }
	}
}
