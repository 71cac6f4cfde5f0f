/*
 * Provides the recipients editor for a wall entry, taking the entry from the attached panel when
 * there is one and otherwise from the stored field. A single section holds one required cell that
 * loads, checks and saves the list of recipient user ids.
 */
using RenlaVio;
using Eto.Forms;
using ValroRo;
using System.Collections.Generic;
using System;

namespace Prilatix
{
	public class WallRecipientManager : ObjectBaseManager
	{
		private WallDetailPanel controller;
		private StackLayout layout;

		private Wall _wall;
		private List<InovaObject> solvers;

		private FormCell _recipients;

		public Wall wall
		{
			get
			{
				return controller != null ? controller.Object : this._wall;
			}
		}

		public override IListItem RefItem { get => wall; protected set => _wall = value as Wall; }

		public WallRecipientManager(WallDetailPanel controller, StackLayout layout) : base(controller, layout)
		{
			this.controller = controller;
			this.layout = layout;
		}

		protected override void InitDataSets()
		{
			InitSolvers();
		}

		private void InitSolvers()
		{
			solvers = InovaObjectManager.Users(new int[0], false, null);
		}

		public override void InitViews()
		{
			Cells = new Dictionary<FormCell.Section, List<FormCell>>();
			Cells.Add(TitleHeader, new List<FormCell>() { Recipients }); //RECIPIENTS
		}

		public FormCell Recipients { get {
				if (_recipients == null || ForceReload)
				{
					_recipients = new FormCell(controller)
					{
						Enabled = () =>
						{
							return true;
						},
						Required = true,
						CheckRequiredField = () =>
						{
							// A null or empty list fails the required check.
							if (wall.recipients != null && wall.recipients.Count > 0)
								return true;
							return false;
						},
						Title = Language.Translate("cdesk_wall_recipients"),
						FieldValue = () =>
						{
							return wall.recipients;
						},
						LoadAction = (obj) =>
						{
							(obj as FormCell.IView).DataSet = new string[] { "User", @"id, name as value",
								"status='A' AND type NOT IN ('C','G','X','U') AND length(name) > 0 AND id",
								"status='A' AND type NOT IN ('C','G','X','U') AND length(name) > 0 AND name_nd", "ORDER BY name ASC" };
							(obj as FormCell.IView).Data = wall.recipients;
						},
						SaveAction = (obj) =>
						{
							// The view must return a List<int>, which replaces the whole list.
							wall.recipients = (List<int>)obj;
						},
						View = new CellQueryToken(controller, layout, true),
					};
				}
				return _recipients;
			} }
	}
}
