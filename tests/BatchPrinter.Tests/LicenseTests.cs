/*
 * Checks the license flow: the use-type question at first start, the 30-day business trial saved
 * in the license file, the license dialog, the license server call, and the trial and key rules
 * read from the Licensing statics. Startup blocks on a question, so Start builds the App on a
 * worker task. The test thread then answers through App.Answer, which returns the question's text.
 * The Licensing members are called directly to check the rules without the UI.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace BatchPrinter.Tests {
    // Use type, business trial, license key and license server.
    public class LicenseTests {
        /// <summary>
        /// Trial is the status just after a trial starts. Ended is shown once 30 days have passed
        /// in business mode.
        /// </summary>
        const string Trial = "Business trial - 30 days left", Ended = "Business trial ended - license required";
        const string Closed = "http://127.0.0.1:1/validate";   // nothing listens on port 1

        // Starts the program, answering the question it asks at start.
        static App Start(string answer, out string asked, Action then = null) {
            // new App() blocks until the start question is answered, which is why it is built off
            // the test thread.
            var t = Task.Run(() => new App());
            asked = App.Answer(answer);
            // Lets a test handle a second dialog, such as the license dialog, before startup is
            // awaited.
            then?.Invoke();
            Assert.True(t.Wait(30000), "start not finished");
            return t.Result;
        }

        // The title and the license pill both show the license status.
        static void Shows(App app, string status) {
            var p = app.Get<Control>("licensePill");
            // The title is the fixed program name plus two spaces, a dash, two spaces and the
            // status.
            Assert.Equal("ZALNETEC-Batch Printer 2.2.0  -  " + status, App.Ui(() => app.Form.Text));
            Assert.Equal(status, App.Ui(() => p.Text));
        }

        static Form Dialog() {
            Form f = null;
            App.WaitFor(() => (f = Application.OpenForms.OfType<LicenseForm>().FirstOrDefault(x => x.Visible)) != null, 10000, "License dialog");
            return f;
        }
        /// <summary>
        /// The first label in the dialog holds the status text.
        /// </summary>
        static string Status(Form d) { return App.Ui(() => App.All(d).OfType<Label>().First().Text); }
        /// <summary>
        /// Posted rather than run with Ui, because a click may open a message box that would block
        /// the UI call.
        /// </summary>
        static void Press(Form d, string button) { App.Post(() => App.All(d).OfType<Button>().First(b => b.Text == button).PerformClick()); }
        static void Close(Form d) { Press(d, "Close"); App.WaitFor(() => !d.Visible, 10000, "dialog closed"); }

        /// <summary>
        /// A date given in days before today, in the yyyy-MM-dd form used in the license file.
        /// </summary>
        static string Day(int ago) { return DateTime.Today.AddDays(-ago).ToString("yyyy-MM-dd"); }

        [Fact]
        public void FirstStartAsksForTheUseType() {
            // A business trial started today must be stored as this line.
            string asked, shown = null, started = "trialStart=" + Day(0);
            App.Reset(mode: null);
            using (var app = Start("Personal / non-commercial (free)", out asked)) Shows(app, "Personal use");
            Assert.Contains("How will you use", asked);
            // A start that does not finish within 15 s is taken to be waiting on the question
            // again. The question is then answered so the App can be disposed before the assertion
            // fails.
            var t = Task.Run(() => new App());   // restarted: not asked again
            bool again = !t.Wait(15000);
            if (again) App.Answer("Personal / non-commercial (free)");
            using (var app = t.Result) Assert.False(again, "asked again");

            App.Reset(mode: null);
            using (var app = Start("Business use - start 30-day free trial", out asked)) Shows(app, Trial);
            // Choosing business use writes today's trial start to the license file.
            Assert.Contains(started, File.ReadAllText(Licensing.FilePath));

            App.Reset(mode: null);
            using (var app = Start("I have a license key", out asked, () => { var d = Dialog(); shown = Status(d); Close(d); })) Shows(app, Trial);
            Assert.Equal(Trial, shown);
            Assert.Contains(started, File.ReadAllText(Licensing.FilePath));
        }

        [Fact]
        public void EndedTrialAsksForALicense() {
            App.Reset();
            // A business trial that started 31 days ago has ended, so startup asks for a license
            // instead.
            File.WriteAllText(Licensing.FilePath, "mode=Commercial\ntrialStart=" + Day(31) + "\n");
            string asked;
            using (var app = Start("Remind me later", out asked)) {
                Assert.StartsWith("Commercial license required", asked);
                Shows(app, Ended);
                app.Add(Files.Pdf(Path.Combine(Files.Dir(), "lic5.pdf"), "one"));
                // After "Remind me later", files can still be added while the trial has ended.
                Assert.Equal(new[] { "lic5.pdf" }, app.Names);
            }
        }

        [Fact]
        public void LicenseDialog() {
            App.Reset();
            using (var app = new App()) {
                app.Click("licenseBtn");
                var d = Dialog();
                // An empty key and a made-up key are each refused with their own message, and the
                // status stays unchanged.
                foreach (string key in new[] { "", "MY-MADE-UP-KEY-1234" }) {
                    App.Ui(() => App.All(d).OfType<TextBox>().First().Text = key);
                    Press(d, "Activate");
                    Assert.Contains(key == "" ? "Please enter a license key" : "This is not a license key", App.MessageBoxText());
                    Assert.Equal("Personal use", Status(d));
                }
                Assert.Null(Licensing.License);
                // Switching the use type in the dialog to business starts the trial at once.
                App.Ui(() => App.All(d).OfType<ComboBox>().First().SelectedItem = "Business (commercial)");
                Assert.Equal(Trial, Status(d));
                Press(d, "Buy a license");
                Assert.StartsWith("Could not open https://licenses.example/buy", App.MessageBoxText());
                Close(d);
                Shows(app, Trial);

                var pill = app.Get<Control>("licensePill");   // the pill opens the same dialog
                // OnClick is protected, so it is invoked through reflection; the pill must open
                // the same dialog.
                App.Post(() => typeof(Control).GetMethod("OnClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(pill, new object[] { EventArgs.Empty }));
                Assert.Equal(Trial, Status(d = Dialog()));
                Close(d);
            }
        }

        [Fact]
        public void LicenseServerValidate() {
            // The test's own server answers "denied" for this key, so the call counts as
            // reachable.
            LicenseServer.Url = "http://127.0.0.1:" + App.LicensePort + "/validate";
            var r = LicenseServer.Validate("abc.def");
            Assert.True(r.Reachable && r.Status == "denied");
            LicenseServer.Url = Closed;
            // With no listener on the port, Validate reports unreachable.
            Assert.False(LicenseServer.Validate("abc.def").Reachable);
        }

        [Fact]
        public void TrialAndKeyRules() {
            App.Reset("commercial");
            // 29 days in, one day is left, and StartTrialIfNeeded keeps the existing start date.
            Licensing.TrialStart = DateTime.Today.AddDays(-29);
            Licensing.StartTrialIfNeeded();   // a running trial is not restarted
            Assert.Equal("Business trial - 1 day left", Licensing.StatusText);
            // At exactly 30 days the trial counts as expired.
            Licensing.TrialStart = DateTime.Today.AddDays(-30);
            Assert.True(Licensing.TrialExpired);
            Assert.Equal(Ended, Licensing.StatusText);
            Licensing.Mode = UseMode.Personal;
            // Personal mode never expires, even with an old trial start.
            Assert.False(Licensing.TrialExpired);

            // Right shape, signature that does not verify: refused, and not counted from the file.
            string tampered = "bmFtZT1BQ01F." + Convert.ToBase64String(new byte[256]);
            // TryActivate returns a message, and the refusal leaves License null.
            Assert.Contains("not valid", Licensing.TryActivate(tampered));
            Assert.Null(Licensing.License);
            File.WriteAllText(Licensing.FilePath, "mode=Commercial\ntrialStart=" + Day(40) + "\nkey=" + tampered + "\n");
            Licensing.Load();
            // A key in the file that does not verify is ignored by Load, so the 40-day-old trial
            // still shows as ended.
            Assert.Equal(Ended, Licensing.StatusText);
        }
    }
}
