/*
 * The licence and server rows of the scan checklist: an unlicensed watch enters Buy mode, a typed
 * code goes to the licence server (the stand-in refuses every key) and the mode chip hands over to
 * the wizard; without the server both rows warn.
 */
using System;
using Xunit;

namespace App.Tests
{
    public class LicenceTests
    {
        /// <summary>
        /// Finishes the scan and pumps the message loop until the view reports Buy mode, with a
        /// limit of 30. On a timeout the assertion shows the form's state summary, so a failure
        /// shows where the form stood.
        /// </summary>
        static ScanView BuyMode(FormHarness h, MainForm form)
        {
            var view = h.Get<ScanView>("scanView");
            view.Finish();
            Assert.True(FormHarness.Pump(() => view.CurrentMode == ScanView.Mode.Buy, 30), form.GetStateSummary());
            return view;
        }

        [Fact]
        public void A_typed_code_is_sent_and_refused_and_the_mode_chip_goes_on_to_welcome()
        {
            using (var h = new FormHarness())
            {
                MainForm form = h.Show(ready: true);
                ScanView view = BuyMode(h, form);
                // A three-character code is rejected with the length hint before any request is
                // made.
                view.CodeBox.Text = "ABC";
                h.Call("SubmitCodeAsync");
                Assert.Equal("Enter all 8 characters of the code.", view.HintLabel.Text);
                // An eight-character code changes the hint as soon as the text is set, before any
                // submit.
                view.CodeBox.Text = "ABCD2345";
                Assert.Equal("aj", view.HintLabel.Text);
                // The click handler is called directly with a null sender. While the check is
                // outstanding, the summary shows the busy row and the view has gone back to Scan
                // mode.
                h.Call("OnSubmitClicked", null, EventArgs.Empty);
                Assert.Contains("HZ=bHbzBusy", form.GetStateSummary());
                Assert.Equal(ScanView.Mode.Scan, view.CurrentMode);
                Assert.True(FormHarness.Pump(() => view.HintLabel.Text == "This key is not valid for this watch."), view.HintLabel.Text);
                Assert.Contains("HZ=bNbzWarn", form.GetStateSummary());
                Assert.Equal(ScanView.Mode.Buy, view.CurrentMode);
                // After a refusal the licence state stays None, so nothing is recorded as
                // licensed.
                Assert.Equal(BootLic.None, h.Get<BootLic>("licenceState"));
                // The purchase page drops the scan view and moves the wizard to Welcome.
                h.Call("OpenPurchasePage");
                Assert.Null(h.Get<ScanView>("scanView"));
                Assert.Equal(Step.Welcome, h.Get<Step>("currentStep"));
            }
        }

        [Fact]
        public void Without_the_server_its_row_warns_and_a_code_cannot_be_checked()
        {
            using (var h = new FormHarness(startServer: false))
            {
                MainForm form = h.Show(ready: true);
                Assert.Contains("Hz=BLbzBusy", form.GetStateSummary());
                ScanView view = BuyMode(h, form);
                Assert.True(FormHarness.Pump(() => form.GetStateSummary().Contains("Hz=aqbzWarn")), form.GetStateSummary());
                view.CodeBox.Text = "ABCD2345";
                h.Call("SubmitCodeAsync");
                // Only the start of the hint is compared, because the message goes on past this
                // prefix.
                Assert.True(FormHarness.Pump(() => view.HintLabel.Text.StartsWith("The licence server could not be reached")), view.HintLabel.Text);
                Assert.Contains("HZ=bNbzWarn", form.GetStateSummary());
            }
        }
    }
}
