/*
 * Base for managers that build a property form for a fill: a subclass chooses which fill is
 * current, and InitViews regenerates custom-property cells from that fill's Properties, passing
 * RefreshContent as the callback the generated cells invoke.
 */
using System.Collections.Generic;
using Eto.Forms;
using Eto.Drawing;
using RenlaVio;
using Grpc.Core;
using Cdesk.GRPC;

namespace Prilatix
{
	public abstract class BaseFillAdvancedManager : ObjectBaseManager
	{
		protected BaseFill _fill;

		protected abstract BaseFill fill { get; }

		public override IListItem RefItem
		{
			get => _fill;
			protected set => _fill = value as BaseFill;
		}
		public BaseFillAdvancedManager(BaseFill _fill) => this._fill = _fill;

		protected override void InitDataSets()
		{
		}

		public override void InitViews()
		{
			Cells = new Dictionary<FormCell.Section, List<FormCell>>();

			CustomCells.ResetCache();
			CustomCells.GenerateCustomerPropertyUI(Cells, fill.Properties, delegate
			{
				RefreshContent();
			});
		}
	}
}
