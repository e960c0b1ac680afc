/*
 * Writes timestamped text lines and hex dumps of bytes to append-mode log files beside the
 * executable: a work log, warnings, errors, a channel log and a TCP server log under Logs, plus
 * one file per connection name, kept in a hashtable. The single counter nPos tracks how many bytes
 * the byte-at-a-time dumps have put on the current line. Text writers check it and end an
 * unfinished byte line first. AddLog must register a connection name before the ByCan methods
 * write to it, and CloseLogCanal closes and forgets that file. CloseLog closes the fixed files.
 * Only WriteLogTCP takes a lock.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Collections;
namespace WelviDex
{
    public class ClassLog
    {
        StreamWriter cWr;
        StreamWriter cWrWarn;
        StreamWriter cWrError;
        StreamWriter cWrCanal;
        StreamWriter cWrTCP;
        public string sVer = "";
        /// <summary>
        /// Maps a connection name to its open StreamWriter. AddLog fills it and CloseLogCanal
        /// empties it.
        /// </summary>
        Hashtable MCanalLog;
        public static int bWriteLog;
		/// <summary>
		/// Bytes written so far on the current incremental hex line, 0 meaning the next byte starts
		/// a new line. It is one counter for every writer, so a text line or dump to any file
		/// resets it.
		/// </summary>
		int nPos;
        /// <summary>
        /// Only WriteLogTCP locks on this; the other writers take no lock.
        /// </summary>
        object LockObj;
        public ClassLog()
		{
            // Written into the first line of every per-connection log by AddLog.
            sVer = Application.ProductVersion;
            MCanalLog = new Hashtable();
            string cDir = Path.GetDirectoryName( Application.ExecutablePath);
            try
            {
                // A file that cannot be opened leaves its writer null; the text writers then skip
                // silently, while the general hex dumps would dereference the null writer.
                cWrCanal = new StreamWriter(cDir + "\\LogCanal.txt", true, Encoding.Default);
                cWrCanal.AutoFlush = true;
            }
            catch
            {
                MessageBox.Show("Ошибка при создании файла лога. Проверьте доступность файлов", "Сообщение программы",
                                 MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            // The Logs folder must exist before the TCP log and the per-connection logs are opened
            // inside it.
            if( !Directory.Exists(cDir + "\\Logs"))
                Directory.CreateDirectory(cDir + "\\Logs");

            try
            {
			    // Each file is opened for appending in the system default ANSI encoding, with
			    // AutoFlush so every write reaches the disk at once.
			    cWr = new StreamWriter(cDir + "\\LogWork.txt", true, Encoding.Default);
			    cWr.AutoFlush = true;
            }
            catch
            {
                MessageBox.Show("Ошибка при создании файла лога. Проверьте доступность файлов", "Сообщение программы",
                                 MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            try
            {
			    cWrWarn = new StreamWriter(cDir + "\\LogWarning.txt", true, Encoding.Default);
                cWrWarn.AutoFlush = true;
            }
            catch
            {
                MessageBox.Show("Ошибка при создании файла лога. Проверьте доступность файлов", "Сообщение программы",
                                 MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            try
            {
			    cWrError = new StreamWriter(cDir + "\\LogError.txt", true, Encoding.Default);
                cWrError.AutoFlush = true;
            }
            catch
            {
                MessageBox.Show("Ошибка при создании файла лога. Проверьте доступность файлов", "Сообщение программы",
                                 MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            try
            {
                cWrTCP = new StreamWriter(cDir + "\\Logs\\LogTCPServer.txt", true, Encoding.Default);
                cWrTCP.AutoFlush = true;
            }
            catch
            {
                MessageBox.Show("Ошибка при создании файла лога. Проверьте доступность файлов", "Сообщение программы",
                                 MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
			nPos = 0;
            LockObj = new object();
		}
		
		/// <summary>
		/// Closes only the fixed files and skips any that never opened; per-connection writers stay
		/// open until CloseLogCanal.
		/// </summary>
		public void CloseLog()
		{
			cWrCanal?.Close();
			cWrWarn?.Close();
			cWrError?.Close();
			cWr?.Close();
            cWrTCP?.Close();
		}
		
		public void WriteLog(string pMess)
		{
			if( cWr != null)
			{
                // If a byte dump left its line unfinished, that line is ended first so the message
                // starts on a fresh line. Timestamps use day.month.two-digit-year and time to
                // milliseconds.
                if (nPos > 0)
                {
                    cWr.WriteLine("");
                    nPos = 0;
                }
				cWr.WriteLine(DateTime.Now.ToString( "dd.MM.yy HH:mm:ss.fff" ) + " | " + pMess );
				cWr.Flush();
			}
		}

        public void WriteLogTCP(string pMess)
        {
            if (cWrTCP != null)
            { lock (LockObj)
                {
                if (nPos > 0)
                {
                    cWrTCP.WriteLine("");
                    nPos = 0;
                }
                cWrTCP.WriteLine(DateTime.Now.ToString("dd.MM.yy HH:mm:ss.fff") + " | " + pMess);
                cWrTCP.Flush();
            }}
        }

		public void WriteLogCanal(string pMess)
		{
			if( cWrCanal != null)
			{
                if (nPos > 0)
                {
                    cWrCanal.WriteLine("");
                    nPos = 0;
                }
				cWrCanal.WriteLine(DateTime.Now.ToString( "dd.MM.yy HH:mm:ss.fff" ) + " | " + pMess );
				cWrCanal.Flush();
			}
		}
		
		/// <summary>
		/// Uses the culture's default DateTime text, without milliseconds, and does not end a
		/// pending byte line.
		/// </summary>
		public void WriteWarning(string pMess)
		{
			if( cWrWarn != null)
				cWrWarn.WriteLine(DateTime.Now + " | " + pMess );
		}

		public void WriteError(string pMess)
		{
			if( cWrError != null)
				cWrError.WriteLine(DateTime.Now + " | " + pMess );
		}
		
		/// <summary>
		/// Puts the first pCount bytes on one bracketed line with the count after it: bytes 0x01
		/// and 0xAB with pCount 2 give "[01 AB ] (2)". pCount larger than the array throws
		/// IndexOutOfRangeException.
		/// </summary>
		public void WriteLineHex(byte[] pMess, int pCount)
		{
			if( nPos != 0)
			{
				cWrCanal.WriteLine("");
				nPos = 0;
			}
			cWrCanal.Write(DateTime.Now.ToString( "dd.MM.yy HH:mm:ss.fff" ) + " | [");
			for( int i = 0; i < pCount; i++)
			{
				cWrCanal.Write(pMess[i].ToString("X2") + " ");
			}
			cWrCanal.WriteLine("] (" + pCount.ToString() + ")");
		}

		/// <summary>
		/// Builds a dump one byte per call: a timestamp starts each line and every byte is two hex
		/// digits and two spaces. On the 16th byte nPos reaches 16, the line ends and the count
		/// restarts.
		/// </summary>
		public void WriteByteHex(byte pByte)
		{
			if( nPos == 0)
			{
				cWrCanal.Write(DateTime.Now.ToString( "dd.MM.yy HH:mm:ss.fff" ) + " | ");
			}
			cWrCanal.Write(pByte.ToString("X2") + "  ");
			nPos ++;
			if( nPos > 15)
			{
				cWrCanal.WriteLine("");
				nPos = 0;
			}
		}
		
		public void WriteLogByCan(string sConn,string pMess)
		{
            // A null name is rejected because the Hashtable indexer throws on a null key. An
            // unregistered name returns null, so nothing is written.
            if (sConn != null)
            { 
            StreamWriter cWrC = (StreamWriter)MCanalLog[sConn];
			if( cWrC != null)
			{
                if (nPos > 0)
                {
                    cWrC.WriteLine("");
                    nPos = 0;
                }
                cWrC.WriteLine(DateTime.Now.ToString( "dd.MM.yy HH:mm:ss.fff" ) + " | " + pMess );
				cWrC.Flush();
			}
            }
		}		

		public void AddLog(string sConn)
		{
            try
            { 
            
			string cDir = Path.GetDirectoryName( Application.ExecutablePath);
			
			// The local cWr hides the field of the same name, so the work log is untouched. Any
			// failure, such as a file already held open, is swallowed and nothing new is
			// registered.
			StreamWriter cWr = new StreamWriter(cDir + "\\Logs\\Log_"  + sConn + ".txt", true, Encoding.Default);
			cWr.AutoFlush = true;
			MCanalLog.Add(sConn,cWr);
			cWr.WriteLine(DateTime.Now.ToString( "dd.MM.yy HH:mm:ss.fff" ) + " | Лог версии " + sVer);
            }
            catch
            {}

		}
		
		public void CloseLogCanal(string sConn)
		{
            try
            { 
			// An unknown name yields null, Close then throws, and the catch turns the call into a
			// no-op.
			StreamWriter cWrC = (StreamWriter)MCanalLog[sConn];
			cWrC.Close();
			MCanalLog.Remove(sConn);
            }
            catch
            {
            }
		}
		
		/// <summary>
		/// Wraps the dump at 16 bytes per line, each continuation line starting with a new
		/// timestamp and "[". nPosHex equal to 15 means the 16th byte was just written. With 20
		/// bytes, 16 go on the first line and 4 on the second, which ends "] (20)" with the total
		/// count. Exactly 16 bytes leave a second line reading "[] (16)".
		/// </summary>
		public void WriteLineHexByCan(string sConn, byte[] pMess, int pCount)
		{
			StreamWriter cWrC = (StreamWriter)MCanalLog[sConn];
            int nPosHex = 0;

			if( cWrC != null)
			{
				if( nPos != 0)
				{
					cWrC.WriteLine("");
					nPos = 0;
				}
				cWrC.Write(DateTime.Now.ToString( "dd.MM.yy HH:mm:ss.fff" ) + " | [");
				for( int i = 0; i < pCount; i++)
				{
					cWrC.Write(pMess[i].ToString("X2") + " ");
                    if (nPosHex == 15)
                    {
                        cWrC.WriteLine("");
                        nPos = 0;
                        cWrC.Write(DateTime.Now.ToString("dd.MM.yy HH:mm:ss.fff") + " | [");
                        nPosHex = 0;
                    }
                    nPosHex++;

				}
				cWrC.WriteLine("] (" + pCount.ToString() + ")");
			}
		}

		/// <summary>
		/// The same incremental dump as WriteByteHex, sent to a registered connection's file;
		/// unknown names are ignored.
		/// </summary>
		public void WriteByteHexByCan(string sConn, byte pByte)
		{
			StreamWriter cWrC = (StreamWriter)MCanalLog[sConn];
			if( cWrC != null)
			{
				if( nPos == 0)
				{
					cWrC.Write(DateTime.Now.ToString( "dd.MM.yy HH:mm:ss.fff" ) + " | ");
				}
				cWrC.Write(pByte.ToString("X2") + "  ");
				nPos ++;
				if( nPos > 15)
				{
					cWrC.WriteLine("");
					nPos = 0;
				}
			}
		}

        public void WriteJrn(DateTime pTime,int ObjectCode, string pMess)
        {
        }
    }
}
