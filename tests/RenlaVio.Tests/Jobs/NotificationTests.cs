/*
 * Syncs two push notifications and expects only the one addressed to the signed-in user to be
 * kept. That one is counted unread overall and for request 501, and SetRead clears it.
 */
using System;
using Prilatix;
using Xunit;

namespace RenlaVio.Tests
{
    public class NotificationTests
    {
        [Fact]
        public void SyncKeepsOnlyTheUsersNotificationsAndCountsThemUnread()
        {
            Env.Start();
            Env.SignIn();
            Env.Setting(DbSetting.Id.GlobalSyncTime, "1700000000");
            var when = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");

            // Only the first names ;7; in notify_to_desktop, so the test relies on the signed-in
            // user's id being 7; both carry the current time as idatetime.
            Env.Sync(r => HttpResp.Data("{\"push\":[" +
                "{\"id\":1,\"ref_type\":\"req_api\",\"ref_id\":501,\"title\":\"New request 501\",\"content\":\"Pump\",\"notify_to_desktop\":\";7;\",\"idatetime\":\"" + when + "\"}," +
                "{\"id\":2,\"ref_type\":\"req_api\",\"ref_id\":502,\"title\":\"For someone else\",\"notify_to_desktop\":\";8;\",\"idatetime\":\"" + when + "\"}]}"));

            Assert.Equal(1, PushNotification.UnreadCount);
            var unread = Assert.Single(PushNotification.Unread);
            Assert.Equal("New request 501", unread.Title);
            Assert.Equal(1, PushNotification.ItemUnreadCount(PushNotification.REQUEST, 501));
            PushNotification.SetRead(PushNotification.REQUEST, 501, true);
            Assert.Equal(0, PushNotification.UnreadCount);
        }
    }
}
