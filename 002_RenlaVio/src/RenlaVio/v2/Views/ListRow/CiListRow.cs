/*
 * Shows a CmdbCi as a list row, with "id: name" as the title and the names of its main group and
 * type, looked up by id, as the description. The names are kept in two static dictionaries shared
 * by every row, so a given id reaches the repository only until a name for it is found. Clicking
 * the expand icon fetches the CI again, reloads it through CmdbService and opens it.
 */
using Prilatix;
using RenlaVio.v2.Controls.Detail;
using RenlaVio.v2.Services;
using Eto.Drawing;
using Eto.Forms;
using System;
using System.Collections.Generic;


namespace RenlaVio.v2.Views.ListRow
{

    class CiListRow : ItemListRow1<CmdbCi>
    {
        private ListSectionColumn col;
        private CmdbCi item;
        private readonly Services.INavigationService navigationService;
        /// <summary>
        /// These static id-to-name caches only ever grow, and an id whose lookup returns null is
        /// not stored, so it is fetched again on every load.
        /// </summary>
        private static readonly Dictionary<int, string> maingroupCache = new Dictionary<int, string>();
        private static readonly Dictionary<int, string> typeCache = new Dictionary<int, string>();


        public CiListRow()
        {
            navigationService = new Services.NavigationService();
        }

        public override void LoadData(CmdbCi item, ListSectionColumn col)
        {
            this.item = item;
            this.col = col;
            leftPanel.BackgroundColor = PrilatixColors.AccentColor;

            companyIcon.Visible = false;
            userIcon.Visible = false;

            datetime1.Text = "";
            datetime2.Text = "";

            string maingroupName = "";
            string typeName = "";

            // Ids of zero or less skip the lookup and leave the name empty. On a cache miss
            // TryGetValue sets the name to null, and it stays null if the repository finds
            // nothing; string concatenation treats that null as empty, so two missing names give "
            // / ".
            if (item.maingroup_id > 0 && !maingroupCache.TryGetValue(item.maingroup_id, out maingroupName))
            {
                var maingroup = PrilatixRepository.GetItem<CmdbMaingroup>(item.maingroup_id);
                if (maingroup != null)
                {
                    maingroupCache.TryAdd(item.maingroup_id, maingroup.name);
                    maingroupName = maingroup.name;
                }
            }

            if (item.type_id > 0 && !typeCache.TryGetValue(item.type_id, out typeName))
            {
                var type = PrilatixRepository.GetItem<CmdbType>(item.type_id);
                if (type != null)
                {
                    typeCache.TryAdd(item.type_id, type.name);
                    typeName = type.name;
                }
            }

            title.Text = item.id + ": " + item.name;
            description.Text = maingroupName + " / " + typeName;
            company.Text = "";
            user.Text = "";
        }


        /// <summary>
        /// The method is async void to match the event-handler signature. Any exception from the
        /// lookup, the reload or the navigation is caught, and the click then does nothing.
        /// </summary>
        protected override async void NavigateClicked(object sender, MouseEventArgs e)
        {
            try
            {
                var request = new CmdbService();
                var newCi = PrilatixRepository.GetItem<CmdbCi>(item.id);
                newCi = await request.ReloadFromLocalDB(newCi);
                if (newCi != null)
                {
                    navigationService.OpenObject(newCi, col.OpenModal);
                }
            }
            catch
            {

            }
        }

    }
}
