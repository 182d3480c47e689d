/*
 * Builds and checks license serial numbers that carry an expiration date and a one-letter product
 * code, C or R. GetLicense turns the date into a 9-letter check code with GetLicenseCRC, then
 * mixes its letters with the date digits into a 19-character serial. GetExpirationDate reverses
 * that layout, reads the date and the check code's first letter, rebuilds the check code with
 * GetLicenseCRC, and returns the date only when both codes match. Every failure is reported by
 * throwing a plain Exception.
 */
using System;
using System.Runtime.InteropServices;

namespace BrivoTec
{
    [Guid("9DF251C4-41C2-4A4D-846D-29647308CED1")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    [ProgId("BrivoTec.SerialNumber")]
    public class SerialNumber
    {

        /// <summary>
        ///   Lincense CRC calculation
        /// </summary>
        private string GetLicenseCRC(DateTime dt, int lead = -1)
        {
            DateTime srcDt = new DateTime(1970, 1, 1);
            // Counts whole days since 1 January 1970; the cast drops any time of day, so a date
            // with a time and the same date at midnight give the same count.
            long numDays = (long)(dt - srcDt).TotalDays;
            // Multiplies by 777 until the count reaches nine digits, then keeps the last eight;
            // for example 20000 days becomes 15540000, then 12074580000, which leaves "74580000".
            while (numDays < 100000000L)
                numDays *= 777L;
            numDays %= 100000000L;
            string strDays = numDays.ToString("D8");
            // lead
            if (lead < 0)
                lead = DateTime.Now.Second % 10;
            // One lead letter followed by one letter for each of the eight digits.
            char[] str = new char[(1 + 8)];
            // The lead letter stores the offset as 'P' plus 0 to 9. GetExpirationDate subtracts
            // 'P' from it to call this method again with the same offset.
            str[0] = (char)((int)'P' + lead);
            for (int i = 0; i < 8; i++)
            {
                // Shifts each digit by the lead, so digit 7 with lead 3 gives 'A' + 10 = 'K'.
                char ch = (char)((int)'A' + (strDays[i] - '0') + lead);
                if (ch > 'Z')
                    ch = (char)((int)'A' + (ch - 'Z'));
                // make sure to avoid 'O' and 'I'
                if (ch == 'O')
                    ch = 'P';
                else if (ch == 'I')
                    ch = 'J';
                str[1 + i] = ch;
            }
            return new string(str);
        }

        /// <summary>
        ///   Returns license or serial number for specified expiration date
        ///   and product code
        /// </summary>
        /// <remarks>
        ///   Throws an exception on error
        /// </remarks>
        /// <param name="ExpirationDate">
        ///   License expiration date (year must be 2000..2099)
        /// </param>
        /// <param name="ProductCode">Product code (C or R)</param>
        public string GetLicense(DateTime ExpirationDate, string ProductCode, string SecretKey)
        {
            // Any other key throws before the product code or date is examined.
            if (SecretKey != "YOUR_SECRET_KEY")
                throw new Exception("Unauthorized method call");
            ProductCode = ProductCode.ToUpper();
            if (ProductCode != "C" && ProductCode != "R")
                throw new Exception("Invalid Product Code");
            // Only the last two digits of the year are kept, and GetExpirationDate adds 2000, so
            // only years 2000 to 2099 come back unchanged.
            int yr = ExpirationDate.Year % 100, mo = ExpirationDate.Month,
                da = ExpirationDate.Day;
            // No lead is passed, so the current second picks it, and repeated calls may return
            // different serials for the same date; each one still verifies because its lead
            // travels inside it.
            string code = GetLicenseCRC(ExpirationDate);
            char[] serial = new char[19];
            serial[0] = ProductCode[0];
            // Underscores at positions 4, 9 and 14 split the serial into four groups, and
            // GetExpirationDate checks for them first.
            serial[4] = serial[9] = serial[14] = '_';
            if (ProductCode == "C")
            {
                // C layout: code letters go at 1, 2, 6, 7, 10, 11, 13, 16 and 18, and date digits
                // at 3, 5, 8, 12, 15 and 17.
                serial[1] = code[0];
                serial[2] = code[1];
                // When yr is below 10, yr / 10 is 0, so both branches give '0'.
                serial[3] = (char)(yr < 10 ? '0' : '0' + yr / 10);
                serial[5] = (char)('0' + yr % 10);
                serial[6] = code[2];
                serial[7] = code[3];
                serial[8] = (char)(mo < 10 ? '0' : '0' + mo / 10);
                serial[10] = code[4];
                serial[11] = code[5];
                serial[12] = (char)('0' + mo % 10);
                serial[13] = code[6];
                serial[15] = (char)(da < 10 ? '0' : '0' + da / 10);
                serial[16] = code[7];
                serial[17] = (char)('0' + da % 10);
                serial[18] = code[8];
            }
            else
            {
                // R layout uses different slots: code letters at 1, 3, 5, 8, 10, 12, 13, 16 and
                // 17, and date digits at 2, 6, 7, 11, 15 and 18.
                serial[1] = code[0];
                serial[2] = (char)(yr < 10 ? '0' : '0' + yr / 10);
                serial[3] = code[1];
                serial[5] = code[2];
                serial[6] = (char)('0' + yr % 10);
                serial[7] = (char)(mo < 10 ? '0' : '0' + mo / 10);
                serial[8] = code[3];
                serial[10] = code[4];
                serial[11] = (char)('0' + mo % 10);
                serial[12] = code[5];
                serial[13] = code[6];
                serial[15] = (char)(da < 10 ? '0' : '0' + da / 10);
                serial[16] = code[7];
                serial[17] = code[8];
                serial[18] = (char)('0' + da % 10);
            }
            return new string(serial);
        }

        /// <summary>
        ///   Checks and extracts license's expiration date
        /// </summary>
        /// <remarks>
        ///   Throws an exception on error
        /// </remarks>
        /// <param name="SerialNumber">License to check</param>
        /// <param name="ProductCode">Product code (C or R)</param>
        /// <returns>License expiration date</returns>
        public DateTime GetExpirationDate(string SerialNumber, string ProductCode)
        {
            // Shape check before any indexing, so every later read of positions 0 to 18 stays in
            // range.
            if (SerialNumber.Length != 19 || SerialNumber[4] != '_' ||
                SerialNumber[9] != '_' || SerialNumber[14] != '_')
                throw new Exception("Invalid Serial Number (Wrong Length)");
            // check product
            ProductCode = ProductCode.ToUpper();
            if (ProductCode != "C" && ProductCode != "R")
                throw new Exception("Invalid Product Code");
            // prepare for results
            int yr, mo, da, id;
            char[] code = new char[9];
            // get and check product code
            char ch = SerialNumber[0];
            // A serial made for one product is rejected when it is checked against the other.
            if (ch != ProductCode[0])
                throw new Exception("Invalid License (Unmatched Product Code)");
            // extract year and other components
            if (ch == 'C')
            {
                // check and extract year
                ch = SerialNumber[3];
                if (! char.IsDigit(ch))
                    goto BadFormat;
                yr = 2000 + (ch - '0') * 10;
                ch = SerialNumber[5];
                if (! char.IsDigit(ch))
                    goto BadFormat;
                yr += (ch - '0');
                // check and extract month
                ch = SerialNumber[8];
                if (! char.IsDigit(ch))
                    goto BadFormat;
                mo = (ch - '0') * 10;
                ch = SerialNumber[12];
                if (! char.IsDigit(ch))
                    goto BadFormat;
                mo += (ch - '0');
                // Month must be 01 to 12; this check and the day check below jump to the shared
                // BadFormat exit.
                if (mo == 0 || mo > 12)
                    goto BadFormat;
                // check and extract day
                ch = SerialNumber[15];
                if (! char.IsDigit(ch))
                    goto BadFormat;
                da = (ch - '0') * 10;
                ch = SerialNumber[17];
                if (! char.IsDigit(ch))
                    goto BadFormat;
                da += (ch - '0');
                // Only the range 1 to 31 is checked here. A day the month lacks, such as 30 in
                // month 02, passes and makes the DateTime constructor throw its own exception
                // further down.
                if (da == 0 || da > 31)
                    goto BadFormat;
                // extract code
                code[1] = SerialNumber[2];
                // These slots match where GetLicense placed the C-layout code letters, so
                // code[1..8] rebuild the check code in its original order.
                code[2] = SerialNumber[6];
                code[3] = SerialNumber[7];
                code[4] = SerialNumber[10];
                code[5] = SerialNumber[11];
                code[6] = SerialNumber[13];
                code[7] = SerialNumber[16];
                code[8] = SerialNumber[18];
            }
            else if (ch == 'R')
            {
                // check and extract year
                ch = SerialNumber[2];
                if (! char.IsDigit(ch))
                    goto BadFormat;
                yr = 2000 + (ch - '0') * 10;
                ch = SerialNumber[6];
                if (! char.IsDigit(ch))
                    goto BadFormat;
                yr += (ch - '0');
                // check and extract month
                ch = SerialNumber[7];
                if (! char.IsDigit(ch))
                    goto BadFormat;
                mo = (ch - '0') * 10;
                ch = SerialNumber[11];
                if (! char.IsDigit(ch))
                    goto BadFormat;
                mo += (ch - '0');
                if (mo == 0 || mo > 12)
                    goto BadFormat;
                // check and extract day
                ch = SerialNumber[15];
                if (! char.IsDigit(ch))
                    goto BadFormat;
                da = (ch - '0') * 10;
                ch = SerialNumber[18];
                if (! char.IsDigit(ch))
                    goto BadFormat;
                da += (ch - '0');
                if (da == 0 || da > 31)
                    goto BadFormat;
                // extract code
                code[1] = SerialNumber[3];
                // These are the R-layout code positions, matching what GetLicense wrote.
                code[2] = SerialNumber[5];
                code[3] = SerialNumber[8];
                code[4] = SerialNumber[10];
                code[5] = SerialNumber[12];
                code[6] = SerialNumber[13];
                code[7] = SerialNumber[16];
                code[8] = SerialNumber[17];
            }
            else
                throw new Exception("Invalid Serial Number (Unknown Product)");

            // extract ID and CRC
            code[0] = SerialNumber[1];
            // Recovers the lead offset. A lead letter below 'P' gives a negative value and falls
            // through to BadFormat.
            id = code[0] - 'P';
            if (id >= 0)
            {
                string lic = new string(code);
                // Rebuilt at midnight, which gives the same day count GetLicenseCRC saw when the
                // serial was made.
                DateTime expDt = new DateTime(yr, mo, da, 0, 0, 0);
                // Any letter changed in the serial, or any date digit changed, changes one side of
                // this comparison, and the mismatch falls through to BadFormat.
                if (lic == GetLicenseCRC(expDt, id))
                    return expDt;
            }
        // Shared exit for every digit or range failure above, a negative lead and a check-code
        // mismatch.
        BadFormat:
            throw new Exception("Invalid Serial Number (Bad Format)");
        }

    }
}
