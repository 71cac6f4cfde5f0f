/*
 * Fill property-form manager that reads the current fill from its detail panel and sends refreshes
 * to that panel when one is set; without a panel it uses the fill passed to the constructor and
 * the base refresh.
 */
using Eto.Forms;
using Eto.Drawing;
using RenlaVio;
using Grpc.Core;
using Cdesk.GRPC;

namespace Prilatix
{
	public class FillAdvancedManager : BaseFillAdvancedManager
	{
		private FillDetailPanel controller;
		protected override BaseFill fill
		{
			get
			{
				if (this.controller == null)
					return _fill;

				return this.controller.Object;
			}
		}

		public override IListItem RefItem
		{
			get => fill;
			protected set => _fill = value as BaseFill;
		}

		public FillAdvancedManager(BaseFill _fill) : base(_fill) => this._fill = _fill;

		public override void RefreshContent()
		{
			if (this.controller != null)
			{
				this.controller.RefreshContent();
			}
			else
			{
				base.RefreshContent();
			}
		}
	}
}
