/*
 * Keeps a single detail tab form and a single detail view per item type in two static dictionaries
 * keyed by that type. Each Get method calls its Cache method when the type has no entry yet and
 * then reads the entry, so the first call builds the object and every later call for the same type
 * returns that same instance. A form is shown, hidden and then initialised before it is stored. A
 * view is created through the navigation service from a fresh item whose rights field is set to
 * 85.
 */
using Prilatix;
using RenlaVio.v2.Views.Detail;
using Eto.Forms;
using System;
using System.Collections.Generic;

namespace RenlaVio.v2.Views
{
    public static class DetailTabFormCache
    {
        public static Dictionary<Type, DetailTabForm> CacheDetailTabForm { get; private set; } = new Dictionary<Type, DetailTabForm>();
        public static Dictionary<Type, DetailView> CacheDetailView { get; private set; } = new Dictionary<Type, DetailView>();

        public static DetailTabForm GetForm<T>() where T : class, IListItem, IDatabaseObject, IOfflineObject, new()
        {
            if (!CacheDetailTabForm.ContainsKey(typeof(T)))
            {
                CacheForm<T>();
            }

            return CacheDetailTabForm[typeof(T)];
        }

        public static void CacheForm<T>() where T : class, IListItem, IDatabaseObject, IOfflineObject, new()
        {
            if (!CacheDetailTabForm.ContainsKey(typeof(T)))
            {
                var f = new DetailTabForm<T>();
                f.Show();
                f.Visible = false;
                f.Init<T>();

                CacheDetailTabForm.Add(typeof(T), f);
            }
        }

        public static DetailView GetView<T>() where T : class, IListItem, IDatabaseObject, IOfflineObject, new()
        {
            if (!CacheDetailView.ContainsKey(typeof(T)))
            {
                CacheView<T>();
            }

            return CacheDetailView[typeof(T)];
        }

        public static void CacheView<T>() where T : class, IListItem, IDatabaseObject, IOfflineObject, new()
        {
            if (!CacheDetailView.ContainsKey(typeof(T)))
            {
                var obj = Activator.CreateInstance<T>();

                ((IOfflineObject)obj).rights = 85;

                var view = Services.NavigationService.CreateContent<T>(obj);

                CacheDetailView.Add(typeof(T), view);
            }
        }
    }
}
