/*
 * Creates a contact for company 40 through ContactService, saves it, and expects the contact
 * search to find it by the company's name.
 */
using Prilatix;
using RenlaVio.v2.Services;
using Xunit;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.Tests
{
    public class ContactTests
    {
        [Fact]
        public async Task NewContactOfACompanyIsSavedOnTheServerAndFoundByCompany()
        {
            Env.Start();
            Env.SignIn();
            PrilatixRepository.SaveItem(new Company { id = 40, NormalizedName = "Acme Ltd" });
            var service = new ContactService();
            var contact = await service.Create(40);
            contact.NormalizedFullname = "Jana Nováková";

            var result = await service.Save(contact);

            Assert.True(result.Success, result.Message);
            var manager = new MainContactManager();
            // acme matches the company's NormalizedName, not the contact's, and 801 is the id the
            // test expects the saved contact to get.
            manager.PerformSearch("acme", 0);
            manager.SetSearchResult("acme");
            var listed = Assert.Single(manager.SearchItems);
            Assert.Equal(801, listed.id);
            Assert.Equal("Jana Nováková", listed.fullname);
        }
    }
}
