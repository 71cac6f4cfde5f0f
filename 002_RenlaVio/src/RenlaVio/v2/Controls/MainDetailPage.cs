using Eto.Forms;
using Prilatix;
using RenlaVio.v2.Controls.Listing;
using RenlaVio.v2.Models;
using RenlaVio.v2.Services;
using RenlaVio.v2.Views.Detail;
using System;

namespace RenlaVio.v2.Controls
{
    /// <summary>
    /// Tab of the main window that shows one record in its detail view.
    /// </summary>
    public abstract class MainDetailPage : MainTabPage
    {
    }

    /// <summary>
    /// The detail view is created once for the record type; a new record given to Object is shown
    /// in the same view.
    /// </summary>
    public class MainDetailPage<T> : MainDetailPage
        where T : class, IListItem, IDatabaseObject, IOfflineObject, new()
    {
        private readonly DetailView detailView;
        private T obj;

        public T Object
        {
            get => obj;
            set
            {
                obj = value;
                Text = obj.GetObjectTitle();
                detailView.Item = new ObjectReference { Value = obj };
            }
        }

        public MainDetailPage(T obj)
        {
            this.obj = obj;
            detailView = Services.NavigationService.CreateContent(obj);
            Text = obj.GetObjectTitle();
            Content = detailView;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            detailView.CloseClicked += DetailView_CloseClicked;
        }

        protected override void OnUnLoad(EventArgs e)
        {
            detailView.CloseClicked -= DetailView_CloseClicked;
            base.OnUnLoad(e);
        }

        private void DetailView_CloseClicked(object sender, EventArgs e)
        {
            Close();
        }
    }
}
