/*
 * Checks how BackupSettings.xSettings reads a SettingsRoot of named Setting elements: values that
 * are missing or unreadable keep their defaults, and Save writes XML that loads back into the same
 * settings.
 */
using System.Linq;
using System.Xml.Linq;
using BackupSettings;
using Xunit;

public class BackupSettingsTests
{
    [Fact]
    public void LoadKeepsDefaultsForMissingOrBadValuesAndSaveLoadsBackTheSame()
    {
        // Each Setting tests one parsing rule: "1" and "0" count as booleans, "three" is no
        // number, the credentials contain a second '~', and the times mix 24-hour, 12-hour and
        // unreadable forms.
        XElement xml = XElement.Parse(
            "<SettingsRoot>" +
            "<Setting Name='Server'>127.0.0.1,1433</Setting>" +
            "<Setting Name='BackupPath'>/tmp/backups</Setting>" +
            "<Setting Name='RetainValue'>three</Setting>" +
            "<Setting Name='IncludeSample'>1</Setting>" +
            "<Setting Name='Saturday'>true</Setting>" +
            "<Setting Name='Monday'>0</Setting>" +
            "<Setting Name='Credentials'>backup~se~cret</Setting>" +
            "<Setting Name='WorkDayEnd'>6:30 PM</Setting>" +
            "<Setting Name='BackupTimes'><Time>09:05</Time><Time>9:30 PM</Time><Time>not a time</Time></Setting>" +
            "</SettingsRoot>");

        xSettings settings = new xSettings(xml);

        Assert.Equal("127.0.0.1,1433", settings.Server);
        Assert.Equal("/tmp/backups", settings.BackupPath);
        Assert.Equal(-1, settings.RetainValue);
        Assert.Equal("OfficeToolsPro", settings.Database);
        Assert.True(settings.IncludeSample);
        Assert.True(settings.CompressBackup);
        Assert.True(settings.Saturday);
        Assert.False(settings.Monday);
        Assert.True(settings.Tuesday);
        // Credentials are split at the first '~' only, so "backup~se~cret" gives user "backup" and
        // password "se~cret".
        Assert.Equal("backup", settings.Credentials.User);
        Assert.Equal("se~cret", settings.Credentials.Pass);
        Assert.Equal("18:30", settings.WorkDayEnd.ToString());
        Assert.Equal("9:00", settings.WorkDayStart.ToString());
        // The unreadable Time is dropped, and "9:30 PM" becomes 21:30.
        Assert.Equal(new[] { "9:05", "21:30" }, settings.BackupTimes.Select(t => t.ToString()));

        XElement saved = settings.Save();
        // Saving, loading and saving again must give identical XML, so a round trip neither loses
        // nor changes a setting.
        Assert.Equal(saved.ToString(), new xSettings(saved).Save().ToString());
    }

    [Fact]
    public void NoReadableTimeGivesOneRunAt2200()
    {
        xSettings settings = new xSettings(XElement.Parse(
            "<SettingsRoot><Setting Name='BackupTimes'><Time>soon</Time></Setting></SettingsRoot>"));

        Assert.Equal(new[] { "22:00" }, settings.BackupTimes.Select(t => t.ToString()));
    }
}
