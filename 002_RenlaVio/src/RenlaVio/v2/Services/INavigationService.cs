using System.Threading.Tasks;
using RenlaVio.v2.Views.Detail;
using Eto.Drawing;
using Eto.Forms;
using Prilatix;
using Task = System.Threading.Tasks.Task;


namespace RenlaVio.v2.Services
{
        /// <summary>
        /// Opens screens, windows and menus for the client.
        /// </summary>
        public interface INavigationService
        {
                void NewEmail();

                void NewEmailWithReq();

                /// <summary>
                /// Open current modules dashboard (start preview) if no id provided
                /// </summary>
                /// <param name="section">Requested module (section)</param>
                /// <returns></returns>
                Task OpenModule(MenuManager.Section section);

                /// <summary>
                /// Open module with prefilled search for with provided id
                /// </summary>
                /// <param name="section">Requested module (section)</param>
                /// <param name="id">If of item to search</param>
                /// <returns></returns>
                Task OpenModule(MenuManager.Section section, int id);

                /// <summary>
                /// Opens modally unless modal is false.
                /// </summary>
                Task OpenObject(IOfflineObject obj, bool modal = true);

                /// <summary>
                /// The generic overload needs a type that is a database, offline and list object
                /// with a parameterless constructor.
                /// </summary>
                Task OpenObject<T>(T obj, bool modal = true)
                    where T : class, IDatabaseObject, IOfflineObject, IListItem, new();

                /// <summary>
                /// Returns the created view, so the caller can keep working with it.
                /// </summary>
                Task<SendDiscussionView> AddDiscussion(Request request, DiscussionType obj);

                /// <summary>
                /// Both arguments are optional; with null there is no anchor control or position.
                /// </summary>
                void CreateObjectMenu(Control relativeTo = null, PointF? relativePos = null);

                /// <summary>
                /// windowTitle defaults to an empty string.
                /// </summary>
                void OpenWebPage(string path, string windowTitle="");
        }
}
