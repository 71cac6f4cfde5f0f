/*
 * Adds the record-type-specific operations to DetailViewModel and passes storage to an
 * IObjectService<T> that subclasses assign. Save checks required fields through the tab managers
 * before calling the service. On a validation failure it raises ObjectSaved itself, so listeners
 * receive the error. ObjectSaved and ObjectSavedLocal pick up saves of the displayed record from
 * elsewhere, rebind the managers and reassign Object on the UI thread. ReplaceManagerCache moves
 * cached managers when a save changes the record's id.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;
using Prilatix;
using static Prilatix.Enums;
using Eto.Forms;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.v2.ViewModels.Detail
{
    public abstract class DetailViewModel<T> : DetailViewModel where T : class, IListItem, IDatabaseObject, IOfflineObject,
        new()
    {
        protected Services.IObjectService<T> service { get; set; }

        /// <summary>
        /// Read-only access to the same service instance that subclasses assign.
        /// </summary>
        public Services.IObjectService<T> Service => service;

        public DetailViewModel(bool _isListingPanel) : base(_isListingPanel)
        {
        }

        public override async Task DeleteItem(IListItem item)
        {
            if (item is T _item)
            {
                // Only records that are still New are deleted, and only from the local store.
                // Synced records are left as they are.
                if (_item.mobile_sync == ObjectStatus.New)
                {
                    await service.DeleteLocal(_item);
                }
            }
        }

        public override async Task ReSyncItem(IListItem item)
        {
            if (item is T _item)
            {
                IsBusy = true;
                // The busy flag on Item is set only when Item refers to the displayed record.
                if (Item?.Key == Object?.Key)
                {
                    Item.IsLoading = true;
                }

                // Starts a tray-driven sync when a tray client exists, then resyncs this record
                // through the service.
                PrilatixApplication.PrilatixInstance?.TrayClient?.StartSync();
                await service.Resync(_item);
                IsBusy = false;
            }
        }

        public override async Task<(bool success, string message)> Save()
        {
            if (Object == null)
            {
                return (false, "");
            }

            IsBusy = true;
            if (Item?.Key == Object?.Key)
            {
                Item.IsLoading = true;
            }

            if (Item is { IsSendingToServer: true })
            {
                return (false, "");
            }

            var success = false;
            string message;
            if (ValidateRequiredFields())
            {
                var response = await service.Save(Object as T);
                message = response.Message;
                success = response.Success;
            }
            else
            {
                success = false;
                var invalids = GetInvalidRequiredFields();
                if (!string.IsNullOrEmpty(invalids))
                {
                    invalids = "\n" + invalids;
                }

                message = Language.Translate("prilatix_fill_required_fields_lbl") + invalids;

                // The failure is broadcast as a non-silent, locally saved result carrying the
                // required-fields message.
                if (Object is T item)
                {
                    NotificationManager.ObjectSaved?.Invoke(this, new ObjectSavedEventArgs()
                    {
                        Success = false,
                        OriginalId = item.id,
                        Object = item,
                        Message = message,
                        Silent = false,
                        SavedLocal = true
                    });
                }
            }

            IsBusy = false;
            return (success, message);
        }

        public override async Task<(bool success, string message)> SaveLocal()
        {
            try
            {
                // A failing local save is returned as the exception message instead of being
                // thrown.
                await service.SaveLocal(Object as T);
                return (true, Language.Translate("saved_to_local_db"));
            }
            catch (Exception e)
            {
                return (false, e.Message);
            }
        }

        protected override void ObjectSaved(object sender, ObjectSavedEventArgs arg)
        {
            if (Object is IDatabaseObject curObjet)
            {
                // Matches on the id the record had before saving. For example, a record saved as 5
                // that comes back as 812 still updates this panel.
                if (arg.Object is T savedObject && arg.OriginalId == curObjet.id && !IsListingPanel)
                {
                    if (arg.OriginalId != arg.Object.id)
                    {
                        ReplaceManagerCache(arg.OriginalId, arg.Object.id);
                    }

                    if (arg.Refresh)
                    {
                        PrimaryTabManager?.SetObject(savedObject, true);
                        SecondaryTabManger?.SetObject(savedObject, true);
                    }

                    // Object is assigned on the UI thread, which runs the base load chain for the
                    // saved record.
                    Application.Instance.Invoke(() => { Object = savedObject; });
                }
            }
        }

        protected override void ObjectSavedLocal(object sender, IDatabaseObject arg)
        {
            if (arg is T item)
            {
                // Notifications whose sender is this view model's own service are skipped, as are
                // listing panels.
                if (item.id.ToString() == Object?.Key && !IsListingPanel && sender != service)
                {
                    PrimaryTabManager?.SetObject(item, true);
                    SecondaryTabManger?.SetObject(item, true);
                    Application.Instance.Invoke(() => { Object = item; });
                }
            }
        }

        /// <summary>
        /// Moves both cache entries to the new id. With ids 5 and 812, "5" becomes "812" and
        /// "advanced_5" becomes "advanced_812".
        /// </summary>
        protected void ReplaceManagerCache(int oldId, int newId)
        {
            if (ManagerCache.TryGetValue(oldId.ToString(), out ObjectBaseManager manager))
            {
                ManagerCache.Remove(oldId.ToString());
                ManagerCache.TryAdd(newId.ToString(), manager);
            }

            if (ManagerCache.TryGetValue("advanced_" + oldId, out ObjectBaseManager advMan))
            {
                ManagerCache.Remove("advanced_" + oldId);
                ManagerCache.TryAdd("advanced_" + newId, advMan);
            }
        }
    }
}
