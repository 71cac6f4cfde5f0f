/*
 * Lists a request's attachments in three sections. The first holds an add-file cell, the second
 * the files attached to the request itself, and the third the files attached to any of its
 * discussions. The request and its discussions are read from the detail panel on each access, and
 * the file cells refresh through it, so the panel is required.
 */
using System;
using System.Collections.Generic;
using RenlaVio;
using Eto.Forms;

namespace Prilatix
{
    public class RequestAttachmentsManager : ObjectBaseManager
    {
        private RenlaVio.RequestDetailPanel controller;
        private StackLayout layout;
        /// <summary>
        /// Dereferences controller directly, so this manager only works through its constructor
        /// with a non-null panel.
        /// </summary>
        private Request request { get => controller.Object; }
        /// <summary>
        /// Passes through to the panel's list, so getting and setting act on the panel's own
        /// discussions.
        /// </summary>
        private List<Discussion> discussions
        {
            get { return controller.Discussions; }
            set { controller.Discussions = value; }
        }

        #region Properties
        public override IListItem RefItem
        {
            get { return request; }
            // Ignored, because the item is always the panel's request.
            protected set { }
        }
        #endregion

        #region ContructorsDestructors
        public RequestAttachmentsManager(RenlaVio.RequestDetailPanel controller, StackLayout layout) : base(controller, layout)
        {
            this.controller = controller;
            this.layout = layout;
        }
        #endregion

        #region Methods
        public void AddFile()
        {
            UIThread(delegate ()
            {
            });
        }
        protected override void InitDataSets() { }

        /// <summary>
        /// Rebuilds all three sections on each call. Files flagged delete get no cell.
        /// </summary>
        public override void InitViews()
        {
            Cells = new Dictionary<FormCell.Section, List<FormCell>> { { FilesHeader, new List<FormCell> { AddFileCell } } };
            Cells.Add(RequestHeader, new List<FormCell>());

            foreach (Attachment file in request.files)
            {
                if (!file.delete)
                {
                    // Each file cell receives the list that owns its file (request.files here,
                    // dis.files below) and the panel refresh as its callback.
                    Cells[RequestHeader].Add(FileManager.GetFileCell(controller, layout, request.files, file, controller.RefreshContent, true));
                }
            }

            Cells.Add(DiscussionHeader, new List<FormCell>());
            // Files from all discussions are gathered under one section, in discussion order.
            foreach (Discussion dis in discussions)
            {
                foreach (Attachment file in dis.files)
                {
                    if (!file.delete)
                    {
                        Cells[DiscussionHeader].Add(FileManager.GetFileCell(controller, layout, dis.files, file, controller.RefreshContent, true));
                    }
                }
            }
        }
        #endregion
        #region Implementation
        private FormCell.Section _filesHeader;
        public FormCell.Section FilesHeader
        {
            get
            {
                // Headers are built once and, unlike AddFileCell, are not rebuilt when ForceReload
                // is set.
                if (_filesHeader == null)
                {
                    _filesHeader = new FormCell.Section(1, true, Language.Translate("fileselecter_title")) { View = new CellHeader(controller, layout) };
                }
                return _filesHeader;
            }
        }


        private FormCell _addFile;
        public FormCell AddFileCell
        {
            get
            {
                if (_addFile == null || ForceReload)
                {
                    // Enabled always returns false and FieldValue is fixed at 0. No key is set on
                    // this cell.
                    _addFile = new FormCell(controller)
                    {
                        Enabled = delegate () { return false; },
                        Required = false,
                        Title = Language.Translate("prilatix_media_add"),
                        FieldValue = delegate () { return 0; },
                        LoadAction = delegate (object obj)
                        {
                            // The view receives an Action instead of a value, and invoking it
                            // calls AddFile.
                            Action action = delegate () { AddFile(); };
                            (obj as FormCell.IView).Data = action;
                        },
                        SaveAction = delegate (object obj) { },
                        View = new CompanyTags(controller, layout)
                    };
                }
                return _addFile;
            }
        }


        private FormCell.Section _requestHeader;
        public FormCell.Section RequestHeader
        {
            get
            {
                if (_requestHeader == null)
                {
                    _requestHeader = new FormCell.Section(1, true, Language.Translate("req_request_section")) { View = new CellHeader(controller, layout) };
                }
                return _requestHeader;
            }
        }

        private FormCell.Section _discussionHeader;
        public FormCell.Section DiscussionHeader
        {
            get
            {
                if (_discussionHeader == null)
                {
                    _discussionHeader = new FormCell.Section(1, true, Language.Translate("req_request_discussion")) { View = new CellHeader(controller, layout) };
                }
                return _discussionHeader;
            }
        }
        #endregion
    }
}
