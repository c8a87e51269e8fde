using NationalInstruments.VeriStand.SystemDefinitionAPI;
using NationalInstruments.VeriStand.SystemStorage;
using System;

namespace NationalInstruments.VeriStand.ServerAPI.Implementation.Utility
{
    /// <summary>
    /// Utility methods for looking up channel information in the deployed System Definition.
    /// </summary>
    public static class LogChannelLookUp
    {
        /// <summary>
        /// Gets ChannelMetadata from the System Definition.  Returns an Error if the configuration
        /// is not deployed or the channel cannot be resolved.
        /// </summary>
        /// <param name="path">The full path to the channel to lookup. IE
        /// be "Targets/Controller/HostTarget/Channels/ChannelGroups/Channels/SomeNode"</param>
        /// <param name="typeGuid">TypeGUID of the channel.</param>
        /// <param name="description">Description of the channel.</param>
        /// <param name="scaledUnits">Scaled Units of the channel.</param>
        /// <param name="dataOffset">Offset of the channel.</param>
        /// <param name="targetIndex">Index of the target the channel is located on.</param>
        /// <param name="valueTableNames">ValueTable names.</param>
        /// <param name="valueTableValues">ValueTable values.</param>
        /// <returns>Potentially an Error object indicating that the configuration is not deployed
        /// or that the channel could not be found in the configuration.</returns>
        public static Error GetChannelInfo(string path, out string typeGuid, out string description, out string scaledUnits, out Int32 dataOffset, out Int32 targetIndex, out string[] valueTableNames, out double[] valueTableValues)
        {
            Error error;

            // The checks run in this order, and each gives its own error: configuration not
            // deployed, path not found, then node without channel metadata.
            if (ServerSystemDefinitionLookup.TheInstance.ConfigurationDeployed)
            {
                var node = ServerSystemDefinitionLookup.TheInstance.LookupNode(path);
                if (node != null)
                {
                    if (null != node.ChannelMetaData)
                    {
                        typeGuid = node.Node.TypeGUID;
                        description = node.Node.Description;

                        // Use the referenced channel to get the correct scaled units
                        BaseNodeType channelNode;
                        // For a log channel, the scaled units and value table come from the
                        // channel it references, not from the log channel node. The offset and
                        // target index still come from the looked-up node's metadata.
                        if(node.Node.GetNodeType() == NationalInstruments.VeriStand.SystemStorage.NodeType.LogChannel)
                        {
                            node.Node.GetDependentNodeValue("Referenced Channel", out channelNode);
                        }
                        else
                        {
                            channelNode = node.Node;
                        }
                        var channel = new Channel(channelNode);
                        scaledUnits = channel.ScaleUnits;
                        channel.GetValueTable(out valueTableNames, out valueTableValues);
                        dataOffset = node.ChannelMetaData.m_dataOffset;
                        targetIndex = node.ChannelMetaData.m_targetIndex;

                        // Success returns here, so the fallback values below are set only on an
                        // error path.
                        return Error.NoError;
                    }
                    else
                    {
                        error = new Error((ErrorCode)ServiceErrorCodes.CanNotResolveChannelInfoError, path);
                    }
                }
                else
                {
                    error = new Error((ErrorCode)ServiceErrorCodes.ChannelPathDoesNotExist, path);
                }
            }
            else
            {
                error = new Error((ErrorCode)ServiceErrorCodes.CanNotResolveChannelInfoSystemNotDeployed);
            }

            // On error, fill in with empty values.
            typeGuid = string.Empty;
            description = string.Empty;
            scaledUnits = string.Empty;
            // -1 marks that there is no offset and no target. The arrays are empty rather than
            // null, so callers can index them without a null check.
            dataOffset = -1;
            targetIndex = -1;
            valueTableNames = new string[0];
            valueTableValues = new double[0];

            return error;
        }

    }
}
