/*
 * Asks the user for a new device's type, protocol and connection settings and turns them into a
 * ConnParam. Each AddCombo and AddText call appends a caption and an input to a two-column table,
 * so the rows appear in call order. After ShowDialog returns OK, the caller calls GetConnParam,
 * which parses the controls back into values.
 */
using System;
using System.Windows.Forms;
using WelviDex;
using WelviDex.TallaRen;

namespace OPCClient
{
    /// <summary>
    /// The connection of a new device: the ConnParam fields that TreeData.SaveConn/ReadConn keep.
    /// </summary>
    public class FormAddPribor : Form
    {
        ComboBox CBPrbType, CBProtType, CBConnType;
        TextBox TBComPort, TBBaudRate, TBIPAddr, TBIPPort, TBTelNum, TBModemInit, TBGPRSType, TBGPRSWait, TBAddr;
        TableLayoutPanel Table;

        public FormAddPribor()
        {
            Text = "Добавить прибор";
            Width = 400;
            Height = 420;
            Table = new TableLayoutPanel();
            Table.Dock = DockStyle.Fill;
            // With two columns, each label flows into the first cell and its control into the
            // second. The OK button lands in the first cell of the next row.
            Table.ColumnCount = 2;
            CBPrbType = AddCombo("Тип прибора", typeof(PriborType));
            CBProtType = AddCombo("Протокол", typeof(ProtocolType));
            CBConnType = AddCombo("Связь", typeof(ConnType));
            TBComPort = AddText("COM порт", "/dev/ttyS0");
            TBBaudRate = AddText("Скорость", "9600");
            TBIPAddr = AddText("IP адрес", "127.0.0.1");
            TBIPPort = AddText("IP порт", "4001");
            TBTelNum = AddText("Телефон", "");
            TBModemInit = AddText("Инициализация модема", "");
            TBGPRSType = AddText("Тип GPRS", "0");
            TBGPRSWait = AddText("Ожидание GPRS", "60");
            TBAddr = AddText("Адрес прибора", "1");
            Button BOk = new Button();
            BOk.Text = "OK";
            // Setting DialogResult lets the button close the dialog with OK without a click
            // handler.
            BOk.DialogResult = DialogResult.OK;
            Table.Controls.Add(BOk);
            AcceptButton = BOk;
            Controls.Add(Table);
        }

        ComboBox AddCombo(string sLabel, Type pEnum)
        {
            ComboBox CB = new ComboBox();
            CB.DropDownStyle = ComboBoxStyle.DropDownList;
            // The list holds the enum's member names, so GetConnParam can turn the selection back
            // into a value with Enum.Parse. The first member is preselected, so a selection exists
            // from the start.
            CB.Items.AddRange((object[])Enum.GetNames(pEnum));
            CB.SelectedIndex = 0;
            AddRow(sLabel, CB);
            return CB;
        }

        TextBox AddText(string sLabel, string sValue)
        {
            TextBox TB = new TextBox();
            TB.Text = sValue;
            AddRow(sLabel, TB);
            return TB;
        }

        /// <summary>
        /// Every caption and input goes through here, which gives all inputs the same width of 180.
        /// </summary>
        void AddRow(string sLabel, Control pControl)
        {
            Label L = new Label();
            L.Text = sLabel;
            L.AutoSize = true;
            pControl.Width = 180;
            Table.Controls.Add(L);
            Table.Controls.Add(pControl);
        }

        public ConnParam GetConnParam()
        {
            ConnParam cParam = new ConnParam();
            cParam.PrbType = (PriborType)Enum.Parse(typeof(PriborType), (string)CBPrbType.SelectedItem);
            cParam.ProtType = (ProtocolType)Enum.Parse(typeof(ProtocolType), (string)CBProtType.SelectedItem);
            cParam.tConn = (ConnType)Enum.Parse(typeof(ConnType), (string)CBConnType.SelectedItem);
            cParam.ComPort = TBComPort.Text;
            // int.Parse throws FormatException on text that is not a whole number, so a bad speed,
            // GPRS or address field fails here rather than while the dialog is open.
            cParam.BaudRate = int.Parse(TBBaudRate.Text);
            cParam.IPAddr = TBIPAddr.Text;
            cParam.IPPort = TBIPPort.Text;
            cParam.TelNum = TBTelNum.Text;
            cParam.ModemInit = TBModemInit.Text;
            cParam.GPRSType = int.Parse(TBGPRSType.Text);
            cParam.GPRSWait = int.Parse(TBGPRSWait.Text);
            cParam.PriborAddr = int.Parse(TBAddr.Text);
            return cParam;
        }
    }
}
