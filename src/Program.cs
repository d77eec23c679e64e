/*
 * Builds a weekly fixed-width text file of filled prescriptions from the pharmacy database,
 * uploads it over FTP, and then flags the sent prescriptions so later runs skip them. Main checks
 * the config file and the first Iqvia_setting row. It calls CreateIqviaFile only when that row is
 * live and all four transfer settings are non-empty. CreateIqviaFile picks a date range and writes
 * one CRLF-terminated line per cash prescription and one per usable claim of an insured
 * prescription. It saves those lines to a single file in c:\Iqvia and passes the file to
 * UploadToServer. Claim lines are filled from stored request and response text, which the claim
 * library parses and GetFieldResponse reads back by property name; amounts go through the Format
 * helpers, which use the shared DtRxMaster table loaded earlier in the same run.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using System.Reflection;
using System.Text;
using System.Data;
using System.IO;
using System.Net;


namespace BrireLor
{
    /// <summary>
    /// Holds the entry point, the file builder, the upload step and the string helpers they share.
    /// Every member is static, so the only state kept between calls is DtRxMaster; everything else
    /// lives in the locals of CreateIqviaFile.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Whole rx_master table, loaded once by CreateIqviaFile before its loop and handed to
        /// ClsGeneral.Formatamount by Formatamount and FormatamountToDecimal. Those helpers depend
        /// on it, so they belong after that load; until then the field is null.
        /// </summary>
        public static DataTable DtRxMaster;
      
        /// <summary>
        /// Entry point; args are not read. It stops quietly, with no error log entry, when
        /// Iqvia_setting has no rows or when its first row has IsLive equal to 0. Any exception
        /// that reaches this method is only written to the console.
        /// </summary>
        static void Main(string[] args)
        {
            try
            {
              
                // ConfigReadFile must succeed first, because CreateIqviaFile passes the decoded
                // DBConfig entry from ClsConfig.ConfigList to the claim library. Without it the
                // run ends after one error log entry.
                if (!ClsConfig.ConfigReadFile())
                {
                    Errorlog.WriteError("BrireLor", "BrireLor", @"Missing config file : c:\belmerix\dbconfig.txt");
                    return;
                }
               
                // Only the first row of Iqvia_setting is read. CreateIqviaFile loads the same
                // table again for the upload step.
                DataTable dtSetting = DB.GetData("select * from Iqvia_setting");
                if (dtSetting.Rows.Count > 0)
                {
                    
                    // A NULL IsLive reads as an empty string, which is not 0, so a missing value
                    // counts as live. Only the exact text 0, after trimming, turns the export off.
                    if (dtSetting.Rows[0]["IsLive"].ToString().Trim() != "0")
                    {
                        // The four transfer settings are checked in turn, and the first empty one
                        // is logged and ends the run. UploadToServer can therefore read them from
                        // the first row without checking again; the values are trimmed only for
                        // this check.
                        if (dtSetting.Rows[0]["SFTPUrl"].ToString().Trim() == "")
                        {
                            Errorlog.WriteError("BrireLor", "BrireLor", "Invalid SFTP URL.");
                            return;
                        }
                        if (dtSetting.Rows[0]["SFTPLogin"].ToString().Trim() == "")
                        {
                            Errorlog.WriteError("BrireLor", "BrireLor", "Invalid SFTP Login.");
                            return;
                        }
                        if (dtSetting.Rows[0]["SFTPPassword"].ToString().Trim() == "")
                        {
                            Errorlog.WriteError("BrireLor", "BrireLor", "Invalid SFTP Password.");
                            return;
                        }
                        if (dtSetting.Rows[0]["SFTPSendingDir"].ToString().Trim() == "")
                        {
                            Errorlog.WriteError("BrireLor", "BrireLor", "Invalid SFTP Uploading Directory.");
                            return;
                        }
                        // Reached only when the settings pass; one call builds, writes and uploads
                        // the file.
                        CreateIqviaFile();
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the console receives this message; nothing goes to Errorlog for failures
                // caught here.
                System.Console.WriteLine(ex.Message);

            }
        }
        /// <summary>
        /// Builds the export and uploads it, in a fixed order. First the date range is set, then
        /// the lookup tables are loaded, with DtRxMaster loaded before any amount is formatted.
        /// Each pending Rx row is then turned into lines appended to Body. The folder is emptied
        /// and the file written, and only after a successful upload are the collected Rx ids
        /// flagged in RX_Process. A failure for one Rx or one claim is logged and skipped without
        /// stopping the rest.
        /// </summary>
        public static void CreateIqviaFile()
        {
            try
            {
                // Collects every record line of the run. It stays empty when no row produces a
                // line, and in that case no file is written.
                string Body = "";
                // This object is used here only to parse stored request and response text into
                // segment lists for GetFieldResponse. It is built from the decoded DBConfig entry,
                // looked up by its upper-case key.
                HLS.ClaimProcess.ClaimBillingProcess claimprocess = new HLS.ClaimProcess.ClaimBillingProcess(HLS.ClaimProcess.BillingType.PointOfSale, ClsGeneral.DecodePassword(ClsConfig.ConfigList["DBConfig".ToUpper()].ToString()));
                // Both lists are reset to null before each claim, so a failed parse cannot reuse
                // the previous claim's segments.
                ArrayList MyArrRequestTxn = null;
                ArrayList MyArrResponseTxn = null;

                // A new list is built for every record line, and its entries are joined with no
                // separator. Inserting, removing or resizing one Add therefore shifts every field
                // after it in the line.
                List<string> arrField = new List<string>();
                DataTable dtclaim = new DataTable();

                // Comma-separated Rx ids whose rows went through the loop; after a successful
                // upload each id is used to set IqviaUpload. It keeps a trailing comma and may
                // hold empty entries, which the update loop skips.
                string RxIDLists = "";
                // These per-row values are declared outside the loop and overwritten for each Rx
                // before use. After the loop, ncpdp still holds the last row's value, and the
                // upload record further down writes it.
                string RxID = "";
                string DEAnumber = "";
                string StateLicense = "";
                string NPI = "";
                string ncpdp = "";
                string patientid = "";
                string drugname = "";
                string stringSubmissionClarificationCode = "1";//1 = Non - compounded RX
                string Address = "";
                string Zip = "";
                string sex = "";
                string PharmacyZip = "";
                string receiverid = ""; // Pharmacy NPI
                string refillqualifier = "";
                string refilliD = "";
                string refillnum = "";
                // Both default to the current time and are kept as they are if the date query
                // below returns no rows.
                DateTime fromdate = System.DateTime.Now;
                DateTime todate = System.DateTime.Now;
                
                // Finds the most recent Saturday (today, if today is Saturday), assuming the
                // server counts Sunday as day 1. The column named LastFriday is that Saturday
                // minus 7 days, and LastSaturday is that Saturday minus 1 day, so the range runs
                // seven days from a Saturday through the following Friday. Example: on a Wednesday
                // dw is 4 and (7-4)%7 is 3, so the Saturday 3 days ahead moves back 7 days to 4
                // days ago. fromdate is then 11 days ago and todate 5 days ago.
                DataTable dtFrom = DB.GetData("DECLARE @Saturday datetime set @Saturday= DATEADD(DAY, (7-DATEPART(dw, getdate()))%7, getdate()) if (7-DATEPART(dw, getdate()))%7 !=0 set @Saturday = DATEADD(DAY, -7, @Saturday) select dateadd(day,-7,@Saturday) LastFriday,dateadd(day,-1,@Saturday) LastSaturday");
                if (dtFrom.Rows.Count>0)
                {
                    // The time of day from getdate() is kept here but dropped later, because the
                    // row filter formats both dates as MM/dd/yyyy.
                    fromdate = Convert.ToDateTime(dtFrom.Rows[0]["LastFriday"].ToString().Trim());
                    todate = Convert.ToDateTime(dtFrom.Rows[0]["LastSaturday"].ToString().Trim());
                }
                // A pharmacy row flagged IqviaFullUpload replaces the weekly range with its own
                // start and end dates, and only the first flagged row counts. Errors are
                // swallowed, so if the start date converts and the end date then fails, the range
                // pairs the custom start with the weekly end.
                try
                {
                    DataTable dtIqviaFullUpload = DB.GetData("select * from RX_Pharmacy where isnull(IqviaFullUpload,0)=1");
                    if (dtIqviaFullUpload.Rows.Count>0)
                    {
                         fromdate = Convert.ToDateTime(dtIqviaFullUpload.Rows[0]["IqviaFullUploadStartDate"].ToString().Trim());
                        todate = Convert.ToDateTime(dtIqviaFullUpload.Rows[0]["IqviaFullUploadEndDate"].ToString().Trim());
                    }                   
                }
                catch
                {

                }

                // Used only to test whether any active alternate NCPDP rows exist before the
                // per-row lookup below.
                DataTable dtNcpdp = DB.GetData("select * from Rx_PhNcpdp where Active=1");
                // A separate copy of the settings, passed to UploadToServer, which reads its first
                // row.
                DataTable dtFtp = DB.GetData("select * from Iqvia_setting");
                // Must be loaded before the loop, because Formatamount and FormatamountToDecimal
                // pass this shared table to ClsGeneral.Formatamount.
                DtRxMaster = DB.GetData("select * from rx_master");
                // Only the first row of this join is read below. It supplies the default NCPDP,
                // the pharmacy ZIP, the default receiver NPI and the Name used in the file name.
                // With no row, every Rx throws at its first Rows[0] access and is skipped by the
                // per-row catch.
                DataTable dtspharmacy = DB.GetData("Select m.TransmitCode as 'ServiceType',RX_Pharmacy.* from rx_pharmacy left join rx_master m on m.recordid=isnull(rx_pharmacy.ServiceType,0)");
                // Selects rows not yet flagged IqviaUpload, with RxStatus in the listed set and a
                // Fill_Date inside the range, both ends included, newest record first. Rows
                // flagged after an earlier successful upload are left out, so each row is exported
                // once unless its flag is cleared.
                DataTable dt = DB.GetData("select * from RXv_Process where isnull(IqviaUpload,0)!=1 and RxStatus in (1,3,5,8,9,10,13)  and (convert(datetime,Fill_Date) between CONVERT(datetime,'" + fromdate.ToString("MM/dd/yyyy") +"') and CONVERT(datetime,'" + todate.ToString("MM/dd/yyyy") + "')) order by recordid desc");
                if (dt.Rows.Count > 0)
                {
                    // Each Rx row runs in its own try, so an exception skips only that row. Such a
                    // row adds no line to Body, and because the append to RxIDLists is its last
                    // step, it stays unflagged and comes back on a later run.
                    foreach (DataRow drow in dt.Rows)
                    {
                        try
                        {

                            // This value is appended to RxIDLists and later used as an RX_Process
                            // recordid in the update.
                            RxID = drow["rxid"].ToString().Trim();
                            StateLicense = drow["State_License"].ToString().Trim();
                            NPI = drow["NPI"].ToString().Trim();
                            DEAnumber = drow["DEA_Number"].ToString().Trim();
                          
                            ncpdp = drow["ncpdp"].ToString().Trim();
                            // An Rx without its own NCPDP falls back to the first pharmacy row's
                            // value.
                            if (ncpdp == "")
                                ncpdp = dtspharmacy.Rows[0]["ncpdp"].ToString().Trim();

                            // The patient key is the PatientID with dashes removed, followed by
                            // the NCPDP, placed in an 11-character field.
                            patientid = ClsGeneral.AddStringToRightIquia(drow["PatientID"].ToString().Replace("-", "").Trim() + ncpdp, 11, " ");
                            // Line breaks, dashes and double quotes are dropped, and the
                            // registered and trademark signs become spaces. Removing line breaks
                            // matters because CRLF ends a record in the file.
                            drugname = ClsGeneral.AddStringToRightIquia(drow["Drug_Name"].ToString().Replace("\r\n", "").Replace("-", "").Replace("\"", "").Replace("®", " ").Replace("™", " ").Trim(), 28, " ");
                            // Starting value for each Rx. On the claim path it is replaced per
                            // claim by R or D, depending on the transaction type.
                            refillqualifier = "D"; //Always D
                            // Dots and dashes are stripped, so a value such as 1.0 becomes 10
                            // before it is placed in the 2-character field.
                            refilliD = ClsGeneral.AddStringToRightIquia(drow["RxRefillID"].ToString().Replace(".", "").Replace("-", "").Trim(), 2, " ");
                            refillnum = ClsGeneral.AddStringToRightIquia(drow["refills"].ToString().Replace(".", "").Replace("-", "").Trim(), 2, " ");

                            // Every newline form is removed from the address, because a CRLF
                            // inside a field would split the record line.
                            Address = drow["Address"].ToString().Replace("\r\n","").Replace("\n", "").Replace("\r", "").Trim();
                            Zip = drow["Zip"].ToString().Replace("\r\n", "").Trim();
                            sex = drow["Gender"].ToString().Trim();
                            // Gender is written as a one-character code: the stored value 879
                            // becomes 2, 878 becomes 1, and anything else, including empty,
                            // becomes 0.
                            if (sex == "879")
                                sex = "2";
                            else if (sex == "878")
                                sex = "1";
                            else
                                sex = "0";
                            // The receiver NPI starts as the main pharmacy's NPI and may be
                            // replaced just below for an alternate NCPDP.
                            PharmacyZip = dtspharmacy.Rows[0]["zip"].ToString().Trim();
                            receiverid = dtspharmacy.Rows[0]["npi"].ToString().Trim();
                            // Only the exact text 1 in Compound_Drug gives code 2; every other
                            // value, including empty, gives 1.
                            if (drow["Compound_Drug"].ToString().Trim() == "1")
                                stringSubmissionClarificationCode = "2";
                            else
                                stringSubmissionClarificationCode = "1";


                            try
                            {
                                // Looks up the NPI for an Rx filled under an NCPDP other than the
                                // main pharmacy's, but only when active alternate rows exist. If
                                // no row matches, if the matched NPI is empty, or if the query
                                // throws, receiverid stays the main pharmacy NPI.
                                if (dtNcpdp.Rows.Count > 0 && ncpdp != dtspharmacy.Rows[0]["NCPDP"].ToString().Trim())
                                {
                                    // Single quotes are doubled so the value fits inside the SQL
                                    // string literal.
                                    DataTable dtPhNcpdp = DB.GetData("select * from Rx_PhNcpdp where NCPDP='" + ncpdp.Replace("'", "''") + "'");
                                    if (dtPhNcpdp.Rows.Count > 0)
                                    {
                                        receiverid = dtPhNcpdp.Rows[0]["npi"].ToString().Trim();
                                        if (receiverid == "")
                                            receiverid = dtspharmacy.Rows[0]["npi"].ToString().Trim();
                                    }
                                }
                            }
                            catch
                            {

                            }

                            

                            // An InsurancePlanId of exactly 0 marks a cash sale, which is written
                            // as a single line built from the Rx row itself. Any other value,
                            // including empty, goes to the claim branch, which writes one line per
                            // usable claim and none if the Rx has no claims.
                            if (drow["InsurancePlanId"].ToString().Trim() == "0")
                            {
                                arrField = new List<string>();
                                //—**If a cash or non claim transaction**
                                arrField.Add(ClsGeneral.AddStringToRightIquia(ncpdp, 7, " ")); //NCPDP
                                // The cash line passes the same widths in the same order as the
                                // claim line below, leaving claim-only slots as blanks or zeros,
                                // so both kinds of line share one layout.
                                arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 7, " "));
                                arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 4, " "));
                                arrField.Add(ClsGeneral.AddStringToRightIquia(PharmacyZip, 9, " "));//PharmacyZip
                                // RxPrintID with dashes removed serves as the prescription number
                                // here; the claim line takes this value from the request instead.
                                arrField.Add(ClsGeneral.AddStringToRightIquia(drow["RxPrintID"].ToString().Replace("-","").Trim(), 15, " "));
                                // Convert.ToDateTime throws on an empty or unreadable date. The
                                // per-row catch then drops this Rx before anything reaches Body,
                                // because the line is appended only at the end.
                                arrField.Add(ClsGeneral.AddStringToRightIquia(System.Convert.ToDateTime(drow["Written_Date"].ToString().Trim()).ToString("yyyyMMdd"), 8, " "));//PrescriptionWritten
                                arrField.Add(ClsGeneral.AddStringToRightIquia(System.Convert.ToDateTime(drow["Fill_Date"].ToString().Trim()).ToString("yyyyMMdd"), 8, " "));//DateOfService

                                arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 8, " ")); ////filled

                                arrField.Add(ClsGeneral.AddStringToRightIquia(refilliD, 2, " ")); //fillnum
                                // The NDC and drug name pair is written twice in a row, matching
                                // the two pairs on the claim line.
                                arrField.Add(ClsGeneral.AddStringToRightIquia(drow["ndc_productid"].ToString().Replace("-", "").Trim(), 11, " "));//ndc
                                arrField.Add(ClsGeneral.AddStringToRightIquia(drugname, 28, " "));//DrugName
                                arrField.Add(ClsGeneral.AddStringToRightIquia(drow["ndc_productid"].ToString().Replace("-", "").Trim(), 11, " "));//ndc
                                arrField.Add(ClsGeneral.AddStringToRightIquia(drugname, 28, " "));//DrugName
                                arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 1, " "));//DrugNamecode
                                // Quantity is scaled by 1000 and left-padded with zeros: QtyFilled
                                // 30 gives 30000, written as 0000030000. A non-numeric quantity
                                // comes back as an empty string.
                                arrField.Add(ClsGeneral.AddStringToLeftIquia(FormatCashRxQty(drow["QtyFilled"].ToString().Trim()), 10, "0"));
                                arrField.Add(ClsGeneral.AddStringToRightIquia(drow["Days"].ToString().Trim(), 3, " "));
                                // Cost loses its minus sign, is rounded to cents and is scaled by
                                // 100: 12.5 becomes 12.50, then 1250, written as 00001250.
                                arrField.Add(ClsGeneral.AddStringToLeftIquia(FormatCashDecimalNumber(drow["Cost"].ToString().Replace("-", "").Trim()).Replace(".", ""), 8, "0"));
                                // These fixed zeros fill the slots where the claim line puts the
                                // ingredient cost paid and the dispensing fees.
                                arrField.Add(ClsGeneral.AddStringToLeftIquia("0", 8, "0")); //ingredientcostpaid 
                                arrField.Add(ClsGeneral.AddStringToLeftIquia("0", 8, "0")); //dispensingpaid 
                                arrField.Add(ClsGeneral.AddStringToLeftIquia("0", 8, "0")); //dispensingpaid 
                                arrField.Add(ClsGeneral.AddStringToLeftIquia(" ", 8, " "));////patientpayamount
                                // Total goes into this slot and again into a later slot, at the
                                // offset where the claim line writes its combined amount, using
                                // the same cash conversion both times.
                                arrField.Add(ClsGeneral.AddStringToLeftIquia(FormatCashDecimalNumber(drow["Total"].ToString().Replace("-", "").Trim()).Replace(".", ""), 8, "0"));//patientpay
                                arrField.Add(ClsGeneral.AddStringToLeftIquia("0", 8, "0"));//totalamountpaid
                                arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 2, " "));//ingredientbasis
                                arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 2, " "));//provdercodeid
                                arrField.Add(ClsGeneral.AddStringToLeftIquia(FormatCashDecimalNumber(drow["Total"].ToString().Replace("-", "").Trim()).Replace(".", ""), 8, "0"));//patientpayamount
                                // Pricing source 1 marks a line built from the Rx row; claim lines
                                // write 3 here.
                                arrField.Add(ClsGeneral.AddStringToRightIquia("1", 1, " "));//pricingsource
                                arrField.Add(ClsGeneral.AddStringToRightIquia("99", 2, " "));//othercoverage
                                arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 8, " ")); //dateofpurchase
                                arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 15, " ")); //originalprescription
                                arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 2, " ")); //rejectcodes
                                arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 9, " ")); //niddeinstructioncode
                                arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 2, " ")); //quantitydispensedunit
                                arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 15, " ")); //groupid
                                arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 6, " ")); //binnumber
                                arrField.Add(ClsGeneral.AddStringToRightIquia(refillnum, 2, " ")); //numberofrefills
                                arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 2, " ")); //levelofservice
                                arrField.Add(ClsGeneral.AddStringToRightIquia("0", 1, " ")); //dawproductselection
                                arrField.Add(ClsGeneral.AddStringToRightIquia(drow["PrLName"].ToString().Trim(), 15, " "));//PrescriberLastName
                                arrField.Add(ClsGeneral.AddStringToRightIquia(drow["PrFName"].ToString().Trim(), 10, " "));//PrescriberFirstName
                                arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 1, " ")); //prescriberaddress
                                arrField.Add(ClsGeneral.AddStringToRightIquia(DEAnumber, 9, " "));//DEANumber
                                arrField.Add(ClsGeneral.AddStringToRightIquia(StateLicense, 15, " ")); //statelicense
                                arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 2, " "));
                                arrField.Add(ClsGeneral.AddStringToRightIquia(NPI, 10, " "));
                                arrField.Add(ClsGeneral.AddStringToRightIquia(drow["prcity"].ToString().Trim(), 15, " "));//PrescriberCity            
                                arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 2, " ")); //PrescriberState
                                arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 5, " ")); //PrescriberZip
                                arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 10, " "));
                                arrField.Add(ClsGeneral.AddStringToRightIquia(receiverid, 10, " "));
                                arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 4, " "));///mutualpharmcayassistancefacility
                                arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 2, " "));//cob

                                arrField.Add(ClsGeneral.AddStringToRightIquia(sex, 1, " "));//PatientGender
                                arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 5, " "));//benefitstagecoverage
                                arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 2, " "));//primarycalimtype
                                arrField.Add(ClsGeneral.AddStringToRightIquia(patientid, 11, " "));//patientid
                                arrField.Add(ClsGeneral.AddStringToRightIquia("1", 1, " ")); //prescriptionoriginationcode
                                arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 1, " "));//rejectclaimingprescriptionnumber
                                arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 1, " "));//levelofservice
                                arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 1, " "));
                                // The cash line always writes D in the slot where the claim line
                                // writes the qualifier taken from the transaction type.
                                arrField.Add(ClsGeneral.AddStringToRightIquia("D", 1, " "));//transactioncode
                                arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 10, " "));//controlnumber
                                arrField.Add(ClsGeneral.AddStringToRightIquia(stringSubmissionClarificationCode, 1, " "));//SubmissionClarificationCode
                                arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 2, " "));//PrescriptionReferenceCodeQualifier
                                
                                arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 10, " "));//PrescriptionReferenceNumber
                                
                                arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 8, " "));//productidnumbers
                                arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 1, " "));//productidqualifier
                                arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 1, " "));//addtotalasp
                                arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 2, " "));//quantityqual
                                arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 1, " "));//benefittype
                                arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 1, " "));//prescriberphoneorspeciality
                                arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 3, " "));//prescriberphonenumber
                                arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 2, " "));//prescriberid
                                arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 2, " "));//padding
                                arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 3, " "));//submitterid 
                                arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 1, " "));//padding 
                                arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 8, " "));//dateofdeath 
                                arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 8, " "));//timestamp

                                arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 2, " "));//orginterface 
                                arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 1, " "));//currency 
                                arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 3, " "));//cardholdersocno
                                arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 3, " "));//patientsocno
                                arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 3, " "));//patientid2
                                arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 2, " "));//accident type
                                arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 11, " "));//authorizationnumber
                                arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 2, " "));//autorizationtype
                                arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 8, " "));//processorfee 
                                arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 8, " "));//otherpayeramount paid
                                arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 8, " "));//effectiveratemarker
                                arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 8, " "));//flatsalestaxamount
                                arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 8, " "));//patientpaidsaletax
                                arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 8, " "));//excemptfeeindicator
                                arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 8, " "));
                                arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 10, " "));//additionaldocumentindicator //insert DUE TO 378 ERROR
                                arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 15, " "));//pharmcayserviceadmin
                                arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 16, " "));//benefitcoveryamount
                                arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 8, " "));//otherpayerrecognizd
                                arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 20, " "));//providersequence
                                arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 20, " "));//cardholder id

                                arrField.Add(ClsGeneral.AddStringToRightIquia(drow["lname"].ToString().Trim(), 15, " "));//PatientLastName
                                arrField.Add(ClsGeneral.AddStringToRightIquia(drow["fname"].ToString().Trim(), 12, " "));//PatientFirstName
                                arrField.Add(ClsGeneral.AddStringToRightIquia(Address, 30, " "));
                                arrField.Add(ClsGeneral.AddStringToRightIquia(Zip, 5, " "));
                                // The date of birth closes the line and carries the CRLF that ends
                                // the record. An unreadable dob throws and drops the Rx, like the
                                // dates above.
                                arrField.Add(ClsGeneral.AddStringToRightIquia(System.Convert.ToDateTime(drow["dob"].ToString().Trim()).ToString("yyyyMMdd"), 10, " ") + "\r\n"); ///Patient DateOfBirth
                                // Fields are joined in list order, and the finished line is
                                // appended to Body only now, so a line that fails midway leaves no
                                // partial text.
                                System.Text.StringBuilder sbRequesttxn = new System.Text.StringBuilder();
                                foreach (string li in arrField)
                                {
                                    sbRequesttxn.Append(li);
                                }
                                Body += sbRequesttxn.ToString();
                            }
                            else
                            {
                                // Loads the claims of this Rx by its RecordID. The first half
                                // takes B1 claims that have a matching Rx_NetRx row through
                                // AcceptedClaimID, with their request from ParticularRequest; B1
                                // claims without that row are left out. The second half takes
                                // every B2 claim with its own request text. Rows are ordered by
                                // ClaimID, so the lines for one Rx appear in claim order.
                                dtclaim = DB.GetData("select * from ( select isnull(nt.Recordid,0) as 'NetRxRecordid',ac.Recordid ClaimID,ac.TransactionType,ac.IsCOB,isnull(nt.IsSent,0) as 'Issent',isnull(nt.Rxid,0) as 'Rxid',isnull(ac.ReversedClaimTransmitID,'') IsReversed, convert(varchar(20),nt.TransmissionDate,101) as 'TransactionDate',replace(convert(varchar(20),nt.TransmissionDate,108),':','') as 'TransactionTime', isnull(ac.ParticularRequest,'') as 'ParticularRequest',isnull(ac.Response,'') as 'Response'  from Rx_ClaimTransmission ac inner join Rx_NetRx nt on ac.recordid =nt.AcceptedClaimID where ac.TransactionType='B1' and ac.RxID='" + drow["RecordID"].ToString().Trim().Replace("'", "''") + "'  union all select 0 'NetRxRecordid',ac.Recordid ClaimID,ac.TransactionType,ac.IsCOB,0 'Issent',isnull(ac.RxID,0) as 'Rxid', isnull(ac.ReversedClaimTransmitID,'') IsReversed, convert(varchar(20),ac.CreatedDate,101) as 'TransactionDate',replace(convert(varchar(20),ac.CreatedDate,108),':','') as 'TransactionTime', isnull(ac.request,'') as 'ParticularRequest',isnull(ac.Response,'') as 'Response' from Rx_ClaimTransmission ac where ac.TransactionType='B2' and ac.RxID='" + drow["RecordID"].ToString().Trim().Replace("'", "''") + "') abc order by ClaimID asc");
                                if (dtclaim.Rows.Count > 0)
                                {
                                    // Each claim has its own try. A failure logs the Rx and claim
                                    // ids and clears RxID, and the remaining claims of the same Rx
                                    // are still processed.
                                    foreach (DataRow drClaim in dtclaim.Rows)
                                    {
                                        try
                                        {
                                         
                                            MyArrRequestTxn = null;
                                            MyArrResponseTxn = null;
                                            // A null Rxid from either half of the query arrives as
                                            // 0 through isnull, so this skips claims not tied to
                                            // an Rx.
                                            string Prochain_RxId = drClaim["Rxid"].ToString().Trim();
                                            if (Prochain_RxId == "" || Prochain_RxId == "0")
                                                continue;
                                            // Request and response must both hold real text. Empty
                                            // values, or the literal words Request or Response in
                                            // any case, skip the claim with no line and without
                                            // clearing RxID, so the Rx can still be flagged.
                                            string request = drClaim["ParticularRequest"].ToString();
                                            string response = drClaim["Response"].ToString();
                                            if (request == "" || request.ToLower().Trim() == "Request".ToLower().Trim())
                                                continue;
                                            if (response == "" || response.ToLower().Trim() == "Response".ToLower().Trim())
                                                continue;
                                            if (request != "")
                                            {
                                                // ExtactRequest and ExtactResponse turn the stored
                                                // text into lists of segment objects. A null result
                                                // from either one skips the claim below.
                                                MyArrRequestTxn = claimprocess.ExtactRequest(request);
                                            }
                                            if (response != "")
                                            {
                                                MyArrResponseTxn = claimprocess.ExtactResponse(response);
                                            }
                                            if (MyArrRequestTxn == null)
                                                continue;
                                            if (MyArrResponseTxn == null)
                                                continue;

                                            //RX level
                                            if (drClaim["TransactionType"].ToString().ToLower().Trim() == "b2")
                                                refillqualifier = "R";
                                            else
                                                refillqualifier = "D";

                                            // A fresh list for this claim. Just above, a B2 claim
                                            // sets the qualifier to R and any other type sets D;
                                            // the qualifier is written further down, in the slot
                                            // commented transactioncode.
                                            arrField = new List<string>();

                                            arrField.Add(ClsGeneral.AddStringToRightIquia(ncpdp, 7, " ")); //NCPDP
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 7, " "));
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 4, " "));
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(PharmacyZip, 9, " "));//PharmacyZip


                                            //---------------Principal Request-------------------------
                                            //---------------------------------------------------------
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(GetFieldResponse(MyArrRequestTxn, "Claim", "PRESCRIPTIONSERVICEREFERENCENUMBER").Trim(), 15, " "));
                                            // The prescription number, written date and date of
                                            // service come from the parsed request, not from the
                                            // Rx row as on the cash line. GetFieldResponse returns
                                            // an empty string when the segment or property is
                                            // missing, which leaves the field blank.
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(GetFieldResponse(MyArrRequestTxn, "Claim", "DATEPRESCRIPTIONWRITTEN").Trim(), 8, " "));
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(GetFieldResponse(MyArrRequestTxn, "RequestTransactionHeader", "DATEOFSERVICE"), 8, " "));
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 8, " ")); ////filled


                                            arrField.Add(ClsGeneral.AddStringToRightIquia(refilliD, 2, " "));


                                            // The product id from the request replaces the Rx
                                            // row's NDC, while the drug name still comes from the
                                            // Rx row.
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(GetFieldResponse(MyArrRequestTxn, "Claim", "PRODUCTSERVICEID").Trim(), 11, " "));
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(drugname, 28, " "));
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(GetFieldResponse(MyArrRequestTxn, "Claim", "PRODUCTSERVICEID").Trim(), 11, " "));
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(drugname, 28, " "));
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 1, " ")); //DrugNamecode

                                            // Quantity still comes from the Rx row, scaled by 1000
                                            // as on the cash line.
                                            arrField.Add(ClsGeneral.AddStringToLeftIquia(FormatCashRxQty(drow["QtyFilled"].ToString().Trim()), 10, "0"));//qtydispensed
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(GetFieldResponse(MyArrRequestTxn, "Claim", "DAYSSUPPLY").Trim(), 3, " "));//daysupplied
                                            // Request and response amounts pass through
                                            // Formatamount, which converts the raw value with
                                            // ClsGeneral.Formatamount, scales it by 100 and drops
                                            // the dot and minus sign. A value it cannot convert
                                            // yields an empty string before padding.
                                            arrField.Add(ClsGeneral.AddStringToLeftIquia(Formatamount(GetFieldResponse(MyArrRequestTxn, "Pricing", "INGREDIENTCOSTSUBMITTED").Trim()), 8, "0")); //IngredientCost
                                            arrField.Add(ClsGeneral.AddStringToLeftIquia(Formatamount(GetFieldResponse(MyArrResponseTxn, "ResponsePricing", "INGREDIENTCOSTPAID").Trim()), 8, "0"));//ingredientcostpaid
                                            arrField.Add(ClsGeneral.AddStringToLeftIquia(Formatamount(GetFieldResponse(MyArrRequestTxn, "Pricing", "DISPENSINGFEESUBMITTED").Trim()), 8, "0")); //DipenseFee
                                            arrField.Add(ClsGeneral.AddStringToLeftIquia(Formatamount(GetFieldResponse(MyArrResponseTxn, "ResponsePricing", "DISPENSINGFEEPAID").Trim()), 8, "0")); //dispensingpaid

                                            arrField.Add(ClsGeneral.AddStringToLeftIquia(" ", 8, " "));////patientpayamount
                                            arrField.Add(ClsGeneral.AddStringToLeftIquia(Formatamount(GetFieldResponse(MyArrResponseTxn, "ResponsePricing", "PATIENTPAYAMOUNT").Trim()), 8, "0"));


                                            arrField.Add(ClsGeneral.AddStringToLeftIquia(Formatamount(GetFieldResponse(MyArrResponseTxn, "ResponsePricing", "TOTALAMOUNTPAID").Trim()), 8, "0"));//totalamountpaid

                                            string totamt = "";
                                            string patamt = "";
                                            string tdtamt = "";
                                            // The two paid amounts are also kept in decimal form
                                            // so they can be added together.
                                            totamt = FormatamountToDecimal(GetFieldResponse(MyArrResponseTxn, "ResponsePricing", "TOTALAMOUNTPAID").Trim());
                                            patamt = FormatamountToDecimal(GetFieldResponse(MyArrResponseTxn, "ResponsePricing", "PATIENTPAYAMOUNT").Trim());

                                            // Fallback for the combined slot: the total paid
                                            // alone, in scaled form.
                                            tdtamt = Formatamount(GetFieldResponse(MyArrResponseTxn, "ResponsePricing", "TOTALAMOUNTPAID").Trim());
                                            try
                                            {
                                                tdtamt = FormatDecimalNumber(string.Format("{0:0.00}", Convert.ToDouble(totamt) + Convert.ToDouble(patamt)));
                                            }
                                            catch { }
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(GetFieldResponse(MyArrRequestTxn, "Pricing", "BASISOFCOSTDETERMINATION").Trim(), 2, " "));//ingredientbasis
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(GetFieldResponse(MyArrResponseTxn, "ResponsePricing", "BASISOFREIMBURSEMENTDETERMINATION").Trim(), 2, " "));//provdercodeid
                                            // The combined amount sits in the slot where the cash
                                            // line repeats its Total.
                                            arrField.Add(ClsGeneral.AddStringToLeftIquia(tdtamt, 8, "0"));//patientpayamount

                                            // Pricing source 3 marks a line built from claim data.
                                            arrField.Add(ClsGeneral.AddStringToRightIquia("3", 1, " "));//pricingsource
                                            arrField.Add(ClsGeneral.AddStringToRightIquia("99", 2, " "));//othercoverage
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 8, " ")); //dateofpurchase
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 15, " ")); //originalprescription
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 2, " ")); //rejectcodes
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 9, " ")); //niddeinstructioncode
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 2, " ")); //quantitydispensedunit
                                            // Group id and BIN come from the request's insurance
                                            // and header segments; the cash line leaves both
                                            // blank.
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(GetFieldResponse(MyArrRequestTxn, "Insurance", "GROUPID").Trim(), 15, " ")); //groupid
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(GetFieldResponse(MyArrRequestTxn, "TransactionHeader", "BINNUMBER").Trim(), 6, " ")); //binnumber
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(refillnum, 2, " ")); //numberofrefills
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 2, " ")); //levelofservice
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(GetFieldResponse(MyArrRequestTxn, "Claim", "DISPENSEASWRITTENDAWPRODUCTSELECTIONCODE").Trim(), 1, " ")); //dawproductselection
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(GetFieldResponse(MyArrRequestTxn, "Prescriber", "PRESCRIBERLASTNAME").Trim(), 15, " "));//PrescriberLastName
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(GetFieldResponse(MyArrRequestTxn, "Prescriber", "PRESCRIBERFIRSTNAME").Trim(), 10, " "));//PrescriberFirstName
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 1, " ")); //prescriberaddress
                                            // The prescriber's DEA number, state license and NPI
                                            // still come from the Rx row, while the prescriber's
                                            // names and address come from the request.
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(DEAnumber, 9, " "));//DEANumber
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(StateLicense, 15, " ")); //statelicense
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 2, " "));
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(NPI, 10, " "));
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(GetFieldResponse(MyArrRequestTxn, "Prescriber", "PRESCRIBERCITYADDRESS").Trim(), 15, " "));//PrescriberCity
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(GetFieldResponse(MyArrRequestTxn, "Prescriber", "PRESCRIBERSTATEPROVINCEADDRESS").Trim(), 2, " ")); //PrescriberState
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(GetFieldResponse(MyArrRequestTxn, "Prescriber", "PRESCRIBERZIPPOSTALZONE").Trim(), 5, " ")); //PrescriberZip
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 10, " "));
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(receiverid, 10, " "));
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 4, " "));///mutualpharmcayassistancefacility

                                            // Only an IsCOB of exactly 1 writes 01; any other
                                            // value leaves the two characters blank.
                                            if (drClaim["IsCOB"].ToString().Trim() == "1")
                                                arrField.Add(ClsGeneral.AddStringToRightIquia("01", 2, " "));//cob cnt
                                            else
                                                arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 2, " "));//cob cnt

                                            arrField.Add(ClsGeneral.AddStringToRightIquia(sex, 1, " "));//PatientGender
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 5, " "));//benefitstagecoverage
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 2, " "));//primarycalimtype
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(patientid, 11, " "));//patientid
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(GetFieldResponse(MyArrRequestTxn, "Claim", "PRESCRIPTIONORIGINCODE").Trim(), 1, " "));//prescriptionoriginationcode
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 1, " "));//rejectclaimingprescriptionnumber
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(GetFieldResponse(MyArrRequestTxn, "Claim", "LEVELOFSERVICE").Trim(), 1, " "));//levelofservice
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 1, " "));//transactioncode
                                            // The qualifier chosen from the transaction type goes
                                            // here.
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(refillqualifier, 1, " "));//transactioncode
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(GetFieldResponse(MyArrRequestTxn, "TransactionHeader", "PROCESSORCONTROLNUMBER").Trim(), 10, " "));//controlnumber
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(stringSubmissionClarificationCode, 1, " "));//SubmissionClarificationCode
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 2, " "));//PrescriptionReferenceCodeQualifier
                                            // The diagnosis code from the request fills the slot
                                            // commented PrescriptionReferenceNumber. Its qualifier
                                            // goes further down, in the slot commented
                                            // otherpayeramount paid.
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(GetFieldResponse(MyArrRequestTxn, "Clinical", "DIAGNOSISCODE").Trim(), 10, " "));//PrescriptionReferenceNumber
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 8, " ")); //productidnumbers
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 1, " ")); //productidqualifier
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 1, " ")); //addtotalasp
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 2, " ")); //quantityqual
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 1, " ")); //benefittype
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 1, " ")); //prescriberphoneorspeciality
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 3, " ")); //prescriberphonenumber
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 2, " ")); //prescriberid
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 2, " ")); //padding
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 3, " ")); //submitterid
                                            // The slot commented padding carries the patient
                                            // relationship code, and the next one, commented
                                            // dateofdeath, repeats the date of service.
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(GetFieldResponse(MyArrRequestTxn, "Insurance", "PATIENTRELATIONSHIPCODE").Trim(), 1, " ")); //padding 
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(GetFieldResponse(MyArrRequestTxn, "RequestTransactionHeader", "DATEOFSERVICE").Trim(), 8, " ")); //dateofdeath

                                            arrField.Add(ClsGeneral.AddStringToRightIquia("", 8, " "));//timestamp
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 2, " "));//orginterface 
                                            // The response status is used without Trim and fills
                                            // one character.
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(GetFieldResponse(MyArrResponseTxn, "ResponseStatus", "TRANSACTIONRESPONSESTATUS"), 1, " "));//accident type
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 3, " "));//authorizationnumber
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 3, " "));//autorizationtype
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 3, " "));//processorfee 
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(GetFieldResponse(MyArrRequestTxn, "Clinical", "DIAGNOSISCODEQUALIFIER").Trim(), 2, " "));//otherpayeramount paid
                                            // This value is looked up in the parsed response's
                                            // Claim segment, unlike the neighbouring fields, which
                                            // read the request.
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(GetFieldResponse(MyArrResponseTxn, "Claim", "PRIORAUTHORIZATIONNUMBERSUBMITTED").Trim(), 11, " "));//effectiveratemarker
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(GetFieldResponse(MyArrRequestTxn, "Claim", "PRIORAUTHORIZATIONTYPECODE").Trim(), 2, " "));//flatsalestaxamount
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(GetFieldResponse(MyArrResponseTxn, "ResponsePricing", "USUALANDCUSTOMARYCHARGE").Trim(), 8, " "));//patientpaidsaletax
                                            // The other-payer amount is written as returned and
                                            // right-padded with spaces; it is not converted like
                                            // the other amounts.
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(GetFieldResponse(MyArrResponseTxn, "Coordination_Of_Benefits_Other_Payments", "OTHERPAYERAMOUNTPAID").Trim(), 8, " "));//excemptfeeindicator

                                            // Five blank 8-character slots keep the claim line
                                            // aligned with the cash line, which also has five
                                            // blanks at this offset.
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 8, " "));
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 8, " "));
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 8, " "));
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 8, " "));
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 8, " "));

                                            arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 10, " "));//additionaldocumentindicator //insert DUE TO 378 ERROR
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 15, " "));//pharmcayserviceadmin
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 16, " "));//benefitcoveryamount
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 8, " ")); //otherpayerrecognizd
                                            // The cardholder id from the request fills the slot
                                            // commented providersequence, and the slot commented
                                            // cardholder id stays blank.
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(GetFieldResponse(MyArrRequestTxn, "Insurance", "CARDHOLDERID").Trim(), 20, " "));//providersequence
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(" ", 20, " "));//cardholder id
                                            // Patient names come from the request, while the
                                            // address and ZIP come from the Rx row.
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(GetFieldResponse(MyArrRequestTxn, "Patient", "PATIENTLASTNAME").Trim(), 15, " "));//PatientLastName
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(GetFieldResponse(MyArrRequestTxn, "Patient", "PATIENTFIRSTNAME").Trim(), 12, " "));//PatientFirstName
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(Address, 30, " "));
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(Zip, 5, " "));
                                            // The date of birth is copied as text from the request
                                            // and ends the line with CRLF.
                                            arrField.Add(ClsGeneral.AddStringToRightIquia(GetFieldResponse(MyArrRequestTxn, "Patient", "DATEOFBIRTH").Trim(), 10, " ") + "\r\n"); ///Patient DateOfBirth             

                                            // Joined and appended only after every field is built,
                                            // as on the cash line.
                                            System.Text.StringBuilder sbRequesttxn = new System.Text.StringBuilder();
                                            foreach (string li in arrField)
                                            {
                                                sbRequesttxn.Append(li);
                                            }
                                            Body += sbRequesttxn.ToString();
                                            
                                        }
                                        catch (Exception ex)
                                        {
                                            Errorlog.WriteError("BrireLor", "CreateIqviaFile", "Rx " + drClaim["Rxid"].ToString() + " claim " + drClaim["ClaimID"].ToString() + " : " + ex.Message);
                                            RxID = ""; // its claim line is missing: the Rx is not marked as uploaded
                                        }
                                    }
                                }
                            }
                            // Appended for every Rx that reaches this point, including an insured
                            // Rx with no claims or with all its claims skipped. Such rows are
                            // flagged after a successful upload even though no line was written
                            // for them. An empty RxID adds only a comma.
                            RxIDLists = RxIDLists + RxID + ",";
                        }
                        catch (Exception ex)
                        {
                            Errorlog.WriteError("BrireLor", "CreateIqviaFile", "Rx " + RxID + " : " + ex.Message);
                        }
                    }
                }
                // Working folder for the export. Every file already in it is deleted first, so a
                // file left by an earlier failed upload is not sent again; its Rx rows are still
                // unflagged and are rebuilt into the new file instead.
                string Folder = @"c:\Iqvia";
                if (!System.IO.Directory.Exists(Folder))
                {
                    System.IO.Directory.CreateDirectory(Folder);

                }
                DirectoryInfo info = new DirectoryInfo(Folder);
                foreach (FileInfo f in info.GetFiles())
                {
                    f.Delete();
                }

              
                string FileName = "";
                // A run with no lines writes no file, so the upload loop below finds the folder
                // empty and does nothing.
                if (Body.Trim() != "")
                {
                    // The name is the first pharmacy row's Name with spaces turned into
                    // underscores, then _IQVIA_, the date as MMddyyyy and the time as hhmm. hhmm
                    // uses a 12-hour clock, so 2:05 in the afternoon and 2:05 in the morning both
                    // give 0205.
                    FileName = dtspharmacy.Rows[0]["Name"].ToString().Trim().Replace(" ", "_") + "_IQVIA_" + System.DateTime.Now.ToString("MMddyyyy") + "_" + System.DateTime.Now.ToString("hhmm") + ".txt";
                    // WriteAllText replaces any file of the same name.
                    File.WriteAllText(Path.Combine(Folder, FileName), Body);
                }


                // After the clean-up above, the folder holds at most the file just written, so
                // this loop normally runs once.
                DirectoryInfo directory = new DirectoryInfo(Folder);
                var filesInDir = directory.GetFiles("*");
                if (filesInDir != null && filesInDir.Length != 0)
                {
                    string fname = "";
                    string Msg = "";
                    foreach (FileInfo file in filesInDir)
                    {
                        fname = file.Name.Trim();
                        if (fname == "")
                            continue;

                        // On success, every id in RxIDLists is flagged, a count goes to the daily
                        // log, and the file name is recorded on the remote database. On failure
                        // only the message is logged, and the Rx rows stay unflagged for the next
                        // run.
                        if (UploadToServer(file.FullName, fname, dtFtp, ref Msg))
                        {
                            // c counts the non-empty ids attempted. It is incremented before the
                            // update, so an update that throws is still counted.
                            int c = 0;
                            // update process upload
                            foreach (string s in RxIDLists.Split(','))
                            {
                                try
                                {
                                    if (s.Trim() == "")
                                        continue;
                                    c = c + 1;
                                    // A failing update is swallowed, and the loop moves on to the
                                    // next id.
                                    DB.GetData("update RX_Process set IqviaUpload=1 where recordid=" + s);

                                }
                                catch
                                {

                                }
                            }
                            DB.GetData("insert into Rx_DailyActivityLog(LogType,Description) values('BrireLor','Total " + c.ToString() + " Rx# uploaded to Iqvia Server Successfully.')");
                            try
                            {
                                // Default host, replaced by the first settings row's SFTPUrl when
                                // that can be read, so the upload record goes to a database on the
                                // same host that received the file.
                                string SQLConnection = "203.0.113.10";
                                try
                                {
                                    SQLConnection = dtFtp.Rows[0]["SFTPUrl"].ToString().Trim();
                                }
                                catch
                                {

                                }
                                string PharmacyName = dtspharmacy.Rows[0]["Name"].ToString().Trim().Replace(" ", "_");
                                string csFilemaker1 = "Data Source=" + SQLConnection + ";Initial Catalog=MySecureAdminDB;user=sa;password=<password>;";
                                // Records the upload with the pharmacy name, the ncpdp left over
                                // from the last Rx processed in the loop and the file name, with
                                // single quotes stripped from each. Any failure here is swallowed
                                // and does not undo the flags set above.
                                DB.GetData("insert into IqviaFileUpload(PharmacyName,NCPDP,FileName,CreatedDate) values('" + PharmacyName.Replace("'", "") + "','" + ncpdp.Replace("'", "") + "','" + FileName.Replace("'", "") + "',GETDATE())", csFilemaker1);
                            }
                            catch
                            {

                            }
                        }
                        else
                        {
                            // Msg holds the text UploadToServer set on failure; its quotes are
                            // removed so it can sit inside the SQL literal.
                            DB.GetData("insert into Rx_DailyActivityLog(LogType,Description) values('BrireLor','" + Msg.Replace("'", "").Trim() + "')");
                        }
                    }
                }

                
            }
            catch (Exception ex)
            {
                // Reached for failures outside the per-row and per-claim handlers, such as the
                // queries or folder steps above. The message is also logged, with quotes removed.
                System.Console.WriteLine(ex.Message);
                DB.GetData("insert into Rx_DailyActivityLog(LogType,Description) values('BrireLor','No Files Upload Error : " + ex.Message.Replace("'", "").Trim() + "')");
            }
        }

        public static bool UploadToServer(string FullFileName, string FileName, DataTable dtFTP, ref string ErrorMsg)
        {
            try
            {
                // Set before any work is done, so a caller reading ErrorMsg after a true result
                // sees success.
                ErrorMsg = "success";
                string SFTPUrl = dtFTP.Rows[0]["SFTPUrl"].ToString().Trim();
                string SFTPLogin = dtFTP.Rows[0]["SFTPLogin"].ToString().Trim();
                string SFTPPassword = dtFTP.Rows[0]["SFTPPassword"].ToString().Trim();
                string SFTPSendingDir = dtFTP.Rows[0]["SFTPSendingDir"].ToString().Trim();

                if (SFTPSendingDir.Trim() != "")
                    SFTPSendingDir = "/" + SFTPSendingDir;

                using (WebClient client = new WebClient())
                {
                    client.Credentials = new NetworkCredential(SFTPLogin, SFTPPassword);
                    client.UploadFile("ftp://" + SFTPUrl + SFTPSendingDir + "//" + FileName, WebRequestMethods.Ftp.UploadFile, FullFileName);
                }
                return true;
            }
            catch (Exception ex)
            {
                ErrorMsg = "Iqvia File Upload Failed....Error : " + ex.Message;
                Errorlog.WriteError("BrireLor", "UploadToServer", "Iqvia File Upload Failed.... Error : " + ex.Message);
                return false;


            }
        }

        /// <summary>
        /// Scales a quantity by 1000 and returns it as text: 2.5 gives 2500. An empty or
        /// non-numeric input returns an empty string.
        /// </summary>
        public static string FormatCashRxQty(string str)
        {
            string stringQuantityDispensed = "";
            try
            {
                stringQuantityDispensed = (Convert.ToDouble(str) * 1000).ToString();
            }
            catch
            {

            }
            return stringQuantityDispensed;
        }

        public static string FormatNonCashRxQty(string str)
        {
            string stringQuantityDispensed = "";
            try
            {
            }
            catch
            {

            }
            return stringQuantityDispensed;
        }
        /// <summary>
        /// Scales an amount by 100 and strips any dot and minus sign: -3.5 gives -350, returned as
        /// 350. Unreadable input returns an empty string.
        /// </summary>
        public static string FormatDecimalNumber(string str)
        {
            string stringAmount = "";
            try
            {
                stringAmount = (Convert.ToDouble(str) * 100).ToString();

            }
            catch
            {

            }
            return stringAmount.Replace(".", "").Replace("-", "");
        }
        /// <summary>
        /// Works like FormatDecimalNumber but first formats the value to two decimals, so the
        /// result is in whole cents: 7.1 becomes 7.10, then 710.
        /// </summary>
        public static string FormatCashDecimalNumber(string str)
        {
            string stringAmount = "";
            try
            {
                stringAmount = string.Format("{0:0.00}", Convert.ToDouble(str));
                stringAmount = (Convert.ToDouble(stringAmount) * 100).ToString();

            }
            catch
            {

            }
            return stringAmount.Replace(".", "").Replace("-", "");
        }

        /// <summary>
        /// Converts a raw amount with ClsGeneral.Formatamount, which is given DtRxMaster, then
        /// scales it with FormatDecimalNumber. It depends on DtRxMaster, which CreateIqviaFile
        /// loads before its loop. Any exception gives an empty string.
        /// </summary>
        public static string Formatamount(string str)
        {
            string stringAmount = "";
            try
            {
                stringAmount = ClsGeneral.Formatamount(str,"",DtRxMaster,false);
                stringAmount = FormatDecimalNumber(stringAmount);
            }
            catch
            {

            }
            return stringAmount;
        }
        /// <summary>
        /// Performs the same conversion as Formatamount without the scaling, giving the decimal
        /// text that CreateIqviaFile adds up for the combined amount. Any exception gives an empty
        /// string.
        /// </summary>
        public static string FormatamountToDecimal(string str)
        {
            string stringAmount = "";
            try
            {
                stringAmount = ClsGeneral.Formatamount(str,"",DtRxMaster,false);
                
            }
            catch
            {

            }
            return stringAmount;
        }

        /// <summary>
        /// Reads one property from a parsed segment list by name, using reflection. A segment
        /// matches when its type name contains classname, ignoring case, so a short name can also
        /// match a longer one, as Pricing matches a name containing ResponsePricing. The list is
        /// scanned in order, and the first matching segment that has the property decides the
        /// result. The value is trimmed and stripped of CRLFs and the literal text &lt;1D&gt;; a
        /// null, empty or missing value, or any exception, gives an empty string.
        /// </summary>
        public static string GetFieldResponse(ArrayList MyArr, string classname, string fieldname)
        {
            try
            {
                object instance;
                PropertyInfo[] properties;
                string value = "";
                foreach (object arritems in MyArr)
                {
                    // GetType().ToString() returns the namespace-qualified name, so classname can
                    // also match text in the namespace.
                    if (arritems.GetType().ToString().Trim().ToLower().Contains(classname.Trim().ToLower()))
                    {
                        instance = Activator.CreateInstance(arritems.GetType());
                        properties = arritems.GetType().GetProperties();
                        foreach (PropertyInfo property in properties)
                        {
                            value = "";
                            // Property names containing an underscore never match. The first
                            // property whose name equals fieldname, ignoring case, ends the search
                            // even when its value is empty, and later segments are not tried.
                            if (!property.Name.Contains("_") && (property.Name.Trim().ToLower() == fieldname.Trim().ToLower()))
                            {
                                value = property.GetValue(arritems, null) == null ? string.Empty : property.GetValue(arritems, null).ToString().Trim();
                                if (!string.IsNullOrEmpty(value))
                                {
                                    return value.Replace("\r\n", "").Replace("<1D>", "");
                                }
                                else
                                {
                                    return "";
                                }
                            }
                        }
                    }

                }
                return "";
            }
            catch (Exception ex)
            {
                return "";
            }
        }
    }
}
