/*
 * Links an open project to its OPC project form and keeps the form's tree view and its reading
 * notifications in step with the project's data. InitForm creates and shows the form, which every
 * other method uses, so it must run first. AddRoot places the root node, and AddNode copies a
 * TreeData hierarchy into the tree view recursively, switching onto the form's thread when called
 * from another one. UpdateReadNotes loops over the request lists of the project's asynchronous
 * readers, creating, updating and removing notification panels with progress bars until none
 * remain. ReadNote holds the state of one such panel.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Collections;
using WelviDex.TreeLogic;
using WelviDex.TallaRen;
using System.Xml.Linq;
using System.Data.SQLite;
namespace WelviDex
{
    public class FormProc
    {
        /// <summary>
        /// Ссылка на открытый проект
        /// </summary>
        ClProject CurProject;

        /// <summary>
        /// Ссылка на открытую форму
        /// </summary>
        public OPCClient.FormOPCProject CFormProj;

        /// <summary>
        /// Ссылка наосновной корень дерева
        /// </summary>
        public TreeNode TopNode;

        /// <summary>
        /// Ссылка на текущий отображаемый элемент дерева
        /// </summary>
        public TreeNode CurNode;

        /// <summary>
        /// Ссылка на данные для текущего отображаемого элемента дерева
        /// </summary>
        public TreeLogic.TreeData CurData;
        /// <summary>
        /// Data of the root node; set by AddRoot together with TopNode.
        /// </summary>
        public TreeLogic.TreeData TopData;

        /// <summary>
        /// Список оповещений для чтения запросов к приборам
        /// </summary>
        public ArrayList ReadNoteList;
        /// <summary>
        /// Конструктор класса FormProc
        /// </summary>
        public FormProc(ClProject pCurProject)
        {
            // Only stores the project; the form does not exist until InitForm runs.
            CurProject = pCurProject;
            ReadNoteList = new ArrayList();
        }

        /// <summary>
        /// Функция инициализирует данные формы
        /// </summary>
        public void InitForm( ClProject pCurProject)
        {
            // The form receives the parameter project, while the label text is read from the
            // project given to the constructor.
            CFormProj = new OPCClient.FormOPCProject();
            CFormProj.CurProject = pCurProject;
            CFormProj.MyInit();
            CFormProj.Show();
            CFormProj.LMonthVed.Text = CurProject.CProjectLib.MonthVedPath;
        }

        /// <summary>
        /// Функция добавляет главный узел в дерево пректа
        /// </summary>
        public void AddRoot( TreeData pTreeData )
        {
            // Добавляем главный узел в дерево проекта, и запоминаем ссылку на пего
            TreeNode NewTreeNode = null;
            // Node and data are linked both ways, through Tag and pNode. TechType 1 marks the root
            // as a node that AddNode will descend into.
            NewTreeNode = CFormProj.TWTreeMain.Nodes.Add(pTreeData.Name);
            NewTreeNode.ImageIndex = 77;
            NewTreeNode.SelectedImageIndex = 77;
            pTreeData.pNode = NewTreeNode;
            NewTreeNode.Tag = pTreeData;
            pTreeData.TechType = 1;
            TopNode = NewTreeNode;
            TopData = pTreeData;
            CFormProj.TWTreeMain.SelectedNode = TopNode;


        }

        public void ProcNotific( )
        {
        }

        /// <summary>
        /// Функция обновляет очередь запросов к приборам
        /// </summary>
        public void UpdateReadNotes()
        {
            // Runs as a mark-and-sweep loop. Each pass first marks every note stale (2), then
            // every request still queued re-marks its note live (1), and notes left stale are
            // removed. The method returns only once no notes remain, so it blocks while any reader
            // keeps requests.
            int i, j;
            
            while (true)
            {
                for (i = 0; i < ReadNoteList.Count; i++)
                {
                    ReadNote hNote = (ReadNote)ReadNoteList[i];
                    hNote.NoteStatus = 2;
                }
                for (i = 0; i < CurProject.cTaskProc.MRead.Count; i++)
                {
                    CASyncRead hConn = (CASyncRead)CurProject.cTaskProc.MRead.GetByIndex(i);
                  {
                        for (j = 0; j < hConn.ReqList.Count; j++)
                        {
                            // The count is checked again inside the lock because the request list
                            // can shrink while waiting for it.
                            lock (hConn.LockObj)
                            {
                                if (j >= hConn.ReqList.Count)
                                    break;
                                PriborQuery CurReq = (PriborQuery)hConn.ReqList[j];
                                // A request flagged with BreakRead has its panel removed at once,
                                // and continue leaves it unmarked for this pass.
                                if (CurReq.BreakRead == 1)
                                {
                                    if (CurReq.RNote != null)
                                    {
                                        CFormProj.DelPanelMess(CurReq.RNote.NotePanel);
                                        ReadNoteList.Remove(CurReq.RNote);
                                    }
                                    continue;
                                }
                                if (CurReq.RNote == null)
                                {
                                    // Karat2001 requests share one note per parent node. The first
                                    // child to arrive creates it, with a new query built from the
                                    // parent, and links note, query and panel to each other. nLink
                                    // counts the children attached to the shared note.
                                    if (CurReq.CurData.GetConnection().PrbType == PriborType.Karat2001)
                                    {
                                        if (CurReq.CurData.PParent.RNote == null)
                                        {
                                            ReadNote rNote = CFormProj.NewPanelMess(CurReq.CurData.PParent, CurReq.WorkMode);
                                            CurReq.CurData.PParent.RNote = rNote;
                                            ReadNoteList.Add(rNote);
                                            rNote.NoteStatus = 1;
                                            PriborQuery cQuery = new PriborQuery();
                                            cQuery.InfoTime = DateTime.Now.ToString();
                                            cQuery.GetInfo(
                                            CurReq.CurData.PParent);
                                            cQuery.CurData = CurReq.CurData.PParent;
                                            rNote.cQuery = cQuery;
                                            cQuery.RNote = rNote;
                                            rNote.NotePanel.Tag = cQuery;

                                           
                                        }
                                        CurReq.RNote = CurReq.CurData.PParent.RNote;
                                        CurReq.RNote.nLink++;
                                       
                                    }
                                    else
                                    {
                                        // Other device types get one note per request, and the
                                        // request itself serves as the note's query.
                                        ReadNote rNote = CFormProj.NewPanelMess(CurReq.CurData, CurReq.WorkMode);
                                        rNote.cQuery = CurReq;
                                        CurReq.ExMess = 1;
                                        rNote.NotePanel.Tag = CurReq;
                                        CurReq.RNote = rNote;
                                        ReadNoteList.Add(rNote);
                                        rNote.NoteStatus = 1;
                                    }
                                }
                                else
                                {
                                    ReadNote rNote = CurReq.RNote;
							        // Progress is shown only in work mode 2.
							        if(CurReq.WorkMode == 2)
							        {
                                        if (CurReq.CurData.GetConnection().PrbType == PriborType.Karat2001)
                                        {
                                            rNote = CurReq.CurData.PParent.RNote;
                                            // When a Karat2001 child first moves from mode 1 to
                                            // mode 2, its ProgressMax is added to the parent's
                                            // total. PrevWorkMode is then set to 2 so the amount
                                            // is added only once, and progress is read from the
                                            // parent's shared query from here on.
                                            if (rNote != null && CurReq.PrevWorkMode == 1)
                                            {
                                                rNote.cQuery.ProgressMax += CurReq.ProgressMax;
                                                rNote.cQuery.InfoStat = CurReq.InfoStat;
                                                CurReq.PrevWorkMode = 2;
                                            }
                                            CurReq = rNote.cQuery;
                                            
                                        }

                                        // The progress bar is created on the first mode-2 pass.
                                        if (rNote.NotePanel.cPBar == null)
                                        {
                                            CFormProj.SetPB(ref rNote);
                                        }
                                        
                                        int nPos;
                                        if (CurReq.ProgressMax > 0)
                                        {
                                            // Percentage from position and maximum: position 30 of
                                            // 120 gives 0.25 × 100 = 25. A maximum of zero or less
                                            // shows 0 instead of dividing.
                                            nPos = (int)(((float)CurReq.ProgressPos / (float)CurReq.ProgressMax) * 100.0f);
                                        }
                                        else
                                            nPos = 0;
                                        CFormProj.SetProgressPos(rNote, nPos);
							        }
                                    // Re-marks the note as live so the sweep below keeps it. For
                                    // Karat2001 in mode 2, CurReq is the parent's query, so the
                                    // shared note is marked.
                                    CurReq.RNote.NoteStatus = 1;
                                }
                            }
                        }
                    }
                   
                }
                // Notes that no request re-marked during this pass are removed along with their
                // panels.
                for (i = 0; i < ReadNoteList.Count; i++)
                {
                    ReadNote hNote = (ReadNote)ReadNoteList[i];
                    if(hNote.NoteStatus != 1)
                    {
                        CFormProj.DelPanelMess(hNote.NotePanel);
                        ReadNoteList.Remove(hNote);
                    }
                }
                // With no notes left the message area is hidden and the loop ends.
                if (ReadNoteList.Count == 0)
                {
                    CFormProj.PanelMessHide();
                    break;
                }
                // Pause between passes so the polling loop does not spin continuously.
                System.Threading.Thread.Sleep(10);
            }
        }


        private void AddNote()
        {
        }

        private void DeleteNote()
        {
        }

        /// <summary>
        /// Lets AddNode call itself again through Invoke on the form's thread.
        /// </summary>
        private delegate void AddNodeCallback(TreeNode pNode, TreeData AddData, int AddMode);


        /// <summary>
        /// Функция добавляет пункт в дерево в дерево
        /// </summary>
        public void AddNode( TreeNode pNode,   TreeData AddData , int AddMode)
        {
            TreeNode NewTreeNode;
            TreeData hTreeData;
            int i, nCount;
            AddNodeCallback d;

            // When the call comes from another thread, Invoke runs AddNode synchronously on the
            // form's thread, and the recursion below then stays there.
            if (CFormProj.InvokeRequired)
            {
                d = new AddNodeCallback(AddNode);
                CFormProj.Invoke(d, new object[] { pNode, AddData, AddMode });
            }
            else
            {
                // Only data with TechType 1 is shown; any other node is skipped along with its
                // whole subtree.
                if (AddData.TechType == 1)
                {
                    // Mode 1 creates a node at the same index the data has in its parent's Items,
                    // so the tree keeps the data's order. Any other mode reuses the existing node,
                    // as for the root, and only adds children, which are always added in mode 1.
                    if (AddMode == 1)
                    {
                        NewTreeNode = pNode.Nodes.Insert(((TreeData)pNode.Tag).Items.IndexOf(AddData),AddData.Name);
                        NewTreeNode.Tag = AddData;
                        AddData.pNode = NewTreeNode;

                        if (AddData.TypeArh == 10)
                        {
                            NewTreeNode.ImageIndex = 77;
                            NewTreeNode.SelectedImageIndex = 77;
                            // With name "A" and AddDisplay "B", the node text becomes "A (B)".
                            if (AddData.AddDisplay != null && AddData.AddDisplay != "")
                                NewTreeNode.Text += " (" + AddData.AddDisplay + ")";
                        }
                        else
                        {
                            NewTreeNode.ImageIndex = 57;
                            NewTreeNode.SelectedImageIndex = 57;
                        }

                    }
                    else
                    {
                        NewTreeNode = AddData.pNode;

                    }
                    nCount = AddData.Items.Count;

                    for (i = 0; i < nCount; i++)
                    {
                        hTreeData = (TreeData)AddData.Items[i];
                        AddNode(NewTreeNode, hTreeData, 1);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Класс ReadNote - данные оповещения 
    /// </summary>
    public class ReadNote
    {
        /// <summary>
        /// Панель для вывода оповещения
        /// </summary>
        public HTA_NET.HTAPanelNotify NotePanel;
        /// <summary>
        /// Надпись в панели
        /// </summary>
        public Label LWait;
        /// <summary>
        /// Текст сообщения
        /// </summary>
        public string sText;
        /// <summary>
        /// Прогрессбар
        /// </summary>
        public ProgressBar cBar;
        /// <summary>
        /// Ссылка на весь процесс опроса
        /// </summary>
        public PriborQuery cQuery;
        /// <summary>
        /// Состояние запроса
        /// </summary>
        public int NoteStatus;
        /// <summary>
        /// Расширенное сообщение /для архива/
        /// </summary>
        public int ExInfo;

        /// <summary>
        /// Number of Karat2001 child requests attached to this shared note; starts at 0 and rises
        /// in UpdateReadNotes.
        /// </summary>
        public int nLink;

        public ToolTip MessTT;
        public Form PFormInform;
        public ReadNote()
        {
            nLink = 0;
        }
    }

}
