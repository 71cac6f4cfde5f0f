/*
 * Manages the devices attached to a service request and the devices that can still be added to it.
 * SyncObject loads the attached devices on a background task and groups them by main group name.
 * It flattens them into the list that RightClick indexes, and queries the selectable devices using
 * category-area or global filters. Post sends the full device and supply lists back, tagged with
 * the request's UPDATED_AT. The context menu can mark a device deleted and save, or open the
 * supply dialog, which resyncs after saving.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using Prilatix;
using Eto.Drawing;
using Eto.Forms;
using ValroRo;
using Newtonsoft.Json;

namespace RenlaVio
{
    public class ReqObjectLayout : BaseObjectLayout<Request>
    {
        public ReqObjectLayout(string title, Request o) : base(title, o)
        {
        }

        /// <summary>
        /// Opens a non-modal dialog with the current supply choices and the device it was opened
        /// for. Pressing save in the dialog reloads the device data through SyncObject.
        /// </summary>
        public override void AddSupply(DeviceObject device)
        {
            var dialogAddDevices = new DialogAddDevices<Request>(Layout, Object, selectableSuppliesAll, device);
            dialogAddDevices.SavePressed += new EventHandler((object sender2, EventArgs e2) =>
            {
                SyncObject();
                return;
            });
            dialogAddDevices.ShowInTaskbar = false;
            dialogAddDevices.ShowActivated = true;
            dialogAddDevices.Show();
        }

        /// <summary>
        /// The payload carries the request id, every device and every supply, and passes UPDATED_AT
        /// to its constructor. Only the message part of the response is returned.
        /// </summary>
        public override InovaMsg Post()
        {
            var req = new RequestDevices(Object.UPDATED_AT)
            {
                id_req = Object.id,
                devices = devicesAll,
                supplies = suppliesAll
            };
            return ApiPortal.PostObject<int>("api/request/" + Object.id, req).Msg;
        }

        /// <summary>
        /// The position indexes the flattened list, so on Mac it can also point at a group header
        /// row. An index that is out of range throws and is logged. The device name is added as a
        /// disabled first entry so the menu shows which item it acts on.
        /// </summary>
        public override void RightClick(int position)
        {
            try
            {
                DeviceObject obj      = list[position];
                ContextMenu  popupMenu = new ContextMenu();
                popupMenu.Items.Add(new Command(new EventHandler<EventArgs>((object sender2, EventArgs e2) =>
                {
                    popupMenu.Dispose();
                    return;
                }))
                { MenuText = obj.name, Enabled = false }, 0);
                popupMenu.Items.Add(new Command(new EventHandler<EventArgs>((object sender2, EventArgs e2) =>
                {
                    // Deleting only sets the flag and saves the request; the row is removed from
                    // the list on the next sync.
                    obj.deleted = true;
                    SaveObject();
                }))
                { MenuText = Language.Translate("req_device_delete"), Enabled = true }, 0);
                // Supply entry is offered only when the device's category_id is not 11 and
                // supplies are enabled in the global request settings.
                if (obj.category_id != 11 && PrilatixApp.Config.GlobalSettings.request.supply != null &&
                    PrilatixApp.Config.GlobalSettings.request.supply.enabled)
                {
                    popupMenu.Items.Add(new Command(new EventHandler<EventArgs>((object sender2, EventArgs e2) =>
                    {
                        AddSupply(obj);
                        SyncObject();
                    }))
                    { MenuText = Language.Translate("request_supply_add"), Enabled = true }, 0);
                }
                popupMenu.Show();
            }
            catch (Exception e)
            {
                PrilatixLogger.Log(MethodBase.GetCurrentMethod().DeclaringType + "/" + MethodBase.GetCurrentMethod().Name, e);
            }
        }

        /// <summary>
        /// Offline, the view is only redrawn from the data already loaded. Online, all loading runs
        /// on a background task and redraws when it finishes.
        /// </summary>
        public override void SyncObject()
        {
            if (InternetAccess.HasInternetAccess)
            {
                Task.Factory.StartNew(() =>
                {
                    devicesAll = ApiPortal.GetList<DeviceObject>("api/request/" + Object.id + "/devices");
                    objects    = new Dictionary<string, List<DeviceObject>>();
                    // Devices are bucketed by maingroup_name, and each bucket is created on the
                    // first device that names it.
                    foreach (var device in devicesAll)
                    {
                        if (!objects.ContainsKey(device.maingroup_name))
                        {
                            objects.Add(device.maingroup_name, new List<DeviceObject>());
                        }
                        objects[device.maingroup_name].Add(device);
                    }
                    // The ids of attached devices are kept so they can be removed from the
                    // selectable results later.
                    var devicesTemp = devicesAll.Select(arg => arg.id).ToList();
                    var branchId    = "";
                    if (Object.branch_id > 0)
                    {
                        branchId = "&branchId=" + Object.branch_id;
                    }
                    GlobalSettings.Request.CatArea.Enums.Item.Settings first = null;
                    // A second-level category area takes precedence over the first-level one. When
                    // no enum entry matches, FirstOrDefault yields null and reading .settings
                    // throws. The empty catch then leaves first null, and the global device
                    // filters are used.
                    if (Object.cat_area_2nd_id > 0)
                    {
                        try
                        {
                            first = JsonConvert.DeserializeObject<GlobalSettings.Request.CatArea.Enums.Item.Settings>(PrilatixApp.Config.GlobalSettings.request.enumCatAreas2nd.enumList.enums
                                .FirstOrDefault(arg => arg.id == Object.cat_area_2nd_id).settings);
                        }
                        catch
                        {
                        }
                    }
                    else if (Object.cat_area_id > 0)
                    {
                        try
                        {
                            first = JsonConvert.DeserializeObject<GlobalSettings.Request.CatArea.Enums.Item.Settings>(PrilatixApp.Config.GlobalSettings.request.enumCatAreas.enumList.enums
                                .FirstOrDefault(arg => arg.id == Object.cat_area_id).settings);
                        }
                        catch
                        {
                        }
                    }
                    string maingroupIds;
                    string typeIds;
                    // A deviceStatus of 3 sends 0 for both id filters. A status of 1 or 2 uses the
                    // area's own main groups and allowed types. Any other value, or no settings at
                    // all, uses the global request device lists.
                    if (first != null && first.deviceStatus == 3)
                    {
                        maingroupIds = "&maingroupIds=0";
                        typeIds      = "&typeIds=0";
                    }
                    else if (first != null && (first.deviceStatus == 1 || first.deviceStatus == 2))
                    {
                        maingroupIds = "&maingroupIds=" + string.Join(",", first.maingroups);
                        typeIds      = "&typeIds=" + string.Join(",", first.GetAllowedTypes());
                    }
                    else
                    {
                        maingroupIds = "&maingroupIds=" + string.Join(",", PrilatixApp.Config.GlobalSettings.request.device.maingroup);
                        typeIds      = "&typeIds=" + string.Join(",", PrilatixApp.Config.GlobalSettings.request.device.GetAllowedTypes());
                    }
                    // Example: branch 4, main groups [1,2] and types [5] give
                    // "...&branchId=4&maingroupIds=1,2&typeIds=5&company=..." followed by the
                    // fixed excluded category and module parameters.
                    var query = "?all-routes=true&isNotGlobal=&isNotGlobalSettings=true" + branchId + maingroupIds +
                                typeIds + "&company=" + Object.id_company + "&excludedCategoryId=9&fieldset=list&moduleCode=request";
                    // All pages are requested in one call, and devices already attached are
                    // dropped from the result.
                    selectableDevicesAll = ApiPortal.GetList<DeviceObject>("api/cmdb/ci/pg:1/pp:all/" + query).Where(arg => !devicesTemp.Contains(arg.id)).ToList();
                    // A request with no devices still gets one empty group labelled with the
                    // translated no-items text.
                    if (objects.Count() == 0)
                    {
                        objects.Add(Language.Translate("cm_no_items_filter"), new List<DeviceObject>());
                    }

                    // On Mac, a header row with id -1 and IsGroup set goes before each group's
                    // devices. On other platforms the list holds only devices.
                    list = new List<DeviceObject>();
                    foreach (KeyValuePair<string, List<DeviceObject>> os in objects)
                    {
                        if (PrilatixApplication.PrilatixInstance.GetPlatform == Platform.Mac)
                        {
                            list.Add(new DeviceObject() { id = -1, name = os.Key, IsGroup = true });
                        }
                        foreach (var item in os.Value)
                        {
                            list.Add(item);
                        }
                    }

                    downloaded = true;
                    RefreshUI();
                    return;
                });
            }
            else
            {
                RefreshUI();
            }
        }
    }
}
