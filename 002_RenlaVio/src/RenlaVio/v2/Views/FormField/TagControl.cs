using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Eto.Drawing;
using Eto.Forms;
using Prilatix;
using RenlaVio.v2.Controls;

namespace RenlaVio.v2.Views.FormField
{
    /// <summary>
    /// Shows a tree of tags as chips that wrap over several lines; a click selects or deselects a
    /// tag (with its children and parents, as Tag.SelectTag does it). Tags is the whole tree, and
    /// the selection is kept in its selected flags.
    /// </summary>
    public class TagControl : Panel, INotifyPropertyChanged
    {
        private const int LevelIndent = 15;

        private readonly FlexLayout layout;
        private List<Tag> _tags;

        public event PropertyChangedEventHandler PropertyChanged;

        public List<Tag> Tags
        {
            get => _tags;
            set
            {
                var changed = !ReferenceEquals(_tags, value);
                _tags = value;
                Render();
                if (changed)
                {
                    OnPropertyChanged();
                }
            }
        }

        public TagControl()
        {
            layout = new FlexLayout();
            Padding = new Padding(10, 0, 25, 10);
            Content = layout;
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            Render();
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void AddTags(List<Tag> tags, int level)
        {
            if (tags == null)
            {
                return;
            }

            foreach (var tag in tags)
            {
                layout.AddControl(CreateChip(tag, level));
                AddTags(tag.nodes, level + 1);
            }
        }

        /// <summary>
        /// A selected tag is filled with the accent colour; a tag with only some children selected
        /// gets the highlight colour.
        /// </summary>
        private Control CreateChip(Tag tag, int level)
        {
            var background = tag.selected ? PrilatixColors.AccentColor : tag.selected2nd ? PrilatixColors.HighlightColor : PrilatixColors.FieldBackground;
            var chip = new Panel
            {
                Style = "rounded",
                Padding = new Padding(10, 4),
                BackgroundColor = background,
                Cursor = Enabled ? Cursors.Pointer : Cursors.Default,
                Content = new Label
                {
                    Text = tag.name,
                    Font = FormHelper.PoppinsRegular,
                    TextColor = PrilatixColors.GetForeground(background)
                }
            };
            chip.MouseUp += (sender, e) => ToggleTag(tag);

            return level == 0 ? (Control)chip : new Panel { Padding = new Padding(LevelIndent * level, 0, 0, 0), Content = chip };
        }

        private void Render()
        {
            Application.Instance.Invoke(() =>
            {
                layout.Clear();
                AddTags(_tags, 0);
            });
        }

        private void ToggleTag(Tag tag)
        {
            if (!Enabled)
            {
                return;
            }

            Prilatix.Tag.SelectTag(tag.id, _tags, !tag.selected, false);
            Render();
            // The tree stays the same object; the change is reported so that the field takes it.
            OnPropertyChanged(nameof(Tags));
        }
    }
}
