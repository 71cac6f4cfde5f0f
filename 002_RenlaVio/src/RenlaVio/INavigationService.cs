/*
 * Navigation contract in which each method returns a Task for the caller to await.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RenlaVio
{
    public interface INavigationService
    {
        public Task NavigateToObject(Prilatix.MenuManager.Section section);

        /// <summary>
        /// T must be a reference type with a parameterless constructor that also implements
        /// IDatabaseObject and IOfflineObject, so only types with an id and offline sync members
        /// fit.
        /// </summary>
        public Task NavigateToObjectModal<T>(MainDetailPanel<T> detailPanel) where T : class, Prilatix.IDatabaseObject, Prilatix.IOfflineObject, new();


        public Task NavigateToSection(Prilatix.MenuManager.Section section, bool forceNewTab, int id,
            Dictionary<string, object> keyValues);

        public Task NavigateToSectionModal(Prilatix.MenuManager.Section section);

        public Task NavigateToWebModal(SectionWeb sectionWeb, string title);
    }
}
