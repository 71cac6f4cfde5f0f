using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Prilatix;

namespace RenlaVio.v2.Controls.Detail
{
    /// <summary>
    /// Tab with the attachments of the record (the list in its "files" property). Subclasses add
    /// browsers for files of related records below it in InitOtherSources. The browsers are only
    /// filled while the tab is shown.
    /// </summary>
    public class AttachmentsTab : DetailSection, IDetailScrollable
    {
        private readonly Scrollable scrollable;

        protected readonly AttachmentBrowser attachmentBrowser;
        protected readonly DynamicLayout dynamicLayout;
        protected readonly bool isReadOnly;
        protected IDatabaseObject _object;

        public AttachmentsTab(bool isReadOnly)
        {
            this.isReadOnly = isReadOnly;
            Image = ResourcesManager.GetImage("ico-attachment");

            attachmentBrowser = new AttachmentBrowser { Enabled = !isReadOnly };
            dynamicLayout = new DynamicLayout { Padding = new Padding(0, 5, 10, 10), Spacing = new Size(5, 10) };
            dynamicLayout.BeginVertical();
            dynamicLayout.Add(attachmentBrowser, true, false);
            dynamicLayout.EndVertical();
            InitOtherSources();
            dynamicLayout.Add(null, true, true);

            scrollable = new Scrollable
            {
                Style = "FormSection",
                Border = BorderType.None,
                ExpandContentWidth = true,
                ExpandContentHeight = false,
                Content = dynamicLayout
            };
            Content = scrollable;
        }

        /// <summary>
        /// The record whose files are shown.
        /// </summary>
        public IDatabaseObject Object
        {
            get => _object;
            set
            {
                if (_object != value)
                {
                    _object = value;
                    OnPropertyChanged();
                    OnObjectChanged();
                }
            }
        }

        public bool ScrollbarVisible => scrollable.Content != null && scrollable.Content.Height > scrollable.ClientSize.Height;

        /// <summary>
        /// Whether the tab is the one shown in its tab bar.
        /// </summary>
        protected bool Selected => IsSelected;

        public void ScrollToTop()
        {
            scrollable.ScrollPosition = new Point(0, 0);
        }

        public void ScrollToBottom()
        {
            if (scrollable.Content != null)
            {
                scrollable.ScrollPosition = new Point(0, Math.Max(0, scrollable.Content.Height - scrollable.ClientSize.Height));
            }
        }

        /// <summary>
        /// Asks for files and adds them to the record.
        /// </summary>
        public void PickFile()
        {
            attachmentBrowser.PickFile();
        }

        /// <summary>
        /// Loads the tab for the current record.
        /// </summary>
        public virtual void OnObjectChanged()
        {
            if (Object == null)
            {
                ClearAttachments();
                return;
            }

            SetTitle();
            SetScrollableIcons();
            if (Selected)
            {
                Render();
            }
        }

        public override void OnSelectedChanged()
        {
            base.OnSelectedChanged();
            if (IsSelected && Object != null)
            {
                Render();
            }
            SetScrollableIcons();
        }

        /// <summary>
        /// Adds the browsers of further sources below the record's own one.
        /// </summary>
        protected virtual void InitOtherSources()
        {
        }

        protected virtual void ClearAttachments()
        {
            SetTitle();
            attachmentBrowser.Clear();
            attachmentBrowser.Unbind();
            attachmentBrowser.Attachments = null;
        }

        /// <summary>
        /// Fills the browsers; edits in the record's browser go back into its file list.
        /// </summary>
        protected virtual void Render()
        {
            var obj = Object;
            Application.Instance.AsyncInvoke(() =>
            {
                attachmentBrowser.Unbind();
                if (obj != null && obj.GetType().GetProperty("files")?.PropertyType == typeof(List<Attachment>))
                {
                    attachmentBrowser.Bind(Binding.Property((AttachmentBrowser c) => c.Attachments), obj, Binding.Property<List<Attachment>>("files"), DualBindingMode.TwoWay);
                }
                attachmentBrowser.BrowserTitle = (obj as IOfflineObject)?.GetObjectTitle();
            });
        }

        protected override void SetTitle()
        {
            Application.Instance.Invoke(() =>
            {
                var files = Object?.GetType().GetProperty("files")?.GetValue(Object) as List<Attachment>;
                var count = files?.Count(arg => !arg.delete && (string.IsNullOrEmpty(arg.filehash) || arg.filesize > PrilatixApp.Config.MinAttachmentSize)) ?? 0;
                ShowHeader(Language.Translate("attachments"), count);
            });
        }

        /// <summary>
        /// Shows the scroll arrows of the tab bar when this tab is shown and scrolls.
        /// </summary>
        protected void SetScrollableIcons()
        {
            Application.Instance.AsyncInvoke(() =>
            {
                if (IsSelected && Parent is DetailTabControl tabControl)
                {
                    tabControl.SetScrollableIcons(ScrollbarVisible);
                }
            });
        }
    }
}
