/*
 * Puts an HtmlEditor into a sub-layout with a button row above it. The save-and-close button
 * stores the editor's current content as LastSavedContent and then calls the back action. The
 * close button compares the content with LastSavedContent and, if they differ, asks before
 * restoring the saved content and going back. The constructor removes the first item of
 * InternalLayout and calls Refresh, which builds the content once through LoadContent.
 */
using Prilatix;
using Eto.Drawing;
using Eto.Forms;
using System;

namespace RenlaVio
{
    public class HtmlEditorSubLayout : DetailSubLayout
    {
        #region Members
        Button _backButton;
        Button _closeBtn;
        Action back;
        HtmlEditor editor;
        #endregion
        #region
        public override Control Layout
        {
            get
            {
                return editor;
            }
        }

        private Button BackButton
        {
            get
            {
                if (_backButton == null)
                {
                    _backButton = new Button((sender, e) =>
                    {
                        // Nothing happens when no back action was given.
                        if (back != null)
                        {
                            editor.GetContent(s =>
                            {
                                editor.LastSavedContent = s;
                            });
                            back();
                        }
                    })
                    {
                        Text = Language.Translate("prilatix_save_close"),
                        BackgroundColor = ColorHelper.AdamS_TabBackgorund,
                        TextColor = ColorHelper.Black,
                        ImagePosition = ButtonImagePosition.Left,
                        MinimumSize = new Size(120, 30),
                        Image = Bitmap.FromResource("RenlaVio.Resources.fa_black.small.arrow-left.png")
                    };
                    _backButton.Style = "rounded";
                    // This assignment replaces the "rounded" style set above, so the button keeps
                    // only "leftImage".
                    _backButton.Style = "leftImage";
                }

                return _backButton;
            }
        }

        private Button CloseBtn
        {
            get
            {
                if (_closeBtn == null)
                {
                    _closeBtn = new Button((sender, e) =>
                    {
                        editor.GetContent(s =>
                        {
                            // Unsaved edits are detected by comparing the current content with the
                            // content stored by the save-and-close button.
                            if (s != editor.LastSavedContent)
                            {
                                Dialog dialog = new DialogOkCancel(Language.Translate("prilatix_lbl_warning"),
                                Language.Translate("prilatix_discard_lbl"),
                                Language.Translate("yes"),
                                Language.Translate("no"));
                                ((DialogOkCancel)dialog).PositiveAction = () =>
                                {
                                    // Accepting the dialog restores the saved content and passes
                                    // it to OnChange, so listeners also see the restored value
                                    // before the view goes back. Declining leaves the editor open
                                    // with its edits.
                                    editor.Content = editor.LastSavedContent;
                                    editor.OnChange?.Invoke(editor, editor.LastSavedContent);
                                    back();
                                };

                                ((DialogOkCancel)dialog).ShowNeutralButton = false;
                                dialog.ShowModal();
                            }
                            else
                            {
                                back();
                            }
                        });
                    })
                    {
                        BackgroundColor = ColorHelper.AdamS_TabBackgorund,
                        MinimumSize = new Size(30, 30),
                        TextColor = ColorHelper.Black,
                        ImagePosition = ButtonImagePosition.Overlay,
                        Image = Bitmap.FromResource("RenlaVio.Resources.fa_black.small.close.png")
                    };
                    _closeBtn.Style = "rounded";
                }
                return _closeBtn;
            }
        }
        #endregion

        #region Constructor
        /// <summary>
        /// Any "•" characters are removed from the title before it reaches the base layout.
        /// </summary>
        public HtmlEditorSubLayout(HtmlEditor editor, Action back, string title) : base(title.Replace("•", ""))
        {

            this.editor = editor;
            this.back = back;
            // The first item of InternalLayout is removed before the content is built.
            InternalLayout.Items.RemoveAt(0);
            Refresh();
        }
        #endregion


        #region Methods
        public override string GetCount()
        {
            return "";
        }

        public override void LoadContent()
        {
            Eto.Forms.Application.Instance.Invoke(()=> {
                // The content is built on the UI thread: a row with the back button, a spacer and
                // the close button, then the editor stretched to fill the rest.
                ContentPanel.Items.Clear();
                ContentPanel.Items.Add(new StackLayout
                {
                    Items =
                    {
                        BackButton,
                        new StackLayoutItem{ Expand=true},
                        CloseBtn
                    },
                    Spacing = 20,
                    Orientation = Orientation.Horizontal,
                    Padding = new Padding(20, 5, 20, 10),
                    BackgroundColor = ColorHelper.White
                });
                ContentPanel.Items.Add(new StackLayoutItem
                {
                    Control = Layout,
                    Expand = true,
                    VerticalAlignment = Eto.Forms.VerticalAlignment.Stretch
                });
                RemoveProgressBar();
            });
        }
        public override void Refresh()
        {
            // Only the first call builds the content; later calls do nothing.
            if (first)
            {
                first = false;
                LoadContent();
            }
        }

        

        #endregion
    }
}
