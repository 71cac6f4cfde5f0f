/*
 * Form field title label whose hide can wait for a fade-away animation on its platform handler
 * before it becomes invisible.
 */
using System;

using Eto.Drawing;
using Eto.Forms;

using RenlaVio.v2.IStyle;
using RenlaVio.v2.Models;

namespace RenlaVio.v2.Views.FormField
{
	public class FormLabel : Label
	{
		public bool IsFadeAway { get; set; }

		public override bool Visible
        {
			get => base.Visible;
			set
			{
				if (value != base.Visible)
				{
					if (!value)
					{
						var c = Handler as IFadeAwayControl;
						if (c != null && IsFadeAway)
						{
							// The early return defers the real hide until FadeAway completes, and
							// a failing fade still hides the label.
							Application.Instance.Invoke(async () => {
								try
								{
									await c.FadeAway();
									base.Visible = value;
								}
								catch
								{
									base.Visible = value;
								}
							});
							return;
						}
					}
					base.Visible = value;
				}
			}
		}
		public FormLabel()
        {
			this.FadeInLabel();
			this.FormFieldTitle();
		}
    }
}
