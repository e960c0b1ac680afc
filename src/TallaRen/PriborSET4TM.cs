/*
 * Reads a meter's serial number, configuration tree, current energy counters and the previous
 * day's counters through cProtocol.Transmit. ReadConfig builds two groups of four energy items
 * whose ParamCode 1 to 4 later pick a four-byte counter in the reply. Both value readers first
 * read a meter constant that scales raw counts, then read sixteen reply bytes holding four
 * big-endian counters. Every exchange repeats on failure, with -2 results not counted and -5
 * ending the retries.
 */
using System;
using System.Windows.Forms;

using WelviDex.TreeLogic;

namespace WelviDex.TallaRen
{
	internal class PriborSET4TM:PriborClass
	{
		//Чтение конфигурации прибора
		public override int ReadConfig(out TreeData pNodePrb)
		{
			pNodePrb=new TreeData(CurProject,5,1);
			pNodePrb.Name="СЭТ-4ТМ";
			pNodePrb.NodeType=3;
			pNodePrb.TechType=1;
			pNodePrb.DataCode=-1;
			pNodePrb.TypeArh = 256+10;
			pNodePrb.Connection = Device.cConnParam;
			pNodePrb.Connection.PriborAddr = CurAddr;
			TreeData pIntegr, pPower;
			PriborQuery pQuery = new PriborQuery();
			// A fresh PriborQuery is placed on the device before any exchange.
			Device.cQuery = pQuery;
			int xRes=0;
			xRes=this.ReadSerial(out SerialNum);
			// On failure the root node is still assigned but has no children, and ReadSerial's
			// code is returned.
			if(xRes==0)
			{
				pNodePrb.Name+=" ("+SerialNum+")";
				pIntegr=pNodePrb.AddNewItem("Интегратор");
				pIntegr.NodeType=4;
				pIntegr.PrbNodeType = 2;
				pIntegr.TechType=1;
				pIntegr.ParamCode=0;
                pIntegr.TypeArh = 256;
				this.AddSysParam(pIntegr);
				pPower=pNodePrb.AddNewItem("Посутоный архив");
				pPower.NodeType=4;
				pPower.PrbNodeType = 2;
				pPower.TechType=1;
				pPower.ParamCode=5;
                pPower.TypeArh = 259;
				this.AddSysParam(pPower);
				return 0;
			}
			else
				return xRes;
		}

		public void AddSysParam(TreeData pData)
		{
			TreeData pItem;
			// Items get ParamCode 1 to 4 in this name order, which is the order the value readers
			// take the counters from the reply.
			string[] sName = new string[]{"EA_пр","EA_обр","ER_пр","ER_обр"};
			for(int i=0;i<4;i++)
			{
				pItem = pData.AddNewItemType(sName[i],6);
				pItem.PrbNodeType = 3;
				pItem.NodeType=5;
				pItem.TechType=2;
				pItem.ParamCode=i+1;
				pItem.VarType=4;
			}
        }

		public override int GetPrbCurrent(ref PriborQuery pQuery)
		{
            int meterConst,xRes = 0, countErr = 0;
            int[] iRangeK = { 5000, 25000, 1250, 6250 };
            ProtData pd = new ProtData(0x1f);
            // The first exchange reads the meter constant; the low four bits of Response[2] choose
            // 5000, 25000, 1250 or 6250 from the table, and any value from 4 to 15 gives 1.
            pd.AddReq(CurAddr, 8, 0x12);
            pd.RFunc = 8;
            pd.TMLength = 3;
            do
            {
                xRes = cProtocol.Transmit(pd);
                if (xRes != -2)
                    countErr++;
                
                if(xRes == -5)
                    countErr=10;
            }
            while ((xRes != 0) && (countErr < 2));
            if (xRes != 0)
                return xRes;
            meterConst = pd.Response[2] & 15;
            if ((meterConst >= 0) && (meterConst < 4))
                meterConst = iRangeK[meterConst];
            else
                meterConst = 1;

            pd.Init();
            countErr = 0;
            
            // The second exchange, with TMLength 16, returns the four counters.
            pd.AddReq(CurAddr, 5, 0, 0);
            pd.RFunc = 8;
            pd.TMLength = 16;
			this.CurProject.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(),"Чтение текущих данных");
            do
            {
                xRes = cProtocol.Transmit(pd);
                if (xRes != -2)
                    countErr++;
                if(xRes == -5)
                    countErr=10;
			}
            while ((xRes != 0) && (countErr < 2));

            // A failure of the constant read or of the energy read ends the method.
            if (xRes != 0)
                return xRes;
            PriborData pCur = pQuery.CData;
            DateTime curDate = DateTime.Now;
            // All values share the timestamp taken before the loop.
            for (int j = 0; j < pQuery.Items.Count; j++)
            {
                PriborQuery pNode = (PriborQuery)pQuery.Items[j];


                int indx;
                PriborData pData = pCur.AddData(pNode.CurData,2,pNode.CurData.DBCode,4);
                pData.ParamName = pNode.CurData.Name;
                // Counter n sits big-endian at Response[(n-1)*4+1]: ParamCode 1 uses bytes 1 to 4,
                // ParamCode 4 bytes 13 to 16.
                indx = (pNode.CurData.ParamCode - 1) * 4 + 1;
                uint counter = ((uint)pd.Response[indx] << 24) + ((uint)(pd.Response[indx + 1] << 16)) + ((uint)(pd.Response[indx + 2] << 8)) + pd.Response[indx + 3];
                // The count is divided by twice the constant; with table index 0 and a count of
                // 1000000 the value is 1000000/10000 = 100.
                float value = counter / (float)(meterConst * 2);
                pData.CRValue.AddValue(1, 1, curDate, DateTime.Now, value, pNode);
            }
			return 0;
		}

        public override int GetPrbArhive(ref PriborQuery pQuery)
        {
            // Only runs when yesterday's midnight lies within dtBeg..dtEnd; otherwise it returns 0
            // without talking to the meter.
            if (pQuery.dtBeg > DateTime.Today.AddDays(-1) || pQuery.dtEnd < DateTime.Today.AddDays(-1))
                return 0;
            int meterConst, xRes = 0, countErr= 0;
            int[] iRangeK = { 5000, 25000, 1250, 6250 };
            ProtData pd = new ProtData(0x1f);
            pd.AddReq(CurAddr, 8, 0x12);
            pd.RFunc = 8;
            pd.TMLength = 3;
            do
            {
                xRes = cProtocol.Transmit(pd);
                if (xRes != -2)
                    countErr++;
                if (xRes == -5)
                    countErr = 10;
            }
            while((xRes != 0) && (countErr < 2));
            if (xRes != 0)
                return xRes;
            meterConst = pd.Response[2] & 15;
            if ((meterConst >= 0) && (meterConst < 4))
                meterConst = iRangeK[meterConst];
            else
                meterConst = 1;

            pd.Init();
            countErr = 0;

            // Same as the current read except the third request byte, 0x50 instead of 0.
            pd.AddReq(CurAddr, 5, 0x50, 0);
            pd.RFunc = 8;
            pd.TMLength = 16;
			this.CurProject.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(),"Чтение текущих данных");
            do
            {
                xRes = cProtocol.Transmit(pd);
                if (xRes != -2)
                    countErr++;
                if(xRes == -5)
                    countErr=10;
			}
            while ((xRes != 0) && (countErr < 2));

            if (xRes != 0)
                return xRes;
            PriborData pCur = pQuery.CData;
            // Values are stamped with yesterday's midnight rather than the read time.
            DateTime curDate = DateTime.Today.AddDays(-1);
            for (int j = 0; j < pQuery.Items.Count; j++)
            {
                PriborQuery pNode = (PriborQuery)pQuery.Items[j];


                int indx;
                PriborData pData = pCur.AddData(pNode.CurData, 2, pNode.CurData.DBCode,4);
                pData.ParamName = pNode.CurData.Name;
                indx = (pNode.CurData.ParamCode - 1) * 4 + 1;
                uint counter = ((uint)pd.Response[indx] << 24) + ((uint)(pd.Response[indx + 1] << 16)) + ((uint)(pd.Response[indx + 2] << 8)) + pd.Response[indx + 3];
                float value = counter / (float)(meterConst * 2);
                pData.CRValue.AddValue(1, 1, curDate, DateTime.Now, value, pNode);
            }
            return 0;
        }


		public override int ReadSerial(out string Serial)
		{
			uint serialNo;
			int xRes=0, countErr=0;
			ProtData pd = new ProtData(31);
			// The channel test and password exchanges come first; their results are not checked,
			// and only the serial exchange decides the outcome.
			pd.AddReq(CurAddr, 0);
			cProtocol.AddHeader = "Тестирование канала связи";
			pd.RFunc = 8;
			pd.TMLength = 1;
            do
            {
                xRes = cProtocol.Transmit(pd);
                if (xRes != -2)
                    countErr++;
                if(xRes == -5)
                    countErr=10;
			}
            while ((xRes != 0) && (countErr < 2));

			pd.Init();
			pd.AddReq(CurAddr,1,48,48,48,48,48,48);
			pd.RFunc = 8;
			pd.TMLength = 1;
			cProtocol.AddHeader = "Пароль доступа";
            do
            {
                xRes = cProtocol.Transmit(pd);
                if (xRes != -2)
                    countErr++;
                if(xRes == -5)
                    countErr=10;
			}
            while ((xRes != 0) && (countErr < 2));

			pd.Init();
			countErr =0;

			pd.AddReq(CurAddr,8,0);
			pd.RFunc = 8;
			pd.TMLength = 7;
            this.CurProject.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(),"Чтение серийного номера");
            do
            {
                xRes = cProtocol.Transmit(pd);
                if (xRes != -2)
                    countErr++;
                if(xRes == -5)
                    countErr=10;
            }
            while ((xRes != 0) && (countErr < 2));

            // A failed serial exchange returns -1, not the transport code.
            if (xRes != 0)
            {
                Serial = "";
                return -1;
            }

            // Response[1..4] form a big-endian number; bytes 00 01 E2 40 give 123456, padded to
            // "00123456".
            serialNo = ((uint)pd.Response[1] << 24) + ((uint)(pd.Response[2] << 16)) + ((uint)(pd.Response[3] << 8)) + pd.Response[4];

            Serial = serialNo.ToString();
            while (Serial.Length < 8)
            {
                Serial = "0" + Serial;
            }
            return 0;
		}
	}
}
