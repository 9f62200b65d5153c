/*
 * The scan screen's licence and server rows and its buttons. A stored key is activated against
 * the licence server under the data host; in Buy mode a typed code is checked as it is typed and
 * activated when submitted, and only a key the server accepts is stored for the unit. The server's
 * settings give the server row; the fault button offers to close the programs that hold the watch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace App
{
    public sealed partial class MainForm : Form
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

        /// <summary>
        /// The server's settings as a dictionary, or null when it cannot be reached or answers
        /// with something else.
        /// </summary>
        private async Task<Dictionary<string, object>> LoadServerSettingsAsync()
        {
            try
            {
                string text = await Http.GetStringAsync(Images.FileCache.SourceUrl + "settings");
                return JsonSerializer.DeserializeObject(text) as Dictionary<string, object>;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Asks the licence server whether the key licenses the unit. An accepted key gives Pro,
        /// keeps the server's token and is stored for the unit; a refusal or any failure gives
        /// None. The checklist is evaluated again either way. Returns the server's message, or why
        /// it could not be asked.
        /// </summary>
        private async Task<string> ActivateLicenceAsync(string unitId, string deviceName, string key)
        {
            bool granted = false;
            string message;
            try
            {
                string body = JsonSerializer.Serialize(new Dictionary<string, object> { ["unit"] = unitId, ["device"] = deviceName, ["key"] = key, ["product"] = ProductCode });
                using (HttpResponseMessage response = await Http.PostAsync(Images.FileCache.SourceUrl + "licence/activate", new StringContent(body, Encoding.UTF8, "application/json")))
                {
                    Dictionary<string, object> answer = JsonSerializer.DeserializeObject(await response.Content.ReadAsStringAsync()) as Dictionary<string, object>;
                    granted = response.IsSuccessStatusCode && answer != null && answer.TryGetValue("granted", out object value) && value is bool ok && ok;
                    message = answer != null && answer.TryGetValue("message", out object text) ? text as string : null;
                    if (granted)
                    {
                        SetCachedToken(answer.TryGetValue("token", out object token) ? token as string : null);
                        ProtectedSettings.SetValue(Localization.Strings.bg() + unitId, key);
                    }
                }
            }
            catch (Exception ex)
            {
                message = "The licence server could not be reached: " + ex.Message;
            }
            if (lastUnitId == unitId)
                licenceState = granted ? BootLic.Pro : BootLic.None;
            UpdateBootState();
            return message;
        }

        /// <summary>
        /// The server's token, while it is less than a day old.
        /// </summary>
        private string GetCachedToken()
        {
            return cachedToken != null && DateTime.UtcNow - cachedTokenTime < TimeSpan.FromDays(1) ? cachedToken : null;
        }

        private void SetCachedToken(string token)
        {
            cachedToken = token;
            cachedTokenTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Submits the code typed in Buy mode: an incomplete code only gets a hint; a complete one
        /// is activated for the connected unit, and a refusal shows the server's answer under the
        /// code.
        /// </summary>
        private async void SubmitCodeAsync()
        {
            if (scanView?.CurrentMode != ScanView.Mode.Buy || watch?.UnitId == null)
                return;
            string code = scanView.CodeBox.GetCode();
            if (code.Length < scanView.CodeBox.CodeLength)
            {
                ShowHint(string.Format("Enter all {0} characters of the code.", scanView.CodeBox.CodeLength), UiTheme.AccentYellow);
                return;
            }
            licenceState = BootLic.Checking;
            UpdateBootState();
            string answer = await ActivateLicenceAsync(watch.UnitId, watch.DeviceName, code);
            if (licenceState != BootLic.Pro)
                ShowHint(answer ?? "The code was not accepted.", UiTheme.AccentRed);
        }

        /// <summary>
        /// The hint under the code box; an empty text gives the view's own hint back.
        /// </summary>
        private void ShowHint(string text, Color color)
        {
            if (scanView == null)
                return;
            scanView.HintLabel.Text = text;
            scanView.HintLabel.ForeColor = color;
            scanView.UpdateState();
        }

        /// <summary>
        /// As the code is typed, an earlier answer gives way to the view's own hint.
        /// </summary>
        private void OnCodeTextChanged(object sender, EventArgs e)
        {
            ShowHint(string.Empty, UiTheme.TextMuted);
        }

        private void OnSubmitClicked(object sender, EventArgs e)
        {
            SubmitCodeAsync();
        }

        /// <summary>
        /// The recovery offered when other programs hold the watch: each of them is asked to close
        /// its window, and the probe runs again with a new grace period.
        /// </summary>
        private async void OnRecoverClickedAsync(object sender, EventArgs e)
        {
            foreach (Process other in SecurityProbe.GetOtherProcesses().SelectMany(Process.GetProcessesByName))
                try { other.CloseMainWindow(); } catch { }
            await Task.Delay(2000);
            firstDeviceSeenUtc = DateTime.MinValue;
            RefreshStatusAsync();
        }

        /// <summary>
        /// Waits up to 30 seconds for a watch to report its unit code, and returns the code or the
        /// no-unit placeholder.
        /// </summary>
        internal async Task<string> WaitForCodeAsync()
        {
            for (int i = 0; i < 60 && watch?.UnitId == null; i++)
                await Task.Delay(500);
            return watch?.UnitId ?? Localization.Strings.n();
        }
    }
}
