/*
 * A multi-line text field whose text is two-way bound to the field's Data, paired with an insert
 * button that opens a context menu for appending a request's or work order's title or text to that
 * Data. InitControls either reuses controls cached under Key, stripping their old bindings and
 * click handlers, or builds new ones; both paths then bind the label and text area to the same
 * field properties. The insert button panel is visible only when Fill is set and its work_order_id
 * plus request_id is positive. The extension Add places the title, button panel and text area in
 * one horizontal row of a DynamicLayout, with a width set by the column count.
 */
using RenlaVio.Controls;
using RenlaVio.v2.Controls;
using RenlaVio.v2.IStyle;
using Eto.Drawing;
using Eto.Forms;
using System;
using System.Linq;
using static Prilatix.PrilatixRepository;

namespace RenlaVio.v2.Views.FormField
{
    public class FillDescriptionField : TextAreaField
    {
        GridPanel insertBtnPanel;
        Panel insertBtnBorder;
        RoundedImageButton insertBtn;
        public RoundedImageButton InsertBtn => insertBtn;

        public GridPanel InsertBtnPanel => insertBtnPanel;

        protected override Control FormControl => this.textArea;


        public Prilatix.BaseFill Fill { get; set; }

        /// <summary>
        /// After the base load, a null Data becomes an empty string, so the two-way text binding
        /// gets an empty string rather than null.
        /// </summary>
        public override void LoadData()
        {
            base.LoadData();
            if (Data == null)
                Data = "";
        }

        protected override void InitControls()
        {
            Control[] controls;
            // Cached controls are read back as title label, text area, insert button, button
            // panel, the same order the else branch stores in Controls; changing one order without
            // the other breaks these casts.
            if (Cache != null && Cache.TryGetValue(Key, out controls))
            {
                titleLbl = controls[0] as FormLabel;
                textArea = controls[1] as RenlaVio.v2.Controls.TextArea;
                insertBtn = controls[2] as RoundedImageButton;
                insertBtnPanel = controls[3] as GridPanel;
                titleLbl.Unbind();

                // Clearing the click handlers before re-adding keeps a reused button from opening
                // the menu once for every past initialization.
                insertBtn.RemoveClickedEvents();
                insertBtn.Clicked += InsertBtn_MouseUp;

                // Only bindings recorded in TempBindings are removed here, and they are re-added
                // at the end of this method, so each init leaves one set of text area bindings.
                foreach (var item in textArea.TempBindings)
                {
                    item.Unbind();
                    textArea.Bindings.Remove(item);
                }
                textArea.TempBindings.Clear();
                textArea.Text = "";
                // Visibility is recomputed because Fill may differ from when the controls were
                // cached; for example, work_order_id 0 and request_id 7 gives 7 > 0, so the panel
                // shows.
                insertBtnPanel.Visible = Fill != null && (Fill.work_order_id + Fill.request_id) > 0;

                Controls = controls;
            }
            else
            {
                titleLbl = CreateTitleLabel(true);
                textArea = new RenlaVio.v2.Controls.TextArea()
                {
                    TextColor = this.TextColor,
                    Font = this.Font,
                    BackgroundColor = this.BackgroundColor,
                    EnabledBackgroudnColor = this.FocusedBackgroundColor,
                    DisabledBackgroundColor = this.BackgroundColor,
                    MinimumSize = new Size(250, 35),
                    Height = 105,
                    Width = 250,
                    Visible = this.Visible
                };
                textArea.Margin(0, 0, 0, 10);
                insertBtn = new RoundedImageButton(2, false)
                {
                    Text = Prilatix.Language.Translate("prilatix_fill_insert"),
                    BackgroundColor = PrilatixColors.ListingBackground                    
                };
                insertBtn.Clicked += InsertBtn_MouseUp;
                // The border goes into Panel1 and the button into Panel2 of the grid panel; the
                // border is not stored in Controls, so insertBtnBorder is not restored on the
                // cached path.
                this.insertBtnBorder = new Panel() { BackgroundColor = PrilatixColors.ListingBackground, Style = "DropDownPanel" };
               insertBtnPanel = new GridPanel();
                insertBtnPanel.Panel1 = insertBtnBorder;
                insertBtnPanel.Panel2 = insertBtn;
                insertBtnPanel.Visible = Fill!=null && (Fill.work_order_id + Fill.request_id)>0;

                Controls = new Control[]{
                    titleLbl,
                    textArea,
                    insertBtn,
                    insertBtnPanel
                };

            }

            // These bindings run on both paths; on the cached path the label was unbound and the
            // text area's temporary bindings were removed above.
            titleLbl.Bind(c => c.Text, this, m => m.ViewTitle, DualBindingMode.TwoWay);
            titleLbl.Bind(c => c.Visible, this, m => m.Visible, DualBindingMode.OneWay);

            textArea.TempBindings.Add(textArea.Bind(c => c.Text, this, m => m.Data, DualBindingMode.TwoWay));
            textArea.TempBindings.Add(textArea.Bind(c => c.Visible, this, m => m.Visible, DualBindingMode.OneWay));
            textArea.TempBindings.Add(textArea.Bind(c => c.Enabled, this, m => m.Enabled, DualBindingMode.OneWay));
            // ValueHasFocus flows only from the control back to the field.
            textArea.TempBindings.Add(textArea.Bind(c => c.ValueHasFocus, this, m => m.ValueHasFocus, DualBindingMode.OneWayToSource));           
        }

        /// <summary>
        /// Builds a new menu on each click. The work order is looked up by Fill.work_order_id, and
        /// the request by that work order's request_id, or by Fill.request_id when no work order is
        /// found. Each entry is inserted at index 0, so work order entries end up above request
        /// entries, and within each pair the text entry sits above the title entry. The menu is
        /// shown only when it has at least one entry.
        /// </summary>
        private void InsertBtn_MouseUp(object sender, EventArgs e)
        {
            var c = new ContextMenu();

            var wo = GetItem<Prilatix.WorkOrder>(Fill.work_order_id);
            var req_id = wo?.request_id ?? Fill.request_id;

            var req = GetItem<Prilatix.Request>(req_id);
            if (req != null)
            {
                Eto.Forms.Command req_title = new Eto.Forms.Command(new EventHandler<EventArgs>((object sender, EventArgs e) =>
                {
                    string insertText = req.Header + " / " + req.req_title;
                    // Text is appended with no separator; for example, Data "abc" plus "H / T"
                    // becomes "abcH / T". OnDataChanged is then raised explicitly.
                    this.Data = this.Data?.ToString() + insertText;
                    OnDataChanged();
                }))
                {
                    MenuText = Prilatix.Language.Translate(Prilatix.Language.Translate("task_request_lbl") + " - " + Prilatix.Language.Translate("cdkes_default_title").Replace(":", "").ToLower())
                };
                c.Items.Add(req_title, 0);

                Eto.Forms.Command req_text = new Eto.Forms.Command(new EventHandler<EventArgs>((object sender, EventArgs e) =>
                {
                    // Leading newlines from the HTML conversion are trimmed so the text starts
                    // right where Data ends; a null conversion result appends nothing.
                    string insertText = Prilatix.StringUtils.HtmlConvert(req.req_text)?.TrimStart('\n', '\r') ;
                    this.Data = this.Data?.ToString() + insertText;
                    OnDataChanged();
                }))
                {
                    MenuText = Prilatix.Language.Translate("task_request_lbl") + " - " + Prilatix.Language.Translate("task_text_lbl").Replace(":", "").ToLower()
                };
                c.Items.Add(req_text, 0);
            }

            if (wo != null)
            {
                Eto.Forms.Command wo_title = new Eto.Forms.Command(new EventHandler<EventArgs>((object sender, EventArgs e) =>
                {
                    // The work order title is "CDWO-" plus its number, and only the name goes
                    // through HtmlConvert.
                    string insertText = "CDWO-" + wo.number.ToString() + " / " + Prilatix.StringUtils.HtmlConvert(wo.name);
                    this.Data = this.Data?.ToString() + insertText;
                    OnDataChanged();
                }))
                {
                    MenuText = Prilatix.Language.Translate("prilatix_work_order") + " - " + Prilatix.Language.Translate("cdkes_default_title").Replace(":", "").ToLower()
                };
                c.Items.Add(wo_title, 0);

                Eto.Forms.Command wo_text = new Eto.Forms.Command(new EventHandler<EventArgs>((object sender, EventArgs e) =>
                {
                    string insertText = Prilatix.StringUtils.HtmlConvert(wo.description)?.TrimStart('\n', '\r');
                    this.Data = this.Data?.ToString() + insertText;
                    OnDataChanged();
                }))
                {
                    MenuText = Prilatix.Language.Translate("prilatix_work_order") + " - " + Prilatix.Language.Translate("task_text_lbl").Replace(":", "").ToLower()
                };
                c.Items.Add(wo_text, 0);
            }

            if (c.Items.Count > 0)
                c.Show();
        }
    }
    static class FillDescriptionFieldExtenions
    {

        /// <summary>
        /// Calls Init(-1), then adds controls only when the title label is not already parented by
        /// this layout, so repeated calls do not add a second copy. numOfEmptyCols is clamped to at
        /// least 1. When layout.Tag is an int above 1, the width is 250 per column plus 150 per
        /// gap; otherwise it is 150 per column plus 150 per gap. For example, 2 columns with Tag 3
        /// gives 650, and with no Tag it gives 450.
        /// </summary>
        public static void Add(this FillDescriptionField formField, DynamicLayout layout, int numOfEmptyCols = 1)
        {
            formField.Init(-1);
            if (formField.TitleLbl.Parent != layout)
            {
                numOfEmptyCols = Math.Max(1, numOfEmptyCols);
                var tag = layout.Tag;
                if (tag is int
                    && ((int)tag) > 1)
                {
                    formField.TextArea.Width = 250 * numOfEmptyCols + (numOfEmptyCols - 1) * 150;
                }
                else
                {
                    formField.TextArea.Width = 150 * numOfEmptyCols + (numOfEmptyCols - 1) * 150;
                }
                layout.BeginVertical(FieldBase.FieldPadding);

                layout.BeginHorizontal(true);

                // The inner vertical group stacks the title above the centered insert button
                // panel, to the left of the text area.
                layout.BeginVertical();
                layout.Add(formField.TitleLbl, false, true);

                layout.AddCentered(formField.InsertBtnPanel, new Padding(10, 5), null, false, false, true, true);
                layout.EndVertical();

                layout.Add(formField.TextArea, false, false);

                // A trailing space cell is added only when the field spans more than one column.
                if (numOfEmptyCols > 1)
                    layout.AddSpace(false, false);
                layout.EndHorizontal();
                layout.EndVertical();
            }
        }
    }
}
