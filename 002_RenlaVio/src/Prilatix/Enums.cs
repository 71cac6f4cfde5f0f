namespace Prilatix
{
    public partial class Enums
    {
        /// <summary>
        /// Parent record a task links to; NONE (0) means none.
        /// </summary>
        public enum TaskLinkEnum
        {
            NONE = 0,
            REQUEST = 1,
            COMPANY = 2,
            CONTRACT = 3
        }

        /// <summary>
        /// Kind of the record a task is linked to, by its table id (see DB.TableAliases).
        /// </summary>
        public enum ItemTypeEnum
        {
            Request = 7,
            Company = 8,
            Contract = 15
        }

        /// <summary>
        /// Who may change the due dates a priority sets (SLAValues.update_type).
        /// </summary>
        public enum PriorityUpdateType
        {
            all = 0,
            admin = 1,
            operators = 2,
            operatorsAndAdmins = 3
        }
    }
}
