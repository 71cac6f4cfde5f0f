/*
 * Drives the detail view for a Company. Init builds the main and advanced tab managers and loads,
 * from the local repository, the company's contacts and its CmdbCi rows matching placesQuery. It
 * then replaces Object with the server copy when its UPDATED_AT differs. contactQuery and
 * placesQuery are shared by Init and by the LocalDbItemSaved and SyncCompleted handlers, which
 * rerun them through RefreshList and store the returned counts. SetTabVisibility shows the places
 * and contacts tabs only for records that are not New and only where ACL read rights allow.
 */
using RenlaVio.v2.Services;
using Prilatix;
using Eto.Forms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.v2.ViewModels.Detail
{
    public class CompanyDetailViewModel : DetailViewModel<Company>
    {
        /// <summary>
        /// Bound list for the contacts tab. Init creates it once and afterwards clears and refills
        /// it; the refresh handlers pass this same instance to RefreshList.
        /// </summary>
        private FilterCollection<IListItem> _contacts;
        /// <summary>
        /// Shown contact count. Init sets it from the collection after filling, and the handlers
        /// set it from RefreshList's return value.
        /// </summary>
        private int _contactsCount;
        private bool _isContactsVisible;
        private bool _isPlacesVisible;
        private FilterCollection<IListItem> _places;
        private int _placesCount;

        public FilterCollection<IListItem> Contacts
        {
            get => _contacts;
            set
            {
                if (_contacts != value)
                {
                    _contacts = value;
                    OnPropertyChanged();
                }
            }
        }

        public int ContactsCount
        {
            get => _contactsCount;
            set
            {
                if (_contactsCount != value)
                {
                    _contactsCount = value;
                    OnPropertyChanged();
                }
            }
        }

        new public Company Object
        {
            get => base.Object as Company;
            set => base.Object = value;
        }

        public bool IsContactsVisible
        {
            get => _isContactsVisible;
            set
            {
                if (_isContactsVisible != value)
                {
                    _isContactsVisible = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool IsPlacesVisible
        {
            get => _isPlacesVisible;
            set
            {
                if (_isPlacesVisible != value)
                {
                    _isPlacesVisible = value;
                    OnPropertyChanged();
                }
            }
        }

        public FilterCollection<IListItem> Places
        {
            get => _places;
            set
            {
                if (_places != value)
                {
                    _places = value;
                    OnPropertyChanged();
                }
            }
        }

        public int PlacesCount
        {
            get => _placesCount;
            set
            {
                if (_placesCount != value)
                {
                    _placesCount = value;
                    OnPropertyChanged();
                }
            }
        }

        new public CompanyManager PrimaryTabManager
        {
            get => base.PrimaryTabManager as CompanyManager;
            set
            {
                if (base.PrimaryTabManager != value)
                {
                    base.PrimaryTabManager = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Typed wrapper for the manager built with the "advanced" prefix. Like the primary
        /// wrapper, it notifies only when the manager actually changes.
        /// </summary>
        new public CompanyAdvancedManager SecondaryTabManger
        {
            get => base.SecondaryTabManger as CompanyAdvancedManager;
            set
            {
                if (base.SecondaryTabManger != value)
                {
                    base.SecondaryTabManger = value;
                    OnPropertyChanged();
                }
            }
        }

        public override int? TableId { get => 8; }

        protected override Acl.Modules AclModule => Acl.Modules.directory_customer_record;

        protected override bool IsReadOnly => false;

        new protected ICompanyService service { 
            get => base.service as ICompanyService; 
            set => base.service = value; 
        }

        /// <summary>
        /// Both queries take the company id as their single ? parameter. placesQuery keeps CmdbCi
        /// rows with category_id 4 whose deleted_at equals the 0001-01-01 default, so rows carrying
        /// a deletion date are left out.
        /// </summary>
        string contactQuery = "SELECT * FROM Contact WHERE id_company=?";
        string placesQuery = "SELECT * FROM CmdbCi WHERE category_id = 4 AND datetime(deleted_at) = datetime('0001-01-01 00:00:00') AND company_id = ? ";

        public CompanyDetailViewModel(bool _isListingPanel) : base(_isListingPanel)
        {
            service = new CompanyService();
        }

        /// <summary>
        /// The prefix selects the manager: "advanced" yields the advanced manager, and any other
        /// value, including the default, yields the main one. With no Object the result is null.
        /// </summary>
        protected override ObjectBaseManager CreateManager(string prefix="")
        {
            if (Object == null) return null;
            if (prefix == "advanced")
            {
                return new CompanyAdvancedManager(Object);
            }
            return new CompanyManager(Object);
        }

        protected override async Task Init(CancellationToken cancelToken)
        {
            try
            {
                // The ?. operators are needed because both lists are created lazily and may not
                // exist on the first call.
                if (Object == null)
                {
                    Title = "";
                    SubTitle = "";
                    EditInfo = "";
                    PrimaryTabManager = null;
                    SecondaryTabManger = null;
                    Places?.Clear();
                    Contacts?.Clear();

                    return;
                }

                // For id 0 only the two managers are built, one after the other; the lists, header
                // and server fetch are skipped.
                if (Object.id == 0)
                {
                    PrimaryTabManager = await GetManager("") as CompanyManager;
                    SecondaryTabManger = await GetManager("advanced") as CompanyAdvancedManager;

                    return;
                }

                DeleteEnabled = Object.mobile_sync == Enums.ObjectStatus.New;
                // For New records, Title is the translated company_new text. Otherwise it is the
                // translated company label plus the id, so id 42 gives that label followed by ":
                // 42".
                Title = Object.mobile_sync == Enums.ObjectStatus.New ? Language.Translate("company_new") : Language.Translate("company") + ": " + Object.id.ToString();
                SubTitle = Object.name;
                EditInfo = "";
                IsLoading = true;

                // The pause and token check let a cancellation that arrives within 200 ms end the
                // load before any query or manager work starts.
                CancellationTokenSource linkedTokenSource = HandleCancelationToken(cancelToken);
                await Task.Delay(200);
                linkedTokenSource.Token.ThrowIfCancellationRequested();

                // The two repository queries and the edit-info text run on pool threads, in
                // parallel with manager creation; the company id is bound to the ? in each query.
                Task<List<Contact>> contacts = Task.Run(() => PrilatixRepository.Query<Contact>(contactQuery, Object?.id));
                Task<List<CmdbCi>> places = Task.Run(() => PrilatixRepository.Query<CmdbCi>(placesQuery, Object?.id));
                Task<string> editInfo = Task.Run(() => UpdateEditInfo(
                    Object.insertedby,
                    Object.updatedby,
                    Object.create_date,
                    Object.change_date
                ));
                // Completed null by default. Only Unmodified records fetch a server copy, and that
                // fetch is left out of WhenAll, so its outcome does not decide success.
                Task<Company> getCompany = Task.FromResult<Company>(null);

                if (Object.mobile_sync == Enums.ObjectStatus.Unmodified)
                {
                    getCompany = service.Get(Object.id, tokenSource: linkedTokenSource);
                }

                Task<ObjectBaseManager> primaryTab = GetManager("");
                Task<ObjectBaseManager> secondaryTab = GetManager("advanced");

                // A fault or cancellation in any of the five tasks becomes false instead of an
                // exception.
                Boolean success = await Task.Run(async () =>
                {
                    try
                    {
                        await Task.WhenAll(
                            primaryTab,
                            secondaryTab,
                            contacts,
                            places,
                            editInfo
                        );
                        linkedTokenSource.Token.ThrowIfCancellationRequested();
                        return true;
                    }
                    catch
                    {
                        return false;
                    }
                }, linkedTokenSource.Token);

                // A cancelled load rethrows here and ends in the outer catch with IsLoading still
                // true. A failed load clears both managers, both lists and their counts, so
                // nothing half-loaded stays visible, and then ends loading.
                if (!success)
                {
                    linkedTokenSource.Token.ThrowIfCancellationRequested();
                    PrimaryTabManager = null;
                    SecondaryTabManger = null;
                    Places?.Clear();
                    PlacesCount = 0;
                    Contacts?.Clear();
                    ContactsCount = 0;
                    IsLoading = false;
                    return;
                }

                // Each assignment is followed by a token check, so a cancellation between steps
                // stops before the next bound property changes.
                EditInfo = editInfo.Result;
                PrimaryTabManager = primaryTab.Result as CompanyManager;
                linkedTokenSource.Token.ThrowIfCancellationRequested();
                SecondaryTabManger = secondaryTab.Result as CompanyAdvancedManager;
                linkedTokenSource.Token.ThrowIfCancellationRequested();

                // Contacts are added straight from the query result, and ContactsCount is read
                // back from the collection after refilling; Places below follows the same pattern.
                if (Contacts == null)
                {
                    Contacts = new FilterCollection<IListItem>();
                }
                Contacts.Clear();
                Contacts.AddRange(contacts.Result);
                ContactsCount = Contacts.Count;
                linkedTokenSource.Token.ThrowIfCancellationRequested();

                if (Places == null)
                {
                    Places = new FilterCollection<IListItem>();
                }
                Places.Clear();
                Places.AddRange(places.Result);
                PlacesCount = Places.Count;
                linkedTokenSource.Token.ThrowIfCancellationRequested();

                IsLoading = false;

                // For non-New records, a further 200 ms pause comes before awaiting the server
                // copy. When the record was not Unmodified, getCompany is the null placeholder and
                // nothing changes.
                if (Object.mobile_sync != Enums.ObjectStatus.New)
                {
                    await Task.Delay(200);
                    Company company = await getCompany;

                    linkedTokenSource.Token.ThrowIfCancellationRequested();

                    if (company != null && Object.UPDATED_AT != company.UPDATED_AT)
                    {
                        company = await service.ReloadFromLocalDB(company);
                        // Both managers receive the reloaded company before Object is replaced.
                        PrimaryTabManager.SetObject(company, false);
                        SecondaryTabManger.SetObject(company, false);
                        Object = company;
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// Any saved CmdbCi refreshes the places list, whatever its company_id. A saved Contact
        /// refreshes contacts only when its id_company equals Object.id.
        /// </summary>
        protected override async void LocalDbItemSaved(object sender, IDatabaseObject arg)
        {
            if (Object == null) return;

            if (arg is CmdbCi)
            {
                PlacesCount = await RefreshList<CmdbCi>(Places, placesQuery);
            }

            if (arg is Contact contact && contact.id_company == Object.id)
            {
                ContactsCount = await RefreshList<Contact>(Contacts, contactQuery);
            }
        }

        protected override void SetTabVisibility()
        {
            // Places need ACL read on cmdb_ci and contacts need ACL read on directory_contact; no
            // global setting is checked. A null or New record hides both tabs.
            IsPlacesVisible = Object != null && Object.mobile_sync != Enums.ObjectStatus.New && Acl.Access(Acl.Modules.cmdb_ci, Acl.Action.Read, false);
            IsContactsVisible = Object != null && Object.mobile_sync != Enums.ObjectStatus.New && Acl.Access(Acl.Modules.directory_contact, Acl.Action.Read, false);
        }

        /// <summary>
        /// An empty or null arg refreshes both lists. Otherwise the checks are substring matches,
        /// so one arg can refresh both, e.g. "req_to_ci_rel" contains "ci" and refreshes places.
        /// </summary>
        protected override async void SyncCompleted(object sender, string arg)
        {
            if (Object == null) return;

            if (String.IsNullOrEmpty(arg) || arg.Contains("ci"))
            {
                PlacesCount = await RefreshList<CmdbCi>(Places, placesQuery);
            }

            if (String.IsNullOrEmpty(arg) || arg.Contains("cnt"))
            {
                ContactsCount = await RefreshList<Contact>(Contacts, contactQuery);
            }
        }
    }
}
