/*
 * Tests Language in four areas: the chosen code stored through Preferences, and how Translate
 * falls back from the chosen language to English to the base text. The others are the language
 * header sent with each API call, and the enabled list built from the server settings and cached
 * Enums rows.
 */
using System.Linq;
using Prilatix;
using Xunit;

namespace RenlaVio.Tests
{
    /// <summary>Language: the stored choice, the fallbacks of a text, the server's languages.</summary>
    public class LanguageRulesTests
    {
        [Fact]
        public void TextFallsBackToEnglishThenTheBaseTextAndTheChoiceIsStored()
        {
            Env.Start();
            PrilatixRepository.SaveItem(new Locales { id = 1, string_ref = "k1", sk_text = "Ahoj", en_text = "Hello", string_text = "Base" });
            PrilatixRepository.SaveItem(new Locales { id = 2, string_ref = "k2", string_text = "Base" });

            Language.Set("sk");
            // Setting an empty code is expected to leave the earlier choice of sk in place.
            Language.Set("");

            Assert.Equal("sk", Language.Get());
            Assert.Equal("sk", Preferences.GetString("cdesk", "language"));
            Assert.Equal("Ahoj", Language.Translate("k1"));
            Assert.Equal("Base", Language.Translate("k2"));
            // The cached row has no de text, so k1 falls back to English; login has no cached row,
            // yet a German text is still expected.
            Language.Set("de");
            Assert.Equal("Hello", Language.Translate("k1"));
            Assert.Equal("Anmeldung", Language.Translate("login"));
        }

        [Fact]
        public void LanguageChosenInAnotherProcessGoesWithTheNextCall()
        {
            Env.Start(r => HttpResp.Data("1"));
            ApiPortal.Get<int>("api/thing");

            // The window stores the choice; this process reads it again.
            Preferences.SetString("cdesk", "language", "cz");
            // The second call is expected to send the new choice in its language header, although
            // Language.Set is not called here.
            ApiPortal.Get<int>("api/thing");

            Assert.Equal(new[] { "en", "cz" }, Env.Server.Calls.Select(r => r.Headers["language"]));
        }

        [Fact]
        public void EnabledLanguagesFollowTheServersOrderAndDefault()
        {
            Env.Start();
            // The server enables 11, 12 and 13, sorts 13 then 11, and defaults to 12. The enabled
            // list is expected in that sorted order with the unsorted 12 last, and the default is
            // read as en from its char code.
            Env.SignIn("{\"system\":{\"language\":{\"languagesEnabled\":[11,12,13],\"languagesSorting\":[13,11],\"languageDefault\":12}}}");
            PrilatixRepository.SaveItem(new Enums { id = 11, char_code = "SK", lang_en = "Slovak", name = "Slovensky" });
            PrilatixRepository.SaveItem(new Enums { id = 12, char_code = "EN", lang_en = "English" });
            PrilatixRepository.SaveItem(new Enums { id = 13, char_code = "CZ", lang_en = "Czech" });
            Language.Set("sk");

            Assert.Equal(new[] { "cz", "sk", "en" }, Language.GetEnabledLanguages.Select(l => (string)l.id));
            Assert.Equal("en", Language.GetServerDefaultLang);
            // The Slovak entry is expected to show its own name rather than lang_en.
            Assert.Equal("Slovensky", (string)Language.GetEnabledLanguages[1].value);

            Env.Start();
            Env.SignIn();
            // Without any language settings, five languages are expected and en remains the
            // default.
            Assert.Equal(5, Language.GetEnabledLanguages.Count);
            Assert.Equal("en", Language.GetServerDefaultLang);
        }
    }
}
