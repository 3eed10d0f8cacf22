/*
 * Tests the trial license that Licensing keeps in the current user's registry, using reflection to
 * reach its private methods and its static flag. The constructor derives the trial's key from the
 * C: volume serial, encrypts that serial with itself as key, and deletes that key so each test
 * starts with no trial. Tests then either let Licensing create the trial or write one with
 * WriteTrial. They read the stored ciphertexts back through Values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

using EvveTra.Cobalt.Configurator;

namespace EvveTra.Cobalt.Configurator.Tests
{
    /// <summary>
    /// Each test starts from no trial: it deletes that trial's own key under Identities, nothing else.
    /// </summary>
    public class LicensingTests
    {
        /// <summary>
        /// Matches private instance methods, so Call can reach Encrypt, Decrypt and
        /// GetHDDSerialNumber.
        /// </summary>
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        /// <summary>
        /// The order matters: WriteTrial pairs these names with its clear values by index, and the
        /// tests read Values() by the same indexes.
        /// </summary>
        static readonly string[] Fields = { "Default User ID", "Password", "Last User ID", "Hint" };
        readonly Licensing lic = new Licensing();
        readonly string sVol;
        readonly string sTrialKey;

        public LicensingTests()
        {
            sVol = (string)Call("GetHDDSerialNumber", "c:\\");
            sTrialKey = "Identities\\" + Call("Encrypt", sVol, sVol);
            // Passing false means a missing key is no error, which is the normal case on a clean
            // machine.
            Registry.CurrentUser.DeleteSubKeyTree(sTrialKey, false);
            // Marks the warning as already shown, so a failing check in other tests opens no modal
            // box.
            MessageShown(true);
        }

        object Call(string sName, params string[] args)
        {
            // Every argument is typed as string, so GetMethod selects the overload with exactly
            // that many string parameters.
            Type[] types = Array.ConvertAll(args, a => typeof(string));
            return typeof(Licensing).GetMethod(sName, Private, null, types, null).Invoke(lic, args);
        }

        void MessageShown(bool bShown)
        {
            // The flag is static, so it needs no instance and holds for every Licensing in the
            // process.
            typeof(Licensing).GetField("_bMsgShown", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, bShown);
        }

        RegistryKey OpenTrial()
        {
            return Registry.CurrentUser.OpenSubKey(sTrialKey + "\\Software", true);
        }

        string[] Values()
        {
            using (RegistryKey key = OpenTrial())
                return Array.ConvertAll(Fields, f => (string)key.GetValue(f));
        }

        /// <summary>Writes a trial as the class itself encrypts it, from clear values with their markers.</summary>
        void WriteTrial(DateTime installed, DateTime lastAccess, string sMaxDays)
        {
            // For example, an install 40 days ago with "30" stores "!" plus that date, "@" plus
            // the last access, "#30" and "$False". The dates use the current culture's short
            // format.
            string[] clear = { "!" + installed.ToShortDateString(), "@" + lastAccess.ToShortDateString(), "#" + sMaxDays, "$False" };
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(sTrialKey + "\\Software"))
                for (int i = 0; i < Fields.Length; i++)
                    key.SetValue(Fields[i], Call("Encrypt", clear[i], sVol));
        }

        [Fact]
        public void ConfiguratorCreatesTheTrialOnceAndItIsValid()
        {
            MethodInfo main = Assembly.Load("Configurator").EntryPoint;
            // Runs the Configurator program's own Main with no arguments. The second run below
            // must leave every stored ciphertext unchanged.
            main.Invoke(null, new object[] { new string[0] });
            string[] created = Values();
            Assert.DoesNotContain(null, created);

            main.Invoke(null, new object[] { new string[0] });
            Assert.Equal(created, Values());
            Assert.True(new Licensing().LicenseIsValid());
        }

        [Fact]
        public void FreshTrialIsValidAndStampsTheLastAccess()
        {
            Assert.True(lic.CreateLicense());
            // Index 1 is "Password", which holds the "@" last-access stamp.
            string sPassword = Values()[1];

            Assert.True(lic.LicenseIsValid());
            Assert.NotEqual(sPassword, Values()[1]);
        }

        [Fact]
        public void NoTrialIsInvalidAndWarnsOnceAProcess()
        {
            // Clears the flag so that this test sees the one warning.
            MessageShown(false);
            List<string> boxes = new List<string>();
            Timer timer = new Timer { Interval = 200 };
            // The box is modal and runs its own message loop, so this Windows Forms timer still
            // ticks and closes it.
            timer.Tick += (s, e) => {
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    boxes.Add(form.Text);
                    form.Close();
                }
            };
            timer.Start();

            Assert.False(lic.LicenseIsValid());
            Assert.Equal(new[] { "Warning" }, boxes);
            // The static flag is now set, so no second box opens.
            Assert.False(lic.LicenseIsValid());
            timer.Stop();
            Assert.Single(boxes);
        }

        [Fact]
        public void TamperedTrialIsInvalid()
        {
            lic.CreateLicense();
            using (RegistryKey key = OpenTrial())
                key.DeleteValue("Hint");
            Assert.False(lic.LicenseIsValid());

            lic.CreateLicense();
            using (RegistryKey key = OpenTrial())
                key.SetValue("Last User ID", "not encrypted");
            Assert.False(lic.LicenseIsValid());
        }

        [Fact]
        public void ExpiredTrialIsDisabled()
        {
            // The install was 40 days ago, more than the 30 allowed, so the trial must fail and
            // then be marked disabled in "Hint".
            WriteTrial(DateTime.Today.AddDays(-40), DateTime.Today.AddDays(-1), "30");

            Assert.False(lic.LicenseIsValid());
            Assert.Equal("$$True", Call("Decrypt", Values()[3], sVol));
            Assert.False(lic.LicenseIsValid());
        }

        [Fact]
        public void ClockTurnedBackIsInvalid()
        {
            // Here the last access is tomorrow, later than today.
            WriteTrial(DateTime.Today.AddDays(-5), DateTime.Today.AddDays(1), "30");
            Assert.False(lic.LicenseIsValid());

            WriteTrial(DateTime.Today, DateTime.Today, "30");
            Assert.False(lic.LicenseIsValid());
        }
    }
}
