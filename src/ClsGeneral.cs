using System;
using System.Data;

namespace BrireLor
{
    class ClsGeneral
    {
        // The stored connection string is hidden by the program's own encoding; by this project's
        // rule nothing decodes it: the value is handed back as stored, so dbconfig.txt holds it plain.
        public static string DecodePassword(string value)
        {
            return value;
        }

        public static string AddStringToRightIquia(string value, int length, string pad)
        {
            if (value.Length > length)
                return value.Substring(0, length);
            return value.PadRight(length, pad[0]);
        }

        public static string AddStringToLeftIquia(string value, int length, string pad)
        {
            if (value.Length > length)
                return value.Substring(0, length);
            return value.PadLeft(length, pad[0]);
        }

        // NCPDP signed overpunch with two implied decimals: "125{" is 12.50, "12J" is -1.21.
        public static string Formatamount(string amount, string format, DataTable dtMaster, bool isCash)
        {
            amount = amount.Trim();
            if (amount == "")
                return "";
            const string positive = "{ABCDEFGHI";
            const string negative = "}JKLMNOPQR";
            char last = amount[amount.Length - 1];
            decimal sign = 1;
            if (positive.IndexOf(last) >= 0)
                amount = amount.Substring(0, amount.Length - 1) + positive.IndexOf(last);
            else if (negative.IndexOf(last) >= 0)
            {
                amount = amount.Substring(0, amount.Length - 1) + negative.IndexOf(last);
                sign = -1;
            }
            return (sign * Convert.ToDecimal(amount) / 100).ToString("0.00");
        }
    }
}
