/*
 * Drives the scheduled jobs of frmBelmeRixService one at a time. Each test starts the form with
 * Forms.Start, seeds the database through DB.GetData, calls one job method by name through
 * Forms.Call, and then reads what the job left behind: files under the run folder, mail files, the
 * activity log and the tables. Fills builds the prescription data most report tests start from,
 * and Mails, Uploaded and ReportName find what a job produced. Settings a test changes are put
 * back in finally blocks, since later tests read the same database. The last test instead runs the
 * whole program under faketime and waits for its own timer to act.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using GarvaRen;
using GarvaRen.Class;
using Xunit;

namespace GarvaRen.Tests
{
    /// <summary>
    /// The reports, uploads and backups of timer_DrugPriceUpdate_Tick, on the FTP, SMTP, SFTP
    /// (winscp.com) and S3 stand-ins. The working folder is the run folder (Forms).
    /// </summary>
    public class ReportJobTests
    {
        /// <summary>
        /// Read on every use rather than cached, so a test always names today's file. A run on 4
        /// March 2024 gives 20240304.
        /// </summary>
        static string Day { get { return DateTime.Now.ToString("yyyyMMdd"); } }

        /// <summary>
        /// The prefix is the pharmacy NCPDP that StartupTests reads from the seeded settings, so a
        /// run on 4 March 2024 expects 4512345_20240304.dat.
        /// </summary>
        static string ReportName { get { return "4512345_" + Day + ".dat"; } }

        /// <summary>
        /// Returns the full text of each mail file that contains the given text. If the drop folder
        /// was never created, it returns an empty array, so a Single() call on the result fails
        /// instead of throwing on the folder.
        /// </summary>
        static string[] Mails(string text)
        {
            string folder = Forms.RunFile(Path.Combine("mail", "new"));
            return Directory.Exists(folder) ? Directory.GetFiles(folder).Select(File.ReadAllText).Where(m => m.Contains(text)).ToArray() : new string[0];
        }

        /// <summary>
        /// Empties the drop folder so that Mails(...).Single() sees only mail sent by this test's
        /// job.
        /// </summary>
        static void ClearMail()
        {
            string folder = Forms.RunFile(Path.Combine("mail", "new"));
            if (Directory.Exists(folder)) foreach (string mail in Directory.GetFiles(folder)) File.Delete(mail);
        }

        /// <summary>Two controlled-substance fills of today (OXY1, OXY2) and one that is not (LIP1).</summary>
        static void Fills()
        {
            // Clears the prescription, PDMP-history, patient, prescriber and activity-log tables
            // so that counts and Single() lookups in the tests see only the rows inserted next.
            DB.GetData("delete from rx_process; delete from rx_pmpprocess; delete from rx_drug; delete from RX_Patient; delete from RX_Prescriber; delete from Rx_DailyActivityLog");
            // Only the drug with control class 3 is a controlled substance. The class-0 drug is
            // the fill the PDMP report must leave out.
            DB.GetData("insert into rx_drug (NDC_ProductID, Drug_Name, RxControlClass) values ('00093-7180-01', 'OXYCODONE 5MG TAB', '3'), ('00071-0155-23', 'LIPITOR 10MG TAB', '0')");
            DB.GetData("insert into RX_Patient (FName, LName, phone, dob, Address, city, zip, state) values ('Ann', 'Lee', '512-555-0111', '1950-03-04', '1 Elm St', 'Austin', '78701', 1)");
            DB.GetData("insert into RX_Prescriber (Fname, Lname, NPI, DEA_Number) values ('Gil', 'Moe', '1234567893', 'BM1234563')");
            // There is one patient and one prescriber, so the cross join yields exactly one
            // rx_process row per name in n. Each row's drug is matched by NDC, its print, group
            // and search ids all hold the name, and it is filled today with status 1.
            DB.GetData("insert into rx_process (PatientID, DrugID, PrescriberID, RxPrintID, rxgroupid, rxsearchid, RxRefillID, rxstatus, Status, fill_date, Written_Date, QtyFilled, Days, refills) " +
                "select p.RecordID, d.RecordID, pr.RecordID, n.RxPrintID, n.RxPrintID, n.RxPrintID, '0', 3, 1, getdate(), getdate(), 30, 15, 0 from RX_Patient p, RX_Prescriber pr, rx_drug d, " +
                "(select 'OXY1' RxPrintID, '00093-7180-01' NDC union all select 'OXY2', '00093-7180-01' union all select 'LIP1', '00071-0155-23') n where d.NDC_ProductID = n.NDC");
        }

        /// <summary>
        /// Reads today's report from a folder below the run folder. It throws if the job did not
        /// write the file.
        /// </summary>
        static string Uploaded(string folder)
        {
            return File.ReadAllText(Forms.RunFile(Path.Combine(folder, ReportName)));
        }

        [Fact]
        public void PdmpReportGoesByFtpAndIsMailedToThePharmacy()
        {
            // Disposing the form at the end of the using block closes it before the assertions
            // run.
            using (frmBelmeRixService form = Forms.Start())
            {
                Fills();
                ClearMail();
                // Deletes the previous run's report so the assertions below can only pass on a
                // file written by this call.
                File.Delete(Forms.RunFile(Path.Combine("ftp", "upload", ReportName)));
                // The working folder can't be made, as a file has its name: the report is written
                // to the root, and the root's own files stay.
                if (Directory.Exists("C:\\PDMP\\")) Directory.Delete("C:\\PDMP\\", true);
                File.WriteAllText("C:\\PDMP\\", "");
                Directory.CreateDirectory("C:\\");
                File.WriteAllText(Path.Combine("C:\\", "keep.txt"), "");

                try
                {
                    Forms.Call(form, "UploadPDMPReport", false);
                }
                finally
                {
                    // Runs even when the upload throws, so a file is never left standing where the
                    // report folder belongs.
                    File.Delete("C:\\PDMP\\");
                }
            }
            // Shows that the job did not clear the root directory it fell back to.
            Assert.True(File.Exists(Path.Combine("C:\\", "keep.txt")));

            string report = Uploaded(Path.Combine("ftp", "upload"));
            // A TH header, then a PHA segment carrying the prescriber NPI, the NCPDP and the DEA
            // number, then one DSP segment for each controlled fill.
            Assert.StartsWith("TH*4.2*", report);
            Assert.Contains("PHA*1234567893*4512345*BM1234563*Main Street Pharmacy*", report);
            Assert.Contains("DSP*00*OXY1*", report);
            Assert.Contains("DSP*00*OXY2*", report);
            Assert.DoesNotContain("LIP1", report);
            // One history row is written for each reported fill, both under today's file name.
            // LIP1 gets none.
            Assert.Equal(new object[] { ReportName, ReportName }, DB.GetData("select FileName from rx_pmpprocess").Rows.Cast<DataRow>().Select(r => r[0]).ToArray());
            // The job writes its result under LogType AutoRefill. That filter keeps other log rows
            // out of the single-value read.
            Assert.Equal("PDMP Report Uploaded Successfully", Forms.Value("select Description from Rx_DailyActivityLog where LogType='AutoRefill'"));
            string mail = Mails("Automatic PDMP Report Uploaded Successfully").Single();
            Assert.Contains("To: pdmp@state.test", mail);
            Assert.Contains("PDMP File '" + ReportName, mail);
        }

        [Fact]
        public void ABlankFtpUserNameStopsTheReportAndTellsThePharmacy()
        {
            using (frmBelmeRixService form = Forms.Start())
            {
                Fills();
                ClearMail();
                DB.GetData("update RX_PhrmRxProsessing set FTPUserName=''");
                try
                {
                    Forms.Call(form, "UploadPDMPReport", false);
                }
                finally
                {
                    DB.GetData("update RX_PhrmRxProsessing set FTPUserName='pdmp'");
                }
            }

            // With a blank user name, no upload is tried. Instead the job sends a failure mail,
            // writes one log row and records no history.
            Assert.Contains("Since Invalid PDMP FTP/SFTP User Name saved", Mails("Automatic PDMP Report Upload Failed").Single());
            Assert.Equal("Automatic PDMP Report Upload Failed.Since Invalid PDMP FTP/SFTP User Name saved in BelmeRix Rx Setting", Forms.Value("select Description from Rx_DailyActivityLog"));
            Assert.Equal(0, Convert.ToInt32(Forms.Value("select count(*) from rx_pmpprocess")));
        }

        [Fact]
        public void PdmpReportGoesBySftpThroughWinScpWhenItIsThere()
        {
            string sftpFolder = Path.Combine("sftp", "127.0.0.1_22", "upload");
            using (frmBelmeRixService form = Forms.Start())
            {
                Fills();
                File.Delete(Forms.RunFile(Path.Combine(sftpFolder, ReportName)));
                // The password contains / and @. The SFTP upload still has to deliver the file
                // with it.
                DB.GetData("update RX_PhrmRxProsessing set PDMPUploadMethod='SFTP', PMPFTPURL='127.0.0.1', PMPFTPPort='22', FTPPassword='pdmp/pass@word'");
                try
                {
                    Forms.Call(form, "UploadPDMPReport", false);
                    Assert.Contains("DSP*00*OXY1*", Uploaded(sftpFolder));
                    Assert.Equal("PDMP Report Uploaded Successfully", Forms.Value("select Description from Rx_DailyActivityLog where LogType='AutoRefill'"));

                    DB.GetData("delete from Rx_DailyActivityLog");
                    // Deleting the log file and the activity rows first means the assertions after
                    // the block can only match the failed second call.
                    File.Delete(Errorlog.LogFile);
                    // Points the job at a WinSCP path that does not exist. The second call then
                    // has to fail and log that path rather than upload.
                    ClsConfig.ConfigList["WINSCPEXEPATH"] = "C:\\WinSCP";
                    Forms.Call(form, "UploadPDMPReport", false);
                }
                finally
                {
                    DB.GetData("update RX_PhrmRxProsessing set PDMPUploadMethod='FTP', PMPFTPURL='ftp://127.0.0.1', PMPFTPPort='2121', FTPPassword='pdmppassword'");
                }
            }

            Assert.Contains("WinSCP does not exist at C:\\WinSCP", File.ReadAllText(Errorlog.LogFile));
            Assert.Equal("Automatic PDMP Report Upload Failed", Forms.Value("select Description from Rx_DailyActivityLog where LogType='AutoRefill'"));
        }

        [Fact]
        public void TheMissingReportLeavesOutWhatWasSentAndIsAZeroReportWhenNothingIsLeft()
        {
            using (frmBelmeRixService form = Forms.Start())
            {
                Fills();
                // Marks OXY1 as already sent in an earlier file. With true, the job builds the
                // missing report, which skips fills that already have a history row.
                DB.GetData("insert into rx_pmpprocess (RXID, FileName, CreatedDate) select RecordID, 'earlier.dat', getdate() from rx_process where RxPrintID='OXY1'");

                Forms.Call(form, "UploadPDMPReport", true);
                string report = Uploaded(Path.Combine("ftp", "upload"));
                Assert.Contains("DSP*00*OXY2*", report);
                Assert.DoesNotContain("OXY1", report);

                // By now OXY2 is recorded as well, so nothing is left to send. Because the file
                // name is the same, this call's zero report replaces the first report in the
                // upload folder.
                Forms.Call(form, "UploadPDMPReport", true);
            }

            Assert.Contains("PAT*******REPORT*ZERO~", Uploaded(Path.Combine("ftp", "upload")));
        }

        [Fact]
        public void NimbleRxGetsTheRecentPrescriptionsOfItsPatients()
        {
            string server = Forms.RunFile(Path.Combine("sftp", "127.0.0.1_22"));
            using (frmBelmeRixService form = Forms.Start())
            {
                Fills();
                DB.GetData("update RX_Patient set NimbleRx=1");
                // Makes rxsearchid differ from rxgroupid for every row before the upload reads
                // them.
                DB.GetData("update rx_process set rxsearchid=rxgroupid + '0'");
                // With status 0, LIP1 must be left out of the CSV and must not be flagged.
                DB.GetData("update rx_process set Status=0 where RxPrintID='LIP1'");
                // Removing the server folder means the Single() lookup below can only find this
                // run's CSV.
                if (Directory.Exists(server)) Directory.Delete(server, true);

                Forms.Call(form, "UploadDataToNimbleRxServer");
            }

            string csv = File.ReadAllText(Directory.GetFiles(server, "MAIN_STREET_PHARMACY_*.csv").Single());
            Assert.StartsWith("\"RxNumber\",\"DrugName\",\"NDC\",", csv);
            Assert.Contains("\"OXY1\",\"OXYCODONE 5MG TAB\",\"00093-7180-01\",", csv);
            Assert.Contains("\"OXY2\",", csv);
            Assert.DoesNotContain("LIP1", csv);
            // Only the uploaded rows get NimbleRx set to 1. LIP1 stays at 0 through isnull.
            Assert.Equal(new object[] { "LIP1 0", "OXY1 1", "OXY2 1" }, DB.GetData("select RxPrintID + ' ' + convert(varchar, isnull(NimbleRx, 0)) from rx_process order by RxPrintID").Rows.Cast<DataRow>().Select(r => r[0]).ToArray());
            Assert.Equal("Total 2 Rxs Uploaded to NimbleRx Server Successfully.", Forms.Value("select Description from Rx_DailyActivityLog"));
        }

        [Fact]
        public void TheCloudBackupOfTheNextDayIsANewCopyOfTheDatabaseInTheBucket()
        {
            string folder = Forms.RunFile("backup");
            string bucket = Forms.RunFile(Path.Combine("S3", "BelmeRix_Pharmacies_DB_Backup", "PHARMACY-BACKUPS"));
            using (frmBelmeRixService form = Forms.Start())
            {
                // With a null AmazonBackupDate, the first call counts as due.
                DB.GetData("delete from Rx_DailyActivityLog; delete from rx_drug; update rx_cloudbackupsetting set AmazonBackupDate=null");
                if (Directory.Exists(bucket)) Directory.Delete(bucket, true);
                // The first day's copy is made from this database, not left from an earlier run.
                File.Delete(folder + "\\Pharmacy.bak");
                Forms.Call(form, "AutoBackupToCloud");

                // The next day: a new row, and the same backup file name as the day before.
                DB.GetData("delete from Rx_DailyActivityLog; update rx_cloudbackupsetting set AmazonBackupDate=dateadd(day, -1, getdate())");
                DB.GetData("insert into rx_drug (NDC_ProductID, Drug_Name) values ('11111-2222-33', 'ADDED THE NEXT DAY')");
                // More than 20 backups: those older than 20 days go.
                Directory.CreateDirectory(folder);
                foreach (string old in Directory.GetFiles(folder)) File.Delete(old);
                for (int i = 0; i < 21; i++)
                {
                    string old = Path.Combine(folder, "old" + i + ".bak");
                    File.WriteAllText(old, "");
                    // old0.bak is 5 days old. The other 20 files are 30 days old, past the 20-day
                    // limit, so the second call removes them.
                    File.SetLastWriteTime(old, DateTime.Now.AddDays(i == 0 ? -5 : -30));
                }

                Forms.Call(form, "AutoBackupToCloud");
            }

            // The bucket must hold exactly one zip. The second upload replaced the first one
            // rather than adding a file.
            using (ZipArchive zip = ZipFile.OpenRead(Directory.GetFiles(bucket).Single()))
            using (MemoryStream copy = new MemoryStream())
            {
                zip.Entries.Single().Open().CopyTo(copy);
                string text = Encoding.ASCII.GetString(copy.ToArray());
                // The single entry is the database itself. The row added between the calls shows
                // it is a fresh copy and not the first day's.
                Assert.StartsWith("SQLite format 3", text);
                Assert.Contains("ADDED THE NEXT DAY", text);
            }
            // Only old0.bak stays, so the day's Pharmacy.bak is not left in the folder either.
            Assert.Equal(new[] { "old0.bak" }, Directory.GetFiles(folder).Select(Path.GetFileName).ToArray());
            // After a successful upload, AmazonBackupDate moves to today, and that stops another
            // backup the same day.
            Assert.Equal(DateTime.Today, ((DateTime)Forms.Value("select AmazonBackupDate from rx_cloudbackupsetting")).Date);
            Assert.Equal(new object[] { "Local DB Backup Taken Successfully.", "AWS Cloud Backup File : Pharmacy.bak uploaded to Bucket : PHARMACY-BACKUPS successfully." },
                DB.GetData("select Description from Rx_DailyActivityLog order by RecordID").Rows.Cast<DataRow>().Select(r => r[0]).ToArray());
        }

        [Fact]
        public void EmptyAndDuplicateBarcodesAreRebuiltFromTheRxNumber()
        {
            using (frmBelmeRixService form = Forms.Start())
            {
                DB.GetData("delete from rx_process");
                // An empty barcode and two equal barcodes must be rebuilt. The unique barcode KEEP
                // must stay as it is.
                DB.GetData("insert into rx_process (RxPrintID, barcode) values ('10-01', ''), ('2002', 'SAME'), ('2003', 'SAME'), ('3003', 'KEEP')");

                Forms.Call(form, "UpdateBarcode");
            }

            // The dash is dropped from 10-01, which gives 000000RX1001. Both SAME rows get
            // barcodes built from their own RxPrintID.
            Assert.Equal(new object[] { "000000RX1001", "000000RX2002", "000000RX2003", "KEEP" }, DB.GetData("select barcode from rx_process order by RecordID").Rows.Cast<DataRow>().Select(r => r[0]).ToArray());
        }

        /// <summary>
        /// The batch close has no method of its own: the program itself runs under faketime at
        /// 23:44 with a one-minute tick, and the test waits for the tick.
        /// </summary>
        [Fact]
        public void TheOpenBatchOfTheDayIsClosedLateInTheEvening()
        {
            using (Forms.Start())
            {
                DB.GetData("delete from POS_CashLedger");
                // Two open rows with Description 3 and one with Description 1. The assertion at
                // the end expects only the second row to be closed.
                DB.GetData("insert into POS_CashLedger (Description, IsDailyBatchClosed) values (3, 0), (3, 0), (1, 0)");
                // A one-minute interval makes the first tick come soon after the program starts at
                // 23:44.
                DB.GetData("update RX_EmailSetting set AutoUpdateTimerInMin='1'");
            }

            // faketime starts the program's clock at 23:44 today, so the tick falls inside the
            // late-evening close window without waiting for the real time.
            ProcessStartInfo start = new ProcessStartInfo("faketime", "-f \"@" + DateTime.Now.ToString("yyyy-MM-dd") + " 23:44:00\" mono \"" + typeof(frmBelmeRixService).Assembly.Location + "\"") { UseShellExecute = false };
            using (Process program = Process.Start(start))
            {
                try
                {
                    Stopwatch clock = Stopwatch.StartNew();
                    // Polls once a second for at most 120 seconds until any row is closed. The
                    // assertion after the loop decides the outcome, so a timeout fails there.
                    while (Convert.ToInt32(Forms.Value("select count(*) from POS_CashLedger where IsDailyBatchClosed=1")) == 0 && clock.Elapsed < TimeSpan.FromSeconds(120))
                        System.Threading.Thread.Sleep(1000);
                }
                finally
                {
                    // The program keeps running after its job, so it is killed even when polling
                    // throws. The default interval of 20 is then put back.
                    program.Kill();
                    DB.GetData("update RX_EmailSetting set AutoUpdateTimerInMin='20'");
                }
            }

            // A closed row must have both the flag and a close date set, so a flag without a date
            // would show as 1 open.
            Assert.Equal(new object[] { "0 open", "1 closed", "0 open" }, DB.GetData("select convert(varchar, IsDailyBatchClosed) + ' ' + case when DailyBatchClosedDate is null then 'open' else 'closed' end from POS_CashLedger order by RecordID").Rows.Cast<DataRow>().Select(r => r[0]).ToArray());
        }
    }
}
