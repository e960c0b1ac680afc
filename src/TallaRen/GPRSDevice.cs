/*
 * Opens a TCP stream to a remote device for the TCPDevice base, either by picking up a connection
 * the device already made to the shared TCP server, or by dialling it over a COM-port modem so
 * that it connects in. OpenDevice first polls the server for a fresh matching client. In server
 * mode a miss ends in failure; otherwise it reserves the modem key in FabricaClass.MModemRes,
 * sends AT commands, closes the port and waits up to ten minutes for the device to connect.
 * SetConnection must run before OpenDevice, since it stores cConnParam and sets the port name and
 * speed.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.IO.Ports;
using System.Windows.Forms;

namespace WelviDex.TallaRen
{
    public class GPRSDevice : TCPDevice
    {
        SerialPort CComPort;
        /// <summary>
        /// Shared server taken from FabricaClass in the constructor; it holds the incoming TCP
        /// clients that GetClient and DelClient work on.
        /// </summary>
        ClassTCPServer CAsyncTCP;
        /// <summary>
        /// Carriage return and line feed, turned into sEnd on each open and appended to every AT
        /// command.
        /// </summary>
        byte[] mbEnd = { 0x0D, 0x0A };
        /// <summary>
        /// Created anew on each open with the phone number set, then passed by ref to GetClient,
        /// which may replace it; the same object is later given to DelClient.
        /// </summary>
        TMyClient CClient;
        string sEnd;

        public GPRSDevice():base()
        {
            CComPort = new SerialPort();
            CAsyncTCP = FabricaClass.CGTCPServer;
        }

        /// <summary>
        /// Returns 0 at once when already connected or once a stream is obtained. Returns -1 on
        /// cancel, on application exit, on a stale or missing connection in server mode, on a COM
        /// port that won't open, on a failed dial, or after a ten-minute wait without a connection.
        /// </summary>
        public override int OpenDevice()
        {
            int err = 0;
            int nInterval = 0;
            int nRet = 0;

            if (!Connected)
            {
                fSetStatus("save");
                // The server is shared and outlives the project whose log it was given.
                CAsyncTCP.CLog = CLog;
                sEnd = Encoding.Default.GetString(mbEnd);
                CLog.WriteLogByCan(cConnParam.sConnPrivate(), "Открытие соединения GPRS: " + cConnParam.ComPort + "  " + cConnParam.BaudRate.ToString());
                CLog.WriteLogByCan(cConnParam.sConnPrivate(), ": " + cConnParam.TelNum + "  " + cConnParam.ModemInit);
                CClient = new TMyClient();
                CClient.NumTel = cConnParam.TelNum;

                CUtils.PutMess("Открытие GPRS соединения");

                int nCount = 0;

                // Search rounds: GPRSType is used as the round count, so client mode (1) searches
                // once and server mode (2) twice before the decision below.
                do
                {
                    nInterval = 0;
                    fSetStatus("Поиск соединения без звонка");
                    CLog.WriteLogByCan(cConnParam.sConnPrivate(), "Поиск соединения без звонка по номеру " + CClient.NumTel);
                    if (CAsyncTCP.ExCon == 1)
                        CLog.WriteLogByCan(cConnParam.sConnPrivate(), "Наверное соединение есть. Поиск");

                    // Polls every 500 ms until a client is found or GPRSWait minutes pass; with
                    // GPRSWait 2 the limit is 120000 ms, about 240 polls, and with 0 a single poll
                    // still runs. Any exception here ends the open with -1.
                    do
                    {
                        try
                        {
                            if (ClProject.AppTerm == 1) //Если закрываем приложение
                            {
                                return -1;
                            }
                            // Only this loop clears BreakRead; the later cancel checks leave it
                            // set.
                            if (cQuery.BreakRead == 1) //Отмена операции
                            {
                                cQuery.BreakRead = 0;
                                return -1;
                            }
                            // While ExCon is not 1 the server is not asked, nRet stays 0 and the
                            // loop just waits.
                            if (CAsyncTCP.ExCon == 1)
                                nRet = CAsyncTCP.GetClient(ref CClient); //Получили клиента
                            if (nRet == 0)
                            {
                                System.Threading.Thread.Sleep(500);
                                nInterval += 500;
                                if (nInterval >= (60 * 1000 * cConnParam.GPRSWait))
                                    break;
                            }
                        }
                        catch
                        {
                            return -1;
                        }
                    } while ((nRet == 0) && (nInterval < (60 * 1000 * cConnParam.GPRSWait)));

                    if (nRet == 1)
                    {
                        //Проверим, правильное ли соединение?
                        CLog.WriteLogByCan(cConnParam.sConnPrivate(), "Проверка соединенеия без звонка");
                        // A found client counts only if it connected under 59 seconds ago and its
                        // socket is still connected; otherwise it is removed from the server and,
                        // if rounds remain, the search repeats.
                        TimeSpan tmSpan = DateTime.Now - CClient.DTConn;
                        if (tmSpan.TotalSeconds < 59 && CClient.cClient.Connected)
                        {
                            fSetStatus("Получение потока");
                            CLog.WriteLogByCan(cConnParam.sConnPrivate(), "Получение потока");
                            // Unlike the path after dialling, this path leaves the stream's read
                            // and write timeouts as they are.
                            nStream = CClient.cClient.GetStream();
                            MyClient = CClient.cClient;
                            err = 0;
                            Connected = true;
                            fSetStatus("restore");
                            return 0;
                        }
                        CLog.WriteLogByCan(cConnParam.sConnPrivate(), "Удаление соединения без звонка");
                        CAsyncTCP.DelClient(CClient);
                        nRet = 0;
                    }
                    
                    nCount++;
                } while ((nRet == 0) && (nCount < cConnParam.GPRSType));

                // In server mode the device is never dialled; the open fails once both rounds
                // miss.
                if ((nRet == 0) && (cConnParam.GPRSType == (int)GConst.gprsType.server))
                {
                    CLog.WriteLogByCan(cConnParam.sConnPrivate(), "Соединение не найдено (GPRS по ожиданию)");
                    fSetStatus("Ошибка при соединении");
                    return -1;
                }
                else
                {
                    // Client mode goes on to dial; the client object from the search is first
                    // removed from the server.
                    CLog.WriteLogByCan(cConnParam.sConnPrivate(), "Удаляем старого клиента TCP");
                    CAsyncTCP.DelClient(CClient);
                    CLog.WriteLogByCan(cConnParam.sConnPrivate(), "Ожидание свободного СОМ порта");

                    int nRes;
                    Object Holder = new Object();
                    
                    // Waits until no other connection holds the same conflict key in MModemRes, and
                    // takes the key in the same lock, so two connections never drive the same modem
                    // at once.
                    do
                    {
                        // Cancel and application exit are checked before each attempt, the only
                        // way out of this loop without taking the key.
                        if (cQuery.BreakRead == 1 || ClProject.AppTerm == 1) //Отмена операции
                            return -1;
                        lock (LockModList)
                        {
                            Holder = FabricaClass.MModemRes[cConnParam.sConnConfl()];
                            if (Holder == null)
                                FabricaClass.MModemRes.Add(cConnParam.sConnConfl(), cConnParam);
                        }
                        if (Holder != null)
                        {
                            CLog.WriteLogByCan(cConnParam.sConnPrivate(), "Есть конфликт");
                            nRes = 1;
                            System.Threading.Thread.Sleep(200);
                        }
                        else
                        {
                            CLog.WriteLogByCan(cConnParam.sConnPrivate(), "Нет конфликта");
                            nRes = 0;
                        }
                    } while (nRes == 1);
                    
                    CUtils.PutMess("Выполняем звонок на узел");

                    //Открываем СОМ-порт
                    CLog.WriteLogByCan(cConnParam.sConnPrivate(), "Открытие COM порта");
                    // Open errors are swallowed; IsOpen decides, and on failure the conflict key
                    // is freed so other connections can use the modem.
                    try
                    {
                        CComPort.Open();
                    }
                    catch
                    { }
                    if (!CComPort.IsOpen)
                    {
                        lock (LockModList)
                            FabricaClass.MModemRes.Remove(cConnParam.sConnConfl());
                        return -1;
                    }
                    CLog.WriteLogByCan(cConnParam.sConnPrivate(), "Порт открыт");

                    try
                    {
                        CComPort.DtrEnable = true;

                        //Дозванивание
                        CLog.WriteLogByCan(cConnParam.sConnPrivate(), "Начало дозвона");
                        fSetStatus("Дозвон на телефон");

                        err = ModemConnect();
                    }
                    finally
                    {
                        // The port is closed right after dialling, or when dialling throws, because
                        // the device answers over TCP, not over the modem line.
                        CComPort.Close();
                        System.Threading.Thread.Sleep(100);
                        CLog.WriteLogByCan(cConnParam.sConnPrivate(), "Порт закрыт");

                        lock (LockModList)
                            FabricaClass.MModemRes.Remove(cConnParam.sConnConfl());
                    }

                    // ModemConnect returns 0 or -1, and the key is already freed, so failing needs
                    // no cleanup. An exception from the modem exchange passes out of OpenDevice
                    // after the finally block has closed the port and freed the key.
                    if (err < 0)
                        return -1;

                    // nInterval is not reset, so the time of the last search round counts against
                    // the 600000 ms (10 minute) limit.
                    CLog.WriteLogByCan(cConnParam.sConnPrivate(), "Ожидание соединения");
                    fSetStatus("Ожидание соединения");
                    
                    CUtils.PutMess("Ожидаем соединения");
                    
                    //Ожидаем соединения в пределах 10 минут
                    do
                    {
                        //Если закрываем приложение
                        if (cQuery.BreakRead == 1 || ClProject.AppTerm == 1) //Отмена операции
                        {
                            return -1;
                        }
                        CLog.WriteLogByCan(cConnParam.sConnPrivate(), "Поиск соединения");
                        if (CAsyncTCP.ExCon == 1)
                        {
                            CLog.WriteLogByCan(cConnParam.sConnPrivate(), "Наверное соединение есть");
                            nRet = CAsyncTCP.GetClient(ref CClient); //Получили клиента
                            CLog.WriteLogByCan(cConnParam.sConnPrivate(), "Результат:" + nRet.ToString());
                        }
                        // Sleeps 500 ms on every pass, even after a client was found, before the
                        // loop condition ends the wait.
                        System.Threading.Thread.Sleep(500);
                        nInterval += 500;
                    } while ((nInterval < (600000)) && (nRet == 0));

                    // A client found here is used without the 59-second freshness check applied
                    // during the search.
                    if (nRet == 1)
                    {
                        CLog.WriteLogByCan(cConnParam.sConnPrivate(), "Получение потока");
                        nStream = CClient.cClient.GetStream();
                        MyClient = CClient.cClient;
                        CLog.WriteLogByCan(cConnParam.sConnPrivate(), "Получение таймаута приема " + nStream.ReadTimeout.ToString());
                        // The logged defaults are replaced with a 60 s read and a 20 s write
                        // timeout for the device exchange.
                        nStream.ReadTimeout = 60000;
                        CLog.WriteLogByCan(cConnParam.sConnPrivate(), "Получение таймаута передачи " + nStream.WriteTimeout.ToString());
                        nStream.WriteTimeout = 20000;
                        Connected = true;

                        fSetStatus("Соединение установлено");
                        fSetStatus("restore");

                        return 0;
                    }
                    else
                    {
                        fSetStatus("Соединение не установлено");
                        return -1;
                    }
                }
            }
            else
                return 0;
        }

        public override int CloseDevice()
        {
            // Teardown happens only when DisconnectOperation is set; otherwise the stream and the
            // server's client stay open, and 0 is returned either way.
            if (DisconnectOperation)
            {
                nStream.Close();
                MyClient.Close();
                CAsyncTCP.DelClient(CClient);
            }
            return 0;
        }

        //Модемное соединение
        int ModemConnect()
        {
            // Dialling consists only of SendNum; its 0 or -1 passes straight back to OpenDevice.
            int nRet;
            //Дозванивание
            nRet = SendNum();

            return nRet;
        }

        //Отправка данных в модем
        int SendNum()
        {
            ProtData RetData = new ProtData(3);

            // Hayes settings: Q0 turns result codes on, V0 makes them numeric, E0 turns echo off
            // and X4 enables extended codes such as BUSY. Numeric codes are what GetResInt parses.
            // Any reply within 30 s counts as success, and its content is not checked.
            ModemWriteString("ATQ0V0E0X4" + sEnd);
            CLog.WriteLogByCan(cConnParam.sConnPrivate(), "Послали строку конфигурации - ждем ответа");
            if (GetRespModemConfig(RetData) == 0)
                return -1;

            CLog.WriteLogByCan(cConnParam.sConnPrivate(), "Посылаем телефонный номер");
            RetData.Init();
            // The trailing semicolon in a Hayes dial string makes the modem return to command mode
            // after dialling instead of starting a data call. The device is only rung, and
            // OpenDevice then waits for it over TCP.
            ModemWriteString("ATD" + cConnParam.TelNum + ";" + sEnd);
            if (GetRespModem(RetData) == 1) //Есть ответ
            {
                int nKod = GetResInt(RetData); //Из массива собираем код ответа
                // Numeric Hayes codes: 7 is BUSY, 6 NO DIALTONE, 4 ERROR and 3 NO CARRIER. Busy
                // still returns 0, as do other codes such as 8, NO ANSWER, so OpenDevice waits for
                // the device. Only 3, 4 and 6, or no reply within two minutes, make the dial fail.
                if (nKod == 7) //занято
                {
                    CLog.WriteLogByCan(cConnParam.sConnPrivate(), "Занято - ждем соединения");
                    fSetStatus("Номер занят.");
                    CUtils.PutMess("Номер занят, ждем соединения");
                }
                else if ((nKod == 6) || (nKod == 4) || (nKod == 3)) //Нет ответа или ошибка - выходим
                {
                    CLog.WriteLogByCan(cConnParam.sConnPrivate(), "Ошибка при дозвоне");
                    fSetStatus("Ошибка при дозвоне");
                    CUtils.PutMess("Ошибка при дозвоне. Код: " + nKod.ToString());
                    return -1;
                }
                else //Неизвестный ответ
                {
                    CLog.WriteLogByCan(cConnParam.sConnPrivate(), "Ответ - ждем соединения");
                    fSetStatus("Получен ответ от модема");
                    CUtils.PutMess("Получен неизвестный ответ (Код: " + nKod.ToString() + "), ждем соединения");
                }
            }
            else //Ошибка
                return -1;

            return 0;
        }

        void ModemWriteString(string sMess)
        {
            byte[] bByte = Encoding.Default.GetBytes(sMess);
            CComPort.Write(sMess);
            CLog.WriteLineHexByCan(cConnParam.sConnPrivate(), bByte, sMess.Length);
        }

        //Читаем байт из модема
        public byte ModemReadByte()
        {
            byte b = 0;
            int nCount = 0;
            int nBuffer = 0;

            // Checks up to 10 times at 200 ms, about 2 s, for a byte; when none arrives it throws,
            // and nothing in this class catches that.
            do {
                nBuffer = CComPort.BytesToRead;
                if (nBuffer > 0)
                {
                    b = Convert.ToByte(CComPort.ReadByte());
                    CLog.WriteByteHexByCan(cConnParam.sConnPrivate(), b);
                }
                else
                {
                    System.Threading.Thread.Sleep(200);
                    nCount++;
                }
            } while ((nCount < 10) && (nBuffer == 0));

            if (nBuffer == 0)
                throw new Exception("Ошибка чтения данных с прибора");

            return b;
        }

        //Ждем определенное кол-во байт из модема
        public int ModemWaitByte(int nCount)
        {
            // Checks for waiting bytes up to nCount times at 50 ms intervals and returns 1 on the
            // first hit, or 0 on timeout or cancel; 2400 checks make two minutes, 600 make half a
            // minute. Pending bytes take precedence over a cancel request.
            for (int i = 0; i < nCount; i++)
            {
                //Ждем, пока не получим ответ
                if (CComPort.BytesToRead > 0)
                    return 1;
                if (cQuery.BreakRead == 1 || ClProject.AppTerm == 1) //Отмена операции
                    return 0;
                System.Threading.Thread.Sleep(50);
            }
            return 0;
        }

        //Ищем ответ модема
        int GetRespModem(ProtData RetData)
        {
            int nRet = 0;
            // After the first byte arrives, bytes are collected one by one. The loop stops when no
            // byte is already waiting right after a read, so a pause in the modem's reply ends it
            // and any later bytes stay in the port buffer.
            if (ModemWaitByte(20*60*2) == 1) //Ждем две минуты
            {
                do
                {
                    if (ModemWaitByte(1) == 1)
                    {
                        RetData.AddRes(new byte[] { ModemReadByte() });
                        nRet = 1;
                    }
                } while (ModemWaitByte(1) == 1);
            }
            return nRet;
        }

        //Ищем ответ модема
        int GetRespModemConfig(ProtData RetData)
        {
            int nRet = 0;
            // Same collection as GetRespModem, but with a 30-second wait for the first byte;
            // returns 1 if at least one byte was stored.
            if (ModemWaitByte(20 * 30) == 1) //Ждем полминуты
            {
                do
                {
                    if (ModemWaitByte(1) == 1)
                    {
                        RetData.AddRes(new byte[] { ModemReadByte() });
                        nRet = 1;
                    }
                } while (ModemWaitByte(1) == 1);
            }
            return nRet;
        }

        //Получаем число из массива байт с кода 64
        int GetResInt(ProtData pRes)
        {
            int cod = 0;
            // Each byte from 48 to 63 adds (byte − 48) as the next decimal place, and other bytes
            // such as CR and LF are skipped. The reply 0x37 0x0D gives 7, and an empty reply gives
            // 0.
            for (int i = 0; i < pRes.CountResp; i++)
                if ((pRes.Response[i]>= 48) && ( pRes.Response[i]<64))
                    cod = cod * 10 + pRes.Response[i] - 48;
            return cod;
        }

        public override int SetConnection(ConnParam cParam)
        {
            // Only client mode touches the port, and the port is closed first because SerialPort
            // refuses a new PortName while open. Server mode keeps the port's earlier settings.
            if (cParam.GPRSType == (int)GConst.gprsType.client)
            {
                if (CComPort.IsOpen)
                    CComPort.Close();

                CComPort.PortName = cParam.ComPort;
                CComPort.BaudRate = cParam.BaudRate;
            }
            
            // The parameters are always stored and 0 returned; OpenDevice reads every setting from
            // cConnParam.
            cConnParam = cParam;
            return 0;
        }

    }
    
}
