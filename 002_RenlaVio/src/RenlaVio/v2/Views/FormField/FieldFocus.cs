/*
 * Three focus states for a form field: active, changed, unchanged.
 */
namespace RenlaVio.v2.Views.FormField
{
        public enum FieldFocus
        {
                Active,
                Changed,
                NotChanged
        }
}
