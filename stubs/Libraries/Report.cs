// Stand-in for FastReport.Report, an outside report renderer. No layout engine: Load reads the
// template file, RegisterData keeps the tables, Show opens a window that lists each registered
// table's rows under the template's name, Design opens the same window with the template path.
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Windows.Forms;

namespace FastReport
{
    public class Report
    {
        public string FileName;
        public string Template;
        public Dictionary<string, DataTable> Tables = new Dictionary<string, DataTable>();

        public void Load(string fileName)
        {
            Template = File.ReadAllText(fileName);
            FileName = fileName;
        }

        public void RegisterData(DataTable data, string name)
        {
            Tables[name] = data;
        }

        public void Show()
        {
            Open(Path.GetFileNameWithoutExtension(FileName));
        }

        public void Design()
        {
            Open(FileName);
        }

        void Open(string title)
        {
            Form form = new Form();
            form.Text = title;
            form.Width = 800;
            form.Height = 600;
            TabControl tabs = new TabControl();
            tabs.Dock = DockStyle.Fill;
            foreach (KeyValuePair<string, DataTable> t in Tables)
            {
                TabPage page = new TabPage(t.Key);
                DataGridView grid = new DataGridView();
                grid.Dock = DockStyle.Fill;
                grid.ReadOnly = true;
                grid.DataSource = t.Value;
                page.Controls.Add(grid);
                tabs.TabPages.Add(page);
            }
            form.Controls.Add(tabs);
            form.Show();
        }
    }
}
