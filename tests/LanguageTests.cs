/*
 * Checks the language menu in MainForm's status strip. Picking the language already shown saves it
 * to language.txt and L.Preference without any message. Picking the other language saves it, and
 * after the restart offer is declined, the status says it applies next start. The preference is
 * reset to "auto" at the end.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace ProjectorCast.Tests
{
    public class LanguageTests
    {
        [Fact]
        public void MenuSavesTheChoiceAndOffersRestartOnlyForAnotherLanguage()
        {
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ProjectorCast", "language.txt");
            string shown = L.Zh ? "zh" : "en", other = L.Zh ? "en" : "zh";
            using (MainForm form = new MainForm())
            {
                form.Show();
                ToolStripDropDownButton menu = null;
                foreach (Control c in form.Controls)
                    if (c is StatusStrip) menu = (ToolStripDropDownButton)((StatusStrip)c).Items[1];
                ToolStripStatusLabel status = Ui.Get<ToolStripStatusLabel>(form, "status");
                status.Text = "";

                // Item 1 is Chinese and item 2 is English.
                menu.DropDownItems[shown == "zh" ? 1 : 2].PerformClick();
                Assert.Equal(shown, File.ReadAllText(file));
                Assert.Equal(shown, L.Preference);
                Assert.Equal("", status.Text);

                // Declines the restart offered for a different language, so the app keeps running
                // and only the status changes.
                Ui.Answer(DialogResult.No);
                menu.DropDownItems[other == "zh" ? 1 : 2].PerformClick();
                Assert.Equal(other, File.ReadAllText(file));
                Assert.Equal(other == "zh" ? "下次启动时将使用中文。" : "English will be used next time you start the app.", status.Text);
                form.Close();
            }
            L.Save("auto");
            L.Preference = "auto";
        }
    }
}
