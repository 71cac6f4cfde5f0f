/*
 * Lays out an icon, a title and a value label on one row, with a full-width slider beneath them.
 * The slider's ValueChanged handler is attached only while the item is loaded. Each change writes
 * the value into Count and then passes it to Command if CanExecute allows.
 */
using System;
using System.Windows.Input;
using Eto.Drawing;
using Eto.Forms;

namespace RenlaVio.v2.Controls.Listing
{
    /// <summary>
    /// Slider of the tool panel with an icon, a title and the current value; moving it runs
    /// Command with the new value.
    /// </summary>
    public class SliderToolItem : Panel
    {
        private readonly Label countLbl;
        private readonly Label titleLbl;

        public SliderToolItem()
        {
            ImageView = new ImageView { Size = new Size(20, 20) };
            titleLbl = new Label
            {
                Font = FormHelper.PoppinsRegular,
                TextColor = PrilatixColors.DefaultForeground,
                VerticalAlignment = VerticalAlignment.Center
            };
            countLbl = new Label
            {
                Font = FormHelper.PoppinsSemiBold,
                TextColor = PrilatixColors.DefaultForeground,
                VerticalAlignment = VerticalAlignment.Center
            };
            Slider = new Slider { Style = "prilatix" };

            var layout = new DynamicLayout { Padding = new Padding(10, 5), Spacing = new Size(10, 5) };
            layout.BeginHorizontal();
            // Only the title is scaled horizontally, so the icon and the value keep their natural
            // widths at the row's ends.
            layout.Add(ImageView, false, false);
            layout.Add(titleLbl, true, false);
            layout.Add(countLbl, false, false);
            layout.EndHorizontal();
            // A separate vertical section puts the slider on its own row, across the full width.
            layout.BeginVertical();
            layout.Add(Slider, true, false);
            layout.EndVertical();
            Content = layout;
        }

        public Slider Slider { get; }

        public ImageView ImageView { get; }

        public ICommand Command { get; set; }

        public string Title
        {
            get => titleLbl.Text;
            set => titleLbl.Text = value;
        }

        /// <summary>
        /// The value as shown beside the title.
        /// </summary>
        public string Count
        {
            get => countLbl.Text;
            set => countLbl.Text = value;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Attaching here and detaching on unload means the handler, and so Command, runs only
            // while the item is loaded.
            Slider.ValueChanged += Slider_ValueChanged;
        }

        protected override void OnUnLoad(EventArgs e)
        {
            Slider.ValueChanged -= Slider_ValueChanged;
            base.OnUnLoad(e);
        }

        private void Slider_ValueChanged(object sender, EventArgs e)
        {
            // A value set directly into Count is overwritten at the slider's next change.
            Count = Slider.Value.ToString();
            if (Command != null && Command.CanExecute(Slider.Value))
            {
                Command.Execute(Slider.Value);
            }
        }
    }
}
