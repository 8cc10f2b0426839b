/*
 * Tests LicenseForm's licence button with keys that must be refused. PressLicense presses the
 * button with a key typed in. A WinForms timer closes each message box the click opens and
 * collects the box's string fields by reflection. StoredKey reads InstKey from
 * HKCU\Software\PelveTra, so a null result shows no key was saved.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace PelveTra.Tests
{
    public class LicenseTests : StandInTest
    {
        /// <summary>
        /// Presses the licence button with the key entered and returns the texts of the message
        /// boxes it opened (each closed as soon as it shows).
        /// </summary>
        private static List<string> PressLicense(LicenseForm form, string key)
        {
            List<string> messages = new List<string>();
            WizardDriver.Field<TextBox>(form, "licenseTextBox").Text = key;
            // A Forms timer ticks on the UI thread, and a modal box pumps messages, so ticks still
            // run while PerformClick is blocked.
            Timer timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                foreach (Form open in Application.OpenForms.Cast<Form>().Where(f => f != form && f.Visible).ToList())
                {
                    // Every string field is collected, so the list can hold nulls and non-message
                    // text; callers search it.
                    foreach (FieldInfo field in open.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                    {
                        if (field.FieldType == typeof(string))
                            messages.Add((string)field.GetValue(open));
                    }
                    // Closing the box ends its modal loop, so PerformClick can return.
                    open.Close();
                }
            };
            timer.Start();
            WizardDriver.Field<Button>(form, "licenseBtn").PerformClick();
            timer.Stop();
            timer.Dispose();
            return messages;
        }

        private static object StoredKey()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\PelveTra"))
            {
                // The result is null when either the subkey or the value is absent.
                return key == null ? null : key.GetValue("InstKey");
            }
        }

        [Fact]
        public void ABlankKeyIsIgnored()
        {
            UiThread.Run(() =>
            {
                using (LicenseForm form = new LicenseForm())
                {
                    form.Show();
                    // A whitespace-only key opens no box, and the form stays open without success.
                    Assert.Empty(PressLicense(form, "   "));
                    Assert.False(form.isLicenseSucceed);
                    Assert.True(form.Visible);
                }
                Assert.Null(StoredKey());
            });
        }

        [Fact]
        public void AWrongKeyAndADegradedKeyAreRefused()
        {
            UiThread.Run(() =>
            {
                using (LicenseForm form = new LicenseForm())
                {
                    form.Show();
                    // Both keys are expected to be refused with the same message, including the
                    // one padded with spaces.
                    foreach (string key in new[] { "AAAAA-BBBBB-CCCCC-DDDDD", " wdni8-vwbux-8et3t-k4ih2 " })
                    {
                        List<string> messages = PressLicense(form, key);
                        Assert.Contains(messages, m => m != null && m.StartsWith("Invalid license key."));
                        Assert.False(form.isLicenseSucceed);
                    }
                }
                // No refused key is written to the registry.
                Assert.Null(StoredKey());
            });
        }
    }
}
