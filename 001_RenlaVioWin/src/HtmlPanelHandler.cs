/*
 * Adapts a WPF HTML rendering control to Eto's HtmlPanel handler, so Eto code can set HTML text,
 * text colour, background and a height limit. Text colour is applied by filling a CSS template and
 * setting it as the control's base stylesheet, once at initialization and again on each colour
 * change. OnLoad subscribes to the control's image-load, render-error and size events, and
 * OnUnLoad removes the same subscriptions. Images whose source contains "api/filemanager/" are
 * fetched through a REST client on a worker thread and handed back to the renderer as frozen
 * bitmaps.
 */
using Eto.Forms;
using Eto.Wpf;
using RestSharp;
using RenlaVio.Win.Controls;
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RenlaVio.Win
{
    public class HtmlPanelHandler : Eto.Wpf.Forms.WpfFrameworkElement<MyHtmlPanel, HtmlPanel, TextControl.ICallback>, HtmlPanel.IHtmlPanelHandler, TextControl.IHandler
    {
        /// <summary>
        /// The "#color#" token is the only variable part; ChangeTextColor substitutes it, and the
        /// universal rule gives every element that colour.
        /// </summary>
        string Stylesheet = "* { margin: 0px;  padding: 0px;  font-family: 'Verdana';  font-size: 14px;  color: #color#;}   p {  display:block; padding-top: 10px; margin: 0px; }";

        private Eto.Drawing.Color _textColor;


        public override Eto.Drawing.Color BackgroundColor
        {
            get
            {
                return Control.Background.ToEtoColor();
            }
            set
            {
                Control.Background = value.ToWpfBrush();
            }
        }

        public Eto.Drawing.Color TextColor
        {
            get { return _textColor; }
            set
            {
                _textColor = value;
                // The stylesheet is rebuilt on every set, so a colour change restyles the panel at
                // once.
                ChangeTextColor();
            }
        }

        public Eto.Drawing.Font Font { get; set; }


        private void ChangeTextColor()
        {         
            // The template field itself is never changed, so each call starts from the token and
            // repeated colour changes don't pile up.
            Control.BaseStylesheet = Stylesheet.Replace("#color#", TextColor.ToHex(true));
        }

        protected override void Initialize()
        {
            base.Initialize();      
            Control.MinHeight = 140;
            Control.Padding = new Thickness(5, 0, 2, 0);
            Control.Margin = new Thickness(1);
            Control.Focusable = false;
            Control.IsContextMenuEnabled = false;
            Control.BorderThickness = new Thickness(0);
            // Applied here so the control has a stylesheet even if TextColor is never set.
            ChangeTextColor();
        }

        

        protected override MyHtmlPanel CreateControl()
        {
            return new MyHtmlPanel { Handler = this };
        }

        public override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            Control.ImageLoad += Control_ImageLoad;
            Control.RenderError += Control_RenderError;
            Control.SizeChanged += Control_SizeChanged;
        }

        public override void OnUnLoad(EventArgs e)
        {
            // Removes exactly the handlers OnLoad added, so loading again does not attach them
            // twice.
            Control.ImageLoad -= Control_ImageLoad;
            Control.RenderError -= Control_RenderError;
            Control.SizeChanged -= Control_SizeChanged;
            base.OnUnLoad(e);
        }
        private void Control_SizeChanged(object sender, SizeChangedEventArgs e)
        {
        }

        public string Text  
        {
            get 
            { 
                return Control.Text; 
            }
            set 
            {                
                // Text not starting with "<" is treated as plain text, so "Hello" becomes
                // "<p>Hello</p>" and gets the paragraph padding; null or whitespace passes through
                // unchanged.
                if (!string.IsNullOrWhiteSpace(value) && !value.StartsWith("<"))
                {
                    value = "<p>" + value + "</p>";
                }

                // A trailing "<" is completed into a line break, e.g. "<b>x</b><" becomes
                // "<b>x</b><br>".
                if (!string.IsNullOrWhiteSpace(value) && value.EndsWith("<"))
                {
                    value += "br>";
                }

                // With no height limit in effect, a fixed height is cleared so the control sizes
                // itself to the new content.
                if (double.IsPositiveInfinity(Control.MaxHeight) && !double.IsNaN(Control.Height))
                {
                    Control.Height = double.NaN;
                }

                // If the control throws on the markup, the panel is emptied instead of passing the
                // exception on.
                try
                {
                    Control.Text = value;
                }
                catch
                {
                    Control.Text = "";
                }
            } 
        }

        void Control_RenderError(object sender, TheArtOfDev.HtmlRenderer.WPF.RoutedEventArgs<TheArtOfDev.HtmlRenderer.Core.Entities.HtmlRenderErrorEventArgs> args)
        {
            // Render errors are marked handled, so they stop here.
            args.Handled = true;
        }

        void Control_ImageLoad(object sender, TheArtOfDev.HtmlRenderer.WPF.RoutedEventArgs<TheArtOfDev.HtmlRenderer.Core.Entities.HtmlImageLoadEventArgs> args)
        {
            // load the image on a background thread
            if (args.Data.Src.Contains("api/filemanager/"))
            {
                // Handled is set before the method returns; the image itself arrives later through
                // Callback.
                args.Handled = true;            
                System.Threading.Tasks.Task.Run(() =>
                {
                    // The resource keeps only the part from "api/filemanager" on, e.g.
                    // "x/api/filemanager/7" becomes "api/filemanager/7", relative to the client's
                    // base address.
                    RestRequest r = new RestRequest { Method = Method.GET, Resource = args.Data.Src.Substring(args.Data.Src.IndexOf("api/filemanager")) };
                    using (var stream = new MemoryStream(Prilatix.Connection.Client.Execute(r).RawBytes))
                    {
                        BitmapImage image = new BitmapImage();
                        image.BeginInit();
                        image.StreamSource = stream;
                        // OnLoad makes EndInit read the whole stream, so disposing the
                        // MemoryStream afterwards leaves the bitmap intact.
                        image.CacheOption = BitmapCacheOption.OnLoad; // force the stream to be read here
                        image.EndInit();
                        // report the image as available
                        image.Freeze();
                        args.Data.Callback(image);

                    }
                });
            }
        }



        public int MaxHeight 
        { 
            get
            {
                return (int)Control.MaxHeight;
            }
            set
            {
                // A negative value means no limit: the maximum becomes infinity and the fixed
                // height is cleared, so the panel grows with its content.
                if (value <0 )
                {
                    // Reset Scroll Position
                    Control.ResetScrollPositions();

                    // Trigger a full relayout
                    this.Height = -1;

                    Control.Height = double.NaN;
                    Control.MaxHeight = double.PositiveInfinity;
                    if (!double.IsNaN(Control.Height))
                    {
                        Control.Height = double.NaN;
                    }
                }
                else
                {
                    // Trigger a relayout
                    this.Height = value;
                    // A non-negative value caps the height; clearing Height below lets the control
                    // size to its content up to that cap.
                    Control.MaxHeight = value;  

                    if (double.IsNaN(Control.Height) != true)
                    {
                        // Set the actual height
                        Control.Height = double.NaN;
                    }
                }
            }
        }
    }
}
