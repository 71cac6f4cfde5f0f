/*
 * Shows one email as a discussion inside an embedded DiscussionBrowser tab section. Setting Email
 * rebuilds the browser's discussion list through OnPropertyChanged, and setting Visible raises
 * VisibleChanged. While loaded, the section listens to the main window's HideWebViews event and
 * hides or shows the browser when the section sits in a listing panel or a MainDetailPage. The
 * browser is created in the constructor, before any property can be set.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Eto.Drawing;
using Eto.Forms;

namespace RenlaVio.v2.Controls.Detail
{
    public class EmailSection : DetailSection, ISectionTab
    {
        private Prilatix.Email _email;
        private DiscussionBrowser discussionBrowser;

        #region Public Actions

        public event EventHandler VisibleChanged;

        #endregion Public Actions

        #region Public Properties

        /// <summary>
        /// Reads straight from the browser, so it reflects whatever OnPropertyChanged last
        /// assigned.
        /// </summary>
        public List<Prilatix.Discussion> Discussions => discussionBrowser.Discussions;

        public Prilatix.Email Email
        {
            get => _email;
            set
            {
                // Assigning the same email again neither rebuilds the list nor raises a change
                // notification.
                if (value != _email)
                {
                    _email = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool SupportSecondaryTab { get; set; }

        /// <summary>
        /// Wraps base.Visible so that a real change goes through OnPropertyChanged and then raises
        /// VisibleChanged; an unchanged value raises nothing.
        /// </summary>
        public bool Visible
        {
            get => base.Visible;
            set
            {
                if (Visible != value)
                {
                    base.Visible = value;
                    OnPropertyChanged();
                }
            }
        }


        #endregion Public Properties

        #region Public Constructors

        public EmailSection()
        {
            Style = "TabSection";
            // Must run here because Dispose, OnEnabledChanged and the Email setter all dereference
            // discussionBrowser.
            InitLayout();
        }

        #endregion Public Constructors

        #region Protected Methods

        protected override void Dispose(bool disposing)
        {
            discussionBrowser.Dispose();
            base.Dispose(disposing);
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            // The disposed check stops a late enabled change from touching the browser after
            // Dispose has released it.
            if (!discussionBrowser.IsDisposed) discussionBrowser.Visible = Enabled;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);


            // Subscribed on load and removed again in OnUnLoad, so an unloaded section stops
            // reacting to the main window.
            if (PrilatixApplication.PrilatixInstance?.Main != null)
                PrilatixApplication.PrilatixInstance.Main.HideWebViews += HideWebView;
        }

        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            switch (propertyName)
            {
                case "Email":
                    // A null Email yields an empty list rather than null; otherwise the list holds
                    // exactly one discussion built by Email.ToDiscussion().
                    discussionBrowser.Discussions = Email == null
                        ? new List<Prilatix.Discussion>()
                        : new List<Prilatix.Discussion>
                        {
                            Email.ToDiscussion(),
                        };
                    break;

                case "Visible":
                    VisibleChanged?.Invoke(this, EventArgs.Empty);
                    break;
            }
        }

        protected override void SetTitle()
        {
            // Runs through Application.Instance.Invoke. A selected tab or untrimmed header shows
            // the full title and clears the tooltip; otherwise only the tooltip gets the title and
            // Text is left as it was.
            Application.Instance.Invoke(() =>
            {
                if (IsSelected || !TrimTabHeader)
                {
                    Text = Prilatix.Language.Translate("sent_message");
                    ToolTip = null;
                }
                else
                {
                    ToolTip = Prilatix.Language.Translate("sent_message");
                }
            });
        }

        protected override void OnUnLoad(EventArgs e)
        {
            
            if (PrilatixApplication.PrilatixInstance?.Main != null)
                PrilatixApplication.PrilatixInstance.Main.HideWebViews -= HideWebView;

            base.OnUnLoad(e);
        }
       

        #endregion Protected Methods

        #region Private Methods

        private void HideWebView(object sender, bool e)
        {
            var vm = DataContext as ViewModels.Detail.DetailViewModel;

            // A true argument hides the browser and false shows it, but only when the data context
            // is a listing-panel view model or a MainDetailPage contains this section.
            if ((vm != null && vm.IsListingPanel) || FindParent<MainDetailPage>() != null)
                discussionBrowser.Visible = !e;
        }

        private void InitLayout()
        {
            discussionBrowser = new DiscussionBrowser();
            
            Padding = new Padding(5,5,0,35);
            Content = discussionBrowser;
            
        }

        #endregion Private Methods
    }
}
