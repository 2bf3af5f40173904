/*
 * Drives the running BatchPrinter window through the App test helper and checks what the user
 * sees. Each test calls App.Reset first, then opens one or more App sessions inside using blocks.
 * A second session after the first is disposed checks what survives a restart. Reads and writes of
 * controls go through App.Ui, and dialogs are answered with App.Answer or by driving the dialog
 * form.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace BatchPrinter.Tests {
    // The main window, its settings, the log panel, Help/About and Locate SumatraPDF.
    public class WindowTests {
        [Fact]
        public void ChoicesOnTheCardsComeBackAfterARestart() {
            App.Reset();
            // The first session only sets values. Disposing it ends the session, so the second
            // session must get them back from whatever was saved.
            using (var app = new App()) {
                App.Ui(() => {
                    app.Get<ComboBox>("paperBox").SelectedItem = "A4";
                    app.Get<NumericUpDown>("copiesBox").Value = 3;
                    app.Get<NumericUpDown>("delayBox").Value = 5;
                    app.Get<ComboBox>("pagesBox").SelectedIndex = 4;
                    app.Get<TextBox>("rangeBox").Text = "2-3";
                    app.Get<CheckBox>("reversePagesBox").Checked = true;
                    app.Get<ComboBox>("duplexBox").SelectedIndex = 1;
                    app.Get<NumericUpDown>("sheetsBox").Value = 7;
                    app.Get<ComboBox>("backOrderBox").SelectedIndex = 1;
                    app.Get<ComboBox>("turnBox").SelectedIndex = 1;
                });
            }
            using (var app = new App()) {
                App.Ui(() => {
                    // The printer is never chosen in the first session, yet it must come back as
                    // App.Printer.
                    Assert.Equal(App.Printer, app.Get<ComboBox>("printerBox").SelectedItem);
                    Assert.Equal("A4", app.Get<ComboBox>("paperBox").SelectedItem);
                    Assert.Equal(3, app.Get<NumericUpDown>("copiesBox").Value);
                    Assert.Equal(5, app.Get<NumericUpDown>("delayBox").Value);
                    Assert.Equal(4, app.Get<ComboBox>("pagesBox").SelectedIndex);
                    Assert.Equal("2-3", app.Get<TextBox>("rangeBox").Text);
                    Assert.True(app.Get<CheckBox>("reversePagesBox").Checked);
                    Assert.Equal(1, app.Get<ComboBox>("duplexBox").SelectedIndex);
                    Assert.Equal(7, app.Get<NumericUpDown>("sheetsBox").Value);
                    Assert.Equal(1, app.Get<ComboBox>("backOrderBox").SelectedIndex);
                    Assert.Equal(1, app.Get<ComboBox>("turnBox").SelectedIndex);
                });
            }
        }

        [Fact]
        public void ActivityLogHidesShowsAndClears() {
            App.Reset();
            using (var app = new App()) {
                var body = app.Get<Panel>("logBody"); var panel = app.Get<Panel>("logPanel"); var log = app.Get<TextBox>("logBox");
                // The open height is taken before any toggle, so the later check can show that
                // showing the log again restores the exact height.
                int open = App.Ui(() => panel.Height);
                app.Click("logToggleBtn"); App.Idle();
                App.Ui(() => { Assert.False(body.Visible); Assert.True(panel.Height < open); Assert.Equal("Show", app.Get<Button>("logToggleBtn").Text); });
                app.Click("logToggleBtn"); App.Idle();
                // "started" is an entry already in the log, so hiding and showing the log must not
                // drop its text.
                App.Ui(() => { Assert.True(body.Visible); Assert.Equal(open, panel.Height); Assert.Contains("started", log.Text); });
                // The Clear button is found by its caption among the panel's controls rather than
                // by name.
                App.Ui(() => App.All(panel).OfType<Button>().First(b => b.Text == "Clear").PerformClick());
                Assert.Equal("", App.Ui(() => log.Text));
            }
        }

        [Fact]
        public void HelpAndAboutOpenTheirDialogs() {
            App.Reset();
            using (var app = new App()) {
                app.Click("helpBtn");
                // App.Answer("OK") returns the dialog's text, and for Help it must mention PRINT
                // ALL.
                Assert.Contains("PRINT ALL", App.Answer("OK"));
                app.Click("aboutBtn");
                string about = App.Answer("OK");
                // The About text must carry the version number and the licence wording.
                Assert.Contains("2.2.0", about);
                Assert.Contains("Personal use", about);
            }
        }

        [Fact]
        public void LocatedSumatraShowsInTheFooterAndStaysAfterARestart() {
            App.Reset();
            // A copy beside the program always wins, so it is moved aside while this runs.
            string bundled = Path.Combine(Program.AppDir, "SumatraPDF"), aside = bundled + ".aside";
            // The executable is copied out before the folder is moved, because the bundled folder
            // is the copy's source.
            string dir = Files.Dir(), exe = Path.Combine(dir, "SumatraPDF.exe");
            File.Copy(Path.Combine(bundled, "SumatraPDF.exe"), exe);
            Directory.Move(bundled, aside);
            try {
                using (var app = new App()) {
                    app.Click("sumatraBtn");
                    // Mono's file dialog is a form of its own: type the path and press Open.
                    Form d = null;
                    // The dialog is polled for until a visible form with this title exists. It is
                    // kept in d for the posted action below.
                    App.WaitFor(() => (d = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.Text == "Locate SumatraPDF.exe")) != null);
                    App.Post(() => {
                        // The editable file-name field is the first combo box whose style is
                        // DropDown.
                        App.All(d).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = exe;
                        App.All(d).OfType<Button>().First(b => b.Text == "Open").PerformClick();
                    });
                    // The label shows the chosen path once the dialog has closed and the choice
                    // has been taken.
                    App.WaitFor(() => app.Get<Label>("sumatraLabel").Text.Contains(exe));
                }
                // A fresh session must still show the located path, proving it was saved. The
                // finally block puts the bundled folder back even if an assertion fails.
                using (var app = new App())
                    Assert.Contains(exe, App.Ui(() => app.Get<Label>("sumatraLabel").Text));
            } finally { Directory.Move(aside, bundled); }
        }
    }
}
