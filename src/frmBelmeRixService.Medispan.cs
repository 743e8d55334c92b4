/*
 * Copies today's new prices from a source price table onto drug and point-of-sale item rows, but
 * only when the automatic price update flag is on. UpdateMedispanAutomatic reads today's rows that
 * are still marked Updated = 0. For each row with an NDC, it calls DrugAWPPriceHistory to save the
 * old price before it overwrites the Rx_Drug prices, then rewrites matching POS_OneClickItem rows.
 * The row is marked Updated = 1 after either branch. A failure on one row is logged and the loop
 * goes on; any other failure is logged and ends the run.
 */
using System;
using GarvaRen.Class;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics.Eventing.Reader;
using System.Drawing;
using System.Linq;
using System.Management;
using System.ServiceModel;
using System.Runtime.Serialization.Json;
using System.Web.Services.Description;
using System.Windows.Forms;

namespace GarvaRen
{
    public partial class frmBelmeRixService : Form, ServiceReference1.IHLSServiceCallback
    {
        #region Update MedispanAutomatic
        public void UpdateMedispanAutomatic(string MedispanTableName)
        {
            try
            {
                // The query returns rows only when AutoMedispanPriceUpdate is 1. A null or empty
                // result ends the method before anything is read or written.
                DataTable dtUD = DB.GetData("select isnull(AutoMedispanPriceUpdate,0) AutoMedispanPriceUpdate from RX_Miscellaneous where isnull(AutoMedispanPriceUpdate,0)=1");
                if (dtUD == null) { return; }
                if (!(dtUD.Rows.Count > 0)) return;
                // CreatedDate is converted with style 101 (MM/dd/yyyy) and compared with today's
                // date in the same format, so the time of day is dropped; a row created at 14:30
                // today matches. Indicator R or S becomes RX and anything else becomes OTC. AWP_A
                // is rounded to two decimals.
                DataTable dtData = DB.GetData("select row_number() over (order by Drug asc) as 'SNo',RecordID,dbo.FormatNDC(NDC) NDC,Class,case isnull(Indicator,'') when 'R' then 'RX' when 'S' then 'RX' else 'OTC' end as Indicator,Status," +
                    "Drug + ' ' + DosageForm + ' ' + Strength + ' ' +Strenghth_UOM + ' ' + UOM Drug,Mfg,GenericStatus,cast(convert(money,PkgSize) as decimal(10,2)) Pack,Pkg_Qty Size,last_change_date LastChange,cast(convert(money,AWP_A) as decimal(10,2)) AWP_A," +
                    "convert(varchar(20),CreatedDate,101) Date,ISNULL(Updated,0) Updated from " + MedispanTableName + " where ISNULL(Updated,0)=0 and convert(Datetime,convert(varchar(20),CreatedDate,101))=CONVERT(datetime,'" + DateTime.Now.ToString("MM/dd/yyyy") + "')");

                if (!(dtData.Rows.Count > 0)) return;
                foreach (DataRow drDD in dtData.Rows)
                {
                    try
                    {
                        if (drDD["updated"].ToString().Trim() == "1")
                        {
                            continue;
                        }

                        // Rows with a blank NDC keep Updated = 0, so later runs on the same day
                        // read them again.
                        if (drDD["NDC"].ToString().Trim() != "")
                        {
                            // TOP 1 only tests whether a drug exists. The update below changes
                            // every drug whose dash-stripped NDC matches and has UpdateAWPOnline = 1.
                            DataTable dtDrug = DB.GetData("select top 1 * from Rx_Drug where replace(NDC_ProductID,'-','')='" + drDD["NDC"].ToString().Replace("'", "").Replace("-", "").Trim() + "' and isnull(UpdateAWPOnline,'0') = 1");
                            if (dtDrug.Rows.Count > 0)
                            {
                                // History has to be written before the update below, because it
                                // reads the current Drug_AWP and AWPUpdatedDate as the old values.
                                // Run afterwards, it would record the new price as the old one.
                                DrugAWPPriceHistory(drDD["NDC"].ToString().Replace("-", "").Trim(), drDD["AWP_A"].ToString().Replace("'", "").Trim(), "Drug Price Update From Medispan".ToUpper());

                                // The one AWP_A value is written to Fed_Mec_Price, Direct_Price
                                // and Drug_AWP. AWPUpdatedDate gets the row's MM/dd/yyyy creation
                                // date.
                                DB.GetData("update rx_drug set AWPUpdatedDate='" + drDD["Date"].ToString().Replace("'", "").Trim() + "'," + "Fed_Mec_Price = '" + drDD["AWP_A"].ToString().Replace("'", "").Trim() + "'," +
                                          "Direct_Price = '" + drDD["AWP_A"].ToString().Replace("'", "").Trim() + "',Drug_AWP='" + drDD["AWP_A"].ToString().Replace("'", "").Trim() + "' where replace(NDC_ProductID,'-','') ='" + drDD["NDC"].ToString().Replace("'", "").Replace("-", "").Trim() + "' and isnull(UpdateAWPOnline,'0') = 1");

                                DB.GetData("update " + MedispanTableName + " set Updated=1 where recordid=" + drDD["RecordID"].ToString().Replace("'", "").Trim() + "");
                            }

                            // The existence test matches either UPC or NDC with dashes stripped
                            // from both sides.
                            DataTable dtItem = DB.GetData("select top 1 * from POS_OneClickItem where (replace(UPC,'-','')= '" + drDD["ndc"].ToString().Replace("'", "").Replace("-", "").Trim() + "' or replace(NDC,'-','')='" + drDD["NDC"].ToString().Replace("'", "").Replace("-", "").Trim() + "') and isnull(UpdateAWPOnline,'0') = 1");
                            if (dtItem.Rows.Count > 0)
                            {
                                // Each of the three updates matches on a different column: UPC,
                                // then NDC, then BarCode. Each copies the NDC into the other code
                                // columns. An item that matches on more than one column is updated
                                // again with the same values. The written NDC keeps its dashes,
                                // while matching ignores them.
                                DB.GetData("update pos_oneclickitem set AWPpriceupdatedate='" + drDD["Date"].ToString().Replace("'", "").Trim() + "', Price='" + drDD["AWP_A"].ToString().Replace("'", "").Trim() + "', NDC='" + drDD["NDC"].ToString().Replace("'", "").Trim() + "' where replace(UPC,'-','')='" + drDD["NDC"].ToString().Replace("'", "").Replace("-", "").Trim() + "' and isnull(UpdateAWPOnline,'0') = 1");
                                DB.GetData("update pos_oneclickitem set AWPpriceupdatedate='" + drDD["Date"].ToString().Replace("'", "").Trim() + "',Price='" + drDD["AWP_A"].ToString().Replace("'", "").Trim() + "',UPC='" + drDD["NDC"].ToString().Replace("'", "").Trim() + "' where replace(NDC,'-','')='" + drDD["NDC"].ToString().Replace("'", "").Replace("-", "").Trim() + "' and isnull(UpdateAWPOnline,'0') = 1");
                                DB.GetData("update pos_oneclickitem set AWPpriceupdatedate='" + drDD["Date"].ToString().Replace("'", "").Trim() + "',Price='" + drDD["AWP_A"].ToString().Replace("'", "").Trim() + "',UPC='" + drDD["NDC"].ToString().Replace("'", "").Trim() + "',NDC='" + drDD["NDC"].ToString().Replace("'", "").Trim() + "' where replace(BarCode,'-','')='" + drDD["NDC"].ToString().Replace("'", "").Replace("-", "").Trim() + "' and isnull(UpdateAWPOnline,'0') = 1");

                                DB.GetData("update " + MedispanTableName + " set Updated=1 where recordid=" + drDD["RecordID"].ToString().Replace("'", "").Trim() + "");
                            }
                        }


                    }
                    catch (Exception ex)
                    {
                        // The record id in the log identifies which row failed; the loop then
                        // moves on to the next row.
                        Errorlog.WriteError("BelmeRixWindowService", "UpdateMedispanAutomatic + Recordid - " + drDD["Recordid"].ToString().Trim(), ex.Message, ex);
                    }

                }
            }
            catch (Exception ex)
            {

                // Failures in the two opening queries or the loop setup end the whole run here.
                Errorlog.WriteError("BelmeRixWindowService", "UpdateDrugPriceAutomatic", ex.Message, ex);
            }

        }

        /// <summary>
        /// Writes one history row per Rx_Drug row whose dash-stripped NDC matches and that takes
        /// online prices (UpdateAWPOnline = 1), as the price update changes only those. The old price
        /// and date come from the drug row, and the new price is the AWP argument stamped with the
        /// current time. A blank NDC writes nothing.
        /// </summary>
        public void DrugAWPPriceHistory(string NDC, string AWP, string changeMode)
        {
            try
            {
                if (NDC.Trim() == "") return;
                // Single quotes are doubled so the NDC stays one SQL literal. Dashes are stripped
                // on both sides, so dashed and plain NDCs match.
                DataTable dtDrug = DB.GetData("select Drug_AWP,isnull(AWPUpdatedDate,'') AWPUpdatedDate,replace(NDC_ProductID,'-','') NDC,RecordID from rx_drug where replace(NDC_ProductID,'-','') = replace('" + NDC.Replace("'", "''") + "','-','') and isnull(UpdateAWPOnline,'0') = 1");
                foreach (DataRow drHist in dtDrug.Rows)
                {
                    // A failed insert is ignored, so the other matched drugs still get their
                    // history rows.
                    try
                    {
                        // The AWP and OldAWP columns both take the drug's current Drug_AWP. NewAWP
                        // takes the argument, with null stored as an empty string. CreatedBy is
                        // fixed at '000', and getdate() fills both CreatedDate and NewAWPDate.
                        DB.GetData("insert into Rx_DrugPriceChangedHistory (PriceType,DrugID,NDC,AWP,AWPUpdatedDate,PriceChangedBy,CreatedBy,CreatedDate,OldAWP,OldAWPDate,NewAWP,NewAWPDate) " +
                                        " values('AWP','" + drHist["RecordID"].ToString().Trim() + "','" + drHist["NDC"].ToString().Trim().Replace("'", "''") + "','" + drHist["Drug_AWP"].ToString().Trim() + "','" + drHist["AWPUpdatedDate"].ToString().Trim() + "','" + changeMode.ToUpper().Trim().Replace("'", "''") + "','000',getdate(),'" + drHist["Drug_AWP"].ToString().Trim() + "','" + drHist["AWPUpdatedDate"].ToString().Trim() + "','" + (AWP ?? "").Replace("'", "''") + "',GETDATE())");
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                // This catch handles failures outside the per-row inserts, such as the select
                // query.
                Errorlog.WriteError("BelmeRixWCFService", "DrugPriceHistory", ex.Message, ex);
            }
        }
        #endregion
    }
}
