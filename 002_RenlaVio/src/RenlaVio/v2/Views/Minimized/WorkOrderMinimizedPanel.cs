/*
 * Builds the collapsed side strip for a work order detail view by appending a toolbar below the
 * base layout. The toolbar has a separator line and a fill-add icon. The icon's visibility is
 * bound to WorkOrderDetailViewModel.IsFillListVisible, and the icon is added only with create
 * rights for general or internal fill records. A click is passed to the WorkOrderDetailView's
 * FillTab_AddClicked, reusing that view's add logic; the handler lives only between OnLoad and
 * OnUnLoad.
 */
using RenlaVio.v2.ViewModels.Detail;
using RenlaVio.v2.Views.Detail;
using Prilatix;
using Eto.Drawing;
using Eto.Forms;
using RenlaVio.v2.IStyle;
using System;

namespace RenlaVio.v2.Views.Minimized
{
    public class WorkOrderMinimizedPanel : MinimizedPanel
    {
        private ImageView addFill;

        protected override void InitLayout()
        {
            base.InitLayout();

            listSectionToolbar = new StackLayout()
            {
                Orientation = Orientation.Vertical,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Stretch,
                Spacing = 10,
                Padding = new Padding(0, 20, 0, 0),
                Items =
                {
                    new StackLayoutItem()
                    {
                        // A 1-pixel-high panel stretched across the width, used as a separator
                        // line above the icon.
                        Control = new Panel()
                        {
                            Height = 1,
                            BackgroundColor = PrilatixColors.DefaultBorder,
                        },
                        HorizontalAlignment = HorizontalAlignment.Stretch
                    }
                }
            };
            addFill = new ImageView()
            {
                Size = new Size(30, 30),
                Image = ResourcesManager.GetImage("ico-add-fill"),
                ToolTip = Language.Translate("main_add_ff")
            };

            addFill.BindDataContext(c => c.Visible, (WorkOrderDetailViewModel m) => m.IsFillListVisible);
            // Either create right is enough; with neither, the icon is never placed, though it is
            // still created and bound.
            if (Acl.Access(Acl.Modules.fulfillment_record, Acl.Action.Create) || Acl.Access(Acl.Modules.fulfillment_record_internal, Acl.Action.Create))
            {
                listSectionToolbar.Items.Add(addFill);
            }

            dynamicLayout.BeginVertical();
            dynamicLayout.Add(listSectionToolbar, true, true);
            dynamicLayout.EndVertical();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            addFill.MouseUp += AddFill_MouseUp;
        }

        protected override void OnUnLoad(EventArgs e)
        {
            addFill.MouseUp -= AddFill_MouseUp;
            base.OnUnLoad(e);
        }

        private void AddFill_MouseUp(object sender, MouseEventArgs e)
        {
            // Any other kind of detail view leaves the click unhandled.
            if (this.DetailView is WorkOrderDetailView wdv)
            {
                wdv.FillTab_AddClicked(sender, e);
            }
        }
    }
}
