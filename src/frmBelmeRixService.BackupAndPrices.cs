/*
 * Pulls drug prices from a remote web service into local drug tables, and takes a local database
 * backup that it uploads to an S3 bucket at most once per calendar day after a successful upload.
 * AutoBackupToCloud drives the backup path: Database_Backup copies the file from the stored
 * procedure, ConvertFileToZip compresses it unless it already ends in .rar or .zip, ListingBuckets
 * finds the bucket or creates it through CreateABucket, and WriteFileToAWS uploads the file.
 * ODBPriceUpdate fetches prices for the pharmacy's NCPDP and writes a history row through
 * ODBDrugAWPPriceHistory before it overwrites each AWP. SaveMedispanPriceDataToDrugDB copies full
 * or incremental price rows into a local staging table and then calls UpdateMedispanAutomatic. The
 * price methods share the HLSWebServiceUsername, HLSWebServicePassword and HLSServiceRef fields,
 * which are filled lazily from mModuleConfig.
 */
using System;
using GarvaRen.Class;
using System.ComponentModel;
using System.Data;
using System.Windows.Forms;
using System.IO;
using System.Web;
using System.Management;
using System.ServiceModel;
using GarvaRen.ServiceReference1;
using System.Threading;
using System.Security.Cryptography;
using System.Configuration;

using System.Diagnostics;
using System.Xml.Serialization;

using Amazon.S3;
using System.IO.Ports;
using System.Runtime.InteropServices;


namespace GarvaRen
{
    public partial class frmBelmeRixService : Form, IHLSServiceCallback
    {
        /// <summary>
        /// Writes one price-history row for each drug whose dash-free NDC_ProductID equals the
        /// given NDC and whose UpdateAWPOnline flag is 1. It reads the drug's current Drug_AWP as
        /// the old price, so it must run before that price is overwritten. An empty NDC returns at
        /// once. A null NDC throws inside the try block and is logged.
        /// </summary>
        public void DrugAWPPriceHistory(String NDC, String AWP)
        {
            try
            {
                if (NDC.Trim() == "")
                    return;

                // Dashes are stripped on both sides, so an argument of "00002-1433-80" and a
                // stored "00002143380" both compare as "00002143380". Single quotes in the
                // argument are doubled so they stay inside the SQL literal.
                DataTable dtDrug = DB.GetData("select Drug_AWP,isnull(AWPUpdatedDate,'') AWPUpdatedDate,replace(NDC_ProductID,'-','') NDC,RecordID from rx_drug where replace(NDC_ProductID,'-','') = replace('" + NDC.Replace("'", "''") + "','-','') and isnull(UpdateAWPOnline,'0') = 1");

                foreach (DataRow drHist in dtDrug.Rows)
                {
                    try
                    {
                        // AWP and OldAWP both receive the stored Drug_AWP, and AWPUpdatedDate and
                        // OldAWPDate both receive the stored date. NewAWP is the argument, with
                        // null turned into an empty string. NewAWPDate is server time. A failed
                        // insert is swallowed, so one bad row does not stop the rest.
                        DB.GetData("insert into Rx_DrugPriceChangedHistory (PriceType,DrugID,NDC,AWP,AWPUpdatedDate,PriceChangedBy,CreatedBy,CreatedDate,OldAWP,OldAWPDate,NewAWP,NewAWPDate)  values" +
                                                                    "('AWP','" + drHist["RecordID"].ToString().Trim() + "','" + drHist["NDC"].ToString().Trim() + "','" + drHist["Drug_AWP"].ToString().Trim() + "','" + drHist["AWPUpdatedDate"].ToString().Trim() + "','PRICE UPDATE FROM WH','000',getdate(),'" + drHist["Drug_AWP"].ToString().Trim() + "','" + drHist["AWPUpdatedDate"].ToString().Trim() + "','" + (AWP ?? "").Replace("'", "''") + "',GETDATE())");
                    }
                    catch (Exception ex)
                    { }

                }
            }
            catch (Exception ex)
            {
                // The error is logged under the "BelmeRixWCFService" source name, not under this
                // form's name.
                Errorlog.WriteError("BelmeRixWCFService", "DrugAWPPriceHistory", ex.Message, ex);
            }
        }

        /// <summary>
        /// Only the first row of rx_cloudbackupsetting is used. Its AmazonBackupDate gates the run,
        /// so an upload that fails leaves the date untouched and a later call on the same day tries
        /// again.
        /// </summary>
        public void AutoBackupToCloud()
        {
            bool IsAllowtoBackup = false;
            try
            {
                DataTable dt = DB.GetData("select top 1 IsWinRar,Recordid,CloudAccessKey,CloudSecretKey,CloudBucket,BackupFileName,CloudBackupStart,CloudBackupEnd,IsUploadBackup,isnull(RxImageBackupToCloud,0) as 'RxImageBackupToCloud',isnull(ScanRxDailyBackupPath,'') as 'ScanRxDailyBackupPath',isnull(EsignDailyBackupPath,'') as 'EsignDailyBackupPath',isnull(DBBackupPath,'') as 'DBBackupPath',AmazonBackupDate from rx_cloudbackupsetting");
                if (dt.Rows.Count > 0)
                {
                    if (dt.Rows[0]["AmazonBackupDate"] == null)
                        IsAllowtoBackup = true;

                    // A SQL NULL arrives as DBNull, whose ToString is empty, so a NULL date also
                    // allows a backup. If the stored date is yesterday, it is earlier than today
                    // and the backup runs; if it is today, nothing happens. A value that cannot be
                    // parsed throws FormatException, which the outer catch logs, and no backup is
                    // taken.
                    if (dt.Rows[0]["AmazonBackupDate"].ToString().Trim() == "")
                        IsAllowtoBackup = true;
                    else if (Convert.ToDateTime(dt.Rows[0]["AmazonBackupDate"].ToString().Trim()).Date < DateTime.Now.Date)
                        IsAllowtoBackup = true;

                    if(IsAllowtoBackup)
                    {
                        // A row must exist in RX_PhrmRxProsessing. Its DataBaseBackupPath is where
                        // Database_Backup copies the file and where this method looks when the
                        // cloud setting's path has no such file.
                        DataTable dtDBPath = DB.GetData("select top 1 DataBaseBackupPath from RX_PhrmRxProsessing");
                        if (dtDBPath.Rows.Count > 0)
                        {
                            // Database_Backup logs its own failures and returns without telling
                            // this method. If it fails, the upload below may send an older file
                            // with the same name, as long as that file is still on disk.
                            Database_Backup();
                            MemoryManagement.FlushMemory();

                            string S3_ACCESS_KEY = "YOUR_AWS_ACCESS_KEY";
                            string S3_SECRET_KEY = "YOUR_AWS_SECRET_KEY";

                            // This combined string is both the name that ListingBuckets compares
                            // against the account's buckets and the bucket name that
                            // WriteFileToAWS targets. The CloudBucket part is upper-cased before
                            // it is joined.
                            string BUCKET_NAME = "BelmeRix_Pharmacies_DB_Backup" + "/" + dt.Rows[0]["CloudBucket"].ToString().ToUpper().Trim();

                            // An empty BackupFileName skips the whole upload and leaves
                            // AmazonBackupDate unchanged.
                            string strbackupfilename = dt.Rows[0]["BackupFileName"].ToString().Trim();
                            string FilePath = "";
                            if (strbackupfilename != "")
                            {
                                // The path from the cloud settings wins when the file exists
                                // there. Otherwise the file is looked for in the local backup
                                // directory. Neither directory is checked for emptiness; an empty
                                // one yields a path such as "\name".
                                FilePath = dt.Rows[0]["DBBackupPath"].ToString().Trim() + "\\" + strbackupfilename;
                                if (!File.Exists(FilePath))
                                {
                                    FilePath = dtDBPath.Rows[0]["DataBaseBackupPath"].ToString().Trim() + "\\" + strbackupfilename;
                                }
                                
                                if (FilePath != "")
                                {
                                     if (File.Exists(FilePath))
                                     {
                                         bool IsDBZippedCheck = true;
  
                                         if (FilePath.Length > 4)
                                         {
                                             // Only the last four characters are checked, ignoring
                                             // case. "D:\Bk\db_1.ZIP" ends in ".zip", so it is
                                             // uploaded as is. "D:\Bk\db.bak" ends in ".bak", so
                                             // it is compressed first.
                                             if (FilePath.ToLower().Substring(FilePath.Length - 4).Contains(".rar") || FilePath.ToLower().Substring(FilePath.Length - 4).Contains(".zip"))
                                             {
                                                 IsDBZippedCheck = false;
                                             }
                                         }
                                         string zipPath = "";
                                         if (IsDBZippedCheck)
                                         {
                                             // An IsWinRar value of "1" selects the external
                                             // archiver; any other value uses ZipStorer in
                                             // process. If compression throws, ConvertFileToZip
                                             // returns the original path, so the uncompressed file
                                             // is uploaded.
                                             zipPath = ConvertFileToZip(FilePath.Trim(), dt.Rows[0]["IsWinRar"].ToString().Trim());
                                         }
                                         else
                                         {
                                             zipPath = FilePath;
                                         }
                                         
                                         // If the external archiver failed to start, its error was
                                         // logged but the .zip path was still returned. That file
                                         // may not exist, and the upload is then skipped with
                                         // nothing more logged.
                                         if (File.Exists(zipPath))
                                         {
                                             // The client is disposed when the using block ends,
                                             // including after a failed bucket lookup or upload.
                                             using (AmazonS3 client = Amazon.AWSClientFactory.CreateAmazonS3Client(S3_ACCESS_KEY, S3_SECRET_KEY))
                                             {
                                                 //Create A Bucket
                                                 if (ListingBuckets(client, BUCKET_NAME))
                                                 {
                                                     MemoryManagement.FlushMemory();
 
                                                     // AmazonBackupDate is stamped only after a
                                                     // successful put, which is what limits uploads to
                                                     // one per day. The activity log text drops single
                                                     // quotes from the file and bucket names so they
                                                     // cannot break the SQL literal.
                                                     if (WriteFileToAWS(client, zipPath, BUCKET_NAME))
                                                     {
                                                         DB.GetData("update rx_cloudbackupsetting set AmazonBackupDate=getdate()");
                                                         DB.GetData("insert into Rx_DailyActivityLog(LogType,Description) values('GarvaRen','AWS Cloud Backup File : " + strbackupfilename.Replace("'", "") + " uploaded to Bucket : " + dt.Rows[0]["CloudBucket"].ToString().ToUpper().Replace("'", "").Trim() + " successfully.')");
                                                     }
                                                 }
                                                 MemoryManagement.FlushMemory();
                                             }
                                         }
                                     }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception here, including one that propagates from Database_Backup's first
                // query or from a non-S3 error during the upload, ends the run without stamping
                // the date.
                Errorlog.WriteError("GarvaRen", "AutoBackupToCloud", ex.Message, ex);
            }
        }

        /// <summary>
        /// Resolves the local backup directory and creates it if needed. It then runs
        /// RXP_BackupDatabase_Mannual, copies the file that the procedure reports when its Iscopy
        /// column is "1", and prunes old files. The first query sits outside any try block, so a
        /// database error there reaches the caller.
        /// </summary>
        public void Database_Backup()
        {
            string DataBaseBackupPath = "";
            DataTable dtService = DB.GetData("Select top 1 * from  RX_PhrmRxProsessing");
            if (dtService.Rows.Count > 0)
            {
                // A NULL column becomes an empty string, so the check below treats missing
                // configuration the same as a blank path.
                DataBaseBackupPath = dtService.Rows[0]["DataBaseBackupPath"] == DBNull.Value ? "" : dtService.Rows[0]["DataBaseBackupPath"].ToString();
            }
            if (DataBaseBackupPath.Trim() == "")
            {
                Errorlog.TextLog("Database backup Path Does Not Exist.\r\n\r\n Please update Backup Path in BelmeRix Misc Setting");
                return;
            }
            else
            {
                try
                {
                    if (!Directory.Exists(DataBaseBackupPath))
                    {
                        // CreateDirectory also creates any missing parent folders. If it throws,
                        // for example on an invalid path or denied access, the same text is logged
                        // and no backup is taken.
                        Directory.CreateDirectory(DataBaseBackupPath);
                    }
                }
                catch (Exception EX)
                {
                    Errorlog.TextLog("Database backup Path Does Not Exist.\r\n\r\n Please update Backup Path in BelmeRix Misc Setting");
                    return;
                }
            }
            string DataSourcePath = "";
            string BackupFileName = "";

            try
            {
                DataTable DS = null;
                DS = DB.GetDataBySPName("RXP_BackupDatabase_Mannual");
                if (DS.Rows.Count > 0)
                {
                    // Iscopy is compared as text. The first two columns of the procedure's first
                    // row are read by position as the source directory and the file name.
                    if (DS.Rows[0]["Iscopy"].ToString() == "1")
                    {
                        DataSourcePath = DS.Rows[0][0].ToString();
                        BackupFileName = DS.Rows[0][1].ToString();
                        if (File.Exists(DataSourcePath + "\\" + BackupFileName))
                        {
                            // Overwrite is on, so each run replaces the file with the same name in
                            // the backup directory.
                            File.Copy(DataSourcePath + "\\" + BackupFileName, DataBaseBackupPath + "\\" + BackupFileName, true);
                        }
                    }
                    #region delete 20 days old backups

                    try
                    {
                        if (Directory.Exists(DataBaseBackupPath))
                        {
                            DirectoryInfo di = new DirectoryInfo(DataBaseBackupPath);
                            FileInfo[] RarWinFiles = di.GetFiles();
                            // Pruning happens only when the directory's top level holds more than
                            // 20 files of any kind; it then deletes files last written more than
                            // 20 days ago. With 25 files, 6 of them old, those 6 are deleted and
                            // 19 remain. With 15 files, nothing is deleted however old they are. A
                            // file that cannot be deleted is skipped.
                            if (RarWinFiles.Length > 20)
                            {
                                foreach (FileInfo f in RarWinFiles)
                                {
                                    if (f.LastWriteTime < DateTime.Now - new TimeSpan(20, 0, 0, 0))
                                    {
                                        try
                                        {
                                            f.Delete();
                                        }
                                        catch
                                        { }
                                    }
                                }
                            }
                        }
                    }
                    catch
                    { }
                    #endregion

                    // The success entry is written whenever the procedure returned a row, even if
                    // Iscopy was not "1" or the source file was missing.
                    DB.GetData("insert into Rx_DailyActivityLog(LogType,Description) values('GarvaRen','Local DB Backup Taken Successfully.')");
                }
            }
            catch (Exception ee)
            {
                Errorlog.WriteError("GarvaRen", "Database_Backup", ee.Message, ee);
            }
        }

        /// <summary>
        /// Builds the archive path by swapping the extension for .zip: "D:\Bk\Pharm.bak" becomes
        /// "D:\Bk\Pharm.zip", and "D:\Bk\Pharm" becomes "D:\Bk\Pharm.zip". It returns that path
        /// even when the external archiver could not start, and returns the input path when
        /// anything else throws.
        /// </summary>
        private string ConvertFileToZip(string sFileToZip, string IsWinRar)
        {
            try
            {
                MemoryManagement.FlushMemory();

                String sFilename = Path.GetFileName(sFileToZip);
                String ext = Path.GetExtension(sFileToZip);
                String strZipFile = "";
                if (ext.Trim() != "")
                    strZipFile = sFileToZip.Replace(ext, "") + ".zip";
                else
                    strZipFile = sFileToZip + ".zip";

                // The archiver runs with a hidden window and the "a" (add) command, and the
                // process must be resolvable by name alone. WaitForExit blocks until the archive
                // is finished; without it the upload could start on a partly written file. An exit
                // code is not checked.
                if (IsWinRar.Trim() == "1")
                {
                    System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo("WinRAR.exe");
                    psi.WindowStyle = ProcessWindowStyle.Hidden;
                    psi.Arguments = "a \"" + strZipFile + "\" \"" + sFileToZip + "\"";
                    try
                    {
                        using (Process x = Process.Start(psi))
                        {
                            x.WaitForExit();
                        }
                    }
                    catch (Exception ex)
                    {
                        Errorlog.WriteError("GarvaRen", "ConvertFileToZip", ex.Message, ex);
                    }
                }
                else
                {
                    // The archive gets a single Deflate entry stored under the bare file name,
                    // with UTF-8 entry names. Close finishes the archive; skipping it would leave
                    // a file that cannot be opened as a zip.
                    ZipStorer zip = ZipStorer.Create(strZipFile, "");

                    zip.EncodeUTF8 = true;

                    zip.AddFile(ZipStorer.Compression.Deflate, Path.GetFullPath(sFileToZip), Path.GetFileName(sFileToZip), "BelmeRix Backup");
                    zip.Close();
                }

                return strZipFile;
            }
            catch (Exception EX)
            {
                MemoryManagement.FlushMemory();
                // Returning the input path lets the caller upload the uncompressed backup instead
                // of failing.
                return sFileToZip;
            }
        }

        /// <summary>
        /// Returns true when the named bucket is among the account's buckets or has just been
        /// created. The names are compared after trimming and lower-casing, so "Abc/X" matches
        /// "abc/x". Only AmazonS3Exception is turned into false; any other exception reaches
        /// AutoBackupToCloud's catch.
        /// </summary>
        private bool ListingBuckets(AmazonS3 client, string BucketName)
        {
            try
            {
                bool IsBucketfound = false;
                using (Amazon.S3.Model.ListBucketsResponse responseBuckets = client.ListBuckets())
                {
                    foreach (Amazon.S3.Model.S3Bucket bucket in responseBuckets.Buckets)
                    {
                        try
                        {
                            if (bucket.BucketName.ToLower().Trim() == BucketName.ToLower().Trim())
                            {
                                IsBucketfound = true;
                                break;
                            }
                        }
                        catch { }
                    }
                }

                if (!IsBucketfound)
                {
                    // Creation is tried only when no listed bucket matched. Its result becomes the
                    // return value, so a failed creation skips the upload.
                    IsBucketfound = CreateABucket(client, BucketName);
                }

                return IsBucketfound;
            }
            catch (AmazonS3Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Sends a PutBucket request carrying only the bucket name, with every other setting left
        /// at its default. It returns true on success and false on AmazonS3Exception.
        /// </summary>
        private bool CreateABucket(AmazonS3 client, string BucketName)
        {
            try
            {
                Amazon.S3.Model.PutBucketRequest putbucketRequest = new Amazon.S3.Model.PutBucketRequest();

                putbucketRequest.BucketName = BucketName;

                client.PutBucket(putbucketRequest);

                return true;
            }
            catch (AmazonS3Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Uploads the file at the given path to the bucket. It returns true once PutObject
        /// returns, and false on AmazonS3Exception. Other errors, such as a file that cannot be
        /// read, propagate to the caller.
        /// </summary>
        private bool WriteFileToAWS(AmazonS3 client, string BackupFilePath, string BucketName)
        {
            try
            {
                Amazon.S3.Model.PutObjectRequest request = new Amazon.S3.Model.PutObjectRequest();
                request.WithFilePath(BackupFilePath).WithBucketName(BucketName);
                // A timeout of -1 removes the request time limit, so a large backup is not cut off
                // partway through the upload.
                request.Timeout = -1;

                Amazon.S3.Model.S3Response response = client.PutObject(request);
                // Only success matters, so the response is disposed at once.
                response.Dispose();

                return true;
            }
            catch (AmazonS3Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the pharmacy's NCPDP, asks the remote service for that pharmacy's price updates,
        /// and applies each valid AWP to the matching rx_drug rows whose UpdateAWPOnline flag is 1.
        /// It then reports the count of applied price rows back to the service and to the local
        /// activity log. A blank NCPDP ends the method before any remote call.
        /// </summary>
        private void ODBPriceUpdate()
        {
            try
            {
                String strNCPDP = "";
                // Only the first rx_pharmacy row supplies the NCPDP.
                DataTable dt = DB.GetData("select NCPDP from rx_pharmacy");
                if (dt.Rows.Count > 0)
                {
                    strNCPDP = dt.Rows[0]["NCPDP"].ToString().Trim();
                }

                if (strNCPDP.Trim() == "")
                    return;

                dt = DB.GetData("select * from mModuleConfig where ModuleName = 'HLSWebService'");
                if (dt.Rows.Count > 0)
                {
                    // The username is stored in the servicestimeinterval column and the password
                    // in otherInfo. These fields are shared with SaveMedispanPriceDataToDrugDB,
                    // which reuses them when they are not empty.
                    HLSWebServiceUsername = dt.Rows[0]["servicestimeinterval"].ToString();
                    HLSWebServicePassword = dt.Rows[0]["otherInfo"].ToString();
                }

                if (HLSServiceRef == null) HLSServiceRef = new HLSWebRef.HLSWebService();

                // The query text, a procedure call with the NCPDP quoted, is encoded by
                // ClsGeneral.EncodePassword before it is sent to GetDrugData along with the
                // credentials.
                DataTable dtPrice = HLSServiceRef.GetDrugData(ClsGeneral.EncodePassword("GetODBPriceUpdate '" + strNCPDP.Replace("'", "''") + "'"), HLSWebServiceUsername, HLSWebServicePassword);
                if (dtPrice != null)
                {
                    if (dtPrice.Rows.Count > 0)
                    {
                        int intTotalUpdated = 0;
                        String NDC = "";
                        String AWP = "";
                        DataTable RecordIDTable = new DataTable();
                        foreach (DataRow drPrice in dtPrice.Rows)
                        {
                            try
                            {
                                // Dashes and quotes are removed from the NDC, so "00002-1433-80"
                                // becomes "00002143380" and can be compared with dash-free stored
                                // codes. Removing the quotes also keeps both values safe to splice
                                // into SQL literals later.
                                NDC = drPrice["NDC"].ToString().Replace("-", "").Replace("'", "").Trim();
                                AWP = drPrice["AWP"].ToString().Replace("'", "").Trim();

                                if (NDC.Trim() == "")
                                {
                                    continue;
                                }

                                if (AWP.Trim() == "")
                                {
                                    continue;
                                }

                                if (!ClsGeneral.IsNumeric(AWP))
                                {
                                    continue;
                                }

                                if (Convert.ToDouble(AWP) <= 0)
                                {
                                    continue;
                                }

                                // A drug matches by either UPC or NDC_ProductID. The history call
                                // below matches on NDC_ProductID only, so a drug found only
                                // through its UPC is repriced without a history row.
                                RecordIDTable = DB.GetData("select RecordID from rx_drug where " +
                                                    "(replace(UPC,'-','')= '" + NDC + "' or replace(NDC_ProductID,'-','')='" + NDC + "') " +
                                                    "and isnull(UpdateAWPOnline,'0') = 1");
                                if (RecordIDTable.Rows.Count > 0)
                                {
                                    // This must run before the update so the history row captures
                                    // the old Drug_AWP.
                                    ODBDrugAWPPriceHistory(NDC, AWP);

                                    // Fed_Mec_Price, Direct_Price and Drug_AWP all receive the
                                    // same AWP string, and AWPUpdatedDate is set to server time.
                                    DB.GetData("update rx_drug set AWPUpdatedDate=getdate(), " +
                                                        "Fed_Mec_Price = '" + AWP + "', Direct_Price = '" + AWP + "', Drug_AWP='" + AWP + "' " +
                                                        "where (replace(UPC,'-','')= '" + NDC + "' or replace(NDC_ProductID,'-','')='" + NDC + "') and isnull(UpdateAWPOnline,'0') = 1");

                                    DB.GetData("insert into ODB_PriceUpdate(NDC,AWP,CreatedDate,CreatedBy) values('" + NDC + "','" + AWP + "',getdate(),'ODB Price Update Service')");

                                    // The count is of price rows applied, not of drugs changed.
                                    // One price row that updates several drugs counts once.
                                    intTotalUpdated++;
                                }
                            }
                            catch
                            { }
                        }
                        // The count is reported back through the same encoded GetDrugData channel,
                        // keyed by NCPDP. This happens only when the service returned at least one
                        // row.
                        HLSServiceRef.GetDrugData(ClsGeneral.EncodePassword("update ODB_PriceUpdate_Pharmacy set LastUpdateDate=GETDATE(),LastUpdatedNoOfDrug='" + intTotalUpdated.ToString() + "' where NCPDP='" + strNCPDP.Replace("'", "''") + "' "), HLSWebServiceUsername, HLSWebServicePassword);
                        DB.GetData("insert into Rx_DailyActivityLog(LogType,Description) values('GarvaRen','Total - " + intTotalUpdated.ToString() + " Items Updated From ODB Price Updates')");
                    }
                }
            }
            catch (Exception ex)
            {
                Errorlog.WriteError("frmBelmeRixService", "ODBPriceUpdate", ex.Message, ex);
            }
        }

        /// <summary>
        /// Works like DrugAWPPriceHistory but records "PRICE UPDATE FROM ODB" as the source of the
        /// change. Its errors are logged under the DrugAWPPriceHistory method name. It must also
        /// run before the AWP is overwritten.
        /// </summary>
        public void ODBDrugAWPPriceHistory(String NDC, String AWP)
        {
            try
            {
                if (NDC.Trim() == "")
                    return;

                DataTable dtDrug = DB.GetData("select Drug_AWP,isnull(AWPUpdatedDate,'') AWPUpdatedDate,replace(NDC_ProductID,'-','') NDC,RecordID from rx_drug where replace(NDC_ProductID,'-','') = replace('" + NDC.Replace("'", "''") + "','-','') and isnull(UpdateAWPOnline,'0') = 1");

                foreach (DataRow drHist in dtDrug.Rows)
                {
                    try
                    {
                        DB.GetData("insert into Rx_DrugPriceChangedHistory (PriceType,DrugID,NDC,AWP,AWPUpdatedDate,PriceChangedBy,CreatedBy,CreatedDate,OldAWP,OldAWPDate,NewAWP,NewAWPDate)  values" +
                                                                    "('AWP','" + drHist["RecordID"].ToString().Trim() + "','" + drHist["NDC"].ToString().Trim() + "','" + drHist["Drug_AWP"].ToString().Trim() + "','" + drHist["AWPUpdatedDate"].ToString().Trim() + "','PRICE UPDATE FROM ODB','000',getdate(),'" + drHist["Drug_AWP"].ToString().Trim() + "','" + drHist["AWPUpdatedDate"].ToString().Trim() + "','" + (AWP ?? "").Replace("'", "''") + "',GETDATE())");
                    }
                    catch (Exception ex)
                    { }
                }
            }
            catch (Exception ex)
            {
                Errorlog.WriteError("BelmeRixWCFService", "DrugAWPPriceHistory", ex.Message, ex);
            }
        }

        /// <summary>
        /// IsFull selects either the full or the incremental staging table. Full mode queries the
        /// service once for each code stocked locally; incremental mode fetches all recent rows at
        /// once and keeps those stocked locally. The finally block always clears IsRunningMedispan
        /// and stamps MedispanUpdateDate, even after an early return or an error.
        /// </summary>
        public void SaveMedispanPriceDataToDrugDB(bool IsFull)
        {
            try
            {
                #region get master credentials
                // Credentials are reloaded only when either field is the empty string; otherwise
                // values set earlier, for example by ODBPriceUpdate, are reused.
                if (HLSWebServiceUsername == "" || HLSWebServicePassword == "")
                {
                    DataTable dtHLSCredetinals = DB.GetData("select * from mModuleConfig where ModuleName = 'HLSWebService'");
                    if (dtHLSCredetinals.Rows.Count > 0)
                    {
                        HLSWebServiceUsername = dtHLSCredetinals.Rows[0]["servicestimeinterval"].ToString();
                        HLSWebServicePassword = dtHLSCredetinals.Rows[0]["otherInfo"].ToString();
                    }
                }
                #endregion

                string UpdateDBConnectionString = "";
                DataTable dt_BugRaise = DB.GetData("select * from mModuleConfig where ModuleName = 'BugRaise'");
                if (dt_BugRaise.Rows.Count > 0)
                {
                    // The decoded BugRaise otherInfo is a connection string used only for the
                    // MedispanPriceUpdate insert, which is sent to that database instead of the
                    // default one.
                    UpdateDBConnectionString = ClsGeneral.DecodePassword(dt_BugRaise.Rows[0]["otherInfo"].ToString());
                }

                string UpdatedByPharmacy = "";
                DataTable dt1 = DB.GetData("select Name from rx_pharmacy");
                if (dt1.Rows.Count > 0)
                {
                    // The pharmacy name has single quotes removed and is upper-cased, so it can go
                    // straight into a SQL literal.
                    UpdatedByPharmacy = dt1.Rows[0]["Name"].ToString().Replace("'", "").ToUpper().Trim();
                }

                String tableName = "";

                if (IsFull)
                    tableName = "Medispan_FullPrice";
                else
                    tableName = "Medispan_IncrementalPrice";

                if (IsFull)
                {
                    // Removes rows already marked Updated that were created before one month ago.
                    // Style 101 drops the time of day, so the comparison is by day: a run on the
                    // 15th keeps rows from the 15th of the previous month onward.
                    DB.GetData("delete from " + tableName + " where ISNULL(Updated,0)=1 and convert(Datetime,convert(varchar(20),CreatedDate,101))<dateadd(mm,-1,CONVERT(datetime,'" + DateTime.Now.ToString("MM/dd/yyyy") + "'))");
                    // Gathers every active drug NDC (dashes stripped) and every active
                    // point-of-sale item NDC and UPC, leaving out the eleven-zero code. Distinct
                    // removes duplicates, such as an item whose NDC and UPC are equal.
                    System.Data.DataTable idSet = DB.GetData("select distinct ndc from(select replace(NDC_ProductID,'-','') NDC from rx_drug where isnull(Active_Drug,0)=1 and NDC_ProductID!='00000000000' union all select ndc NDC from pos_oneclickitem where isnull(Is_Active,0)=1 and ndc!='00000000000' union all select upc NDC from pos_oneclickitem where isnull(Is_Active,0)=1 and upc!='00000000000')abc");
                    if (idSet == null) return;
                    if (idSet.Rows.Count > 0)
                    {
                        int intTotalUpdated = 0;
                        String ndc = "";
                        foreach (DataRow drNdc in idSet.Rows)
                        {
                            try
                            {
                                ndc = drNdc["NDC"].ToString().Replace("-", "").Replace("'", "").Trim();

                                // Codes that ClsGeneral.IsNumeric rejects are skipped without a
                                // remote call.
                                if (!ClsGeneral.IsNumeric(ndc))
                                {
                                    continue;
                                }

                                if (HLSServiceRef == null) HLSServiceRef = new GarvaRen.HLSWebRef.HLSWebService();
                                // Each code needs its own remote query for active ('A') rows
                                // changed in the last 7 days, counted by day. A null result
                                // returns from the whole method, which skips the summary below;
                                // the finally block still runs.
                                DataTable dtPrice = HLSServiceRef.GetDrugData(ClsGeneral.EncodePassword("select * from " + tableName + " where NDC='" + ndc + "' and CONVERT(datetime,convert(varchar(20),last_change_date,101))>=CONVERT(datetime,convert(varchar(20),DATEADD(dd,-7, getdate()),101)) and status ='A'"), HLSWebServiceUsername, HLSWebServicePassword);
                                if (dtPrice == null) return;
                                if (dtPrice.Rows.Count > 0)
                                {
                                    foreach (DataRow drPrice in dtPrice.Rows)
                                    {
                                        try
                                        {
                                            // Every value has single quotes stripped rather than
                                            // doubled, so text such as "O'Neil" is stored as
                                            // "ONeil". last_change_date is converted on the
                                            // server, and CreatedDate is server time.
                                            DB.GetData("insert into " + tableName + "(NDC,Class,Indicator,Status,Drug,Mfg,DosageForm,Strength,Strenghth_UOM, UOM,GenericStatus,PkgSize,Pkg_Qty,last_change_date,AWP_A,AWP_W,AWP_H,AWP_U,AWP_D,CreatedDate) " +
                                                    "values(" +
                                                    "'" + drPrice["NDC"].ToString().Replace("'", "").Trim() + "'" + ",'" +
                                                    drPrice["Class"].ToString().Replace("'", "").Trim() + "'" + ",'" +
                                                    drPrice["Indicator"].ToString().Replace("'", "").Trim() + "'" + ",'" +
                                                    drPrice["Status"].ToString().Replace("'", "").Trim() + "'" + ",'" +
                                                    drPrice["Drug"].ToString().Replace("'", "").Trim() + "'" + ",'" +
                                                    drPrice["Mfg"].ToString().Replace("'", "").Trim() + "'" + ",'" +
                                                    drPrice["DosageForm"].ToString().Replace("'", "").Trim() + "'" + ",'" +
                                                    drPrice["Strength"].ToString().Replace("'", "").Trim() + "'" + ",'" +
                                                    drPrice["Strenghth_UOM"].ToString().Replace("'", "").Trim() + "'" + ",'" +
                                                    drPrice["UOM"].ToString().Replace("'", "").Trim() + "'" + ",'" +
                                                    drPrice["GenericStatus"].ToString().Replace("'", "").Trim() + "'" + ",'" +
                                                    drPrice["PkgSize"].ToString().Replace("'", "").Trim() + "'" + ",'" +
                                                    drPrice["Pkg_Qty"].ToString().Replace("'", "").Trim() + "'" + ",CONVERT(datetime,'" +
                                                    drPrice["last_change_date"].ToString().Replace("'", "").Trim() + "'),'" +
                                                    drPrice["AWP_A"].ToString().Replace("'", "").Trim() + "'" + ",'" +
                                                    drPrice["AWP_W"].ToString().Replace("'", "").Trim() + "'" + ",'" +
                                                    drPrice["AWP_H"].ToString().Replace("'", "").Trim() + "'" + ",'" +
                                                    drPrice["AWP_U"].ToString().Replace("'", "").Trim() + "'" + ",'" +
                                                    drPrice["AWP_D"].ToString().Replace("'", "").Trim() + "'" + ",getdate())");
                                            // Only successful inserts are counted. A failed insert
                                            // is swallowed and left out of the total.
                                            intTotalUpdated++;
                                        }
                                        catch (Exception ex)
                                        { }
                                    }
                                }
                            }
                            catch (Exception ex)
                            { }
                        }
                        try
                        {
                            // UpdateMedispanAutomatic must run before tableName is reused below to
                            // hold the summary text.
                            UpdateMedispanAutomatic(tableName);

                            if (HLSServiceRef == null) HLSServiceRef = new GarvaRen.HLSWebRef.HLSWebService();
                            // The "out of" figure counts all recent active rows in the remote
                            // table, not only codes stocked locally. If no row comes back, the
                            // indexing below throws and the catch logs it.
                            DataTable dtTotal = HLSServiceRef.GetDrugData(ClsGeneral.EncodePassword("select count(ndc) from " + tableName + " where CONVERT(datetime,convert(varchar(20),last_change_date,101))>=CONVERT(datetime,convert(varchar(20),DATEADD(dd,-7, getdate()),101)) and status ='A'"), HLSWebServiceUsername, HLSWebServicePassword);

                            tableName = "Total " + intTotalUpdated + " Active Items Received In " + tableName + " out of " + dtTotal.Rows[0][0].ToString();

                            DB.GetData("insert into Rx_DailyActivityLog(LogType,Description) values('GarvaRen','" + tableName + "')");
                            // This overload runs the insert against the BugRaise connection
                            // string, not the local database.
                            DB.GetData("insert into MedispanPriceUpdate(ExecutedBy,TotalData,Remark,ExecutedDate) values('" + UpdatedByPharmacy + "','" + intTotalUpdated.ToString() + "','" + tableName + "',GETDATE())", UpdateDBConnectionString);
                        }
                        catch (Exception ex)
                        {
                            Errorlog.WriteError("ProcessFiles", "SaveMedispanPriceDataToDrugDB", ex.Message, ex);
                        }
                    }
                }
                else
                {
                    // Incremental mode keeps marked rows for six months instead of one.
                    DB.GetData("delete from " + tableName + " where ISNULL(Updated,0)=1 and convert(Datetime,convert(varchar(20),CreatedDate,101))<dateadd(mm,-6,CONVERT(datetime,'" + DateTime.Now.ToString("MM/dd/yyyy") + "'))");

                    if (HLSServiceRef == null) HLSServiceRef = new GarvaRen.HLSWebRef.HLSWebService();
                    // One remote query fetches every recent active row. The loop then keeps only
                    // codes that exist locally.
                    DataTable dtPrice = HLSServiceRef.GetDrugData(ClsGeneral.EncodePassword("select * from " + tableName + " where CONVERT(datetime,convert(varchar(20),last_change_date,101))>=CONVERT(datetime,convert(varchar(20),DATEADD(dd,-7, getdate()),101)) and status ='A'"), HLSWebServiceUsername, HLSWebServicePassword);
                    if (dtPrice == null) return;
                    if (dtPrice.Rows.Count > 0)
                    {
                        int intTotalUpdated = 0;
                        System.Data.DataTable rec_id = new DataTable();
                        foreach (DataRow drPrice in dtPrice.Rows)
                        {
                            try
                            {
                                // A code is looked up in rx_drug first and then in the
                                // point-of-sale items by NDC or UPC. A code that matches only a
                                // point-of-sale UPC still passes, while a code found in neither
                                // place is skipped. The null checks cover DB.GetData returning
                                // null.
                                rec_id = DB.GetData("select ndc_productid from rx_drug where ltrim(rtrim(replace(ndc_productid,'-','')))='" + drPrice["NDC"].ToString().Replace("'", "").Replace("-", "").Trim() + "'");
                                if (rec_id == null)
                                {
                                    rec_id = DB.GetData("select Recordid from pos_oneclickitem where NDC='" + drPrice["NDC"].ToString().Replace("'", "").Replace("-", "").Trim() + "' or UPC='" + drPrice["NDC"].ToString().Replace("'", "").Replace("-", "").Trim() + "'");
                                    if (rec_id == null)
                                    {
                                        continue;
                                    }
                                }

                                if (rec_id.Rows.Count <= 0)
                                {
                                    rec_id = DB.GetData("select Recordid from pos_oneclickitem where NDC='" + drPrice["NDC"].ToString().Replace("'", "").Replace("-", "").Trim() + "' or UPC='" + drPrice["NDC"].ToString().Replace("'", "").Replace("-", "").Trim() + "'");
                                    if (rec_id.Rows.Count <= 0)
                                    {
                                        continue;
                                    }
                                }

                                // The values are built and quoted the same way as in full mode.
                                DB.GetData("insert into " + tableName + "(NDC,Class,Indicator,Status,Drug,Mfg,DosageForm,Strength,Strenghth_UOM, UOM,GenericStatus,PkgSize,Pkg_Qty,last_change_date,AWP_A,AWP_W,AWP_H,AWP_U,AWP_D,CreatedDate) " +
                                                    "values(" +
                                                    "'" + drPrice["NDC"].ToString().Replace("'", "").Trim() + "'" + ",'" +
                                                    drPrice["Class"].ToString().Replace("'", "").Trim() + "'" + ",'" +
                                                    drPrice["Indicator"].ToString().Replace("'", "").Trim() + "'" + ",'" +
                                                    drPrice["Status"].ToString().Replace("'", "").Trim() + "'" + ",'" +
                                                    drPrice["Drug"].ToString().Replace("'", "").Trim() + "'" + ",'" +
                                                    drPrice["Mfg"].ToString().Replace("'", "").Trim() + "'" + ",'" +
                                                    drPrice["DosageForm"].ToString().Replace("'", "").Trim() + "'" + ",'" +
                                                    drPrice["Strength"].ToString().Replace("'", "").Trim() + "'" + ",'" +
                                                    drPrice["Strenghth_UOM"].ToString().Replace("'", "").Trim() + "'" + ",'" +
                                                    drPrice["UOM"].ToString().Replace("'", "").Trim() + "'" + ",'" +
                                                    drPrice["GenericStatus"].ToString().Replace("'", "").Trim() + "'" + ",'" +
                                                    drPrice["PkgSize"].ToString().Replace("'", "").Trim() + "'" + ",'" +
                                                    drPrice["Pkg_Qty"].ToString().Replace("'", "").Trim() + "'" + ",CONVERT(datetime,'" +
                                                    drPrice["last_change_date"].ToString().Replace("'", "").Trim() + "'),'" +
                                                    drPrice["AWP_A"].ToString().Replace("'", "").Trim() + "'" + ",'" +
                                                    drPrice["AWP_W"].ToString().Replace("'", "").Trim() + "'" + ",'" +
                                                    drPrice["AWP_H"].ToString().Replace("'", "").Trim() + "'" + ",'" +
                                                    drPrice["AWP_U"].ToString().Replace("'", "").Trim() + "'" + ",'" +
                                                    drPrice["AWP_D"].ToString().Replace("'", "").Trim() + "'" + ",getdate())");

                                intTotalUpdated++;
                            }
                            catch (Exception ex)
                            { }
                        }
                        try
                        {
                            UpdateMedispanAutomatic(tableName);

                            // The "out of" figure here is the number of rows received from the
                            // service, so it also counts rows skipped because no local item
                            // matched.
                            tableName = "Total " + intTotalUpdated + " Active Items Received In " + tableName + " out of " + dtPrice.Rows.Count;

                            DB.GetData("insert into Rx_DailyActivityLog(LogType,Description) values('GarvaRen','" + tableName + "')");
                            DB.GetData("insert into MedispanPriceUpdate(ExecutedBy,TotalData,Remark,ExecutedDate) values('" + UpdatedByPharmacy + "','" + intTotalUpdated.ToString() + "','" + tableName + "',GETDATE())", UpdateDBConnectionString);
                        }
                        catch (Exception ex)
                        {
                            Errorlog.WriteError("ProcessFiles", "SaveMedispanPriceDataToDrugDB", ex.Message, ex);
                        }
                    }
                }
            }
            catch (Exception EX)
            {
                // The message goes both to the console and to the error log.
                Console.WriteLine(EX.Message);
                Errorlog.WriteError("ProcessFiles", "SaveMedispanPriceDataToDrugDB", EX.Message, EX);
            }
            finally
            {
                // These updates sit outside any try block, so a database error here propagates to
                // the caller after the method's own handling.
                DB.GetData("update RX_Pharmacy set IsRunningMedispan=0");
                DB.GetData("update RX_Pharmacy set MedispanUpdateDate=getdate()");
            }
        }
    }
}
