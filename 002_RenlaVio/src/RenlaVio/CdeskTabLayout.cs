using Eto.Drawing;
using Eto.Forms;
using Newtonsoft.Json;
using Prilatix;
using System.Collections.Generic;
using System.Linq;

namespace RenlaVio
{
    /// <summary>
    /// Tab control whose tabs are drawn as buttons on a separate strip. The last page is the
    /// add-tab page, shown on the strip as a plus icon; choosing it opens a new tab. The open tabs are stored as a list of
    /// TabSettings under the layout's setting id.
    /// </summary>
    public abstract class CdeskTabLayout : TabControl
    {
        protected readonly DesktoStackTab customTabsLayout;
        protected readonly TabPage addPage;

        protected CdeskTabLayout(DesktoStackTab customTabsLayout)
        {
            this.customTabsLayout = customTabsLayout;
            addPage = new TabPage();
            Pages.Add(addPage);
            var addIcon = new ImageView
            {
                Image = Bitmap.FromResource("RenlaVio.Resources.fa.small16.plus.png"),
                Size = new Size(16, 16),
                Cursor = Cursors.Pointer
            };
            addIcon.MouseUp += (sender, e) =>
            {
                if (Inited)
                    AddNewPage();
            };
            customTabsLayout.InsertTabView(0, addIcon);
            SelectedIndexChanged += (sender, e) =>
            {
                if (SelectedPage == addPage && Inited)
                    AddNewPage();
            };
        }

        /// <summary>
        /// True once the stored tabs have been opened; until then the add-tab page does nothing.
        /// </summary>
        public bool Inited { get; protected set; }

        /// <summary>
        /// Id of the DbSetting under which the tabs are stored.
        /// </summary>
        protected abstract int SettingsId { get; }

        /// <summary>
        /// Opens a new tab when the add-tab page is chosen: a web page of the desk, unless the
        /// layout opens something else.
        /// </summary>
        protected virtual void AddNewPage()
        {
            var page = new CdeskBrowserPage(this);
            InsertTab(Pages.Count - 1, page);
            SelectedPage = page;
        }

        public void InsertTab(int index, TabPage page)
        {
            Pages.Insert(index, page);
            if (page is ICdeskPage cdeskPage)
                customTabsLayout.InsertTabView(index, cdeskPage.TabView);
            SaveSettings();
        }

        public void RemoveTab(TabPage page)
        {
            int index = Pages.IndexOf(page);
            if (index < 0)
                return;
            if (page is ICdeskPage cdeskPage)
                customTabsLayout.RemoveTabView(cdeskPage.TabView);
            Pages.Remove(page);
            if (SelectedPage == addPage && Pages.Count > 1)
                SelectedIndex = System.Math.Min(index, Pages.Count - 2);
            SaveSettings();
        }

        /// <summary>
        /// Marks the selected page's tab and clears the mark of the others.
        /// </summary>
        public void HighlightPage()
        {
            foreach (var page in Pages.OfType<ICdeskPage>())
            {
                page.Color = page == SelectedPage as ICdeskPage ? ColorHelper.CdeskOrange : Colors.Transparent;
            }
        }

        public List<TabSettings> LoadSettings()
        {
            var setting = PrilatixRepository.GetItem<DbSetting>(SettingsId);
            if (string.IsNullOrEmpty(setting?.value))
                return new List<TabSettings>();
            try
            {
                return JsonConvert.DeserializeObject<List<TabSettings>>(setting.value) ?? new List<TabSettings>();
            }
            catch
            {
                return new List<TabSettings>();
            }
        }

        public void SaveSettings()
        {
            var list = new List<TabSettings>();
            foreach (var page in Pages.OfType<CdeskPage>())
            {
                page.TabSettings.selected = page == SelectedPage;
                list.Add(page.TabSettings);
            }
            PrilatixRepository.SaveItem(new DbSetting { id = SettingsId, value = JsonConvert.SerializeObject(list) }, false, true);
        }
    }
}
