/*
 * Represents an Eto.Forms list item whose Text reads and writes value and whose Key is the id's
 * string form, or null when id is null. Equality compares ids when both are set, and falls back to
 * the display value only when both ids are null. GetHashCode makes the same choice, so equal items
 * hash alike in sets and dictionaries.
 */
using System;
using System.Collections.Generic;

namespace ValroRo
{
    public class InovaObject : IEquatable<InovaObject>, Eto.Forms.IListItem
    {
        public string Text
        {
            get { return value; }
            set { this.value = value; }
        }

        public string Key
        {
            get { return id?.ToString(); }
        }

        public object id { get; set; }
        public string value { get; set; }
        public Dictionary<object,object> customFields { get; set; }
        public string ImagePath { get; set; }
        public Eto.Drawing.Image Image { get; set; }

        /// <summary>
        /// other must not be null, since its id is read straight away.
        /// </summary>
        public bool Equals(InovaObject other)
        {
            if(id==null && other.id == null)
            {
                return value == other.value;
            }

            if (id == null && other.id != null)
            {
                return false;
            }

            if (id != null && other.id == null)
            {
                return false;
            }

            // This uses the id object's own Equals, so a boxed int 1 and a boxed long 1 are not
            // equal.
            if (id.Equals(other.id))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Hashes the id when set and the display value otherwise, matching how Equals compares items.
        /// </summary>
        public override int GetHashCode()
        {
            var hashVal = value == null ? 0 : value.GetHashCode();
            var hashId = id == null ? 0 : id.GetHashCode();

            return id == null ? hashVal : hashId;
        }
    }
}
