/*
 * Stores a module's named, colored table filter as an SQLite row, with its column configuration
 * kept as JSON text in config_json. Config parses that text on first read and caches the object;
 * SetConfig clears the cache and rewrites the text. The JSON carries type names, and the nested
 * binder limits which types reading may create. Save re-serializes Config, inserts new rows first,
 * then passes the row to the repository.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using SQLite;
using System;
using System.Linq;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Prilatix
{
    public class TableFilter : IDatabaseObject, INotifyPropertyChanged
    {
        [PrimaryKey, AutoIncrement]
        public int id { get; set; }
        public int module_id { get; set; }
        public string name { get; set; }
        public string color { get; set; }
        public string settings { get; set; }
        public bool custom_cols { get; set; }

        /// <summary>
        /// Backing value for Selected; having no Ignore attribute, it is still a mapped column.
        /// </summary>
        public bool _selected { get; set; }

        [Ignore, JsonIgnore]
        public bool Selected
        {
            get
            {
                return _selected;
            }
            set
            {
                // Raises PropertyChanged only on a real change.
                if(_selected != value)
                {
                    _selected = value;
                    OnPropertyChanged(nameof(Selected));
                }
            }
        }

        private ColumnsConfig _config;

        [Ignore]
        public ColumnsConfig Config
        {
            get
            {
                // Caches only when text exists; with null or empty config_json it returns null and
                // checks again next read.
                if(_config == null && !string.IsNullOrEmpty(config_json))
                {
                    _config = JsonConvert.DeserializeObject<ColumnsConfig>(config_json, JsonSerializerSettings);
                }
                return _config;
            }
        }

        public string config_json { get; set; }

        private static JsonSerializerSettings JsonSerializerSettings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Objects, SerializationBinder = new ConfigTypeBinder() };

        internal class ConfigTypeBinder : DefaultSerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                var type = base.BindToType(assemblyName, typeName);
                if (!IsAllowed(type))
                    throw new JsonSerializationException("Type not allowed: " + typeName);
                return type;
            }

            private static bool IsAllowed(Type type)
            {
                // Allows types from the assemblies of ColumnsConfig or TableFilter, primitives and
                // string.
                if (type.Assembly == typeof(ColumnsConfig).Assembly || type.Assembly == typeof(TableFilter).Assembly || type.IsPrimitive || type == typeof(string))
                    return true;
                // System.Collections.Generic types pass only when every type argument passes,
                // checked recursively; List<string> is accepted.
                return type.IsGenericType && type.Namespace == "System.Collections.Generic" && type.GetGenericArguments().All(IsAllowed);
            }
        }

        public void SetConfig(ColumnsConfig value)
        {
            // Dropping the cache makes the next Config read parse the new JSON.
            _config = null;
            config_json = JsonConvert.SerializeObject(value, JsonSerializerSettings);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void Save()
        {
            // Writes the cached object back, so edits made through Config are persisted.
            SetConfig(Config);
            if (id == 0)
            {
                PrilatixRepository.DbStatic.Insert(this);
                // Takes the new key as the largest id in the table.
                id = PrilatixRepository.DbStatic.ExecuteScalar<int>("SELECT max(id) FROM TableFilter");
            }
            PrilatixRepository.SaveItem(this, false, true);
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
