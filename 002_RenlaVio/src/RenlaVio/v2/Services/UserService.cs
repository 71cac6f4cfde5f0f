/*
 * Supplies the user-specific parts of the generic BaseService: fetching a user from the server,
 * listing local users still marked New or Edited, reloading a saved user from the local database,
 * sending a user, and saving the profile. SaveProfile chains these steps: it saves locally, posts
 * the profile, then re-reads the user from the server and stores that copy locally.
 */
using Prilatix;
using static Prilatix.ApiPortal;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.v2.Services
{
    public class UserService : BaseService<User>, IUserService
    {
        public override Task<User> Get(int id, System.Threading.CancellationTokenSource tokenSource = null)
        {
            return System.Threading.Tasks.Task.Run(() =>
            {
                return GetItem<User>("api/user/mdevice/", id, "",
                    tokenSource);
            });
        }

        public override Task<List<User>> GetNotSynced()
        {
            return System.Threading.Tasks.Task.Run(() =>
            {
                return PrilatixRepository.Query<User>(
                    "SELECT * FROM User WHERE User.mobile_sync = ? OR User.mobile_sync = ?",
                    Enums.ObjectStatus.New,
                    Enums.ObjectStatus.Edited);
            });
        }

        public override Task<User> ReloadFromLocalDB(User item)
        {
            return System.Threading.Tasks.Task.Run(() =>
            {
                PrilatixRepository.SaveItem(item);
                item = PrilatixRepository.Query<User>(
                    "SELECT * FROM User WHERE User.id = ?", item.id
                    ).FirstOrDefault();

                return item;
            });
        }

        public Task<SaveReponse<User>> SaveProfile(User user)
        {
            return Task.Run(async () =>
            {
                // The local save runs before the post, so the local row keeps the edits even when
                // the server call fails.
                user.Save();

                var response = ApiPortal.PostObject<bool>("api/user/profile", user);
                string err = response.Msg.GetErr();
                // An empty error text counts as success. The server copy is then fetched and
                // written to the local database, and the result carries that reloaded item with
                // the server's message.
                if (string.IsNullOrEmpty(err))
                {
                    User item = await Get(user.id);
                    if (item != null)
                    {
                        item = await ReloadFromLocalDB(item);
                        err = response.Msg.GetMsg();
                        return new SaveReponse<User>(true, err, item, true);
                    }
                    else
                    {
                        // If no server copy comes back, the translated unknown-error text replaces
                        // the empty error, and the failure result below returns the caller's own
                        // user.
                        err = Language.Translate("default_unknown_error");
                    }
                }

                return new SaveReponse<User>(false, err, user, false);
            });
        }

        protected override ApiResponse<int> SendToServer(User item, bool multiSave)
        {
            ApiResponse<int> resp = SaveItem<int, User>("api/user", item, null);
            return resp;
        }
    }
}
