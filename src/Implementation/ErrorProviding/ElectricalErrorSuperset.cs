using System.Collections.Generic;
using System.Linq;
using NationalInstruments.VeriStand.SystemStorage;

namespace NationalInstruments.VeriStand.ServerAPI.Implementation.ErrorProviding
{
    /// <summary>
    /// Organizes a individual ElectricalError into one of it's many subsets. Each subset contains all of the errors that 
    /// apply to an individual error provider.
    /// </summary>
    internal class ElectricalErrorSuperset
    {
        private RootType systemDefinitionRoot;
        /// <summary>
        /// The guids of the types that map to error providers
        /// </summary>
        private HashSet<string> errorProviderTargetedTypeGuids;
        /// <summary>
        /// A dictionary mapping the nodepath of the errorprovider to the subset of errors it applies to 
        /// </summary>
        private Dictionary<string, ElectricalErrorSubset> electricalErrorSubsets;
        
        /// <summary>
        /// Creates a new instance
        /// </summary>
        /// <param name="systemDefinitionRoot"></param>
        /// <param name="errorProviderTargetedTypeGuids"></param>
        public ElectricalErrorSuperset(RootType systemDefinitionRoot, IEnumerable<string> errorProviderTargetedTypeGuids) 
        {
            this.systemDefinitionRoot = systemDefinitionRoot;
            this.errorProviderTargetedTypeGuids = new HashSet<string>(errorProviderTargetedTypeGuids);
            this.electricalErrorSubsets = new Dictionary<string, ElectricalErrorSubset>();
        }

        /// <summary>
        /// Returns a list of all the subsets
        /// </summary>
        public List<ElectricalErrorSubset> ElectricalErrorSubsets
        {
            get { return this.electricalErrorSubsets.Values.ToList(); }
        }

        /// <summary>
        /// Sets the ElectricalErrors into their appropriate subsets.
        /// </summary>
        /// <param name="electricalErrors"></param>
        /// <returns>
        /// Returns -307785 if one of the signals in an electrical error doesn't contain an ancestor that maps to error providers
        /// Returns -307825 if one of the signals in an electrical error doesn't resolve.
        /// Otherwise, returns NoError.
        /// </returns>
        public Error SetElectricalErrors(ElectricalError[] electricalErrors) 
        {
            BaseNodeType[] errorProviderTargetedTypes;
            // Every node in the system definition whose type GUID is targeted is looked up afresh
            // on each call, so subsets follow the current system definition rather than the one
            // seen at construction.
            systemDefinitionRoot.FindNodesbyGUID(this.errorProviderTargetedTypeGuids.ToArray(), true, TraversalMode.System, out errorProviderTargetedTypes);

            // ToDictionary throws if two targeted nodes share a NodePath; each key is one error
            // provider node, and providers that no error maps to still get an empty subset.
            Dictionary<string, ElectricalErrorSubset> newElectricalErrorSubsets = errorProviderTargetedTypes.ToDictionary(baseNodeType => baseNodeType.NodePath, 
                                                                                                                            baseNodeType => new ElectricalErrorSubset(baseNodeType));
            // The first failing error aborts the whole call, and the new subsets are then
            // discarded, so the previous subsets stay in place unchanged.
            foreach (var electricalError in electricalErrors)
            {
                //Loop over the signals to find the appropriate error provider to provide the value for each signal
                
                bool addedToset = false;

                // One error can land in several subsets, once per signal whose nearest targeted
                // ancestor differs; two signals under the same provider add it to that subset
                // twice.
                foreach (var signalString in electricalError.SignalList)
                {
                    var path = StringArrayToNodePathUtils.NodePathToStringArray(signalString);
                    BaseNodeType signalNode;
                    // A signal path that does not resolve to a node fails the call with -307825
                    // and carries the signal string as the error source.
                    if (!systemDefinitionRoot.FindNode(path, out signalNode))
                    {
                        return new Error((ErrorCode)(-307825), signalString); 
                    }

                    BaseNodeType signalAncestor;
                    string ancestorPath;
                    // The lookup walks upward from the signal, so the ancestor found is the
                    // closest one of a targeted type; signals without such an ancestor are skipped
                    // here.
                    if (signalNode.FindGUIDUp(this.errorProviderTargetedTypeGuids.ToArray(), out signalAncestor, out ancestorPath))
                    {
                        // The ancestor is looked up by NodePath, so it must be one of the nodes
                        // found above or this indexer throws KeyNotFoundException.
                        newElectricalErrorSubsets[signalAncestor.NodePath].AddElectricalError(electricalError);
                        addedToset = true;
                    }
                }

                // Only errors where no signal at all reached a provider fail with -307785; an
                // error with an empty SignalList fails this way too.
                if (!addedToset)
                {
                    return new Error((ErrorCode)(-307785));
                }
            }

            // The subsets are swapped in only once every error has been placed, so readers never
            // see a partly filled set.
            this.electricalErrorSubsets = newElectricalErrorSubsets;

            return Error.NoError;
        }

        
    }
}
