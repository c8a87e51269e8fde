/*
 * Passes calibration requests for scalable channels from service clients to handlers attached to
 * its four events, and tells subscribed status callbacks about calibration changes that succeed.
 * Each request first checks that its event has a handler, then resolves the channel name through
 * ServerSystemDefinitionLookup into a target index name and node path, and calls the handler with
 * those. Raw value reads group channels by target, so each target's handler is called once per
 * request. A successful calibration write triggers NotifyOnCalibrationUpdate.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.ServiceModel;
using NationalInstruments.VeriStand.AdvancedCalibration.Internal;
using NationalInstruments.VeriStand.Contracts;
using NationalInstruments.VeriStand.InternalContracts;

using Vs = NationalInstruments.VeriStand.Contracts;

namespace NationalInstruments.VeriStand.ServerAPI
{
    internal class ServerCalibrationServices2 : ServiceServer<Vs.ICalibrationServices2>, Vs.ICalibrationServices2, Vs.IServiceStatusSubscription, ICalibrationServicesCallbacks2
    {
        public static ServerCalibrationServices2 TheInstance
        {
            get { return SingletonCreator.Instance; }
        }

        private class SingletonCreator
        {
            /// <summary>
            /// An explicit static constructor stops the runtime from initialising Instance early,
            /// so the service object is built only when TheInstance is first read.
            /// </summary>
            static SingletonCreator() { }
            internal static readonly ServerCalibrationServices2 Instance = new ServerCalibrationServices2();
        }

        private ServerCalibrationServices2()
            : base()
        {
        }

        #region Events
        /// <summary>
        /// These events are set from outside this class. While one is null, the request method that
        /// uses it returns ErrorCode.CSCNotDeployed before doing any lookup.
        /// </summary>
        public event DGetCalibration2 EGetCalibration2;

        public event DGetRawValues2 EGetRawValues2;

        public event DSetCalibration2 ESetCalibration2;

        public event DIsUsingLegacyCalibration EIsUsingLegacyCalibration;
        #endregion

        #region IService Implementation
        public Error StartService()
        {
            return RegisterService("CalibrationServer2", ServerServiceLocation.VeriStandServer);
        }

        public Error StopService() { return UnRegisterService(); }
        #endregion

        #region ICalibrationServices Implementation
        /// <summary>
        /// Reads raw values for several channels with one EGetRawValues2 call per target, then
        /// writes each result back into values. Every channel must be scalable, because its raw
        /// value is addressed by its volt offset property.
        /// </summary>
        public Error GetRawValues(string[] channels, out double[] values)
        {
            Error error = Error.NoError;

            // values is sized before any check, so the caller gets an array of channels.Length
            // even when an error is returned early. Slots for targets already read keep their
            // values, and the rest stay zero.
            values = new double[channels.Length];

            if (null != EGetRawValues2)
            {
                // Groups the requested channels by target index name. An error from AddChannels
                // ends the call before any target is asked.
                SortChannelsByTarget sbt = new SortChannelsByTarget();
                error = sbt.AddChannels(channels);
                if (error.IsError) return error;

                foreach (string targetIndexName in sbt.GetTargets())
                {
                    SortChannelsByTarget.NodeIndexPair[] channelData = sbt.GetChannels(targetIndexName);
                    int[] offsetIndex = new int[channelData.Length];
                    double[] valueData = new double[0];

                    int j = 0;
                    foreach (SortChannelsByTarget.NodeIndexPair channelNode in channelData)
                    {
                        // One unscalable channel aborts the whole call with ChannelNotScaled and
                        // that channel's node path, even if earlier targets were already read.
                        if (channelNode.node.ChannelMetaData.m_isScalable)
                        {
                            channelNode.node.ChannelMetaData.m_channelNode.GetI32Property(ResolvedChannelMetaData.K_VOLT_OFFSET, out offsetIndex[j]);
                        }
                        else
                        {
                            return new Error(ErrorCode.ChannelNotScaled, channelNode.node.Node.NodePath);
                        }

                        j++;
                    }

                    // Example: channels A and C on target T1 with volt offsets 4 and 9 give
                    // offsetIndex [4, 9]. The handler's valueData [0.5, 1.2] is then written to
                    // values at A's index and C's index, so element j must belong to the j-th
                    // pair.
                    error = EGetRawValues2(targetIndexName, offsetIndex, out valueData);
                    if (error.IsError) return error;

                    j = 0;
                    foreach (SortChannelsByTarget.NodeIndexPair channelNode in channelData)
                    {
                        values[channelNode.index] = valueData[j];
                        j++;
                    }
                }
                return error;
            }
            else
            {
                return ErrorCode.CSCNotDeployed;
            }
        }

        public Error GetCalibration(string channelName, out double[] coefficients)
        {
            Error error = Error.NoError;

            coefficients = new double[0];

            if (null != EGetCalibration2)
            {
                // Find the Target Index Name and channel node path
                ResolvedNodeData resolvedNodeData = ServerSystemDefinitionLookup.TheInstance.LookupNode(channelName);
                // A missing node and a node without channel metadata both count as not found, so
                // nodes that are not channels are rejected here.
                if (null == resolvedNodeData || null == resolvedNodeData.ChannelMetaData)
                {
                    return new Error(ErrorCode.ChannelWasNotFound, string.Format(CultureInfo.CurrentCulture, "Could not find {0} '{1}'", "channel", channelName));
                }

                if (false == resolvedNodeData.ChannelMetaData.m_isScalable)
                    return ErrorCode.ChannelNotScaled;

                string indexName = resolvedNodeData.ChannelMetaData.m_targetIndexName;
                string chanNodePath = resolvedNodeData.Node.NodePath;

                // Forward the call to the deployed target
                error = EGetCalibration2(indexName, chanNodePath, out coefficients);
            }
            else
            {
                return ErrorCode.CSCNotDeployed;
            }

            return error;
        }

        /// <summary>
        /// Writes coefficients to the owning target and notifies subscribers only after the target
        /// accepts them. The remove flag is not sent to the target; it is only passed on to the
        /// status callbacks.
        /// </summary>
        public Error SetCalibration(string channelName, double[] coefficients, bool remove)
        {
            Error error = Error.NoError;

            if (null != ESetCalibration2)
            {
                // Find the Target Index Name and channel node path
                ResolvedNodeData resolvedNodeData = ServerSystemDefinitionLookup.TheInstance.LookupNode(channelName);
                if (null == resolvedNodeData || null == resolvedNodeData.ChannelMetaData)
                {
                    return new Error(ErrorCode.ChannelWasNotFound, string.Format(CultureInfo.CurrentCulture, "Could not find {0} '{1}'", "channel", channelName));
                }

                if (false == resolvedNodeData.ChannelMetaData.m_isScalable)
                    return ErrorCode.ChannelNotScaled;

                string indexName = resolvedNodeData.ChannelMetaData.m_targetIndexName;
                string chanNodePath = resolvedNodeData.Node.NodePath;

                // Forward the call to the deployed target
                error = ESetCalibration2(indexName, chanNodePath, coefficients);
                if (error.IsError == false)
                {
                    // Subscribers receive the channel name the caller passed, not the resolved
                    // node path.
                    NotifyOnCalibrationUpdate(channelName, coefficients, remove);
                }
            }
            else
            {
                return ErrorCode.CSCNotDeployed;
            }

            return error;
        }

        /// <summary>
        /// isLegacy starts true, and the loop stops at the first target that answers false. One
        /// non-legacy target is therefore enough for a false result, and reaching the end means
        /// every target reported legacy.
        /// </summary>
        public Error IsUsingLegacyCalibration(out bool isLegacy)
        {
            Error error = Error.NoError;
            isLegacy = true;

            if (null != EIsUsingLegacyCalibration)
            {
                // we have to check every target for their CalPro version before we can decide if we are using the new or legacy calPro
                // if one target is using new CalPro then all others have to be new CalPro targets as well
                string[] targetNames = ServerSystemDefinitionLookup.TheInstance.ActiveTargetNames();
                // An empty target list is reported as ConfigNotDeployed instead of returning the
                // default true.
                if (targetNames.Length == 0)
                    return ErrorCode.ConfigNotDeployed;

                // Forward the call to the deployed target
                foreach (string indexName in targetNames)
                {
                    // Errors from the targets queried so far are merged with the Error type's |
                    // operator, so a failing target does not stop the loop.
                    error |= EIsUsingLegacyCalibration(indexName, out isLegacy);
                    if (isLegacy == false)
                    {
                        // we found a target using New CalPro
                        // that means, we are using New CalPro
                        return error;
                    }
                }
            }
            else
            {
                return ErrorCode.CSCNotDeployed;
            }

            return error;
        }

        /// <summary>
        /// Only subscribers whose callback is an ICalibrationServicesStatusCallback are called;
        /// other entries in Callbacks fail the as cast and are skipped.
        /// </summary>
        public void NotifyOnCalibrationUpdate(string channelName, double[] coefficients, bool remove)
        {
            // Locking Callbacks serialises this loop with any other code that locks the same
            // collection.
            lock (Callbacks)
            {
                foreach (KeyValuePair<string, IServiceStatusCallback> kvp in Callbacks)
                {
                    // An exception from one subscriber is discarded so that the remaining
                    // subscribers are still notified.
                    try
                    {
                        ICalibrationServicesStatusCallback callback = kvp.Value as ICalibrationServicesStatusCallback;
                        if (null != callback)
                            callback.OnCalibrationUpdate(channelName, coefficients, remove);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }
        #endregion
    }
}
