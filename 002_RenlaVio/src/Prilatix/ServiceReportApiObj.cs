/*
 * Models the service report document for a task and builds it. Get fetches the server version when
 * online and appends fills that exist only locally. Offline it assembles the whole document from
 * local tables for the task, the vendor company, the request, the customer and the place, then
 * adds every fill. Each fill becomes a Fulfillment with its materials and signature, and its
 * materials and description are also collected into the footer. The Out classes carry labelled
 * display fields, and Get(string) reads a dotted property path.
 */
using Newtonsoft.Json;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Prilatix
{
    public class ServiceReportApiObj
    {
        public class Address
        {
            public string city { get; set; }
            public string country { get; set; }
            public string email { get; set; }
            public string fax { get; set; }
            public string full { get; set; }
            public string mobile { get; set; }
            public string name { get; set; }
            public string phone { get; set; }
            public string street { get; set; }
            public string zip { get; set; }
        }

        public class Company
        {
            public int id { get; set; }
            public string name { get; set; }
        }

        public class Footer
        {
            public string fulfillments { get; set; }
            public List<Material> materials { get; set; }
        }

        public class Fulfillment
        {
            public DateTime date_end { get; set; }

            public DateTime date_start { get; set; }
            public string description { get; set; }
            public string duration { get; set; }
            public int duration_sec { get; set; }
            public int id { get; set; }
            public List<Material> materials { get; set; }
            public int num { get; set; }
            public PlaceTravel place_travel { get; set; }
            public Signature signature { get; set; }
            public string technician { get; set; }

            /// <summary>
            /// Returns an empty string when there is no signature data. Otherwise returns an img
            /// tag with a Base64 data URI at height 30, using the stored extension or png by
            /// default.
            /// </summary>
            public string EncodeSignatureHtml()
            {
                if (signature == null || string.IsNullOrEmpty(signature.bin))
                {
                    return "";
                }
                else
                {
                    var ext = "png";
                    if (!string.IsNullOrEmpty(signature.ext))
                    {
                        ext = signature.ext;
                    }
                    return "<img src=\"data: image/" + ext + ";base64," + signature.bin + "\" height=\"30\">";
                }
            }
        }

        /// <summary>
        /// Display form of a fulfillment: each property except id serializes under the label text
        /// given in its JsonProperty attribute.
        /// </summary>
        public class FulfillmentOut
        {
            [JsonProperty("Dátum:")]
            public string date { get; set; }

            [JsonProperty("Odchod:")]
            public string date_end { get; set; }

            [JsonProperty("Príchod:")]
            public string date_start { get; set; }

            [JsonProperty("Čas:")]
            public string duration { get; set; }

            public int id { get; set; }
            [JsonProperty("Doprava:")]
            public string place_travel { get; set; }

            [JsonProperty("Podpis:")]
            public string signature { get; set; }

            [JsonProperty("Servisný technik:")]
            public string technician { get; set; }
        }

        public class Material
        {
            public int id { get; set; }
            public string name { get; set; }
            public double quantity { get; set; }
            public string unit { get; set; }
        }

        /// <summary>
        /// Display form of a material line, serialized under labels in the same way as
        /// FulfillmentOut.
        /// </summary>
        public class MaterialOut
        {
            [JsonProperty("Materiál:")]
            public string name { get; set; }

            [JsonProperty("Množstvo:")]
            public double quantity { get; set; }

            [JsonProperty("MJ:")]
            public string unit { get; set; }
        }

        public class Place
        {
            /// <summary>
            /// id is typed object, so the JSON value is kept without conversion to a fixed type.
            /// </summary>
            public object id { get; set; }
            public string name { get; set; }
        }

        public class PlaceTravel
        {
            public string name { get; set; }
        }

        public class Request
        {
            public object id { get; set; }
            public string num { get; set; }
        }

        public class Signature
        {
            public string bin { get; set; }
            public string ext { get; set; }
            public string mime_type { get; set; }
        }

        public Address address { get; set; }
        public Company company { get; set; }
        public Footer footer { get; set; }
        public List<Fulfillment> fulfillments { get; set; }
        public int id { get; set; }
        public string name { get; set; }
        public string num { get; set; }
        public string num_and_name { get; set; }
        public Place place { get; set; }
        public Request request { get; set; }
        public string type { get; set; }

        /// <summary>
        /// Fills are ordered by valid_from, so fulfillments appear in time order. Online, the
        /// result is null when the server has no report and no fill is still New.
        /// </summary>
        public static ServiceReportApiObj Get(int taskId, ServiceReport.Type type)
        {
            ServiceReportApiObj serviceReport = null;
            var fills = BaseFill.GetTaskFills(taskId, (int)type).OrderBy(arg => arg.valid_from);

            // Local function that appends one fill to the captured serviceReport. serviceReport,
            // its fulfillments, its footer and the footer materials must all be non-null before
            // any call.
            void addFill(BaseFill fill)
            {
                var solver = PrilatixRepository.GetItem<User>(fill.solver_id);
                var placeTravel = PrilatixRepository.GetItem<CmdbCiTravels>(fill.place_travel_id);

                // Loads this fill's material entries that are not soft-deleted, meaning deleted_at
                // still holds DateTime.MinValue, and not marked Deleted for sync. The unit comes
                // from the joined warehouse card, and entries are ordered by document, then by
                // entry.
                var usedMaterialsDocs = PrilatixRepository.Query<UsedMaterialDocumentEntry>(
                    "SELECT DISTINCT *, WarehouseCard.unit as unit FROM UsedMaterialDocumentEntry " +
                    "LEFT JOIN UsedMaterialDocument ON UsedMaterialDocument.id = UsedMaterialDocumentEntry.usedmaterial_doc_id " +
                    "LEFT JOIN WarehouseCard ON WarehouseCard.id =  UsedMaterialDocumentEntry.warehouse_card_id " +
                    "WHERE (UsedMaterialDocument.fill_id = ?) and datetime(UsedMaterialDocumentEntry.deleted_at) = datetime('0001-01-01 00:00:00') and " +
                    "UsedMaterialDocumentEntry.mobile_sync != ? ORDER BY UsedMaterialDocument.id, UsedMaterialDocumentEntry.id", fill.id, Enums.ObjectStatus.Deleted);

                Attachment signatureAttachment = null;

                try
                {
                    // Takes the first attachment tagged signature_png; when there is none,
                    // indexing the empty list throws and the catch leaves the signature null.
                    signatureAttachment = fill.files.Where(arg => arg.internal_category == "signature_png").ToList()[0];
                }
                catch
                {
                    signatureAttachment = null;
                }

                var units = EnumManager.BillingUnits;
                // A fill not yet synced gets id 0. A material name gets its part number prefixed
                // when one is present, so pn X1 and name Bolt give "X1, Bolt".
                var fulfillment = new Fulfillment
                {
                    id = fill.mobile_sync == Enums.ObjectStatus.New ? 0 : fill.id,

                    num = fill.num,
                    description = fill.description,
                    technician = solver != null ? solver.name : "",
                    date_start = fill.valid_from,
                    date_end = fill.valid_to,
                    duration = fill.DurationVal,
                    duration_sec = (int)fill.duration,
                    place_travel = new PlaceTravel
                    {
                        name = placeTravel != null ? placeTravel.title : ""
                    },
                    materials = usedMaterialsDocs.Select(arg => new Material
                    {
                        id = arg.id,
                        name = string.IsNullOrEmpty(arg.pn) ? arg.name : arg.pn + ", " + arg.name,
                        quantity = arg.quantity,
                        unit = unit(arg)
                    }).ToList()
                };
                // Every fulfillment gets a Signature object, whose fields stay null unless a
                // signature attachment was found.
                fulfillment.signature = new Signature();
                if (signatureAttachment != null)
                {
                    fulfillment.signature.ext = "png";
                    fulfillment.signature.mime_type = "image/png";
                    fulfillment.signature.bin = signatureAttachment.base64;
                }

                serviceReport.fulfillments.Add(fulfillment);
                // The footer gathers the materials of all fills and their non-empty descriptions,
                // each followed by a newline; += on a still-null string starts from empty.
                serviceReport.footer.materials.AddRange(fulfillment.materials);
                if (!string.IsNullOrEmpty(fill.description))
                {
                    serviceReport.footer.fulfillments += fill.description + "\n";
                }

                // Maps the card's unit, held as a numeric string, to the billing unit with that id
                // and returns its value. An empty unit, a non-numeric string or any lookup error
                // yields an empty string.
                string unit(UsedMaterialDocumentEntry arg)
                {
                    try
                    {
                        if (!string.IsNullOrEmpty(arg.unit))
                        {
                            return units.FirstOrDefault(arg2 => (int)arg2.id == Convert.ToInt32(arg.unit)).value;
                        }
                        else
                        {
                            return "";
                        }
                    }
                    catch
                    {
                        return "";
                    }
                }
            }

            // Online, the server report is used as returned, and only fills still marked New,
            // which have not been synced, are added to it.
            if (InternetAccess.HasInternetAccess)
            {
                var method = type == ServiceReport.Type.Invoice ? "billing" : "internal";
                serviceReport = ApiPortal.Get<ServiceReportApiObj>("api/task/servicereport/" + method + "/" + taskId, "");
                var unsynced = fills.Where(arg => arg.mobile_sync == Enums.ObjectStatus.New).ToList();
                // The containers are created only when there is something to add, so with no new
                // fills a missing server report stays null.
                if (unsynced.Count > 0)
                {
                    serviceReport = serviceReport ?? new ServiceReportApiObj();
                    serviceReport.fulfillments = serviceReport.fulfillments ?? new List<Fulfillment>();
                    serviceReport.footer = serviceReport.footer ?? new Footer();
                    serviceReport.footer.materials = serviceReport.footer.materials ?? new List<Material>();
                }
                foreach (var fill in unsynced)
                {
                    addFill(fill);
                }

                return serviceReport;
            }

            // Offline, the whole report is built from local tables.
            serviceReport = new ServiceReportApiObj();

            var task = PrilatixRepository.GetItem<Task>(taskId);
            // The vendor block comes from the company configured as admin. The customer is the
            // request's company when that id is positive, otherwise the task's company.
            var vendor = PrilatixRepository.GetItem<Prilatix.Company>(PrilatixApp.Config.AdminCompanyId);
            var request = PrilatixRepository.GetItem<Prilatix.Request>(task.request_id);
            var customer = PrilatixRepository.GetItem<Prilatix.Company>((request != null && request.id_company > 0) ? request.id_company : task.company_id);
            var place = PrilatixRepository.GetItem<CmdbCi>(task.place_id);

            serviceReport.id = task.id;
            serviceReport.name = task.name;
            // Uses the same CDT-num - name form as ServiceReport.GetTaskName, so task num 15 and
            // name Pump give "CDT-15 - Pump".
            serviceReport.num_and_name = "CDT-" + task.num + " - " + task.name;
            try
            {
                // Any failure looking up the type enum leaves the type empty.
                serviceReport.type = PrilatixRepository.GetItem<Enums>(task.type_id).name;
            }
            catch
            {
                serviceReport.type = "";
            }
            // The address, company, request and place objects are always created even when their
            // source row is missing, so nested fields read as null rather than the parent.
            serviceReport.address = new Address();
            if (vendor != null)
            {
                serviceReport.address.name = vendor.name;
                serviceReport.address.street = vendor.street;
                serviceReport.address.city = vendor.city;
                serviceReport.address.zip = vendor.zip;
                serviceReport.address.country = vendor.country;
                serviceReport.address.phone = vendor.phone_general;
                serviceReport.address.mobile = vendor.mobile_general;
                serviceReport.address.email = vendor.email_general;
                // full joins the parts as street, zip city, country.
                serviceReport.address.full = vendor.street + ", " + vendor.zip + " " + vendor.city + ", " + vendor.country;
            }
            serviceReport.company = new Company();
            if (customer != null)
            {
                serviceReport.company.id = customer.id;
                serviceReport.company.name = customer.name;
            }
            serviceReport.request = new Request();
            if (request != null)
            {
                serviceReport.request.id = request.id;
                serviceReport.request.num = request.Header;
            }

            serviceReport.place = new Place();
            if (place != null)
            {
                serviceReport.place.id = place.id;
                serviceReport.place.name = place.name;
            }

            // These containers must exist before addFill runs.
            serviceReport.fulfillments = new List<Fulfillment>();
            serviceReport.footer = new Footer();
            serviceReport.footer.materials = new List<Material>();

            foreach (var fill in fills)
            {
                addFill(fill);
            }

            return serviceReport;
        }

        /// <summary>
        /// Follows a dot-separated property path by reflection, so address.city returns
        /// this.address.city; an unknown name or a null value along the path throws.
        /// </summary>
        public object Get(string src)
        {
            var levels = src.Split(".");
            object obj = this;
            foreach (var item in levels)
            {
                obj = obj.GetType().GetProperty(item).GetValue(obj);
            }

            return obj;
        }
    }
}
