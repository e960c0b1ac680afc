/*
 * Reads the same device with different frame layouts, sending every request made here through
 * ExecMBXModem. Branch lists use 0x48, archive and current reads use 0x42, 0x02 with a fixed
 * 7-byte trailer, and date items and the serial use 0x4A. It overrides tree listing, archive and
 * current reads, the serial read and the clock read. It keeps the base RedrawArray,
 * RedrawDateArray and RedrawArrayDA parsers and the shared DArrays date cache. Reply offsets
 * differ from the base class; for example, the branch count is at Response[2] instead of [5].
 */
using System;
using System.Windows.Forms;
using WelviDex.TreeLogic;
namespace WelviDex.TallaRen {
	/// <summary>
	/// Базовый класс включает в себя порядок запросов к прибору,
	/// список параметров и структуру дерева параметров.
	/// Для каждого нового прибора можно создать индивидуальный класс.
	/// </summary>
	internal class PriborKarat2001_ModBus : PriborKarat2001 {
		public PriborKarat2001_ModBus() {
		}

		/// <summary>
		/// The request is 0x48, then a part byte equal to ReqBuff[0] - 2, then Level path bytes
		/// from ReqBuff[3] onward, padded with zeros to three bytes. For Level 1 that is one path
		/// byte and two zeros. Resp is reset on each attempt. Retries follow the base rules: a
		/// 3-second pause after a negative result, and an exception on a third failing attempt.
		/// </summary>
		protected override bool GetTree(TreeData pData, ref RListData RListD)
		{
			int i;
			int cTryCnt = 0;
			int Result = 0;
			ProtData Resp = new ProtData(ObjectProp.cModBus);
			byte[] ReqBuff = new byte[pData.Level + 3];
			byte[] NullBuf = new Byte[10];
			int nPos = 0;
			pData.GetXModemH(ref ReqBuff, ref nPos);
			byte cPart = (byte)(ReqBuff[0] - 2);
			do {
				Resp.Init();
				Resp.AddReq(new byte[2]{0x48, cPart});
				Resp.AddReq(ReqBuff, 3, pData.Level);
				Resp.AddReq(NullBuf, 0, 3 - pData.Level);
				Device.CLog.WriteLogByCan(Device.cConnParam.sConnPrivate(), "Запрос дерева для " + pData.Name);
				Result = ExecMBXModem(Resp);
				cTryCnt += 1;
				if(Resp.Response[1] != 0x0C && cTryCnt > 2) {
					throw new Exception("Ошибка списка ветвей в параметрах прибора");
				}
				if(Result < 0) {
					if(cTryCnt > 2) {
						throw new Exception("Ошибка протокола");
					}
					System.Threading.Thread.Sleep(3000);
				}
				if(Resp.Response[1] == 0x0C && Result == 0 || cTryCnt > 2) break;
			} while(true);
			// Success is marked by Response[1] = 0x0C. The count is at Response[2], and each child
			// is a byte pair starting at Response[3].
			RListD.DataCount = Resp.Response[2];
			RListD.DataArr = new byte[RListD.DataCount];
			RListD.DataArr2 = new byte[RListD.DataCount];
			for(i = 0; i < RListD.DataCount; i++) {
				RListD.DataArr[i] = Resp.Response[3 + i * 2];
				RListD.DataArr2[i] = Resp.Response[4 + i * 2];
			}
			return true;
			
		}
		
		/// <summary>
		/// Frames the path after 0x42, 0x02 with the fixed 7-byte trailer and ReqType 1. It tries
		/// twice and opens the device before each try. Unlike the base version, it has no exception
		/// handler and does not advance ProgressPos.
		/// </summary>
		public override int ReadArchParam(PriborQuery pQuery) {
			ProtData pReq = new ProtData(ObjectProp.cModBus);
			int Result = 0;
			int cTryCount = 0;
			byte[] ReqBuff = new byte[10];
			byte[] NullBuf = new Byte[10];
			int nPos = 0;
			pQuery.CurData.GetXModemH(ref ReqBuff, ref nPos);
			pReq.AddReq(new byte[2]{0x42, 0x02});
			int nLevel = pQuery.CurData.GetLevel();
			pReq.AddReq(ReqBuff, 3, nLevel);
			pReq.AddReq(new byte[7]{0xFF, 0xFF, 00, 0xFF, 0x04, 00, 0xF0});
			pReq.ReqType = 1;
			do {
				if(Device.OpenDevice() != 0) {
					return -1;
				}
				Result = ExecMBXModem(pReq);
				cTryCount++;
			} while(Result != 0 && cTryCount < 2);
			if(Result != 0) {
				Status = Result;
				return -1;
			}

			// As in the base class, code 14 fills the date array and other codes refresh it first.
			if(pQuery.CurData.ParamCode == 14) {
				DArrays.SyncByte = pReq.Response[11];
				return RedrawDateArray(pReq);
			}
			if (DArrays == null || DArrays.SyncByte != pReq.Response[11])	{
				DArrays = pQuery.Clone();
				ReadArchParam(DArrays);
			}
			Result = RedrawArray(pReq, ref pQuery, 7);
			return Result;
		}

		/// <summary>
		/// Uses the same frame as ReadArchParam, but the path comes from GetXModemH_KaratM and
		/// ReqType is left at its default. The float is read big-endian from Response[9..12].
		/// </summary>
		protected override int ReadCurrParam(PriborQuery pQuery)
		{
			ProtData pReq = new ProtData(ObjectProp.cModBus);
			int Result = 0;
			int cTryCount = 0;
			byte[] ReqBuff = new byte[10];
			int nPos = 0;
			pQuery.CurData.GetXModemH_KaratM(ref ReqBuff, ref nPos);
			pReq.AddReq(new byte[2]{0x42, 0x02});
			int nLevel = pQuery.CurData.GetLevel();
			pReq.AddReq(ReqBuff, 3, nLevel);
			pReq.AddReq(new byte[7]{0xFF, 0xFF, 00, 0xFF, 0x04, 00, 0xF0});
			do {
				if(Device.OpenDevice() != 0) {
					return -1;
				}
				Result = ExecMBXModem(pReq);
				cTryCount++;
			} while(Result != 0 && cTryCount < 2);
			if(Result != 0) {
				Status = Result;
				return -1;
			}

			RedrawArrayDA(pReq, ref pQuery, 8);
			return 0;
		}

		/// <summary>
		/// Only code 9 is read; any other code returns 0 without sending a request.
		/// </summary>
		public int ReadCurTimer(PriborQuery pQuery) {
			int Res = 0;
			if(pQuery.CurData.ParamCode == 0x09) {
				Res = GetCurDateTime(pQuery);
			}
			return Res;
		}

		/// <summary>
		/// Retries on any non-zero result, up to three attempts, and takes the 8-byte serial from
		/// Response[8].
		/// </summary>
		public override int ReadSerial(out string Serial)
		{
			ProtData Res = new ProtData(ObjectProp.cModBus);
			int Result = 0;
			int cTryCount = 0;
			Serial = "";
			do {
				Res.Init();
				if(Device.OpenDevice() != 0) {
					return -1;
				}
				Res.AddReq(new byte[5]{0x4A, 0x03, 0x48, 0x2F, 0x29});
				Result = ExecMBXModem(Res);
				Device.CloseDevice();
				cTryCount ++;
			} while(Result != 0 && cTryCount <= 2);
			if(Result != 0) {
				return -1;
			}
			Serial = ProtData.BytesToString(Res.Response, 8, 8);
			return 0;
		}


		/// <summary>
		/// Sends the node's own code as the item byte, so the clock (9), version (41) and
		/// configuration date (57) nodes share this method. The reply gives year minus 2000, month,
		/// day and hour in Response[8..11], and minutes are 0; an invalid field throws. The entry
		/// is built directly and added to CData.Items. A failed open returns 0.
		/// </summary>
		public override int GetCurDateTime(PriborQuery pQuery) {
			ProtData Res = new ProtData(ObjectProp.cModBus);
			int Result = 0;
			int cTryCount = 0;
			do {
				Res.Init();
				if(Device.OpenDevice() != 0) {
					return 0;
				}
				Res.AddReq(new byte[4]{0x4A, 0x02, 0x18, (byte)pQuery.CurData.ParamCode});
				Result = ExecMBXModem(Res);
				Device.CloseDevice();
				cTryCount ++;
			} while(Result != 0 && cTryCount <= 2);
			
			if(Result != 0) {
				Status = Result;
				return -1;
			}
			int nYear = Res.Response[8] + 2000;
			int nMonth = Res.Response[9];
			int nDay = Res.Response[10];
			int nHour = Res.Response[11];
			DateTime tmpD = new DateTime(nYear, nMonth, nDay, nHour, 0, 0);
			PriborData pd = new PriborData();
			pd.CurData = pQuery.CurData;
			pd.DataType  = ePrbBlockType.pbtCurrParam;
			pd.VarType = eVarType.veDate;
			pd.ParamName = pQuery.CurData.Name;
			pd.DBCode = pQuery.CurData.DBCode;
			pd.CRValue.AddValue(1, 1, DateTime.Now, DateTime.Now, tmpD, pQuery);
			pQuery.CData.Items.Add(pd);
			return 0;
		}

		/// <summary>
		/// These methods hide the base overrides rather than overriding them, so calls through the
		/// base type reach PriborKarat2001's versions.
		/// </summary>
		protected int GetVersionPO(PriborQuery pQuery) {
			// Sends the same request that GetCurDateTime sends for a code-41 node and stores the
			// result the same way.
			ProtData Res = new ProtData(ObjectProp.cModBus);
			int Result = 0;
			int cTryCount = 0;
			do {
				Res.Init();
				if(Device.OpenDevice() != 0) {
					return 0;
				}
				Res.AddReq(new byte[4]{0x4A, 0x02, 0x18, 0x29});
				Result = ExecMBXModem(Res);
				Device.CloseDevice();
				cTryCount ++;
			} while(Result != 0 && cTryCount <= 2);
			if(Result != 0) {
				Status = Result;
				return -1;
			}
			int nYear = Res.Response[8] + 2000;
			int nMonth = Res.Response[9];
			int nDay = Res.Response[10];
			int nHour = Res.Response[11];
			DateTime tmpD = new DateTime(nYear, nMonth, nDay, nHour, 0, 0);
			PriborData pd = new PriborData();
			pd.CurData = pQuery.CurData;
			pd.DataType  = ePrbBlockType.pbtCurrParam;
			pd.VarType = eVarType.veDate;
			pd.ParamName = pQuery.CurData.Name;
			pd.DBCode = pQuery.CurData.DBCode;
			pd.CRValue.AddValue(1, 1, DateTime.Now, DateTime.Now, tmpD, pQuery);
			pQuery.CData.Items.Add(pd);

			return Result;
		}

		protected int GetDateConfig(PriborQuery pQuery) {
			// Same as GetVersionPO, with item code 0x39 (57), matching GetCurDateTime for a
			// code-57 node.
			ProtData Res = new ProtData(ObjectProp.cModBus);
			int Result = 0;
			int cTryCount = 0;
			
			do {
				Res.Init();
				if(Device.OpenDevice() != 0) {
					return 0;
				}
				Res.AddReq(new byte[4]{0x4A, 0x02, 0x18, 0x39});
				Result = ExecMBXModem(Res);
				Device.CloseDevice();
				cTryCount ++;
			} while(Result != 0 && cTryCount <= 2);
			if(Result != 0) {
				Status = Result;
				return -1;
			}
			int nYear = Res.Response[8] + 2000;
			int nMonth = Res.Response[9];
			int nDay = Res.Response[10];
			int nHour = Res.Response[11];
			DateTime tmpD = new DateTime(nYear, nMonth, nDay, nHour, 0, 0);
			PriborData pd = new PriborData();
			pd.CurData = pQuery.CurData;
			pd.DataType  = ePrbBlockType.pbtCurrParam;
			pd.VarType = eVarType.veDate;
			pd.ParamName = pQuery.CurData.Name;
			pd.DBCode = pQuery.CurData.DBCode;
			pd.CRValue.AddValue(1, 1, DateTime.Now, DateTime.Now, tmpD, pQuery);
			pQuery.CData.Items.Add(pd);
			
			return Result;
		}
	}
}
