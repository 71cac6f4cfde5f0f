/*
 * Extends the WPF HtmlPanel with a styled vertical scrollbar, a horizontal scrollbar shown only
 * under the pointer, a height that follows the rendered content, and a right-click Copy menu.
 * Handler must be set before the first size change, because the auto-height path writes its
 * Height.
 */
using Eto.Forms;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using TheArtOfDev.HtmlRenderer.WPF;

namespace RenlaVio.Win.Controls
{
    public class MyHtmlPanel : TheArtOfDev.HtmlRenderer.WPF.HtmlPanel
    {
        public HtmlPanelHandler Handler { get; set; }

        private const int ScrollBarOffset = 20;
        private string selectedText;
        private Eto.Forms.ContextMenu contextMenu;
        private ButtonMenuItem copyMenuBtn;

        public MyHtmlPanel() : base()
        {
        }

        protected override void OnInitialized(System.EventArgs e)
        {
            base.OnInitialized(e);

            // Takes the style from the application resource keyed HtmlPanelHandler; a missing key
            // gives a null style.
            _verticalScrollBar.Style = System.Windows.Application.Current.Resources["HtmlPanelHandler"] as Style;
        }

        protected override void OnMouseEnter(System.Windows.Input.MouseEventArgs e)
        {
            base.OnMouseEnter(e);

            _horizontalScrollBar.Visibility = Visibility.Visible;
        }

        protected override void OnMouseLeave(System.Windows.Input.MouseEventArgs e)
        {
            base.OnMouseLeave(e);

            // Hidden keeps the scrollbar's layout space, whereas OnRender collapses it when the
            // pointer is away.
            _horizontalScrollBar.Visibility = Visibility.Hidden;
        }

        protected override void OnRender(DrawingContext context)
        {
            // Exceptions thrown while rendering are swallowed here and do not propagate out of
            // OnRender.
            try
            {
                base.OnRender(context);
                if (!IsMouseOver)
                {
                    _horizontalScrollBar.Visibility = Visibility.Collapsed;
                }
            }
            catch { }
        }
        
        protected override void OnRenderSizeChanged(System.Windows.SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);

            // Only when neither MaxHeight nor Height is set does the panel size itself to its
            // content plus 20 for the scrollbar. For example, 180 rendered gives Height 200 and
            // Handler.Height 200. Setting Height ends the NaN state, so this happens on the first
            // size change only.
            if (double.IsPositiveInfinity(MaxHeight) && double.IsNaN(Height))
            {
                Height = sizeInfo.NewSize.Height + ScrollBarOffset;
                Handler.Height = (int)Height;
            }
        }

        /// <inheritdoc />
        protected override void OnPreviewKeyDown(System.Windows.Input.KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);
        }

        protected override void OnPreviewMouseRightButtonUp(MouseButtonEventArgs e)
        {
            // Marked handled so the base panel does not act on the right-click; the menu and its
            // Copy item are built once and reused.
            e.Handled = true;

            if (contextMenu == null)
            {
                contextMenu = new Eto.Forms.ContextMenu();
                copyMenuBtn = new Eto.Forms.ButtonMenuItem((s, i) =>
                {
                    if (string.IsNullOrEmpty(selectedText))
                    {
                        Eto.Forms.Clipboard.Instance.Text = Prilatix.StringUtils.HtmlConvert(this.Text);
                    }
                    else
                    {
                        Eto.Forms.Clipboard.Instance.Text = selectedText;
                    }
                })
                {
                    Text = Prilatix.Language.Translate("prilatix_default_copy")
                };

                contextMenu.Items.Add(copyMenuBtn);
            }

            // The selection is captured as the menu opens, and Copy uses it. With nothing
            // selected, Copy takes the whole panel text after HtmlConvert.
            selectedText = this.SelectedText;
            contextMenu.Show();
        }

        public void ResetScrollPositions()
        {
            // Scrolls the panel back to its top-left corner.
            _verticalScrollBar.Value = 0;
            _horizontalScrollBar.Value = 0;
        }
    }
}
