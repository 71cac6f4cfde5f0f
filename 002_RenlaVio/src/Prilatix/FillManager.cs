/*
 * Builds and fills the detail form for one fill record (links, devices, billing task, dates,
 * durations, transport and attachments) on top of BaseFillManager. InitViews groups FormCell
 * objects into sections, and some sections get a FlexLayout that places title and input controls
 * side by side. InitDataSets loads lookup data in a fixed order and ends with InitJaltavoItems,
 * which runs in the background and fills a per-company task cache. The JaltavoItem cell later
 * reads that cache. Each cell reads and writes the record through the fill property, so every cell
 * sees the controller's current object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RenlaVio;
using RenlaVio.v2;
using RenlaVio.v2.Views.FormField;
using Eto.Forms;
using ValroRo;
using Newtonsoft.Json;
using RenlaVio.Controls;
using static Prilatix.BaseFillManager;
using RenlaVio.v2.Controls;
using RenlaVio.v2.IStyle;
using RenlaVio;

namespace Prilatix
{
    /// <summary>
    /// A form manager that can run with a detail panel controller or, through the second
    /// constructor, with only a fill record; the fill property hides which of the two is used.
    /// </summary>
    public class FillManager : BaseFillManager
    {
        /// <summary>
        /// Stays null when the object is built with the BaseFill-only constructor, which switches
        /// fill, RefreshContent and CalcDuration to their controller-free paths.
        /// </summary>
        private FillDetailPanel controller;
        private StackLayout layout;

        /// <summary>
        /// Every cell lambda in this class reads the record through this property rather than
        /// _fill, so the values always come from the object the controller is showing.
        /// </summary>
        protected override BaseFill fill
        {
            get
            {
                // Without a controller the record given to the second constructor is used.
                if (controller == null)
                    return _fill;
                return controller.Object;
            }
        }

        /// <summary>
        /// The getter goes through fill, so with a controller attached it returns controller.Object
        /// rather than the value last stored by the setter.
        /// </summary>
        public override IListItem RefItem
        {
            get => fill;
            // A value that is not a BaseFill is stored as null because of the as cast.
            protected set
            {
                _fill = value as BaseFill;
            }
        }

        /// <summary>
        /// Cached cell instances created lazily by JaltavoItem and Devices and rebuilt when
        /// ForceReload is set.
        /// </summary>
        private FormCell _jaltavoItem;
        private FormCell _devices;

        /// <summary>
        /// Billing tasks cached by company id; the background task in InitJaltavoItems writes to it
        /// and the JaltavoItem LoadAction reads from it. An entry is fetched at most once per
        /// company by the fetch branches, because each one first checks TryGetValue.
        /// </summary>
        private Dictionary<int, List<BaseFill.BillingJaltavoTask>> jaltavoItems = new Dictionary<int, List<BaseFill.BillingJaltavoTask>>();
        /// <summary>
        /// Minimum MdeviceVersion at which the Devices cell can become enabled; the comparison is
        /// done by System.Version, so 3.1.310 and 3.2.0 pass while 3.1.308 does not.
        /// </summary>
        private System.Version deviceVersionFrom = new System.Version("3.1.309");

        /// <summary>
        /// Hands the controller and layout to the base as well, so the base manager and this class
        /// share the same panel.
        /// </summary>
        public FillManager(FillDetailPanel controller, StackLayout layout) : base(controller, layout)
        {
            this.controller = controller;
            this.layout = layout;
        }

        /// <summary>
        /// Controller-free construction: controller and layout stay null, so fill returns this
        /// record and RefreshContent falls back to the base implementation.
        /// </summary>
        public FillManager(BaseFill _fill)
        {
            this._fill = _fill;
        }

        /// <summary>
        /// Loads the lookup data sets one after another. InitJaltavoItems is an async void call, so
        /// this method returns before the billing tasks are loaded.
        /// </summary>
        protected override void InitDataSets()
        {
            InitLinkTypes();
            InitLink(); 
            InitPlaces(); 
            InitTravels();
            InitBillItems();
            InitBillTravels();
            InitSolvers();
            InitPlaceTravel();
            InitJaltavoItems();
        }

        /// <summary>
        /// Loads billing tasks off the UI thread and then reloads the field on the UI thread.
        /// Nothing happens unless the jaltavo connector is configured and enabled. The caller is not
        /// made to wait for this.
        /// </summary>
        public async void InitJaltavoItems()
        {
            // All checks and HTTP calls run on a thread-pool thread. Any UI work has to be sent
            // back through UIThread further down.
            await System.Threading.Tasks.Task.Run(() => 
            {
                // The same connector configuration check is used by the JaltavoItem Enabled
                // lambda, so the data load and the field visibility follow the same rule.
                if (PrilatixApp.Config.GlobalSettings.extsys != null
                && PrilatixApp.Config.GlobalSettings.extsys.connectors != null
                && PrilatixApp.Config.GlobalSettings.extsys.connectors.jaltavo != null
                && PrilatixApp.Config.GlobalSettings.extsys.connectors.jaltavo.enabled)
                {
                    // First case: there is no billing task assigned yet (jaltavo_vyk_id is 0),
                    // there is a company, and nothing is cached for it. The full task list for
                    // that company is fetched so the user can pick one.
                    if (InternetAccess.HasInternetAccess
                        && fill.jaltavo_vyk_id == 0
                        && fill.company_id > 0
                        && !jaltavoItems.TryGetValue(fill.company_id, out List<BaseFill.BillingJaltavoTask> cachedJaltavoItems))
                    {
                        // The company id is placed into the API path, for example company 42 gives
                        // api/jaltavo/42/task/pp:all?fieldset=select.
                        List<BaseFill.BillingJaltavoTask> jaltavoResult = ApiPortal.GetList<BaseFill.BillingJaltavoTask>($"api/jaltavo/{fill.company_id}/task/pp:all?fieldset=select");
                        jaltavoItems.Add(fill.company_id, jaltavoResult);
                    }

                    // Second case: a task is already assigned and its JSON snapshot is stored on
                    // the record. The snapshot is turned back into an object so the field can show
                    // the assigned task without a network call.
                    if(fill.jaltavo_vyk_id > 0 && !string.IsNullOrEmpty(fill.billing_jaltavo))
                    {
                        BaseFill.BillingJaltavoTask currentJaltavoTask = JsonConvert.DeserializeObject<BaseFill.BillingJaltavoTask>(fill.billing_jaltavo);
                        // If the cache has no list for the record's company, an empty list is
                        // created under the task's own id_company before the snapshot is added.
                        if (!jaltavoItems.TryGetValue(fill.company_id, out List<BaseFill.BillingJaltavoTask> tasks))
                        {
                            jaltavoItems.Add(currentJaltavoTask.id_company, new List<BaseFill.BillingJaltavoTask>());
                        }
                        // The snapshot is appended to the list stored under id_company, so the
                        // cached list can contain the assigned task in addition to any fetched
                        // ones.
                        jaltavoItems[currentJaltavoTask.id_company].Add(currentJaltavoTask);
                    }
                    else if(fill.jaltavo_vyk_id > 0 && fill.company_id > 0 && !jaltavoItems.TryGetValue(fill.company_id, out List<BaseFill.BillingJaltavoTask> existingJaltavoItems))
                    {
                        // Third case: a task is assigned but there is no JSON snapshot, so the
                        // company's list is fetched just as in the first case, provided it is not
                        // cached yet.
                        List<BaseFill.BillingJaltavoTask> jaltavoResult = ApiPortal.GetList<BaseFill.BillingJaltavoTask>($"api/jaltavo/{fill.company_id}/task/pp:all?fieldset=select");
                        jaltavoItems.Add(fill.company_id, jaltavoResult);
                    }

                    // Once the cache is filled, LoadAction is run again on the UI thread so the
                    // field rebuilds its DataSet from the cache, and then the view reloads its
                    // data. Without this the field would keep the empty list it got before the
                    // load finished.
                    UIThread(() =>
                    {
                        JaltavoItem?.LoadAction?.Invoke(JaltavoItem?.View);
                        JaltavoItem?.View?.LoadData();
                    });
                }
            });
        }

        /// <summary>
        /// Builds a new Cells dictionary on every call. Each entry pairs a new Section with the
        /// cells it holds, and SetDescriptionInsertVisible runs only after all cells exist.
        /// </summary>
        public override void InitViews()
        {
            // Replacing the dictionary (instead of clearing it) drops every section and layout
            // callback from an earlier call.
            Cells = new Dictionary<FormCell.Section, List<FormCell>>();

            // Link section: its ArrangeLayoutAction clears the FlexLayout and adds, for each
            // select or database select field, a horizontal pair of the field's title label and
            // its select box.
            Cells.Add(new FormCell.Section(0, false, "")
            {
                CustomLayoutKey = "fill_link_cells",
                CreateCustomLayout = () => new FlexLayout(),
                ArrangeLayoutAction = (layout, list) =>
                {
                    if (layout is FlexLayout fl)
                    {
                        fl.Clear();
                        foreach (var l in list)
                        {
                            // Init(-1) is called before TitleLbl and SelectBox are used, so the
                            // controls exist before they are placed in the layout. Cells whose
                            // view is neither select type are not placed here.
                            if (l.View is SelectField sf)
                            {
                                sf.Init(-1);

                                fl.AddControl(new StackLayout()
                                {
                                    Orientation = Orientation.Horizontal,
                                    Items =
                                    {
                                        new StackLayoutItem(sf.TitleLbl),
                                        new StackLayoutItem(sf.SelectBox),
                                    }
                                });
                            }
                            if (l.View is DbSelectField sfDb)
                            {
                                sfDb.Init(-1);

                                fl.AddControl(new StackLayout()
                                {
                                    Orientation = Orientation.Horizontal,
                                    Items =
                                    {
                                        new StackLayoutItem(sfDb.TitleLbl),
                                        new StackLayoutItem(sfDb.SelectBox),
                                    }
                                });
                            }
                        }
                    }
                }
            }, new List<FormCell>
            {
                LinkType,
                LinkValue,
                Customer,
            });

            // Each remaining section without layout callbacks holds one cell or a small group that
            // the base layout shows in the default way.
            Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>
            {
                ChangeLinkType,
            });

            Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>
            {
                Devices,
            });

            Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>
            {
                BillItem,
            });

            Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>
            {
                JaltavoItem,
            });

            Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>
            {
                Description,
            });
            
            Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>
            {
                Solver,
                CopyForSolvers,
            });

            Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>
            {
                OtherSolvers,
            });

            Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>
            {
                Rma,
            });

            Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>
            {
                SimpleDate,
            });

            // Terms section: the three date fields get a fixed 250 px width, and the hours and
            // minutes fields are paired on one row each for work time and other time.
            Cells.Add(new FormCell.Section(0, false, "")
            {
                CustomLayoutKey = "fill_terms",
                CreateCustomLayout = () =>
                {
                    FlexLayout fl = new FlexLayout();
                    fl.Margin(0,0,0,10);
                    return fl;
                },
                ArrangeLayoutAction = (layout, list) =>
                {
                    if (layout is FlexLayout fl)
                    {
                        fl.Clear();
                        // A shared width keeps the start, main and end date boxes lined up in the
                        // flex layout.
                        int width = 250;

                        var sf1 = StartDate.View as DateTimeField;
                        if (sf1 != null)
                        {
                            sf1.Init(-1);
                            sf1.DateTimeBox.Width = width;
                            fl.AddControl(new StackLayout()
                            {
                                Orientation = Orientation.Horizontal,
                                Items =
                                {
                                    new StackLayoutItem(sf1.TitleLbl),
                                    new StackLayoutItem(sf1.DateTimeBox),
                                }
                            });
                        }

                        var sf2 = Date.View as DateTimeField;
                        if (sf2 != null)
                        {
                            sf2.Init(-1);
                            sf2.DateTimeBox.Width = width;
                            fl.AddControl(new StackLayout()
                            {
                                Orientation = Orientation.Horizontal,
                                Items =
                                {
                                    new StackLayoutItem(sf2.TitleLbl),
                                    new StackLayoutItem(sf2.DateTimeBox),
                                }
                            });
                        }

                        var sf3 = EndDate.View as DateTimeField;
                        if (sf3 != null)
                        {
                            sf3.Init(-1);
                            sf3.DateTimeBox.Width = width;
                            fl.AddControl(new StackLayout()
                            {
                                Orientation = Orientation.Horizontal,
                                Items =
                                {
                                    new StackLayoutItem(sf3.TitleLbl),
                                    new StackLayoutItem(sf3.DateTimeBox),
                                }
                            });
                        }

                        // Hours and Minutes go on one horizontal row: the hours title is 150 px
                        // wide and the minutes title 90 px wide, with both text boxes 80 px. The
                        // minutes field is placed only when the hours view is a TextField.
                        var sf5 = Hours.View as TextField;
                        if (sf5 != null)
                        {
                            sf5.Init(-1);
                            sf5.TitleLbl.Width = 150;
                            sf5.TextBox.Width = 80;

                            var sf6 = Minutes.View as TextField;
                            sf6.Init(-1);
                            sf6.TitleLbl.Width = 90;
                            sf6.TextBox.Width = 80;
                            
                            fl.AddControl(new StackLayout()
                            {
                                Orientation = Orientation.Horizontal,
                                Items =
                                {
                                    new StackLayoutItem(sf5.TitleLbl),
                                    new StackLayoutItem(sf5.TextBox),
                                    new StackLayoutItem(sf6.TitleLbl),
                                    new StackLayoutItem(sf6.TextBox),
                                }
                            });
                        }

                        var sf7 = OtherHours.View as TextField;
                        if (sf7 != null)
                        {
                            sf7.Init(-1);
                            sf7.TitleLbl.Width = 150;
                            sf7.TextBox.Width = 80;

                            var sf8 = OtherMinutes.View as TextField;
                            sf8.Init(-1);
                            sf8.TitleLbl.Width = 90;
                            sf8.TextBox.Width = 80;

                            fl.AddControl(new StackLayout()
                            {
                                Orientation = Orientation.Horizontal,
                                Items =
                                {
                                    new StackLayoutItem(sf7.TitleLbl),
                                    new StackLayoutItem(sf7.TextBox),
                                    new StackLayoutItem(sf8.TitleLbl),
                                    new StackLayoutItem(sf8.TextBox),
                                }
                            });
                        }
                    }
                }
            }, new List<FormCell>
            {
                StartDate,
                Date,
                EndDate,
                Hours,
                Minutes,
                OtherHours,
                OtherMinutes,
            });

            Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>
            {
                FillDuration,
            });
            
            Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>
            {
                Note,
            });

            Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>
            {
                Material,
            });

            Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>
            {
                Places,
                Travels
            });

            Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>
            {
                Transport,
            });

            // Transport section: distance with duration, and fixed cost with parking, each placed
            // as a labelled pair on one row, using the same widths as the time rows.
            Cells.Add(new FormCell.Section(0, false, "")
            {
                CustomLayoutKey = "fill_transport_cells",
                CreateCustomLayout = () =>
                {
                    FlexLayout fl = new FlexLayout();
                    fl.Margin(0, 0, 0, 10);
                    return fl;
                },
                ArrangeLayoutAction = (layout, list) =>
                {
                    if (layout is FlexLayout fl)
                    {
                        fl.Clear();
                        
                        // The Duration field is placed only inside this branch, so it appears only
                        // when Distance has a TextField view; Parking depends on Fixed in the same
                        // way.
                        if (Distance.View is TextField sf5)
                        {
                            sf5.Init(-1);
                            sf5.TitleLbl.Width = 150;
                            sf5.TextBox.Width = 80;

                            var sf6 = Duration.View as TextField;
                            sf6.Init(-1);
                            sf6.TitleLbl.Width = 90;
                            sf6.TextBox.Width = 80;

                            fl.AddControl(new StackLayout()
                            {
                                Orientation = Orientation.Horizontal,
                                Items =
                                {
                                    new StackLayoutItem(sf5.TitleLbl),
                                    new StackLayoutItem(sf5.TextBox),
                                    new StackLayoutItem(sf6.TitleLbl),
                                    new StackLayoutItem(sf6.TextBox),
                                }
                            });
                        }

                        if (Fixed.View is TextField sf7)
                        {
                            sf7.Init(-1);
                            sf7.TitleLbl.Width = 150;
                            sf7.TextBox.Width = 80;

                            var sf8 = Parking.View as TextField;
                            sf8.Init(-1);
                            sf8.TitleLbl.Width = 90;
                            sf8.TextBox.Width = 80;

                            fl.AddControl(new StackLayout()
                            {
                                Orientation = Orientation.Horizontal,
                                Items =
                                {
                                    new StackLayoutItem(sf7.TitleLbl),
                                    new StackLayoutItem(sf7.TextBox),
                                    new StackLayoutItem(sf8.TitleLbl),
                                    new StackLayoutItem(sf8.TextBox),
                                }
                            });
                        }

                    }
                }
            }, new List<FormCell>
            {
                Distance,
                Duration,
                Fixed,
                Parking,
            });
            

            // SkipSection is set on the section holding the duration and other-time tables.
            Cells.Add(new FormCell.Section(0, false, "")
            { 
                SkipSection = true,
            }, new List<FormCell>
            {
                DurationTable,
                OtherTimeTable,
            });

            Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>
            {
                AddIssueCard,
                WarehouseList,
            });

            // Runs last because it works on cells that have just been placed into Cells.
            SetDescriptionInsertVisible();
        }

        protected override void AddIssueCardAction()
        {
        }

        /// <summary>
        /// The path is stored as the attachment filename, and then the panel redraws so the new
        /// file shows up. This path goes through controller, so it needs a controller to be
        /// present.
        /// </summary>
        protected override void AddFileAction(string path)
        {
            fill.files.Add(new Attachment() { filename = path });

            controller.RefreshContent();
        }

        /// <summary>
        /// With a controller the panel redraws itself; without one the base manager's refresh runs.
        /// </summary>
        public override void RefreshContent()
        {
            if (controller != null)
                controller.RefreshContent();
            else
                base.RefreshContent();
        }

        /// <summary>
        /// Recomputes the total duration in seconds, shows it in the FillDuration field and tells
        /// the controller.
        /// </summary>
        protected override void CalcDuration()
        {
            try
            {
                // The duration is the span between valid_from and valid_to plus other_time. For
                // example 08:00 to 10:30 gives 9000 seconds, and with other_time 600 the result is
                // 9600. Any exception here is swallowed, and then fill.duration keeps its previous
                // value.
                fill.duration = (long)((fill.valid_to - fill.valid_from).TotalSeconds + fill.other_time);
            }
            catch { }

            // The view is updated through Application.Instance.Invoke so the control is changed on
            // the UI thread even when CalcDuration is called from elsewhere.
            Application.Instance.Invoke(() =>
            {
                if (FillDuration?.View != null)
                    FillDuration.View.Data = fill.DurationVal;
            });

            // Skipped when there is no controller, as with the BaseFill-only constructor.
            controller?.SetDuration();
        }

        /// <summary>
        /// Billing task selector: its choices come from the jaltavoItems cache for the record's
        /// company, and it stores the chosen id in billing_jaltavo_id.
        /// </summary>
        public FormCell JaltavoItem
        {
            get
            {
                // The cell is built once and reused. ForceReload makes a new instance with new
                // lambdas and a new JaltavoField view.
                if (_jaltavoItem == null || ForceReload)
                {
                    _jaltavoItem = new FormCell(controller)
                    {
                        key = "billing_jaltavo_id",
                        Enabled = () =>
                        {
                            // The cell is enabled only when the whole extsys.connectors.jaltavo
                            // chain exists and enabled is true. A missing link anywhere in the
                            // chain disables it without throwing.
                            if (PrilatixApp.Config.GlobalSettings.extsys != null
                            && PrilatixApp.Config.GlobalSettings.extsys.connectors != null
                            && PrilatixApp.Config.GlobalSettings.extsys.connectors.jaltavo != null
                            && PrilatixApp.Config.GlobalSettings.extsys.connectors.jaltavo.enabled)
                            {
                                return true;
                            }
                            return false;
                        },
                        EnabledInReport = cell =>
                        {
                            // The cell appears in a report only when it is enabled, can give a
                            // string value and that string is not empty.
                            return cell.IsEnabled && cell.SupportStringValue && !string.IsNullOrEmpty(cell.StringValue);
                        },
                        ReadOnly = (form) =>
                        {
                            // The form flag alone makes the cell read-only. Otherwise a record
                            // that already has a jaltavo_vyk_id keeps its task locked.
                            if (form)
                                return true;
                            
                            if (fill.jaltavo_vyk_id > 0)
                                return true;

                            return false;
                        },
                        Required = true,
                        Title = "Jaltavo úloha",
                        FieldValue = () => (object)fill.billing_jaltavo_id,
                        LoadAction = (obj) =>
                        {
                            List<BaseFill.BillingJaltavoTask> tasks;
                            // If the background load has not filled the cache yet, tasks stays
                            // null and the DataSet becomes an empty list. Each task's idupol
                            // becomes the option id and title_formatted its label.
                            jaltavoItems.TryGetValue(fill.company_id, out tasks);

                            (obj as FormCell.IView).DataSet = tasks?.Select(arg => new InovaObject { id = arg.idupol, value = arg.title_formatted }).ToList() ?? new List<InovaObject>();
                            (obj as FormCell.IView).Data = fill.billing_jaltavo_id;
                        },
                        SaveAction = (obj) => 
                        { 
                            // The view must return a boxed int here; any other type makes the cast
                            // throw.
                            fill.billing_jaltavo_id = (int)obj;
                        },
                        View = new JaltavoField(),
                    };
                }
                return _jaltavoItem;
            }
        }

        /// <summary>
        /// Device (CI) multi-select: its choices come from a database query filtered by company,
        /// main group and type, and the chosen ids are stored as a list in devices_id.
        /// </summary>
        public FormCell Devices
        {
            get
            {
                if (_devices == null || ForceReload)
                {
                    _devices = new FormCell(controller)
                    {
                        key = "devices_id",
                        Enabled = () =>
                        {
                            // Each assign_id value needs its own link id: 1 needs company_id, 2
                            // contract_id, 3 request_id, 4 work_order_id and 5 task_id. For
                            // example assign_id 3 with request_id 0 disables the cell. Other
                            // assign_id values pass these checks.
                            if (fill.assign_id == 1 && fill.company_id == 0)
                            {
                                return false;
                            }

                            if (fill.assign_id == 3 && fill.request_id == 0)
                            {
                                return false;
                            }

                            if (fill.assign_id == 2 && fill.contract_id == 0)
                            {
                                return false;
                            }

                            if (fill.assign_id == 5 && fill.task_id == 0)
                            {
                                return false;
                            }

                            if (fill.assign_id == 4 && fill.work_order_id == 0)
                            {
                                return false;
                            }


                            // After the link checks, the cell is enabled only when the configured
                            // device version is at least deviceVersionFrom and device support is
                            // enabled for requests or for contracts.
                            if (PrilatixApp.Config.MdeviceVersion >= deviceVersionFrom)
                            {
                                if (PrilatixApp.Config.GlobalSettings?.request?.device != null && PrilatixApp.Config.GlobalSettings.request.device.enabled)
                                    return true;

                                if (PrilatixApp.Config.GlobalSettings?.contract?.device != null && PrilatixApp.Config.GlobalSettings.contract.device.enabled)
                                    return true;
                            }

                            return false;
                        },
                        FieldValue = () => (object)fill.devices_id,
                        Title = PrilatixApp.Config.CiList_title,
                        LoadAction = (obj) =>
                        {
                            // filter_branch stays empty, so it adds nothing to the query text.
                            string filter_group = "";
                            string filter_type = "";
                            string filter_branch = "";

                            // Allowed main groups and types from the contract and request device
                            // settings are merged into these lists.
                            List<int> maingroup = new List<int>();
                            List<int> type = new List<int>();

                            Request request = PrilatixRepository.GetItem<Request>(fill.request_id);

                            if (PrilatixApp.Config.GlobalSettings?.contract?.device?.maingroup != null)
                            {
                                maingroup.AddRange(PrilatixApp.Config.GlobalSettings?.contract?.device?.maingroup);
                            }

                            if (PrilatixApp.Config.GlobalSettings?.contract?.device?.GetAllowedTypes() != null)
                            {
                                type.AddRange(PrilatixApp.Config.GlobalSettings?.contract?.device?.GetAllowedTypes());
                            }

                            if (PrilatixApp.Config.GlobalSettings?.request?.device?.maingroup != null)
                            {
                                maingroup.AddRange(PrilatixApp.Config.GlobalSettings?.request?.device?.maingroup);
                            }

                            if (PrilatixApp.Config.GlobalSettings?.request?.device?.GetAllowedTypes() != null)
                            {
                                type.AddRange(PrilatixApp.Config.GlobalSettings?.request?.device?.GetAllowedTypes());
                            }

                            // Duplicates are removed so each id appears once in the IN clause. For
                            // example contract groups [2,5] and request groups [5,7] give IN
                            // (2,5,7).
                            maingroup = maingroup.Distinct().ToList();
                            type = type.Distinct().ToList();

                            // An empty list adds no filter, so every main group (or type) of the
                            // company's CIs is allowed.
                            if (maingroup != null && maingroup.Count > 0)
                            {
                                filter_group = $" AND  CmdbMaingroup.id IN ({string.Join(",", maingroup)}) ";
                            }

                            if (type != null && type.Count > 0)
                            {
                                filter_type = $" AND  CmdbType.id IN ({string.Join(",", type)}) ";
                            }

                            (obj as FormCell.IView).DataSet = new string[] 
                            {
                                "CmdbCi JOIN CmdbMaingroup ON CmdbMaingroup.id = CmdbCi.maingroup_id JOIN CmdbType ON CmdbType.id = CmdbCi.type_id",
                                "DISTINCT CmdbCi.id, CmdbCi.name as value,  CmdbMaingroup.name || ' - ' || CmdbType.name  as value2",
                                "CmdbCi.company_id = " + fill.company_id.ToString() + filter_group + filter_type + filter_branch + " AND CmdbMaingroup.active = 1 AND datetime(CmdbCi.deleted_at) = datetime('0001-01-01 00:00:00') AND CmdbCi.id",
                                "CmdbCi.company_id = " + fill.company_id.ToString() + filter_group + filter_type + filter_branch + " AND CmdbMaingroup.active = 1 AND datetime(CmdbCi.deleted_at) = datetime('0001-01-01 00:00:00')" + " " + " AND (CmdbCi.name LIKE '%#searchfor#%' OR CmdbMaingroup.name LIKE '%#searchfor#%' OR CmdbType.name LIKE '%#searchfor#%')",
                                "ORDER BY CmdbCi.id DESC, CmdbCi.name ASC, CmdbMaingroup.name ASC, CmdbType.name ASC",
                                "CmdbCi.id"
                            };

                            (obj as FormCell.IView).Data = fill.devices_id;
                        },
                        SaveAction = (obj) =>
                        {
                            // The comparison is by list reference, so any list instance that
                            // differs from the stored one is assigned, even if it has the same
                            // ids.
                            if (fill.devices_id != (List<int>)obj)
                            {
                                fill.devices_id = (List<int>)obj;
                            }
                        },
                        View = new DbMultiSelectField() { ColSpan = 2 }
                    };
                }
                return _devices;
            }
        }
       
    }
}
