/*
 * Drives a KM device over a register-style protocol: ReadConfig reads the serial number and builds
 * a tree of four input bits and one output bit, and GetPrbCurrent reads those bits back. Both
 * readers fill a ProtData request with address, function, start register and register count split
 * into high and low bytes, send it through cProtocol.Transmit and retry on failure. The ParamCode
 * values set in the tree choose the function and the bit that GetPrbCurrent uses later.
 */
using System;
using System.Windows.Forms;

using WelviDex.TreeLogic;

namespace WelviDex.TallaRen
{
	internal class PriborKM:PriborClass
	{
		//Чтение конфигурации прибора
		public override int ReadConfig(out TreeData pNodePrb)
		{
			TreeData pIn, pOut, pItem;
			pNodePrb = new TreeData(CurProject,5,1);
			pNodePrb.Name="КМ";
			pNodePrb.NodeType=3;
			pNodePrb.TechType=1;
			pNodePrb.DataCode=-1;
			pNodePrb.Connection = Device.cConnParam;
			pNodePrb.Connection.PriborAddr = CurAddr;
			this.fSetProgr(20);
			// A failed serial read ends the method with -1 while pNodePrb already holds the bare
			// root node.
			if(this.ReadSerial(out SerialNum)<0) return -1;
			pNodePrb.Name+=" ("+SerialNum+")";
			pIn = pNodePrb.AddNewItem("Входы");
			pIn.NodeType=4;
			pIn.PrbNodeType = 2;
			pIn.TechType=1;
			// ParamCode 9 on the inputs group makes GetPrbCurrent use function 2 with four
			// registers; the outputs group's 10 falls through to function 1 with one.
			pIn.ParamCode=9;
			this.fSetProgr(60);
			for(int i=0;i<4;i++)//4-входа
			{
				pItem = pIn.AddNewItemType("Вход"+(i+1).ToString(),6);
				pItem.NodeType=5;
				pItem.PrbNodeType = 2;
				pItem.TechType=2;
				// ParamCode gives the input's bit in the response's data bytes, from bit 0 of
				// Response[3].
				pItem.ParamCode=i;
				pItem.VarType=3;
			}
			pOut = pNodePrb.AddNewItem("Выходы");
			pOut.NodeType=4;
			pOut.PrbNodeType = 2;
			pOut.TechType=1;
			pOut.ParamCode=10;
			pOut = pOut.AddNewItemType("Выход",6);
			pOut.NodeType=5;
			pOut.PrbNodeType = 2;
			pOut.TechType=2;
			pOut.ParamCode=0;
			pOut.VarType=3;
			this.fSetProgr(100);
			return 0;
		}

        public override int GetPrbArhive(ref PriborQuery pData)
		{
			return 0;
		}

		public override int ReadSerial(out string Serial)
		{
			ProtData pd=new ProtData(3);
			Serial = "";
			int cycle = 0;
			int result=0;
			uint startReg=1;
			uint regCount=3;
			pd.AddReq(CurAddr,3,ProtData.Hi(startReg),ProtData.Lo(startReg),ProtData.Hi(regCount),ProtData.Lo(regCount));
			this.CurProject.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(),"Чтение сер номера");
			do{
				result =cProtocol.Transmit(pd);
				// A -2 result does not count as an attempt, -5 stops retrying at once, and any
				// other failure gets one retry.
				if(result!=-2)
					cycle++;
				if(result==-5)
					cycle=10;
			}while((result !=0) && (cycle <2));
            if (result < 0)
                return result;
            // A positive failure code returns 0 with Serial left empty.
            if (result != 0)
                 return 0;
            byte[] serialBytes = new byte[6];
            for (int i = 0; i < 3; i++)
            {
                // The two bytes of each register are swapped: Response[4],[3],[6],[5],[8],[7] form
                // the six characters.
                serialBytes[i * 2] = pd.Response[i * 2 + 4];
                serialBytes[i * 2 + 1] = pd.Response[i * 2 + 3];
            }
			Serial+=System.Text.Encoding.Default.GetString(serialBytes);
			return 0;
		}

		public override int GetPrbCurrent(ref PriborQuery pQuery)
		{
			int result, cycle=0;
			uint startReg, regCount;
			ProtData pd=new ProtData(3);
			//Чтение текущих
			Device.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(),"Чтение текущих данных: "+pQuery.CurData.Name);
			// Only an OpenDevice result of -1 shows the message box and stops; other results carry
			// on.
			if(Device.OpenDevice()==-1)
			{
				MessageBox.Show("Нет связи с прибором - проверьте параметры соединения.","Сообщение",MessageBoxButtons.OK);	
				return -1;
			}
			byte func = 0;
			regCount=1 ;
			if(pQuery.CurData.ParamCode != 9)
			{
				startReg = 0;
				func = 1;
			}
			else
			{
				startReg = 0;
				func = 2;
				regCount = 4;
			}
			pd.AddReq(CurAddr,func,ProtData.Hi(startReg),ProtData.Lo(startReg),ProtData.Hi(regCount),ProtData.Lo(regCount));
			do{
				result=cProtocol.Transmit(pd);
				if(result!=-2) cycle++;
				if(result==-5) cycle=10;
			}while((result!=0) && (cycle<2));
			if(result!=0) return result;

			int j=0;
			// Each child query's ParamCode picks its bit: ParamCode 2 reads bit 2 of Response[3],
			// and ParamCode 9 would read bit 1 of Response[4].
			int i=pQuery.Items.Count;
			PriborQuery pNode;
			PriborData pData;
			for (j=0;j<i;j++)
			{
				pNode=(PriborQuery)pQuery.Items[j];
				pData = new PriborData();
				pData.CurData = pNode.CurData;
				pQuery.CData.Items.Add(pData);
				pData.DataType = 2;
				pData.VarType = 4;
				pData.ParamName = pNode.CurData.Name;
				pData.DBCode = pNode.CurData.DBCode;
                // Functions 1 and 2 pack one bit per item, eight to a data byte from offset 3.
                int indx = 3 + pNode.CurData.ParamCode / 8;
                int bitValue = (pd.Response[indx] >> (pNode.CurData.ParamCode % 8)) & 1;
				pData.CRValue.AddValue(1,1,DateTime.Now,DateTime.Now, bitValue, pNode);
			}
			// Progress advances by one per call, not per item.
			pQuery.ProgressPos++;
			return 0;
		}
	}
}
