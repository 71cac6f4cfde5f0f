using System;
using Prilatix;
using RenlaVio.v2.Services;
using Xunit;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.Tests
{
    public class FillTests
    {
        [Fact]
        public async Task FillOfARequestIsSavedOnTheServerStampsTheRequestAndIsListed()
        {
            var stamp = new DateTime(2026, 3, 4, 10, 0, 0);
            // The saving server gives id 1201 and sets updated_at to the stamp; the request's
            // udatetime must then equal that stamp.
            Env.Start(Env.SavingServer("api/fill", "api/fill/mdevice/", 1201, answersRecord: true,
                serverSets: f => f["updated_at"] = stamp.ToString("yyyy-MM-ddTHH:mm:ss")));
            Env.SignIn();
            // Rights on fill records come from the global ACL and are set before the fill is
            // created.
            Env.Setting(DbSetting.Id.GlobalAcl, "[{\"key\":\"fulfillment/record/general\",\"value\":85}]");
            PrilatixRepository.SaveItem(new Company { id = 40, NormalizedName = "Acme Ltd" });
            PrilatixRepository.SaveItem(new Request { id = 501, id_company = 40, NormalizedReqTitle = "Broken pump" });
            var service = new FillService();
            var fill = await service.CreateInvoice(FillLink.Request, 40, 501);
            fill.NormalizedDescription = "Seal replaced";
            fill.duration = 90;

            var result = await service.Save(fill);

            Assert.True(result.Success, result.Message);
            Assert.Equal(stamp, PrilatixRepository.GetItem<Request>(501).udatetime);
            var manager = new MainFillManager();
            // "acme seal" must match the company name and the description together.
            manager.PerformSearch("acme seal", 0);
            manager.SetSearchResult("acme seal");
            var listed = Assert.Single(manager.SearchItems);
            Assert.Equal(1201, listed.id);
            Assert.Equal(90, listed.duration);
        }
    }
}
