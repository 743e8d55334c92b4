/*
 * Pulls drug reference data and vendor drug prices from remote web services into the local
 * database, with every local read and write going through DB.GetData as SQL text. The reference
 * path sends an encoded SQL query and the stored credentials to the lazily created HLSServiceRef
 * proxy. UpdateLocalDbSecondaryTables then updates or inserts each returned row into the named
 * local table, and LexiUpdateGenericIngediant replaces one drug's ingredient rows. The price path
 * starts in GetVendorDrugPriceData, which gathers unsent vendor price rows per enabled vendor
 * setting. It hands them to SaveAutoDrugPriceData, which stores them as pending rows, and then to
 * UpdateDrugPriceAutomatic, which applies every pending row to local item and drug tables. The two
 * service proxies are fields that are created on first use and reused by later calls.
 */
using System;
using GarvaRen.Class;
using System.Collections.Generic;
using System.Windows.Forms;
using GarvaRen.ServiceReference1;
using System.ServiceModel;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using Amazon.S3.Model;
using Amazon.S3;
using Newtonsoft.Json;
namespace GarvaRen
{
    public partial class frmBelmeRixService : Form, IHLSServiceCallback
    {
        /// <summary>
        /// Returns whatever the remote service gives for the query. The SQL text is passed through
        /// ClsGeneral.EncodePassword before it is sent. If either credential field is blank, both
        /// are reloaded from the first mModuleConfig row for the service: the username comes from
        /// its servicestimeinterval column and the password from otherInfo. If no such row exists,
        /// the blank values are sent as they are.
        /// </summary>
        public DataTable GetSecondaryTables(String Query)// method to read HLS database
        {
            if (HLSWebServiceUsername.Trim() == "" || HLSWebServicePassword.Trim()=="")
            {
                DataTable dt = DB.GetData("select * from mModuleConfig where ModuleName = 'HLSWebService'");
                if(dt.Rows.Count>0)
                {
                    HLSWebServiceUsername = dt.Rows[0]["servicestimeinterval"].ToString();
                    HLSWebServicePassword = dt.Rows[0]["otherInfo"].ToString();
                }
            }
            // The proxy is created once and then shared with the other methods here that call the
            // same service.
            if (HLSServiceRef == null) HLSServiceRef = new HLSWebRef.HLSWebService();
            return HLSServiceRef.GetDrugData(ClsGeneral.EncodePassword(Query), HLSWebServiceUsername, HLSWebServicePassword);
        }

        /// <summary>
        /// Incremental sync of one local table. It fetches only remote rows whose Update_date is
        /// later than the newest local update_date. A row found locally by its key is updated;
        /// otherwise it is inserted. The query passed in must have no where clause of its own,
        /// because one is appended. Unlike GetSecondaryTables, this method does not reload blank
        /// credentials.
        /// </summary>
        private void UpdateLocalDbSecondaryTables(String tableName, String query)
        {
            try
            {
                // On an empty table max() yields NULL, which becomes an empty string. SQL Server
                // converts an empty string to its base datetime, so every remote row is fetched.
                DataTable dtLocalLastModified = DB.GetData("select max(update_date) as 'LastModified' from " + tableName);
                query = query+" where Update_date > convert(datetime,'" + dtLocalLastModified.Rows[0]["LastModified"].ToString().Trim() + "')";
                if (HLSServiceRef == null) HLSServiceRef = new HLSWebRef.HLSWebService();
                DataTable dtchanged = HLSServiceRef.GetDrugData(ClsGeneral.EncodePassword(query), HLSWebServiceUsername, HLSWebServicePassword);
                DataTable dtLocalData;
                String UpdateQuery = "";
                String InsertQuery1 = "";
                String InsertQuery2 = "";
                String where = "";
                // Tracks which allergy class ids have already had their map rows deleted during
                // this call. A class with several changed rows is therefore cleared only once, and
                // all of its new rows survive.
                HashSet<String> replacedClasses = new HashSet<String>();
                
                // A null reply means there is nothing to sync. An empty table simply skips the
                // loop.
                if (dtchanged == null) return;
                foreach (DataRow dr in dtchanged.Rows)
                {
                    UpdateQuery = "";
                    InsertQuery1 = "";
                    InsertQuery2 = "";
                    where = "";
                    // Each case builds the key filter for its table. For a table name not listed,
                    // where stays empty, so both the lookup and any update cover the whole table.
                    switch (tableName.ToUpper())
                    {
                        case "LEXI_ALLERGY_CLASS":
                            where = " where ALLERGY_CLASS_ID =" + SqlLiteral(dr["ALLERGY_CLASS_ID"].ToString());
                            break;
                        case "LEXI_ALLERGY_CLASS_MAP":
                            where = " where ALLERGY_CLASS_ID =" + SqlLiteral(dr["ALLERGY_CLASS_ID"].ToString());
                            // A class's map rows are replaced as a whole: its old rows go once, then each changed row is inserted.
                            if (replacedClasses.Add(dr["ALLERGY_CLASS_ID"].ToString())) DB.GetData("delete from "+tableName+ where);
                            break;
                        case "LEXI_ALLERGY_CLASS_GENDRUG":
                            where = " where ALLERGY_CLASS_ID =" + SqlLiteral(dr["ALLERGY_CLASS_ID"].ToString()) + " and DRUG_ID = " + SqlLiteral(dr["DRUG_ID"].ToString().Trim());
                            break;
                        case "LEXI_DRUGINT_INTERACTION":
                            where = " where DRUG_INTERACTION_ID =" + SqlLiteral(dr["DRUG_INTERACTION_ID"].ToString());
                            break;
                        case "LEXI_DRUGINT_INTERACTION_GENDRUG":
                            where = " where DRUG_ID_1 =" + SqlLiteral(dr["DRUG_ID_1"].ToString().Trim()) + " and DRUG_ID_2 = " + SqlLiteral(dr["DRUG_ID_2"].ToString().Trim()) + " and DRUG_INTERACTION_ID = " + SqlLiteral(dr["DRUG_INTERACTION_ID"].ToString());
                            break;
                        case "LEXI_DRUGINT_SEVERITY":
                            where = " where INT_SEVERITY_ID =" + SqlLiteral(dr["INT_SEVERITY_ID"].ToString());
                            break;
                        case "LEXI_DUP_THERAPY_CLASS":
                            where = " where DTCLASS_ID =" + SqlLiteral(dr["DTCLASS_ID"].ToString());
                            break;
                        case "LEXI_DUP_THERAPY_CLASS_GENDRUG":
                            where = " where DTCLASS_ID =" + SqlLiteral(dr["DTCLASS_ID"].ToString()) + " and DRUG_ID = " + SqlLiteral(dr["DRUG_ID"].ToString());
                            break;
                        case "LEXI_REF_WARNING_LABEL":
                            where = " where WARNING_LABEL_ID =" + SqlLiteral(dr["WARNING_LABEL_ID"].ToString());
                            break;
                        case "LEXI_REF_WARNING_LABEL_GENPRODUCT":
                            where = " where WARNING_LABEL_ID =" + SqlLiteral(dr["WARNING_LABEL_ID"].ToString()) + " and GENPRODUCT_ID = " + SqlLiteral(dr["GENPRODUCT_ID"].ToString());
                            break;
                    }
                    // Finding a local row by the same key decides between the update branch and
                    // the insert branch.
                    dtLocalData = DB.GetData("select * from " + tableName + where);
                    // The map table always goes to insert, because its rows for this class were
                    // deleted in the switch above.
                    if (dtLocalData.Rows.Count > 0 && tableName.ToUpper() != "LEXI_ALLERGY_CLASS_MAP")
                    {
                        UpdateQuery = "";
                        foreach (DataColumn dc in dtchanged.Columns)
                        {
                            // The winrxid column is left out of both the update and the insert.
                            if (dc.ColumnName.ToLower() == "winrxid") continue;
                            else if ("bigint,int32,int,int64".Contains(dc.DataType.Name.ToLower().Trim()))
                            {
                                // Numeric columns are written without quotes. The test is a
                                // substring match on the type name: Int32 gives "int32" and is
                                // unquoted, while Int16 or Decimal are not contained and get
                                // quoted.
                                UpdateQuery += SqlName(dc.ColumnName) + " = " + dr[dc.ColumnName].ToString().Replace("'", "''") + ",";
                            }
                            else { UpdateQuery += SqlName(dc.ColumnName) + " = '" + dr[dc.ColumnName].ToString().Replace("'", "''") + "',"; }
                        }
                        // Drops the trailing comma. For example "[A] = 1,[B] = 'x'," becomes "[A]
                        // = 1,[B] = 'x'".
                        if (UpdateQuery.Length > 0) { UpdateQuery = UpdateQuery.Remove(UpdateQuery.Length - 1, 1); }
                        DB.GetData(" Update " + tableName + " set " + UpdateQuery + where);
                    }
                    else
                    {
                        UpdateQuery = "";
                        InsertQuery1 = "";
                        InsertQuery2 = "";
                        foreach (DataColumn dc in dtchanged.Columns)
                        {
                            if (dc.ColumnName.ToLower() == "winrxid") continue;
                            else
                            {
                                InsertQuery1 += SqlName(dc.ColumnName) + ",";
                                if ("bigint,int32,int,int64".Contains(dc.DataType.Name.ToLower().Trim()))
                                {
                                    InsertQuery2 += dr[dc.ColumnName].ToString().Replace("'", "''") + ",";
                                }
                                else { InsertQuery2 += "'" + dr[dc.ColumnName].ToString().Replace("'", "''") + "',"; }
                            }
                        }
                        // Both lists are trimmed the same way, so the column names and the values
                        // stay aligned one to one.
                        if (InsertQuery1.Length > 0) { InsertQuery1 = InsertQuery1.Remove(InsertQuery1.Length - 1, 1); }
                        if (InsertQuery2.Length > 0) { InsertQuery2 = InsertQuery2.Remove(InsertQuery2.Length - 1, 1); }
                        DB.GetData(" Insert into " + tableName + " ( " + InsertQuery1 + ") Values ( " + InsertQuery2 + " )");
                    }

                }

            }
            catch (Exception ex)
            {
                // Errors go back to the caller. Unlike the other methods in this class, this one
                // does not log them here.
                throw ex;
            }
        }

        /// <summary>
        /// Doubles each single quote and wraps the value in quotes. For example O'Neil becomes
        /// 'O''Neil'. The caller must pass a non-null string.
        /// </summary>
        private static String SqlLiteral(String value)
        {
            return "'" + value.Replace("'", "''") + "'";
        }

        /// <summary>
        /// Bracket-quotes a column name and doubles any closing bracket. For example a]b becomes
        /// [a]]b].
        /// </summary>
        private static String SqlName(String name)
        {
            return "[" + name.Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Replaces every local ingredient row for one drug id with the rows the service returns.
        /// Errors are logged rather than thrown, so callers carry on.
        /// </summary>
        public void LexiUpdateGenericIngediant(String Lexi_DrugID)
        {
            try
            {
                if (HLSServiceRef == null) HLSServiceRef = new HLSWebRef.HLSWebService();
                DataTable dtchanged = HLSServiceRef.GetDrugData(ClsGeneral.EncodePassword("select * from Lexi_CORE_GENDRUG_INGREDIENT where DRUG_ID='" + Lexi_DrugID.Replace("'", "''") + "'"), HLSWebServiceUsername, HLSWebServicePassword);
                if (dtchanged != null)
                {
                    if (dtchanged.Rows.Count > 0)
                    {
                        // The delete only runs when the service returned at least one row, so an
                        // empty reply leaves the local rows untouched.
                        DB.GetData("delete from Lexi_CORE_GENDRUG_INGREDIENT where DRUG_ID='" + Lexi_DrugID.Replace("'", "''") + "'");
                        foreach (DataRow dr in dtchanged.Rows)
                        {
                            try
                            {
                                // If one insert fails, it is logged and the remaining rows are
                                // still inserted. The drug can therefore be left with only part of
                                // its ingredient set after the delete.
                                DB.GetData("insert into  Lexi_CORE_GENDRUG_INGREDIENT (DRUG_ID,INGREDIENT_DRUG_ID,CREATE_DATE,UPDATE_DATE) values(" + SqlLiteral(dr["DRUG_ID"].ToString()) + "," + SqlLiteral(dr["INGREDIENT_DRUG_ID"].ToString()) + "," + SqlLiteral(dr["CREATE_DATE"].ToString()) + "," + SqlLiteral(dr["UPDATE_DATE"].ToString()) + ")");
                            }
                            catch (Exception ex)
                            {
                                Errorlog.WriteError("frmBelmeRixService", "LexiUpdateGenericIngediant", ex.Message, ex);
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                Errorlog.WriteError("frmBelmeRixService", "LexiUpdateGenericIngediant", ex.Message, ex);
            }
        }

        /// <summary>
        /// Runs the scheduled vendor price import. It returns early unless some sup_setting row has
        /// IsDrugPriceUpdate = 1 and rx_countrx has a row. Every failure is logged, never thrown.
        /// </summary>
        private void GetVendorDrugPriceData()
        {
            try
            {
                DataTable dtVendorTransaction = DB.GetData("select * from sup_setting where  isnull(IsDrugPriceUpdate,0) = 1");
                if (dtVendorTransaction.Rows.Count > 0)
                {
                    DataTable dt = DB.GetData("select isnull(AutoDrugPriceDate,'') as 'AutoDrugPriceDate' from rx_countrx");
                    if (dt.Rows.Count > 0)
                    {
                        DateTime CurrentDate = System.DateTime.Now;
                        if (ClsGeneral.IsDateValid(dt.Rows[0]["AutoDrugPriceDate"].ToString().Trim()))
                        {
                            // This is the daily gate. A successful import sets AutoDrugPriceDate
                            // to now plus one day. On day D the stored value is D+1, which is
                            // greater than D, so the method returns. On D+1 the dates are equal
                            // and the import runs.
                            if (Convert.ToDateTime(dt.Rows[0]["AutoDrugPriceDate"].ToString().Trim()).Date > System.DateTime.Now.Date) return;
                        }
                        foreach (DataRow drVendorDetail in dtVendorTransaction.Rows)
                        {
                            try
                            {
                                if (SureScriptWebRef == null) SureScriptWebRef = new SureScriptWebRef.SurescriptsWebService();
                                // Fetches this customer account's unsent rows with AWP above zero,
                                // oldest first. The query and all three vendor credentials are
                                // each encoded before they are sent.
                                DataTable dtVendorDrugPriceResult = SureScriptWebRef.GetVendorData(ClsGeneral.EncodePassword("select * from sup_vendordrugpricedetail where  isnull(IsSentToClient,0)=0 and isnull(customeraccountnumber,'') = '" + drVendorDetail["CustomerAccountNumber"].ToString().Trim() + "' and convert(money,isnull(AWP,'0'))>0 order by CreatedDate asc"), ClsGeneral.EncodePassword(drVendorDetail["VendorAccountNumber"].ToString().Trim()), ClsGeneral.EncodePassword(drVendorDetail["VendorSFTPLogin"].ToString().Trim()), ClsGeneral.EncodePassword(drVendorDetail["VendorSFTPPassword"].ToString().Trim()));

                                if (dtVendorDrugPriceResult != null)
                                {
                                    if (dtVendorDrugPriceResult.Rows.Count > 0)
                                    {
                                        // Only active settings mark the rows as sent on the remote
                                        // side. For an inactive setting the rows are still saved
                                        // and applied here, but they remain unsent remotely.
                                        if (drVendorDetail["IsActive"].ToString().Trim() == "1")
                                        {
                                            try
                                            {
                                                // The rows are marked by customer account and by the
                                                // lowercased vendor price account number, not by the
                                                // record ids that were fetched.
                                                SureScriptWebRef.GetVendorData(ClsGeneral.EncodePassword("update sup_vendordrugpricedetail set IsSentToClient=1 where  isnull(IsSentToClient,0)=0 and isnull(customeraccountnumber,'') = '" + drVendorDetail["CustomerAccountNumber"].ToString().Trim() + "' and lower(isnull(VendorAccNo,''))='" + drVendorDetail["VendorDrugPriceAccNo"].ToString().ToLower().Trim() + "' "), ClsGeneral.EncodePassword(drVendorDetail["VendorAccountNumber"].ToString().Trim()), ClsGeneral.EncodePassword(drVendorDetail["VendorSFTPLogin"].ToString().Trim()), ClsGeneral.EncodePassword(drVendorDetail["VendorSFTPPassword"].ToString().Trim()));
                                            }
                                            catch
                                            {
                                                // Rows the centre still holds as unsent come again: they are saved then, not twice.
                                                throw;
                                            }
                                        }
                                        // The order matters: save the rows as pending, apply all
                                        // pending rows, then move the gate date and write the
                                        // activity log. Failures inside the two helper calls are
                                        // logged there, so the gate date still advances
                                        // afterwards.
                                        SaveAutoDrugPriceData(dtVendorDrugPriceResult);
                                        UpdateDrugPriceAutomatic();
                                        DB.GetData("update rx_countrx set AutoDrugPriceDate=DATEADD(day,1,getdate())");
                                        DB.GetData("insert into Rx_DailyActivityLog(LogType,Description) values('GarvaRen','Total " + dtVendorDrugPriceResult.Rows.Count.ToString() + " Items Updated From WH')");

                                    }
                                }
                            }
                            catch(Exception ex)
                            {
                                // A failure for one vendor setting, including a rethrown mark-sent
                                // error, is logged, and the loop moves on to the next setting.
                                Errorlog.WriteError("BelmeRixWCFService", "GetVendorDrugPriceData", ex.Message, ex);
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                Errorlog.WriteError("BelmeRixWCFService", "GetVendorDrugPriceData", ex.Message, ex);
            }
        }

        /// <summary>
        /// Stores each incoming price row in sup_vendordrugpricedetail with updated = 0, together
        /// with the current local AWP and acquisition cost as the old values. Which tables are
        /// searched, and in what order, depends on whether NDC, UPC or both are present. Rows with
        /// neither code, or with no local match, are not stored.
        /// </summary>
        private void SaveAutoDrugPriceData(DataTable dtPrice)
        {
            try
            {
                if (dtPrice.Rows.Count > 0)
                {
                    DataTable dtData=new DataTable();
                    String OldAwp = "";
                    String OldAcq = "";
                    String DrugSelect = "select isnull(Acquisition_Cost,'0.00') as 'OldAcqCost',isnull(Drug_AWP,'0.00') as 'OldAwp' from rx_drug ";
                    String OneclickSelect = "select isnull(UnitAcqCost,'0.00') as 'OldAcqCost',isnull(Price,'0.00') as 'OldAwp' from pos_oneclickitem ";
                    foreach (DataRow dr in dtPrice.Rows)
                    {
                        try
                        {
                            // Resets the per-row values so that nothing carries over from the
                            // previous row.
                            dtData = null;
                            OldAwp = "0.00";
                            OldAcq = "0.00";
                            if (dr["NDC"].ToString().Trim() != "" && dr["UPC"].ToString().Trim() == "")
                            {
                                // With only an NDC, the drug table is searched first and then the
                                // one-click items. Hyphens are removed on both sides, so
                                // "12345-678-90" matches "1234567890".
                                dtData = DB.GetData(DrugSelect + " where replace(isnull(NDC_ProductID,''),'-','') = '" + dr["ndc"].ToString().Replace("'", "").Replace("-", "") + "'");
                                if (dtData.Rows.Count <= 0)
                                {
                                    dtData = DB.GetData(OneclickSelect + " where replace(isnull(NDC,''),'-','') = '" + dr["ndc"].ToString().Replace("'", "").Replace("-", "") + "'");
                                    if (dtData.Rows.Count <= 0)
                                    { continue; }
                                }
                            }
                            else if (dr["NDC"].ToString().Trim() == "" && dr["UPC"].ToString().Trim() != "")
                            {
                                // With only a UPC, the search order is one-click UPC, then
                                // one-click BarCode, then the drug table UPC.
                                dtData = DB.GetData(OneclickSelect + " where replace(isnull(UPC,''),'-','') = '" + dr["upc"].ToString().Replace("'", "").Trim() + "'");
                                if (dtData.Rows.Count <= 0)
                                {
                                    dtData = DB.GetData(OneclickSelect + " where replace(isnull(BarCode,''),'-','') = '" + dr["upc"].ToString().Replace("'", "").Trim() + "'");
                                    if (dtData.Rows.Count <= 0)
                                    {
                                        dtData = DB.GetData(DrugSelect + " where replace(isnull(upc,''),'-','') = '" + dr["upc"].ToString().Replace("'", "").Trim() + "'");
                                        if (dtData.Rows.Count <= 0)
                                        { continue; }
                                    }
                                }
                            }
                            else if (dr["NDC"].ToString().Trim() != "" && dr["UPC"].ToString().Trim() != "")
                            {
                                // With both codes, five lookups run in turn: drug by NDC, drug by
                                // UPC, item by UPC, item by BarCode, and item by NDC.
                                dtData = DB.GetData(DrugSelect + " where replace(isnull(NDC_ProductID,''),'-','') = '" + dr["ndc"].ToString().Replace("'", "").Replace("-", "") + "'");
                                if (dtData.Rows.Count <= 0)
                                {
                                    dtData = DB.GetData(DrugSelect + " where replace(isnull(UPC,''),'-','') = '" + dr["UPC"].ToString().Replace("'", "").Replace("-", "") + "'");
                                    if (dtData.Rows.Count <= 0)
                                    {
                                        dtData = DB.GetData(OneclickSelect + " where replace(isnull(UPC,''),'-','') = '" + dr["upc"].ToString().Replace("'", "").Replace("-", "").Trim() + "'");
                                        if (dtData.Rows.Count <= 0)
                                        {
                                            dtData = DB.GetData(OneclickSelect + " where replace(isnull(BarCode,''),'-','') = '" + dr["upc"].ToString().Replace("'", "").Replace("-", "").Trim() + "'");
                                            if (dtData.Rows.Count <= 0)
                                            {
                                                dtData = DB.GetData(OneclickSelect + " where replace(isnull(ndc,''),'-','') = '" + dr["ndc"].ToString().Replace("'", "").Replace("-", "").Trim() + "'");
                                                if (dtData.Rows.Count <= 0)
                                                { continue; }
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // A row with neither code is skipped and not stored.
                                continue;
                            }
                            if (dtData != null)
                            {
                                if (dtData.Rows.Count > 0)
                                {
                                    // The old values come from the first matching row. Hyphens are
                                    // stripped, so a stored "-1.50" is recorded as "1.50".
                                    OldAwp = dtData.Rows[0]["OldAwp"] == null ? "0" : dtData.Rows[0]["OldAwp"].ToString().Replace("'", "").Replace("-", "").Trim();
                                    OldAcq = dtData.Rows[0]["OldAcqCost"] == null ? "0" : dtData.Rows[0]["OldAcqCost"].ToString().Replace("'", "").Replace("-", "").Trim();
                                }
                                else
                                {
                                    OldAwp = dr["AWP"] == null ? "0" : dr["AWP"].ToString().Replace("'", "''").Trim();
                                    OldAcq = dr["AcqCost"] == null ? "0" : dr["AcqCost"].ToString().Replace("'", "''").Trim();
                                }
                            }
                            else
                            {
                                OldAwp = dr["AWP"] == null ? "0" : dr["AWP"].ToString().Replace("'", "''").Trim();
                                OldAcq = dr["AcqCost"] == null ? "0" : dr["AcqCost"].ToString().Replace("'", "''").Trim();
                            }
                            // Dollar signs are stripped from AcqCost and AWP, so "$12.50" is saved
                            // as "12.50". The updated value of 0 marks the row for
                            // UpdateDrugPriceAutomatic.
                            DB.GetData("insert into sup_vendordrugpricedetail(VendorAccNo,VendorItemNumber,NDC,UPC,DrugName,Pack,Size,ItemType,UnitOfMeasure,AcqCost,AWP,OldAWP,OldAcqCost,Manufacture,updated,CreatedDate) values('" + dr["VendorAccNo"].ToString().Replace("'", "''").Trim() + "','" + dr["VendorItemNumber"].ToString().Replace("'", "''").Trim() + "','" + dr["NDC"].ToString().Replace("'", "''").Trim() + "','" + dr["UPC"].ToString().Replace("'", "''").Trim() + "','" + dr["DrugName"].ToString().Replace("'", "''").Trim() + "','" + dr["Pack"].ToString().Replace("'", "''").Trim() + "','" + dr["Size"].ToString().Replace("'", "''").Trim() + "','" + dr["ItemType"].ToString().Replace("'", "''").Trim() + "','" + dr["UnitOfMeasure"].ToString().Replace("'", "''").Trim() + "','" + dr["AcqCost"].ToString().Replace("$", "").Replace("'", "''").Trim() + "','" + dr["AWP"].ToString().Replace("$", "").Replace("'", "''").Trim() + "','" + OldAwp + "','" + OldAcq + "','" + dr["Manufacture"].ToString().Replace("'", "''").Trim() + "','0','" + dr["CreatedDate"].ToString().Replace("'", "''").Trim() + "')");
                        }
                        catch (Exception ex)
                        {
                            // A failed row is logged under its drug name, and the loop continues
                            // with the next row.
                            Errorlog.WriteError("BelmeRixWCFService", "SaveAutoDrugPriceData Drug - " + dr["DrugName"].ToString().Trim(), ex.Message, ex);
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                Errorlog.WriteError("BelmeRixWCFService", "SaveAutoDrugPriceData", ex.Message, ex);
            }
        }
        /// <summary>
        /// Applies every pending price row, oldest first. Rows with a UPC update matching one-click
        /// items: vendor item number, pack, NDC, manufacturer, price and unit cost. Rows with an
        /// NDC update matching drugs: vendor item number, plus AWP prices and price history only
        /// for drugs flagged UpdateAWPOnline. Errors are logged, not thrown.
        /// </summary>
        public void UpdateDrugPriceAutomatic()
        {
            try
            {
                DataTable dt = DB.GetData("select row_number() over (order by DrugName asc) as 'SNo', sup_vendordrugpricedetail.Recordid,isnull(rx_vendor.VendorName,'') as 'VendorName',  isnull(VendorItemNumber,'') as 'ItemNo',isnull(NDC,'') as 'NDC',isnull(UPC,'') as 'UPC', isnull(DrugName,'') as 'Drug', isnull(Pack,'0') as 'Pack',isnull(Size,'0') as 'Size',isnull(sup_vendordrugpricedetail.VendorAccNo,'0') as 'VendorAccNo',  case isnull(itemtype,'') when 'N' then 'OTC' when 'E' then 'RX' when 'X' then 'RX' when 'D' then 'RX' when 'B' then 'RX'  when 'R' then 'RX' when 'P' then 'RX & OTC' when '' then '' else isnull(itemtype,'') end as 'Type',  isnull(itemtype,'') as 'Itemtype',  isnull(UnitOfMeasure,'') as 'UOM', isnull(AcqCost,'0.00') as 'AcqCost',  isnull(AWP,'0') as 'AWP',isnull(Manufacture,'') as 'Mfg', case isnull(updated,0) when 0 then 'N' else 'Y' end as 'Updated' , convert(varchar(20),sup_vendordrugpricedetail.CreatedDate,101) as 'Date' from sup_vendordrugpricedetail  left join rx_vendor on isnull(rx_vendor.VendorAccNo,'0') = isnull(sup_vendordrugpricedetail.VendorAccNo,'0')   where isnull(updated,0)=0  order by sup_vendordrugpricedetail.CreatedDate asc");
                if (dt.Rows.Count > 0)
                {
                    String AcqCost = "0.00";
                    String Pack = "0";
                    String Size = "0";
                    Boolean IsUpdate = false;
                    String AWP = "0";
                    DataTable dtDrugInfo;
                    foreach (DataRow dr in dt.Rows)
                    {
                        try
                        {
                            if (dr["updated"].ToString().Trim() == "1")
                            {
                                continue;
                            }
                            if (!ClsGeneral.IsNumeric(dr["AcqCost"].ToString().Trim()))
                                AcqCost = "0.00";

                            // A row whose AWP is not numeric is marked as applied immediately and
                            // skipped.
                            if (!ClsGeneral.IsNumeric(dr["AWP"].ToString().ToLower().Trim()))
                            {
                                DB.GetData("update sup_vendordrugpricedetail set updated =1 where Recordid=" + dr["Recordid"].ToString().Trim());
                                continue;
                            }
                            AcqCost = dr["AcqCost"].ToString().Replace("$", "").ToLower().Trim();
                            Pack = dr["Pack"].ToString().ToLower().Trim();
                            Size = dr["Size"].ToString().ToLower().Trim();
                            AWP = dr["AWP"].ToString().Replace("$", "").Replace("'", "").ToLower().Trim();
                            Pack = "1";
                            Size = "1";
                            Pack = dr["Pack"].ToString().ToLower().Trim();
                            Size = dr["Size"].ToString().ToLower().Trim();
                            // Pack and Size fall back to 1 when they are non-numeric or not above
                            // zero, so the multiplication and division below never use zero. For
                            // example, a Pack of "0" becomes "1".
                            if (!ClsGeneral.IsNumeric(dr["Pack"].ToString().ToLower().Trim()))
                                Pack = "1";
                            if (Convert.ToDecimal(Pack) <= 0)
                                Pack = "1";
                            if (!ClsGeneral.IsNumeric(dr["Size"].ToString().ToLower().Trim()))
                                Size = "1";
                            if (Convert.ToDecimal(Size) <= 0)
                                Size = "1";
                            if (!ClsGeneral.IsNumeric(AcqCost))
                                AcqCost = "0.00";
                            if (!ClsGeneral.IsNumeric(AWP))
                                AWP = "0.00";
                            // For rows whose vendor name or account number contains either of two
                            // fixed markers, the vendor cost is treated as per unit and scaled to
                            // the whole package. For example, 0.25 × size 100 × pack 2 = 50,
                            // formatted "50.00". The format keeps up to four decimals.
                            if (dr["VendorName"].ToString().Replace("'", "").ToLower().Trim().ToLower().Contains("mckesson") || dr["VendorAccNo"].ToString().Replace("'", "").ToLower().Trim().Contains("177667227") || dr["VendorAccNo"].ToString().Replace("'", "").ToLower().Trim().Contains("mckesson") || dr["VendorName"].ToString().Replace("'", "").ToLower().Trim().Contains("177667227"))
                            {
                                AcqCost = String.Format("{0:0.00##}", Convert.ToDecimal(AcqCost) * Convert.ToDecimal(Size) * Convert.ToDecimal(Pack));
                            }
                            // Set unconditionally, so the one-click price updates in the UPC
                            // branch below always run. It is recomputed in the NDC branch.
                            IsUpdate = true;
                            if (dr["UPC"].ToString().Trim() != "")
                            {
                                // The vendor item number column is chosen by text in the vendor
                                // name or account number. Rows from other vendors set neither
                                // column.
                                if (dr["VendorName"].ToString().Replace("'", "").ToLower().Trim().Contains("mckesson") || dr["VendorAccNo"].ToString().Replace("'", "").ToLower().Trim().Contains("mckesson"))
                                {
                                    DB.GetData("update pos_oneclickitem set McKessoItemNo='" + dr["ItemNo"].ToString().Replace("'", "").Trim() + "' where replace(BarCode,'-','')='" + dr["UPC"].ToString().Replace("'", "").Replace("-", "").Trim() + "'");
                                    DB.GetData("update pos_oneclickitem set McKessoItemNo='" + dr["ItemNo"].ToString().Replace("'", "").Trim() + "' where replace(UPC,'-','')='" + dr["UPC"].ToString().Replace("'", "").Replace("-", "").Trim() + "'");
                                }
                                else if (dr["VendorName"].ToString().Replace("'", "").ToLower().Trim().ToLower().Contains("cardinal") || dr["VendorAccNo"].ToString().Replace("'", "").ToLower().Trim().Contains("cardinal"))
                                {
                                    DB.GetData("update pos_oneclickitem set CardinalItemNo='" + dr["ItemNo"].ToString().Replace("'", "").Trim() + "' where replace(BarCode,'-','')='" + dr["UPC"].ToString().Replace("'", "").Replace("-", "").Trim() + "'");
                                    DB.GetData("update pos_oneclickitem set CardinalItemNo='" + dr["ItemNo"].ToString().Replace("'", "").Trim() + "' where replace(UPC,'-','')='" + dr["UPC"].ToString().Replace("'", "").Replace("-", "").Trim() + "'");
                                }
                                // Items are matched first by UPC and then by BarCode. The BarCode
                                // update also writes the UPC, so later runs can match that item by
                                // UPC.
                                DB.GetData("update pos_oneclickitem set Pkg_Size='" + dr["Pack"].ToString().Trim().Replace("'", "") + "', NDC='" + dr["NDC"].ToString().Replace("'", "").Trim() + "',Manufacturer='" + dr["Mfg"].ToString().Trim().Replace("'", "") + "' where replace(UPC,'-','')='" + dr["UPC"].ToString().Replace("'", "").Replace("-", "").Trim() + "'");
                                DB.GetData("update pos_oneclickitem set Pkg_Size='" + dr["Pack"].ToString().Trim().Replace("'", "") + "', NDC='" + dr["NDC"].ToString().Replace("'", "").Trim() + "', UPC='" + dr["UPC"].ToString().Replace("'", "").Trim() + "',Manufacturer='" + dr["Mfg"].ToString().Trim().Replace("'", "") + "' where replace(BarCode,'-','')='" + dr["UPC"].ToString().Replace("'", "").Replace("-", "").Trim() + "'");
                                if (IsUpdate)
                                {
                                    // The price is written only when both Pack and AWP are
                                    // non-zero numbers.
                                    if (ClsGeneral.IsNonZeroNumeric(Pack) && ClsGeneral.IsNonZeroNumeric(AWP))
                                    {
                                        DB.GetData("update pos_oneclickitem set AWPpriceupdatedate='" + dr["Date"].ToString().Replace("'", "").Trim() + "', Price='" + AWP + "' where replace(UPC,'-','')='" + dr["UPC"].ToString().Replace("'", "").Replace("-", "").Trim() + "'");
                                    }
                                    if (ClsGeneral.IsNonZeroNumeric(Pack) && ClsGeneral.IsNonZeroNumeric(AcqCost))
                                    {
                                        if (Convert.ToDecimal(Pack) > 1)
                                        {
                                            // Turns the package cost into a unit cost. For example
                                            // 50.00 / 2 = 25.00. AcqCost is replaced in place, and
                                            // the NDC branch below does not read it.
                                            AcqCost = String.Format("{0:0.00}", Convert.ToDecimal(AcqCost) / Convert.ToDecimal(Pack));
                                        }
                                        DB.GetData("update pos_oneclickitem set UnitAcqCost='" + AcqCost.Replace("'", "").Trim() + "' where replace(UPC,'-','')='" + dr["UPC"].ToString().Replace("'", "").Replace("-", "").Trim() + "'");
                                    }
                                }
                            }
                            if (dr["NDC"].ToString().Trim() != "")
                            {
                                // Looks for a drug matching by UPC or NDC that has UpdateAWPOnline
                                // set. If there is none, the history and price updates are
                                // skipped, but the vendor item number is still written.
                                dtDrugInfo = DB.GetData("select top 1 * from rx_drug where (replace(UPC,'-','')= '" + dr["UPC"].ToString().Replace("'", "").Replace("-", "").Trim() + "' or replace(NDC_ProductID,'-','')='" + dr["NDC"].ToString().Replace("'", "").Replace("-", "").Trim() + "') and isnull(UpdateAWPOnline,'0') = 1");
                                if (dtDrugInfo.Rows.Count > 0)
                                {
                                    IsUpdate = true;
                                }
                                else
                                    IsUpdate = false;
                                if (IsUpdate)
                                {
                                    // Passes the NDC without hyphens and the AWP text from the
                                    // pending row.
                                    DrugAWPPriceHistory(dr["NDC"].ToString().Replace("-", "").Trim(), dr["AWP"].ToString().Replace("'", "").Trim());
                                }
                                if (dr["VendorName"].ToString().Replace("'", "").ToLower().Trim().Contains("mckesson") || dr["VendorAccNo"].ToString().Replace("'", "").ToLower().Trim().Contains("mckesson"))
                                {
                                    DB.GetData("update rx_drug set McKessonItemNo='" + dr["ItemNo"].ToString().Replace("'", "").Trim() + "' where replace(NDC_ProductID,'-','')='" + dr["NDC"].ToString().Replace("'", "").Replace("-", "").Trim() + "'");
                                }
                                else if (dr["VendorName"].ToString().Replace("'", "").ToLower().Trim().ToLower().Contains("cardinal") || dr["VendorAccNo"].ToString().Replace("'", "").ToLower().Trim().Contains("cardinal"))
                                {
                                    DB.GetData("update rx_drug set CardinalItemNo='" + dr["ItemNo"].ToString().Replace("'", "").Trim() + "' where replace(NDC_ProductID,'-','')='" + dr["NDC"].ToString().Replace("'", "").Replace("-", "").Trim() + "'");
                                }
                                if (IsUpdate)
                                {
                                    // An AWP of "", "0" or "0.00" leaves the drug's prices
                                    // unchanged.
                                    if (dr["AWP"].ToString().Replace("'", "").Trim() != "" && dr["AWP"].ToString().Replace("'", "").Trim() != "0" && dr["AWP"].ToString().Replace("'", "").Trim() != "0.00")
                                    {
                                        // Writes the same AWP into three price columns and
                                        // overwrites the drug's UPC with the incoming value, but
                                        // only for drugs that have UpdateAWPOnline set.
                                        DB.GetData("update rx_drug set AWPUpdatedDate='" + dr["Date"].ToString().Replace("'", "").Trim() + "', Fed_Mec_Price = '" + dr["AWP"].ToString().Replace("'", "").Trim() + "', Direct_Price = '" + dr["AWP"].ToString().Replace("'", "").Trim() + "', Drug_AWP='" + dr["AWP"].ToString().Replace("'", "").Trim() + "', UPC='" + dr["UPC"].ToString().Replace("'", "").Trim() + "' where replace(NDC_ProductID,'-','') ='" + dr["NDC"].ToString().Replace("'", "").Replace("-", "").Trim() + "' and isnull(UpdateAWPOnline,'0') = 1");
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failed row is logged with its Recordid, and the loop continues.
                            Errorlog.WriteError("BelmeRixWindowService", "UpdateDrugPriceAutomatic + Recordid - " + dr["Recordid"].ToString().Trim(), ex.Message, ex);
                        }

                    }
                    // After the loop every row in the table is marked as applied, whatever
                    // happened to it above, so none of them is read again.
                    DB.GetData("update sup_vendordrugpricedetail set updated =1 ");
                }

            }
            catch (Exception ex)
            {
                Errorlog.WriteError("BelmeRixWindowService", "UpdateDrugPriceAutomatic", ex.Message, ex);
            }
        }
    }
}
