using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Prilatix;
using RenlaVio.v2.Services;
using ValroRo;
using static Prilatix.Discussion;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.v2.ViewModels.Detail
{
    /// <summary>
    /// Send discussion view model used for Send Dialog
    /// </summary>
    public class SendDiscussionViewModel : SendMessageViewModel
    {
        private List<InovaObject> _baseReceivers;
        private Discussion _discussion;
        private DiscussionType? _disucssionType;
        private Request _request;
        private List<InovaObject> _resultReceivers;
        private List<Eto.Forms.IListItem> _selectedReceivers;
        private IDiscussionService service;

        #region Properties

        /// <summary>
        /// Available receivers - base values
        /// </summary>
        public List<InovaObject> BaseReceivers
        {
            get => _baseReceivers;
            set
            {
                _baseReceivers = value;
                OnPropertyChanged("BaseReceivers");
            }
        }

        /// <summary>
        /// Discussion related to the currently active send dialog
        /// </summary>
        public Discussion Discussion
        {
            get => _discussion;
            set
            {
                if (_discussion != value)
                {
                    _discussion = value;
                    OnPropertyChanged("Discussion");
                }
            }
        }

        /// <summary>
        /// Type of sended disucssion value, set in Init() if send dialog is opend for new Discussion
        /// </summary>
        public DiscussionType? DisucssionType
        {
            get => _disucssionType;
            set
            {
                if (_disucssionType != value)
                {
                    _disucssionType = value;
                    OnPropertyChanged("DisucssionType");
                }
            }
        }

        /// <summary>
        /// Request related to the currently active send dialog
        /// </summary>
        public Request Request
        {
            get => _request;
            set
            {
                if (_request != value)
                {
                    _request = value;
                    OnPropertyChanged("Request");
                }
            }
        }

        /// <summary>
        /// Result receivers
        /// </summary>
        public List<InovaObject> ResultReceivers
        {
            get => _resultReceivers;
            set
            {
                _resultReceivers = value;
                OnPropertyChanged("BaseReceivers");
            }
        }

        /// <summary>
        /// Selected receivers - list of channels and users
        /// </summary>
        public List<Eto.Forms.IListItem> SelectedReceivers
        {
            get => _selectedReceivers;
            set
            {
                _selectedReceivers = value;
                OnPropertyChanged("SelectedReceivers");
            }
        }
        #endregion
        #region Metods

        public SendDiscussionViewModel()
        {
            service = new DiscussionService();
        }

        /// <summary>
        /// Loads selected recipients for Discussion send dialog
        /// </summary>
        /// <returns></returns>
        public async Task InitRecipients()
        {
            await Task.Run(() =>
            {
                // A fresh list on every load, so recipients from an earlier load are not merged
                // into this one.
                BaseReceivers = new List<InovaObject>();
                // Runs on a worker thread; LoadSelected calls AddRecepient for each recipient,
                // filling both SelectedReceivers and BaseReceivers. DisucssionType must be set
                // first, as .Value throws when it is null.
                DiscussionManager.LoadSelected(Discussion, Request, (int)DisucssionType.Value, AddRecepient);
            });

            // SelectedReceivers is filled in place on the worker thread without raising a change,
            // so the binding is told here, after loading ends.
            OnPropertyChanged("SelectedReceivers");
        }

        /// <summary>
        /// Stores the discussion in the database
        /// </summary>
        /// <returns></returns>
        public async Task<(bool success, string message)> Save()
        {
            // Both checks return the same required-fields message, so the user is not told which
            // field is empty.
            if (string.IsNullOrWhiteSpace(Discussion.post_text))
                return (false, Language.Translate("cdesk_fill_required_fields_lbl"));

            if (SelectedReceivers == null || SelectedReceivers.Count == 0)
                return (false, Language.Translate("cdesk_fill_required_fields_lbl"));

            var resp = await service.Save(Discussion, false);
            if (resp.Success)
                return (true, resp.Message);
            else
                return (false, resp.Message);
        }

        /// <summary>
        /// Sets the recipients to the receivers property
        /// </summary>
        public void SetRecipients()
        {
            //receivers from gui
            List<InovaObject> guiReceivers = SelectedReceivers?.Where(arg => arg != null).Select(arg =>
            {
                if (arg == null)
                {
                    return null;
                }

                if (arg is InovaObject m)
                {
                    return m;
                }

                return new InovaObject() { id = arg.Key, value = arg.Text };
            }).ToList();
            ResultReceivers = guiReceivers;

            if (ResultReceivers == null)
                ResultReceivers = new List<InovaObject>();

            // Compares by value. A base recipient still chosen in the GUI gets its push and
            // desktop entries added again; one the user removed is sent back tagged "deleted".
            foreach (var item in BaseReceivers)
            {
                // Nulls are filtered out above, but the null check here keeps the lambda from
                // throwing.
                var addedItem = ResultReceivers.FirstOrDefault(arg => arg != null && arg.value == item.value);

                if (addedItem != null)
                {
                    CheckMdeviceReceiver(item, ReceiverType.Push);
                    CheckMdeviceReceiver(item, ReceiverType.Desktop);
                }
                else
                {
                    //add missing
                    try
                    {
                        // Add throws when customFields already holds "deleted"; the exception is
                        // swallowed so the item is still added below.
                        item.customFields ??= new Dictionary<object, object>();
                        item.customFields.Add("deleted", true);
                    }
                    catch { }

                    ResultReceivers.Add(item);
                }
            }

            // ResultReceivers now holds GUI selections, their push and desktop entries, and
            // removed base recipients flagged as deleted.
            DiscussionManager.SetRecipients(ResultReceivers, Discussion);
        }

        /// <summary>
        /// Adds an item to the BaseReceivers list if item is not already in the list
        /// </summary>
        /// <param name="item"></param>
        private void AddBaseReceiver(InovaObject item)
        {
            // Duplicates are matched by value, not id, so two items that share a value keep only
            // the first.
            if (!BaseReceivers.Any(arg => arg.value == item.value))
            {
                BaseReceivers.Add(item);
            }
        }

        /// <summary>
        /// Adds one item to the SelectedReceivers list if a certain condition is met
        /// </summary>
        /// <param name="item"></param>
        private void AddEmailReceiver(InovaObject item)
        {
            // Only email-type items go into the visible selection, matched by id as a string; push
            // and desktop entries stay in BaseReceivers alone.
            if (!SelectedReceivers.Any(arg => arg.Key != null && item.id != null && arg.Key.ToString() == item.id.ToString()) && CheckReceiverType(item, ReceiverType.Email))
                SelectedReceivers.Add(item);
        }

        /// <summary>
        /// Adds a new recipient type
        /// </summary>
        /// <param name="item"></param>
        private void AddRecepient(InovaObject item)
        {
            // Lazily created because LoadSelected may call this before any selection exists.
            if (SelectedReceivers == null)
                SelectedReceivers = new List<Eto.Forms.IListItem>();
            AddEmailReceiver(item);
            AddBaseReceiver(item);
        }

        /// <summary>
        /// Check is user/channel added as push or desktop channel
        /// </summary>
        /// <param name="item"></param>
        private void CheckMdeviceReceiver(InovaObject item, ReceiverType type)
        {
            // The type check runs on each base entry with a matching id, so only an entry of the
            // requested type is found.
            InovaObject foundItem = BaseReceivers.FirstOrDefault(arg => arg.id == item.id && CheckReceiverType(arg, type));
            if (foundItem != null && !ResultReceivers.Any(arg => arg != null && arg.value == foundItem.value))
                ResultReceivers.Add(foundItem);
        }

        /// <summary>
        /// Checks the type of receiver
        /// </summary>
        /// <param name="item">Object value</param>
        /// <param name="receiverType">Expected type</param>
        /// <returns>True if type matches, false otherwise</returns>
        private bool CheckReceiverType(InovaObject item, ReceiverType receiverType)
        {
            try
            {
                // A "type" value that is not an int makes the cast throw, and the catch then
                // returns false.
                if (item.customFields != null && item.customFields.TryGetValue("type", out var res))
                {
                    return (int)res == (int)receiverType;
                }
                else
                {
                    // An item with no customFields at all counts as email only; items that have
                    // fields but lack "type" match nothing.
                    if (item.customFields == null && receiverType == ReceiverType.Email)
                        return true;
                }
            }
            catch
            {
                return false;
            }
            return false;
        }
        #endregion
    }
}
