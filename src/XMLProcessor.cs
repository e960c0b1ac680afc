/*
 * Reads one archive export shaped as Usel, Pribor, Arhive, Parameter and Value elements into the
 * project tree and its stored history. Device, archive and parameter nodes are looked up by name
 * with GetData, and each parameter node is marked as an archive group and pushed to the project.
 * Every non-empty value is collected into a single PriborData batch. After the loop, a device or
 * archive that the lookup reported as missing is registered, and the batch is then saved under a
 * shared lock.
 */
using System;
using System.Collections.Generic;

using WelviDex.TreeLogic;
using System.Xml.Linq;

namespace WelviDex
{
    public class XMLProcessor
    {
        public ClProject cProject;

        /// <summary>
        /// Добавление данных в архив в структуру данных ПО
        /// </summary>
        /// <param name="ArhDoc">Документ с данными</param>
        public void AddXMLData(XDocument ArhDoc)
        {
            XElement xUsel = ArhDoc.Element("Usel");
            
            XElement xPribor = xUsel.Element("Pribor");
            string sPribor = xPribor.Attribute("Name").Value;
            TreeData nPrb;
            // The result is kept until after the loop: a return of 1 makes the device get added to
            // the project, while nPrb is used straight away in either case.
            int prbFind = cProject.RootData.GetData(sPribor, TreeLevels.Project, out nPrb);

            XElement xArhive = xPribor.Element("Arhive");
            string sArhive = xArhive.Attribute("Name").Value;
            TreeData nArhiv;
            // The archive is looked up under the device node, and arhFind is only checked when the
            // device lookup did not return 1.
            int arhFind = nPrb.GetData(sArhive, TreeLevels.Project, out nArhiv);
            
            
            IEnumerable<XElement> xParNodes = xArhive.Elements("Parameter");

            TreeData nParGrp;

            TallaRen.PriborData AllAddedData = new TallaRen.PriborData();

            foreach (XElement xParNode in xParNodes) // Параметры
            {
                string sParam = xParNode.Attribute("Name").Value;
                string sVarType = xParNode.Attribute("VarType").Value;
                int VarType = Convert.ToInt32(sVarType); // Тип переменной

                // The return value is ignored, and the node's type, variable type and tech type
                // are overwritten on every import before UpdateItem.
                nArhiv.GetData(sParam, TreeLevels.ParGrp, out nParGrp);
                nParGrp.Type = TreeLevels.ParGrp;
                nParGrp.VarType = VarType;
                nParGrp.TechType = TechGrpTypes.Archiv;
                cProject.UpdateItem(nParGrp, TreeChangeTypes.Base);

                TallaRen.PriborData ParamData = new TallaRen.PriborData();
                ParamData.CurData = nParGrp;
                // Values go into the object that AddData returns, which AllAddedData holds, so
                // they reach the batch saved at the end.
                ParamData = AllAddedData.AddData(nParGrp, TallaRen.ChanelType.Archive, nParGrp.DBCode, nParGrp.VarType);

                IEnumerable<XElement> xValueNodes = xParNode.Elements("Value");
                foreach (XElement xValueNode in xValueNodes) // Значения параметра
                {
                    // DateTime.Parse reads these attributes with the current culture.
                    DateTime ParDate = DateTime.Parse(xValueNode.Attribute("Date").Value);
                    DateTime ParLDate = DateTime.Parse(xValueNode.Attribute("LocalDate").Value);

                    object ValueAdd;
                    
                    // Parameter names containing "Причин" keep their value as text, and all others
                    // are parsed as a float.
                    if (sParam.IndexOf("Причин")<0) // Не строковые (не реле)
                    {
                        string sVal = xValueNode.Attribute("Val").Value;
                        int iPoint = sVal.IndexOf(".");
                        // Digits are cut to four after the point; for example "12.345678" has the
                        // point at 2 and length 9, so Substring(0, 7) gives "12.3456".
                        if (iPoint>0 && (sVal.Length - iPoint > 5)) sVal = sVal.Substring(0, iPoint + 5);

                        // The value is written with a "." decimal, whatever the machine's culture.
                        if (sVal != "")
                            ValueAdd = Convert.ToSingle(sVal, System.Globalization.CultureInfo.InvariantCulture);
                        else
                            ValueAdd = null;
                    }
                    else
                    {
                        if (xValueNode.Attribute("Val").Value != "") ValueAdd = xValueNode.Attribute("Val").Value;
                        else ValueAdd = null;
                    }
                    // Empty values are skipped and add no entry to the batch.
                    if (ValueAdd != null)
                    {
                        ParamData.CRValue.AddValue(
                            ParamData.VarType, TallaRen.StatusValue.StatusGood,
                            ParDate, ParLDate, ValueAdd, null);
                    }
                }
            }
            if (prbFind == 1) // прибор не найден, добавление прибора в проект
            {
                cProject.AddPribor(nPrb, TreeChangeTypes.Base);
            }
            else
            {
                if (arhFind == 1) // архив не найден, добавление архива в проект (со структурой данных)
                {
                    cProject.MakeDataProp(nPrb);
                    cProject.AddArhiv(nPrb, nArhiv);
                }
            }

            // The HDA save and EndSave run as one step while holding CASyncRead.LockSave.
            lock (TallaRen.CASyncRead.LockSave)
            {
                cProject.AddHDAData(AllAddedData, TallaRen.HDAAddTypes.Safe);
                cProject.DM1.EndSave();
            }
        }
    }
}
