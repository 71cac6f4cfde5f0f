/*
 * A text cell that edits rich text in one of two ways. In HTML-editor mode an HtmlEditor sits in
 * the layout, a button toggles its height, and double-clicking the view opens it in the main
 * detail panel. In plain mode a RichTextArea feeds typed text straight into Data and offers a
 * right-click menu for inserting request and work order text. Loaded data flows from Data into the
 * view and, only on the first load, into the HtmlEditor. Edits come back through the editor's
 * OnChange or the area's TextChanged, which set Data and raise ValueChanged through
 * AfterValueTextChanged. Dispose detaches these handlers.
 */
using Prilatix;
using Eto.Forms;
using System;

namespace RenlaVio
{
    public class CellRichText : CellText
    {
        public CellRichText(Panel context, StackLayout parent, bool useHtmlEditor = true)
        {
            // Without a context no fields are set and no controls are built, and useHtmlEditor
            // keeps its default.
            if (context != null)
            {
                this.useHtmlEditor = useHtmlEditor;
                this.context = context;
                this.parent = parent;
                // The button is created before InitView because InitView adds showBtn to the
                // layout when useHtmlEditor is set.
                Application.Instance.Invoke(() =>
                {
                    if (useHtmlEditor)
                    {
                        showBtn = new Button()
                        {
                            Text = "zväčšiť/zmenšiť okno",
                            TextColor = ColorHelper.CdeskOrange,
                        };
                        showBtn.Font = FormHelper.DefaultUnderlineFont;
                        showBtn.Click += ShowBtn_Click;
                    }
                    InitView();
                }); ;
            }
        }

        /// <summary>
        /// Only records the editor choice. No controls or layout are created here.
        /// </summary>
        public CellRichText(bool useHtmlEditor = true)
        {
            this.useHtmlEditor = useHtmlEditor;
        }

        public override bool Enabled
        {
            get
            {
                // Reads ValueView directly, which creates the control on first use. Unlike the
                // setter, it does not go through Invoke.
                return ValueView.Enabled;
            }
            set
            {
                Application.Instance.Invoke(() =>
                {
                    ValueView.Enabled = value;
                    // A disabled cell is shown with the tab background colour, and an enabled one
                    // with white.
                    if (!value)
                    {
                        ValueView.BackgroundColor = ColorHelper.WelvaVik_TabBackgorund;
                    }
                    else
                    {
                        ValueView.BackgroundColor = ColorHelper.White;
                    }
                });
            }
        }

        public Prilatix.BaseFill FillId
        {
            get
            {
                return fillId;
            }

            set
            {
                fillId = value;
                // The value goes to the editor only in HTML mode, and reading HtmlEditor creates
                // the editor if it does not exist yet.
                if (useHtmlEditor)
                {
                    HtmlEditor.FillId = value;
                }
            }
        }

        public int Height
        {
            set
            {
                Application.Instance.Invoke(() =>
                {
                    // The height is applied to whichever of the two concrete controls ValueView
                    // turned out to be.
                    if (ValueView is RichTextArea richTextArea)
                    {
                        richTextArea.Height = value;
                    }
                    if (ValueView is HtmlPanel htmlPanel)
                    {
                        htmlPanel.Height = value;
                    }
                });
            }
        }

        public HtmlEditor HtmlEditor
        {
            get
            {
                // Built on first access, which also attaches the OnChange handler.
                if (_htmlEditor == null)
                {
                    InitHtmlEditor();
                }
                return _htmlEditor;
            }
        }

        public override Control ValueView
        {
            get
            {
                if (_value == null)
                {
                    // HtmlPanel is used only on Windows in HTML mode. Elsewhere the control is a
                    // RichTextArea even in HTML mode, and it is then made read-only so that edits
                    // go through the HtmlEditor.
                    if (PrilatixApplication.PrilatixInstance.GetPlatform == Platform.Windows && useHtmlEditor)
                    {
                        _value = new HtmlPanel()
                        {
                            Height = 200
                        };
                    }
                    else
                    {
                        _value = new RichTextArea()
                        {
                            Height = 200
                        };
                    }

                    _value.BackgroundColor = ColorHelper.White;

                    _value.TextColor = ColorHelper.CdeskDark;

                    if (_value is RichTextArea r)
                    {
                        r.ReadOnly = useHtmlEditor;
                    }

                    // In HTML mode, double-clicking opens the editor. In plain mode, typing
                    // updates Data and a right click opens the insert menu.
                    if (useHtmlEditor)
                    {
                        _value.ToolTip = Prilatix.Language.Translate("cdesk_doubleClick_toEdit");
                        _value.GotFocus += _value_GotFocus;
                        _value.MouseDoubleClick += _value_MouseDoubleClick;
                    }
                    else
                    {
                        _value.TextChanged += _value_TextChanged;
                        _value.MouseDown += _value_MouseDown;
                    }
                }
                return _value;
            }
        }

        /// <summary>
        /// Makes the editor's content get seeded only once. Later LoadData calls, including the one
        /// made from OnChange, do not overwrite what the user typed in the editor.
        /// </summary>
        private bool firstLoad = true;

        public override void AfterValueTextChanged()
        {
            ValueChanged?.Invoke(this, new Prilatix.EventArgs.Object(Data));
        }

        /// <summary>
        /// Detaches every OnChange subscriber before disposing the editor, then clears the field,
        /// so a later HtmlEditor access would build a new editor.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();

            if (_htmlEditor != null)
            {
                if (_htmlEditor.OnChange != null)
                {
                    foreach (var item in _htmlEditor.OnChange.GetInvocationList())
                    {
                        _htmlEditor.OnChange -= item as EventHandler<string>;
                    }
                }
                _htmlEditor.Dispose();
                _htmlEditor = null;
            }

            if (_value != null)
            {
                _value.MouseUp -= _value_MouseUp;
                _value.MouseDoubleClick -= _value_MouseDoubleClick;
                _value.TextChanged -= _value_TextChanged;
                _value.MouseDown -= _value_MouseDown;
            }

            if (showBtn != null && !showBtn.IsDisposed)
            {
                showBtn.Click -= ShowBtn_Click;
                showBtn.Dispose();
            }
            // Cleared even when the button was already disposed.
            showBtn = null;
        }

        public override void InitView()
        {
            // Lays out a title row, with the size button in HTML mode, above a body that holds the
            // HtmlEditor in HTML mode and ValueView otherwise.
            Layout.Padding = new Eto.Drawing.Padding(10, 10);
            Layout.BeginVertical();
            Layout.BeginHorizontal();
            Layout.Add(TitleView, true, false);
            if (useHtmlEditor)
            {
                Layout.Add(showBtn, false, false);
            }
            Layout.EndHorizontal();
            Layout.EndVertical();
            Layout.BeginVertical();
            if (useHtmlEditor)
            {
                Layout.Add(HtmlEditor, true, true);
            }
            else
            {
                Layout.Add(ValueView, true, true);
            }
            Layout.EndVertical();
            // Init runs on the UI thread and is skipped when the editor is already initialised.
            Application.Instance.Invoke(() =>
            {
                if (useHtmlEditor && !HtmlEditor.Inited)
                {
                    HtmlEditor.Init();
                }
            });
        }

        public override void LoadData()
        {
            // In bulk mode neither the view nor the editor is updated.
            if (bulkMode) return;
            Application.Instance.Invoke(() =>
            {
                // Only text controls get the text. The style is cleared and then set to "richtext"
                // again after each load. If the conversion throws, the text is left empty.
                if (ValueView is TextControl t)
                {
                    try
                    {
                        t.Text = Convert.ToString(Data);
                        t.Style = "";
                        t.Style = "richtext";
                    }
                    catch
                    {
                        t.Text = "";
                    }
                }

                // If the editor is already initialised, the content is set directly; otherwise it
                // is stored as OriginalContent. LastSavedContent is set to the loaded value in
                // both cases.
                if (firstLoad && useHtmlEditor)
                {
                    firstLoad = false;
                    if (HtmlEditor.Inited)
                    {
                        HtmlEditor.Content = Convert.ToString(Data);
                        HtmlEditor.LastSavedContent = Convert.ToString(Data);
                    }
                    else
                    {
                        HtmlEditor.OriginalContent = Convert.ToString(Data);
                        HtmlEditor.LastSavedContent = Convert.ToString(Data);
                    }
                }
            });
        }

        private void _value_GotFocus(object sender, System.EventArgs e)
        {
        }

        private void _value_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            open();
        }

        private void _value_MouseDown(object sender, MouseEventArgs e)
        {
            // Alternate is the right mouse button.
            if (e.Buttons == MouseButtons.Alternate)
            {
                ContextMenu();
            }
        }

        private void _value_MouseUp(object sender, MouseEventArgs e)
        {
        }

        private void _value_TextChanged(object sender, System.EventArgs e)
        {
            // Trailing CR, LF and spaces are trimmed, so "abc \r\n" becomes "abc" in Data.
            Data = _value.Text.TrimEnd(new System.Char[] { '\r', '\n', ' ' });
            AfterValueTextChanged();
        }

        private void ContextMenu()
        {
            // The menu is built only when FillId is set. The request id comes from the work order
            // when one is found, and from FillId otherwise.
            if (FillId != null)
            {
                ContextMenu m = new ContextMenu();
                wo = PrilatixRepository.GetItem<WorkOrder>(FillId.work_order_id);
                var req_id = (wo != null) ? wo.request_id : FillId.request_id;
                req = PrilatixRepository.GetItem<Request>(req_id);
                if (req != null)
                {
                    Command com_req_title = new Command((sender2, e2) =>
                    {
                        // The text is the first three characters of the translated request label,
                        // a dot, then the header and title. It is appended to the area, and Data
                        // takes the whole, untrimmed text.
                        var val = Language.Translate("task_request_lbl").Substring(0, 3) + ". " + req.Header + " / " + req.req_title;
                        (_value as RichTextArea).Append(val, false);
                        Data = _value.Text;
                        AfterValueTextChanged();
                    });
                    com_req_title.MenuText = Language.Translate(Language.Translate("task_request_lbl") + " - " + Language.Translate("cdkes_default_title").Replace(":", "").ToLower());
                    // Each command is inserted at index 0, so the final order reverses the order
                    // they were added in: work order description, work order name, request text,
                    // request title.
                    m.Items.Add(com_req_title, 0);
                    Command com_req_text = new Command((sender2, e2) =>
                    {
                        var val = Language.Translate("task_request_lbl").Substring(0, 3) + ". " + req.Header + " / " + StringUtils.HtmlConvert(req.req_text);
                        (_value as RichTextArea).Append(val, false);
                        Data = _value.Text;
                        AfterValueTextChanged();
                    });
                    com_req_text.MenuText = Language.Translate("task_request_lbl") + " - " + Language.Translate("task_text_lbl").Replace(":", "").ToLower();
                    m.Items.Add(com_req_text, 0);
                }
                if (wo != null)
                {
                    Command com_wo_name = new Command((sender2, e2) =>
                    {
                        // Work order entries start with "CDWO-" and the number, then the name with
                        // StringUtils.HtmlConvert applied.
                        var val = "CDWO-" + wo.number + " / " + StringUtils.HtmlConvert(wo.name);
                        (_value as RichTextArea).Append(val, false);
                        Data = _value.Text;
                        AfterValueTextChanged();
                    });
                    com_wo_name.MenuText = Language.Translate("cdesk_work_order") + " - " + Language.Translate("cdkes_default_title").Replace(":", "").ToLower();
                    m.Items.Add(com_wo_name, 0);
                    Command com_wo_desc = new Command((sender2, e2) =>
                    {
                        var val = "CDWO-" + wo.number + " / " + StringUtils.HtmlConvert(wo.description);
                        (_value as RichTextArea).Append(val, false);
                        Data = _value.Text;
                        AfterValueTextChanged();
                    });
                    com_wo_desc.MenuText = Language.Translate("cdesk_work_order") + " - " + Language.Translate("task_text_lbl").Replace(":", "").ToLower();
                    m.Items.Add(com_wo_desc, 0);
                }
                // If neither the request nor the work order was found, the menu has no items and
                // is not shown.
                if (m.Items.Count > 0)
                {
                    m.Show();
                }
            }
        }

        private void EditBtn_Click(object sender, System.EventArgs e)
        {
            open();
        }

        private void InitHtmlEditor()
        {
            _htmlEditor = new HtmlEditor(null);
            _htmlEditor.Height = 200;
            // The editor passes its content as a string. That string becomes Data and ValueChanged
            // fires. LoadData then refreshes ValueView, and firstLoad keeps it from writing back
            // into the editor.
            _htmlEditor.OnChange += (sender, e) =>
            {
                Data = e;
                AfterValueTextChanged();
                LoadData();
            };
        }

        private void open()
        {
            // A disabled cell does not open. Focus is requested even when the context is not an
            // IMainDetailPanel.
            if (!Enabled) return;
            if (context is IMainDetailPanel p)
            {
                p.ShowHtmlEditor(HtmlEditor, Title);
            }
            HtmlEditor.RequestFocus();
        }

        private void ShowBtn_Click(object sender, System.EventArgs e)
        {
            // Switches the editor between 200 and 600 pixels high.
            if (!isFullHeight)
            {
                isFullHeight = true;
                HtmlEditor.Height = 600;
            }
            else
            {
                isFullHeight = false;
                HtmlEditor.Height = 200;
            }

            if (parent != null)
            {
                // Hiding and then showing the parent makes it lay out again at the editor's new
                // height.
                parent.Visible = false;
                parent.Visible = true;
            }
        }

        private HtmlEditor _htmlEditor;
        private Prilatix.BaseFill fillId;
        /// <summary>
        /// Tracks which of the two heights the editor currently has.
        /// </summary>
        private bool isFullHeight;
        private Request req;
        private Button showBtn;
        private bool useHtmlEditor;
        private WorkOrder wo;
    }
}
