/*
 * Checks how the signed-in user's roles come from the groups it belongs to, and how Acl.Access
 * decides module rights from the GlobalAcl setting. Setting PrilatixApp.Config.User or Config.Acl
 * to null between steps makes them be read again. Each assertion therefore sees the rows and
 * settings saved just before it.
 */
using Prilatix;
using Xunit;

namespace RenlaVio.Tests
{
    /// <summary>Roles that a user takes from its groups, and the module rights (Acl).</summary>
    public class AccessTests
    {
        [Fact]
        public void PersonTakesItsRolesFromItsGroupsAndStaffIsNeverACustomerAccount()
        {
            Env.Start();
            Env.SignIn();
            Assert.True(PrilatixApp.Config.User.Is_solver);
            Assert.False(PrilatixApp.Config.User.Is_customer);
            Assert.False(PrilatixApp.Config.IsCustomerAccount);

            // Group 71 has is_customer set, so linking the user to it makes the user a customer by
            // role. IsCustomerAccount stays false while the user is still in the solver group.
            PrilatixRepository.SaveItem(new User { id = 71, type = "G", status = "A", is_customer = true });
            PrilatixRepository.SaveItem(new UserGroup { id = 71, user_id = Env.UserId });
            PrilatixApp.Config.User = null;
            Assert.True(PrilatixApp.Config.User.Is_customer);
            Assert.False(PrilatixApp.Config.IsCustomerAccount);

            // Deleting the link row to Env.GroupId leaves the user only in the customer group, and
            // that is when IsCustomerAccount turns true. The group itself remains, so GetGroups
            // still lists it as a solver group.
            PrilatixRepository.DbStatic.Execute("DELETE FROM UserGroup WHERE id = ?", Env.GroupId);
            PrilatixApp.Config.User = null;
            Assert.True(PrilatixApp.Config.IsCustomerAccount);
            Assert.Equal(new[] { Env.GroupId }, User.GetGroups(User.Roles.Solver).ConvertAll(g => g.id));
        }

        /// <summary>
        /// Each case gives a stored rights value, the action asked for, and the expected answer.
        /// </summary>
        [Theory]
        [InlineData(85, Acl.Action.Delete, true)]
        [InlineData(1, Acl.Action.Edit, false)]
        [InlineData(1 + 16, Acl.Action.Create, true)]
        [InlineData(0, Acl.Action.Read, false)]
        public void ModuleRightsAreReadFromTheUsersAcl(int rights, Acl.Action action, bool allowed)
        {
            Env.Start();
            Env.SignIn();
            // Only Request/Record gets an ACL entry, with the value from the case; deal/record has
            // none, so reading it is expected to be refused in every case.
            Env.Setting(DbSetting.Id.GlobalAcl, "[{\"key\":\"Request/Record\",\"value\":" + rights + "}]");

            Assert.Equal(allowed, Acl.Access(Acl.Modules.request_record, action));
            Assert.False(Acl.Access(Acl.Modules.deal_record, Acl.Action.Read));
        }

        [Fact]
        public void AdministratorPassesEveryModuleUnlessTheCheckOverridesIt()
        {
            Env.Start();
            Env.SignIn();
            // Marking the user's group as admin lets Access pass a module that has no ACL entry.
            // Passing true as the third argument is expected to refuse it instead.
            PrilatixRepository.SaveItem(new User { id = Env.GroupId, type = "G", status = "A", is_admin = true });
            PrilatixApp.Config.User = null;

            Assert.True(Acl.Access(Acl.Modules.deal_record, Acl.Action.Delete));
            Assert.False(Acl.Access(Acl.Modules.deal_record, Acl.Action.Delete, true));
        }

        [Fact]
        public void RightsAreDecodedWhenTheAdministratorOverridesOrNoUserIsSignedIn()
        {
            Env.Start();
            // With no user signed in, the stored value is expected to allow Read but not Edit on
            // deal/record.
            Env.Setting(DbSetting.Id.GlobalAcl, "[{\"key\":\"deal/record\",\"value\":1}]");
            Assert.True(Acl.Access(Acl.Modules.deal_record, Acl.Action.Read));
            Assert.False(Acl.Access(Acl.Modules.deal_record, Acl.Action.Edit));

            Env.SignIn();
            PrilatixRepository.SaveItem(new User { id = Env.GroupId, type = "G", status = "A", is_admin = true });
            PrilatixApp.Config.User = null;
            // Both cached objects are cleared so that they reload. As admin, Edit passes; with the
            // third argument true, the stored value decides again.
            PrilatixApp.Config.Acl = null;
            Assert.True(Acl.Access(Acl.Modules.deal_record, Acl.Action.Edit));
            Assert.True(Acl.Access(Acl.Modules.deal_record, Acl.Action.Read, true));
            Assert.False(Acl.Access(Acl.Modules.deal_record, Acl.Action.Edit, true));
        }

        [Fact]
        public void FillsAreListedOnlyWithReadRightOnTheirKind()
        {
            Env.Start();
            // The settings JSON enables internal fills, so both kinds of fill can be listed once
            // the rights allow it.
            Env.SignIn("{\"fill\":{\"internal\":{\"enabled\":true}}}");
            PrilatixRepository.SaveItem(new Fill { id = 1, NormalizedDescription = "billable visit" });
            PrilatixRepository.SaveItem(new InteralFill { id = 2, NormalizedDescription = "internal meeting" });
            Env.Setting(DbSetting.Id.FillFilterType, "0");
            var manager = new MainFillManager();

            // With no fulfillment rights in the ACL, the search finds nothing even though a
            // matching fill is cached.
            Assert.Equal(0, manager.PerformSearch("visit", 0));
            Env.Setting(DbSetting.Id.GlobalAcl, "[{\"key\":\"fulfillment/record/general\",\"value\":1},{\"key\":\"fulfillment/record/internal\",\"value\":1}]");
            PrilatixApp.Config.Acl = null;
            Assert.Equal(1, manager.PerformSearch("visit", 0));
            // Filter type 1 switches the list to internal fills, so meeting is found and visit is
            // not.
            Env.Setting(DbSetting.Id.FillFilterType, "1");
            Assert.Equal(1, manager.PerformSearch("meeting", 0));
            Assert.Equal(0, manager.PerformSearch("visit", 0));
        }
    }
}
