/*
 * Backs the fill listing screen. It builds filters for type, solver and date, keeps their choices
 * in stored settings 7006, 7004 and 7008, and refreshes the listing whenever a choice changes.
 * RefreshFilter reads those settings back into the filter items, so it must run after InitFilter
 * has created them. SetCounts fills the type counters from the fill manager, then runs a summary
 * search in the background and writes formatted time and travel totals back on the UI thread.
 * CreateItemFromFilter creates and saves a new fill, wraps it in the matching manager, caches it
 * and hands it to the base listing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Input;
using RenlaVio.v2.Models;
using RenlaVio.v2.Services;
using Prilatix;
using RenlaVio.v2.Views.Listing;

using Eto.Drawing;

using Eto.Forms;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.v2.ViewModels.Listing
{
    public class FillListingViewModel : ListingViewModel<BaseFill>
    {
        /// <summary>
        /// The same MainFillManager passed to the base constructor; it supplies counts, the summary
        /// result and LimitOffset to the rest of the class.
        /// </summary>
        MainFillManager fillManager;


        /// <summary>
        /// True only while the internal type filter is selected and internal fills are enabled;
        /// RefreshFilter keeps it in step with setting 7006.
        /// </summary>
        private bool _isInternalMode;
        public bool IsInternalMode
        {
            get
            {
                return _isInternalMode;
            }
            set
            {
                // The setter raises change notification only on a real change, so bindings are not
                // told about repeated equal values; the string properties below follow the same
                // rule.
                if (_isInternalMode != value)
                {
                    _isInternalMode = value;
                    OnPropertyChanged("IsInternalMode");
                }
            }
        }

        private string _totalTime;
        /// <summary>
        /// Formatted sum of duration and other time such as "1h 2m", or "-" when that sum is zero;
        /// SetCounts clears it and then sets it.
        /// </summary>
        public string TotalTime
        {
            get
            {
                return _totalTime;
            }
            set
            {
                if (_totalTime != value)
                {
                    _totalTime = value;
                    OnPropertyChanged("TotalTime");
                }
            }
        }

        private string _otherTime;
        public string OtherTime
        {
            get
            {
                return _otherTime;
            }
            set
            {
                if (_otherTime != value)
                {
                    _otherTime = value;
                    OnPropertyChanged("OtherTime");
                }
            }
        }

        private string _duration;
        public string Duration
        {
            get
            {
                return _duration;
            }
            set
            {
                if (_duration != value)
                {
                    _duration = value;
                    OnPropertyChanged("Duration");
                }
            }
        }

        private string _travelPeriod;
        public string TravelPeriod
        {
            get
            {
                return _travelPeriod;
            }
            set
            {
                if (_travelPeriod != value)
                {
                    _travelPeriod = value;
                    OnPropertyChanged("TravelPeriod");
                }
            }
        }

        private string _travelDistance;
        public string TravelDistance
        {
            get
            {
                return _travelDistance;
            }
            set
            {
                if (_travelDistance != value)
                {
                    _travelDistance = value;
                    OnPropertyChanged("TravelDistance");
                }
            }
        }

                
        /// <summary>
        /// Returning true makes the base listing offer creation from the filter, which
        /// CreateItemFromFilter carries out.
        /// </summary>
        protected override bool SupportAddFromFilter
        {
            get { return true; }
        }


        //Listing properties        
        public int InternalFillsCount
        {
            get
            {
                // Reads and writes go straight to the FillListing model, so the count lives in the
                // model and not in this view model.
                return Model.InternalFillsCount;
            }
            set
            {
                if (Model.InternalFillsCount != value)
                {
                    Model.InternalFillsCount = value;
                    OnPropertyChanged("InternalFillsCount");
                }
            }
        }

        public int InvoiceFillsCount
        {
            get
            {
                return Model.InvoiceFillsCount;
            }
            set
            {
                if (Model.InvoiceFillsCount != value)
                {
                    Model.InvoiceFillsCount = value;
                    OnPropertyChanged("InvoiceFillsCount");
                }
            }
        }

        /// <summary>
        /// Hides the base Model with a cast using as, so it is null if the stored model is not a
        /// FillListing.
        /// </summary>
        new public FillListing Model
        {
            get
            {
                return _model as FillListing;
            }            
        }

        /// <summary>
        /// Typed view of the base service; reads return null unless the base service is an
        /// IFillService, which the constructor assigns.
        /// </summary>
        new protected IFillService service
        {
            get
            {
                return base.service as IFillService;
            }
            set
            {
                base.service = value;
            }
        }


        /// <summary>
        /// Stores the manager before assigning the service, because later calls such as SetCounts
        /// and the filter commands rely on both.
        /// </summary>
        public FillListingViewModel(MainFillManager manager) : base(manager)        
        {                        
            fillManager = manager;

            //init services
            service = new FillService();

            // Creating is allowed if the user holds create rights on either the normal or the
            // internal fulfillment record module.
            CanCreateRecord = Acl.Access(Acl.Modules.fulfillment_record, Acl.Action.Create) || Acl.Access(Acl.Modules.fulfillment_record_internal, Acl.Action.Create);
        }


        /// <summary>
        /// Builds the column configuration on a thread-pool thread and awaits the result.
        /// </summary>
        protected override async Task<ColumnsConfig> CreateColumnsConfig()
        {
            return await Task.Run(() => {
                return FillColumns.Create();
            });
        }


        /// <summary>
        /// Creates an internal or an invoice fill from the static FillFilterTypeInternal flag,
        /// always for FillLink.Company with zero for the other arguments, then saves it locally.
        /// notify is passed through to SaveLocal.
        /// </summary>
        protected override async Task<BaseFill> CreateReturnItem(bool notify = true)
        {
            BaseFill fill;
            if (MainFillManager.FillFilterTypeInternal)
            {
                fill = await service.CreateInternal(FillLink.Company, 0, 0,0);                                                                
            }
            else 
            {
                fill = await service.CreateInvoice(FillLink.Company, 0, 0);                
            }
            await service.SaveLocal(fill, notify);
            return fill;            
        }
        
        protected override void InitFilter()
        {
            // Starts from an empty list each time, so calling it again rebuilds the filter groups
            // instead of adding to them.
            Model.FilterItems = new List<BaseToolGroup>();

            //TYPE
            Model.Types = new SegmentToolGroup
            {
                Title = Language.Translate("default_type"),
                TableAction = BaseToolGroup.TableClickAction.Refresh,
                Items = new List<BaseToolItem>
                {
                    (Model.TypeInvoice = CreateTypeFilterItem(0, "cdesk_ff_invoices", "ico-filter-fill-invoice")),
                    (Model.TypeInternal = CreateTypeFilterItem(1, "cdesk_ff_internals", "ico-filter-fill-internal"))
                }
            };

            // With internal fills disabled, the type group is left out and setting 7006 is forced
            // to "0", which makes RefreshFilter select the invoice type.
            if (PrilatixApp.Config.GlobalSettings.fill._internal.enabled)
            {
                Model.FilterItems.Add(Model.Types);
            }
            else
            {
                PrilatixRepository.SaveItem(new DbSetting
                {
                    id = 7006,
                    value = "0"
                });
            }

            //SOLVER
            Model.Solver = new SelectGroup
            {
                Title = Language.Translate("task_solver_lbl"),
                Items = new List<SelectBaseItem>()
            };

            // The solver choice is stored in setting 7004, and RefreshFilter reads it back as the
            // selected id.
            Model.SolverItem = new SelectToolItem
            {
                Items = InovaObjectManager.Solvers().ToList<IListItem>(),
                Placeholder = Language.Translate("task_solver_lbl"),                                                
                Command = new Command
                {
                    ExecuteCmd = async selectedItemId => {
                        // Ignores any selection that is not an int, and refreshes only when the
                        // stored id differs, so picking the current solver again does nothing.
                        if (selectedItemId is int)
                        {
                            var id = (int)selectedItemId;

                            if (PrilatixRepository.GetItem<DbSetting>(7004)?.value != id.ToString())
                            {
                                PrilatixRepository.SaveItem(new DbSetting
                                {
                                    id = 7004,
                                    value = id.ToString()
                                });
                                await Refresh(false);
                            }
                        }
                    }
                }
            };
            Model.Solver.Items.Add(Model.SolverItem);
            Model.FilterItems.Add(Model.Solver);

            //DATE
            Model.Dates = new SegmentToolGroup
            {
                Title = Language.Translate("datetimedialog_date"),
                TableAction = BaseToolGroup.TableClickAction.Refresh,
                Items = new List<BaseToolItem>
                {
                    (Model.DateAll = CreateDateFilterItem(0, "cdesk_all_lbl", "")),
                    (Model.DateToday = CreateDateFilterItem(1, "cdesk_default_today", "")),
                    (Model.DateYesterday = CreateDateFilterItem(2, "yesterday", "")),
                    (Model.DateActualWeek = CreateDateFilterItem(3, "this_cal_week", "")),
                    (Model.DatePrevWeek = CreateDateFilterItem(4, "prev_cal_week", "")),
                    (Model.DateActualMonth = CreateDateFilterItem(5, "this_cal_month", "")),
                    (Model.DatePrevMonth = CreateDateFilterItem(6, "prev_cal_month", ""))
                }
            };
            // The date group is always shown; each item's id (0 to 6) is the value stored in
            // setting 7008.
            Model.FilterItems.Add(Model.Dates);
        }

        /// <summary>
        /// Copies the stored settings into the filter items; it needs InitFilter to have run first,
        /// or the item properties are null.
        /// </summary>
        protected override void RefreshFilter()
        {
            // Any failure here, such as setting 7004 missing or holding text that is not a number,
            // falls back to solver id 0.
            try
            {
                Model.SolverItem.SelectedItemId = Convert.ToInt32(PrilatixRepository.GetItem<DbSetting>(7004).value);
            }
            catch
            {
                Model.SolverItem.SelectedItemId = 0;
            }

            if (PrilatixApp.Config.GlobalSettings.fill._internal.enabled)
            {
                // Only the stored value "1" selects the internal type; anything else, including a
                // missing setting, selects invoice, so exactly one of the two is selected.
                Model.TypeInvoice.Selected = PrilatixRepository.GetItem<DbSetting>(7006)?.value != "1";
                Model.TypeInternal.Selected = PrilatixRepository.GetItem<DbSetting>(7006)?.value == "1";
            
                IsInternalMode = Model.TypeInternal.Selected;
            } else
            {
                IsInternalMode = false;
            }

            // Each date item is selected only when 7008 equals its id, so with no stored value no
            // date item is selected.
            Model.DateAll.Selected = PrilatixRepository.GetItem<DbSetting>(7008)?.value == 0.ToString();
            Model.DateToday.Selected = PrilatixRepository.GetItem<DbSetting>(7008)?.value == 1.ToString();
            Model.DateYesterday.Selected = PrilatixRepository.GetItem<DbSetting>(7008)?.value == 2.ToString();
            Model.DateActualWeek.Selected = PrilatixRepository.GetItem<DbSetting>(7008)?.value == 3.ToString();
            Model.DatePrevWeek.Selected = PrilatixRepository.GetItem<DbSetting>(7008)?.value == 4.ToString();
            Model.DateActualMonth.Selected = PrilatixRepository.GetItem<DbSetting>(7008)?.value == 5.ToString();
            Model.DatePrevMonth.Selected = PrilatixRepository.GetItem<DbSetting>(7008)?.value == 6.ToString();            
        }

        /// <summary>
        /// Type counters are copied from the manager only while internal fills are enabled, because
        /// the type group exists only then.
        /// </summary>
        protected override void SetCounts()
        {
            if (PrilatixApp.Config.GlobalSettings.fill._internal.enabled)
            {
                InvoiceFillsCount = fillManager.InvoiceCount;
                InternalFillsCount = fillManager.InternalCount;

                //Update count statistics of type filter items
                Model.TypeInvoice.Title = Model.TypeInvoice.DefaultTitle + " (" + InvoiceFillsCount.ToString() + ")";
                Model.TypeInternal.Title = Model.TypeInternal.DefaultTitle + " (" + InternalFillsCount.ToString() + ")";
            }

            // Clears the summary texts before the background search starts, so values from an
            // earlier filter are not left on screen in the meantime.
            TotalTime = "";
            Duration = "";
            OtherTime = "";
            TravelPeriod = "";
            TravelDistance = "";
            // The task is not awaited, so SetCounts returns before the summary is ready, and the
            // properties are set later through Application.Instance.Invoke on the UI thread.
            Task.Run(() => {
                fillManager.PerformSearch(SearchText, FilterTagId, IgnoreFilter, false, true);

                Application.Instance.Invoke(() =>
                {
                    // Example: duration 3000 and other_time 725 give 3725 seconds. ToHours gives 1
                    // and the Minutes part of the TimeSpan gives 2, which yields "1h 2m".
                    var totalTime = fillManager.SummaryResult.duration + fillManager.SummaryResult.other_time;
                    TotalTime = ToHours(totalTime).ToString() + "h " + TimeSpan.FromSeconds(totalTime).Minutes.ToString() + "m";
                    Duration = ToHours(fillManager.SummaryResult.duration).ToString() + "h " + TimeSpan.FromSeconds(fillManager.SummaryResult.duration).Minutes.ToString() + "m";
                    OtherTime = ToHours(fillManager.SummaryResult.other_time).ToString() + "h " + TimeSpan.FromSeconds(fillManager.SummaryResult.other_time).Minutes.ToString() + "m";
                    TravelPeriod = fillManager.SummaryResult.travel_period.ToString() + "h";
                    TravelDistance = fillManager.SummaryResult.travel_distance.ToString() + "km";

                    // Zero time totals show as "-", while travel period and distance keep their
                    // numeric text even when zero.
                    if (totalTime == 0)
                        TotalTime = "-";

                    if (fillManager.SummaryResult.duration == 0)
                        Duration = "-";

                    if (fillManager.SummaryResult.other_time == 0)
                        OtherTime = "-";
                });
            });
        }
          
       /// <summary>
       /// Builds a type segment; its command stores the id (0 invoice, 1 internal) in setting 7006,
       /// resets LimitOffset to 0 and refreshes.
       /// </summary>
       SegmentToolItem CreateTypeFilterItem(int id, string stringRef, string imageRef = null)
        {            
            return new SegmentToolItem
            {
                Id = id,
                DefaultTitle = Language.Translate(stringRef),
                Title = Language.Translate(stringRef),
                IconResource = imageRef,
                Command = new Command
                {
                    ExecuteCmd = async obj => {
                        PrilatixRepository.SaveItem(new DbSetting
                        {
                            id = 7006,
                            value = id.ToString()
                        });
                        // The offset is reset before Refresh so the refreshed listing is read from
                        // offset zero under the new filter.
                        fillManager.LimitOffset = 0;
                        await Refresh(false);
                    }
                }
            };
        }   
        
        /// <summary>
        /// Same pattern as the type items, but it writes setting 7008, which RefreshFilter compares
        /// against each date item's id.
        /// </summary>
        SegmentToolItem CreateDateFilterItem(int id, string stringRef, string imageRef = null)
        {
            return new SegmentToolItem
            {
                Id = id,
                DefaultTitle = Language.Translate(stringRef),
                Title = Language.Translate(stringRef),
                IconResource = imageRef,                
                Command = new Command
                {
                    ExecuteCmd = async obj => {
                        PrilatixRepository.SaveItem(new DbSetting
                        {
                            id = 7008,
                            value = id.ToString()
                        });
                        fillManager.LimitOffset = 0;
                        await Refresh(false);
                    }
                }
            };
        }

        /// <summary>
        /// Runs on a background task, so IsLoading changes are sent to the UI thread through
        /// Application.Instance.Invoke.
        /// </summary>
        public override Task CreateItemFromFilter()
        {
            return Task.Run(async () => {
                try
                {
                    Application.Instance.Invoke(() => {IsLoading = true; });

                    // notify false keeps SaveLocal from notifying, since the item is added to the
                    // listing right after.
                    BaseFill item = await CreateReturnItem(false);
                    if (item != null)
                    {
                        BaseFillManager manager;
                        // The manager type follows the saved item's _internal flag, not the filter
                        // flag used to create it.
                        if (!item._internal)
                        {                            
                            manager = new FillManager(item);                            
                        }
                        else
                        {                            
                            manager = new InternalFillManager(item);                            
                        }
                        await manager.SetObject(item, true);

                        // The manager is cached under the item's key before AddFromFilter, so it
                        // can be found by that key.
                        ManagerCache.Add(item.Key, manager);

                        await AddFromFilter(manager, item);
                    }
                }
                catch (OperationCanceledException)
                {

                }
                catch (Exception ex)
                {
                    ErrorNotification = ex.Message;
                }
                finally
                {
                    Application.Instance.Invoke(() => { IsLoading = false; });
                }
            });
        }

        /// <summary>
        /// Integer division drops the remainder, so 7199 seconds gives 1; the minutes are added
        /// separately by the callers.
        /// </summary>
        internal static int ToHours(long seconds)
        {
            return (int)(seconds / 3600);
        }
    }
}
