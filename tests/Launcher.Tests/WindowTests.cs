/*
 * Builds a Launcher under a chosen UI culture and collects the texts of its direct child controls
 * plus the window title, then restores the previous culture. The test expects Czech texts under
 * cs-CZ, and English under de-DE as an example of a non-Czech culture.
 */
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class WindowTests {
    static string[] Texts(string culture) {
        CultureInfo before = CultureInfo.CurrentUICulture; CultureInfo.CurrentUICulture = new CultureInfo(culture);
        try { using (Launcher launcher = new Launcher()) return launcher.Controls.Cast<Control>().Select(c => c.Text).Concat(new[] { launcher.Text }).ToArray(); }
        finally { CultureInfo.CurrentUICulture = before; }
    }

    [Fact] public void TextsAreCzechUnderCzechCultureAndEnglishOtherwise() {
        string[] cs = Texts("cs-CZ"), en = Texts("de-DE");
        Assert.Contains("Čerwars", cs); Assert.Contains("ČERWARS", cs); Assert.Contains("Připravuji aktualizaci…", cs); Assert.Contains("Aktualizovat a hrát", cs);
        // The title "Čerwars" is checked only under Czech.
        Assert.Contains("ČERWARS", en); Assert.Contains("Preparing update…", en); Assert.Contains("Update and play", en);
    }
}
