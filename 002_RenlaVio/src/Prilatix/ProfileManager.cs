/*
 * Builds the form cells of a user's own profile screen and keeps them bound to a User object. Each
 * cell property lazily creates a FormCell whose lambdas read and write the current user on every
 * call, and recreates it whenever ForceReload is true. InitViews groups ten of these cells into
 * one section. The user comes from the controller panel when one was passed in, otherwise from the
 * stored _user. Actions that need the network go through CheckNetwork, and the static
 * UploadSignature posts a signature to the API and saves the returned image into the stored user
 * settings.
 */
using ValroRo;
using System.Collections.Generic;
using System.Linq;


namespace Prilatix
{
    public class ProfileManager : ObjectBaseManager
    {
        /// <summary>
        /// Null when the User-only constructor was used. In that case RefreshContent and every view
        /// or action built from it have no panel to call.
        /// </summary>
        private RenlaVio.MyProfileDetailPanel controller;
        private Eto.Forms.StackLayout layout;
        /// <summary>
        /// Resolved on every read. With a controller present it returns controller.Object, so a
        /// user set through SetUser or RefItem is only seen when controller is null.
        /// </summary>
        public User user
        {
            get
            {
                if (controller == null)
                {
                    return _user;
                } else
                {
                    return controller.Object;
                }
            }
        }

        private User _user;
        /// <summary>
        /// The setter keeps the value only if it is a User; any other IListItem stores null through
        /// the as cast.
        /// </summary>
        public override Eto.Forms.IListItem RefItem
        {
            get
            {
                return user;
            }
            protected set
            {
                _user = value as User;
            }
        }

        /// <summary>
        /// Hands the panel and layout to the base manager and also keeps them here for the cell
        /// views and actions.
        /// </summary>
        public ProfileManager(RenlaVio.MyProfileDetailPanel controller, Eto.Forms.StackLayout layout) : base(controller, layout)
        {
            this.controller = controller;
            this.layout = layout;
        }

        /// <summary>
        /// Builds a manager around a detached User with no panel or layout; the base is built
        /// through its parameterless constructor.
        /// </summary>
        public ProfileManager(User _user)
        {
            this._user = _user;
        }

        /// <summary>
        /// Goes through the RefItem setter, so the same User-only cast applies.
        /// </summary>
        public void SetUser(User _user)
        {
            this.RefItem = _user;
        }


        /// <summary>
        /// No data sets are prepared up front; the Position cell fetches its own options each time
        /// it loads.
        /// </summary>
        protected override void InitDataSets() { }

        /// <summary>
        /// Replaces Cells with a fresh dictionary holding only the TitleHeader section, and the
        /// listed order is the display order. The password, signature and sign cells further down
        /// are not part of this list.
        /// </summary>
        public override void InitViews()
        {

            Cells = new Dictionary<FormCell.Section, List<FormCell>>();

            Cells.Add(TitleHeader, new List<FormCell> {
                Avatar,Name, Id, Username, ShortName, Email, Phone, Mobile, Position, ChangePass
            });
        }
        /// <summary>
        /// Created once and, unlike the cells, not rebuilt when ForceReload is set.
        /// </summary>
        FormCell.Section _passwordChangeSection;

        public FormCell.Section PasswordChangeSection
        {
            get
            {
                if (_passwordChangeSection == null)
                {
                    // Section id 0 with a CellHeader view; SignatureSection below uses id 1.
                    _passwordChangeSection = new FormCell.Section(sectionId: 0, interactive: true, title: Language.Translate("change_password"))
                    {
                        View = new RenlaVio.CellHeader(controller, layout)
                    };
                }
                return _passwordChangeSection;
            }
        }


        FormCell.Section _signatureSection;

        public FormCell.Section SignatureSection
        {
            get
            {
                if (_signatureSection == null)
                {
                    _signatureSection = new FormCell.Section(sectionId: 1, interactive: true, title: Language.Translate("prilatix_user_signature_print_report"))
                    {
                        View = new RenlaVio.CellHeader(controller, layout)
                    };
                }
                return _signatureSection;
            }
        }

        /// <summary>
        /// Runs the panel refresh through UIThread and calls controller.RefreshContent there, which
        /// needs a non-null controller.
        /// </summary>
        public override void RefreshContent()
        {
            UIThread(() => controller.RefreshContent());
        }

        /// <summary>
        /// Each cell below follows one pattern: the backing field is reused until ForceReload is
        /// true, and then every getter call builds a new FormCell. FieldValue, LoadAction and
        /// SaveAction are lambdas, so they see the user that is current when they run, not the one
        /// present at construction.
        /// </summary>
        FormCell _avatar;
        public FormCell Avatar
        {
            get
            {
                if (_avatar == null || ForceReload)
                {
                    // Display only: it is disabled, reports user.name as its value, and both load
                    // and save do nothing.
                    _avatar = new FormCell(controller)
                    {
                        Enabled = () => false,
                        Required = false,
                        Title = "Avatar",
                        FieldValue = () => user.name,
                        LoadAction = (obj) => { },
                        SaveAction = (obj) => { },
                        View = new RenlaVio.CellImageView(controller, layout)
                    };
                }
                return _avatar;
            }
        }

        FormCell _name;
        public FormCell Name
        {
            get
            {
                if (_name == null || ForceReload)
                {
                    // SaveAction casts the edited value straight to string, so a null clears
                    // user.name.
                    _name = new FormCell(controller)
                    {
                        Enabled = () => true,
                        Required = true,
                        Title = Language.Translate("contact_basic_name_lbl"),
                        FieldValue = () => user.name,
                        LoadAction = (obj) => { (obj as FormCell.IView).Data = user.name; },
                        SaveAction = (obj) => { user.name = (string)obj; },
                        View = new RenlaVio.v2.Views.FormField.TextField()
                    };
                }
                return _name;
            }
        }


        FormCell _id;
        public FormCell Id
        {
            get
            {
                if (_id == null || ForceReload)
                {
                    // The id is shown as text via ToString but is read-only, and SaveAction
                    // ignores edits, so user.id is never written from the form.
                    _id = new FormCell(controller)
                    {
                        Enabled = () => true,
                        Required = false,
                        Title = Language.Translate("user_id"),
                        FieldValue = () => user.id,
                        LoadAction = (obj) => { (obj as FormCell.IView).Data = user.id.ToString(); },
                        ReadOnly = (s) => true,
                        SaveAction = (obj) => { },
                        View = new RenlaVio.v2.Views.FormField.TextField()
                    };
                }
                return _id;
            }
        }

        FormCell _username;
        public FormCell Username
        {
            get
            {
                if (_username == null || ForceReload)
                {
                    // Required but read-only: the login name is displayed and never saved back.
                    _username = new FormCell(controller)
                    {
                        Enabled = () => true,
                        Required = true,
                        Title = Language.Translate("username"),
                        FieldValue = () => user.user,
                        LoadAction = (obj) => { (obj as FormCell.IView).Data = user.user; },
                        ReadOnly = (s) => true,
                        SaveAction = (obj) => { },
                        View = new RenlaVio.v2.Views.FormField.TextField()
                    };
                }
                return _username;
            }
        }


        FormCell _shortName;
        public FormCell ShortName
        {
            get
            {
                if (_shortName == null || ForceReload)
                {
                    // Edits user.nick, shown under the short-name label.
                    _shortName = new FormCell(controller)
                    {
                        Enabled = () => true,
                        Required = true,
                        Title = Language.Translate("short_name"),
                        FieldValue = () => user.nick,
                        LoadAction = (obj) => { (obj as FormCell.IView).Data = user.nick; },
                        SaveAction = (obj) => { user.nick = (string)obj; },
                        View = new RenlaVio.v2.Views.FormField.TextField()
                    };
                }
                return _shortName;
            }
        }

        FormCell _email;
        public FormCell Email
        {
            get
            {
                if (_email == null || ForceReload)
                {
                    // Unlike the other text cells, SaveAction checks the type. It leaves
                    // user.email unchanged when the value is not a string, which includes null.
                    _email = new FormCell(controller)
                    {
                        Enabled = () => true,
                        Required = true,
                        Title = Language.Translate("contact_basic_email_lbl"),
                        FieldValue = () => user.email,
                        LoadAction = (obj) => { (obj as FormCell.IView).Data = user.email; },
                        SaveAction = (obj) => { if (obj is string) { user.email = obj as string; }; },
                        View = new RenlaVio.v2.Views.FormField.TextField()
                    };
                }
                return _email;
            }
        }

        FormCell _phone;
        public FormCell Phone
        {
            get
            {
                if (_phone == null || ForceReload)
                {
                    // Phone and Mobile differ only in which user field they bind, phone or mobil.
                    _phone = new FormCell(controller)
                    {
                        Enabled = () => true,
                        Required = false,
                        Title = Language.Translate("contact_basic_tel_lbl"),
                        FieldValue = () => user.phone,
                        LoadAction = (obj) => { (obj as FormCell.IView).Data = user.phone; },
                        SaveAction = (obj) => { user.phone = (string)obj; },
                        View = new RenlaVio.v2.Views.FormField.TextField()
                    };
                }
                return _phone;
            }
        }

        FormCell _mobile;
        public FormCell Mobile
        {
            get
            {
                if (_mobile == null || ForceReload)
                {
                    _mobile = new FormCell(controller)
                    {
                        Enabled = () => true,
                        Required = false,
                        Title = Language.Translate("contact_basic_mobile_lbl"),
                        FieldValue = () => user.mobil,
                        LoadAction = (obj) => { (obj as FormCell.IView).Data = user.mobil; },
                        SaveAction = (obj) => { user.mobil = (string)obj; },
                        View = new RenlaVio.v2.Views.FormField.TextField()
                    };
                }
                return _mobile;
            }
        }

        FormCell _position;
        public FormCell Position
        {
            get
            {
                if (_position == null || ForceReload)
                {
                    _position = new FormCell(controller)
                    {
                        Enabled = () => true,
                        Required = true,
                        Title = Language.Translate("contact_basic_position_lbl"),
                        FieldValue = () => user.job_title_id,
                        LoadAction = (obj) =>
                        {
                            // Each load calls the work-position endpoint and maps every
                            // JobPosition to an InovaObject, with lang_name as the shown value. A
                            // null response leaves the option list empty. The selected value is
                            // the numeric job_title_id, matching the option ids.
                            List<InovaObject> dataSourceR = new List<InovaObject>();
                            var workPositions = ApiPortal.GetList<JobPosition>("api/enum/workposition", "", "");
                            if (workPositions != null)
                            {
                                dataSourceR = workPositions.Select(arg => new InovaObject()
                                {
                                    id = arg.id,
                                    value = arg.lang_name
                                }).ToList();
                            }

                            (obj as FormCell.IView).DataSet = dataSourceR;
                            (obj as FormCell.IView).Data = user.job_title_id;
                        },
                        SaveAction = (obj) =>
                        {
                            // Unboxes the selection as int, so the view must hand back a boxed
                            // int. The user is written only when the id changes. Example: with
                            // job_title_id 3, selecting 3 writes nothing, while selecting 5 sets
                            // it to 5.
                            var value = (int)obj;

                            if (value != user.job_title_id)
                            {
                                user.job_title_id = (int)obj;
                            }
                        },
                        View = new RenlaVio.v2.Views.FormField.SelectField()
                    };
                }
                return _position;
            }
        }


        FormCell _changePass;
        public FormCell ChangePass
        {
            get
            {
                if (_changePass == null || ForceReload)
                {
                    // Enabled only while changePassword is false. The view receives an Action
                    // rather than a value. Invoking it sets changePassword and refreshes the
                    // panel, which disables this cell and enables Password1 and Password2, whose
                    // Enabled checks read the same flag.
                    _changePass = new FormCell(controller)
                    {
                        Enabled = () => !user.changePassword,
                        Required = false,
                        Title = Language.Translate("change_password"),
                        FieldValue = () => true,
                        LoadAction = (obj) =>
                        {
                            System.Action do_something = () =>
                            {
                                user.changePassword = true;
                                RefreshContent();
                            };

                            (obj as FormCell.IView).Data = do_something;
                        },
                        SaveAction = (obj) => { },
                        View = new RenlaVio.CompanyTags(controller, layout)
                    };
                }
                return _changePass;
            }
        }

        FormCell _password1;
        public FormCell Password1
        {
            get
            {
                if (_password1 == null || ForceReload)
                {
                    // Binds user.password; Password2 binds passwordConfirm the same way. This
                    // class does not compare the two.
                    _password1 = new FormCell(controller)
                    {
                        Enabled = () => user.changePassword,
                        Required = true,
                        Title = Language.Translate("login_password_lbl"),
                        FieldValue = () => true,
                        LoadAction = (obj) => { (obj as FormCell.IView).Data = user.password; },
                        SaveAction = (obj) => { user.password = (string)obj; },
                        View = new RenlaVio.CellText(controller, layout)
                    };
                }
                return _password1;
            }
        }

        FormCell _password2;
        public FormCell Password2
        {
            get
            {
                if (_password2 == null || ForceReload)
                {
                    _password2 = new FormCell(controller)
                    {
                        Enabled = () => user.changePassword,
                        Required = true,
                        Title = Language.Translate("confim"),
                        FieldValue = () => true,
                        LoadAction = (obj) => { (obj as FormCell.IView).Data = user.passwordConfirm; },
                        SaveAction = (obj) => { user.passwordConfirm = (string)obj; },
                        View = new RenlaVio.CellText(controller, layout)
                    };
                }
                return _password2;
            }
        }

        FormCell _signature;

        public FormCell Signature
        {
            get
            {
                if (_signature == null || ForceReload)
                {
                    _signature = new FormCell(controller)
                    {
                        Enabled = () => true,
                        Required = false,
                        Title = Language.Translate("signature"),
                        FieldValue = () => user.signatureBase64,
                        LoadAction = (obj) =>
                        {
                            // Only a non-empty signatureBase64 is decoded into a Bitmap, and
                            // FromBase64String throws FormatException on text that is not valid
                            // base64. The DataSet always gets an action that calls
                            // controller.ShowSignature, even when there is no image.
                            if (!string.IsNullOrEmpty(user.signatureBase64))
                            {
                                byte[] byteArray = System.Convert.FromBase64String(user.signatureBase64);
                                (obj as FormCell.IView).Data = new Eto.Drawing.Bitmap(byteArray);
                            }
                            System.Action action = () => { controller.ShowSignature(); };
                            (obj as FormCell.IView).DataSet = action;
                        },
                        SaveAction = (obj) => { },
                        View = new RenlaVio.CellImageView(controller, layout)
                    };
                }
                return _signature;
            }
        }

        FormCell _signFile;
        public FormCell SignFile
        {
            get
            {
                if (_signFile == null || ForceReload)
                {
                    // Enabled only when the ACL grants Edit on the print-report settings fields.
                    // The view gets an action that calls controller.AddFile only after
                    // CheckNetwork passes.
                    _signFile = new FormCell(controller)
                    {
                        Enabled = () => Acl.Access(Acl.Modules.acl_user_fields_printReportSettings, Acl.Action.Edit, false),
                        Required = false,
                        DoNotFormatTitlle = true,
                        Title = Language.Translate("prilatix_media_add"),
                        FieldValue = () => true,
                        CheckRequiredField = () => true,
                        LoadAction = (obj) =>
                        {
                            System.Action action = () => {
                                if (CheckNetwork())
                                {
                                    controller.AddFile();
                                }
                            };
                            (obj as FormCell.IView).Data = action;
                        },
                        SaveAction = (obj) => { },
                        View = new RenlaVio.CompanyTags(controller, layout)
                    };
                }
                return _signFile;
            }
        }

        FormCell _signPhoto;
        public FormCell SignPhoto
        {
            get
            {
                if (_signPhoto == null || ForceReload)
                {
                    // Always disabled; its action would call controller.AddPhoto after the network
                    // check.
                    _signPhoto = new FormCell(controller)
                    {
                        Enabled = () => false,
                        Required = false,
                        DoNotFormatTitlle = true,
                        Title = Language.Translate("prilatix_camera"),
                        FieldValue = () => true,
                        CheckRequiredField = () => true,
                        LoadAction = (obj) =>
                        {
                            System.Action action = () =>
                            {
                                if (CheckNetwork())
                                {
                                    controller.AddPhoto();
                                }
                            };
                            (obj as FormCell.IView).Data = action;
                        },
                        SaveAction = (obj) => { },
                        View = new RenlaVio.CompanyTags(controller, layout)
                    };
                }
                return _signPhoto;
            }
        }

        FormCell _signDialog;
        public FormCell SignDialog
        {
            get
            {
                if (_signDialog == null || ForceReload)
                {
                    // Always disabled; its action only runs the network check, which shows the
                    // offline alert when there is no access.
                    _signDialog = new FormCell(controller)
                    {
                        Enabled = () => false,
                        Required = false,
                        DoNotFormatTitlle = true,
                        Title = Language.Translate("sign"),
                        FieldValue = () => true,
                        CheckRequiredField = () => true,
                        LoadAction = (obj) =>
                        {
                            System.Action action = () =>
                            {
                                CheckNetwork();
                            };
                            (obj as FormCell.IView).Data = action;
                        },
                        SaveAction = (obj) => { },
                        View = new RenlaVio.CompanyTags(controller, layout)
                    };
                }
                return _signDialog;
            }
        }

        /// <summary>
        /// Returns true when InternetAccess reports access. Otherwise it shows the translated
        /// no-connection alert through UIThread and returns false.
        /// </summary>
        private bool CheckNetwork()
        {
            if (InternetAccess.HasInternetAccess)
                return true;


            UIThread(() =>
            {
                ShowAlertMsg(Language.Translate("prilatix_no_network_connection_lbl"), "");
            });
            return false;
        }

        /// <summary>
        /// Static and independent of any manager instance: it always uses the logged-in user from
        /// PrilatixApp.Config, not the user bound to this form. The payload nests id and login
        /// under userItem, next to the base64 image.
        /// </summary>
        public static bool UploadSignature(string base64)
        {
            Dictionary<string, object> dicData = new Dictionary<string, object>()
            {
                {
                    "userItem", new Dictionary<string, object>()
                    {
                        {"id", PrilatixApp.Config.User.id },
                        {"login", PrilatixApp.Config.User.user }
                    }
                },
                {
                    "base64String", base64
                },
            };

            ApiPortal.ApiResponse<byte[]> res = Prilatix.ApiPortal.PostObject<byte[]>("api/user/printreportsignature", dicData);
            // Success means a message object exists and carries no error text. A null Msg counts
            // as failure and returns false without touching the settings.
            if (res.Msg != null && string.IsNullOrEmpty(res.Msg.GetErr()))
            {

                // The bytes returned by the server, not the uploaded string, become the stored
                // signature. The whole config user is then serialized to JSON and saved as the
                // setting with id 2, so that stored record carries the new signature.
                PrilatixApp.Config.User.signatureBase64 = System.Convert.ToBase64String(res.Data);
                var serialized = Newtonsoft.Json.JsonConvert.SerializeObject(PrilatixApp.Config.User);
                PrilatixRepository.SaveItem<DbSetting>(new DbSetting()
                {
                    id = 2,
                    value = serialized
                });
                return true;
            }
            return false;
        }

        /// <summary>
        /// Calls controller.ShowAvatars only when online; unlike CheckNetwork it shows no alert
        /// when offline.
        /// </summary>
        void dog()
        {
            if (InternetAccess.HasInternetAccess)
            {
                controller.ShowAvatars();
            }
        }

        /// <summary>
        /// Shape of each item from the work-position endpoint: id becomes the option id and
        /// lang_name its text.
        /// </summary>
        public class JobPosition
        {
            public int id { get; set; }
            public string lang_name { get; set; }
        }
    }
}
