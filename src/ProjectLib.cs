/*
 * Groups project-wide state in public fields: the current project, file paths, server name and
 * Guid arrays, property tables, interval settings and form references. The class sets nothing
 * beyond field initializers.
 */
using System.Collections.Generic;
using System.Collections;
using WelviDex.TreeLogic;
using System.Windows.Forms;
using System.Xml.XPath;
using FTD2XX_NET;
using WelviDex;
using WelviDex.TallaRen;
namespace WelviDex
{
    /// <summary>
    /// Содержит методы и свойства работы с проектом
    /// </summary>
    public class ProjectLib
    {
        #region Переменные

        public ClProject CProject;
        public string InitPath;
        public string InitRepPath;
        public string MonthVedPath;
        /// <summary>
        /// These four integers start at zero; later fields have no initializer and default to zero
        /// or null.
        /// </summary>
        public int MaxDataCode = 0;
        public int ProjectExist = 0;
        public int ClosingMode = 0;
        public int LastRec_ReadTime = 0;

        public int LastRecRemove;                

        public int nTCPPort;
        public int iRedrawInterface;

        public string[] ServersDA;
        public string[] ServersDAGuid;
        public string[] ServersHDA;
        public string[] ServersHDAGuid;


        /// <summary>
        /// These SortedList fields have no initializer, so they are null until assigned and must be
        /// created before use.
        /// </summary>
        public SortedList PropBranch;
        public SortedList PropItem;
        public SortedList PropHDA;
        public SortedList PropDA;
        public SortedList PropProject;

        public int FirstIntervalHour;
        public int FirstIntervalDay;
        public int FirstIntervalMonth;
        public int IntervalCurr;
        public int IntervalHour;
        public int IntervalDay;
        public int IntervalMonth;

        public OPCClient.MainForm CMainForm;
        public ColWidth MColWidth;
        public ClassServerXML CXMLServer;

        #endregion

        public void UpdateBase()
        { 
        }
 
    }

}
