/*
 * Merges a locally edited CMDB CI with the copy fetched from the server, writing the merged values
 * into the server copy that ResolvedCI returns. ResolveCmdbCi fetches the server item, builds and
 * bulk-initialises a manager for each side, then runs a pass over top-level properties followed by
 * a pass over custom base properties. In both passes, where exactly one side is empty, the server
 * copy ends up holding the non-empty value. A pass returns false as soon as both sides hold
 * different non-empty values. The managers are kept in fields, so ResolvedCI should be read only
 * after ResolveCmdbCi has run.
 */
using System;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Prilatix;
using RenlaVio.v2.Views;
using Eto.Drawing;
using Eto.Forms;
using Newtonsoft.Json;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.v2.Services.Conflict
{
    public class CmdbCiResolver
    {
        private CmdbService service;
        private CmdbCiManager managerServer;
        private CmdbCiManager managerLocal;
        public CmdbCi ResolvedCI { get { return managerServer.ci; } }

        public CmdbCiResolver()
        {
            service = new CmdbService();
        }

        public async Task<bool> ResolveCmdbCi(CmdbCi local)
        {
            // The server fetch is awaited first, and then the manager setup and both passes run on
            // a thread-pool task.
            var server = await service.Get(local.id);

            return await Task.Run(() =>
            {
                managerServer = new CmdbCiManager(server);
                managerLocal = new CmdbCiManager(local);

                managerServer.BulkInit();
                managerLocal.BulkInit();

                // && short-circuits, so custom properties are not merged once the top-level pass
                // finds a conflict, though changes that pass already made to the server copy stay.
                if (ResolveObjectConflicts(managerServer, managerLocal) && ResolvePropertiesConflicts(managerServer, managerLocal))
                    return true;
                return false;
            });
        }

        private bool ResolveObjectConflicts(CmdbCiManager managerServer, CmdbCiManager managerLocal)
        {

            // Only readable and writable properties that have a form cell with the same key in
            // either manager are compared, and the server cell wins over the local one.
            foreach (PropertyInfo prop in managerServer.ci.GetType().GetProperties())
            {
                if (prop.CanRead && prop.CanWrite)
                {
                    FormCell _cell1 = managerServer?.Cells?.SelectMany(arg => arg.Value)?.Where(arg => arg.key == prop.Name)?.FirstOrDefault();
                    FormCell _cell2 = managerLocal?.Cells?.SelectMany(arg => arg.Value)?.Where(arg => arg.key == prop.Name)?.FirstOrDefault();

                    FormCell _cell = _cell1 ?? _cell2;

                    // Quotes are stripped so that a string and its JSON form compare equal. A null
                    // value is kept as null, so it counts as empty.
                    string serverStr = prop.GetValue(managerServer.ci) == null ? null : JsonConvert.SerializeObject(prop.GetValue(managerServer.ci))?.Replace("\"", "");
                    string localStr = prop.GetValue(managerLocal.ci) == null ? null : JsonConvert.SerializeObject(prop.GetValue(managerLocal.ci))?.Replace("\"", "");

                    if (_cell != null)
                    {
                        bool disabled = false;

                        // A disabled cell, or one whose ReadOnly delegate returns true when given
                        // false, is skipped even if the values differ, so the server value stays.
                        if (!_cell.IsEnabled || (_cell.ReadOnly != null && _cell.ReadOnly(false)))
                            disabled = true;

                        if ((serverStr != localStr && !disabled))
                        {
                            // Example: server null and local "abc" give serverStr null and
                            // localStr abc, so the server CI takes the local value.
                            if (string.IsNullOrEmpty(serverStr) && !string.IsNullOrEmpty(localStr))
                                managerLocal.ci.GetType().GetProperty(prop.Name).SetValue(managerServer.ci, prop.GetValue(managerLocal.ci));
                            // Here the server copy already holds the non-empty value, which is
                            // written back onto itself, so it is kept.
                            if (!string.IsNullOrEmpty(serverStr) && string.IsNullOrEmpty(localStr))
                                managerLocal.ci.GetType().GetProperty(prop.Name).SetValue(managerServer.ci, prop.GetValue(managerServer.ci));
                            // Two different non-empty values are a conflict: the pass returns
                            // false at once and leaves the remaining properties unmerged.
                            if (!string.IsNullOrEmpty(serverStr) && !string.IsNullOrEmpty(localStr))
                                return false;
                        }
                    }
                }
            }

            return true;
        }

        private bool ResolvePropertiesConflicts(CmdbCiManager managerServer, CmdbCiManager managerLocal)
        {
            CmdbCi serverCI = managerServer.ci; CmdbCi localCI = managerLocal.ci;

            foreach (CustomProperty prop in serverCI.Properties)
            {
                foreach (CustomProperty.Value value in prop.values)
                {
                    foreach (var baseProperty in value.baseproperties)
                    {
                        // Finds the local base property by custom property id, then value id, then
                        // base property id, and gives null if any level is missing, which makes
                        // nvValue null.
                        var localBaseProperty = localCI?.Properties?.Where(arg => arg.id == prop.id)?.Select(arg => arg.values)?.FirstOrDefault()?.Where(arg => arg.id == value.id)?.SelectMany(arg => arg.baseproperties)?.Where(arg => arg.id == baseProperty.id)?.FirstOrDefault();
                        // Custom property cells are keyed as propertyId_basePropertyId, so
                        // property 12 with base property 3 gives key "12_3".
                        var _cell1 = managerServer?.Cells?.SelectMany(arg => arg.Value)?.Where(arg => arg.key == prop.id.ToString() + "_" + baseProperty.id.ToString())?.FirstOrDefault();
                        var _cell2 = managerLocal?.Cells?.SelectMany(arg => arg.Value)?.Where(arg => arg.key == prop.id.ToString() + "_" + baseProperty.id.ToString())?.FirstOrDefault();

                        object ovValue = baseProperty.value; object nvValue = localBaseProperty?.value;

                        // When the local value is a double, both values are turned into strings
                        // before they are serialised and compared.
                        if (nvValue is double)
                        {
                            ovValue = ovValue?.ToString(); nvValue = nvValue.ToString();
                        }

                        FormCell _cell = _cell1 ?? _cell2;

                        // A cell with a StrValue delegate formats the value from its view;
                        // otherwise the raw value is JSON-serialised, and unlike the first pass,
                        // quotes are not stripped.
                        string serverStr = _cell1 != null && _cell1.StrValue != null ? _cell1.StrValue(_cell1.View) : (ovValue == null ? null : JsonConvert.SerializeObject(ovValue));
                        string localStr = _cell2 != null && _cell2.StrValue != null ? _cell2.StrValue(_cell2.View) : (nvValue == null ? null : JsonConvert.SerializeObject(nvValue));

                        // In this pass any existing cell counts, because the enabled and read-only
                        // state are not checked.
                        if (_cell != null && serverStr != localStr)
                        {
                            if (string.IsNullOrEmpty(serverStr) && !string.IsNullOrEmpty(localStr))
                                baseProperty.value = localBaseProperty?.value;
                            if (!string.IsNullOrEmpty(serverStr) && string.IsNullOrEmpty(localStr))
                                baseProperty.value = baseProperty.value;
                            if (!string.IsNullOrEmpty(serverStr) && !string.IsNullOrEmpty(localStr))
                                return false;
                        }
                    }
                }
            }

            return true;
        }
    }
}
