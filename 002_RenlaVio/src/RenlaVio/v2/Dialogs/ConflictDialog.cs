/*
 * The dialog is built in the constructor. Only after it has loaded does it fetch the server copy
 * and compare both copies on a worker thread, filling the shared conflicts list that the grid
 * shows. Each Conflict carries a closure that writes either side's value into the server object
 * held by managerServer. The resolve step only runs those closures, marks that object as edited
 * and saves it through CmdbService. The resolve button stays disabled until loading succeeds, and
 * a failed save leaves the dialog open with its message so the user can try again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Eto.Drawing;
using Eto.Forms;
using Newtonsoft.Json;
using Prilatix;
using RenlaVio.Controls;
using RenlaVio.v2.Controls;
using RenlaVio.v2.Services;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.v2.Dialogs
{
    /// <summary>
    /// Settles a configuration item whose sending failed on a conflict: the server copy is fetched
    /// and every enabled field (object field or custom property value) that differs from the
    /// local copy is listed with both values. The user keeps the local value (the default) or the
    /// server's per field; the merged server copy is then saved and sent again.
    /// </summary>
    public class ConflictDialog : TransparentDialog
    {
        /// <summary>
        /// Filled on the worker thread during loading and bound to the grid only after that work
        /// ends, so the grid never sees a half-built list.
        /// </summary>
        private readonly List<Conflict> conflicts = new List<Conflict>();
        private readonly CmdbCi local;
        private readonly CmdbService service = new CmdbService();
        private GridView gridView;
        /// <summary>
        /// Null until loading succeeds; resolve checks it and does nothing before then.
        /// </summary>
        private CmdbCiManager managerServer;
        private Label messageLbl;
        private RoundedImageButton resolveButton;

        public ConflictDialog(CmdbCi ci, int width)
        {
            local = ci;
            InitLayout();
            // Width follows the caller but never drops below 400: 300 gives 400, and 650 stays
            // 650.
            ClientSize = new Size(Math.Max(width, 400), 500);
        }

        /// <summary>
        /// LoadConflicts catches its own exceptions and shows them in the label, as nothing awaits
        /// this override.
        /// </summary>
        protected override async void OnLoadComplete(EventArgs e)
        {
            base.OnLoadComplete(e);
            await LoadConflicts();
        }

        private void InitLayout()
        {
            gridView = new GridView
            {
                AllowMultipleSelection = false,
                GridLines = GridLines.Horizontal
            };
            gridView.Columns.Add(new GridColumn
            {
                HeaderText = Language.Translate("conflict_field_lbl"),
                DataCell = new TextBoxCell { Binding = Binding.Property((Conflict c) => c.Title) },
                Width = 200
            });
            gridView.Columns.Add(new GridColumn
            {
                HeaderText = Language.Translate("conflict_local_value_lbl"),
                DataCell = new TextBoxCell { Binding = Binding.Property((Conflict c) => c.LocalText) },
                Expand = true
            });
            gridView.Columns.Add(new GridColumn
            {
                HeaderText = Language.Translate("conflict_server_value_lbl"),
                DataCell = new TextBoxCell { Binding = Binding.Property((Conflict c) => c.ServerText) },
                Expand = true
            });
            gridView.Columns.Add(new GridColumn
            {
                HeaderText = Language.Translate("conflict_keep_local_lbl"),
                DataCell = new CheckBoxCell { Binding = Binding.Property((Conflict c) => c.UseLocal).Convert(v => (bool?)v, v => v ?? false) },
                Editable = true,
                Width = 120
            });

            messageLbl = new Label
            {
                Font = FormHelper.PoppinsItalic,
                TextColor = PrilatixColors.Text2,
                Wrap = WrapMode.Word
            };
            resolveButton = new RoundedImageButton(4, false)
            {
                BackgroundColor = PrilatixColors.AccentColor,
                TextColor = Colors.White,
                Text = Language.Translate("resolve_conflict"),
                Height = 30,
                Cursor = Cursors.Pointer,
                Enabled = false
            };
            resolveButton.Clicked += ResolveButton_Clicked;

            SetDialogContent(Language.Translate("resolve_conflict") + " - " + local.Text, gridView, messageLbl, resolveButton);
        }

        /// <summary>
        /// Builds the managers of both copies, as the automatic resolving does, and lists the
        /// differing fields. Disabled and read-only fields are left as the server has them.
        /// </summary>
        private async Task LoadConflicts()
        {
            messageLbl.Text = Language.Translate("prilatix_loading_lbl");
            try
            {
                // A null result means the object could not be fetched; the button then stays
                // disabled.
                var server = await service.Get(local.id);
                if (server == null)
                {
                    messageLbl.Text = Language.Translate("prilatix_error_loading_object");
                    return;
                }

                // Building and initialising both managers and comparing runs off the UI thread;
                // the grid, label and button are touched only after the await.
                await Task.Run(() =>
                {
                    managerServer = new CmdbCiManager(server);
                    var managerLocal = new CmdbCiManager(local);
                    managerServer.BulkInit();
                    managerLocal.BulkInit();
                    AddObjectConflicts(managerServer, managerLocal);
                    AddPropertyConflicts(managerServer, managerLocal);
                });

                gridView.DataStore = conflicts;
                messageLbl.Text = null;
                resolveButton.Enabled = true;
            }
            catch (Exception ex)
            {
                messageLbl.Text = ex.Message;
            }
        }

        private static FormCell FindCell(ObjectBaseManager manager, string key)
        {
            // Searches every group of cells for the first with this key; a null manager or cell
            // map gives null.
            return manager?.Cells?.SelectMany(arg => arg.Value)?.FirstOrDefault(arg => arg.key == key);
        }

        private static bool IsEditable(FormCell cell)
        {
            // A cell counts only when it is enabled and its ReadOnly delegate, if set, returns
            // false when called with false.
            return cell.IsEnabled && !(cell.ReadOnly != null && cell.ReadOnly(false));
        }

        private void AddObjectConflicts(CmdbCiManager managerServer, CmdbCiManager managerLocal)
        {
            var server = managerServer.ci;
            // Only read-write properties are taken, so every listed field can be written back by
            // Apply.
            foreach (PropertyInfo prop in server.GetType().GetProperties().Where(arg => arg.CanRead && arg.CanWrite))
            {
                // The server's form is asked first; a field known only to the local form still
                // counts.
                var cell = FindCell(managerServer, prop.Name) ?? FindCell(managerLocal, prop.Name);
                if (cell == null || !IsEditable(cell))
                {
                    continue;
                }
                var serverValue = prop.GetValue(server);
                var localValue = prop.GetValue(local);
                // Values are compared through their JSON text with quotes removed, so the string
                // "abc" reads abc, and two nulls both read null and match.
                var serverStr = JsonConvert.SerializeObject(serverValue)?.Replace("\"", "");
                var localStr = JsonConvert.SerializeObject(localValue)?.Replace("\"", "");
                if (serverStr == localStr)
                {
                    continue;
                }
                conflicts.Add(new Conflict
                {
                    Title = cell.Title,
                    LocalText = localStr,
                    ServerText = serverStr,
                    Apply = useLocal => prop.SetValue(server, useLocal ? localValue : serverValue)
                });
            }
        }

        private void AddPropertyConflicts(CmdbCiManager managerServer, CmdbCiManager managerLocal)
        {
            var server = managerServer.ci;
            if (server.Properties == null)
            {
                return;
            }
            foreach (CustomProperty prop in server.Properties)
            {
                foreach (CustomProperty.Value value in prop.values)
                {
                    foreach (var baseProperty in value.baseproperties)
                    {
                        // Finds the local base property down the same path of ids: property, then
                        // value, then base property; null when any level is missing locally.
                        var localBaseProperty = local.Properties?.Where(arg => arg.id == prop.id)?.Select(arg => arg.values)?.FirstOrDefault()?.Where(arg => arg.id == value.id)?.SelectMany(arg => arg.baseproperties)?.FirstOrDefault(arg => arg.id == baseProperty.id);
                        // The cell key joins both ids, so property 12 with base property 3 gives
                        // "12_3".
                        var key = prop.id + "_" + baseProperty.id;
                        var serverCell = FindCell(managerServer, key);
                        var localCell = FindCell(managerLocal, key);
                        var cell = serverCell ?? localCell;
                        if (cell == null || !IsEditable(cell))
                        {
                            continue;
                        }
                        // Texts come from each cell's StrValue on its view when one is set,
                        // otherwise from the raw value as JSON; a missing local value serializes
                        // to "null".
                        var serverStr = serverCell?.StrValue != null ? serverCell.StrValue(serverCell.View) : JsonConvert.SerializeObject(baseProperty.value);
                        var localStr = localCell?.StrValue != null ? localCell.StrValue(localCell.View) : JsonConvert.SerializeObject(localBaseProperty?.value);
                        if (serverStr == localStr)
                        {
                            continue;
                        }
                        var serverValue = baseProperty.value;
                        var localValue = localBaseProperty?.value;
                        conflicts.Add(new Conflict
                        {
                            Title = cell.Title,
                            LocalText = localStr,
                            ServerText = serverStr,
                            Apply = useLocal => baseProperty.value = useLocal ? localValue : serverValue
                        });
                    }
                }
            }
        }

        private async void ResolveButton_Clicked(object sender, EventArgs e)
        {
            if (managerServer == null)
            {
                return;
            }
            // Disabled first so a second click cannot save twice while the save is awaited; it is
            // enabled again only on failure.
            resolveButton.Enabled = false;
            foreach (var conflict in conflicts)
            {
                // Unticked rows write the server value back, which leaves those fields as fetched.
                conflict.Apply(conflict.UseLocal);
            }

            var merged = managerServer.ci;
            // These flags are set on the server copy, not on local, which is only read here.
            merged.mobile_sync = Enums.ObjectStatus.Edited;
            merged.auto_sync_failed = false;
            var result = await service.Save(merged);
            if (result.Success)
            {
                Close();
                return;
            }
            messageLbl.Text = result.Message;
            resolveButton.Enabled = true;
        }

        /// <summary>
        /// One differing field; Apply writes the chosen value into the server copy.
        /// </summary>
        private class Conflict
        {
            public string Title { get; set; }
            public string LocalText { get; set; }
            public string ServerText { get; set; }
            public bool UseLocal { get; set; } = true;
            /// <summary>
            /// Set by the two add methods; resolve calls it with UseLocal.
            /// </summary>
            public Action<bool> Apply { get; set; }
        }
    }
}
