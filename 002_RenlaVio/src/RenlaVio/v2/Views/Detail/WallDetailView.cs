/*
 * Shows one Wall record inside the shared detail view shell. It builds a general form tab, a
 * read-by-users list tab and an attachments tab, and binds each one to the WallDetailViewModel
 * that the constructor sets as DataContext. OnLoad, OnUnLoad, OnPropertyChanged and DisposeTabs
 * all use the tab fields that InitTabs assigns, so InitTabs has to run before them. Dropped files
 * are appended to the Wall's attachment list. BindQuickFields links the subtitle to the manager's
 * Title, and UnbindQuickFields undoes those links.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Prilatix;
using RenlaVio.v2.Controls;
using RenlaVio.v2.Controls.Detail;
using RenlaVio.v2.Services;
using RenlaVio.v2.ViewModels.Detail;
using Eto;
using Eto.Drawing;
using Eto.Forms;

namespace RenlaVio.v2.Views.Detail
{
    public class WallDetailView : DetailView
    {
		#region Filds

		AttachmentsTab attachmentsTab;
		FormSection primaryTab;
		ListSection readByUserTab;
		IWallService service;
		#endregion
		#region Properties

		public override DbSetting.Id ColumnsConfigId
		{
			get { return DbSetting.Id.WallSelectedCols; }
		}
		public override string IconRef 
		{
			get { return "menu_dashboard1"; }
		}
		/// <summary>
		/// Hides the base Object with a typed view of it; the getter yields null when the base
		/// object is not a Wall.
		/// </summary>
		public new Wall Object
		{ 
			get { return base.Object as Wall; }
			set { base.Object = value; }
		}
		public override string WebRef
		{
			// The key is inserted into the path, so a key K gives
			// "?env_hsm=1/#!/prilatix/wall/K?direct_link=true".
			get { return "?env_hsm=1/#!/prilatix/wall/" + Object.Key + "?direct_link=true"; } 

		}
		protected override bool CanHandleFileCopy {
			get { return true; }
		}
		#endregion
		#region Ctor

		/// <summary>
		/// The same navigation flag goes to both the base view and the view model.
		/// </summary>
		public WallDetailView(bool _showListingNavigation = false) : base(_showListingNavigation){
			DataContext = new WallDetailViewModel(_showListingNavigation);
			service = new WallService();
		}
		#endregion
		#region Methods

		/// <summary>
		/// The list is created on first use. The local path is stored as both filename and
		/// downloadPath, and FileInfo.Length throws if the path does not point to an existing file.
		/// </summary>
		protected override void AddFile(string path) {
			FileInfo fileInfo = new FileInfo(path);
			if (Object.files == null)
				Object.files = new List<Prilatix.Attachment>();
			Object.files.Add(new Attachment {
				filename = path,
				downloadPath = path,
				filesize = fileInfo.Length
			});
		}
		/// <summary>
		/// Does nothing unless DataContext is a WallDetailViewModel.
		/// </summary>
		protected override void DeleteButton_MouseUp(object sender, MouseEventArgs e) {
			var viewModel = DataContext as WallDetailViewModel;
			if (viewModel != null) {
				viewModel.DeleteItem(Object);
			}
		}
		protected override void DisposeTabs() {
			primaryTab.Dispose();
			readByUserTab.Dispose();
		}
		protected override void FullscreenButton_MouseUp(object sender, MouseEventArgs e) {
			// With no Wall set, the button is ignored. Otherwise the result of CopyObject is
			// opened rather than Object itself.
			if (Object != null) {
				navigationService.OpenObject<Wall>(this.CopyObject(Object), true);
			}
		}
		protected override void InitTabs() {
			primaryTab = new FormSection {
				Text = Language.Translate("req_request_general"),
				Image = ResourcesManager.GetImage("ico-star")
			};
			readByUserTab = new ListSection
			{
				Text = Language.Translate("prilatix_wall_read"),
				Image = ResourcesManager.GetImage("s16.menu_dashboard1"),
				CreateTitle = Language.Translate("prilatix_default_add"),
				CanCreateRecord = false
			};
			attachmentsTab = new AttachmentsTab(false);
			// The attachments tab follows the view model's Object one way; the view never writes
			// it back.
			attachmentsTab.BindDataContext(c => c.Object, (WallDetailViewModel m) => m.Object, DualBindingMode.OneWay);
			primaryTabControl.Pages.Add(primaryTab);
			primaryTabControl.Pages.Add(readByUserTab);
			primaryTabControl.Pages.Add(attachmentsTab);
			primaryTabControl.SelectedPage = primaryTab;

			primaryTab.BindDataContext(c => c.Manager, (WallDetailViewModel m) => m.PrimaryTabManager, DualBindingMode.OneWay);
			primaryTab.BindDataContext(c => c.IsLoading, (WallDetailViewModel m) => m.IsLoading, DualBindingMode.OneWay);
			readByUserTab.BindDataContext(c => c.Items, (WallDetailViewModel m) => m.ReadByUsers, DualBindingMode.OneWay);
			readByUserTab.BindDataContext(c => c.Count, (WallDetailViewModel m) => m.ReadByUsersCount, DualBindingMode.OneWay);
			readByUserTab.BindDataContext(c => c.Visible, (WallDetailViewModel m) => m.IsReadByUsersVisible, DualBindingMode.OneWay);
			title.BindDataContext(c => c.Text, (WallDetailViewModel m) => m.Title, DualBindingMode.OneWay);
		}
		protected override void OnLoad(EventArgs e) {
			// Handlers are attached here and removed in OnUnLoad, so a view that loads repeatedly
			// never holds duplicate subscriptions.
			readByUserTab.AddClicked += InternalFillTab_AddClicked;
			readByUserTab.VisibleChanged += TabVisibleChanged;
			base.OnLoad(e);
		}
		protected override void OnPropertyChanged([CallerMemberName]string propertyName = null) {
			base.OnPropertyChanged(propertyName);
            // Runs only for SecondaryTabAvailable changes. The secondary control stays hidden
            // unless a secondary tab is available and it holds at least one page.
            if(propertyName == "SecondaryTabAvailable") {
				AddTab(readByUserTab, true, false);
				secondaryTabControl.Visible = SecondaryTabAvailable && secondaryTabControl.Pages.Count > 0;
			}
		}
		protected override void OnUnLoad(EventArgs e) {
			readByUserTab.AddClicked -= InternalFillTab_AddClicked;
			readByUserTab.VisibleChanged -= TabVisibleChanged;
			base.OnUnLoad(e);
		}
		private void InternalFillTab_AddClicked(object sender,EventArgs e) {
			MessageBox.Show("Not implemnted yet.", MessageBoxType.Information);
		}
		protected override void BindQuickFields(ObjectBaseManager value) {
			if(value is WallManager wallManager) {
				// Each binding is recorded in TempBindings so that UnbindQuickFields can later
				// remove exactly these bindings. The text binding is two-way, so edits in the
				// subtitle reach the Title field.
				subTitle.TempBindings.Add(subTitle.Bind(c => c.Text, wallManager.Title.View, m => m.Data, DualBindingMode.TwoWay));
				subTitle.TempBindings.Add(subTitle.Bind(c => c.Enabled, wallManager.Title, m => m.ViewEnabled, DualBindingMode.OneWay));
				if(wallManager.Title.View is Views.FormField.FieldBase fieldBase) {
					subTitle.TempBindings.Add(subTitle.Bind(c => c.ValueHasFocus, fieldBase, m => m.ValueHasFocus, DualBindingMode.TwoWay));
				}
			}
		}
		protected override void UnbindQuickFields() {
			// Each temporary binding is unbound and dropped from Bindings. The list is cleared
			// afterwards so that the next BindQuickFields starts empty.
			foreach (IBinding binding in subTitle.TempBindings) {
				binding.Unbind();
				subTitle.Bindings.Remove(binding);
			}
			subTitle.TempBindings.Clear();
		}
		#endregion
	}
}
