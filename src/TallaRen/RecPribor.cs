/*
 * Plain record types for a device, a connection and a read value, with no behaviour of their own.
 */
using System;

namespace WelviDex.TallaRen
{
    public class RecPribor
    {
        /// <summary>
        /// The address is a single byte, so it ranges from 0 to 255.
        /// </summary>
        public byte    PriborAddr;
        public byte    PriborType;
        public string  PriborName;
        public string  SerialName;
    }

    public class  RecConnection
    {
        public string   ConnName;
        public int      ConnType;
        public string   ConnPort;
        public string   TelNum;
        public string   IPAddr;
    }

    public class RecData 
    {
        private int                 ParCode;
        private int                 ParType;
        private string              ParName;
        private DateTime            PrbDate;
        private object              Value;
        private int                 iCount;
        private System.Collections.ArrayList Items;
    }
}
