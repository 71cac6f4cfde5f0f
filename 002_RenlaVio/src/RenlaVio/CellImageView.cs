/*
 * Shows a caption label above a 128x128 image. Both controls are created lazily the first time
 * they are accessed. Clicking either control runs DataSet when it holds an Action, so DataSet acts
 * as the click callback. LoadData shows Data only when it is a Bitmap and does nothing in bulk
 * mode.
 */
using Eto.Drawing;
using Eto.Forms;
using System;

namespace RenlaVio
{
    public class CellImageView : Cell
    {
        public CellImageView(Panel context, StackLayout parent) : base(context, parent)
        {
        }

        public override object Data { get; set; }

        public override bool Enabled { get; set; }
        public override EventHandler<Prilatix.EventArgs.Object> ValueChanged { get; set; }

        public Label ValueView
        {
            get
            {
                // Created once on first access. The handler below is attached only at creation, so
                // it is never attached twice.
                if (_value == null)
                {
                    _value = new Label();
                    _value.TextColor = titleColor;
                    _value.Font = FormHelper.CelltitleFont;
                    // On mouse up, DataSet runs if it is an Action and is ignored otherwise.
                    // Handled stops the event from going any further.
                    _value.MouseUp += (sender, e) =>
                    {
                        (DataSet as Action)?.Invoke();
                        e.Handled = true;
                    };
                }
                return _value;
            }
        }

        public override string ViewTitle
        {
            set
            {
                // Kept in a field as well as shown, because ViewTitle has no getter.
                title = value;
                ValueView.Text = value;
            }
        }

        private Eto.Forms.ImageView _imageView;

        private Label _value;

        private ImageView ImageView
        {
            get
            {
                if (_imageView == null)
                {
                    // The size is fixed, so a larger bitmap is shown at 128x128.
                    _imageView = new ImageView()
                    {
                        Size = new Size(128, 128)
                    };
                    _imageView.MouseUp += (sender, e) =>
                    {
                        (DataSet as Action)?.Invoke();
                        e.Handled = true;
                    };
                }
                return _imageView;
            }
        }

        private string title = "";

        public override void InitView()
        {
            Layout.BeginHorizontal();
            Layout.AddCentered(ValueView, null, null, null, null, true, true);
            Layout.EndHorizontal();
            // The image goes in a vertical section below the caption row.
            Layout.BeginVertical(null, null, null, null);
            Layout.AddCentered(ImageView, null, null, false, false, true, true);
        }

        public override void LoadData()
        {
            // In bulk mode the image is not touched.
            if (bulkMode) return;
            Application.Instance.Invoke(() =>
            {
                var d = Data as Bitmap;
                // A null or non-Bitmap Data leaves any earlier image in place.
                if (d != null)
                {
                    ImageView.Image = d;
                }
            });
        }
    }
}
