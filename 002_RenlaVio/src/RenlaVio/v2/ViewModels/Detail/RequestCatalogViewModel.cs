/*
 * Drives a request-catalog picker. InitializeAsync loads the category tag tree from the portal API
 * and selects the first root. Setting CustomerId, caught in the OnPropertyChanged override, resets
 * CurrentNode to the first root and fetches that customer's templates. NodeIsEnabled uses those
 * templates to tell whether a tag subtree holds anything selectable, and SetPrevNode finds a tag
 * by id anywhere in the tree.
 */
using Prilatix;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.v2.ViewModels.Detail
{
    public class RequestCatalogViewModel : BaseViewModel
    {
        public RequestCatalogTag CurrentNode
        {
            get => _currentNode; 
            set 
            { 
                if (_currentNode != value) 
                { 
                    _currentNode = value; 
                    OnPropertyChanged(); 
                } 
            }
        }
        public int CustomerId
        {
            get => _customerId; set { if (_customerId != value) { _customerId = value; OnPropertyChanged(); } }
        }
        public List<RequestCatalogTag> Nodes
        {
            get => _nodes; 
            set { if (_nodes != value) { _nodes = value; OnPropertyChanged(); } }
        }

        public RequestCatalogTag PrevNode
        {
            get => _prevNode;
            set { if (_prevNode != value) { _prevNode = value; OnPropertyChanged(); } }
        }
        public List<RequestCatalog> Templates
        {
            get => _templates; set { if (_templates != value) { _templates = value; OnPropertyChanged(); } }
        }
        public override async Task InitializeAsync(object data)
        {
            await GetTree();
        }
        /// <summary>
        /// True when any id in the node's own request_catalog_id matches a loaded template, or when
        /// any descendant qualifies recursively. Example: a leaf with ids [3, 7] and a template
        /// with id 7 is enabled, and so is its parent with no ids. Templates must be loaded before
        /// calling.
        /// </summary>
        public bool NodeIsEnabled(RequestCatalogTag item)
        {


            if (item.request_catalog_id != null)
            {
                foreach (var template in item.request_catalog_id)
                {
                    if (Templates.Any(t => t.id == template))
                    {
                        return true;
                    }
                }
            }
            if (item.nodes != null)
            {
                foreach (var node in item.nodes)
                {
                    if (NodeIsEnabled(node))
                    {
                       return true; 
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Depth-first, parent before children; the first node with a matching id becomes PrevNode.
        /// When nothing matches, PrevNode keeps its old value and false is returned.
        /// </summary>
        public bool SetPrevNode(List<RequestCatalogTag> ns, int id)
        {
            foreach (var n in ns)
            {
                if (n.id == id)
                {
                    PrevNode = n;
                    return true;
                }
                if (n.nodes != null && n.nodes.Count > 0)
                {
                    var f = SetPrevNode(n.nodes, id);
                    if (f)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        protected override async void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            // The CustomerId setter raises this only when the value changes, so templates reload
            // only for a different customer.
            if (propertyName == "CustomerId")
            {
                if (Nodes != null && Nodes.Count > 0)
                {
                    CurrentNode = Nodes[0];
                }
                await GetTemplates();
            }
        }
        private Task GetTemplates()
        {
            return Task.Run(() => 
            {
                // Customer 0 gets an empty list without any API call.
                if (CustomerId == 0)
                {
                    Templates = new List<RequestCatalog>();
                    return;
                }
                Templates = Prilatix.ApiPortal.GetList<RequestCatalog>("api/requestcatalog/company/" + CustomerId.ToString(), "", "", null, null);
            });

        }
        private Task GetTree()
        {
            return Task.Run(() =>
            {

                // Runs inside Task.Run, so Nodes and CurrentNode are assigned from a background
                // thread.
                Nodes = Prilatix.ApiPortal.GetList<Prilatix.RequestCatalogTag>("api/tag/request-catalog-category?relation=rt&loadIcons=true", "", "", null, null);
                CurrentNode = Nodes[0];
            });
        }
        RequestCatalogTag _currentNode;
        int _customerId;
        List<RequestCatalogTag> _nodes;
        RequestCatalogTag _prevNode;
        List<RequestCatalog> _templates;
    }
}
