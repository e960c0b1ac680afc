/*
 * Holds shared constants and has no behaviour of its own. The nested enums name archive kinds,
 * typeElf values, GPRS roles, read-request states, device parameter codes and Kompakt201
 * parameters. The static string arrays hold status labels for several meter types. The arrays are
 * plain positional tables, so a label is found only by its index. Several enums mix explicit and
 * implicit values, so reordering or inserting members changes the numbers behind existing names.
 */
namespace WelviDex
{
    public class KConst
    {
        /// <summary>
        /// Members after hour1 are numbered implicitly from 1: hour is 2, day 3, month 4,
        /// monthIntegr 5, hourErr 6, dayErr 7, journal 8 and year 9. Inserting a member shifts
        /// every later value.
        /// </summary>
        public enum arch
        {
            timer = 0,
            hour1=1,
            hour,
            day,
            month,
            monthIntegr,

            hourErr,
            dayErr,

            journal,
            year
        }

        /// <summary>
        /// greyGreen is 0 and red is 1.
        /// </summary>
        public enum typeElf
        {
            greyGreen = 0,
            red
        }

        /// <summary>
        /// Numbering starts at 1, so client is 1 and server is 2, and the default value 0 of a
        /// gprsType variable matches no member.
        /// </summary>
        public enum gprsType
        {
            client =1,
            server
        }

        /// <summary>
        /// Values do not follow declaration order: readOnAir is 1, readIsFinished 2 and
        /// readByTimetableIsStarted 3, then come the explicit 31 and 32.
        /// </summary>
        public enum stReq 
        {
            noRequests = 0,
            readOnAir,//чтение по запросу
            readIsFinished,//чтение по запросу завершено
            readByTimetableIsStarted,//чтение по расписанию запущено 
            readByTimetableIsStartedDataRead = 31,
            readByTimetableIsStartedNoNewData = 32,
            /// <summary>
            /// The explicit 4 brings the count back down after 31 and 32, so the members below take
            /// 5 through 11. CASyncRead.ReleaseData writes the plain integers 2, 4, 5, 6 and 9 into
            /// a StReq field. Here those are readIsFinished, haveNotConnectToDevice,
            /// readCompletNoDataForRequestPeriod, readCanceled and canNotStartReadFindOtherDev.
            /// </summary>
            haveNotConnectToDevice = 4,//нет подключения к устройству
            readCompletNoDataForRequestPeriod,//выполнить чтение при заданных настройках не возможно, нет данных за указанный период дат
            readCanceled,//чтение отменено
            errorDevOrNoConnect,//Ошибка устройства или связи
            canNotStartReadCheckSettings,//Невозможно запустить чтение - проверьте настройки
            canNotStartReadFindOtherDev,//Невозможно запустить чтение - при проверке найден другой прибор
            gprsConnectedNumberNotEqual,//GPRS подключен, но номер соединения не совпадает
            gprsConnected,//GPRS соединен
        }

        /// <summary>
        /// Codes are explicit and sparse (9, 25 to 29, 31 to 33, 90, 91), so a name does not
        /// predict its number. A member added after dateConf without a value would take 34.
        /// </summary>
        public enum DevParams
        {
            integr = 9,
            monthInt = 25,
            hourArch = 26,
            dayArch = 27,
            monthArch = 28,
            curVals = 29,
            timerArch = 31,
            verSoft = 32,
            dateConf = 33,

            hourErrArch = 90,
            dayErrArch = 91
        }

        /// <summary>
        /// All ten members are implicit, curVals 0 through in3MonthArch 9, so their order is their
        /// value.
        /// </summary>
        public enum Kompakt201Param
        {
            curVals,
            hourArch,
            dayArch,
            monthArch,
            in2Item,
            in2DayArch,
            in2MonthArch,
            in3Item,
            in3DayArch,
            in3MonthArch
        }

        /// <summary>
        /// 32 labels looked up only by index, with empty strings at positions that carry no label.
        /// The length and every position must be kept when editing, or later labels shift.
        /// </summary>
        public static string[] SErr307 = {
              "Авария Vmin",
              "Авария Vmax",
              "Авария V",
              "Авария Gvtp",
              "НС Vmin",
              "НС Vmax",
              "НС V",
              "НС G",
              "Авария Tmin",
              "Авария Tmax",
              "Авария T",
              "",
              "НС Tmin",
              "НС Tmax",
              "НС T",
              "",
              "Авария Pmin",
              "Авария Pmax",
              "Авария P",
              "",
              "НС Pmin",
              "НС Pmax",
              "НС P",
              "",
              "",
              "",
              "Авария Qgtp",
              "",
              "",
              "",
              "НС Q",
              ""
                            };

        /// <summary>
        /// Also 32 positional entries. Index 24 is " Bat;" with a leading space, index 27 is
        /// "Qпод&lt;Qобр", and indices 29 and 30 are "On;" and "Off;".
        /// </summary>
        public static string[] SErr = {
              "Pпод>max;",
              "Pпод<min;",
              "PподErr;",
              "PподДог;",
              "Pобр>max;",
              "Pобр<min;",
              "PобрErr;",
              "PобрДог;",
              "Tпод>max;",
              "Tпод<min;",
              "ТподErr;",
              "",
              "Tобр>max;",
              "Tобр<min;",
              "ТобрErr;",
              "",
              "Vпод>max;",
              "Vпод<min;",
              "VподErr;",
              "GподErr;",
              "Vобр>max;",
              "Vобр<min;",
              "VобрErr;",
              "GобрErr;",
              " Bat;",
              "",   
              "Tпод<Тобр;",
              "Qпод<Qобр",
              "",
              "On;",
              "Off;",
              ""          
        };

        /// <summary>
        /// Only the first eight of the 32 positions have text, and indices 3 and 5 among them are
        /// empty. The remaining 24 entries are empty strings.
        /// </summary>
        public static string[] SErr520 = {
              "Vmin;",
              "Vmax;",
              "Нет воды;",
              "",
              "Реверс;",
              "",
              "Сброс;",
              "Нет связи",
              "",   
              "",
              "",
              "",   
              "",   
              "",
              "",
              "",
              "",   
              "",   
              "",
              "",
              "",
              "",
              "",
              "",   
              "",   
              "",
              "",
              "",
              "",
              "",
              "",
              ""
        };

        /// <summary>
        /// 16 entries; indices 7 to 10, 12 and 14 are empty.
        /// </summary>
        public static string[] SEKarat2001 = {
                                    "llg;",
                                    "WrO;",
                                    "WrA;",
                                    "WrH;",
                                    "max;",
                                    "min;",
                                    "Er;",
                                    "",
                                    "",
                                    "",
                                    "",
                                    "Wo;",
                                    "",
                                    "Wa;",
                                    "",
                                    "Wh;"
                                    };

        /// <summary>
        /// 16 entries in groups of four, where indices 4k to 4k+3 carry suffix k+1 (index 9 is
        /// "Max3;"). Index 0 has no digit.
        /// </summary>
        public static string[] SEKaratM = {
                                     "llg;",
                                     "Max1;",
                                     "Min1;",
                                     "Ar1;",
                                     "llg2;",
                                     "Max2;",
                                     "Min2;",
                                     "Ar2;",
                                     "llg3;",
                                     "Max3;",
                                     "Min3;",
                                     "Ar3;",
                                     "llg4;",
                                     "Max4;",
                                     "Min4;",
                                     "Ar4;"
                                     };

        /// <summary>
        /// 8 entries with indices 1 to 3 empty.
        /// </summary>
        public static string[] SEKarat2001A = {
                                    "llg;",
                                    "",
                                    "",
                                    "",
                                    "Max;",
                                    "Min;",
                                    "Ar;",
                                    "Er;"                                
                                    };

        /// <summary>
        /// 8 entries; only indices 0 to 4 have text.
        /// </summary>
        public static string[] SEKaratMA = {
                                      "llg;",
                                      "Max;",
                                      "Min;",
                                      "Ar;",
                                      "Er;",
                                      "",
                                      "",
                                      ""
                                      };
    }
}
