using System;
using System.Collections;
using WelviDex.TallaRen;
using WelviDex.TreeLogic;

namespace WelviDex
{
	//Класс для добавления подзадач в очередь опроса
	public class TaskProcessor
	{
		/// <summary>
		/// Keyed by the connection's sConnPrivate string, so all nodes on one line share one
		/// CASyncRead and its queue.
		/// </summary>
		public SortedList MRead;				//Объект для хранения всех объектов CASyncRead, каждый из которых реализует связь с одним прибором
		private ClProject CurProject;
	    private ClassLog CLog;

		public int AppendMode;					//Признак того, что добавляится несколько задач и необходимо всю очередь опроса осуществлять под критическими секциями
		public ArrayList ListQAdd;

		public TaskProcessor(ClProject pProject, ClassLog pLog)
		{
			CurProject = pProject;
			CLog = pLog;
			//Создание объекта
			MRead = new SortedList();
			AppendMode = 0;
			ListQAdd = new ArrayList();
		}

		//Метод, запускающий метод потока
		public void StartFlow()
		{
		}

		/// <summary>
		/// Always removes item 0 until the list is empty, clearing AddMode on each.
		/// </summary>
		public void ReleaseQue()
		{
			int ii= 0;
			while(ii < ListQAdd.Count)
			{
				PriborQuery pQuery = (PriborQuery)ListQAdd[0];
				pQuery.AddMode = 0;
				ListQAdd.Remove(pQuery);
			}
		}

		//Функция, добавляющая задачу в очередь опроса
		public PriborQuery AddTask(TreeData pData)
		{
			int bNewRead = 0;	//Вставить запрос в выполняется ли поток

			// The message panel is shown only when the first reader is about to be created.
			if (MRead.Count == 0)
				CurProject.CPForm.CFormProj.PanelMessShow();
			ConnParam cParam= pData.GetConnection();
			PriborQuery pNewQuery;
			// Type 5 nodes are not queued themselves: a sub-query is attached to the parent's
			// query, made first by recursion, and the parent's request type follows this node's
			// TypeArh.
			if (pData.NodeType == 5)
			{
				// CurAddQuery marks a node already queued, so a repeated call returns the same
				// query instead of adding a duplicate.
				if (pData.CurAddQuery == null)
				{
					pNewQuery = new PriborQuery();
					pNewQuery.CurData = pData;
					pData.StReq = 1;
					pData.CurAddQuery = pNewQuery;
					pData.PParent.EndTime = pData.EndTime;
					PriborQuery pGrp = AddTask(pData.PParent);
					if (pData.TypeArh == 0)
						pGrp.ReqType = Type_Requery.Current;
					else
						pGrp.ReqType= Type_Requery.Arhive;
					pGrp.AddSubTask(pNewQuery);
					pNewQuery.SetDate(pData.LastTime, pData.EndTime);
					ListQAdd.Add(pNewQuery);
				}
				else
					pNewQuery = pData.CurAddQuery;
			}
			else
			{
				if (pData.CurAddQuery == null)
				{
					pNewQuery = new PriborQuery();
					pNewQuery.InfoTime = DateTime.Now.ToString();
					pNewQuery.InfoPrb = pData.GetPriborData().Name;
					string sArhName = pData.Name;
					// The parent name is put in front unless the parent's TypeArh is UT11_System
					// or 11.
					if ((pData.PParent.TypeArh != (int)NodeConnType.UT11_System) && (pData.PParent.TypeArh != 11))
						sArhName = pData.PParent.Name + "." + sArhName;
					pNewQuery.InfoArh = sArhName;
					pNewQuery.InfoStat = "Ожидание";
					pNewQuery.CurData = pData;
					pData.StReq = 1;
					// This else binds to the inner if, so type 3 nodes with TypeArh other than 0
					// and 10 become Arhive, and non-type-3 nodes keep the default ReqType.
					if (pData.NodeType == 3)
						if (pData.TypeArh == 10)
							pNewQuery.ReqType = Type_Requery.Current;
						else
							if (pData.TypeArh == 0)
							pNewQuery.ReqType = Type_Requery.Current;
					else
						pNewQuery.ReqType = Type_Requery.Arhive;
					pData.CurAddQuery = pNewQuery;
					pNewQuery.SetDate(pData.LastTime, pData.EndTime);
					pData.ListQuery.Add(pNewQuery);

					//Находим конкретный объект CASyncRead, представляющий поток обмена с конкретным прибором
					CASyncRead hRead = null;
					hRead = (CASyncRead)(MRead[pData.GetConnection().sConnPrivate()]);
					if (hRead == null)
					{
						// The first reader created also calls ButStart on the main form.
						if (MRead.Count == 0)				//Если до сих пор не было ни одного потока - обменных процессов - 
							CurProject.CProjectLib.CMainForm.ButStart();
						hRead = new CASyncRead(CurProject, CLog);
						hRead.CTaskProc = this;
						hRead.Connection = pData.GetConnection();
						hRead.SetLog();
						MRead.Add(pData.GetConnection().sConnPrivate(), hRead);
						// A new reader is started only after its first task is queued, so
						// StartTask never runs on an empty queue.
						bNewRead = 1;
					}

					//Добавляем задачу в очередь опроса
					hRead.AddTask(pNewQuery);

					pNewQuery.AddMode = 1;
					ListQAdd.Add(pNewQuery);

					//А затем запускаем исполнение задачи, если для данного объекта
					//опрос еще не производился
					if (bNewRead == 1)
						hRead.StartTask();
				}
				else
					pNewQuery = pData.CurAddQuery;
			}

			return pNewQuery;
		}

		//Функция прерывания обмена
		public void	DelAllTask()
		{
			for (int ihh = 0; ihh < MRead.Count; ihh++)
			{
				CASyncRead pRead;

				pRead = (CASyncRead)MRead.GetByIndex(ihh);
				for (int i = 0; i < pRead.ReqList.Count; i++)
				{
					PriborQuery Req= (PriborQuery)pRead.ReqList[i];
					Req.BreakRead= 1;
				}
			}
		}

		/// <summary>
		/// pMode 2 is scheduled reading, 4 is selected reading, and 3 skips the time window setup
		/// and the interval checks.
		/// </summary>
		public void ProcTaskNode(int pMode, TreeData pData)
		{
			int ii;
			int nCount = pData.Items.Count;
			// Connection nodes of type NoneConn are skipped with all their children.
			if (pData.Type == (int)TreeNodeType.tConnection)
                if (pData.GetConnection().tConn == ConnType.NoneConn)
    				return;

			if (pMode == 2)
			{
				if (pData.TypeArh == (int)NodeConnType.UT11_System)
				{
					if (CurProject.GetMayStart(pData) == 0)
					{
						return;
					}
				}
				else
					if (pData.BRaspRead == 0)
						return;
			}
			if (pMode == 4)
			{
				if (pData.BSelRead == 0)
					return;
			}


			// Nodes with children are only walked; tasks are added only for leaves, and
			// archive-type leaves and a project with no device are skipped.
			if (nCount > 0)
			{
				for (ii = 0; ii < nCount; ii++)
				{
					TreeData pTrd = (TreeData)pData.Items[ii];
					ProcTaskNode(pMode, pTrd);
				}
				return;
			}
			if (pData.Type == (int)TreeNodeType.tDataArchive || pData.Type == TreeData.Project)
				return;

			if (pMode != 3)
			{
				pData.EndTime = DateTime.Now;
				CurProject.GetItemLastTime(ref pData);
				// With no stored time, the first read reaches back a set number of days chosen by
				// the archive type; hourly and current counters both use FirstIntervalHour.
				if (pData.LastTime == DateTime.MinValue)
				{
					if (pData.TypeArh == (int)NodeConnType.Counter_Hour)
						pData.LastTime = DateTime.Now.AddDays(-CurProject.CProjectLib.FirstIntervalHour);
					else if (pData.TypeArh == (int)NodeConnType.Counter_Day)
						pData.LastTime = DateTime.Now.AddDays(-CurProject.CProjectLib.FirstIntervalDay);
					else if ((pData.TypeArh == (int)NodeConnType.Counter_Month) ||
						(pData.TypeArh == (int)NodeConnType.Counter_Halfmonth))
						pData.LastTime = DateTime.Now.AddDays(-CurProject.CProjectLib.FirstIntervalMonth);
					else if (pData.TypeArh == (int)NodeConnType.Current_Counter)
						pData.LastTime = DateTime.Now.AddDays(-CurProject.CProjectLib.FirstIntervalHour);
					else
						pData.LastTime = DateTime.Now.AddDays(-CurProject.CProjectLib.FirstIntervalDay);
				}
				else
				{
					if (pMode == 2)
					{
						if (pData.TypeArh == (int)NodeConnType.Current_Counter)
						{
							// Scheduled reads are skipped while the last request is newer than the
							// interval, e.g. IntervalCurr 15 at 12:00 skips any request after
							// 11:45:01. The timer ticks every IntervalCurr minutes, so the last
							// tick's request is a few ms under one interval old: a second's slack.
							if (pData.LastTimeReq > DateTime.Now.AddMinutes(-CurProject.CProjectLib.IntervalCurr).AddSeconds(1))
								return;
						}
						else if ((pData.TypeArh == (int)NodeConnType.Counter_Hour) || (pData.TypeArh == 6))
						{
							if (pData.LastTimeReq > DateTime.Now.AddHours(-CurProject.CProjectLib.IntervalHour))
								return;
							// An hourly archive is also skipped while its data is less than an
							// hour old.
							if (DateTime.Now.AddHours(-1.0) <= pData.LastTime)
							return;
						}
						else if ((pData.TypeArh == (int)NodeConnType.Counter_Day)
							||(pData.TypeArh== (int)NodeConnType.TypePriborDefectCounter) ||
							(pData.TypeArh == (int)NodeConnType.TypePriborRefridCounter))
						{
							if (pData.LastTimeReq > DateTime.Now.AddHours(-CurProject.CProjectLib.IntervalDay))
								return;
							// A daily archive is skipped once yesterday's data is in; a monthly
							// one once its data is less than 28 days old.
							if (DateTime.Today.AddDays(-1.0) <= pData.LastTime.Date)
								return;
						}
						else if ((pData.TypeArh == (int)NodeConnType.Counter_Month)|| (pData.TypeArh == (int)NodeConnType.Counter_Halfmonth))
						{
							// IntervalMonth is counted in hours, as is IntervalDay.
							if (pData.LastTimeReq > DateTime.Now.AddHours(-CurProject.CProjectLib.IntervalMonth))
								return;
							if (DateTime.Today.AddDays(-28.0) <= pData.LastTime.Date)
								return;
						}
						pData.LastTimeReq = DateTime.Now;
					}
				}
			}
			// The request time is stamped before queueing, so a repeat pass inside the interval
			// skips the node.
			pData.LastTimeReq = DateTime.Now;
			AddTask(pData);
		}
	}
}
