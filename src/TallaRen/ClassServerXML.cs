/*
 * Listens on a TCP port and handles one client transfer at a time. Everything the client sends is
 * read until the stream goes quiet, parsed from its "<?xml" marker as an archive document, and
 * merged into the project. The constructor starts listening immediately. Each accept callback
 * processes one transfer and then re-arms the accept, so transfers are serialised. AddXMLData
 * finds or creates the device, archive and parameter nodes by name, collects their values into one
 * PriborData and saves it under CASyncRead.LockSave.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using System.Net.Sockets;
using WelviDex.TreeLogic;
using System.Data;
using System.Threading;
using System.Xml.Linq;

namespace WelviDex.TallaRen
{
    /// <summary>
    /// Класс для работы с XMl
    /// </summary>
    public class ClassServerXML
    {

        private Object LockObj;

        #region Для обработки запроса с клиента на отправку данных 

        private TcpListener lst;
        public int NumPort;
        private TcpClient MyClient;
        private Hashtable ClientList;

        private NetworkStream NStream;

        public int ExCon;
        #endregion

        public ClassLog CLog;
        private ClProject cProject;



        public ClassServerXML(int pNumPort, ClProject pProject)
        {
            NumPort = pNumPort; 
            ClientList = new Hashtable();
            LockObj = new Object();
            cProject = pProject;


            // Listening starts inside the constructor, so the port is bound as soon as the object
            // exists.
            this.Execute();
        }

        public int ClearClient()
        {
            lock (LockObj)
            {
                ClientList.Clear();
            }
            return 0;
        }

        #region Для обработки запроса с клиента на отправку данных 
        public void Execute()
        {
            lst = new TcpListener(NumPort);
            lst.Start();
            // Reading the bound port back matters when NumPort is 0: the system picks a free port,
            // and NumPort then holds its number.
            NumPort = ((System.Net.IPEndPoint)lst.LocalEndpoint).Port;

            lst.BeginAcceptTcpClient(ReceiveCallback, null);
        }


        public void Stop()
        {
            // After Stop, the pending EndAcceptTcpClient throws, and ReceiveCallback returns
            // without re-arming, which ends the accept loop.
            lst.Stop();
        }

        public void ReceiveCallback(IAsyncResult pAsynRes)
        {
            try
            {
                MyClient = lst.EndAcceptTcpClient(pAsynRes);
            }
            catch
            {
                return;
            }

            // A transfer that is not a whole archive document is dropped; the next one is still
            // accepted.
            try
            {
                NStream = MyClient.GetStream();

                byte[] bytes = GetInStream();
                string Buff = System.Text.Encoding.UTF8.GetString(bytes);
                int ix = Buff.IndexOf("<?xml");
                string Xstr = Buff.Substring(ix);
                XDocument arhDoc = XDocument.Parse(Xstr);

                this.AddXMLData(arhDoc);
            }
            catch
            { }

            // Accepting resumes only after the current transfer is read and merged, so a slow
            // sender delays the next client.
            lst.BeginAcceptTcpClient(ReceiveCallback, null);
        }

        public void AddXMLData(XDocument ArhDoc)
        {

            TreeData PriborObj;
            TreeData RootObj;
            TreeData VarObj;


            // The expected shape is
            // Usel/Pribor[@Name]/Arhive[@Name]/Parameter[@Name,@VarType]/Value[@Date,@Val]. A
            // missing element or attribute throws, and ReceiveCallback drops the document.
            XElement xusel = ArhDoc.Element("Usel");
            XElement xpribor = xusel.Element("Pribor");
            //Находим прибор по серийному номеру
            string sSN = xpribor.Attribute("Name").Value;
            // The device is looked up by the serial number in Pribor's Name attribute. A result of
            // 1 is treated below as a newly created device, and arhFind 1 as a new archive.
            int prbFind = cProject.RootData.GetData(sSN, 5, out PriborObj);
            XElement xArhive = xpribor.Element("Arhive");
            string sName = xArhive.Attribute("Name").Value;
            int arhFind = PriborObj.GetData(sName, 5, out RootObj);

            IEnumerable<XElement> xVarBlocks = xArhive.Elements("Parameter");
            PriborData ResArchData = new PriborData();
            string sVarName, sVarType;
            int iVarType;
            PriborData pdt;
            //Читаем каждую архивную переменную
            foreach (XElement xVar in xVarBlocks)
            {
                sVarName = xVar.Attribute("Name").Value;
                sVarType = xVar.Attribute("VarType").Value;
                iVarType = Convert.ToInt32(sVarType);
                RootObj.GetData(sVarName, 6, out VarObj);
                VarObj.Type = 6;
                VarObj.VarType = iVarType;
                VarObj.TechType = 2;
                cProject.UpdateItem(VarObj, 1);

                pdt = new PriborData();
                pdt.CurData = VarObj;
                pdt = ResArchData.AddData(VarObj, 2, VarObj.DBCode, VarObj.VarType);

                IEnumerable<XElement> xValues = xVar.Elements("Value");
                DateTime dt;
                object val;
                //Переносим архивные данные
                foreach (XElement xVal in xValues)
                {
                    // Dates use the current culture while numbers use the invariant culture, so
                    // "12.5" becomes 12.5f on any locale. A parameter whose name contains "Причин"
                    // keeps its value as text.
                    dt = DateTime.Parse(xVal.Attribute("Date").Value);
                    if (sVarName.IndexOf("Причин") < 0)
                        val = Convert.ToSingle(xVal.Attribute("Val").Value, System.Globalization.CultureInfo.InvariantCulture);
                    else val = xVal.Attribute("Val").Value;
                    pdt.CRValue.AddValue(pdt.VarType, 192, dt, System.DateTime.Now, val, null);
                }
            }

            // Only one branch runs: a new device is registered with all its content, so the
            // archive branch applies only to a known device with a new archive.
            if (prbFind == 1)
            {
                // GetData has already put the new device under the root; AddPribor appends it again.
                cProject.RootData.Items.Remove(PriborObj);
                cProject.AddPribor(PriborObj, 1);
            }
            else
                if (arhFind == 1)
                {
                    cProject.MakeDataProp(PriborObj);
                    cProject.AddArhiv(PriborObj, RootObj);
                }

            // The finally block is empty, so an exception from AddHDAData skips EndSave and
            // propagates to ReceiveCallback; the lock is still released.
            lock (CASyncRead.LockSave)
            {
                try
                {
                    cProject.AddHDAData(ResArchData, 1);
                }
                finally
                { }

                cProject.DM1.EndSave();
            }
        }

        private byte[] GetInStream()
        {
            // The buffer holds 10,000,000 bytes. Reading stops after five idle polls 100 ms apart
            // (about half a second of silence) or after 10,000,000 loop passes, idle ones
            // included. Because nRead grows by at most one per pass, it never exceeds the buffer.
            byte[] bytes = new byte[10000000];
            byte my_byte;

            int ix = 0, nRead = 0, iNoData = 0;
            bool blData, bl;

            do
            {
                blData = NStream.DataAvailable;

                if (blData == true)
                {
                    my_byte = (byte)NStream.ReadByte();
                    bytes[nRead] = my_byte;
                    nRead++;
                    iNoData = 0;
                }
                else
                {
                    iNoData++;
                    System.Threading.Thread.Sleep(100);
                }

                ix++;
                bl = (ix < 10000000) && (iNoData < 5);
            }
            while (bl);


            // Only the nRead bytes actually received are copied out.
            byte[] bytesRead = new byte[nRead];
            for (int n = 0; n < nRead; n++)
            {
                bytesRead[n] = bytes[n];
            }


            return bytesRead;
        }       
        #endregion    


    }
}
