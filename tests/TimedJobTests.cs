/*
 * Calls the timer handler once and checks that it stamps rx_countrx.ClientConnectRunningTimer with
 * the current time.
 */
using System;
using GarvaRen;
using Xunit;

namespace GarvaRen.Tests
{
    public class TimedJobTests
    {
        [Fact]
        public void EachTickStampsTheHeartbeat()
        {
            using (frmBelmeRixService form = Forms.Start())
            {
                // Clearing the stamp first proves that the value read below was written by this
                // tick.
                DB.GetData("update rx_countrx set ClientConnectRunningTimer=null");

                Forms.Call(form, "timer_DrugPriceUpdate_Tick", form, EventArgs.Empty);

                DateTime stamp = (DateTime)DB.GetData("select ClientConnectRunningTimer from rx_countrx").Rows[0][0];
                // The stamp must fall between two minutes ago and one second from now.
                Assert.InRange(stamp, DateTime.Now.AddMinutes(-2), DateTime.Now.AddSeconds(1));
            }
        }
    }
}
