/*
 * Renders one discussion post as a chat-style row: a centered header with date and author, a
 * colored bubble holding the post text, and an avatar placed to one side depending on the post
 * type. The constructor adds one row per attachment, made of an icon and a file name. InitView
 * adds the header and the horizontal Content stack, and LoadData fills them in. The bubble,
 * header, image and text are each built on first access and then reused. Clicking an attachment's
 * icon or name opens the shared file menu from CellFile without a delete entry.
 */
using System;
using System.IO;
using Prilatix;
using Prilatix.EventArgs;
using Eto.Drawing;
using Eto.Forms;

namespace RenlaVio
{
    public class CellDiscussion : Cell
    {
        /// <summary>
        /// Padded panel around ValueView that carries the bubble color; LoadData inserts it into
        /// Content.
        /// </summary>
        private Panel _background;

        private ImageView _image;

        private StackLayout _layout;

        private Label _value;

        /// <summary>
        /// The post rendered by this cell; the constructor accepts null and then adds no attachment
        /// rows.
        /// </summary>
        private Discussion discussion;

        private Label label;

        public override object Data { get; set; }

        public string Title
        {
            get => TitleView.Text;
            set => TitleView.Text = value;
        }
        public override EventHandler<Prilatix.EventArgs.Object> ValueChanged { get; set; }

        public override string ViewTitle
        {
            set
            {
                Title = value;
            }
        }

        /// <summary>
        /// Created on first use with ValueView as content, 20 px horizontal and 8 px vertical
        /// padding, and a minimum height of 60, so short posts still show a full-height bubble.
        /// </summary>
        private Panel Background
        {
            get
            {
                if (_background == null)
                {
                    _background = new Panel
                    {
                        Content = ValueView,
                        Padding = new Padding(20, 8, 20, 8),
                        MinimumSize = new Size(1, 60)
                    };
                }
                return _background;
            }
        }

        /// <summary>
        /// Horizontal row that receives the bubble and, for non-info posts, the avatar; the type
        /// branch in LoadData decides their order.
        /// </summary>
        private StackLayout Content
        {
            get
            {
                if (_layout == null)
                {
                    _layout = new StackLayout
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalContentAlignment = HorizontalAlignment.Stretch,
                        VerticalContentAlignment = VerticalAlignment.Stretch,
                        Spacing = 10
                    };
                }
                return _layout;
            }
        }

        private ImageView Image
        {
            get
            {
                if (_image == null)
                {
                    _image = new ImageView();
                }
                return _image;
            }
        }

        /// <summary>
        /// Header line above the bubble; LoadData writes the date and the author into it.
        /// </summary>
        private Label Label
        {
            get
            {
                if (label == null)
                {
                    label = new Label();
                    label.TextColor = titleColor;
                    label.Font = FormHelper.CelltitleFont;
                    label.TextAlignment = TextAlignment.Center;
                }
                return label;
            }
        }

        /// <summary>
        /// Holds the post text; word wrapping lets long posts grow in height inside Background.
        /// </summary>
        private Label ValueView
        {
            get
            {
                if (_value == null)
                {
                    _value = new Label
                    {
                        BackgroundColor = Colors.Transparent,
                        TextColor = ColorHelper.White,
                        Font = FormHelper.CelltitleFont,
                        Wrap = WrapMode.Word,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                }
                return _value;
            }
        }

        /// <summary>
        /// Adds one row per attachment: an icon at its natural size next to a file name label that
        /// expands. Each row is built inside Application.Instance.Invoke, which runs the block on
        /// the UI thread.
        /// </summary>
        public CellDiscussion(Panel context, StackLayout parent, Discussion discussion) : base(context, parent)
        {
            this.discussion = discussion;
            if(discussion != null && discussion.files != null)
            {
                foreach (Attachment item in discussion.files)
                {
                    Application.Instance.Invoke(() =>
                    {
                        Layout.BeginVertical();
                        Layout.BeginHorizontal();
                        Layout.Add(GenerateIcon(item), false, false);
                        Layout.Add(GenerateFileView(item), true, true);
                        Layout.EndHorizontal();
                        Layout.EndVertical();
                    });
                }   
            }
        }

        /// <summary>
        /// Builds the clickable file name for an attachment, showing only the last path segment, so
        /// "docs/report.pdf" appears as "report.pdf". The click opens the file menu with no delete
        /// entry and marks the mouse event handled.
        /// </summary>
        public Label GenerateFileView(Attachment attachment)
        {
            Label label = new Label
            {
                TextColor = titleColor,
                Font = FormHelper.CelltitleFont,
                VerticalAlignment = VerticalAlignment.Center
            };
            label.Text = Path.GetFileName(attachment.filename);
            label.MouseUp += delegate (object sender, MouseEventArgs e)
            {
                CellFile.FileMenu(attachment, null);
                e.Handled = true;
            };
            return label;
        }

        /// <summary>
        /// Stacks the centered header label above the Content row, which expands to fill the cell.
        /// </summary>
        public override void InitView()
        {
            Layout.BeginVertical();
            Layout.AddCentered(Label, null, null, null, null, true, true);
            Layout.Add(Content, true, true);
            Layout.EndVertical();
        }

        /// <summary>
        /// Fills the header, bubble and avatar from the post; in bulk mode it returns at once and
        /// changes nothing.
        /// </summary>
        public override void LoadData()
        {
            if (bulkMode)
            {
                return;
            }
            try
            {
                // Year 1 is what a default DateTime carries, so such a date is treated as absent
                // and the header stays empty for the author step.
                if (discussion.insert_date.Year != 1)
                {
                    Label.Text = DateTimeHelper.DateWithTime(discussion.insert_date);
                }
            }
            catch
            {
            }

            // Appends the author's name, so a header holding a date becomes "<date>, <name>" and
            // an empty header becomes just the name. Any failure in the lookup is swallowed and
            // leaves the header as it was.
            try
            {
                var user = PrilatixRepository.GetItem<User>(discussion.insertedby).name;
                if (string.IsNullOrWhiteSpace(Label.Text))
                {
                    Label.Text = user;
                }
                else
                {
                    Label.Text = Label.Text + ", " + user;
                }
            }
            catch
            {
            }

            ValueView.Text = StringUtils.HtmlConvert(discussion.post_text);
            ValueView.TextColor = ColorHelper.White;
            ValueView.Style = "whitetext";
            // Each notify entry is appended to the cell's tooltip with a trailing ", ", so entries
            // a and b add "a, b, ".
            foreach (Prilatix.Notify.Item item in discussion.Notify_email_to_data)
            {
                Layout.ToolTip += item.notify + ", ";
                ValueView.ToolTip = item.notify + ", ";
            }
            Content.VerticalContentAlignment = VerticalAlignment.Center;
            // The type string picks the bubble layout. "info" gives a centered, full-width bubble
            // with no avatar. "I" gives a blue bubble with the image on its right, "C" a green
            // bubble with the image on its left, and any other value a green bubble with the image
            // on its right. The order of the Items.Add calls sets the image's side.
            if ("info".Equals(discussion.type))
            {
                ValueView.TextColor = ColorHelper.CdeskDark;
                ValueView.TextAlignment = TextAlignment.Center;
                Background.Tag = 4;
                Background.BackgroundColor = ColorHelper.WelvaVik_TabBackgorund;
                ValueView.BackgroundColor = ColorHelper.WelvaVik_TabBackgorund;
                Content.HorizontalContentAlignment = HorizontalAlignment.Center;
                Content.Items.Add(new StackLayoutItem
                {
                    Control = Background,
                    Expand = true
                });
            }
            else if ("I".Equals(discussion.type))
            {
                Content.HorizontalContentAlignment = HorizontalAlignment.Right;
                ValueView.TextAlignment = TextAlignment.Right;
                Background.BackgroundColor = ColorHelper.DiscussionBlue;
                ValueView.BackgroundColor = ColorHelper.DiscussionBlue;
                Image.Image = Bitmap.FromResource("RenlaVio.Resources.discussion.operator_blue.png");
                Content.Items.Add(new StackLayoutItem
                {
                    Control = Background,
                    Expand = true
                });
                Content.Items.Add(Image);
            }
            else if ("C".Equals(discussion.type))
            {
                Content.HorizontalContentAlignment = HorizontalAlignment.Left;
                ValueView.TextAlignment = TextAlignment.Left;
                Background.BackgroundColor = ColorHelper.DiscussionGreen;
                ValueView.BackgroundColor = ColorHelper.DiscussionGreen;
                Image.Image = Bitmap.FromResource("RenlaVio.Resources.discussion.avatar_green.png");
                Content.Items.Add(Image);
                Content.Items.Add(new StackLayoutItem
                {
                    Control = Background,
                    Expand = true
                });
            }
            else
            {
                Content.HorizontalContentAlignment = HorizontalAlignment.Right;
                ValueView.TextAlignment = TextAlignment.Right;
                Background.BackgroundColor = ColorHelper.DiscussionGreen;
                ValueView.BackgroundColor = ColorHelper.DiscussionGreen;
                Image.Image = Bitmap.FromResource("RenlaVio.Resources.discussion.operator_green.png");
                Content.Items.Add(new StackLayoutItem
                {
                    Control = Background,
                    Expand = true
                });
                Content.Items.Add(Image);
            }
            // An 80 px margin pushes "C" posts toward the left edge and all other non-info posts
            // toward the right; info posts keep the layout's existing padding.
            if ("C".Equals(discussion.type))
            {
                Layout.Padding = new Padding(10, 10, 80, 10);
            }
            else if (!"info".Equals(discussion.type))
            {
                Layout.Padding = new Padding(80, 10, 10, 10);
            }
            Background.Style = "richtext";
        }

        /// <summary>
        /// Builds a 32 x 32 icon chosen from the attachment's file name; a click opens the same
        /// file menu as the name label.
        /// </summary>
        private ImageView GenerateIcon(Attachment attachment)
        {
            ImageView imageView = new ImageView
            {
                Size = new Size(32, 32),
                Image = PrilatixApplication.PrilatixInstance.GetIcon(attachment.filename)
            };
            imageView.MouseUp += delegate (object sender, MouseEventArgs e)
            {
                CellFile.FileMenu(attachment, null);
                e.Handled = true;
            };
            return imageView;
        }
    }
}
