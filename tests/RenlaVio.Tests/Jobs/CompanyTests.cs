/*
 * Checks two things: a company created and saved through CompanyService is found in the main list
 * by its city, and a new company starts as New with an empty tag_id when the only configured tag
 * is not the main customer type.
 */
using Prilatix;
using RenlaVio.v2.Services;
using Xunit;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.Tests
{
    public class CompanyTests
    {
        [Fact]
        public async Task NewCompanyIsSavedOnTheServerAndFoundByCity()
        {
            Env.Start();
            Env.SignIn();
            var service = new CompanyService();
            var company = await service.Create();
            company.NormalizedName = "Pekárna Novák";
            company.NormalizedCity = "Brno";

            var result = await service.Save(company);

            Assert.True(result.Success, result.Message);
            var manager = new MainCompanyManager();
            // The search is lower case, "brno", against the city "Brno".
            manager.PerformSearch("brno", 0);
            manager.SetSearchResult("brno");
            Assert.Equal(901, Assert.Single(manager.SearchItems).id);
        }

        [Fact]
        public async Task NewCompanyStartsUntaggedWhenNoTagIsTheMainCustomerType()
        {
            Env.Start();
            Env.SignIn();
            // Replaces the configured tags with a single tag, so Create sees only this one when
            // choosing a starting tag.
            PrilatixApp.Config.Tags = new System.Collections.Generic.List<Tag> { new Tag { id = 5, slug = "customer-category", main_tag = 1 } };

            var company = await new CompanyService().Create();

            Assert.Equal(Enums.ObjectStatus.New, company.mobile_sync);
            Assert.Empty(company.tag_id);
        }
    }
}
