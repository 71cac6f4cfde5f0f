/*
 * Draws a rounded 150x75 catalog tile in one of two forms: a plain orange tile showing only a
 * name, or a tag tile built from a RequestCatalogTag. For a tag tile, the tag sets the background,
 * the text colour, an optional icon and two lines of text. The tag constructor picks the
 * background first and decides between dark and light text from its brightness. Only after that
 * does it load the matching icon, so InitImage depends on black already being set. init builds the
 * shared text layout and both labels, and each constructor chooses which of them to add.
 */
using Prilatix;
using Eto.Drawing;
using Eto.Forms;
using System;

namespace RenlaVio
{
    public class CatalogTile: StackLayout
    {
        public Label label;
        public Label label2;
        private bool black;
        private Color color;
        private Image img;
        private RequestCatalogTag tag;


        private StackLayout textLayout;

        /// <summary>
        /// Name-only tile: black is never set here, so the text is white, and only the name label
        /// is added, not the two-line text layout.
        /// </summary>
        public CatalogTile(string name)
        {
            BackgroundColor = ColorHelper.CdeskOrange;
            init(name);

            Items.Add(new StackLayoutItem()
            {
                Control = label,
                Expand = true,
            });

            ToolTip = name;
        }


        public CatalogTile(RequestCatalogTag tag)
        {
            this.tag = tag;

            color = ColorHelper.CdeskDark;
            // color stays at CdeskDark when the key is missing.
            // The catch covers a null color_class key.
            try {
                Color mapped;
                if (ColorHelper.BackgroundColors.TryGetValue(tag.color_class, out mapped))
                    color = mapped;
            } catch {
            }
            // Perceived brightness on 0–255 channels; a score above 186 gives black text and the
            // black icon. For example, white (255,255,255) scores 255 and gets black text, while
            // pure red (255,0,0) scores about 76 and gets white text.
            black = color.Rb * 0.299 + color.Gb * 0.587 + color.Bb * 0.114 > 186;
            BackgroundColor = color;
            InitImage();

            init(tag.name, tag.desc_short);

            if (img != null)
            {
                Items.Add(img);
            }
            Items.Add(new StackLayoutItem()
            {
                Control = textLayout,
                Expand = true,
            });

            ToolTip = tag.desc_long;
        }

        private void init(string name, string short_desc = "")
        {
            VerticalContentAlignment = VerticalAlignment.Center;
            HorizontalContentAlignment = HorizontalAlignment.Stretch;
            Orientation = Orientation.Horizontal;
            Size = new Size(150, 75);
            Style = "rounded";
            Padding = new Padding(10, 5);
            textLayout = new StackLayout()
            {
                Orientation = Orientation.Vertical,
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Center,
            };

            var textColor = black ? ColorHelper.Black : ColorHelper.White;
            try {
                ColorHelper.ForegroundColors.TryGetValue(tag.color_class, out color);
            } catch {
            }
            // Names longer than 60 characters are cut to their first 59 characters plus "..".
            label = new Label()
            {
                Font = FormHelper.SansProRegular,
                Text = name.Length > 60 ? name.Substring(0, 59) + ".." : name,
                TextColor = textColor,
                BackgroundColor = Colors.Transparent,
                Wrap = WrapMode.Word,
                Style = "whitetext"
            };

            // The second line uses the same font two points smaller, and it is empty for name-only
            // tiles.
            label2 = new Label()
            {
                Font = new Font(FormHelper.SansProRegular.Family, FormHelper.SansProRegular.Size - 2, FormHelper.SansProRegular.FontStyle),
                Text = short_desc,
                TextColor = textColor,
                BackgroundColor = Colors.Transparent,
                Wrap = WrapMode.Word,
                Style = "whitetext"
            };


            textLayout.Items.Add(label);
            textLayout.Items.Add(label2);
        }

        /// <summary>
        /// Decodes whichever base64 icon contrasts with the background. Any decode or bitmap
        /// failure is swallowed, and the tile is then built without an image.
        /// </summary>
        private void InitImage()
        {
            try
            {
                byte[] bytes = null;
                if (black)
                {
                    if (!string.IsNullOrEmpty(tag.icon_black))
                    {
                        bytes = Convert.FromBase64String(tag.icon_black);
                    }
                }
                else
                {
                    if (!string.IsNullOrEmpty(tag.icon_white))
                    {
                        bytes = Convert.FromBase64String(tag.icon_white);
                    }
                }

                if (bytes != null)
                {
                    img = new Bitmap(bytes);
                }
            }
            catch
            {
            }
        }
    }
}
