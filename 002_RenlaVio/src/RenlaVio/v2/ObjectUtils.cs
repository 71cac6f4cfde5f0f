using System.Reflection;
using Newtonsoft.Json;

namespace RenlaVio.v2
{
    /// <summary>
    /// Copies of records made by a JSON round trip.
    /// </summary>
    public static class ObjectUtils
    {
        /// <summary>
        /// Copies onto target the values of the properties that JSON leaves out ([JsonIgnore]), so
        /// a copy made through JSON also keeps the local-only state of the source. Only public
        /// settable properties that target has too are copied.
        /// </summary>
        public static void CopyProperties(object source, object target)
        {
            if (source == null || target == null)
            {
                return;
            }

            foreach (var property in source.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (property.GetCustomAttribute<JsonIgnoreAttribute>() == null || property.GetSetMethod() == null
                    || property.GetIndexParameters().Length > 0 || !property.DeclaringType.IsInstanceOfType(target))
                {
                    continue;
                }

                property.SetValue(target, property.GetValue(source));
            }
        }
    }
}
