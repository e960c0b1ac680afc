/*
 * Configures ProjectLib from appSettings and manages one open project at a time. Creating or
 * opening a project first closes the current one, builds a ClProject, registers it in CProjectLib,
 * starts an XML server for it and sets ProjectExist. CloseProject undoes these steps and also runs
 * when the window closes. Library messages reach the bottom list through the CUtils hooks. The
 * Start and Stop menu items follow the project's Mode through SetStatus, which polling threads may
 * call.
 */
using System;
using System.Collections;
using System.Configuration;
using System.IO;
using System.Windows.Forms;
using WelviDex;
using WelviDex.TreeLogic;

namespace OPCClient
{
    /// <summary>
    /// The program's main window: fills ProjectLib from the settings, creates, opens and saves
    /// projects, and shows the program's messages.
    /// </summary>
    public class MainForm : Form
    {
        public ProjectLib CProjectLib;
        public ListBox LBMess;
        public ToolStripStatusLabel LStatus;
        /// <summary>
        /// Kept so that SetStatus can enable exactly one of the two.
        /// </summary>
        ToolStripItem MStart, MStop;

        public MainForm()
        {
            Text = "OPCClient";
            Width = 1000;
            Height = 700;

            MenuStrip menu = new MenuStrip();
            ToolStripMenuItem mProject = new ToolStripMenuItem("Проект");
            mProject.DropDownItems.Add("Новый проект", null, MNewProject_Click);
            mProject.DropDownItems.Add("Открыть проект", null, MOpenProject_Click);
            mProject.DropDownItems.Add("Сохранить проект", null, MSaveProject_Click);
            menu.Items.Add(mProject);
            ToolStripMenuItem mPoll = new ToolStripMenuItem("Опрос");
            MStart = mPoll.DropDownItems.Add("Старт", null, MStart_Click);
            MStop = mPoll.DropDownItems.Add("Стоп", null, MStop_Click);
            // Stop starts disabled because no polling runs when the window opens.
            MStop.Enabled = false;
            menu.Items.Add(mPoll);
            MainMenuStrip = menu;

            LBMess = new ListBox();
            LBMess.Dock = DockStyle.Bottom;
            LBMess.Height = 100;
            StatusStrip status = new StatusStrip();
            LStatus = new ToolStripStatusLabel();
            status.Items.Add(LStatus);
            Controls.Add(LBMess);
            Controls.Add(status);
            Controls.Add(menu);

            CProjectLib = new ProjectLib();
            CProjectLib.CMainForm = this;
            CProjectLib.MColWidth = new ColWidth();
            CProjectLib.InitPath = Application.StartupPath;
            // Paths are taken from the settings relative to the program folder; a rooted setting
            // value replaces the folder, as Path.Combine does.
            CProjectLib.InitRepPath = Path.Combine(Application.StartupPath, Setting("ReportPath", "Reports"));
            CProjectLib.MonthVedPath = Path.Combine(Application.StartupPath, Setting("MonthVedPath", Path.Combine("Reports", "MonthVed.frx")));
            // A setting that is not a whole number makes int.Parse throw here, while the window is
            // still being built.
            CProjectLib.nTCPPort = int.Parse(Setting("TCPPort", "10001"));
            CProjectLib.IntervalCurr = int.Parse(Setting("IntervalCurr", "60"));
            CProjectLib.IntervalHour = int.Parse(Setting("IntervalHour", "1"));
            CProjectLib.IntervalDay = int.Parse(Setting("IntervalDay", "24"));
            CProjectLib.IntervalMonth = int.Parse(Setting("IntervalMonth", "24"));
            CProjectLib.FirstIntervalHour = int.Parse(Setting("FirstIntervalHour", "5"));
            CProjectLib.FirstIntervalDay = int.Parse(Setting("FirstIntervalDay", "10"));
            CProjectLib.FirstIntervalMonth = int.Parse(Setting("FirstIntervalMonth", "15"));
            // Each template list is built separately, so changing one node kind's template leaves
            // the others unchanged.
            CProjectLib.PropBranch = NodeProps();
            CProjectLib.PropItem = NodeProps();
            CProjectLib.PropProject = NodeProps();
            CProjectLib.PropDA = NodeProps();
            CProjectLib.PropHDA = NodeProps();

            // Closing the window stops polling and releases the project through CloseProject.
            FormClosed += delegate { CloseProject(); };
            // From here on, messages from the library code are written into LBMess.
            CUtils.MessCB = ShowMessage;
            CUtils.PutMess = PutMessage;
        }

        private static string Setting(string pName, string pDefault)
        {
            // A key missing from appSettings yields the default; a key that is present returns its
            // own value.
            return ConfigurationManager.AppSettings[pName] ?? pDefault;
        }

        /// <summary>
        /// The property template of a tree node: name, code in refObjectProp and type (3 int, 8 string).
        /// </summary>
        private static SortedList NodeProps()
        {
            SortedList SL = new SortedList();
            // Each row holds a name, a code and a type. The SortedList is keyed by name, so its
            // entries are ordered alphabetically rather than by code, and a repeated name would
            // make Add throw.
            object[,] Props = { { "VarType", 1, 3 }, { "DataCode", 2, 3 }, { "ParamCode", 3, 3 }, { "NodeType", 4, 3 },
                                { "TreeIndex", 5, 3 }, { "OPCHead", 6, 8 }, { "ProjHead", 7, 8 }, { "Report1", 8, 8 },
                                { "TechType", 9, 3 }, { "DBCode", 10, 3 }, { "Report2", 11, 8 }, { "Report3", 12, 8 } };
            for (int i = 0; i < Props.GetLength(0); i++)
            {
                RecProperty Rec = new RecProperty();
                Rec.PropName = (string)Props[i, 0];
                Rec.PropCode = (int)Props[i, 1];
                Rec.PropType = (int)Props[i, 2];
                SL.Add(Rec.PropName, Rec);
            }
            return SL;
        }

        public void NewProject(string pFileName)
        {
            CloseProject();
            // A new project receives its file name and the flag 1 here, while OpenProject passes
            // an empty name and 0 and reads the file afterwards.
            ClProject Project = new ClProject(Path.GetFileNameWithoutExtension(pFileName), CProjectLib, pFileName, 1);
            Project.ProjectFileName = pFileName;
            CProjectLib.CProject = Project;
            // XMLPort defaults to 0 when the setting is absent.
            CProjectLib.CXMLServer = new WelviDex.TallaRen.ClassServerXML(int.Parse(Setting("XMLPort", "0")), Project);
            CProjectLib.ProjectExist = 1;
        }

        public void OpenProject(string pFileName)
        {
            CloseProject();
            ClProject Project = new ClProject(Path.GetFileNameWithoutExtension(pFileName), CProjectLib, "", 0);
            // The project is registered before ReadProject, so code that runs during the read can
            // reach it through CProjectLib; the XML server starts only after the read.
            CProjectLib.CProject = Project;
            Project.ReadProject(pFileName);
            CProjectLib.CXMLServer = new WelviDex.TallaRen.ClassServerXML(int.Parse(Setting("XMLPort", "0")), Project);
            CProjectLib.ProjectExist = 1;
        }

        public void CloseProject()
        {
            if (CProjectLib.CProject != null)
            {
                // Polling is stopped first, so nothing polls while the server, the window and the
                // project are released.
                if (CProjectLib.CProject.Mode == 2)
                    CProjectLib.CProject.Stop();
                CProjectLib.CXMLServer.Stop();
                CProjectLib.CProject.CPForm.CFormProj.Close();
                CProjectLib.CProject.Dispose();
                CProjectLib.CProject = null;
                CProjectLib.ProjectExist = 0;
            }
        }

        private void MNewProject_Click(object sender, EventArgs e)
        {
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.Filter = "Проект (*.db)|*.db";
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                // An existing file is deleted so the new project starts from an empty file instead
                // of the old file's contents.
                if (File.Exists(dlg.FileName))
                    File.Delete(dlg.FileName);
                NewProject(dlg.FileName);
            }
        }

        private void MOpenProject_Click(object sender, EventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = "Проект (*.db)|*.db";
            if (dlg.ShowDialog() == DialogResult.OK)
                OpenProject(dlg.FileName);
        }

        private void MSaveProject_Click(object sender, EventArgs e)
        {
            if (CProjectLib.CProject != null)
                CProjectLib.CProject.SaveProject("");
        }

        private void MStart_Click(object sender, EventArgs e)
        {
            if (CProjectLib.CProject != null)
                CProjectLib.CProject.Start();
            // Passing the current text keeps the status line as it is and only refreshes which of
            // Start and Stop is enabled.
            SetStatus(LStatus.Text);
        }

        private void MStop_Click(object sender, EventArgs e)
        {
            if (CProjectLib.CProject != null && CProjectLib.CProject.Mode == 2)
                CProjectLib.CProject.Stop();
            SetStatus(LStatus.Text);
        }

        /// <summary>
        /// Polling has started (called from the polling threads).
        /// </summary>
        public void ButStart()
        {
            SetStatus("Опрос приборов");
        }

        /// <summary>
        /// Polling has ended (called from the polling threads).
        /// </summary>
        public void ButStop()
        {
            SetStatus("");
        }

        private void SetStatus(string sText)
        {
            if (InvokeRequired)
                BeginInvoke(new Action<string>(SetStatus), sText);
            else
            {
                LStatus.Text = sText;
                // Start/Stop follow the scheduled polling (ClProject.Mode 2).
                MStop.Enabled = CProjectLib.CProject != null && CProjectLib.CProject.Mode == 2;
                MStart.Enabled = !MStop.Enabled;
            }
        }

        public void PutMessage(string sMess)
        {
            // From another thread, the line is queued with BeginInvoke, and its timestamp is taken
            // when the queued call runs.
            if (InvokeRequired)
                BeginInvoke(new Action<string>(PutMessage), sMess);
            else
                LBMess.TopIndex = LBMess.Items.Add(DateTime.Now.ToString() + "  " + sMess);
        }

        public void ShowMessage(string sMess, string sDetail, Exception pExcept)
        {
            // Example: ("Read failed", "port 2", an exception whose message is "Timeout") gives
            // "Read failed port 2 (Timeout)"; without an exception the parentheses are left out.
            PutMessage(sMess + " " + sDetail + (pExcept != null ? " (" + pExcept.Message + ")" : ""));
        }
    }
}
