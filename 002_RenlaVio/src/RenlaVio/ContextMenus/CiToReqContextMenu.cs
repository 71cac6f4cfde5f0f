/*
 * Builds and shows a context menu that lists the requests linked to a configuration item and lets
 * the user open each one. Each request entry becomes a submenu of the requests related to it.
 * Those related requests come from one repository query per entry, and both menu levels open their
 * target through NavigateToRequest. OpenCIRequests is the entry point. The overload without a CI
 * skips the menu and opens the request directly when there is exactly one and it has no related
 * requests. The overload with a CI adds an entry for the CI itself at the top.
 */
using Prilatix;
using RenlaVio.Controls;
using Eto.Drawing;
using Eto.Forms;
using System;
using System.Collections.Generic;

namespace RenlaVio.ContextMenus
{
    public class CiToReqContextMenu : ContextMenu
    {
        /// <summary>
        /// Shared by every instance and static method here; the CI entry, NavigateToRequest and
        /// NavigateToCi all open objects through it.
        /// </summary>
        static v2.Services.NavigationService navigationService = new RenlaVio.v2.Services.NavigationService();
        static NavigationService navigationServiceOld = new NavigationService();

        public CiToReqContextMenu(List<RequestToCIRelations> relations, CmdbCi ci = null)
        {
            // With a CI, the menu gets a leading entry that opens the CI itself, followed by a
            // separator.
            if (ci != null)
            {
                Command command = new Command((sender, e) =>
                {
                    navigationService.OpenObject<CmdbCi>(ci, true);
                })
                {
                    MenuText = ci.id.ToString() + ": " + ci.name,
                    Enabled = true

                };
                Items.Add(command, 0);
                Items.Add(new SeparatorMenuItem() { });
            }

            // A disabled command with an empty handler, so it shows as a header that cannot be
            // clicked, above the request list.
            Command label = new Command((sender, e) =>
            {
                return;
            })
            {
                MenuText = Language.Translate("prilatix_request_lbl"),
                Enabled = false
            };
            Items.Add(label, 0);
            Items.Add(new SeparatorMenuItem() { });

            // Each iteration captures its own item, so every entry's lambdas open that entry's
            // request_id.
            foreach (var item in relations)
            {
                ClickableSubMenuItem req = new ClickableSubMenuItem()
                {
                    Text = item.Header + ": " + item.req_title,
                    Enabled = true,
                    Command = new Command((sender, e) =>
                    {
                        NavigateToRequest(item.request_id);
                    }), CommandParameter = item.request_id, Trim = false
                };

                // Raising Validate on the entry runs the same command, so the entry itself opens
                // its request even though it also carries a submenu.
                req.Validate += (s,e) => {
                    req.Command.Execute(null);
                };

                // The first placeholder fills source_req_id and the other two match the request on
                // either side of the relation. The datetime tests keep only rows whose three
                // deletion timestamps still equal the minimum DateTime value.
                List<RequestToRequestRelations> rel = PrilatixRepository.Query<RequestToRequestRelations>(@"SELECT RequestToRequestRelations.*, ? as source_req_id FROM RequestToRequestRelations " +
                " WHERE (RequestToRequestRelations.request_id = ? OR RequestToRequestRelations.related_request_id = ?) AND " +
                " datetime(deleted_at) = datetime('0001-01-01 00:00:00') AND datetime(req_deleted_at) = datetime('0001-01-01 00:00:00') "+
                " AND datetime(relation_from_request_deleted_at) = datetime('0001-01-01 00:00:00')", item.request_id, item.request_id, item.request_id);

                // Only requests with at least one live relation get a submenu, headed by a
                // disabled caption and a separator.
                if (rel != null && rel.Count > 0)
                {
                    Command workAround = new Command((sender, e) =>
                    {
                        return;
                    })
                    {
                        MenuText = Language.Translate("request_to_request_relations"),
                        Enabled = false,
                    };
                    req.Items.Add(workAround, 0);
                    req.Items.Add(new SeparatorMenuItem() { Style = "prilatix" });
                    foreach (var subItem in rel)
                    {
                        ClickableSubMenuItem requestRelation = new ClickableSubMenuItem()
                        {
                            Text = subItem.ReqName,
                            Command = new Command((sender, e) =>
                            {
                                // Opens the request on the other side of the relation from the
                                // current request.
                                NavigateToRequest(subItem.related_request_id == item.request_id ? subItem.request_id : subItem.related_request_id);
                            })
                        };
                        req.Items.Add(requestRelation);
                    }
                }

                Items.Add(req);
            }
        }

        public static async void OpenCIRequests(List<RequestToCIRelations> relations)
        {
            // With one request and no related requests, the request is opened straight away; every
            // other case, including an empty list, falls through to the menu.
            if (relations.Count == 1)
            {
                var item = relations[0];
                List<RequestToRequestRelations> rel = PrilatixRepository.Query<RequestToRequestRelations>(@"SELECT RequestToRequestRelations.*, ? as source_req_id FROM RequestToRequestRelations " +
                " WHERE (RequestToRequestRelations.request_id = ? OR RequestToRequestRelations.related_request_id = ?) AND " +
                " datetime(deleted_at) = datetime('0001-01-01 00:00:00') AND datetime(req_deleted_at) = datetime('0001-01-01 00:00:00') " +
                " AND datetime(relation_from_request_deleted_at) = datetime('0001-01-01 00:00:00')", item.request_id, item.request_id, item.request_id);

                if (rel == null || rel.Count == 0)
                {
                    NavigationService navigationService = new NavigationService();
                    var navigationServiceNew = new v2.Services.NavigationService();
                    // Uses the same lookup-then-open rule as NavigateToRequest: a web page when
                    // the request is not found locally, the object view otherwise.
                    var req = PrilatixRepository.GetItem<Prilatix.Request>(item.request_id);
                    if (req == null)
                    {
                        navigationServiceNew.OpenWebPage("?env_hsm=1/#!/prilatix/request/" + item.request_id.ToString() + "?direct_link=true", "");
                    }
                    else
                    {
                        await navigationServiceNew.OpenObject<Prilatix.Request>(req, true);
                    }
                    return;
                }
            }

            new CiToReqContextMenu(relations).Show();
        }

        public static void OpenCIRequests(List<RequestToCIRelations> relations, CmdbCi ci)
        {
            // An empty relation list also opens the CI directly.
            if (relations.Count == 0)
            {
                NavigateToCi(ci);
            }
            new CiToReqContextMenu(relations, ci).Show();
        }

        /// <summary>
        /// Looks the request up in the local repository. When it is not there, opens the request's
        /// web page with direct_link set; otherwise opens the request object.
        /// </summary>
        private static async void NavigateToRequest(int id)
        {
            var req = PrilatixRepository.GetItem<Prilatix.Request>(id);
            if(req == null)
            {
                navigationService.OpenWebPage("?env_hsm=1/#!/prilatix/request/" + id.ToString() + "?direct_link=true", "");
            }
            else
            {
                await navigationService.OpenObject<Prilatix.Request>(req, true);
            }
        }

        private static async void NavigateToCi(CmdbCi ci)
        {
            await navigationService.OpenObject<CmdbCi>(ci, true);
        }
    }
}
