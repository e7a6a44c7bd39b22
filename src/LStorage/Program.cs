using System.Globalization;

namespace LStorage
{
    public static class Program
    {
        /// <summary>
        /// Format of times shown to the user: the current culture's short time pattern
        /// </summary>
        public static string TimeFormat
        {
            get { return CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern; }
        }
    }
}
