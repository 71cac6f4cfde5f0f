/*
 * Fill property-form manager that always reads the fill passed to the constructor, and sends
 * refreshes to its detail panel when one is set, otherwise to the base manager.
 */
using Eto.Forms;
using Eto.Drawing;
using RenlaVio;
using Grpc.Core;
using Cdesk.GRPC;

namespace Prilatix
{
	public class InternalFillAdvancedManager : BaseFillAdvancedManager
	{
		private InternalFillDetailPanel controller;
		protected override BaseFill fill => _fill;

		public override IListItem RefItem
		{
			get => fill;
			protected set => _fill = value as BaseFill;
		}
		public InternalFillAdvancedManager(BaseFill _fill) : base(_fill) => this._fill = _fill;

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
