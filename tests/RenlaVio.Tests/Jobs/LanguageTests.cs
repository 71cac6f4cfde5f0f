/*
 * Expects synced texts to follow the chosen language: req_title has a cz_text, req_due falls back
 * to its en_text, login comes from texts the sync did not bring, and an unknown key comes back
 * unchanged.
 */
using Prilatix;
using Xunit;

namespace RenlaVio.Tests
{
    public class LanguageTests
    {
        [Fact]
        public void TextsThatTheSyncBringsAreShownInTheChosenLanguageByTheMainForm()
        {
            Env.Start();
            Env.SignIn();

            Env.Sync(r => HttpResp.Data("{\"lang\":[" +
                "{\"id\":1,\"string_ref\":\"req_title\",\"en_text\":\"Title\",\"cz_text\":\"Název\",\"string_text\":\"Nazov\"}," +
                "{\"id\":2,\"string_ref\":\"req_due\",\"en_text\":\"Due date\",\"string_text\":\"Termin\"}]}"));
            Env.Reopen();
            Language.Set("cz");

            Assert.Equal("Název", Language.Translate("req_title"));
            Assert.Equal("Due date", Language.Translate("req_due"));
            Assert.Equal("Přihlásit se", Language.Translate("login"));
            Assert.Equal("no_such_key", Language.Translate("no_such_key"));
        }
    }
}
