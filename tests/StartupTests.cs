using System.IO;
using System.Windows.Forms;
using GarvaRen;
using GarvaRen.Class;
using Xunit;

namespace GarvaRen.Tests
{
    public class StartupTests
    {
        [Fact]
        public void FormLoadsWithoutADatabaseAndLogsTheFailure()
        {
            File.Delete(Errorlog.LogFile);
            using (frmBelmeRixService form = new frmBelmeRixService())
            {
                form.Show();
                Application.DoEvents();

                Assert.True(form.Visible);
            }

            string log = File.ReadAllText(Errorlog.LogFile);
            Assert.Contains("BelmeRixWCFService | OnLoad | ", log);
            Assert.Contains("SqlException", log);
        }
    }
}
