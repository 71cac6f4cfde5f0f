/*
 * Builds and caches the form cells of a settings screen. Each cell wraps one setting with a
 * LoadAction that fills its view, a SaveAction that stores a changed value, and an Enabled test.
 * InitDataSets must fill the option lists before any select cell loads. InitViews then reads every
 * cell property into a single section, and each getter builds its cell on first access and keeps
 * it in a private field. Values live in Preferences strings under the "prilatix" group, in
 * DbSetting rows with fixed numeric ids through PrilatixRepository, and in application objects
 * such as Autostartup or the server-side sync offset. Setting ForceReload makes most getters
 * rebuild their cells on next access, and several changes end in a prompt that recreates the tray
 * or reopens it and kills the current process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using RenlaVio;
using RenlaVio.v2.Views;
using Eto.Drawing;
using Eto.Forms;
using ValroRo;
using Plugin.Settings;
using RestSharp;

namespace Prilatix
{
    /// <summary>
    /// Derives from ObjectBaseManager and uses its Cells map, ForceReload flag, UIThread helper,
    /// TitleHeader section and ShowAlertMsg, adding the settings cells on top.
    /// </summary>
    public class SettingsManager : ObjectBaseManager
    {
        /// <summary>
        /// Panel handed to every FormCell and asked to redraw in RefreshContent; it stays null when
        /// the parameterless constructor is used.
        /// </summary>
        private SettingsPanel controller;

        /// <summary>
        /// Layout passed on to the theme cell's spinner view together with the panel.
        /// </summary>
        private StackLayout layout;
        private List<InovaObject> sounds;
        /// <summary>
        /// Font size options; their integer ids are the values parsed from and compared with the
        /// "fontSize" preference.
        /// </summary>
        private List<InovaObject> fonts;
        /// <summary>
        /// Font family options keyed by string ids, since the FontFamily select is told to use
        /// string keys.
        /// </summary>
        private List<InovaObject> fontFamiliess;
        /// <summary>
        /// Theme options with string ids that are compared with the "apptheme" preference.
        /// </summary>
        private List<InovaObject> themes;
        private List<InovaObject> datePickerStyles;
        /// <summary>
        /// Sync offset options whose integer ids are the month counts sent to the server and saved
        /// locally.
        /// </summary>
        private List<InovaObject> syncOffsets;

        /// <summary>
        /// No reference list item applies to this screen, so the getter yields null and the
        /// protected setter discards any value given to it.
        /// </summary>
        public override IListItem RefItem
        {
            get { return null; }

            protected set { }
        }

        /// <summary>
        /// Keeps its own copies of the panel and layout so the cell builders and RefreshContent can
        /// reach them after the base constructor runs.
        /// </summary>
        public SettingsManager(SettingsPanel controller, StackLayout layout) : base(controller, layout)
        {
            this.controller = controller;
            this.layout = layout;
        }


        /// <summary>
        /// Leaves controller and layout null, so RefreshContent falls back to the base refresh and
        /// every cell is built with a null panel.
        /// </summary>
        public SettingsManager() : base()
        {
        }

        /// <summary>
        /// Fills the option lists that the select cells' LoadActions assign to DataSet. This must
        /// run before those cells load, or they receive a null list.
        /// </summary>
        protected override void InitDataSets()
        {
            // The ids are the stored sizes: -2 for the smallest, 0 as the default that Font falls
            // back to when parsing fails, and 2 for the largest.
            fonts = new List<InovaObject>()
            {
                new InovaObject() {id = -2, value = "Small"},
                new InovaObject() {id = 0, value = "Normal"},
                new InovaObject() {id = 2, value = "Large"},
            };
            // The first entry has an empty id, unlike the others, whose ids are names without
            // spaces next to their display labels.
            fontFamiliess = new List<InovaObject>()
            {
                new InovaObject()
                {
                    id = "", value = "Poppins"
                },
                new InovaObject()
                {
                    id = "SansPro", value = "Sans Pro"
                },
                new InovaObject()
                {
                    id = "Oxygen", value = "Oxygen"
                },
                new InovaObject()
                {
                    id = "RobotoMono", value = "Roboto Mono"
                },
                new InovaObject()
                {
                    id = "CourierPrime", value = "Courier Prime Mono"
                },
                new InovaObject()
                {
                    id = "NotoSans", value = "Noto Sans Mono"
                }
            };
            // Only two themes are offered here, and their lowercase ids are what Theme saves under
            // "apptheme".
            themes = new List<InovaObject>()
            {
                new InovaObject
                {
                    id = "light", value ="Light"
                },
                new InovaObject()
                {
                    id = "dark", value = "Dark"
                }
            };

            // Ids run 1, 2, 3, 6, 9 and 12, and each label is the number followed by a translated
            // unit word.
            syncOffsets = new List<InovaObject>()
            {
                new InovaObject
                {
                    // Three translation keys are used for the unit: one for 1, another for 2 and
                    // 3, and a third for 6 to 12. For example, id 6 shows "6 " followed by the
                    // "months2" translation.
                    id = 1, value ="1 "+Language.Translate("month")
                },
                new InovaObject
                {
                    id = 2, value ="2 "+Language.Translate("months")
                },
                new InovaObject
                {
                    id = 3, value ="3 "+Language.Translate("months")
                },
                new InovaObject
                {
                    id = 6, value ="6 "+Language.Translate("months2")
                },
                new InovaObject()
                {
                    id = 9, value = "9 "+Language.Translate("months2")
                },
                new InovaObject
                {
                    id = 12, value ="12"+Language.Translate("months2")
                }
            };
        }

        /// <summary>
        /// Each backing field caches one lazily built cell. Its getter creates the cell when the
        /// field is null and, for most cells, again whenever ForceReload is set.
        /// </summary>
        private FormCell _lang;
        private FormCell _defaultSection;
        private FormCell _syncOffset;
        private FormCell _version;
        private FormCell _startup;
        private FormCell _logHistory;
        private FormCell _updates;
        private FormCell _sync;
        private FormCell _hotkeys;
        private FormCell _isolatedStorage;
        private FormCell _dbPath;
        /// <summary>
        /// The one log browser window this manager has open; it stays set while the window is open
        /// so repeated clicks show the same window.
        /// </summary>
        private LogBrowserForm logForm;
        private FormCell _logs;
        private FormCell _sendSettings;
        private FormCell _about;
        private FormCell _statusBar;
        private FormCell _expandDesc;
        private FormCell _requestListTooltip;
        private FormCell _sound;
        private FormCell _datePickerStyle;
        private FormCell _font;
        private FormCell _fontFamily;
        private FormCell _scanner;
        private FormCell _theme;


        public override void InitViews()
        {
            // Replaces any earlier map, so calling this again drops the previous grouping of
            // cells.
            Cells = new Dictionary<FormCell.Section, List<FormCell>>();
            // All cells go into one section under TitleHeader, in this order. Reading each
            // property here builds the cell if it is not cached yet, so this call also constructs
            // every cell.
            Cells.Add(TitleHeader, new List<FormCell>()
            {
                Lang, DefaultSection, FontFamily, Font, Theme,
                SyncOffset,
                Version, Startup, LogHistory,Updates, Sync, Hotkeys,
                Scanner, About, RequestListTooltip,StatusBar,
                ExpandDesc, Sound, DatePickerStyle,
                SendSettings,DbPath,IsolatedStorage,Logs
            });
        }

        /// <summary>
        /// With a panel, the panel redraws itself; without one, because the parameterless
        /// constructor was used, the base class refresh runs instead.
        /// </summary>
        public override void RefreshContent()
        {
            if (controller != null)
            {
                controller.RefreshContent();
            }
            else
            {
                base.RefreshContent();
            }
        }

        /// <summary>
        /// Language selector that lists five language codes and, on change, switches the language,
        /// renews the access token, redraws and offers a restart.
        /// </summary>
        public FormCell Lang
        {
            get
            {
                // Rebuilt when ForceReload is set, so the title is translated again after a
                // language change.
                if (_lang == null || ForceReload)
                {
                    _lang = new FormCell(controller)
                    {
                        Title = Language.Translate("setting_lang_lbl"),
                        LoadAction = (obj) =>
                        {
                            // The codes are string keys, matching UseStringKey on the select
                            // field, and Data is set to the current code so the matching entry is
                            // selected.
                            var dataSet = new List<InovaObject>()
                            {
                                new InovaObject(){ id = "sk", value = "Slovenčina"},
                                new InovaObject(){ id = "en", value = "English"},
                                new InovaObject(){ id = "cz", value = "Čestina"},
                                new InovaObject(){ id = "pl", value = "Polskie"},
                                new InovaObject(){ id = "de", value = "Deutsch"},
                            };
                            (obj as FormCell.IView).DataSet = dataSet;
                            (obj as FormCell.IView).Data = Language.Get();
                        },
                        SaveAction = (obj) =>
                        {
                            // Picking the language already in use does nothing; only a different
                            // code triggers the switch, the token renewal and the restart prompt.
                            if ((obj as string) != Language.Get())
                            {
                                Language.Set(obj as string);

                                // After Language.Set, a fresh token is requested with the stored
                                // refresh token, and the third item of the returned tuple replaces
                                // the client's access token.
                                IAuthenticationService auth = new AuthenticationService();
                                Connection.Client.AccessToken = auth.RenewTokenAsync(PrilatixApp.Config.RefreshToken).Item3;

                                // The UI work runs on the UI thread. ForceReload is set before
                                // RefreshContent so that every reloadable getter builds a new cell
                                // with titles in the new language.
                                UIThread(() =>
                                {
                                    //Reinit refreshing these cells
                                    ForceReload = true;
                                    RefreshContent();
                                    controller?.InitTitle();
                                    new DialogOkCancel("Restart?",
                                        Language.Translate("prilatix_restart_required"),
                                        "OK",
                                        "cancel")
                                    {
                                        // If a tray object exists in this process it is recreated
                                        // in place; otherwise the tray client is asked to reopen
                                        // and this process then kills itself.
                                        PositiveAction = async () =>
                                        {
                                            if (PrilatixTray.Static != null) { PrilatixTray.Static.Recreate(); }
                                            else
                                            {
                                                await PrilatixApplication.PrilatixInstance?.TrayClient?.Reopen();
                                                Process.GetCurrentProcess().Kill();
                                            }

                                        }
                                    }.ShowModal();
                                });


                            }
                        },
                        View = new RenlaVio.v2.Views.FormField.SelectField() { UseStringKey = true, Clearable = false},
                        FieldValue = () => { return 1; },
                        Required = false,
                        Enabled = () => { return true; }
                    };
                }
                return _lang;
            }
        }

        /// <summary>
        /// Select of menu sections that shows MenuManager.DefaultSection as an int and stores the
        /// choice as a preference string.
        /// </summary>
        public FormCell DefaultSection
        {
            get
            {
                if (_defaultSection == null || ForceReload)
                {
                    _defaultSection = new FormCell(controller)
                    {
                        Title = Language.Translate("prilatix_default_section"),
                        LoadAction = (obj) =>
                        {
                            (obj as FormCell.IView).DataSet = EnumManager.Sections;
                            (obj as FormCell.IView).Data = (int)MenuManager.DefaultSection;
                        },
                        SaveAction = (obj) =>
                        {
                            // Stores the text form of the selected value and skips the write when
                            // the stored text already matches. For example, choosing 3 while "3"
                            // is stored writes nothing; with no stored value it always writes.
                            var valOld = Preferences.GetString("prilatix", "default_section");
                            if (valOld == null || obj.ToString() != valOld)
                            {
                                Preferences.SetString("prilatix", "default_section", obj.ToString());
                            }
                        },
                        View = new RenlaVio.v2.Views.FormField.SelectField() {  Clearable = false},
                        FieldValue = () => { return 1; },
                        Required = false,
                        Enabled = () => { return true; }
                    };
                }
                return _defaultSection;
            }
        }

        /// <summary>
        /// Select of the sync period in months, which is changed on the server first and only then
        /// saved locally and followed by a full sync.
        /// </summary>
        public FormCell SyncOffset
        {
            get
            {
                if (_syncOffset == null || ForceReload)
                {
                    // Load shows the configured offset, or 2 when none is set. Enabled keeps the
                    // cell inactive in that case, matching SaveAction, which also requires a
                    // configured offset.
                    _syncOffset = new FormCell(controller)
                    {
                        Title = Language.Translate("sync_offset_lbl"),
                        LoadAction = (obj) =>
                        {
                            (obj as FormCell.IView).DataSet = syncOffsets;
                            (obj as FormCell.IView).Data = PrilatixApp.Config.SyncOffset.HasValue ? PrilatixApp.Config.SyncOffset.Value : 2; 
                        },
                        SaveAction = (obj) =>
                        {
                            // Acts only when an offset is configured and the chosen value is an
                            // int; any other value is ignored.
                            if (PrilatixApp.Config.SyncOffset.HasValue && obj is int val)
                            {
                                if (PrilatixApp.Config.SyncOffset.Value != val)
                                {
                                    // For example, with 2 configured and 6 chosen, the post goes
                                    // to the path ending in /syncoffset/6 with an empty dictionary
                                    // as its body.
                                    var request = ApiPortal.Post<bool>($"api/user/mdevice/syncoffset/{val}", new Dictionary<string, object>());
                                    // Only a reply whose Data is true saves the offset as
                                    // DbSetting 30 and starts a full sync; a missing or false
                                    // reply puts the select back to the configured value.
                                    if (request?.Data != null && request.Data.Data == true)
                                    {
                                        PrilatixRepository.SaveItem(new DbSetting() { id = 30, value = val.ToString() });
                                        fullSync();
                                    }
                                    else if (_syncOffset?.View != null)
                                    {
                                        _syncOffset.View.Data = PrilatixApp.Config.SyncOffset.Value;
                                    }
                                }
                            }
                        },
                        View = new RenlaVio.v2.Views.FormField.SelectField() { Clearable = false },
                        FieldValue = () => { return 1; },
                        Required = false,
                        Enabled = () => { return PrilatixApp.Config.SyncOffset.HasValue; }
                    };
                }
                return _syncOffset;
            }
        }

        /// <summary>
        /// Read-only row showing the local version in a version/channel field.
        /// </summary>
        public FormCell Version
        {
            get
            {
                // Ignores ForceReload, so this cell is kept as is across a refresh.
                if (_version == null)
                {
                    _version = new FormCell(controller)
                    {
                        Title = Language.Translate("version"),
                        Required = false,
                        Enabled = () => { return true; },
                        ReadOnly = (a) =>
                        {
                            // Reports read-only whatever argument it is given.
                            return true;
                        },
                        LoadAction = (obj) =>
                        {
                            // The view is disabled on the UI thread while Data is set directly to
                            // the local version; SaveAction discards any value.
                            UIThread(() => { _version.ViewEnabled = false; });
                            (obj as FormCell.IView).Data = Prilatix.Version.LocalVer;
                        }
                        ,
                        SaveAction = (obj) =>
                        {
                            return;
                        },
                        View = new RenlaVio.v2.Views.FormField.VersionChannelField(),
                        FieldValue = () => { return 1; }
                    };
                }
                return _version;
            }
        }

        /// <summary>
        /// Checkbox that mirrors and sets the application's Autostartup flag.
        /// </summary>
        public FormCell Startup
        {
            get
            {
                // Like Version, it ignores ForceReload and keeps the first cell built.
                if (_startup == null)
                {
                    _startup = new FormCell(controller)
                    {
                        Title = Language.Translate("prilatix_auto_startup"),
                        Required = false,
                        Enabled = () => { return true; },
                        LoadAction = (obj) =>
                        {
                            (obj as FormCell.IView).Data = PrilatixApplication.PrilatixInstance.Autostartup;
                        }
                        ,
                        SaveAction = (obj) =>
                        {
                            try
                            {

                                // Compares the view's current value with the new one. Both casts
                                // throw for null or non-bool values, and the empty catch swallows
                                // that, leaving the setting unchanged.
                                if ((bool)Startup.View.Data != (bool)obj)
                                {
                                    Startup.View.Data = (bool)obj;
                                    // The application object is written after the view is updated,
                                    // and only when the value actually changed.
                                    PrilatixApplication.PrilatixInstance.Autostartup = (bool)obj;
                                }
                            }
                            catch
                            {
                            }
                        },
                        View = new RenlaVio.v2.Views.FormField.CheckField(),
                        FieldValue = () => { return PrilatixApplication.PrilatixInstance.Autostartup; }
                    };
                }
                return _startup;
            }
        }

        /// <summary>
        /// Checkbox backed by DbSetting 23003, built once and shown inactive because Enabled
        /// returns false.
        /// </summary>
        public FormCell LogHistory
        {
            get
            {
                if (_logHistory == null)
                {
                    _logHistory = new FormCell(controller)
                    {
                        Title = Language.Translate("prilatix_auto_startup"),
                        Required = false,
                        Enabled = () => { return false; },
                        LoadAction = (obj) =>
                        {
                            // Only the exact text "true" checks the box; a missing row or any
                            // other text leaves it unchecked.
                            var dbSetting = PrilatixRepository.GetItem<DbSetting>(23003);
                            var value = false;
                            if (dbSetting != null && dbSetting.value =="true")
                            {
                                value = true;
                            }
                            (obj as FormCell.IView).Data = value;
                        }
                        ,
                        SaveAction = (obj) =>
                        {
                            try
                            {
                                if ((bool)LogHistory.View.Data != (bool)obj)
                                {
                                    // Writes "true" or "false" as DbSetting 23003 only when the
                                    // value changed, passing two extra flags to SaveItem; cast
                                    // failures fall into the empty catch.
                                    PrilatixRepository.SaveItem(new DbSetting() { id = 23003, value = ((bool)obj? "true":"false") }, false, true);
                                }
                            }
                            catch
                            {
                            }
                        },
                        View = new RenlaVio.v2.Views.FormField.CheckField(),
                        FieldValue = () => { return PrilatixApplication.PrilatixInstance.Autostartup; }
                    };
                }
                return _logHistory;
            }
        }


        public FormCell Updates
        {
            get
            {
                if (_updates == null || ForceReload)
                {
                    _updates = new FormCell(controller)
                    {
                        Title = Language.Translate("main_settings_update_lbl"),
                        LoadAction = (obj) =>
                        {
                            Action openAppDataFolder = () =>
                            {

                            };
                            (obj as FormCell.IView).Data = openAppDataFolder;
                        },
                        SaveAction = (obj) =>
                        {
                            return;
                        },
                        View = new RenlaVio.v2.Views.FormField.ButtonField()
                        {
                            UsePixelLayout = false
                        },
                        FieldValue = () => { return 1; },
                        Required = false,
                        Enabled = () => { return false; }
                    };
                }
                return _updates;
            }
        }
        /// <summary>
        /// Starts a full sync from this screen. If a tray runs in this process, the user is first
        /// logged out through FormClient and the choice dialog appears only if that succeeds.
        /// Otherwise the tray client runs the sync and this process kills itself once it reports
        /// success.
        /// </summary>
        async void fullSync()
        {
            if (PrilatixApplication.PrilatixInstance.Tray != null)
            {
                if (await PrilatixApplication.PrilatixInstance.Tray.FormClient.Logout())
                {
                    new DialogOkCancel(Language.Translate("prilatix_setting_full_sync_lbl"),
                        Language.Translate("prilatix_sync_delete_user_data"),
                        Language.Translate("yes"),
                        Language.Translate("no"))
                    {
                        // The prompt asks whether to delete user data: Yes syncs and deletes it,
                        // No syncs and keeps it.
                        PositiveAction = () =>
                        {
                            fullSync(true);
                        },
                        NegativeAction = () =>
                        {
                            fullSync(false);
                        },
                        ShowNeutralButton = true
                    }.ShowModal();
                }
            }
            else if (await PrilatixApplication.PrilatixInstance.TrayClient.FullSync())
            {
                // The process ends only after FullSync reports true; a false result leaves it
                // running.
                Process.GetCurrentProcess().Kill();
            }
        }

        /// <summary>
        /// Button whose click handler starts the parameterless full sync.
        /// </summary>
        public FormCell Sync
        {
            get
            {
                if (_sync == null || ForceReload)
                {
                    _sync = new FormCell(controller)
                    {
                        Title = Language.Translate("prilatix_setting_full_sync_lbl"),
                        LoadAction = (obj) =>
                        {
                            // The button's Data is its click handler, which calls fullSync(); what
                            // happens then depends on whether a tray runs in this process.
                            Action action = () =>
                            {
                                fullSync();
                            };
                            (obj as FormCell.IView).Data = action;
                        },
                        SaveAction = (obj) =>
                        {

                        },
                        View = new RenlaVio.v2.Views.FormField.ButtonField()
                        {
                            UsePixelLayout = false
                        },
                        FieldValue = () => { return 1; },
                        Required = false,
                        Enabled = () => { return true; }
                    };
                }
                return _sync;
            }
        }

        /// <summary>
        /// Runs the daemon full sync with the flag choosing whether user settings are deleted. Only
        /// after that completes does it reset the tray menu and close the settings, messages and
        /// log windows, marshalled to the UI thread through Application.Instance.Invoke.
        /// </summary>
        async void fullSync(bool delUserSettings)
        {
            await PrilatixApplication.PrilatixInstance?.Tray?.DaemonClient.FullSync(delUserSettings);
                Application.Instance.Invoke(() =>
                {
                    // Each call is null-conditional on Tray and on the window, so windows that are
                    // not open are skipped.
                    PrilatixApplication.PrilatixInstance.Tray?.SetMenu(false);
                    PrilatixApplication.PrilatixInstance.Tray?.Settings?.Close();
                    PrilatixApplication.PrilatixInstance.Tray?.MessagesBrowser?.Close();
                    PrilatixApplication.PrilatixInstance.Tray?.LogBrowser?.Close();
                });
        }

        /// <summary>
        /// Button that opens the hotkeys dialog.
        /// </summary>
        public FormCell Hotkeys
        {
            get
            {
                if (_hotkeys == null || ForceReload)
                {
                    _hotkeys = new FormCell(controller)
                    {
                        Title = Language.Translate("settings_hotkeys"),
                        LoadAction = (obj) =>
                        {
                            // Each click creates and shows a new DialogHotkeys on the UI thread,
                            // so repeated clicks open separate windows.
                            Action showhotkeys = () =>
                            {
                                UIThread(() =>
                                {
                                    var form = new DialogHotkeys();
                                    form.Show();
                                });
                            };
                            (obj as FormCell.IView).Data = showhotkeys;
                        },
                        SaveAction = (obj) =>
                        {
                            return;
                        },
                        View = new RenlaVio.v2.Views.FormField.ButtonField()
                        {
                            UsePixelLayout = false
                        },
                        FieldValue = () => { return 1; },
                        Required = false,
                        Enabled = () => { return true; }
                    };
                }
                return _hotkeys;
            }
        }        

        /// <summary>
        /// Button that clears stored settings and logs the user out, by a different path depending
        /// on whether a tray runs in this process.
        /// </summary>
        public FormCell IsolatedStorage
        {
            get
            {
                if (_isolatedStorage == null || ForceReload)
                {
                    _isolatedStorage = new FormCell(controller)
                    {
                        Title = Language.Translate("prilatix_delete_credentials"),
                        LoadAction = (obj) =>
                        {
                            Action action = () =>
                            {
                                // With an in-process tray, settings are cleared only after
                                // FormClient.Logout succeeds, and then LogOff runs. Without one,
                                // settings are cleared first, the tray client logs out, and the
                                // application quits after that logout completes.
                                UIThread(async()=>
                                {
                                    if (PrilatixApplication.PrilatixInstance.Tray != null)
                                    {
                                        if (await PrilatixApplication.PrilatixInstance.Tray.FormClient.Logout())

                                        {
                                            CrossSettings.Current.Clear();
                                            PrilatixApplication.PrilatixInstance.Tray.LogOff.Execute();
                                        }
                                    }
                                    else
                                    {
                                        CrossSettings.Current.Clear();
                                        await PrilatixApplication.PrilatixInstance.TrayClient.Logout();
                                        Application.Instance.Quit();
                                    }                                    
                                    
                                    
                                });
                            };
                            (obj as FormCell.IView).Data = action;
                        },
                        SaveAction = (obj) =>
                        {
                            return;
                        },
                        View = new RenlaVio.v2.Views.FormField.ButtonField()
                        {
                            UsePixelLayout = false
                        },
                        FieldValue = () => { return 1; },
                        Required = false,
                        Enabled = () => { return true; }
                    };
                }
                return _isolatedStorage;
            }
        }

        /// <summary>
        /// Button that asks the application to open the database location.
        /// </summary>
        public FormCell DbPath
        {
            get
            {
                if (_dbPath == null || ForceReload)
                {
                    _dbPath = new FormCell(controller)
                    {
                        Title = Language.Translate("prilatix_show_db_path"),
                        LoadAction = (obj) =>
                        {
                            Action action = () =>
                            {
                                UIThread(() =>
                                {
                                    // Runs on the UI thread each time the button is clicked.
                                    PrilatixApplication.PrilatixInstance.OpenDatabasePath();
                                });
                            };
                            (obj as FormCell.IView).Data = action;
                        },
                        SaveAction = (obj) =>
                        {
                            return;
                        },
                        View = new RenlaVio.v2.Views.FormField.ButtonField()
                        {
                            UsePixelLayout = false
                        },
                        FieldValue = () => { return 1; },
                        Required = false,
                        Enabled = () => { return true; }
                    };
                }
                return _dbPath;
            }
        }

        /// <summary>
        /// Unhooks itself and clears logForm, so the next Logs click builds a fresh window instead
        /// of reusing a closed one.
        /// </summary>
        private void LogForm_Closed(object sender, System.EventArgs e)
        {
            logForm.Closed -= LogForm_Closed;
            logForm = null;
        }

        /// <summary>
        /// Button that opens the log browser, reusing the window while it stays open.
        /// </summary>
        public FormCell Logs
        {
            get
            {
                if (_logs == null || ForceReload)
                {
                    _logs = new FormCell(controller)
                    {
                        Title = Language.Translate("prilatix_log_browser"),
                        LoadAction = (obj) =>
                        {
                            Action action = () =>
                            {
                                UIThread(() =>
                                {
                                    // A new browser is created and hooked to LogForm_Closed only
                                    // when none is open; otherwise the existing one is shown
                                    // again.
                                    if (logForm == null)
                                    {
                                        logForm = new LogBrowserForm();
                                        logForm.Closed += LogForm_Closed;
                                    }
                                    logForm.Show();
                                });
                            };
                            (obj as FormCell.IView).Data = action;
                        },
                        SaveAction = (obj) =>
                        {
                            return;
                        },
                        View = new RenlaVio.v2.Views.FormField.ButtonField()
                        {
                            UsePixelLayout = false
                        },
                        FieldValue = () => { return 1; },
                        Required = false,
                        Enabled = () => { return true; }
                    };
                }
                return _logs;
            }
        }

        /// <summary>
        /// Button that opens the dialog for sending these settings to another account.
        /// </summary>
        public FormCell SendSettings
        {
            get
            {
                if (_sendSettings == null || ForceReload)
                {
                    // The title is picked by language code rather than translated: "en" gets the
                    // English text and every other code gets the other fixed text.
                    _sendSettings = new FormCell(controller)
                    {
                        Title = Language.Get() == "en" ? "Send my settings to others" : "Nastavenia poslať inému kontu",
                        LoadAction = (obj) =>
                        {
                            Action action = () =>
                            {
                                UIThread(() =>
                                {
                                    // The dialog is positioned relative to this cell's button; if
                                    // the view is not a ButtonField, nothing opens.
                                    if (SendSettings.View is RenlaVio.v2.Views.FormField.ButtonField btn)
                                    {
                                        new RenlaVio.v2.Dialogs.SendSettingsDialog().ShowRelativeTo(btn.Button);
                                    }
                                });
                            };
                            (obj as FormCell.IView).Data = action;
                        },
                        SaveAction = (obj) =>
                        {
                            return;
                        },
                        View = new RenlaVio.v2.Views.FormField.ButtonField()
                        {
                            UsePixelLayout = false
                        },
                        FieldValue = () => { return 1; },
                        Required = false,
                        Enabled = () => { return true; }
                    };
                }
                return _sendSettings;
            }
        }



        /// <summary>
        /// Maps the current language code to a support page address. "sk" and "cz" each have their
        /// own, and "en" or any other code falls to the default.
        /// </summary>
        private string getWebUrl()
        {
            switch (Language.Get())
            {
                case "sk":
                    return "http://support-sk.example/modules-manuals/mobile-application";

                case "cz":
                    return "http://support-cz.example/modules-manuals/mobile-application";

                case "en":
                default:
                    return "http://support-eu.example/modules-manuals/mobile-application";
            }
        }

        public FormCell About
        {
            get
            {
                if (_about == null || ForceReload)
                {
                    _about = new FormCell(controller)
                    {
                        Title = Language.Translate("main_settings_about_lbl"),
                        LoadAction = (obj) =>
                        {
                            Action openWeb = () =>
                            {
                            };
                            (obj as FormCell.IView).Data = openWeb;
                        },
                        SaveAction = (obj) =>
                        {
                            return;
                        },
                        View = new RenlaVio.v2.Views.FormField.ButtonField()
                        {
                            UsePixelLayout = false
                        },
                        FieldValue = () => { return 1; },
                        Required = false,
                        Enabled = () => { return false; }
                    };
                }
                return _about;
            }
        }

        public FormCell StatusBar
        {
            get
            {
                if (_statusBar == null || ForceReload)
                {
                    // Load shows a missing or empty stored value as checked and any other stored
                    // text as unchecked. The cell has no View assigned here and is inactive.
                    _statusBar = new FormCell(controller)
                    {
                        Title = Language.Translate("main_settings_request_icon_lbl"),

                        LoadAction = (obj) =>
                        {
                            (obj as FormCell.IView).Data = String.IsNullOrEmpty(Preferences.GetString("prilatix","status_bar_icon")) ? true: false;
                        },
                        SaveAction = (obj) =>
                        {
                            // A checked box writes empty text and an unchecked box writes "false",
                            // which LoadAction reads back as checked and unchecked respectively.
                            Preferences.SetString("prilatix", "status_bar_icon", ((bool)obj)?"":"false");
                            UIThread(() =>
                            {
                                
                            });
                        },
                        FieldValue = () => { return 1; },
                        Required = false,
                        Enabled = () => { return false; }
                    };
                }
                return _statusBar;
            }
        }

        /// <summary>
        /// Checkbox backed by DbSetting 24, shown inactive because Enabled returns false.
        /// </summary>
        public FormCell ExpandDesc
        {
            get
            {
                if (_expandDesc == null || ForceReload)
                {
                    _expandDesc = new FormCell(controller)
                    {
                        Title = Language.Translate("main_settings_expand_desc_lbl"),
                        LoadAction = (obj) =>
                        {
                            // The first load creates row 24 with "false" if it is absent, so the
                            // row exists afterwards; only "true" checks the box.
                            var dbsetting = PrilatixRepository.GetItem<DbSetting>(24);
                            if (dbsetting == null)
                            {
                                dbsetting = new DbSetting() { id = 24, value = "false" };
                                PrilatixRepository.SaveItem(dbsetting);
                            }
                            (obj as FormCell.IView).Data = dbsetting.value == "true" ? true : false;
                        },
                        SaveAction = (obj) =>
                        {
                            // Saved on every call, even when the value did not change.
                            PrilatixRepository.SaveItem(new DbSetting() { id = 24, value = ((bool)obj)?"true":"false" });
                        },
                        FieldValue = () => { return 1; },
                        Required = false,
                        Enabled = () => { return false; }
                    };
                }
                return _expandDesc;
            }
        }

        /// <summary>
        /// Checkbox whose value is stored directly as a boolean preference.
        /// </summary>
        public FormCell RequestListTooltip
        {
            get
            {
                if (_requestListTooltip == null || ForceReload)
                {
                    _requestListTooltip = new FormCell(controller)
                    {
                        Title = Language.Translate("prilatix_req_list_tooltip"),
                        LoadAction = (obj) =>
                        {
                            (obj as FormCell.IView).Data = Preferences.GetBoolean("prilatix", "main_list_request_tooltip_disabled");
                        },
                        SaveAction = (obj) =>
                        {
                            // The checkbox value is written as is under this key, without
                            // comparing it with the old one.
                            Preferences.SetBoolean("prilatix", "main_list_request_tooltip_disabled", (bool)obj);
                        },
                        FieldValue = () => { return 1; },
                        Required = false,
                        Enabled = () => { return false; }
                    };
                }
                return _requestListTooltip;
            }
        }

        /// <summary>
        /// Select whose choice is kept as a preference string; its LoadAction fills nothing and the
        /// cell is inactive.
        /// </summary>
        public FormCell Sound
        {
            get
            {
                if (_sound == null || ForceReload)
                {
                    _sound = new FormCell(controller)
                    {
                        Title = Language.Translate("prilatix_setting_push_sound"),
                        LoadAction = (obj) =>
                        {
                        },
                        SaveAction = (obj) =>
                        {
                            // Compares text forms and writes only when the new selection differs
                            // from the stored string.
                            var setting = Preferences.GetString("prilatix", "prilatix_setting_push_sound");
                            if (obj.ToString() != setting)
                            {
                                Preferences.SetString("prilatix", "prilatix_setting_push_sound", obj.ToString());
                                UIThread(() =>
                                {

                                });
                            }
                        },
                        View = new RenlaVio.v2.Views.FormField.SelectField(),
                        FieldValue = () => { return 1; },
                        Required = false,
                        Enabled = () => { return false; }
                    };
                }
                return _sound;
            }
        }

        /// <summary>
        /// Select whose choice is saved as DbSetting 25; inactive because Enabled returns false.
        /// </summary>
        public FormCell DatePickerStyle
        {
            get
            {
                if (_datePickerStyle == null || ForceReload)
                {
                    _datePickerStyle = new FormCell(controller)
                    {
                        Title = Language.Translate("datepicker_style"),
                        LoadAction = (obj) =>
                        {
                        },
                        SaveAction = (obj) =>
                        {
                            // Stores the text form of the selection as DbSetting 25 on every save.
                            PrilatixRepository.SaveItem(new DbSetting() { id = 25, value = obj.ToString() });
                        },
                        View = new RenlaVio.v2.Views.FormField.SelectField(),
                        FieldValue = () => { return 1; },
                        Required = false,
                        Enabled = () => { return false; }
                    };
                }
                return _datePickerStyle;
            }
        }

        /// <summary>
        /// Size select whose change is handed to FormHelper and followed by a restart prompt.
        /// </summary>
        public FormCell Font
        {
            get
            {
                if (_font == null || ForceReload)
                {
                    _font = new FormCell(controller)
                    {
                        Title = Language.Translate("prilatix_font_size"),
                        LoadAction = (obj) =>
                        {
                            (obj as FormCell.IView).DataSet = fonts;
                            // Convert.ToInt32 turns a null string into 0 but throws on non-numeric
                            // text; in that case the catch shows 0 and writes "0", so the next
                            // load parses cleanly.
                            try
                            {
                                (obj as FormCell.IView).Data = Convert.ToInt32(Preferences.GetString("prilatix", "fontSize"));
                            }
                            catch
                            {
                                (obj as FormCell.IView).Data = 0;
                                Preferences.SetString("prilatix", "fontSize", "0");
                            }
                        },
                        SaveAction = (obj) =>
                        {
                            // The stored size is parsed again, and this method does not write the
                            // preference itself. For example, with "0" stored and 2 chosen,
                            // FormHelper.FontSize becomes 2 and the prompt appears; choosing 0
                            // again does nothing.
                            var setting = Convert.ToInt32(Preferences.GetString("prilatix", "fontSize"));
                            if ((int)obj != setting)
                            {
                                FormHelper.FontSize = (int)obj;
                                UIThread(() =>
                                {
                                    new RenlaVio.DialogOkCancel(Language.Translate("prilatix_font_size"),
                                        Language.Translate("prilatix_restart_required"),
                                        Language.Translate("cm_pcman_restart"),
                                        Language.Translate("prilatix_default_cancel_lbl"))
                                    {
                                        // Same restart path as the language cell: recreate the
                                        // in-process tray, or reopen through the tray client and
                                        // kill this process.
                                        PositiveAction = async () =>
                                        {
                                            if (PrilatixTray.Static != null) { PrilatixTray.Static.Recreate(); }
                                            else
                                            {
                                                await PrilatixApplication.PrilatixInstance?.TrayClient?.Reopen();
                                                Process.GetCurrentProcess().Kill();
                                            }                                            
                                        }
                                    }.ShowModal();
                                });
                            }
                        },
                        View = new RenlaVio.v2.Views.FormField.SelectField() { Clearable = false },
                        FieldValue = () => { return 1; },
                        Required = false,
                        Enabled = () => { return true; }
                    };
                }
                return _font;
            }
        }

        /// <summary>
        /// Family select keyed by string ids that writes the preference and then offers a restart.
        /// </summary>
        public FormCell FontFamily
        {
            get
            {
                if (_fontFamily == null || ForceReload)
                {
                    _fontFamily = new FormCell(controller)
                    {
                        Title = Language.Translate("font_family"),
                        LoadAction = (obj) =>
                        {
                            (obj as FormCell.IView).DataSet = fontFamiliess;
                            // If reading the preference throws, the view shows 0 and the stored
                            // family is reset.
                            try
                            {
                                (obj as FormCell.IView).Data = Preferences.GetString("prilatix", "fontFamily");
                            }
                            catch
                            {
                                (obj as FormCell.IView).Data = 0;
                                Preferences.SetString("prilatix", "fontFamily", "");
                            }
                        },
                        SaveAction = (obj) =>
                        {
                            var setting = Preferences.GetString("prilatix", "fontFamily");
                            // The string id is written and the restart prompt shown only when it
                            // differs from the stored preference.
                            if ((string)obj != setting)
                            {
                                Preferences.SetString("prilatix", "fontFamily", (string)obj);
                                UIThread(() =>
                                {
                                    new RenlaVio.DialogOkCancel(Language.Translate("font_family"),
                                        Language.Translate("prilatix_restart_required"),
                                        Language.Translate("cm_pcman_restart"),
                                        Language.Translate("prilatix_default_cancel_lbl"))
                                    {
                                        PositiveAction = async () =>
                                        {
                                            if (PrilatixTray.Static != null) { PrilatixTray.Static.Recreate(); }
                                            else
                                            {
                                                await PrilatixApplication.PrilatixInstance?.TrayClient?.Reopen();
                                                Process.GetCurrentProcess().Kill();
                                            }

                                        }
                                    }.ShowModal();
                                });
                            }
                        },
                        View = new RenlaVio.v2.Views.FormField.SelectField() { Clearable = false, UseStringKey = true },
                        FieldValue = () => { return 1; },
                        Required = false,
                        Enabled = () => { return true; }
                    };
                }
                return _fontFamily;
            }
        }

        public FormCell Scanner
        {
            get
            {
                if (_scanner == null || ForceReload)
                {
                    _scanner = new FormCell(controller)
                    {
                        Title = Language.Translate("scanner_properties_settings"),
                        LoadAction = (obj) =>
                        {
                            Action scanner = () => { };
                            (obj as FormCell.IView).Data = scanner;
                        },
                        SaveAction = (obj) =>
                        {
                            return;
                        },
                        View = new RenlaVio.v2.Views.FormField.ButtonField(),
                        FieldValue = () => { return 1; },
                        Required = false,
                        Enabled = () => { return false; }
                    };
                }
                return _scanner;
            }
        }

        /// <summary>
        /// Theme choice with a fixed English title, shown inactive because Enabled returns false.
        /// </summary>
        public FormCell Theme
        {
            get
            {
                if (_theme == null || ForceReload)
                {
                    _theme = new FormCell(controller)
                    {
                        Title = "Theme",
                        LoadAction = (obj) =>
                        {
                            (obj as FormCell.IView).DataSet = themes;
                            // If reading "apptheme" throws, the view falls back to "light".
                            try
                            {
                                var appTheme = Preferences.GetString("prilatix", "apptheme");                                
                                (obj as FormCell.IView).Data = appTheme;
                            }
                            catch
                            {
                                (obj as FormCell.IView).Data = "light";
                            }
                        },
                        SaveAction = (obj) =>
                        {
                            var setting = Preferences.GetString("prilatix", "apptheme");
                            // Only a string selection that differs from the stored theme is saved.
                            // The user then gets a plain restart notice instead of the restart
                            // dialog that the font cells use.
                            if (obj is string strTheme && strTheme != setting)
                            {
                                Preferences.SetString("prilatix", "apptheme", strTheme);
                                UIThread(() =>
                                {
                                    ShowAlertMsg(Language.Translate("prilatix_restart_required"), "");
                                });
                            }
                        },
                        View = new CellSpinner(controller,layout, CellSpinner.KeyType.Int),
                        FieldValue = () => { return 1; },
                        Required = false,
                        Enabled = () => { return false; }
                    };
                }
                return _theme;
            }
        }
    }
}
