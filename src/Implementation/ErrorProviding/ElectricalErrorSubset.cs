using System.Collections.Generic;
using NationalInstruments.VeriStand.SystemStorage;

namespace NationalInstruments.VeriStand.ServerAPI.Implementation.ErrorProviding
{
    /// <summary>
    /// Stores a subset of electrical errors reported by one node.
    /// 
    /// This includes:
    /// 
    /// Base Node - There is one base node per subset.  This is the node that reported the errors.
    /// ElectricalErrors - Collection of ElectricalErrors reported by that node.
    /// </summary>
    internal class ElectricalErrorSubset
    {
        #region Constructor

        /// <summary>
        /// One subset holds the errors of one reporting node, and the node is fixed when the subset
        /// is created.
        /// </summary>
        public ElectricalErrorSubset(BaseNodeType baseNodeType)
        {
            // The GUID and path are read once here, so later changes to the node do not reach the
            // subset.
            this.BaseNodeTypeGUID = baseNodeType.TypeGUID;
            this.BaseNodePath = baseNodeType.NodePath;

            // ElectricalError does not override Equals or GetHashCode, so the set compares by
            // reference. The same instance added twice is kept once, but two instances with
            // identical JSON are both kept and both counted.
            this.ElectricalErrors = new HashSet<ElectricalError>();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the GUID of the base node type where the error reported.
        /// </summary>
        public string BaseNodeTypeGUID { get; private set; }

        /// <summary>
        /// Gets the path of the node in the system definition where the error reported.
        /// </summary>
        public string BaseNodePath { get; private set; }

        /// <summary>
        /// Gets the collection of electrical errors.
        /// </summary>
        public HashSet<ElectricalError> ElectricalErrors { get; private set; }

        /// <summary>
        /// Gets the count of error for the current subset.
        /// </summary>
        public int Count
        {
            get
            {
                return ElectricalErrors.Count;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Add a new electrical error to the current collection of ElectricalError.
        /// </summary>
        /// <param name="electricalError">New error to be added.</param>
        public void AddElectricalError(ElectricalError electricalError)
        {
            this.ElectricalErrors.Add(electricalError);
        }
        #endregion
    }
}
