/*
 * Drives the detail view for a Contact. Init fills the header and edit info and builds the main
 * and advanced tab managers. For records that are Unmodified, it then replaces Object with the
 * server copy when its UPDATED_AT differs. There are no related lists here, so there are no count
 * properties and no refresh handlers. The typed Object, manager and service properties wrap base
 * members with as casts, and the manager setters notify only on a real change.
 */
using RenlaVio.v2.Services;
using Prilatix;
using Eto.Forms;
using System;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.v2.ViewModels.Detail
{
    public class ContactDetailViewModel : DetailViewModel<Contact>
    {
        new public Contact Object
        {
            get => base.Object as Contact;
            set => base.Object = value;
        }

        new public ContactManager PrimaryTabManager
        {
            get => base.PrimaryTabManager as ContactManager;
            set
            {
                if (base.PrimaryTabManager != value)
                {
                    base.PrimaryTabManager = value;
                    OnPropertyChanged();
                }
            }
        }

        new public ContactAdvancedManager SecondaryTabManger
        {
            get => base.SecondaryTabManger as ContactAdvancedManager;
            set
            {
                if (base.SecondaryTabManger != value)
                {
                    base.SecondaryTabManger = value;
                    OnPropertyChanged();
                }
            }
        }

        public override int? TableId { get => 57; }

        protected override Acl.Modules AclModule => Acl.Modules.directory_contact_record;

        protected override bool IsReadOnly => false;

        new protected IContactService service { 
            get => base.service as IContactService; 
            set => base.service = value; 
        }

        /// <summary>
        /// A ContactService is installed here, and Init uses it for Get and ReloadFromLocalDB.
        /// </summary>
        public ContactDetailViewModel(bool _isListingPanel) : base(_isListingPanel)
        {
            service = new ContactService();
        }

        /// <summary>
        /// An "advanced" prefix yields the advanced manager and any other value yields the main
        /// one; with no Object, both requests return null.
        /// </summary>
        protected override ObjectBaseManager CreateManager(string prefix="")
        {
            if (Object == null) return null;
            if (prefix == "advanced")
            {
                return new ContactAdvancedManager(Object);
            }
            return new ContactManager(Object);
        }

        protected override async Task Init(CancellationToken cancelToken)
        {
            try
            {
                // Without a record, the header is blanked and both managers are dropped.
                if (Object == null)
                {
                    Title = "";
                    SubTitle = "";
                    EditInfo = "";
                    PrimaryTabManager = null;
                    SecondaryTabManger = null;

                    return;
                }

                // For id 0 only the two managers are built; the header, edit info and server fetch
                // are skipped.
                if (Object.id == 0)
                {
                    PrimaryTabManager = await GetManager("") as ContactManager;
                    SecondaryTabManger = await GetManager("advanced") as ContactAdvancedManager;

                    return;
                }

                DeleteEnabled = Object.mobile_sync == Enums.ObjectStatus.New;
                // For New records, Title is the translated contact_new text. Otherwise it is the
                // translated contact label followed by ": " and the id. SubTitle uses fullname.
                Title = Object.mobile_sync == Enums.ObjectStatus.New ? Language.Translate("contact_new") : Language.Translate("contact") + ": " + Object.id.ToString();
                SubTitle = Object.fullname;
                EditInfo = "";
                IsLoading = true;

                // The 200 ms pause followed by a token check lets a cancellation in that window
                // stop the load before edit-info and manager work begin.
                CancellationTokenSource linkedTokenSource = HandleCancelationToken(cancelToken);
                await Task.Delay(200);
                linkedTokenSource.Token.ThrowIfCancellationRequested();

                // Edit info is built from insertedby, updatedby, idatetime and udatetime on a pool
                // thread while both managers are created.
                Task<string> editInfo = Task.Run(() => UpdateEditInfo(
                    Object.insertedby,
                    Object.updatedby,
                    Object.idatetime,
                    Object.udatetime
                ));

                // Null placeholder by default. Only Unmodified records fetch a server copy, which
                // runs outside WhenAll and is awaited only after loading ends.
                Task<Contact> getContact = Task.FromResult<Contact>(null);
                if (Object.mobile_sync == Enums.ObjectStatus.Unmodified)
                {
                    getContact = service.Get(Object.id, tokenSource: linkedTokenSource);
                }

                Task<ObjectBaseManager> primaryTab = GetManager("");
                Task<ObjectBaseManager> secondaryTab = GetManager("advanced");

                Boolean success = await Task.Run(async () =>
                {
                    try
                    {
                        await Task.WhenAll(
                            primaryTab,
                            secondaryTab,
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

                // If the load is cancelled, it stops here and IsLoading is left true. If any task
                // fails, IsLoading is cleared.
                if (!success)
                {
                    linkedTokenSource.Token.ThrowIfCancellationRequested();
                    IsLoading = false;
                    return;
                }

                // Each manager assignment is followed by a token check, so a cancellation between
                // them leaves the advanced manager unassigned.
                EditInfo = editInfo.Result;
                PrimaryTabManager = primaryTab.Result as ContactManager;
                linkedTokenSource.Token.ThrowIfCancellationRequested();
                SecondaryTabManger = secondaryTab.Result as ContactAdvancedManager;
                linkedTokenSource.Token.ThrowIfCancellationRequested();

                IsLoading = false;

                // A further 200 ms pause comes before awaiting the server copy. If no copy was
                // fetched, the await yields null and Object stays as it is.
                if (Object.mobile_sync != Enums.ObjectStatus.New)
                {
                    await Task.Delay(200);
                    Contact contact = await getContact;

                    linkedTokenSource.Token.ThrowIfCancellationRequested();

                    if (contact != null && Object.UPDATED_AT != contact.UPDATED_AT)
                    {
                        // The server copy first goes through ReloadFromLocalDB; both managers then
                        // receive it before Object is replaced.
                        contact = await service.ReloadFromLocalDB(contact);
                        PrimaryTabManager.SetObject(contact, false);
                        SecondaryTabManger.SetObject(contact, false);
                        Object = contact;
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }
    }
}
