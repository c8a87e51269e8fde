// Stand-in for the vendor's system-storage node tree (absent assembly): an in-memory tree of named,
// typed nodes with a property bag, loaded from the plain XML format of SystemDefinitionFile.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using NationalInstruments.VeriStand.Contracts;

namespace NationalInstruments.VeriStand.SystemStorage
{
    /// <summary>
    /// One node of a system definition: a name, a type GUID, typed properties, a parent and ordered
    /// children. NodePath is the names from below the root down to this node, joined with '/'.
    /// </summary>
    public class BaseNodeType
    {
        private readonly List<BaseNodeType> _children = new List<BaseNodeType>();
        private readonly Dictionary<string, NodeProperty> _properties = new Dictionary<string, NodeProperty>();
        private readonly NodeType _nodeType;

        internal BaseNodeType(string name, string typeGuid, NodeType nodeType)
        {
            Name = name;
            TypeGUID = typeGuid;
            _nodeType = nodeType;
            Description = string.Empty;
        }

        /// <summary>Name of the node, one segment of its NodePath.</summary>
        public string Name { get; }

        /// <summary>Type GUID of the node (see NodeTypeGuids).</summary>
        public string TypeGUID { get; }

        /// <summary>Free description text; empty when none was given.</summary>
        public string Description { get; internal set; }

        /// <summary>Parent node, null for the root.</summary>
        internal BaseNodeType Parent { get; private set; }

        /// <summary>Names from below the root down to this node, joined with '/'; empty for the root.</summary>
        public string NodePath
        {
            get
            {
                var names = new List<string>();
                for (BaseNodeType n = this; n.Parent != null; n = n.Parent)
                {
                    names.Add(n.Name);
                }
                names.Reverse();
                return StringArrayToNodePathUtils.PathArrayToString(names.ToArray());
            }
        }

        /// <summary>Enumerates the direct children in document order.</summary>
        public IEnumerator<BaseNodeType> ChildOnlyEnumerator
        {
            get { return _children.ToList().GetEnumerator(); }
        }

        internal IList<BaseNodeType> Children
        {
            get { return _children; }
        }

        internal RootType OwningRoot
        {
            get
            {
                BaseNodeType n = this;
                while (n.Parent != null)
                {
                    n = n.Parent;
                }
                return n as RootType;
            }
        }

        internal void AddChild(BaseNodeType child)
        {
            child.Parent = this;
            _children.Add(child);
        }

        internal void SetProperty(string name, NodeProperty property)
        {
            _properties[name] = property;
        }

        internal IEnumerable<KeyValuePair<string, NodeProperty>> Properties
        {
            get { return _properties; }
        }

        /// <summary>Kind of node, as given by the type keyword it was loaded with.</summary>
        public NodeType GetNodeType()
        {
            return _nodeType;
        }

        /// <summary>Reads a String (or File) property.</summary>
        public bool GetStringProperty(string name, out string value)
        {
            NodeProperty p;
            value = null;
            if (_properties.TryGetValue(name, out p) && p.Content == PropertyContent.String)
            {
                value = (string)p.Value;
                return true;
            }
            return false;
        }

        /// <summary>Reads a Boolean property.</summary>
        public bool GetBooleanProperty(string name, out bool value)
        {
            NodeProperty p;
            value = false;
            if (_properties.TryGetValue(name, out p) && p.Content == PropertyContent.Boolean)
            {
                value = (bool)p.Value;
                return true;
            }
            return false;
        }

        /// <summary>Reads a numeric property (Double, I32 or U32) as a double.</summary>
        public bool GetDoubleProperty(string name, out double value)
        {
            NodeProperty p;
            value = 0;
            if (_properties.TryGetValue(name, out p) && p.IsNumeric)
            {
                value = Convert.ToDouble(p.Value, CultureInfo.InvariantCulture);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reads a numeric property (I32, U32 or Double) as an int; false when the value is not a
        /// whole number in the Int32 range.
        /// </summary>
        public bool GetI32Property(string name, out int value)
        {
            double d;
            value = 0;
            if (GetDoubleProperty(name, out d) && d == Math.Floor(d) && d >= int.MinValue && d <= int.MaxValue)
            {
                value = (int)d;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Path of the node that a Node property refers to: the resolved node's NodePath, or the
        /// stored text when it does not resolve; empty when there is no such property.
        /// </summary>
        public bool GetDependentNodeValue(string name, out string path)
        {
            NodeProperty p;
            path = string.Empty;
            if (!_properties.TryGetValue(name, out p) || p.Content != PropertyContent.Node)
            {
                return false;
            }
            BaseNodeType node;
            path = GetDependentNodeValue(name, out node) ? node.NodePath : (string)p.Value;
            return true;
        }

        /// <summary>Resolves a Node property from the root of this node's tree.</summary>
        public bool GetDependentNodeValue(string name, out BaseNodeType node)
        {
            NodeProperty p;
            node = null;
            RootType root = OwningRoot;
            if (root == null || !_properties.TryGetValue(name, out p) || p.Content != PropertyContent.Node)
            {
                return false;
            }
            return root.FindNode(StringArrayToNodePathUtils.NodePathToStringArray((string)p.Value), out node);
        }

        /// <summary>
        /// Walks down from this node by child names; an empty path finds this node.
        /// </summary>
        public bool FindNode(string[] path, out BaseNodeType node)
        {
            node = this;
            foreach (string name in path ?? new string[0])
            {
                node = node._children.FirstOrDefault(c => c.Name == name);
                if (node == null)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Nodes of this subtree (this node included, depth first in document order) whose type GUID
        /// matches; all of them when findAll is set, else at most the first.
        /// </summary>
        public BaseNodeType[] FindNodeMatchGUID(string guid, bool findAll)
        {
            IEnumerable<BaseNodeType> found = SelfAndDescendants().Where(n => NodeTypeGuids.Same(n.TypeGUID, guid));
            return (findAll ? found : found.Take(1)).ToArray();
        }

        /// <summary>
        /// Nearest ancestor (not this node) whose type GUID is one of guids, and its NodePath.
        /// </summary>
        public bool FindGUIDUp(string[] guids, out BaseNodeType node, out string path)
        {
            for (node = Parent; node != null; node = node.Parent)
            {
                BaseNodeType candidate = node;
                if (guids.Any(g => NodeTypeGuids.Same(candidate.TypeGUID, g)))
                {
                    path = node.NodePath;
                    return true;
                }
            }
            path = null;
            return false;
        }

        /// <summary>
        /// Direct children, or every descendant in depth-first order when recursive is set (unless
        /// mode is TopLevelOnly). The tree links no sub-trees, so the other modes walk alike.
        /// </summary>
        public BaseNodeType[] GetNodeChildren(bool recursive, TraversalMode mode)
        {
            if (!recursive || mode == TraversalMode.TopLevelOnly)
            {
                return _children.ToArray();
            }
            return SelfAndDescendants().Skip(1).ToArray();
        }

        internal IEnumerable<BaseNodeType> SelfAndDescendants()
        {
            yield return this;
            foreach (BaseNodeType child in _children.ToList())
            {
                foreach (BaseNodeType n in child.SelfAndDescendants())
                {
                    yield return n;
                }
            }
        }

        /// <summary>True when ancestor lies on the parent chain of this node.</summary>
        internal bool IsBelow(BaseNodeType ancestor)
        {
            for (BaseNodeType n = Parent; n != null; n = n.Parent)
            {
                if (ReferenceEquals(n, ancestor))
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// A stored property value: string (String, Node), bool, double, int or uint.
    /// </summary>
    internal sealed class NodeProperty
    {
        internal NodeProperty(PropertyContent content, object value)
        {
            Content = content;
            Value = value;
        }

        internal PropertyContent Content { get; }

        internal object Value { get; }

        /// <summary>True for a String property that names a dependent file.</summary>
        internal bool IsFile { get; set; }

        internal bool IsNumeric
        {
            get { return Content == PropertyContent.Double || Content == PropertyContent.I32 || Content == PropertyContent.U32; }
        }
    }
}
