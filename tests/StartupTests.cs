/*
 * Checks what the form's load reads at start. With SQL Server stopped, the form still shows and
 * the load logs a SqlException. With a database, the load fills GlobalVariables, the labels and
 * the port and flag fields from the pharmacy and settings tables. A second start after the rows
 * change has to show the new values, so nothing is kept from the first load.
 */
using System;
using System.IO;
using GarvaRen;
using GarvaRen.Class;
using GlobalData;
using Xunit;

namespace GarvaRen.Tests
{
    public class StartupTests
    {
        // Run by tests/run while the SQL Server stand-in is stopped.
        [Fact, Trait("Database", "none")]
        public void FormLoadsWithoutADatabaseAndLogsTheFailure()
        {
            // Deleting the log first means the assertions below see only this start's entries.
            File.Delete(Errorlog.LogFile);
            using (frmBelmeRixService form = Forms.Start())
            {
                Assert.True(form.Visible);
            }

            string log = File.ReadAllText(Errorlog.LogFile);
            Assert.Contains("BelmeRixWCFService | OnLoad | ", log);
            Assert.Contains("SqlException", log);
        }

        [Fact]
        public void OnLoadReadsThePharmacyAndTheSettingsAgainAtEachStart()
        {
            using (frmBelmeRixService form = Forms.Start())
            {
                // The stored name is Main Street Pharmacy, so the name is upper-cased on load.
                Assert.Equal("MAIN STREET PHARMACY", GlobalVariables.PharmacyName);
                Assert.Equal("4512345", GlobalVariables.PharmacyNCPDP);
                Assert.Equal("100 Main Street , Austin , TX-78701", GlobalVariables.PharmacyAddress);
                // The stored digits 5125550100 are formatted as (512) 555-0100, and the fax number
                // follows in the same pattern.
                Assert.Equal("Ph #  (512) 555-0100   Fax #  (512) 555-0101", GlobalVariables.PharmacyPhone);
                // The client id label shows the pharmacy NCPDP.
                Assert.Equal("4512345", Forms.Text(form, "lblClientID"));
                Assert.Equal("net.tcp://127.0.0.1:8523/HLSService", Forms.Text(form, "lblEndpoint"));
                Assert.Equal(8531, Forms.Field(form, "ElderMarkRecvPortNo"));
                Assert.Equal(true, Forms.Field(form, "IsEldermarkLive"));
                Assert.Equal(8532, Forms.Field(form, "YardiPortNo"));
                Assert.Equal(8533, Forms.Field(form, "QuickMarkRecvPortNo"));
                Assert.Equal(8534, Forms.Field(form, "AutomationRecvPortNo"));
                Assert.Equal(8535, Forms.Field(form, "ScriptProRecvPortNo"));
                Assert.Equal(8536, Forms.Field(form, "VividRecvPortNo"));
                Assert.Equal(8537, Forms.Field(form, "NexiptelRecvPortNo"));
                Assert.Equal(true, Forms.Field(form, "IsIVRActive"));
                Assert.Equal(8530, Forms.Field(form, "IVRPortAddress"));
            }

            // A blank IVR port leaves the IVR listener off, and the rest of the start goes on.
            DB.GetData("update RX_Pharmacy set NCPDP='7654321', Name='Oak Pharmacy', Phone='5125550199'; update RX_Miscellaneous set IVRPortAddress=''");
            try
            {
                using (frmBelmeRixService form = Forms.Start())
                {
                    // A blank port reads as 0, and the start continues, as the next assertions
                    // show.
                    Assert.Equal(0, Forms.Field(form, "IVRPortAddress"));
                    Assert.Equal("7654321", Forms.Text(form, "lblClientID"));
                    Assert.Equal("OAK PHARMACY", GlobalVariables.PharmacyName);
                    // Only the phone changed, so only its start is compared. The fax part still
                    // holds the old number.
                    Assert.StartsWith("Ph #  (512) 555-0199", GlobalVariables.PharmacyPhone);
                }
            }
            finally
            {
                // Restores the seeded pharmacy and IVR port, which the other tests assert on.
                DB.GetData("update RX_Pharmacy set NCPDP='4512345', Name='Main Street Pharmacy', Phone='5125550100'; update RX_Miscellaneous set IVRPortAddress='8530'");
            }
        }
    }
}
