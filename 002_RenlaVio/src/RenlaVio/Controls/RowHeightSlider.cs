/*
 * Labelled slider that lets the user set the row height of a PrilatixGrid and remembers it under a
 * preference key. The slider is created lazily with the saved value and pushes that value to Table
 * at once. Table must therefore be set before Init runs or the title is first read. Changes are
 * debounced: each move updates the title at once, but the height is applied, saved and the columns
 * rebuilt only after the value has stayed still for one second.
 */
using Prilatix;
using RenlaVio.v2.Controls;
using Eto.Drawing;
using Eto.Forms;
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.Controls
{
    public class RowHeightSlider: StackLayout
    {
        private Slider _rowHeightSlider;
        
        private Label _sliderTitle;

        private string rowHeight;

        private string key;

        private CancellationTokenSource tokenSource;

        public PrilatixGrid Table { get; set; }



        private string RowHeight
        {
            get
            {
                // Translated once and cached; when Translate returns the key itself, a fixed
                // literal is used instead.
                if (string.IsNullOrEmpty(rowHeight))
                {
                    rowHeight = Language.Translate("row_height");
                    if (rowHeight == "row_height")
                    {
                        rowHeight = "Výška riadku";
                    }
                }
                return rowHeight;
            }
        }
        private Slider Slider
        {
            get
            {
                if (_rowHeightSlider == null)
                {
                    int rowHeight = 30;
                    // Any failure to convert the stored preference falls back to the minimum
                    // height of 30.
                    try
                    {
                        rowHeight = Convert.ToInt32(Preferences.GetString("", key));
                    }
                    catch
                    {
                        rowHeight = 30;
                    }
                    
                    
                    
                    _rowHeightSlider = new Slider { MinValue = 30, MaxValue = 200, Value = rowHeight };
                    Table.CustomRowHeight = rowHeight;
                    _rowHeightSlider.ValueChanged += _rowHeightSlider_ValueChanged;
                    
                }
                return _rowHeightSlider;
            }
        }

        private Label SliderTitle
        {
            get
            {
                if (_sliderTitle == null)
                {
                    _sliderTitle = new Label() { Font = FormHelper.SansProBold, TextColor = Colors.Black, Text = RowHeight + " (" + Slider.Value.ToString() + ")" };
                }
                return _sliderTitle;
            }
        }

        public RowHeightSlider(string key)
        {
            this.key = key;
            this.Orientation = Orientation.Vertical;
            
        }

        public void Init()
        {
            this.Items.Add(new StackLayoutItem() { Control = SliderTitle, HorizontalAlignment = HorizontalAlignment.Stretch });
            this.Items.Add(new StackLayoutItem() { Control = Slider, HorizontalAlignment = HorizontalAlignment.Stretch });
        }

        /// <summary>
        /// Waits one second and returns true. Cancellation before or during the wait, or any other
        /// exception, returns false instead of throwing.
        /// </summary>
        public async Task<bool> TaskDelay(CancellationToken token)
        {
            try
            {
                token.ThrowIfCancellationRequested();
                await Task.Delay(1000, token);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private async void _rowHeightSlider_ValueChanged(object sender, EventArgs e)
        {
            SliderTitle.Text = RowHeight + " (" + Slider.Value.ToString() + ")";
            // Cancelling the previous token ends its pending wait with false, so only the latest
            // change survives. Dragging through 40, 50 and 60 within a second applies only 60.
            tokenSource?.Cancel();
            tokenSource = null;
            tokenSource = new CancellationTokenSource();
            if (await TaskDelay(tokenSource.Token))
            {
                // Skipped when the value ended where the table already is, which avoids a needless
                // save and rebuild.
                if (Table.CustomRowHeight != Slider.Value)
                {
                    Table.CustomRowHeight = Slider.Value;
                    Preferences.SetString("", key, Slider.Value.ToString());
                    await Table.BuildColumns(true);
                }                
            }
        }
    }



}
