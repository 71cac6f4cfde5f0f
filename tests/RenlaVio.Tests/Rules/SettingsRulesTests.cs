/*
 * Checks where Preferences keep their values and how DbSetting values are read into
 * PrilatixApp.Config with fallbacks. It also covers the flag that pauses live updates, and
 * fetching the server settings again when they cannot be parsed.
 */
using Prilatix;
using Xunit;

namespace RenlaVio.Tests
{
    /// <summary>Preferences, DbSetting flags and the configuration values read from the settings.</summary>
    public class SettingsRulesTests
    {
        [Fact]
        public void DisplayPreferencesLiveInTheCacheAndTheRestInTheSettingsFile()
        {
            Env.Start();
            // fontFamily is expected to live in the SettingsFont row of the cache, so a later
            // cache write is what Preferences reads back. Other keys go to the file at
            // Preferences.FilePath, and a boolean never set reads false.
            Preferences.SetString("", "fontFamily", "Verdana");
            Preferences.SetString("", "username", "tess");
            Preferences.SetBoolean("", "logged", true);

            Assert.Equal("Verdana", PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.SettingsFont).value);
            PrilatixRepository.SaveItem(new DbSetting { id = (int)DbSetting.Id.SettingsFont, value = "Arial" });
            Assert.Equal("Arial", Preferences.GetString("", "fontFamily"));
            Assert.Equal("tess", Preferences.GetString("", "username"));
            Assert.True(Preferences.GetBoolean("", "logged"));
            Assert.False(Preferences.GetBoolean("", "never_set"));
            Assert.Contains("tess", System.IO.File.ReadAllText(Preferences.FilePath));
        }

        /// <summary>
        /// Among these cases only a stored 12 gives an offset; 0, 13 and a non-number give null.
        /// </summary>
        [Theory]
        [InlineData("0", null)]
        [InlineData("12", 12)]
        [InlineData("13", null)]
        [InlineData("x", null)]
        public void SyncOffsetIsOneToTwelveHours(string stored, int? offset)
        {
            Env.Start();
            if (stored != null)
            {
                Env.Setting(DbSetting.Id.GlobalSyncOffset, stored);
            }
            Assert.Equal(offset, PrilatixApp.Config.SyncOffset);
        }

        [Fact]
        public void ServerValuesFallBackWhenMissingOrUnreadable()
        {
            Env.Start();
            Env.SignIn();
            // An unparsable version falls back to 1.0.0, and the encoded preset is expected to
            // read back as the array in the assertion.
            Env.Setting(DbSetting.Id.GlobalMdeviceVersion, "not a version");
            Env.Setting(DbSetting.Id.GlobalCmdbTablePreset, "WyJuYW1lIiwiaWQiXQ==");

            Assert.Equal(new System.Version("1.0.0"), PrilatixApp.Config.MdeviceVersion);
            Assert.Equal(new[] { "name", "id" }, PrilatixApp.Config.CmdbTablePreset);
            // ShowTabHeaders is expected to be true and stored as the string true; the setter then
            // changes what is read back.
            Assert.True(PrilatixApp.Config.ShowTabHeaders);
            Assert.Equal("true", PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.GlobalShowTabHeaders).value);
            PrilatixApp.Config.ShowTabHeaders = false;
            Assert.False(PrilatixApp.Config.ShowTabHeaders);
            // A currency id with no match gives an empty string.
            Assert.Equal("", PrilatixApp.Config.CurrencyById(1));
        }

        [Fact]
        public void LiveUpdatesArePausedOnlyByTheLowercaseTrue()
        {
            Env.Start();
            Assert.False(DbSetting.IsDisableWSSync());
            DbSetting.DisableWSSync(true);
            Assert.True(DbSetting.IsDisableWSSync());
            // Only the exact lowercase string true pauses live updates, so True is read as not
            // paused.
            Env.Setting(DbSetting.Id.GlobalDisableWSSync, "True");
            Assert.False(DbSetting.IsDisableWSSync());
        }

        [Fact]
        public void UnreadableServerSettingsAreFetchedAgainAndStored()
        {
            Env.Start(r => r.Path == "api/user/setting/mdevice" ? HttpResp.Data("{\"globalSettings\":{\"cmdb\":{\"CMDB_title\":\"Assets\"}}}") : null);
            // Settings that are not valid JSON are expected to be fetched again from the settings
            // endpoint. The CMDB title from that reply is then readable from Config and stored in
            // GlobalSettings.
            Env.SignIn("{not json");

            Assert.Equal("Assets", PrilatixApp.Config.CMDB_title);
            Assert.Contains("Assets", PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.GlobalSettings).value);
        }
    }
}
