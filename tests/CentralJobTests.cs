/*
 * Each test here runs one of the service form's private jobs by reflection through the Forms
 * helpers. It first seeds the local database with DB.GetData and the central one with
 * Forms.Central, then checks both databases and the log files written in the run folder. Most
 * tests open the form with Forms.Start, which shows it and pumps pending events, and call the job
 * inside the using block, so the form is disposed before anything is asserted. Settings a test
 * changes in shared tables or in the static configuration are put back in finally blocks, because
 * every test uses the same database and the same globals.
 */
using System;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GarvaRen;
using Xunit;

namespace GarvaRen.Tests
{
    /// <summary>The connection to the central services and the jobs they feed (stubs/Central).</summary>
    public class CentralJobTests
    {
        /// <summary>
        /// Gives the local date as yyyy-MM-dd text, the form in which the SMS test writes its
        /// schedule setting and its fill dates.
        /// </summary>
        static string Today { get { return DateTime.Now.ToString("yyyy-MM-dd"); } }

        /// <summary>
        /// Invokes the handler named button + "_Click" with the form as sender and empty event
        /// args, so the click runs at once without a message loop. For example, "btnConnect" calls
        /// btnConnect_Click.
        /// </summary>
        static void Click(Form form, string button)
        {
            Forms.Call(form, button + "_Click", form, EventArgs.Empty);
        }

        /// <summary>
        /// Find searches nested controls too, because of the true argument, and [0] takes the first
        /// match. An unknown name throws IndexOutOfRangeException rather than giving false.
        /// </summary>
        static bool Enabled(Form form, string control)
        {
            return form.Controls.Find(control, true)[0].Enabled;
        }

        /// <summary>
        /// Reads the form's private tray icon field through Forms.Field and casts it to NotifyIcon.
        /// Its text follows the connection state, as the assertions below show.
        /// </summary>
        static string TrayText(Form form)
        {
            return ((NotifyIcon)Forms.Field(form, "ntBelmeRixService")).Text;
        }

        // Mono's duplex client takes its whole close timeout (a minute) to close: Disconnect is
        // clicked once.
        [Fact]
        public void ConnectsAtStartAndDisconnectsAndConnectsAgainOnRequest()
        {
            // Forms.Start has already pumped events, so whatever the form does on showing has run
            // before the first checks.
            using (frmBelmeRixService form = Forms.Start())
            {
                // Just after start the form is connected, and only the button for the opposite
                // action is enabled.
                Assert.Equal("Connected", Forms.Text(form, "lblConnectionStatus"));
                Assert.Equal("Smart Connect (BelmeRix) - Opened", TrayText(form));
                Assert.False(Enabled(form, "btnConnect"));
                Assert.True(Enabled(form, "btnDisconnect"));

                // The state flips on Disconnect: the status, the tray text and both buttons change
                // together.
                Click(form, "btnDisconnect");
                Assert.Equal("Disconnected", Forms.Text(form, "lblConnectionStatus"));
                Assert.Equal("Smart Connect (BelmeRix) - Disconnected", TrayText(form));
                Assert.True(Enabled(form, "btnConnect"));
                Assert.False(Enabled(form, "btnDisconnect"));

                // Nothing listens on 127.0.0.2: the service is as good as stopped.
                DB.GetData("update RX_EmailSetting set WCFHost='127.0.0.2'");
                // The finally restores the host even if the click throws, so the later Connect and
                // the other tests reach the service again.
                try
                {
                    Click(form, "btnConnect");
                }
                finally
                {
                    DB.GetData("update RX_EmailSetting set WCFHost='127.0.0.1'");
                }
                // A connect that fails leaves the form disconnected, with Connect still enabled
                // for another try.
                Assert.Equal("Disconnected", Forms.Text(form, "lblConnectionStatus"));
                Assert.True(Enabled(form, "btnConnect"));

                // With the host restored, the same button reconnects and the opened state comes
                // back in full.
                Click(form, "btnConnect");
                Assert.Equal("Connected", Forms.Text(form, "lblConnectionStatus"));
                Assert.Equal("Smart Connect (BelmeRix) - Opened", TrayText(form));
                Assert.False(Enabled(form, "btnConnect"));
            }
        }

        /// <summary>
        /// Checks that the client signs in with the security code held in the settings list, by
        /// giving it a wrong code and expecting the central log to record a refusal.
        /// </summary>
        [Fact]
        public void TheClientSignsInWithTheSecurityCodeOfTheSettings()
        {
            // The form is built without Forms.Start, so it is neither shown nor are its events
            // pumped before MyConnect is called.
            using (frmBelmeRixService form = new frmBelmeRixService())
            {
                // ClsConfig.ConfigList is static and shared by every test. The finally below puts
                // back the value from the app settings, so later sign-ins use the right code
                // again.
                ClsConfig.ConfigList["WCFSECURITYCODE"] = "not the code";
                try
                {
                    // The first argument is the pharmacy number that the central rows of the other
                    // tests use as NCPDP.
                    Forms.Call(form, "MyConnect", "4512345", "Main Street", "Central Group");
                }
                finally
                {
                    ClsConfig.ConfigList["WCFSECURITYCODE"] = ConfigurationManager.AppSettings["WCFSecurityCode"];
                }
            }

            // Reads the log the central side writes in the run folder. The last line holding "
            // Connect " must end in " refused". Last throws if no such line exists, which fails
            // the test.
            Assert.EndsWith(" refused", File.ReadAllLines(Forms.RunFile("Central.log")).Last(l => l.Contains(" Connect ")));
        }

        [Fact]
        public void VendorPricesReachTheDrugsAndItemsAndAreMarkedSentOnTheCentre()
        {
            using (frmBelmeRixService form = Forms.Start())
            {
                // Nulls AutoDrugPriceDate so that the next-run date checked at the end is the
                // job's own work.
                DB.GetData("delete from sup_vendordrugpricedetail; delete from Rx_DrugPriceChangedHistory; delete from rx_drug; delete from pos_oneclickitem; update rx_countrx set AutoDrugPriceDate=null");
                // The only vendor's account number matches VendorAccNo on the central rows below.
                DB.GetData("delete from rx_vendor; insert into rx_vendor (VendorName, VendorAccNo) values ('McKesson', 'MCK100')");
                // The local NDC is dashed while the central one is not, so a match has to ignore
                // the dashes.
                DB.GetData("insert into rx_drug (NDC_ProductID, Drug_AWP, Acquisition_Cost, UpdateAWPOnline, Active_Drug) values ('00071-0155-23', '100.00', '80.00', 1, 1)");
                DB.GetData("insert into pos_oneclickitem (UPC, Price, UnitAcqCost, Is_Active) values ('012345678905', '3.99', '1.00', 1)");
                Forms.Central("delete from sup_vendordrugpricedetail");
                // Four central rows test different cases. M-1 matches the drug by NDC. M-2 matches
                // the item by UPC and writes its cost with a "$". M-3 has an AWP of 0. M-4 matches
                // the drug but belongs to another customer account.
                Forms.Central("insert into sup_vendordrugpricedetail (customeraccountnumber, VendorAccNo, VendorItemNumber, NDC, UPC, DrugName, Pack, Size, ItemType, UnitOfMeasure, AcqCost, AWP, Manufacture, CreatedDate) values " +
                    "('C1001', 'MCK100', 'M-1', '00071015523', '', 'LIPITOR 10MG TAB', '1', '90', 'R', 'EA', '98.00', '125.50', 'PFIZER', getdate()), " +
                    "('C1001', 'MCK100', 'M-2', '', '012345678905', 'BANDAGES', '2', '1', 'N', 'BX', '$3.00', '4.99', 'ACME', getdate()), " +
                    "('C1001', 'MCK100', 'M-3', '00071015524', '', 'NO PRICE', '1', '1', 'R', 'EA', '1.00', '0', 'PFIZER', getdate()), " +
                    "('C9999', 'MCK100', 'M-4', '00071015523', '', 'OTHER PHARMACY', '1', '1', 'R', 'EA', '1.00', '999.00', 'PFIZER', getdate())");

                // Runs the vendor price job once, while the form is still open.
                Forms.Call(form, "GetVendorDrugPriceData");
            }

            // The drug takes M-1's AWP, 125.50, and its vendor item number, and its update date is
            // set to today.
            DataRow drug = DB.GetData("select Drug_AWP, AWPUpdatedDate, McKessonItemNo from rx_drug").Rows[0];
            Assert.Equal("125.50", drug["Drug_AWP"]);
            Assert.Equal("M-1", drug["McKessonItemNo"]);
            Assert.Equal(DateTime.Today, drug["AWPUpdatedDate"]);
            // The history row keeps the old and new AWP and names the source of the change.
            DataRow history = DB.GetData("select OldAWP, NewAWP, PriceChangedBy from Rx_DrugPriceChangedHistory").Rows[0];
            Assert.Equal(new object[] { "100.00", "125.50", "PRICE UPDATE FROM WH" }, history.ItemArray);
            // McKesson's cost is per pack of the vendor's size: 3.00 x 1 x 2 for two, 3.00 each.
            DataRow item = DB.GetData("select Price, UnitAcqCost, McKessoItemNo from pos_oneclickitem").Rows[0];
            // UnitAcqCost reads 3.00 although the central cost was written "$3.00", so the sign is
            // removed on the way.
            Assert.Equal(new object[] { "4.99", "3.00", "M-2" }, item.ItemArray);
            // Only the two rows that reached a drug or an item, M-1 and M-2, are flagged updated
            // in the local copy.
            Assert.Equal(2, (int)Forms.Value("select count(*) from sup_vendordrugpricedetail where updated=1"));
            // The next automatic run is set for tomorrow.
            Assert.Equal(DateTime.Today.AddDays(1), ((DateTime)Forms.Value("select AutoDrugPriceDate from rx_countrx")).Date);
            // On the central side, all three rows of this customer are marked sent, M-3 included
            // although it changed nothing. The other customer's row stays unsent.
            Assert.Equal(new object[] { "C1001", "C1001", "C1001" }, Forms.Central("select customeraccountnumber from sup_vendordrugpricedetail where IsSentToClient=1").Rows.Cast<DataRow>().Select(r => r[0]).ToArray());
        }

        [Fact]
        public void QueuedCentralUpdateQueriesRunLocallyAndAreMarkedExecuted()
        {
            using (frmBelmeRixService form = Forms.Start())
            {
                // The vendor table is emptied so that the vendor row added by a queued query can
                // be seen.
                DB.GetData("delete from rx_vendor");
                Forms.Central("delete from LandaLorDBQueries; delete from LandaLorDBExecuted");
                // Three queued statements: a facility id update, a vendor insert, and a delete of
                // the pharmacy row, which must not run here.
                Forms.Central("insert into LandaLorDBQueries (Query) values ('update RX_Pharmacy set EzMarFacilityID=''F200'''), " +
                    "('insert into rx_vendor (VendorName, VendorAccNo) values (''McKesson'', ''MCK100'')'), ('delete from RX_Pharmacy')");
                // The first two are this pharmacy's; the last is another's, and inactive for this one.
                Forms.Central("insert into LandaLorDBExecuted (QueryID, NCPDP, isexecuted, Active) " +
                    "select Recordid, '4512345', 0, 1 from LandaLorDBQueries where Recordid < (select max(Recordid) from LandaLorDBQueries) union all " +
                    "select max(Recordid), '9999999', 0, 1 from LandaLorDBQueries union all select max(Recordid), '4512345', 0, 0 from LandaLorDBQueries");
                // The finally restores the facility id even when an assertion fails, because the
                // pharmacy row is shared.
                try
                {
                    // Runs the update job that picks up this pharmacy's queued queries.
                    Forms.Call(form, "DatabaseUpdate_Automatic");

                    // This select takes Rows[0], so it also shows that the pharmacy row survived
                    // the queued delete.
                    Assert.Equal("F200", Forms.Value("select EzMarFacilityID from RX_Pharmacy"));
                    Assert.Equal("McKesson", Forms.Value("select VendorName from rx_vendor"));
                }
                finally
                {
                    DB.GetData("update RX_Pharmacy set EzMarFacilityID='F100'");
                }
            }

            // Rows come back in insertion order: the two for this pharmacy, the other pharmacy's
            // row, and this pharmacy's inactive row.
            DataTable executed = Forms.Central("select QueryID, NCPDP, isnull(isexecuted, 0), executeddate from LandaLorDBExecuted order by RecordID");
            // Only the two active rows for this pharmacy are flagged executed. The other
            // pharmacy's row and the inactive one stay at 0.
            Assert.Equal(new[] { 1, 1, 0, 0 }, executed.Rows.Cast<DataRow>().Select(r => Convert.ToInt32(r[2])).ToArray());
            // An executed row is stamped with today's date.
            Assert.Equal(DateTime.Today, ((DateTime)executed.Rows[1]["executeddate"]).Date);
        }

        [Fact]
        public void OdbPricesUpdateTheDrugsThatTakeOnlinePricesAndStampThePharmacyOnTheCentre()
        {
            using (frmBelmeRixService form = Forms.Start())
            {
                // Clears the local drugs, the price history and the local log of price updates.
                DB.GetData("delete from rx_drug; delete from Rx_DrugPriceChangedHistory; delete from ODB_PriceUpdate");
                // Three drugs. The third has UpdateAWPOnline 0, so it must keep its price.
                DB.GetData("insert into rx_drug (NDC_ProductID, Drug_AWP, UpdateAWPOnline) values ('00071-0155-23', '100.00', 1), ('00093-7180-01', '20.00', 1), ('00378-1800-01', '30.00', 0)");
                Forms.Central("delete from ODB_DrugPrice; delete from ODB_PriceUpdate_Pharmacy");
                // The pharmacy's last price update on the central side is two days old.
                Forms.Central("insert into ODB_PriceUpdate_Pharmacy (NCPDP, LastUpdateDate, LastUpdatedNoOfDrug) values ('4512345', dateadd(day, -2, getdate()), 0)");
                // The first drug gets a new price of 130.00 and an older one of 90.00 that must
                // not win. The second drug gets a price of 0. The third gets 35.00, but it does
                // not take online prices.
                Forms.Central("insert into ODB_DrugPrice (NDC, AWP, UpdatedDate) values ('00071-0155-23', '130.00', getdate()), ('00093-7180-01', '0', getdate()), " +
                    "('00378-1800-01', '35.00', getdate()), ('00071-0155-23', '90.00', dateadd(day, -5, getdate()))");

                // Runs the price update job once.
                Forms.Call(form, "ODBPriceUpdate");
            }

            // Only the first drug changes. The second keeps 20.00 because its new price is 0, and
            // the third keeps 30.00 because it does not take online prices.
            Assert.Equal(new object[] { "130.00", "20.00", "30.00" }, DB.GetData("select Drug_AWP from rx_drug order by RecordID").Rows.Cast<DataRow>().Select(r => r[0]).ToArray());
            // Exactly one update is logged locally, with the NDC stored without dashes.
            Assert.Equal(new object[] { "00071015523", "130.00", "ODB Price Update Service" }, DB.GetData("select NDC, AWP, CreatedBy from ODB_PriceUpdate").Rows.Cast<DataRow>().Single().ItemArray);
            Assert.Equal(new object[] { "100.00", "130.00", "PRICE UPDATE FROM ODB" }, DB.GetData("select OldAWP, NewAWP, PriceChangedBy from Rx_DrugPriceChangedHistory").Rows[0].ItemArray);
            // The central pharmacy row is stamped with today's date and a count of one updated
            // drug.
            DataRow pharmacy = Forms.Central("select LastUpdateDate, LastUpdatedNoOfDrug from ODB_PriceUpdate_Pharmacy").Rows[0];
            Assert.Equal(DateTime.Today, ((DateTime)pharmacy[0]).Date);
            Assert.Equal(1, Convert.ToInt32(pharmacy[1]));
        }

        [Fact]
        public void MasterDrugDataFillsTheIngredientsAndTheLexiTables()
        {
            using (frmBelmeRixService form = Forms.Start())
            {
                // Clears every local table the job fills, so the results below come from this run
                // alone.
                DB.GetData("delete from DrugDBUpdateStatus; delete from Lexi_CORE_GENDRUG_INGREDIENT; delete from LEXI_ALLERGY_CLASS; delete from LEXI_DRUGINT_INTERACTION_GENDRUG; delete from LEXI_ALLERGY_CLASS_MAP; delete from LEXI_DRUGINT_SEVERITY");
                // Moves the install date ten days back, earlier than the LastModified of every
                // central master row.
                DB.GetData("update RX_PhrmRxProsessing set SwInstalledDate=dateadd(day, -10, getdate())");
                Forms.Central("delete from MasterDrugDB; delete from Lexi_CORE_GENDRUG_INGREDIENT; delete from LEXI_ALLERGY_CLASS; delete from LEXI_DRUGINT_INTERACTION_GENDRUG; delete from LEXI_ALLERGY_CLASS_MAP; delete from LEXI_DRUGINT_SEVERITY");
                // Four master rows: two with a drug id and RecordStatus 2, one with an empty drug
                // id, and one with RecordStatus 1.
                Forms.Central("insert into MasterDrugDB (DrugNDCID, Lexi_Drug_ID, DrugName, DrugClass, RecordStatus, LastModified) values " +
                    "('00071015523', 'd00001', 'LIPITOR 10MG TAB', 'R', 2, getdate()), ('00093718001', 'd00002', 'OXYCODONE 5MG TAB', 'CII', 2, getdate()), " +
                    "('00378180001', '', 'NO LEXI ID', 'R', 2, getdate()), ('00378180002', 'd00003', 'OLD RECORD', 'R', 1, getdate())");
                // Ingredients for the three drug ids. The one for d00003 belongs to the
                // RecordStatus 1 row.
                Forms.Central("insert into Lexi_CORE_GENDRUG_INGREDIENT (DRUG_ID, INGREDIENT_DRUG_ID, CREATE_DATE, UPDATE_DATE) values " +
                    "('d00001', 'i10001', getdate(), getdate()), ('d00002', 'i10002', getdate(), getdate()), ('d00002', 'i10003', getdate(), getdate()), ('d00003', 'i10004', getdate(), getdate())");
                Forms.Central("insert into LEXI_ALLERGY_CLASS (ALLERGY_CLASS_ID, update_date) values ('a1', getdate()), ('a2', getdate())");
                Forms.Central("insert into LEXI_DRUGINT_INTERACTION_GENDRUG (DRUG_ID_1, DRUG_ID_2, DRUG_INTERACTION_ID, update_date) values ('d00001', 'd00002', 'x1', getdate())");
                // A month-old local a1 class, which the central copy of today should replace.
                DB.GetData("insert into LEXI_ALLERGY_CLASS (ALLERGY_CLASS_ID, update_date) values ('a1', dateadd(day, -30, getdate()))");
                // A class's two map rows, replacing its old one; a severity changed later the same day.
                Forms.Central("insert into LEXI_ALLERGY_CLASS_MAP (ALLERGY_CLASS_ID, update_date) values ('a1', getdate()), ('a1', getdate())");
                DB.GetData("insert into LEXI_ALLERGY_CLASS_MAP (ALLERGY_CLASS_ID, update_date) values ('a1', dateadd(day, -30, getdate()))");
                // The local severity is one minute older than the central one inserted next, so
                // the central one should replace it.
                DB.GetData("insert into LEXI_DRUGINT_SEVERITY (INT_SEVERITY_ID, update_date) values ('s1', dateadd(minute, -1, getdate()))");
                Forms.Central("insert into LEXI_DRUGINT_SEVERITY (INT_SEVERITY_ID, update_date) values ('s1', getdate())");

                // Runs the master drug update once.
                Forms.Call(form, "AutomaticDrugUpdate_Once");
            }

            // Only the ingredients of d00001 and d00002 arrive, and the one for d00003 does not.
            // "order by 1" sorts on the joined text.
            Assert.Equal(new[] { "d00001 i10001", "d00002 i10002", "d00002 i10003" }, DB.GetData("select DRUG_ID + ' ' + INGREDIENT_DRUG_ID from Lexi_CORE_GENDRUG_INGREDIENT order by 1").Rows.Cast<DataRow>().Select(r => (string)r[0]).ToArray());
            DataTable allergyClasses = DB.GetData("select ALLERGY_CLASS_ID, update_date from LEXI_ALLERGY_CLASS order by ALLERGY_CLASS_ID");
            // The new class a2 is added, and a1 now carries today's date instead of the month-old
            // one.
            Assert.Equal(new object[] { "a1", "a2" }, allergyClasses.Rows.Cast<DataRow>().Select(r => r[0]).ToArray());
            Assert.Equal(DateTime.Today, ((DateTime)allergyClasses.Rows[0][1]).Date);
            Assert.Equal("x1", Forms.Value("select DRUG_INTERACTION_ID from LEXI_DRUGINT_INTERACTION_GENDRUG where DRUG_ID_1='d00001' and DRUG_ID_2='d00002'"));
            // The two central map rows of a1 replace the local one, so exactly two rows remain,
            // both dated today.
            Assert.Equal(new object[] { DateTime.Today, DateTime.Today }, DB.GetData("select update_date from LEXI_ALLERGY_CLASS_MAP where ALLERGY_CLASS_ID='a1'").Rows.Cast<DataRow>().Select(r => (object)((DateTime)r[0]).Date).ToArray());
            DateTime changed = (DateTime)Forms.Central("select update_date from LEXI_DRUGINT_SEVERITY").Rows[0][0];
            // The local value equals the central one cut to whole seconds. Removing Ticks %
            // TicksPerSecond takes a time such as 10:15:30.734 down to 10:15:30.000.
            Assert.Equal(changed.AddTicks(-(changed.Ticks % TimeSpan.TicksPerSecond)), Forms.Value("select update_date from LEXI_DRUGINT_SEVERITY"));
            // The job leaves a single status row: a total of 3, today's date, and IsUpdating back
            // at 0.
            DataTable status = DB.GetData("select TotalUpdated, LastUpdatedDate, IsUpdating from DrugDBUpdateStatus");
            Assert.Equal(new object[] { 3, DateTime.Today, 0 }, status.Rows.Cast<DataRow>().Single().ItemArray);
        }

        /// <summary>
        /// Empties a central price table and refills it with the given value tuples, in the column
        /// order written here. The table name is joined into the SQL as text.
        /// </summary>
        static void MedispanRows(string table, string rows)
        {
            Forms.Central("delete from " + table);
            Forms.Central("insert into " + table + " (NDC, Class, Indicator, Status, Drug, Mfg, DosageForm, Strength, Strenghth_UOM, UOM, GenericStatus, PkgSize, Pkg_Qty, last_change_date, AWP_A, AWP_W, AWP_H, AWP_U, AWP_D) values " + rows);
        }

        [Fact]
        public void FullMedispanPricesReachTheDrugsAndTheCentralLog()
        {
            using (frmBelmeRixService form = Forms.Start())
            {
                // Clears the local price tables and nulls MedispanUpdateDate, so the date checked
                // at the end is the one this run sets.
                DB.GetData("delete from rx_drug; delete from pos_oneclickitem; delete from Rx_DrugPriceChangedHistory; delete from Medispan_FullPrice; update RX_Pharmacy set MedispanUpdateDate=null");
                // The last drug shares the first one's NDC but doesn't take online prices.
                DB.GetData("insert into rx_drug (NDC_ProductID, Drug_AWP, UpdateAWPOnline, Active_Drug) values ('00071-0155-23', '100.00', 1, 1), ('00093-7180-01', '20.00', 1, 1), ('00378-1800-01', '30.00', 1, 0), ('00071-0155-23', '100.00', 0, 1)");
                Forms.Central("delete from MedispanPriceUpdate");
                // Three price rows. The first is status A with an AWP of 140.456. The second is
                // status I. The third is status A, but its local drug is inactive.
                MedispanRows("Medispan_FullPrice",
                    "('00071015523', 'R', 'R', 'A', 'LIPITOR', 'PFIZER', 'TAB', '10', 'MG', 'EA', 'B', '90', '1', dateadd(day, -1, getdate()), '140.456', '1', '1', '1', '1'), " +
                    "('00093718001', 'R', 'R', 'I', 'OXYCODONE', 'TEVA', 'TAB', '5', 'MG', 'EA', 'G', '100', '1', dateadd(day, -1, getdate()), '55.00', '1', '1', '1', '1'), " +
                    "('00378180001', 'R', 'R', 'A', 'METFORMIN', 'MYLAN', 'TAB', '500', 'MG', 'EA', 'G', '100', '1', dateadd(day, -1, getdate()), '12.00', '1', '1', '1', '1')");

                // true runs the full-price path. The next test passes false for the incremental
                // table.
                Forms.Call(form, "SaveMedispanPriceDataToDrugDB", true);
            }

            // 140.456 is rounded to 140.46 for the first drug. The others keep their prices: the
            // second because its status is I, the third because the drug is inactive, and the
            // fourth because it does not take online prices.
            Assert.Equal(new object[] { "140.46", "20.00", "30.00", "100.00" }, DB.GetData("select Drug_AWP from rx_drug order by RecordID").Rows.Cast<DataRow>().Select(r => r[0]).ToArray());
            Assert.Equal(new object[] { "100.00", "140.46", "DRUG PRICE UPDATE FROM MEDISPAN" }, DB.GetData("select OldAWP, NewAWP, PriceChangedBy from Rx_DrugPriceChangedHistory").Rows.Cast<DataRow>().Single().ItemArray);
            // Of the three full-price rows, only the one that reached a drug is flagged Updated.
            Assert.Equal(1, Convert.ToInt32(Forms.Value("select count(*) from Medispan_FullPrice where Updated=1")));
            Assert.Equal(DateTime.Today, ((DateTime)Forms.Value("select MedispanUpdateDate from RX_Pharmacy")).Date);
            DataRow log = Forms.Central("select ExecutedBy, TotalData, Remark from MedispanPriceUpdate").Rows.Cast<DataRow>().Single();
            // The central log names the pharmacy in capitals and reports 1 applied item. The
            // remark's "out of 2" matches the two status-A rows.
            Assert.Equal(new object[] { "MAIN STREET PHARMACY", 1, "Total 1 Active Items Received In Medispan_FullPrice out of 2" }, log.ItemArray);
        }

        [Fact]
        public void IncrementalMedispanPricesReachTheItemsTheyMatch()
        {
            using (frmBelmeRixService form = Forms.Start())
            {
                // Clears the drugs, the items and the local incremental table.
                DB.GetData("delete from rx_drug; delete from pos_oneclickitem; delete from Medispan_IncrementalPrice");
                // Two items share a UPC. Only the first takes online prices.
                DB.GetData("insert into pos_oneclickitem (UPC, Price, Is_Active, UpdateAWPOnline) values ('012345678905', '3.99', 1, 1), ('012345678905', '3.49', 1, 0)");
                Forms.Central("delete from MedispanPriceUpdate");
                // One row matches the UPC, and one has an NDC that nothing local carries.
                MedispanRows("Medispan_IncrementalPrice",
                    "('012345678905', 'O', 'O', 'A', 'BANDAGES', 'ACME', 'BOX', '1', 'EA', 'EA', 'B', '1', '1', getdate(), '5.25', '1', '1', '1', '1'), " +
                    "('99999999999', 'R', 'R', 'A', 'UNKNOWN', 'NONE', 'TAB', '1', 'MG', 'EA', 'G', '1', '1', getdate(), '9.00', '1', '1', '1', '1')");

                Forms.Call(form, "SaveMedispanPriceDataToDrugDB", false);
            }

            // Only the item that takes online prices gets 5.25. The other keeps 3.49.
            Assert.Equal(new object[] { "5.25", "3.49" }, DB.GetData("select Price from pos_oneclickitem order by RecordID").Rows.Cast<DataRow>().Select(r => r[0]).ToArray());
            // The remark names the incremental table: one item applied out of two status-A rows.
            Assert.Equal("Total 1 Active Items Received In Medispan_IncrementalPrice out of 2", Forms.Central("select Remark from MedispanPriceUpdate").Rows[0][0]);
        }

        /// <summary>
        /// Builds a date in the given year with today's month and day, as text. On a leap day it
        /// uses the 28th, because the given year may not have a 29th; Birthday(1950) then gives
        /// 1950-02-28.
        /// </summary>
        static string Birthday(int year)
        {
            return new DateTime(year, DateTime.Today.Month, DateTime.Today.Day == 29 && DateTime.Today.Month == 2 ? 28 : DateTime.Today.Day).ToString("yyyy-MM-dd");
        }

        [Fact]
        public void BirthdayWishesGoToThePhoneSystemForThePatientsWhoTakeCalls()
        {
            // Removes the old log, so the lines read below are only this test's requests.
            File.Delete(Forms.RunFile("phone.log"));
            using (frmBelmeRixService form = Forms.Start())
            {
                DB.GetData("delete from RX_Patient");
                // Four patients. Two have a birthday today and take calls (NexIpTel 1). The third
                // has a birthday but does not take calls. The fourth has no birthday today.
                DB.GetData("insert into RX_Patient (FName, LName, Pname, phone, dob, status, NexIpTel) values " +
                    "('Ann', 'Lee', 'Lee, Ann', '512-555-0111', '" + Birthday(1950) + "', 1, 1), ('Bob', 'Ray', 'Ray, Bob', '5125550122', '" + Birthday(1960) + "', 1, 1), " +
                    "('Cy', 'Fox', 'Fox, Cy', '5125550133', '" + Birthday(1970) + "', 1, 0), ('Di', 'Orr', 'Orr, Di', '5125550144', '1970-01-01', 1, 1)");

                // Sends the birthday wish transaction to the phone system.
                Forms.Call(form, "SendNexiptelOutgoingMessage", "BirthdayWish");
            }

            // The log holds one line per request, so the two lines are the two patients who have a
            // birthday and take calls.
            string[] requests = File.ReadAllLines(Forms.RunFile("phone.log"));
            Assert.Equal(2, requests.Length);
            Assert.All(requests, r => Assert.Contains("\"apiKey\": \"phonekey\"", r));
            Assert.All(requests, r => Assert.Contains("\"transactionType\": \"BirthdayWish\"", r));
            // The first request's number has lost its dashes, and the first name is sent in lower
            // case.
            Assert.Contains("\"phoneNumber\": \"5125550111\",  \"firstName\": \"ann\"", requests[0]);
            Assert.Contains("\"phoneNumber\": \"5125550122\"", requests[1]);
        }

        [Fact]
        public void PatientTextsGoToTheSmsProviderAndAreRecorded()
        {
            // Removes the old log, so the six lines read below are only this test's requests.
            File.Delete(Forms.RunFile("sms.log"));
            using (frmBelmeRixService form = Forms.Start())
            {
                DB.GetData("delete from RX_Patient; delete from rx_process; delete from Rx_SentSMS");
                // Sets today as the promotional schedule. The birthday message holds quotes and a
                // newline, to check how the text is escaped in the request.
                DB.GetData("update Rx_SMSSetting set promotionalmessageschedule='" + Today + "', BirthdayMessage='Happy \"birthday\"\nfrom Main Street Pharmacy!'");
                // Five patients. The third has a seven-digit phone number, and the fifth has SMS
                // 0. Neither of them gets any text.
                DB.GetData("insert into RX_Patient (FName, LName, Pname, phone, dob, status, SMS) values " +
                    "('Ann', 'Lee', 'Lee, Ann', '512-555-0111', '" + Birthday(1950) + "', 1, 1), ('Bob', 'Ray', 'Ray, Bob', '5125550122', '1960-01-01', 1, 1), " +
                    "('Cy', 'Fox', 'Fox, Cy', '555-0133', '" + Birthday(1970) + "', 1, 1), ('Di', 'Orr', 'Orr, Di', '5125550144', '1970-01-01', 1, 1), " +
                    "('Ed', 'Poe', 'Poe, Ed', '5125550155', '" + Birthday(1980) + "', 1, 0)");
                // Bob's fill waits to be picked up; Di's was filled a week ago (DaysAfterFill 7).
                DB.GetData("insert into rx_process (PatientID, insuranceplanid, rxstatus, Dispense_Status, fill_date, IsRefill) " +
                    "select RecordID, 0, 3, 2, '" + Today + "', 1 from RX_Patient where FName='Bob' union all " +
                    "select RecordID, 0, 1, 1, '" + DateTime.Today.AddDays(-7).ToString("yyyy-MM-dd") + "', 0 from RX_Patient where FName='Di'");

                // The four jobs run in this order, and the Rx_SentSMS rows checked below follow
                // it: one will-call text, one birthday text, three promotional texts, and one
                // review request.
                Forms.Call(form, "sentWillCallMessage");
                Forms.Call(form, "sentPatientDOBMessage");
                Forms.Call(form, "sentPramotionalMessage");
                Forms.Call(form, "sendCustomerReviewMessage");
                // Puts the plain birthday message back for later tests.
                DB.GetData("update Rx_SMSSetting set BirthdayMessage='Happy birthday from Main Street Pharmacy!'");
            }

            DataTable sent = DB.GetData("select MessageType, FirstName, MobilePhone, IsSent from Rx_SentSMS order by RecordID");
            // The patient with a seven-digit number gets no birthday text although it is their
            // birthday. Every number is stored as digits only.
            Assert.Equal(new[] { "3 Bob 5125550122 1", "7 Ann 5125550111 1", "8 Ann 5125550111 1", "8 Di 5125550144 1", "8 Bob 5125550122 1", "14 Di 5125550144 1" },
                sent.Rows.Cast<DataRow>().Select(r => string.Join(" ", r.ItemArray)).ToArray());
            string[] requests = File.ReadAllLines(Forms.RunFile("sms.log"));
            Assert.Equal(6, requests.Length);
            // The second request is the birthday text, with its quotes and newline escaped as \"
            // and \n.
            Assert.Contains("\"MessageText\":\"Happy \\\"birthday\\\"\\nfrom Main Street Pharmacy!\"", requests[1]);
            Assert.All(requests, r => Assert.Contains("\"APIKey\":\"smskey\",\"Username\":\"smsuser\"", r));
        }

        [Fact]
        public void NoTextIsSentWithoutAnApiKey()
        {
            File.Delete(Forms.RunFile("sms.log"));
            using (frmBelmeRixService form = Forms.Start())
            {
                DB.GetData("delete from RX_Patient; delete from Rx_SentSMS");
                DB.GetData("insert into RX_Patient (FName, LName, Pname, phone, dob, status, SMS) values ('Ann', 'Lee', 'Lee, Ann', '5125550111', '" + Birthday(1950) + "', 1, 1)");
                // Empties the API key. The finally puts back the key the other tests expect.
                DB.GetData("update Rx_SMSSetting set APIKey=''");
                try
                {
                    Forms.Call(form, "sentPatientDOBMessage");
                }
                finally
                {
                    DB.GetData("update Rx_SMSSetting set APIKey='smskey'");
                }
            }

            // Neither a recorded text nor a request file exists: without a key, nothing is sent or
            // logged.
            Assert.Equal(0, Convert.ToInt32(Forms.Value("select count(*) from Rx_SentSMS")));
            Assert.False(File.Exists(Forms.RunFile("sms.log")));
        }
    }
}
