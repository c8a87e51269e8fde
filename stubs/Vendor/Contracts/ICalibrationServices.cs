// Stand-in for the vendor's calibration service contracts (absent assembly): channel scaling and raw values.
namespace NationalInstruments.VeriStand.Contracts
{
    using System.ServiceModel;

    /// <summary>
    /// Calibration service: full scale settings of a channel, and raw (unscaled) values.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IServiceStatusCallback))]
    public interface ICalibrationServices : IServiceStatusSubscription
    {
        /// <summary>Scale settings of a channel.</summary>
        [OperationContract]
        Error GetCalibration(string channelName, out ushort scaleType, out double[] coefficients, out ushort type, out ushort units, out ushort cjcType, out string cjcChannelName, out double offset, out double scale);

        /// <summary>Sets the scale of a channel.</summary>
        [OperationContract]
        Error SetCalibration(string channelName, ushort scaleType, double[] coefficients, ushort thermocoupleType, ushort units, ushort cjcType, string cjcChannelName, double offset, double scale);

        /// <summary>Raw values of channels.</summary>
        [OperationContract]
        Error GetRawValues(string[] channels, out double[] values);
    }

    /// <summary>
    /// Calibration service working with coefficient arrays; pushes calibration updates to clients.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(ICalibrationServicesStatusCallback))]
    public interface ICalibrationServices2 : IServiceStatusSubscription
    {
        /// <summary>Raw values of channels.</summary>
        [OperationContract]
        Error GetRawValues(string[] channels, out double[] values);

        /// <summary>Calibration coefficients of a channel.</summary>
        [OperationContract]
        Error GetCalibration(string channelName, out double[] coefficients);

        /// <summary>Sets or removes a channel's calibration coefficients.</summary>
        [OperationContract]
        Error SetCalibration(string channelName, double[] coefficients, bool remove);

        /// <summary>Whether the system uses the legacy calibration.</summary>
        [OperationContract]
        Error IsUsingLegacyCalibration(out bool isLegacy);
    }
}
