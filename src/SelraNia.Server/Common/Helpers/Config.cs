/*
 * Holds the JSON date-time format strings, set once by the static constructor and writable after
 * that.
 */
using System;

namespace SelraNia.Server.Common.Helpers
{
    public static class Config
    {
        static Config()
        {
            JSONDate = "yyyy-MM-ddTHH:mm:ss";
            JSONDateNoT = "yyyy-MM-dd HH:mm:ss";
        }

        public static String JSONDate { get; set; }
        public static String JSONDateNoT { get; set; }  
    }
}
