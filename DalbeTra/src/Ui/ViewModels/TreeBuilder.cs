/*
 * Builds a view-model tree from names split on underscores. Add records every prefix chain of a
 * name and stores the model at its full path. BuildTree then walks those prefixes from the empty
 * root, creating leaves for models and branches for shared prefixes, and collapses any branch that
 * has a single child. All lookups ignore case, so names that differ only in case share nodes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DalbeTra.Ui.ViewModels
{
    public sealed class TreeBuilder<TModel, TViewModel> where TViewModel: class
    {
        public TreeBuilder(CreateLeafDelegate<TModel, TViewModel> createLeaf, CreateBranchDelegate<TViewModel> createBranch)
        {
            CreateLeaf = createLeaf;
            CreateBranch = createBranch;
        }

        public CreateLeafDelegate<TModel, TViewModel> CreateLeaf { get; }

        public CreateBranchDelegate<TViewModel> CreateBranch { get; }
        
        private Dictionary<string, List<string>> PathsByPrefix { get; } = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        private Dictionary<string, TModel> ModelByPath { get; } = new Dictionary<string, TModel>(StringComparer.OrdinalIgnoreCase);

        private HashSet<string> KnownPaths { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Adding "usp_Get_Order" records "" → "usp", "usp" → "usp_Get" and "usp_Get" →
        /// "usp_Get_Order", and stores the model under "usp_Get_Order". Leading and repeated
        /// underscores vanish, so "a__b" maps to path "a_b"; the first model added for a path is
        /// the one kept.
        /// </summary>
        public void Add(string path, TModel model)
        {
            var pathElements = path.Split(new[] { '_' }, StringSplitOptions.RemoveEmptyEntries);
            if (pathElements.Length == 0)
            {
                return;
            }

            // Since we split the string on '_' by removing empty entries,
            // a name ending with '_' will reduce the array with 1, making the last part inaccessible.
            //
            // Fix this by adding '_' to the last part of the name.
            if (path.Last() == '_')
            {
                pathElements[pathElements.Length - 1] += '_';
            }

            void AddPrefix(string parent, string child)
            {
                // KnownPaths makes each path a child of its parent only once, however many names
                // share it.
                if (!KnownPaths.Add(child))
                {
                    return;
                }

                if (!PathsByPrefix.TryGetValue(parent, out var list))
                {
                    list = PathsByPrefix[parent] = new List<string>();
                }

                list.Add(child);
            }

            var element = pathElements[0];
            AddPrefix("", element);
            for (var i = 1; i < pathElements.Length; i++)
            {
                var childElement = element + "_" + pathElements[i];
                AddPrefix(element, childElement);
                element = childElement;
            }

            if (!ModelByPath.ContainsKey(element))
            {
                ModelByPath.Add(element, model);
            }
        }

        public TViewModel BuildTree()
        {
            // Continuing the example, "usp" and "usp_Get" each have one child and collapse, so the
            // root branch holds the leaf directly. A path that is both a model and a prefix yields
            // a branch listing its own leaf first and then its children. A path with neither gives
            // null.
            TViewModel Iterate(string path)
            {
                TViewModel selfVM = null;
                if (ModelByPath.TryGetValue(path, out var model))
                {
                    selfVM = CreateLeaf(model);
                }

                if (PathsByPrefix.TryGetValue(path, out var children))
                {
                    var childViewModels = new List<TViewModel>();
                    if (selfVM != null)
                    {
                        childViewModels.Add(selfVM);
                    }

                    childViewModels.AddRange(children.Select(Iterate));

                    // Don't show branching if there's just one child
                    if (path.Length > 0 && childViewModels.Count == 1)
                    {
                        return childViewModels[0];
                    }

                    return CreateBranch(path, childViewModels.ToArray());
                }

                return selfVM;
            }

            return Iterate("");
        }

    }
}
