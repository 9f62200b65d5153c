/*
 * The start: the scan checklist follows the probe and the watch as EvaluateBoot decides, and the
 * hand-over to the wizard opens Welcome, from where every step's page builds.
 */
using System;
using System.Windows.Forms;
using Xunit;

namespace App.Tests
{
    public class StartTests
    {
        [Fact]
        public void Checklist_reaches_the_unit_model_and_space_rows_of_the_connected_watch()
        {
            using (var h = new FormHarness())
            {
                MainForm form = h.Show(ready: true);
                // Rows read Title=Detail, then bz and the state; the titles are featureCodes' names.
                string[] rows = { "Hw=BsbzOk", "Hx=" + h.UnitId + "bzOk", "HY=AYN P0L", "Hy=511 KBbDbdbzWarn", "Hz=BkbzOk" };
                Assert.True(FormHarness.Pump(() => Array.TrueForAll(rows, form.GetStateSummary().Contains), 60), form.GetStateSummary());
                string summary = form.GetStateSummary();
                Assert.Contains("HZ=bNbzWarn", summary);   // no stored key: unlicensed
            }
        }

        [Fact]
        public void Without_a_watch_the_usb_row_waits()
        {
            using (var h = new FormHarness(connectWatch: false))
            {
                MainForm form = h.Show(ready: true);
                Assert.True(FormHarness.Pump(() => form.GetStateSummary().Contains("Hw=BDbzBusy"), 60), form.GetStateSummary());
                Assert.Contains("Hx=BAbzPending", form.GetStateSummary());
            }
        }

        [Fact]
        public void Hand_over_reaches_welcome_and_every_step_builds_its_page()
        {
            using (var h = new FormHarness())
            {
                h.Show(ready: true);
                h.Call("SwitchMode", new object[] { null });
                Assert.Equal(Step.Welcome, h.Get<Step>("currentStep"));
                Assert.Null(h.Get<ScanView>("scanView"));
                foreach (Step step in Enum.GetValues(typeof(Step)))
                {
                    h.Call("OnStepSelected", step);
                    Assert.Equal(step, h.Get<Step>("currentStep"));
                    Assert.NotEmpty(h.Get<Panel>("pagePanel").Controls);
                }
            }
        }
    }
}
