/*
 * Shows discussions in a white web view that fills the tab's content panel, and re-initialises the
 * discussion manager when the set of discussion ids changes. Refresh serialises the ids to JSON
 * and compares that with the JSON from the previous call. A change calls Manager.Init, the first
 * call also builds the content, and every call updates the tab title on the UI thread.
 */
using System;
using System.Linq;
using System.Reflection;
using Eto.Forms;
using Prilatix;
using Newtonsoft.Json;

namespace RenlaVio
{
    public class DiscussionSubLayout : DetailSubLayout
    {
        SimpleWebView _layout;

        public override Control Layout
        {
            get
            {
                if (_layout == null)
                {
                    _layout = new SimpleWebView()
                    {
                        BackgroundColor = ColorHelper.White,
                    };
                }
                return _layout;
            }
        }

        public RequestDiscussionManager Manager { get; set; }

        /// <summary>
        /// Both fields start with fixed words that a serialized id array can never equal, because
        /// that array text begins with '['. So the first Refresh always calls Manager.Init.
        /// </summary>
        string hash = "hash";
        string prevHash = "prevHash";

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="title">Title</param>
        public DiscussionSubLayout(string title) : base(title)
        {

        }

        public override string GetCount()
        {
            return "";
        }

        public override void LoadContent()
        {
            Application.Instance.Invoke(() =>
            {
                // Clearing the panel first keeps the web view from being added twice when the
                // content is loaded again.
                ContentPanel.Items.Clear();
                ContentPanel.Items.Add(new StackLayoutItem() { Control = Layout, Expand = true, VerticalAlignment = Eto.Forms.VerticalAlignment.Stretch });

                RemoveProgressBar();
            });
        }

        public override void Refresh()
        {
            try
            {
                hash = JsonConvert.SerializeObject(Manager.discussions.Select(arg => arg.id));
                if (prevHash != hash)
                {
                    Manager.Init();
                }

                prevHash = hash;

                if (first)
                {
                    first = false;
                    LoadContent();
                }

                Application.Instance.Invoke(() =>
                {
                    SetTabTitle();
                });
            }
            catch (Exception e)
            {
                PrilatixLogger.Log(MethodBase.GetCurrentMethod().DeclaringType + "/" + MethodBase.GetCurrentMethod().Name, e);
            }
        }
    }
}
