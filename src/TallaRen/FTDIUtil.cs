/*
 * Drives a peripheral by bit-banging the pins of an FTDI USB adapter. Init_USB opens the adapter
 * and puts it in synchronous bit-bang mode. It also fills two template frames, W_Buf and DW_Buf,
 * in which each odd/even byte pair is one clock cycle. Set_Par and Get_Par change only the SDO bit
 * of the W_Buf pairs to send a direction flag, a five-bit address and a data byte; Get_Par then
 * rebuilds a byte from the SDI bit of the samples returned. RW_Buf does the same for a bare data
 * byte through DW_Buf. The templates are filled only by Init_USB, so it must succeed before any
 * exchange, and the shared buffers mean exchanges must not overlap.
 */
using System;
using System.Windows.Forms;

namespace WelviDex.TallaRen
{
    public class FTDIUtil
    {
        #region Описания линий интерфейса

        /// <summary>
        /// Pin bit masks: SDO (field below) is driven to send a bit, SDI is tested in returned
        /// samples to read one, IRQ is tested by Get_Flag, and SCK is the one bit in which the two
        /// alternating template values written by Init_USB differ.
        /// </summary>
        private const short SDI = 0x08;
        private const byte  SCK = 0x04;
        private const byte  CSC = 0x01;
        private const byte  CSD = 0x40;
        private const byte  IRQ = 0x20;

        #endregion

        
        public ClassLog             CLog;
        public string               sConnPrivate;

        /// <summary>
        /// 37-byte frame for Set_Par and Get_Par: index 0 and 34..36 hold fixed levels and 1..33
        /// alternate two values, so each bit spans an odd/even pair; pair 3-4 carries the direction
        /// flag, 5-14 the address and 17-32 the data.
        /// </summary>
        private byte[]              W_Buf;           // буфер записи
        /// <summary>
        /// Samples returned for one W_Buf frame; Get_Par takes the data byte from the SDI bit of
        /// odd indices 19 to 33.
        /// </summary>
        private byte[]              R_Buf;           // буфер чтения
        private byte[]              DR_Buf;          //буфер получения данных с адаптера 
        /// <summary>
        /// 21-byte template for RW_Buf; only its first 20 bytes are written, and DR_Buf receives
        /// the 20 samples that come back.
        /// </summary>
        private byte[]              DW_Buf;          //буфер для записи на адаптер
        private byte[]		        WriteBuf;
        private byte[]	            ReadBuf;
        /// <summary>
        /// Set true only when Init_USB gets through every step.
        /// </summary>
        private bool                OpenUSB;         // Флаг открытия порта
        private FTD2XX_NET.FTDI     cftdi;
        /// <summary>
        /// Init_USB uses this field; Set_Par declares a local of the same name, which hides it
        /// there.
        /// </summary>
        private uint	            FT_Q_Bytes;      // Байт в очереди на обмен Usb
        /// <summary>
        /// The only bit the encoders change in each pair, so every other pin level in a frame comes
        /// from the template.
        /// </summary>
        private byte                SDO = 0x10;      // Описание линий интерфейса

        public int bP = 0;

        #region Методы

        /// <summary>
        /// Keeps the passed adapter object and allocates zeroed buffers; the frames stay zero until
        /// Init_USB fills them, and Init_USB also replaces cftdi with a new adapter object, so the
        /// caller's variable does not follow it.
        /// </summary>
        public FTDIUtil(ref FTD2XX_NET.FTDI pftdi)
        {
            cftdi   = pftdi;
            W_Buf   = new byte[37]; 
            R_Buf   = new byte[37];
            
            WriteBuf = new byte [ 100 ] ;
	        ReadBuf  = new byte [ 100 ] ;
            
	        DW_Buf	= new byte[21];
	        DR_Buf  	= new byte[21];

        }
        //Установка параметра по заданному адресу.
        public void Set_Par(byte Addr,byte Par, int FlagRead)
        {
            FTD2XX_NET.FTDI.FT_STATUS ftStatus;
 	        uint  ftRead = 0;
            uint  ftBytesRead = 0;
            uint  FT_Q_Bytes = 0;

	        // Clearing SDO in pair 3-4 marks a write; Get_Par sets the same pair to mark a read.
	        W_Buf[3] = (byte)(W_Buf[3] & ~SDO) ;			
	        W_Buf[4] = (byte)(W_Buf[4] & ~SDO) ;

 	        SetAddr(Addr);
	        SetData(Par);

 	        // In synchronous bit-bang mode each written byte queues one sampled byte, so 37
 	        // samples come back that a write has no use for.
 	        ftStatus = cftdi.Write(W_Buf,37,ref	ftRead);
	        ftStatus = cftdi.GetRxBytesAvailable(ref FT_Q_Bytes);
            
            // The 1 ms pause lets the samples arrive before Purge with mask 1, the library's
            // receive-buffer flag, discards them, so they are not left ahead of a later read.
            System.Threading.Thread.Sleep(1);
            cftdi.Purge(1);
        }
        //Чтение параметра по заданному адресу.
        public byte Get_Par(byte Addr)
        {
            uint    Status;
            byte    rPar=0;
            
            // Setting SDO in pair 3-4 marks a read. SetData(0) then clears the data pairs so the
            // data bits of an earlier Set_Par are not sent again.
            W_Buf[3] = (byte)(W_Buf[3] | SDO) ;			
            W_Buf[4] = (byte)(W_Buf[4] | SDO) ;
            
            SetAddr(Addr);
            SetData(0);
            
            uint ftRead = 0;
            uint ftBytesRead = 0;
            // Stale samples are drained into a throwaway buffer before writing so that the
            // following read lines up with this frame.
            cftdi.GetRxBytesAvailable(ref ftBytesRead);
            if (ftBytesRead != 0)
                cftdi.Read(new byte[ftBytesRead], ftBytesRead, ref ftRead);
            cftdi.Write(W_Buf, 37, ref ftRead);
            // Status holds the number of bytes written, not a library status; with nothing written
            // no read is made and the method returns 0.
            Status = ftRead;
            if (Status != 0)
                cftdi.Read(R_Buf, 37, ref ftRead);

            if (Status != 0) 
            {
                // Bits are read most significant first from odd samples 19 to 33, each one pair
                // after the pair that sent the matching data bit; for example, SDI set only in
                // R_Buf[19] and R_Buf[33] gives 0x81.
                if ((R_Buf[33] & SDI) != 0)
                    rPar |= 0x01;
                if ((R_Buf[31] & SDI) != 0)  
                    rPar |= 0x02;
                if ((R_Buf[29] & SDI) != 0)  
                    rPar |= 0x04;
                if ((R_Buf[27] & SDI) != 0)  
                    rPar |= 0x08;
                if ((R_Buf[25] & SDI) != 0)  
                    rPar |= 0x10;
                if ((R_Buf[23] & SDI) != 0)  
                    rPar |= 0x20;
                if ((R_Buf[21] & SDI) != 0)  
                    rPar |= 0x40;
                if ((R_Buf[19] & SDI) != 0)  
                    rPar |= 0x80;
                
            }

            return rPar;
        }

        // Преобразование из физического адреса в байт для передачи по FTDI
        private void SetAddr(byte Addr) {
            // Puts the five low address bits into W_Buf pairs, most significant first: bit 4 goes
            // to 5-6 and bit 0 to 13-14. Both bytes of a pair get the same SDO level, so the bit
            // holds through both clock phases. Bits 5 to 7 of Addr are ignored. Example: Addr 0x12
            // sets SDO in 5-6 and 11-12 and clears it in the other three pairs.
            if ((Addr & 0x01) == 0) {
                W_Buf[13] = (byte)(W_Buf[13] & ~SDO);
                W_Buf[14] = (byte)(W_Buf[14] & ~SDO);
            }
            else {
                W_Buf[13] = (byte)(W_Buf[13] | SDO);
                W_Buf[14] = (byte)(W_Buf[14] | SDO);
            }
            if ((Addr & 0x02) == 0) {
                W_Buf[11] = (byte)(W_Buf[11] & ~SDO);
                W_Buf[12] = (byte)(W_Buf[12] & ~SDO);
            }
            else {
                W_Buf[11] = (byte)(W_Buf[11] | SDO);
                W_Buf[12] = (byte)(W_Buf[12] | SDO);
            }
            if ((Addr & 0x04) == 0) {
                W_Buf[9] = (byte)(W_Buf[9] & ~SDO);
                W_Buf[10] = (byte)(W_Buf[10] & ~SDO);
            }
            else {
                W_Buf[9] = (byte)(W_Buf[9] | SDO);
                W_Buf[10] = (byte)(W_Buf[10] | SDO);
            }
            if ((Addr & 0x08) == 0) {
                W_Buf[7] = (byte)(W_Buf[7] & ~SDO);
                W_Buf[8] = (byte)(W_Buf[8] & ~SDO);
            }
            else {
                W_Buf[7] = (byte)(W_Buf[7] | SDO);
                W_Buf[8] = (byte)(W_Buf[8] | SDO);
            }
            if ((Addr & 0x10) == 0) {
                W_Buf[5] = (byte)(W_Buf[5] & ~SDO);
                W_Buf[6] = (byte)(W_Buf[6] & ~SDO);
            }
            else {
                W_Buf[5] = (byte)(W_Buf[5] | SDO);
                W_Buf[6] = (byte)(W_Buf[6] | SDO);
            }
            return;
        }
        // Преобразование из физических данных в байт для передачи по FTDI
        private void SetData(byte Data) {
            // Puts Data into W_Buf pairs 17-18 (bit 7) through 31-32 (bit 0), most significant
            // first; for example, 0xA0 sets SDO in 17-18 and 21-22 only.
            if ((Data & 0x01) == 0) {
                W_Buf[31] = (byte)(W_Buf[31] & ~SDO);
                W_Buf[32] = (byte)(W_Buf[32] & ~SDO);
            }
            else {
                W_Buf[31] = (byte)(W_Buf[31] | SDO);
                W_Buf[32] = (byte)(W_Buf[32] | SDO);
            }
            if ((Data & 0x02) == 0) {
                W_Buf[29] = (byte)(W_Buf[29] & ~SDO);
                W_Buf[30] = (byte)(W_Buf[30] & ~SDO);
            }
            else {
                W_Buf[29] = (byte)(W_Buf[29] | SDO);
                W_Buf[30] = (byte)(W_Buf[30] | SDO);
            }
            if ((Data & 0x04) == 0) {
                W_Buf[27] = (byte)(W_Buf[27] & ~SDO);
                W_Buf[28] = (byte)(W_Buf[28] & ~SDO);
            }
            else {
                W_Buf[27] = (byte)(W_Buf[27] | SDO);
                W_Buf[28] = (byte)(W_Buf[28] | SDO);
            }
            if ((Data & 0x08) == 0) {
                W_Buf[25] = (byte)(W_Buf[25] & ~SDO);
                W_Buf[26] = (byte)(W_Buf[26] & ~SDO);
            }
            else {
                W_Buf[25] = (byte)(W_Buf[25] | SDO);
                W_Buf[26] = (byte)(W_Buf[26] | SDO);
            }
            if ((Data & 0x10) == 0) {
                W_Buf[23] = (byte)(W_Buf[23] & ~SDO);
                W_Buf[24] = (byte)(W_Buf[24] & ~SDO);
            }
            else {
                W_Buf[23] = (byte)(W_Buf[23] | SDO);
                W_Buf[24] = (byte)(W_Buf[24] | SDO);
            }
            if ((Data & 0x20) == 0) {
                W_Buf[21] = (byte)(W_Buf[21] & ~SDO);
                W_Buf[22] = (byte)(W_Buf[22] & ~SDO);
            }
            else {
                W_Buf[21] = (byte)(W_Buf[21] | SDO);
                W_Buf[22] = (byte)(W_Buf[22] | SDO);
            }
            if ((Data & 0x40) == 0) {
                W_Buf[19] = (byte)(W_Buf[19] & ~SDO);
                W_Buf[20] = (byte)(W_Buf[20] & ~SDO);
            }
            else {
                W_Buf[19] = (byte)(W_Buf[19] | SDO);
                W_Buf[20] = (byte)(W_Buf[20] | SDO);
            }
            if ((Data & 0x80) == 0) {
                W_Buf[17] = (byte)(W_Buf[17] & ~SDO);
                W_Buf[18] = (byte)(W_Buf[18] & ~SDO);
            }
            else {
                W_Buf[17] = (byte)(W_Buf[17] | SDO);
                W_Buf[18] = (byte)(W_Buf[18] | SDO);
            }
            return;
        }

        //Сделать инициализацию платформы;
        //Установить все параметры адаптера для обмена.
        //Сформировать пакет для передачи параметров.
        public bool Init_USB()
        {
            uint    Val = 0;
            FTD2XX_NET.FTDI.FT_STATUS   Status;
            Int32   i;
            bool    rVal = false;

            // A new adapter object replaces the one given to the constructor, and CyclePort and
            // Rescan are called on it before any device is opened.
            cftdi        = new FTD2XX_NET.FTDI();

            cftdi.GetLibraryVersion(ref Val);

            FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE[] Info = new FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE[10];

            cftdi.CyclePort();
            cftdi.Rescan();
            // Every early return below happens while OpenUSB is still false, so a false result
            // always leaves it false.
            OpenUSB    = false;

            // Direction byte for SetBitMode: pins whose mask bit is 1 become outputs.
            byte    Mask = ProtData.Lo(0xffffffd7);
            uint    ftDeviceCount = 0;
            uint ftBytesRead = 0;

            cftdi.GetNumberOfDevices(ref ftDeviceCount);
            
            Status = cftdi.GetDeviceList(Info);
            if (Status != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                return rVal;

            // Opens the device by its USB description string; if no device matches, the method
            // returns false.
            Status = cftdi.OpenByDescription("KARAT USB RADIO");
            if (Status != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                return rVal;

            Status = cftdi.SetBaudRate(125000);
            if (Status != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                return rVal;
            
            // A 2 ms latency timer makes the adapter return small batches of samples quickly.
            Status = cftdi.SetLatency(2);
            if (Status != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                return rVal;
           
            Status = cftdi.GetRxBytesAvailable(ref FT_Q_Bytes);
            if (Status != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                return rVal;

            // Stale input is read out before bit-bang mode starts, so later reads begin with
            // samples of their own frames.
            if (FT_Q_Bytes != 0)
                cftdi.Read(R_Buf, FT_Q_Bytes, ref ftBytesRead);

            // Mode 0x04 is the library's synchronous bit-bang mode: every byte written sets the
            // output pins and yields one byte of sampled pin states, which Get_Par and RW_Buf read
            // back.
            Status = cftdi.SetBitMode(Mask,0x04);
            if (Status != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
	            return rVal;
            
            // Read timeout 1000 ms, write timeout 2000 ms.
            Status = cftdi.SetTimeouts(1000,2000);
            if (Status != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                return rVal;

            // One byte sets the starting pin levels; if it is not written, the method returns
            // false.
            WriteBuf[0] = (byte)'I';
            
            Status = cftdi.Write(WriteBuf,1,ref ftBytesRead);

            if (ftBytesRead == 0)
	            return rVal;

            // Builds the W_Buf template: indices 1..33 alternate 'H' (odd) and 'L' (even), two
            // values that differ only in the SCK bit 0x04, so each odd/even pair is one clock
            // cycle into which SDO is later set per bit.
            for (i=1; i<=33; i++) 
            {	
                W_Buf[i] = (byte)'H';
                if (i % 2 == 0) W_Buf[i] = (byte)'L';
            }

            W_Buf[0]  = (byte)'H';
            W_Buf[34] = (byte)'I';
            W_Buf[35]  = (byte)'I';
            W_Buf[36]  = (byte)'I';

            // DW_Buf gets the same layout for indices 1..17, with 0x09 on odd and 0x0D on even
            // indices (again differing only in 0x04), and fixed values at 0 and 18..20.
            for (i=1; i<=17; i++) 
            {	
                DW_Buf[i] = 0x09;
                if (i % 2 == 0)
	                DW_Buf[i] = 0x0D;
            }
	
            DW_Buf[0]  = 0x09;
            DW_Buf[18] = (byte)'I';
            DW_Buf[19]  = (byte)'I';
            DW_Buf[20]  = (byte)'I';
	
            OpenUSB	   = true;
            rVal = true;
	
            return rVal;
        }

        //Закрыть связь с адаптером.
        public void Close_USB()
        {
            cftdi.Close();
        }
        //Служебная функция для работы в районе Ф.Л. AADR10MD1
        public int RW_Buf(byte Data, out byte RByte )
        {
            // Returns 0 with the received byte in RByte, or -1 if draining, writing or reading
            // reports a status other than FT_OK; RByte stays 0 when no samples were read.
            RByte = 0;
            int rVal = 0;
            uint ftRead = 0;
            uint ftBytesRead = 0;
            byte rPar=0;

            // Data bits go into DW_Buf pairs most significant first: bit 7 in 1-2 down to bit 0 in
            // 15-16.
            if ((Data & 0x01) == 0) 
            {
                DW_Buf[15] = (byte)(DW_Buf[15] & ~SDO) ;
                DW_Buf[16] = (byte)(DW_Buf[16] & ~SDO) ;
            } else 
            {
                DW_Buf[15] = (byte)(DW_Buf[15] | SDO) ;    
                DW_Buf[16] = (byte)(DW_Buf[16] | SDO) ;    
            }
            if ((Data & 0x02) == 0)
            {
                DW_Buf[13] = (byte)(DW_Buf[13] & ~SDO);    
                DW_Buf[14] = (byte)(DW_Buf[14] & ~SDO);    
            } else 
            {               
                DW_Buf[13] = (byte)(DW_Buf[13] | SDO);     
                DW_Buf[14] = (byte)(DW_Buf[14] | SDO);     
            }
            if ((Data & 0x04) == 0) 
            {
                DW_Buf[11] = (byte)(DW_Buf[11] & ~SDO) ;
                DW_Buf[12] = (byte)(DW_Buf[12] & ~SDO) ;
            } else 
            {
                DW_Buf[11] =(byte)(DW_Buf[11] | SDO)   ;
                DW_Buf[12] =(byte)(DW_Buf[12] | SDO)   ;
            }
            if ((Data & 0x08) == 0) 
            {
                DW_Buf[9] = (byte)(DW_Buf[9] & ~SDO) ;
                DW_Buf[10] =(byte)(DW_Buf[10] & ~SDO);
            } else 
            {
                DW_Buf[9] = (byte)(DW_Buf[9] | SDO)  ;
                DW_Buf[10] =(byte)(DW_Buf[10] | SDO) ;
            }
            if ((Data & 0x10) == 0) 
            {
                DW_Buf[7] = (byte)(DW_Buf[7] & ~SDO) ;
                DW_Buf[8] = (byte)(DW_Buf[8] & ~SDO) ;
            } else 
            {
                DW_Buf[7] = (byte)(DW_Buf[7] | SDO)  ;
                DW_Buf[8] = (byte)(DW_Buf[8] | SDO)  ;
            }
            if ((Data & 0x20) == 0) 
            {
                DW_Buf[5] =  (byte)(DW_Buf[5] & ~SDO) ;
                DW_Buf[6] = (byte)(DW_Buf[6] & ~SDO) ;
            } else 
            {
                DW_Buf[5] = (byte)(DW_Buf[5] | SDO) ;
                DW_Buf[6] = (byte)(DW_Buf[6] | SDO) ;
            }
            if ((Data & 0x40) == 0) 
            {
                DW_Buf[3] = (byte)(DW_Buf[3] & ~SDO) ;
                DW_Buf[4] = (byte)(DW_Buf[4] & ~SDO) ;
            } else 
            {
                DW_Buf[3] = (byte)(DW_Buf[3] | SDO) ;
                DW_Buf[4] = (byte)(DW_Buf[4] | SDO) ;
            }
            if ((Data & 0x80) == 0) 
            {
                DW_Buf[1] = (byte)(DW_Buf[1] & ~SDO) ;
                DW_Buf[2] = (byte)(DW_Buf[2] & ~SDO) ;
            } else 
            {
                DW_Buf[1] = (byte)(DW_Buf[1] | SDO) ;
                DW_Buf[2] = (byte)(DW_Buf[2] | SDO) ;
            }
            byte[] Buf;
            uint QBytes = 0;

            // Draining what is already queued means DR_Buf receives the samples of this write
            // only.
            FTD2XX_NET.FTDI.FT_STATUS Status = cftdi.GetRxBytesAvailable(ref QBytes) ;

            uint ftPurged = 0;
            if (QBytes != 0) 
            {
                Buf = new byte[QBytes];
                Status = cftdi.Read(Buf,QBytes,ref ftPurged);
                if (Status != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                    return -1;
            }

            // Only 20 bytes are sent, so DW_Buf[20] never goes out; the read asks for the same 20
            // samples.
            Status = cftdi.Write(DW_Buf,20,ref ftRead);
                
            if (Status != FTD2XX_NET.FTDI.FT_STATUS.FT_OK) 
                return -1;

            if (ftRead != 0)
                Status = cftdi.Read(DR_Buf,20,ref ftBytesRead);

            if (Status != FTD2XX_NET.FTDI.FT_STATUS.FT_OK) 
                return -1;

            if (ftBytesRead != 0) 
            {
                // Bit 7 comes from DR_Buf[3] and bit 0 from DR_Buf[17], each sample one pair after
                // the pair that sent the same bit.
                if ((DR_Buf[17] & SDI) != 0)
                    rPar |= 0x01;
                if ((DR_Buf[15] & SDI) != 0)
                    rPar |= 0x02;
                if ((DR_Buf[13] & SDI) != 0)
                    rPar |= 0x04;
                if ((DR_Buf[11] & SDI) != 0) 
                    rPar |= 0x08;
                if ((DR_Buf[9] & SDI) != 0) 
                    rPar |= 0x10;
                if ((DR_Buf[7] & SDI) != 0) 
                    rPar |= 0x20;
                if ((DR_Buf[5] & SDI) != 0) 
                    rPar |= 0x40;
                if ((DR_Buf[3] & SDI) != 0)
                    rPar |= 0x80;               
            }

            RByte = rPar;

            return 0;
        }
        //Определить состояние входного сигнала F платформы.
        public bool Get_Flag()
        {
            byte   PinStates=0;

            // GetPinStates reads the current pin levels; the result is true when the IRQ bit 0x20
            // is high.
            cftdi.GetPinStates(ref PinStates);

            if ((PinStates & IRQ) != 0)
                return true;
            else
                return false;
        }

        #endregion
    }
}
