/*
 * Shows a configuration item's custom properties as a grid of titled boxes, one box per base
 * property of each property value. The constructor builds a fixed pool of CacheSize group boxes,
 * each holding a label, and InitAsync reuses them on every call rather than creating controls. For
 * each base property, GetBasePropValue loads the lookup data set it needs, keeping it in a shared
 * per-id cache. It then asks the item to turn the stored value into display text, which InitAsync
 * writes into the next box before hiding the unused rest.
 */
using Prilatix;
using RenlaVio.Controls;
using Eto.Drawing;
using Eto.Forms;
using ValroRo;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.Preview
{
    public class CmdbPreviewPanel : Panel
    {
        /// <summary>
        /// Number of group boxes created up front, and so the most base properties one item can
        /// show.
        /// </summary>
        public const int CacheSize = 50;

        private DynamicWrapLayout dynamicWrapLayout;
        private Scrollable scrollable;
        /// <summary>
        /// Lookup lists keyed by base property id, shared across InitAsync calls; nothing in this
        /// class removes entries, and access is locked because fills happen on thread-pool tasks.
        /// </summary>
        private Dictionary<int, List<InovaObject>> dataSetCache = new Dictionary<int, List<InovaObject>>();

        public CmdbCi Ci { get; private set; }

        public CmdbPreviewPanel()
        {
            InitControls();
        }

        public async Task InitAsync(CmdbCi ci, CancellationToken cancelToken)
        {
            Ci = ci;

            // Index of the next free group box in the pool; after the loops it equals the number
            // of boxes filled.
            var i = 0;

            if (Ci.Properties != null)
            {
                foreach (var property in Ci.Properties)
                {
                    if (property.values != null)
                    {
                        foreach (var value in property.values)
                        {
                            if (value.baseproperties != null)
                            {
                                foreach (var baseProperty in value.baseproperties)
                                {
                                    // Once more base properties exist than boxes (i reaches
                                    // CacheSize), ElementAtOrDefault gives null and the method
                                    // returns here, which also skips the hiding loop below.
                                    if (!(dynamicWrapLayout.Items.ElementAtOrDefault(i) is GroupBox parent)) return;

                                    parent.Visible = true;

                                    // A property with base properties "Room" and "Floor" gives
                                    // titles "Location/Room" and "Location/Floor"; with only one
                                    // base property the title is just "Location".
                                    parent.Text = value.baseproperties.Count > 1 ? property.name + "/" + baseProperty.name : property.name;
                                    var label = parent.Content as GridLabel;
                                    var value2 = await GetBasePropValue(property, baseProperty, cancelToken);
                                    label.Text = value2 != null ? value2.ToString() : null;
                                    
                                    i++;
                                    cancelToken.ThrowIfCancellationRequested();
                                }
                            }
                        }
                    }
                }
            }

            // Boxes filled on an earlier call stay visible unless hidden here; with 3 boxes
            // filled, items 3 through 49 are hidden.
            for (var j = i; j < CacheSize; j++)
            {
                dynamicWrapLayout.Items.ElementAtOrDefault(j).Visible = false;
            }
        }

        private async Task<object> GetBasePropValue(CustomProperty property, CustomProperty.BaseProperty baseProperty, CancellationToken cancelToken)
        {
            List<InovaObject> dataSet = null;

            bool cached;
            lock (dataSetCache)
            {
                // A key stored with a null list still counts as cached, so an offline API path is
                // not retried later.
                cached = dataSetCache.TryGetValue(baseProperty.id, out dataSet);
            }

            if (!cached)
            {
                // Only type ids 10 and 13 load a data set; any other type leaves dataSet null and
                // caches nothing.
                switch (baseProperty.type_id)
                {
                    case 10:
                        await Task.Run(() =>
                        {
                            if (!CustomProperty.IsOfflineApi(baseProperty.ApiPath, baseProperty.apipath_id))
                            {
                                // When the API is offline, dataSet stays null and that null is
                                // what gets cached.
                                dataSet = CustomProperty.GetApiDataSet(baseProperty.apipath_id, baseProperty.ApiPath, baseProperty.apipath_params);
                            }

                            lock (dataSetCache)
                            {
                                dataSetCache[baseProperty.id] = dataSet;
                            }
                        });
                        break;
                    case 13:
                        await Task.Run(() =>
                        {
                            // The list starts with an empty entry with id 0, ahead of the enum
                            // values.
                            dataSet = new List<InovaObject>
                            {
                                new InovaObject
                                {
                                    id = 0,
                                    value = ""
                                }
                            };

                            // Only enum values marked in_use for this base property's enum are
                            // added, in query order.
                            var results = PrilatixRepository.Query<CustomEnumVal>("SELECT * FROM CustomEnumVal WHERE enum_id = ? AND in_use = ?", baseProperty.customenum_id, true).Select(arg =>
                            {
                                return new InovaObject
                                {
                                    id = arg.id,
                                    value = arg.name
                                };
                            }).ToList();

                            if (results != null)
                            {
                                dataSet.AddRange(results);
                            }

                            lock (dataSetCache)
                            {
                                dataSetCache[baseProperty.id] = dataSet;
                            }
                        });
                        break;
                }
            }

            // Checked after any load, so a cancelled call still fills the cache but produces no
            // value.
            cancelToken.ThrowIfCancellationRequested();

            return Ci.GetValue(baseProperty.type_id, property.id, baseProperty.id, dataSet, null);
        }

        private void InitControls()
        {
            dynamicWrapLayout = new DynamicWrapLayout(150)
            {
                Spacing = new Size(5, 5)
            };

            scrollable = new Scrollable
            {
                Style = "preview",
                Content = dynamicWrapLayout
            };

            Content = scrollable;

            for (var i = 0; i < CacheSize; i++)
            {
                var groupBox = new GroupBox
                {
                    Style = "preview",
                    Font = FormHelper.SansProRegular,
                    Content = new GridLabel(30)
                    {
                        Font = FormHelper.VerdanaFont9
                    }
                };

                dynamicWrapLayout.Items.Add(groupBox);
            }
        }
    }
}
