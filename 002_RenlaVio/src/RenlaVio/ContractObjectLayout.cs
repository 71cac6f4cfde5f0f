/*
 * Keeps the device list linked to a contract. SyncObject loads the contract's devices from the API
 * on a background task, groups them by main group name into a flat display list, and loads the
 * devices that can still be selected. AddSupply opens a dialog, and saving it runs the sync again.
 * Post sends the whole device list back.
 */
using System;
using Prilatix;
using System.Linq;
using System.Collections.Generic;
using Eto.Forms;

namespace RenlaVio
{
	public class ContractObjectLayout : BaseObjectLayout<Contract>
	{
		public ContractObjectLayout(string title, Contract o) : base(title, o) { }
        public override void AddSupply(DeviceObject device)
        {
            DialogAddDevices<Contract> dialog = new DialogAddDevices<Contract>(this.Layout, this.Object, this.selectableSuppliesAll, device);
            // Re-syncing after save reloads both lists, so newly linked devices stop being offered
            // for selection.
            dialog.SavePressed += (sender2, e2) =>
            {
                this.SyncObject();
            };
            dialog.ShowInTaskbar = false;
            dialog.ShowActivated = true;
            dialog.Show();
        }


        public override ValroRo.InovaMsg Post() {
			// The full devicesAll list is sent, together with the contract's UPDATED_AT.
			ContractDevices t = new ContractDevices(Object.UPDATED_AT) { id_rc = Object.id, devices = devicesAll };
			var response = ApiPortal.PostObject<int>("api/contract/" + Object.id.ToString(), t);
			return response.Msg;
		}

		public override void SyncObject() {
			if (InternetAccess.HasInternetAccess) {
                System.Threading.Tasks.Task.Factory.StartNew(() => {
                    devicesAll = ApiPortal.GetList<DeviceObject>("api/contract/" + Object.id + "/devices");
                    objects = new Dictionary<string, List<DeviceObject>>();
                    foreach (var eqp in devicesAll) {
                        if (!objects.ContainsKey(eqp.maingroup_name)) {
                            objects.Add(eqp.maingroup_name, new List<DeviceObject>());
                        }
                        objects[eqp.maingroup_name].Add(eqp);
                    }
                    // Devices for selection
                    var devicesTemp = devicesAll.Select(arg => arg.id).ToList();
                    // Candidates whose id is already in devicesTemp are dropped, so a linked
                    // device cannot be offered twice.
                    this.selectableDevicesAll = ApiPortal.GetList<DeviceObject>("api/cmdb/ci/pg:1/pp:all/" + "?all-routes=true&maingroupId=0&maingroupIds=" + string.Join(",", PrilatixApp.Config.GlobalSettings.contract.device.maingroup) + "&company=" + Object.id_company + "&excludedCategoryId=" + 9 + "&fieldset=list"+ "&moduleCode=contract").Where(arg => { return !(devicesTemp.Contains(arg.id)); }).ToList();
                    // With no devices, one translated placeholder group with an empty list is
                    // added, so the view shows a heading instead of nothing.
                    if (objects.Count() == 0) {
                        objects.Add(Language.Translate("cm_no_items_filter"), new List<DeviceObject>());
                    }
                    list = new List<DeviceObject>();
                    foreach (KeyValuePair<string, List<DeviceObject>> th in objects) {
                        // On Mac, a header row with id -1 and IsGroup set goes before each group's
                        // devices.
                        if (PrilatixApplication.PrilatixInstance.GetPlatform == Platform.Mac) { // Mac Treeview hack
                            list.Add(new DeviceObject() { id = -1, name = th.Key, IsGroup = true });
                        }
                        foreach (var contact in th.Value) {
                            list.Add(contact);
                        }
                    }
                    // The flag is set only after every list is rebuilt, just before RefreshUI.
                    this.downloaded = true;
                    this.RefreshUI();
                });
			} else {
                this.RefreshUI();
            }
		}
	} 
}
