using System;
using System.Collections.Generic;
using System.Collections;

namespace WelviDex
{
    //--------------------------------------------------------------------------------
    public class TreeDataRet
    {
	    public long TransID;	// ID транзакции
        public long CancelID;   // ID транзакции, которую нужно отменить (в результате которой упали)
        public int Mode;	// Тип лога
        public TreeLogic.TreeData CurData;	// Выполняемый объект
        public System.DateTime BegTime;    // сгенерированное время изменения начала файла ЖУ
        public System.DateTime EndTime;     // сгенерированное время изменения конца файла ЖУ
        public SortedList TreeDataList;     // Отсортированный список элементов изменения при потоковой записи ЖУ

        /// <summary>
        /// The sorted list starts empty and is filled later; mode, transaction ID and the object
        /// being executed are fixed here.
        /// </summary>
        public TreeDataRet(int pMode, long pTransID, TreeLogic.TreeData pData)
        {
            TreeDataList = new SortedList();
            Mode = pMode;
            TransID = pTransID;
            CurData = pData;
        }
    }
}
