using System;

namespace GlobalData
{
    /// <summary>
    /// The pharmacy's details as OnLoad and UploadPDMPReport read them, shared by every job.
    /// </summary>
    public static class GlobalVariables
    {
        public static string IsVelreVexPrint = "";
        public static string PharmacyRID = "";
        public static string PharmacyDEA = "";
        public static string PHNPI = "";
        public static string PharmacyName = "";
        public static string PharmacyCode = "";
        public static string PharmacyAddress = "";
        public static string PharmacyNCPDP = "";
        public static string PharmacyPhone = "";
        public static string PhPhone = "";
        public static string PhFax = "";
        public static string PhZip = "";
        public static string PhState = "";
        public static string PhStateName = "";
        public static string PhCity = "";
        public static string PhAddress = "";

        /// <summary>The LogType of the rows the PDMP upload writes to Rx_DailyActivityLog.</summary>
        public static string AutoRefillLog = "AutoRefill";

        /// <summary>The folder under which the last PDMP report sent is kept (in its PDMP folder).</summary>
        public static string BarcodededRxPath = "C:\\BelmeRix\\BarcodedRx";

        public static DateTime CurrentDate
        {
            get { return DateTime.Now; }
        }
    }
}
