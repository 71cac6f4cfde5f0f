/*
 * Covers saving a new request through RequestService and finding it with an unaccented search. It
 * also checks the deadline arithmetic of SlaManager.Add_hours_to_time_hdn over a working week and
 * holidays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Prilatix;
using RenlaVio.v2.Services;
using Xunit;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.Tests
{
    public class RequestTests
    {
        [Fact]
        public async Task NewRequestIsSavedOnTheServerAndListedUnderMyRequests()
        {
            Env.Start();
            Env.SignIn();
            var service = new RequestService();
            var request = await service.Create();
            request.NormalizedReqTitle = "Tiskárna hoří";

            var result = await service.Save(request);

            Assert.True(result.Success, result.Message);
            Assert.Null(PrilatixRepository.GetItem<Request>(request.id));
            var manager = new MainRequestManager();
            // tiskarna without accents is expected to match the title Tiskárna hoří.
            manager.PerformSearch("tiskarna", 0);
            manager.SetSearchResult("tiskarna");
            var listed = Assert.Single(manager.SearchItems);
            Assert.Equal(501, listed.id);
            Assert.Equal("Tiskárna hoří", listed.req_title);
        }

        [Fact]
        public void SlaDeadlineUsesTheStartWeekdayAndSkipsLaterHolidays()
        {
            var day = new SlaManager.BusinessDays { _checked = true, hours = new List<SlaManager.BusinessDays.Hour> { new SlaManager.BusinessDays.Hour { from = "08:00", to = "16:00" } } };
            var off = new SlaManager.BusinessDays { hours = new List<SlaManager.BusinessDays.Hour>() };
            // The list has seven entries with off days at both ends, which fits DayOfWeek order
            // from Sunday; 14 December 2026 is a Monday, and 15.12. makes the Tuesday a holiday.
            var week = new List<SlaManager.BusinessDays> { off, day, day, day, day, day, off };
            var holidays = new List<string> { "15.12." };

            Assert.Equal(new DateTime(2026, 12, 14, 11, 0, 0).ConvertToTimestamp(), SlaManager.Add_hours_to_time_hdn(new DateTime(2026, 12, 14, 9, 0, 0), 1, 2, week, null));
            // From Monday 15:00, one hour fits before 16:00, Tuesday is skipped as a holiday, and
            // two more hours run from Wednesday 08:00, giving 10:00.
            Assert.Equal(new DateTime(2026, 12, 16, 10, 0, 0).ConvertToTimestamp(), SlaManager.Add_hours_to_time_hdn(new DateTime(2026, 12, 14, 15, 0, 0), 1, 3, week, holidays));
            Assert.Equal(new DateTime(2026, 12, 17).ConvertToTimestamp(), SlaManager.Add_hours_to_time_hdn(new DateTime(2026, 12, 14, 9, 0, 0), 4, 1, week, holidays));
        }
    }
}
