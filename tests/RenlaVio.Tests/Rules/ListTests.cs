/*
 * Checks the list rules of the Main…Manager classes against records seeded into the local store:
 * tab splits, request scopes, filters driven by settings, word search, offer cell filters and
 * notification kinds. Every test calls Env.Start and Env.SignIn first. Settings written with
 * Env.Setting after a manager exists are expected to affect that manager's next count or search,
 * without building a new one.
 */
using System;
using System.Linq;
using Prilatix;
using Xunit;
using Task = Prilatix.Task;

namespace RenlaVio.Tests
{
    /// <summary>The tabs, scopes and searches of the Main…Manager lists over the cache.</summary>
    public class ListTests
    {
        /// <summary>
        /// Any non-null deleted_at marks a record deleted here; the date itself is never compared.
        /// </summary>
        static readonly DateTime Deleted = new DateTime(2026, 1, 2);

        [Theory]
        [InlineData(0, new[] { 1, 2, 3 })]
        [InlineData(1, new[] { 1 })]
        [InlineData(2, new[] { 2 })]
        [InlineData(3, new[] { 3 })]
        public void WorkOrderTabsSplitByAssignmentAndLeaveOutDeleted(int tab, int[] ids)
        {
            Env.Start();
            Env.SignIn();
            // Order 1 is unassigned, 2 is the user's, 3 is someone else's, and 4 is the user's but
            // deleted. Tabs 1, 2 and 3 each hold one of the first three, tab 0 holds all three,
            // and 4 never appears.
            PrilatixRepository.SaveItem(new WorkOrder { id = 1 });
            PrilatixRepository.SaveItem(new WorkOrder { id = 2, solver_id = Env.UserId });
            PrilatixRepository.SaveItem(new WorkOrder { id = 3, solver_id = 8 });
            PrilatixRepository.SaveItem(new WorkOrder { id = 4, solver_id = Env.UserId, deleted_at = Deleted });

            var manager = new MainWorkOrderManager();
            // Another tab is selected first (tab 1 when testing tab 0), so Items comes from a real
            // tab change rather than from whatever was built at construction.
            manager.SelectedTab(tab == 0 ? 1 : tab);
            manager.SelectedTab(tab);

            Assert.Equal(ids, manager.Items.Select(w => w.id).OrderBy(i => i));
            // The tab count must match the number of items the tab lists.
            Assert.Equal(ids.Length, manager.GetCount(tab));
        }

        [Fact]
        public void CmdbListKeepsToTheChosenMainGroupAndTypeAndLeavesOutDeleted()
        {
            Env.Start();
            Env.SignIn();
            PrilatixRepository.SaveItem(new CmdbCi { id = 1, name = "a", maingroup_id = 30, type_id = 300 });
            PrilatixRepository.SaveItem(new CmdbCi { id = 2, name = "b", maingroup_id = 30, type_id = 301 });
            PrilatixRepository.SaveItem(new CmdbCi { id = 3, name = "c", maingroup_id = 31, type_id = 300 });
            PrilatixRepository.SaveItem(new CmdbCi { id = 4, name = "d", maingroup_id = 30, type_id = 300, deleted_at = Deleted });
            var manager = new MainCmdbCiManager();

            // Main group 30 leaves items 1 and 2: item 3 is in group 31 and item 4 is deleted.
            // Adding type 300 leaves only item 1.
            Env.Setting(DbSetting.Id.CmdbCiFilterMaingroup, "30");
            Assert.Equal(2, manager.GetCount(0));
            Env.Setting(DbSetting.Id.CmdbCiFilterType, "300");
            Assert.Equal(1, manager.GetCount(0));
        }

        [Fact]
        public void DiscussionTabsAndSearchNarrowEachOther()
        {
            Env.Start();
            Env.SignIn();
            // Posts 1 and 3 share request 5 and both contain "pump". Post 2 has no request. Only
            // post 1 is by the user, and only post 3 is type "I".
            PrilatixRepository.SaveItem(new Discussion { id = 1, id_req = 5, insertedby = Env.UserId, type = "T", NormalizedPostText = "pump fixed" });
            PrilatixRepository.SaveItem(new Discussion { id = 2, id_req = 0, insertedby = 8, type = "T", NormalizedPostText = "invoice sent" });
            PrilatixRepository.SaveItem(new Discussion { id = 3, id_req = 5, insertedby = 8, type = "I", NormalizedPostText = "pump noisy" });
            var manager = new MainDiscussionManager();

            // Counts on tabs 1, 2 and 3 are expected to be 2, 2 and 1.
            Assert.Equal(new[] { 2, 2, 1 }, new[] { manager.GetCount(1), manager.GetCount(2), manager.GetCount(3) });
            Assert.Equal(2, manager.PerformSearch("pump", 0));
            manager.SelectedTab(2);
            // Tab 2 is selected and also passed to PerformSearch, and there only one of the two
            // "pump" posts is found.
            Assert.Equal(1, manager.PerformSearch("pump", 2));
            manager.SelectedTab(0);
            Env.Setting(DbSetting.Id.DiscussionGroupByLast, "true");
            // With grouping by last turned on, the two "pump" posts of request 5 count as one hit
            // on tab 0.
            Assert.Equal(1, manager.PerformSearch("pump", 0));
        }

        [Theory]
        [InlineData("my", new[] { 1, 4 })]
        [InlineData("open", new[] { 1, 2, 4 })]
        [InlineData("completed", new[] { 3 })]
        [InlineData("all", new[] { 1, 2, 3, 4 })]
        public void RequestScopeDecidesWhichRequestsAreListed(string scope, int[] ids)
        {
            Env.Start();
            Env.SignIn();
            // Request 1 is the user's and open. Request 2 is another solver's. Request 3 is the
            // user's but completed. Request 4 is solved by the user's group. Scope "my" takes 1
            // and 4, "open" takes all but 3, "completed" takes only 3, and "all" takes every
            // request.
            PrilatixRepository.SaveItem(new Request { id = 1, id_solver = Env.UserId, req_status = 10 });
            PrilatixRepository.SaveItem(new Request { id = 2, id_solver = 8, req_status = 10 });
            PrilatixRepository.SaveItem(new Request { id = 3, id_solver = Env.UserId, req_status = Request.STATUS_COMPLETED });
            PrilatixRepository.SaveItem(new Request { id = 4, id_solver = Env.GroupId, req_status = 20 });
            Env.Setting(DbSetting.Id.RequestFilterScope, scope);

            var manager = new MainRequestManager();
            // Switching to tab 3 and back to 0 rebuilds Items after the scope setting is written.
            manager.SelectedTab(3);
            manager.SelectedTab(0);

            Assert.Equal(ids, manager.Items.Select(r => r.id).OrderBy(i => i));
        }

        [Fact]
        public void RequestTabsPickDraftsAndOverdueAndUnansweredOnes()
        {
            Env.Start();
            Env.SignIn();
            Env.Setting(DbSetting.Id.RequestFilterScope, "all");
            // Request 1 is open and overdue. Request 2 has unanswered chat. Request 3 is a new
            // draft. Request 4 is overdue but completed, and it appears on none of tabs 11, 10 or
            // 4.
            PrilatixRepository.SaveItem(new Request { id = 1, req_status = 10, req_due_date = DateTime.Now.AddDays(-1) });
            PrilatixRepository.SaveItem(new Request { id = 2, req_status = 10, chat_unanswered_count = 2 });
            PrilatixRepository.SaveItem(new Request { id = 3, req_status = 10, mobile_sync = Enums.ObjectStatus.New });
            PrilatixRepository.SaveItem(new Request { id = 4, req_status = Request.STATUS_COMPLETED, req_due_date = DateTime.Now.AddDays(-1) });
            var manager = new MainRequestManager();

            // Drafts (new, not sent) show on every tab.
            Assert.Equal(4, manager.AllCount);
            Assert.Equal(2, manager.MissedCount);
            Assert.Equal(1, manager.DraftCount);
            Assert.Equal(new[] { 1, 3 }, Ids(manager, 11));
            Assert.Equal(new[] { 2, 3 }, Ids(manager, 10));
            Assert.Equal(new[] { 3 }, Ids(manager, 4));
        }

        /// <summary>
        /// Selects the tab, then returns the listed ids sorted, so the comparisons do not depend on
        /// list order.
        /// </summary>
        static int[] Ids(MainRequestManager manager, int tab)
        {
            manager.SelectedTab(tab);
            return manager.Items.Select(r => r.id).OrderBy(i => i).ToArray();
        }

        /// <summary>
        /// "acme brno" takes its words from two fields of company 1. "ltd" matches both Ltd names.
        /// The upper-case "ZÁMEČNICTVÍ" must match "Zámečnictví". "acme praha" finds nothing,
        /// because no single company has both words.
        /// </summary>
        [Theory]
        [InlineData("acme brno", new[] { 1 })]
        [InlineData("\"acme ltd\"", new[] { 1 })]
        [InlineData("ltd", new[] { 1, 2 })]
        [InlineData("O'Neil", new[] { 3 })]
        [InlineData("ZÁMEČNICTVÍ", new[] { 2 })]
        [InlineData("acme praha", new int[0])]
        public void SearchNeedsEveryWordInSomeSearchedField(string text, int[] ids)
        {
            Env.Start();
            Env.SignIn();
            PrilatixRepository.SaveItem(new Company { id = 1, NormalizedName = "Acme Ltd", NormalizedCity = "Brno" });
            PrilatixRepository.SaveItem(new Company { id = 2, NormalizedName = "Zámečnictví Ltd", NormalizedCity = "Praha" });
            PrilatixRepository.SaveItem(new Company { id = 3, NormalizedName = "O'Neil & Sons" });
            var manager = new MainCompanyManager();

            manager.PerformSearch(text, 0);
            manager.SetSearchResult(text);

            Assert.Equal(ids, manager.SearchItems.Select(c => c.id).OrderBy(i => i));
        }

        [Fact]
        public void SearchLeavesOutFieldsSwitchedOff()
        {
            Env.Start();
            Env.SignIn();
            PrilatixRepository.SaveItem(new Company { id = 1, NormalizedName = "Acme Ltd", NormalizedCity = "Brno" });
            // With the city field switched off, "brno" matches no field of company 1.
            Env.Setting(DbSetting.Id.CompanySearchCity, "false");

            Assert.Equal(0, new MainCompanyManager().PerformSearch("brno", 0));
        }

        /// <summary>
        /// "ZAMEK" must match "Zámek" whatever the case and accents. "tiskárn" is a word start that
        /// matches the title of wall 2 and the text of wall 3.
        /// </summary>
        [Theory]
        [InlineData("ZAMEK", new[] { 1 })]
        [InlineData("tiskárn", new[] { 2, 3 })]
        public void WallSearchFindsTheTextInTitleOrPostWhateverItsCaseAndAccents(string text, int[] ids)
        {
            Env.Start();
            Env.SignIn();
            PrilatixRepository.SaveItem(new Wall { id = 1, insertedby = 8, title = "Zámek v kanceláři opraven", text = "Klíče na recepci" });
            PrilatixRepository.SaveItem(new Wall { id = 2, insertedby = 8, title = "Nová Tiskárna", text = "Ve druhém patře" });
            PrilatixRepository.SaveItem(new Wall { id = 3, insertedby = 8, title = "Porucha", text = "TISKÁRNA v přízemí nejde" });
            // Links each wall to the signed-in user through a WallUser row with the same id.
            foreach (var id in new[] { 1, 2, 3 })
            {
                PrilatixRepository.SaveItem(new WallUser { id = id, id_wall = id, id_user = Env.UserId });
            }
            var manager = new MainWallManager();

            // PerformSearch returns the hit count, and SearchResult holds the walls found.
            Assert.Equal(ids.Length, manager.PerformSearch(text, 0));
            Assert.Equal(ids, manager.SearchResult.Select(w => w.id).OrderBy(i => i));
        }

        [Fact]
        public void TaskTabsAreMyOpenOpenAndAll()
        {
            Env.Start();
            Env.SignIn();
            // Registers status 225 in TASK_STATUSES with action_code 80 and in_use 1. Task 3
            // carries that status and is expected only on the all tab, so the counts run 1, 2, 3:
            // task 1 on my open, tasks 1 and 2 on open, all three on all.
            PrilatixRepository.SaveItem(new Enums { id = 225, enum_name_id = Enums.TASK_STATUSES, action_code = 80, in_use = 1 });
            PrilatixRepository.SaveItem(new Task { id = 1, solver_id = Env.UserId, status = 10 });
            PrilatixRepository.SaveItem(new Task { id = 2, solver_id = 8, status = 10 });
            PrilatixRepository.SaveItem(new Task { id = 3, solver_id = Env.UserId, status = 225 });
            var manager = new MainTaskManager();

            Assert.Equal(new[] { 1, 2, 3 }, new[] { manager.GetCount(0), manager.GetCount(1), manager.GetCount(2) });
        }

        [Theory]
        [InlineData("Company.customer")]
        [InlineData("Offer.title")]
        [InlineData("Creator.name")]
        [InlineData("Updater.name")]
        [InlineData("Approver.name")]
        [InlineData("Contract.id")]
        [InlineData("Request.id")]
        public void OfferListIsFilteredByTheValueOfAnOfferCell(string key)
        {
            Env.Start();
            Env.SignIn();
            // The two offers differ in company, status, creator, updater, approver, contract and
            // request, so a filter on any tested column can tell them apart.
            PrilatixRepository.SaveItem(new User { id = Env.UserId, NormalizedName = "Tess Tester", type = "T", status = "A" });
            PrilatixRepository.SaveItem(new User { id = 8, NormalizedName = "Other", type = "T", status = "A" });
            PrilatixRepository.SaveItem(new Company { id = 4, NormalizedName = "Acme" });
            PrilatixRepository.SaveItem(new Company { id = 5, NormalizedName = "Bolt" });
            PrilatixRepository.SaveItem(new Contract { id = 11 });
            PrilatixRepository.SaveItem(new Contract { id = 12 });
            PrilatixRepository.SaveItem(new Request { id = 21 });
            PrilatixRepository.SaveItem(new Request { id = 22 });
            PrilatixRepository.SaveItem(new Offer { id = 1, company_id = 4, offer_status = 2, created_by = Env.UserId, updated_by = Env.UserId, approved_by = 8, contract_id = 11, request_id = 21 });
            PrilatixRepository.SaveItem(new Offer { id = 2, company_id = 5, offer_status = 3, created_by = 8, updated_by = 8, approved_by = Env.UserId, contract_id = 12, request_id = 22 });
            var manager = new MainOfferManager();
            // The first Refresh fills Items so that the cell value of offer 1 can be read.
            manager.Refresh();
            // The status column shares its key with the title column and comes after it.
            var column = OfferColumns.Create().Columns.Last(c => c.key == key);

            // As the cell's filter popup does it with the offer of the row.
            column.QuickFilterRecords = new System.Collections.Generic.List<GridColumnFilterRecord>();
            // A filter record is added only when the cell of offer 1 yields a value; it uses AND
            // and the first operand offered for the column's filter type.
            var value = column.GetId(manager.Items.First(o => o.id == 1));
            if (value != null)
            {
                column.QuickFilterRecords.Add(new GridColumnFilterRecord { Operator = new OperatorItem(Operator.AND, "AND"), Value = value, Operand = OperandItem.GetOperands(column.FilterType).First() });
            }
            // Only Item1 of the serialized filter becomes the manager's QuickFilter, and the
            // second Refresh applies it.
            manager.QuickFilter = column.SerializeQuickFilter().Item1;
            manager.Refresh();

            Assert.Equal(new[] { 1 }, manager.Items.Select(o => o.id));
        }

        [Fact]
        public void NotificationKindsSwitchedOffAreNotListed()
        {
            Env.Start();
            Env.SignIn();
            // One notification of each of the request, discussion and task kinds. Switching off
            // the request and task kinds leaves only the discussion in the count.
            PrilatixRepository.SaveItem(new PushNotification { id = 1, ref_type = PushNotification.REQUEST, title = "r" });
            PrilatixRepository.SaveItem(new PushNotification { id = 2, ref_type = PushNotification.DISCUSSION, title = "d" });
            PrilatixRepository.SaveItem(new PushNotification { id = 3, ref_type = PushNotification.TASK, title = "t" });
            var manager = new MainNotificationManager();

            Assert.Equal(3, manager.GetCount(0));
            Env.Setting(DbSetting.Id.PushFilterRequest, "false");
            Env.Setting(DbSetting.Id.PushFilterTask, "false");
            Assert.Equal(1, manager.GetCount(0));
        }
    }
}
