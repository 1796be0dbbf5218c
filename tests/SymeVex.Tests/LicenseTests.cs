/*
 * Checks how the online edition starts when Harness.Start is told not to press "Continue in Demo",
 * so the licence dialog stays open for the test to answer or leave. Each path that needs the
 * accounts server must end with the licence still Demo and no Studio tier: a browser login, a
 * licence-number check and a stored token. The last test checks that the Demo layer limit holds.
 */
using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using SymeVex.License;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace SymeVex.Tests
{
    public class LicenseTests : OwnConfigFolder
    {
        /// <summary>The online edition starts as Demo and asks for a login; an account login, with this test as the
        /// browser that comes back to the loopback callback, ends in the network-error path since the accounts server
        /// cannot be reached, and no tier is granted.</summary>
        [Fact]
        public void OnlineStartsAsDemoAndABrowserLoginEndsInTheNetworkErrorPath()
        {
            string opened = null;
            // The handler keeps the text after the 21-character prefix "Application.OpenURL: ",
            // which is how the test catches the URL the program asks to open.
            Application.LogCallback onLog = (message, _, _) =>
            {
                if (message.StartsWith("Application.OpenURL: ")) opened = message.Substring(21);
            };
            Application.logMessageReceived += onLog;
            try
            {
                Harness.Start(continueInDemo: false);
                var license = LicenseManager.Instance;
                Assert.Equal(LicenseEdition.Online, LicenseManager.Edition);
                Assert.Equal(LicenseType.Demo, license.CurrentLicense);
                Assert.False(LicenseManager.HasStudio);

                Assert.True(license.NeedsLicenseDialog);
                Answer("Log in with SymeVex account / Subscribe");
                Harness.Until(() => opened != null);
                // return_to is escaped inside the opened URL, so it is unescaped before use. state
                // is kept as it is, since it goes straight back into a query string.
                string returnTo = Uri.UnescapeDataString(Regex.Match(opened, "return_to=([^&]+)").Groups[1].Value);
                string state = Regex.Match(opened, "state=([^&]+)").Groups[1].Value;
                Assert.StartsWith("http://127.0.0.1:", returnTo);

                using var browser = new HttpClient();
                // The test plays the browser here: it calls the loopback callback with a made-up
                // one-time code and the state it was given.
                Task<string> callback = browser.GetStringAsync(returnTo + "?code=one-time-code&state=" + state);
                // The limit is 1200 frames, twice the default, because the login has to try the
                // network and fail before the button appears.
                Harness.Until(() => callback.IsCompleted && ButtonNamed("Log in again") != null, 1200);
                Assert.Contains(Localization.Loc.T("Connection error"), LicenseDialogTexts());
                Assert.Equal(LicenseType.Demo, license.CurrentLicense);
                Assert.False(license.HasAccountSession);
            }
            finally
            {
                // The handler is removed in finally so later tests in the same process stop
                // feeding this closure.
                Application.logMessageReceived -= onLog;
            }
        }

        [Fact]
        public async Task LegacyPixivCheckEndsInTheNetworkErrorPathAndGrantsNothing()
        {
            Harness.Start(continueInDemo: false);
            var check = LicenseManager.Instance.VerifyLicense("12345678");
            // The test runs frames until the check completes; the await only reads the result.
            Harness.Until(() => check.IsCompleted, 1200);
            Assert.Equal(LicenseVerifyResult.NetworkError, await check);
            Assert.Equal(LicenseType.Demo, LicenseManager.Instance.CurrentLicense);
        }

        /// <summary>A stored token is verified again at every start: one whose signature is not the accounts server's
        /// grants nothing, whatever tier, issuer and expiry it claims.</summary>
        [Fact]
        public void StoredTokenWithAForeignSignatureGrantsNothing()
        {
            using var foreignKey = RSA.Create(2048);
            // JWT segments are base64url without padding, so '=' is trimmed, '+' becomes '-' and
            // '/' becomes '_'.
            string Part(string json) => Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            // The payload claims the studio tier, an issuer and an expiry 30 days ahead, so the
            // signature is the only thing that can make the token fail.
            string signingInput = Part("{\"alg\":\"RS256\",\"typ\":\"JWT\"}") + "." +
                Part($"{{\"iss\":\"symevex-accounts\",\"tier\":\"studio\",\"exp\":{DateTimeOffset.UtcNow.AddDays(30).ToUnixTimeSeconds()}}}");
            // RS256 is RSA with PKCS#1 v1.5 padding over SHA-256, signed here with a freshly made
            // 2048-bit key.
            byte[] signature = foreignKey.SignData(Encoding.UTF8.GetBytes(signingInput), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            string token = signingInput + "." + Convert.ToBase64String(signature).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            PlayerPrefs.SetString("SymeVex_License", JsonUtility.ToJson(new LicenseCache { source = "account", tier = "studio", signedToken = token }));
            try
            {
                Harness.Start(continueInDemo: false);
                Assert.Equal(LicenseType.Demo, LicenseManager.Instance.CurrentLicense);
                Assert.False(LicenseManager.HasStudio);
            }
            finally
            {
                // The cached licence is deleted in finally so no later start in this process reads
                // it.
                PlayerPrefs.DeleteKey("SymeVex_License");
            }
        }

        /// <summary>While the licence is Demo the free version's limits hold: a fifth layer is taken back and the
        /// limit is told.</summary>
        [Fact]
        public void DemoKeepsTheFreeVersionsLayerLimit()
        {
            Harness.Start();
            // The test picks the menu item five times; the fifth pick goes past the four-layer
            // limit.
            for (int i = 0; i < 5; i++) ChooseMenu("Layer", "New Layer");
            Harness.Until(() => DialogText() == Localization.Loc.T("The free version of SymeVex is limited to 4 Layers and 2 Group Layers."));
            Assert.Equal(4, UnityEngine.Object.FindFirstObjectByType<Layer.LayerStructureManager>().LayerTree.Count);
        }

        /// <summary>
        /// Joins the text of every label under Root with line breaks, so a Contains check finds a
        /// text anywhere on screen.
        /// </summary>
        static string LicenseDialogTexts() =>
            string.Join("\n", Root.Query<Label>().ToList().ConvertAll(l => l.text));
    }
}
