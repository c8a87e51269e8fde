/*
 * Serves calibration reads and writes and raw-value reads as a registered singleton service, and
 * hands each request to a handler subscribed on the matching event. Every method resolves channel
 * names through ServerSystemDefinitionLookup and requires channel metadata with the scalable flag
 * set. It then passes the owning target's name, plus the node path or per-channel volt offsets, to
 * the handler. With no handler attached, a method returns MethodNotAvailable. StartService
 * registers the service under the name CalibrationServer and StopService unregisters it.
 */
using System.Globalization;
using NationalInstruments.VeriStand.Contracts;
using NationalInstruments.VeriStand.Interop.Internal;
using NationalInstruments.VeriStand.ServerAPI.Extensions;
using NationalInstruments.VeriStand.ServerAPI.Properties;
using NationalInstruments.VeriStand.SharedUtilities;

namespace NationalInstruments.VeriStand.ServerAPI
{
    internal class ServerCalibrationServices : ServiceServer<ICalibrationServices>, ICalibrationServices, IServiceStatusSubscription, ICalibrationServiceCallbacks
    {
        #region SINGLETON
        // Singleton creator - delayed initialization.
        // The nested class is not initialized until its instance is first referenced.
        private class SingletonCreator
        {
            static SingletonCreator(){}// explicit static constructor keeps the type from being marked beforefieldinit
            public SingletonCreator(){}
            internal static readonly ServerCalibrationServices TheInstance=new ServerCalibrationServices();
        }
        private ServerCalibrationServices(){}

        public static ServerCalibrationServices TheInstance
        {
            get{ return SingletonCreator.TheInstance;} 
        }
        #endregion
        #region BEGIN EVENTS

        /// <summary>
        /// If several handlers subscribe to one of these events, invoking it yields the last
        /// handler's return value and out values.
        /// </summary>
        public event DGetCalibration EGetCalibration;
        public event DSetCalibration ESetCalibration;
        public event DGetRawValues EGetRawValues;

        #endregion

        // methods
        #region BEGIN SERVICE METHODS
        public Error StartService()
        {
            return base.RegisterService("CalibrationServer", ServerServiceLocation.VeriStandServer);
        }

        public Error StopService()
        {
            return base.UnRegisterService();
        }
        #endregion

        #region BEGIN CALL BACK METHODS

        #region BEGIN ICALIBRATIONSERVICES METHODS

        /// <summary>
        /// Every output is set to zero, an empty array or an empty string before any check, so the
        /// caller gets these values on each error path.
        /// </summary>
        public Error GetCalibration(string channelName, out ushort scaleType, out double[] coefficients, out ushort type, out ushort units, out ushort cjcType, out string cjcChannelName, out double offset, out double scale)
        {
            Error retval = Error.NoError;
            coefficients = new double[0];
            ushort none = 0;
            scaleType = type = units = cjcType = none;
            coefficients = new double[0];
            cjcChannelName = string.Empty;
            offset = 0;
            scale = 0;

            if(EGetCalibration != null)
            {
                var channelNode = ServerSystemDefinitionLookup.TheInstance.LookupNode(channelName);
                // A node that resolves but has no channel metadata, such as a waveform or an alias
                // to a non-channel node, is reported as not found, just as an unknown name is.
                if (channelNode != null && channelNode.ChannelMetaData != null)
                {
                    if (!channelNode.ChannelMetaData.m_isScalable)
                    {
                        return ServerResources.ServerError_ChannelNotScalable;
                    }

                    // The handler receives the target name from the channel metadata and the
                    // resolved node's path, not the caller's string.
                    string target = channelNode.ChannelMetaData.m_targetIndexName;
                    string chanNodePath = channelNode.Node.NodePath;
                    retval = EGetCalibration(target, chanNodePath, out scaleType, out coefficients, out type, out units, out cjcType, out cjcChannelName, out offset, out scale);
                }
                else
                {
                    return new Error(ServerResources.ServerError_CouldNotFindX, string.Format(CultureInfo.CurrentCulture, "Could not find {0} '{1}'", "channel", channelName));
                }
            }
            else
            {
                return ServerResources.ServerError_MethodNotAvailable;
            }
            return retval;
        }

        /// <summary>
        /// Runs the same checks as GetCalibration, in the same order, and returns the handler's
        /// Error unchanged.
        /// </summary>
        public Error SetCalibration(string channelName, ushort scaleType, double[] coefficients, ushort thermocoupleType, ushort units, ushort cjcType, string cjcChannelName, double offset, double scale)
        {
            if(ESetCalibration != null)
            {
                var channelNode = ServerSystemDefinitionLookup.TheInstance.LookupNode(channelName);
                if (channelNode != null && channelNode.ChannelMetaData != null)
                {
                    if (!channelNode.ChannelMetaData.m_isScalable)
                    {
                        return ServerResources.ServerError_ChannelNotScalable;
                    }
                    
                    string target = channelNode.ChannelMetaData.m_targetIndexName;
                    string chanNodePath = channelNode.Node.NodePath;
                    return ESetCalibration(target, chanNodePath, scaleType, coefficients, thermocoupleType, units, cjcType, cjcChannelName, offset, scale);
                }
                else
                {
                    return new Error(ServerResources.ServerError_CouldNotFindX, string.Format(CultureInfo.CurrentCulture, "Could not find {0} '{1}'", "channel", channelName));
                }
            }
            else
            {
                return ServerResources.ServerError_MethodNotAvailable;
            }
        }

        /// <summary>
        /// Groups the channels by target and calls the handler once per target with each channel's
        /// K_VOLT_OFFSET, then puts the results back in input order. For example, with A and C on
        /// T1 and B on T2, T1 gets the offsets of A and C and its two results go to values[0] and
        /// values[2]; T2's single result goes to values[1].
        /// </summary>
        public Error GetRawValues(string[] channels, out double[] values)
        {
            Error retval = Error.NoError;
            // Sized to the input before any check. If an error stops the call partway, targets
            // already handled keep their values and the other entries stay 0.
            values = new double[channels.Length];

            if (EGetRawValues != null)
            {
                SortChannelsByTarget sortChannelsByTarget = new SortChannelsByTarget();
                retval = sortChannelsByTarget.AddChannels(channels);
                if (retval.IsError)
                {
                    return retval;
                }

                // go through each target and call GetRawValues
                foreach (string target in sortChannelsByTarget.GetTargets())
                {
                    SortChannelsByTarget.NodeIndexPair[] channelsPerTarget = sortChannelsByTarget.GetChannels(target);

                    int[] offsets = new int[channelsPerTarget.Length];
                    double[] localValues = new double[]{};
                    int i = 0;

                    // get data offsets per channel
                    foreach (var info in channelsPerTarget)
                    {
                        // A non-scalable channel ends the whole call, even after earlier targets
                        // have been read.
                        if (info.node.ChannelMetaData.m_isScalable)
                        {
                            // Read from the channel node in the metadata, so for an alias this is
                            // the referenced channel's volt offset.
                            info.node.ChannelMetaData.m_channelNode.GetI32Property(ResolvedChannelMetaData.K_VOLT_OFFSET, out offsets[i]);
                        }
                        else
                        {
                            return new Error(ServerResources.ServerError_ChannelNotScalable, info.node.Node.NodePath);
                        }
                        i++;
                    }

                    // pass data offsets of Volt data to client callback
                    retval = EGetRawValues(target, offsets, out localValues);
                                                 
                    if (retval.IsError)
                    {
                        return retval;
                    }

                    i = 0;
                    
                    // place localValues into global values array according to order of channels
                    // passed into this method
                    foreach (var info in channelsPerTarget)
                    {
                        // localValues[i] must correspond to offsets[i], so the handler must return
                        // at least one value per offset sent.
                        values[info.index] = localValues[i];
                        i++;
                    }
                }
            }
            else
            {
                return ServerResources.ServerError_MethodNotAvailable;
            }
            return retval;
        }
        #endregion

        #endregion
    }
}
