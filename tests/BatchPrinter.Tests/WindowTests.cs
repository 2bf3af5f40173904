using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace BatchPrinter.Tests {
    // Issue 2: the main window, its settings, the log panel, Help/About and Locate SumatraPDF.
    public class WindowTests {
        [Fact]
        public void ChoicesOnTheCardsComeBackAfterARestart() {
            App.Reset();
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
    }
}
