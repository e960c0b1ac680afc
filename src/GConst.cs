/*
 * Holds two enums for other code: the GPRS connection mode, client 1 or server 2, and archive
 * kinds numbered 0 to 9.
 */
namespace WelviDex
{
    class GConst
    {
        public enum gprsType
        {
            client = 1,
            server = 2
        }
        public enum arch
        {
            timer = 0,

            hour1 = 1,
            hour = 2,
            day = 3,
            month = 4,

            monthIntegr = 5,
            hourErr = 6,

            dayErr = 7,
            journal = 8,
            year = 9
        }

        public GConst()
        {
        }
    }
}
