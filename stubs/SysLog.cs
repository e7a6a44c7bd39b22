// Stand-in for DorbeVex.Common, the maker's logging library: writes each entry as one line to
// standard error.
using System;

namespace DorbeVex.Common
{
    public static class SysLog
    {
        public static void Error(Exception ex, string format, params object[] args)
        {
            Console.Error.WriteLine("ERROR {0} {1}", string.Format(format, args), ex.Message);
        }

        public static void Info(string message)
        {
            Console.Error.WriteLine("INFO {0}", message);
        }
    }
}
