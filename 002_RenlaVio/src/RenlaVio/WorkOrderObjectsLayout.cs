/*
 * Loads and posts the device list of one work order. SyncObject fetches the devices already linked
 * to the order and groups them by main group name. It then loads the candidate devices for the
 * order's company, drops those already linked, and flattens the groups into one list. On Mac that
 * list gets a header entry per group. SyncObject then marks the data as downloaded and refreshes
 * the UI, or only refreshes the UI when offline. Post sends the full linked-device list back to
 * the work order endpoint.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Prilatix;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using Eto.Forms;

namespace RenlaVio
{
	public class WorkOrderObjectsLayout:BaseObjectLayout<WorkOrder>
	{
		public WorkOrderObjectsLayout(string title, WorkOrder o) : base(title, o) { }
        /// <summary>
        /// Intentionally empty; this layout adds devices only through its device lists.
        /// </summary>
        public override void AddSupply(DeviceObject device) { }
        public override ValroRo.InovaMsg Post()
        {
            // Carries the order's id, its UPDATED_AT value and every linked device in a single
            // payload.
            var od = new IdDevices(Object.UPDATED_AT) { id = Object.id, devices = devicesAll };
            return ApiPortal.PostObject<int>($"api/workorder/{Object.id}", od).Msg;
        }

        public override void SyncObject()
        {
            if (InternetAccess.HasInternetAccess)
            {
                // Runs on the thread pool and is not awaited, so SyncObject returns before the
                // data has arrived.
                Task.Factory.StartNew(() =>
                {
                    // top part
                    devicesAll = ApiPortal.Get<WorkOrderDevices>($"api/workorder/{Object.id}/devices").objectRelations;
                    objects = new Dictionary<string, List<DeviceObject>>();
                    // Devices are bucketed by maingroup_name, and a new group is created on the
                    // first device that names it.
                    foreach (var iDeviceObject in devicesAll)
                    {
                        if (!objects.ContainsKey(iDeviceObject.maingroup_name))
                        {
                            objects.Add(iDeviceObject.maingroup_name, new List<DeviceObject>());
                        }
                        objects[iDeviceObject.maingroup_name].Add(iDeviceObject);
                    }

                    // These ids of already-linked devices filter them out of the selectable list
                    // below.
                    var devicesTemp = devicesAll.Select(arg => arg.id).ToList();
                    // bottom part
                    var company = 0;
                    try
                    {
                        // If the request lookup throws, the company stays 0 and the query still
                        // runs.
                        company = PrilatixRepository.GetItem<Request>(Object.request_id).id_company;
                    }
                    catch { }
                    // Main group ids from the global settings are joined with commas, so the ids 3
                    // and 5 become maingroupIds=3,5.
                    var extra =
                        $"?all-routes=true&maingroupId=0&maingroupIds={string.Join(",", PrilatixApp.Config.GlobalSettings.request.device.maingroup)}&company={company}&excludedCategoryId=9&fieldset=list&moduleCode=workorder";

                    selectableDevicesAll = ApiPortal.GetList<DeviceObject>($"api/cmdb/ci/pg:1/pp:all/{extra}")
                        .Where(arg => !devicesTemp.Contains(arg.id)).ToList();

                    // A placeholder group keeps the list from being empty when the order has no
                    // devices.
                    if (objects.Count() == 0)
                    {
                        objects.Add(Language.Translate("cm_no_items_filter"), new List<DeviceObject>());
                    }

                    list = new List<DeviceObject>();
                    foreach (var outer in objects)
                    {
                        // On Mac each group gets a header entry with id -1 and IsGroup set. Groups
                        // A with two devices and B with one give five entries there and three
                        // elsewhere.
                        if (PrilatixApplication.PrilatixInstance.GetPlatform == Platform.Mac)
                        {
                            list.Add(new DeviceObject()
                            {
                                id = -1,
                                name = outer.Key,
                                IsGroup = true
                            });

                        }
                        foreach (var inner in outer.Value)
                        {
                            list.Add(inner);
                        }
                    }

                    // Set before RefreshUI so the refresh sees the loaded data.
                    downloaded = true;
                    RefreshUI();
                });
            }
            else
            {
                RefreshUI();
            }
        }
    }
}
