/*
 * Hosts one tab of a detail panel. An attached ObjectBaseManager builds the tab's content into a
 * lazily created white vertical StackLayout, which sits inside a Scrollable. Refresh decides
 * whether the manager must rebuild. For a RequestDiscussionManager it compares a JSON hash of the
 * discussion ids with the last one recorded. For other managers the two hash strings never change,
 * so Init runs on every refresh. On the first refresh that finds cells, it turns off their views
 * and calls LoadContent, which puts the scroll view into the content panel on the UI thread.
 */
using System;
using System.Linq;
using System.Reflection;
using Prilatix;
using Eto.Drawing;
using Eto.Forms;
using Newtonsoft.Json;

namespace RenlaVio
{
    public class CellSubLayout : DetailSubLayout
    {
        StackLayout _layout;
        Scrollable _scrollView;
        public override Control Layout
        {
            get
            {
                if (_layout == null)
                {
                    _layout = new StackLayout
                           {
                               Padding = new Padding(0, 0, 0, 30),
                               Spacing = 5,
                               Orientation = Orientation.Vertical,
                               HorizontalContentAlignment = Eto.Forms.HorizontalAlignment.Stretch,
                               VerticalContentAlignment = Eto.Forms.VerticalAlignment.Stretch,
                               BackgroundColor = ColorHelper.White
                           };

                }
                return _layout;
            }
        }

        /// <summary>
        /// Both controls are created on first access. ScrollView wraps Layout, so reading
        /// ScrollView also creates the stack.
        /// </summary>
        public Scrollable ScrollView
        {
            get
            {
                if (_scrollView == null)
                {
                    _scrollView = new Scrollable
                                  {
                                      ExpandContentWidth  = true,
                                      ExpandContentHeight = true,
                                      BackgroundColor     = ColorHelper.White,
                                      Border              = BorderType.None,
                                      Content             = Layout,
                                      Style               = "smooth"
                                  };
                }
                return _scrollView;
            }
        }

        /// <summary>
        /// True while the two stored hashes differ. That holds at first and, for discussion
        /// managers, after the id list changes. For other managers it stays true because neither
        /// string is ever updated.
        /// </summary>
        public bool ShouldRefresh => hash != prevHash;
        
        public ObjectBaseManager CellManager { get; set; }

        public CellSubLayout(string title)
            : base(title)
        {
        }

        /// <summary>
        /// Base cleanup runs first. Then the manager is disposed and set to null, so a repeated
        /// Dispose does not dispose it again.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            if (CellManager != null)
            {
                CellManager.Dispose();
                CellManager = null;
            }
           
        }

        /// <summary>
        /// Produces the count suffix for the tab title. For discussions it counts entries whose
        /// type is not info; for example, three messages and one info entry give " (3)". Other
        /// managers get an empty string.
        /// </summary>
        public override string GetCount()
        {
            if (CellManager is RequestDiscussionManager discussions)
            {
                return " (" + discussions.discussions.Count(arg => arg.type != "info").ToString() + ")";
            }

            return "";
        }
        
        /// <summary>
        /// The two fields start with different values, so the first Refresh always initializes the
        /// manager.
        /// </summary>
        string hash = "hash";
        string prevHash = "prevHash";
        
        public override void LoadContent()
        {
            // Runs on the UI thread through Application.Invoke, so callers on background threads
            // can use it.
            Application.Instance.Invoke(() =>
            {
                ContentPanel.Items.Clear();
                ContentPanel.Items.Add(new StackLayoutItem
                                       {
                                           Control = ScrollView,
                                           Expand = true,
                                           VerticalAlignment = Eto.Forms.VerticalAlignment.Stretch
                                       });
                // Only these four manager types have the progress bar removed here.
                if (CellManager is RequestDiscussionManager || CellManager is ProfileManager || CellManager is ApprovalManager || CellManager is ApprovalStepManager)
                {
                    RemoveProgressBar();    
                }
            });
        }
        
        public override void Refresh()
        {
            try
            {
                if (CellManager is RequestDiscussionManager discussions)
                {
                    // The hash is the JSON array of discussion ids in order, such as [4,7]; if the
                    // list is unchanged, Init is skipped.
                    hash = JsonConvert.SerializeObject(discussions.discussions.Select(arg => arg.id));
                }
                if (prevHash != hash)
                {
                    // Only discussion managers record the hash, so for other managers prevHash
                    // stays different and Init runs every time.
                    if (CellManager is RequestDiscussionManager)
                    {
                        prevHash = hash;
                    }
                    CellManager?.Init();
                }
                // Runs once per instance because first is cleared before the cells are touched.
                // Enabled cells have their views turned off before the content is loaded.
                if (first && CellManager != null && CellManager.Cells != null)
                {
                    first = false;
                    
                    foreach (var cellList in CellManager.Cells.Values)
                    {
                        foreach (var cell in cellList)
                        {
                            if (cell.IsEnabled)
                            {
                                cell.ViewEnabled = false;   
                            }
                        }
                    }
                    
                    LoadContent();
                }

                Application.Instance.Invoke(SetTabTitle);
                Application.Instance.Invoke(() =>
                {
                    // Clearing the style first makes the second assignment a real change, so
                    // cycleFocus is applied again on each refresh.
                    Layout.Style = "";
                    Layout.Style = "cycleFocus";
                });
            }
            catch(CustomException e)
            {
                // A CustomException is passed back to the caller; all other exceptions are handled
                // below.
                throw e;
            }
            catch (Exception e)
            {
                // A disposed-object message or a collection changed during enumeration ends the
                // refresh silently. Any other exception is logged with the declaring type and
                // method name.
                if (e.Message.StartsWith("Cannot access a disposed object."))
                {
                    return;
                }
                if (e.Message.StartsWith("Collection was modified;"))
                {
                    return;
                }

                PrilatixLogger.Log(MethodBase.GetCurrentMethod()!.DeclaringType + "/" + MethodBase.GetCurrentMethod()!.Name, e);
            }
        }
    }
}
