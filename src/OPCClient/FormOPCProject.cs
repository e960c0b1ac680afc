/*
 * Shows a project: a checkable device tree on the left, a data tab with a period and report
 * buttons, a month-statement tab, a status line and a panel of per-device polling notices.
 * CurProject must be set before the window is used, because every menu item and handler goes
 * through it and its CPForm. Selecting a tree node sets CPForm.CurNode and CurData, and ShowData,
 * ShowReport and the node menu items act on those. Polling threads reach the window through
 * ProcStatus and the panel and progress methods, which pass UI changes to the window thread with
 * BeginInvoke and return without waiting.
 */
using System;
using System.Windows.Forms;
using WelviDex;
using WelviDex.TallaRen;
using WelviDex.TreeLogic;

namespace OPCClient
{
    /// <summary>
    /// The project window: the device tree, the month statement options and the panel of
    /// polling notices. The notice and status methods may be called from polling threads.
    /// </summary>
    public class FormOPCProject : Form
    {
        /// <summary>
        /// The owner sets this before MyInit or any handler runs.
        /// </summary>
        public ClProject CurProject;
        public TreeView TWTreeMain;
        public Label LMonthVed;
        public ListView LVRepMonth;
        public RadioButton RBMonthC;
        public RadioButton RBFillAveOne;
        public RadioButton RBFillCurr;
        public Panel PanelMess;
        public Label LStatus;
        public DateTimePicker DTPBeg;
        public DateTimePicker DTPEnd;
        public DataGridView DGVData;
        public CheckBox CBIncVal;
        public DateTimePicker DTPMonth;

        public FormOPCProject()
        {
            Width = 900;
            Height = 600;

            TWTreeMain = new TreeView();
            TWTreeMain.Dock = DockStyle.Left;
            TWTreeMain.Width = 350;
            TWTreeMain.HideSelection = false;
            TWTreeMain.AfterSelect += TWTreeMain_AfterSelect;

            LStatus = new Label();
            LStatus.Dock = DockStyle.Top;
            PanelMess = new Panel();
            PanelMess.Dock = DockStyle.Top;
            PanelMess.Height = 120;
            PanelMess.AutoScroll = true;
            // Hidden until StartRead shows it; PanelMessHide hides it again.
            PanelMess.Visible = false;

            TabControl Tabs = new TabControl();
            Tabs.Dock = DockStyle.Fill;
            TabPage TPData = new TabPage("Данные");
            DGVData = new DataGridView();
            DGVData.Dock = DockStyle.Fill;
            DGVData.AllowUserToAddRows = false;
            DGVData.ReadOnly = true;
            FlowLayoutPanel Period = new FlowLayoutPanel();
            Period.Dock = DockStyle.Top;
            Period.AutoSize = true;
            DTPBeg = new DateTimePicker();
            // The default period runs from yesterday at midnight to tomorrow at midnight, so it
            // covers all of yesterday and today.
            DTPBeg.Value = DateTime.Today.AddDays(-1);
            DTPEnd = new DateTimePicker();
            DTPEnd.Value = DateTime.Today.AddDays(1);
            Button BShow = new Button();
            BShow.Text = "Показать";
            BShow.Click += delegate { ShowData(); };
            CBIncVal = new CheckBox();
            CBIncVal.Text = "Нарастающим итогом";
            CBIncVal.AutoSize = true;
            Button BReport = new Button();
            BReport.Text = "Отчет";
            BReport.Click += delegate { ShowReport(); };
            RBFillAveOne = new RadioButton();
            RBFillAveOne.Text = "Заполнять пропуски средним";
            RBFillAveOne.AutoSize = true;
            RBFillCurr = new RadioButton();
            RBFillCurr.Text = "Заполнять пропуски текущими";
            RBFillCurr.AutoSize = true;
            // RBFillAveOne and RBFillCurr share this panel, so checking one unchecks the other.
            Period.Controls.AddRange(new Control[] { DTPBeg, DTPEnd, BShow, CBIncVal, RBFillAveOne, RBFillCurr, BReport });
            TPData.Controls.Add(DGVData);
            TPData.Controls.Add(Period);
            TabPage GBMonth = new TabPage("Месячная ведомость");
            LMonthVed = new Label();
            LMonthVed.Dock = DockStyle.Top;
            RBMonthC = new RadioButton();
            RBMonthC.Text = "Потребление";
            RBMonthC.Dock = DockStyle.Top;
            // With AutoCheck off, a click does not change Checked on its own. The handler flips
            // it, so this radio button works as an on/off toggle that can be cleared again.
            RBMonthC.AutoCheck = false;
            RBMonthC.Click += delegate { RBMonthC.Checked = !RBMonthC.Checked; };
            LVRepMonth = new ListView();
            LVRepMonth.Dock = DockStyle.Fill;
            LVRepMonth.View = View.List;
            LVRepMonth.CheckBoxes = true;
            GBMonth.Controls.Add(LVRepMonth);
            GBMonth.Controls.Add(RBMonthC);
            GBMonth.Controls.Add(LMonthVed);
            FlowLayoutPanel Month = new FlowLayoutPanel();
            Month.Dock = DockStyle.Top;
            Month.Height = 30;
            DTPMonth = new DateTimePicker();
            DTPMonth.Format = DateTimePickerFormat.Custom;
            // Only month and year are shown, and ShowReportMonth uses only those two parts of the
            // value.
            DTPMonth.CustomFormat = "MM.yyyy";
            Button BPreview = new Button();
            BPreview.Text = "Просмотр";
            BPreview.Click += delegate { ShowReportMonth(1); };
            Button BDesign = new Button();
            BDesign.Text = "Дизайнер";
            BDesign.Click += delegate { ShowReportMonth(2); };
            Month.Controls.AddRange(new Control[] { DTPMonth, BPreview, BDesign });
            GBMonth.Controls.Add(Month);
            // The device list is rebuilt each time the month tab is opened, so devices added since
            // the last visit appear.
            Tabs.SelectedIndexChanged += delegate { if (Tabs.SelectedTab == GBMonth) FillRepMonth(); };

            MenuStrip menu = new MenuStrip();
            ToolStripMenuItem mPribor = new ToolStripMenuItem("Прибор");
            mPribor.DropDownItems.Add("Добавить прибор", null, MAddPribor_Click);
            mPribor.DropDownItems.Add("Опросить все приборы", null, delegate { CurProject.ReadAllPrb(); });
            mPribor.DropDownItems.Add("Опросить выбранные приборы", null, MReadSel_Click);
            // Node actions do nothing when no node is selected, and deletion also refuses the root
            // data.
            mPribor.DropDownItems.Add("Опросить текущий узел", null, delegate { if (CurProject.CPForm.CurData != null) CurProject.ReadCurPrb(); });
            mPribor.DropDownItems.Add("Заполнить пропуски", null, delegate { CurProject.ReadNullBlank(); });
            mPribor.DropDownItems.Add("Удалить узел", null, delegate { if (CurProject.CPForm.CurData != null && CurProject.CPForm.CurData != CurProject.RootData) CurProject.RemoveNodes(); });
            mPribor.DropDownItems.Add("Удалить данные узла", null, delegate { if (CurProject.CPForm.CurData != null) CurProject.DelData(CurProject.CPForm.CurData); });
            mPribor.DropDownItems.Add("Импорт проекта", null, delegate { CurProject.ImportProject(); });
            menu.Items.Add(mPribor);
            // The tree's checkboxes mark the devices that MReadSel_Click passes on for polling.
            TWTreeMain.CheckBoxes = true;

            Tabs.TabPages.Add(TPData);
            Tabs.TabPages.Add(GBMonth);
            // Docking is laid out from the last added control back to the first. The menu
            // therefore takes the top edge and the tree the left, the status label and notice
            // panel stack at the top of the rest, and the Fill tabs, added first, take what
            // remains.
            Controls.Add(Tabs);
            Controls.Add(PanelMess);
            Controls.Add(LStatus);
            Controls.Add(TWTreeMain);
            Controls.Add(menu);
        }

        public void MyInit()
        {
            // Needs CurProject to be set; the window title becomes the project name.
            Text = CurProject.ProjectName;
        }

        private void TWTreeMain_AfterSelect(object sender, TreeViewEventArgs e)
        {
            CurProject.CPForm.CurNode = e.Node;
            // The node's Tag is cast to TreeData. Nodes made by AddSimpNode have no Tag, so
            // selecting one leaves CurData null, and ProcStatus then changes nothing.
            CurProject.CPForm.CurData = (TreeData)e.Node.Tag;
            ProcStatus(CurProject.CPForm.CurData);
        }

        private void MAddPribor_Click(object sender, EventArgs e)
        {
            FormAddPribor FA = new FormAddPribor();
            if (FA.ShowDialog(this) == DialogResult.OK)
                AddDevice(FA.GetConnParam());
        }

        /// <summary>
        /// Reads the device's configuration through its driver and adds its branch to the tree.
        /// Returns the device node, or null when the device did not answer.
        /// </summary>
        public TreeData AddDevice(ConnParam cParam)
        {
            TreeData pData = new TreeData(CurProject, TreeData.Pribor, 1);
            pData.TypeArh = 10;
            pData.Connection = cParam;
            LStatus.Text = "Чтение конфигурации";
            // ReadConfig runs synchronously on the calling thread with a progress callback that
            // does nothing. A nonzero result means failure, and then nothing is added to the tree
            // or saved. pData is passed by ref, so the node used afterwards is whatever ReadConfig
            // leaves in it.
            if (CurProject.ReadConfig(ref pData, delegate (int nPos) { }) != 0)
            {
                LStatus.Text = "Прибор не ответил";
                return null;
            }
            // The node is attached to the tree first, then refreshed, and only then are all items
            // saved.
            CurProject.AddPribor(pData, 1);
            CurProject.UpdateItem(pData, 1);
            CurProject.SaveItems();
            LStatus.Text = pData.Name;
            return pData;
        }

        /// <summary>
        /// Polls the devices whose boxes are checked in the tree.
        /// </summary>
        private void MReadSel_Click(object sender, EventArgs e)
        {
            // Only direct children of the top node are marked. Each gets BSelRead 1 when checked
            // and 0 otherwise, so earlier selections are overwritten before ReadSelPrb uses them.
            foreach (TreeNode Node in CurProject.CPForm.TopNode.Nodes)
                ((TreeData)Node.Tag).BSelRead = Node.Checked ? 1 : 0;
            CurProject.ReadSelPrb();
        }

        /// <summary>
        /// Shows the selected node's stored values for the period, each record at its own time.
        /// </summary>
        public void ShowData()
        {
            TreeNode Node = CurProject.CPForm.CurNode;
            // The top node has no data of its own, so it and an empty selection are ignored.
            if (Node == null || Node == CurProject.CPForm.TopNode)
                return;
            CurProject.DoGetDataBranch(Node, DGVData, DTPBeg.Value, DTPEnd.Value, 1);
        }

        /// <summary>
        /// Builds the report of the selected archive node for the period and shows it with the
        /// node's template (Report1 in the report folder, Report.frx when the node names none).
        /// </summary>
        public void ShowReport()
        {
            TreeNode Node = CurProject.CPForm.CurNode;
            if (Node == null || Node == CurProject.CPForm.TopNode)
                return;
            string sRep = ((TreeData)Node.Tag).SReport1;
            // Path.Combine returns sRep unchanged when it is a rooted path, so a node may also
            // name its template by full path.
            sRep = System.IO.Path.Combine(CurProject.CProjectLib.InitRepPath, string.IsNullOrEmpty(sRep) ? "Report.frx" : sRep);
            if (!System.IO.File.Exists(sRep))
            {
                MessageBox.Show("Указанный файл не найден. Выберите другой файл или обратитесь к администратору.", "Сообщение программы", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // DoReport fills TReport, TReportTitle, TReportSumm and PropTable before the template
            // loads. The tables are then registered under the names the template uses to find
            // them.
            CurProject.DoReport(Node, DTPBeg.Value, DTPEnd.Value, 1, CBIncVal.Checked);
            FastReport.Report MyReport = new FastReport.Report();
            MyReport.Load(sRep);
            MyReport.RegisterData(CurProject.TReport, "TReport");
            MyReport.RegisterData(CurProject.TReportTitle, "TReportTitle");
            MyReport.RegisterData(CurProject.TReportSumm, "TReportSumm");
            MyReport.RegisterData(CurProject.PropTable, "PropTable");
            MyReport.Show();
        }

        /// <summary>
        /// Lists the project's devices for the month statement, keeping the checked ones.
        /// </summary>
        public void FillRepMonth()
        {
            System.Collections.Generic.List<object> Checked = new System.Collections.Generic.List<object>();
            // Checked devices are remembered by their Tag and restored after the rebuild. Example:
            // if A was checked and B has been added since, the refill shows A checked and B
            // unchecked; a removed device simply disappears.
            foreach (ListViewItem Item in LVRepMonth.CheckedItems) Checked.Add(Item.Tag);
            LVRepMonth.Items.Clear();
            foreach (TreeNode Node in CurProject.CPForm.TopNode.Nodes)
                LVRepMonth.Items.Add(Node.Text).Tag = Node.Tag;
            foreach (ListViewItem Item in LVRepMonth.Items) Item.Checked = Checked.Contains(Item.Tag);
        }

        /// <summary>
        /// The month statement for the month of DTPMonth: 1 previews, 2 opens the designer.
        /// </summary>
        public void ShowReportMonth(int pMode)
        {
            // The picker's day is dropped: 17 March gives a RepDate of 1 March of the same year.
            CurProject.RepDate = new DateTime(DTPMonth.Value.Year, DTPMonth.Value.Month, 1);
            CurProject.DoReportMonth(pMode);
        }

        public TreeNode AddSimpNode(TreeNode pNode, string sText)
        {
            return pNode.Nodes.Add(sText);
        }

        /// <summary>
        /// Shows the name and the last poll state (TreeData.StReq) of a node.
        /// </summary>
        public void ProcStatus(TreeData pData)
        {
            if (InvokeRequired)
            {
                // From another thread, the call re-posts itself to the window thread and returns
                // at once. The label then shows the node's state at the time the queued call runs,
                // not when it was posted.
                BeginInvoke(new Action<TreeData>(ProcStatus), pData);
                return;
            }
            if (pData == null)
                return;
            string sStat;
            switch (pData.StReq)
            {
                case 1: sStat = "Ожидание опроса"; break;
                case 2: sStat = "Все прочитано"; break;
                case 4: sStat = "Ошибка в запросах данных"; break;
                case 5: sStat = "Нет связи"; break;
                case 6: sStat = "Прервано пользователем"; break;
                default: sStat = ""; break;
            }
            LStatus.Text = pData.Name + "  " + sStat;
        }

        /// <summary>
        /// Polling of the queued devices has started.
        /// </summary>
        public void StartRead()
        {
            PanelMessShow();
        }

        public void PanelMessShow()
        {
            // BeginInvoke only queues the change, so the panel may still be hidden when this
            // returns.
            if (InvokeRequired)
                BeginInvoke(new Action(PanelMessShow));
            else
                PanelMess.Visible = true;
        }

        public void PanelMessHide()
        {
            if (InvokeRequired)
                BeginInvoke(new Action(PanelMessHide));
            else
                PanelMess.Visible = false;
        }

        /// <summary>
        /// Adds a notice for the device or archive being polled.
        /// </summary>
        public ReadNote NewPanelMess(TreeData pData, int WorkMode)
        {
            ReadNote rNote = new ReadNote();
            rNote.NotePanel = new HTA_NET.HTAPanelNotify();
            rNote.NotePanel.Dock = DockStyle.Top;
            rNote.NotePanel.Height = 40;
            rNote.LWait = new Label();
            rNote.LWait.Dock = DockStyle.Top;
            // The caption joins the name of the node's device with the node's own name, separated
            // by a colon.
            rNote.sText = pData.GetPriborData().Name + ": " + pData.Name;
            rNote.LWait.Text = rNote.sText;
            rNote.NotePanel.Controls.Add(rNote.LWait);
            // The notice controls are created on the calling thread but attached to PanelMess
            // through AddControl.
            AddControl(PanelMess, rNote.NotePanel);
            return rNote;
        }

        /// <summary>
        /// Shows a notice's control on the window's thread without waiting for it: the notes thread
        /// calls this holding a connection's lock, which the window's thread may be waiting for.
        /// </summary>
        void AddControl(Control pParent, Control pChild)
        {
            if (InvokeRequired)
                BeginInvoke(new Action(() => pParent.Controls.Add(pChild)));
            else
                pParent.Controls.Add(pChild);
        }

        public void DelPanelMess(HTA_NET.HTAPanelNotify pPanel)
        {
            // Removing a notice leaves PanelMess visible; PanelMessHide hides it.
            if (InvokeRequired)
                BeginInvoke(new Action<HTA_NET.HTAPanelNotify>(DelPanelMess), pPanel);
            else
                PanelMess.Controls.Remove(pPanel);
        }

        /// <summary>
        /// Gives a notice its progress bar.
        /// </summary>
        public void SetPB(ref ReadNote rNote)
        {
            // The ref parameter lets the caller's ReadNote see the new bar. The bar is also stored
            // in the panel's cPBar, which SetProgressPos reads, so SetPB must run for a note
            // before any SetProgressPos call for it.
            rNote.cBar = new ProgressBar();
            rNote.cBar.Dock = DockStyle.Bottom;
            AddControl(rNote.NotePanel, rNote.cBar);
            rNote.NotePanel.cPBar = rNote.cBar;
        }

        public void SetProgressPos(ReadNote rNote, int nPos)
        {
            if (InvokeRequired)
                BeginInvoke(new Action<ReadNote, int>(SetProgressPos), rNote, nPos);
            else
                rNote.NotePanel.cPBar.Value = nPos;
        }
    }
}
