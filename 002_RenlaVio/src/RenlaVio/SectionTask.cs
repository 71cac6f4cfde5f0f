using Eto.Forms;
using ValroRo;
using System.Collections.Generic;

#if __MOBILE__
#else
#endif

namespace RenlaVio {

	/// <summary>
	/// SectionTask.
	/// </summary>
	public class SectionTask : SectionPanel<Prilatix.Task> {

		#region Properties

		public override Prilatix.MenuManager.Section SectionId => Prilatix.MenuManager.Section.Task;

		public override string TabIconPath => "RenlaVio.Resources.fa_black.small.tasks.png";

		public override string Title => Prilatix.Language.Translate(Prilatix.Language.Key.cdesk_task_lbl);

		protected override MainListPanel ListPanel {
			get {
				if (_listPanel == null) {
					_listPanel = new TaskListPanel(initWithMode);
					_listPanel.SizeChanged += Resize;

					_listPanel.ValueChanged += ValueChanged;
					_listPanel.AddClicked += _listPanel_AddClicked;
					_listPanel.CloseDetail += _listPanel_CloseDetail;
					_listPanel.LayoutModeChanged += (sender, e) => {
						SetLayoutMode(_listPanel.ListingMode);
					};
				}

				return _listPanel;
			}
		}

		#endregion Properties

		#region Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="SectionTask"/> class.
		/// </summary>
		public SectionTask(TaskDetailPanel detailPanel) : base(detailPanel) { }

		public SectionTask(int id = 0, Dictionary<string, object> keyValues = null) : base(id, keyValues) { }

		#endregion Constructors

		#region Public methods

		public override void AddNewItem() {
			var links = new List<InovaObject> { new InovaObject { id = 0, value = Prilatix.Language.Translate(Prilatix.Language.Key.cdesk_default_noe) } };

			if(links.Count > 1) {
				var link = TaskDetailPanel.TaskLink.None;
				// ask for recordtype
				var dialog = new DialogRadioButton(Prilatix.Language.Translate(Prilatix.Language.Key.task_new_task), Prilatix.Language.Translate(Prilatix.Language.Key.cdesk_fill_link_to), links);
				dialog.SavePressed += (sender, e) => {
					link = (TaskDetailPanel.TaskLink)System.Convert.ToInt32(e.Data);
				};
				dialog.ShowModal();

				var detailPanel = new TaskDetailPanel(-1, link, 0);
				CheckCreateAcl(detailPanel);
			} else {
				var detailPanel = new TaskDetailPanel(-1, TaskDetailPanel.TaskLink.None, 0);
				CheckCreateAcl(detailPanel);
			}
		}

		#endregion Public methods

		#region Protected methods

		protected override void CreateDetailPanel(int id, Dictionary<string, object> keyValues) {
			detailPanel = new TaskDetailPanel(this, id);
		}

		#endregion Protected methods

		#region Private methods

		private void _listPanel_AddClicked(object sender, string e) {
			AddNewItem();
		}

		private async void CheckCreateAcl(TaskDetailPanel content) {
			if (!Prilatix.Acl.Access(content.AclModule, Prilatix.Acl.Action.Create, false)) {
				FormHelper.DetachAndDispose(content, true);
				MessageBox.Show(Prilatix.Language.Translate(Prilatix.Language.Key.cdesk_default_perm_denied), MessageBoxType.Information);
				return;
			}

			await base.navigationService.NavigateToObjectModal<Prilatix.Task>(content);
		}

		#endregion Private methods
	}
}
