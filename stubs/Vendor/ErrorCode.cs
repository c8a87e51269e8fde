// Stand-in for the vendor's error code list (absent assembly): the codes the service layer reports.
namespace NationalInstruments.VeriStand
{
    /// <summary>
    /// Error codes the services return (all negative). Values are this stand-in's own; only
    /// NoDeployedConfiguration (-307651) and the two error-provider codes are fixed by the callers.
    /// </summary>
    public enum ErrorCode
    {
        /// <summary>The stimulus profile session is locked by a password.</summary>
        StimulusProfileSessionIsLocked = -307001,

        /// <summary>The feature is not available (no handler attached).</summary>
        NotYetImplemented = -307002,

        /// <summary>A real-time sequence of the session did not compile.</summary>
        StimulusProfileSessionCompileError = -307003,

        /// <summary>Deploying the session failed for another reason.</summary>
        StimulusProfileSessionCustomDeploymentError = -307004,

        /// <summary>The channel named was not found.</summary>
        SpecifiedChannelNotFound = -307005,

        /// <summary>The path names a node that is not a channel.</summary>
        SpecifiedPathIsNotAChannel = -307006,

        /// <summary>A request could not be passed to the engine.</summary>
        UnableToSendIPCRequest = -307007,

        /// <summary>The target named was not found.</summary>
        TargetNotFound = -307008,

        /// <summary>The system definition could not be read.</summary>
        SystemDefinitionFileServerError = -307009,

        /// <summary>No handler is attached for the request.</summary>
        BadCallback = -307010,

        /// <summary>No handler is attached on the server side.</summary>
        VSFEErrorNoServerCallback = -307011,

        /// <summary>A name could not be translated to an identifier.</summary>
        VSFEErrorIDTranslationMissing = -307012,

        /// <summary>A file was not found.</summary>
        VSFEErrorFileNotFound = -307013,

        /// <summary>No configuration is deployed.</summary>
        VSFEErrorNoConfigurationDeployed = -307014,

        /// <summary>The values were sent to a target that is not in the system.</summary>
        VSFEErrorSendValueToNonTargetSystem = -307015,

        /// <summary>The values were sent to a model that does not exist.</summary>
        VSFEErrorSendValueToNonExistantModel = -307016,

        /// <summary>The channel cannot be faulted.</summary>
        VSFEErrorChannelNotFaultable = -307017,

        /// <summary>No configuration is deployed (data logging).</summary>
        NotDeployedError = -307018,

        /// <summary>A data logging session of that name already exists.</summary>
        DataLoggingSessionExistsError = -307019,

        /// <summary>No handler is registered for the request.</summary>
        FunctionNotRegisteredError = -307020,

        /// <summary>An unexpected failure.</summary>
        UnknownCoreError = -307021,

        /// <summary>No data logging session of that name exists.</summary>
        DataLoggingSessionDoesNotExistError = -307022,

        /// <summary>The log file does not exist.</summary>
        LogFileDoesNotExistError = -307023,

        /// <summary>No system definition is loaded.</summary>
        NoSystemDefinitionAvailable = -307024,

        /// <summary>The target of a distributed component was not found.</summary>
        DistributedComponentCannotFindTarget = -307025,

        /// <summary>The target of a distributed component is stopped.</summary>
        DistributedComponentTargetIsStopped = -307026,

        /// <summary>The target of a distributed component is not active.</summary>
        DistributedComponentTargetIsNotActive = -307027,

        /// <summary>The channel was not found.</summary>
        ChannelNotFound = -307028,

        /// <summary>The channel cannot be read.</summary>
        ChannelWriteOnly = -307029,

        /// <summary>No configuration is deployed (custom devices, channels).</summary>
        ConfigNotDeployed = -307030,

        /// <summary>The channel has no scale.</summary>
        ChannelNotScaled = -307031,

        /// <summary>No configuration is deployed (calibration, project).</summary>
        CSCNotDeployed = -307032,

        /// <summary>The channel was not found (calibration).</summary>
        ChannelWasNotFound = -307033,

        /// <summary>The configured port is already in use.</summary>
        ConfigurationBasedPortAlreadyInUse = -307034,

        /// <summary>No handler is subscribed for the request.</summary>
        ServiceServerNoDelegateSubscribedErrorCode = -307035,

        /// <summary>No task has reserved the stimulus profile manager.</summary>
        StimulusProfileManagerNotReserved = -307036,

        /// <summary>Another task holds the stimulus profile manager, or a test file is running.</summary>
        StimulusProfileManagerInUse = -307037,

        /// <summary>No deployed stimulus profile session has that id.</summary>
        StimulusProfileSessionNotFound = -307060,

        /// <summary>The session has no sequence of that name on that target.</summary>
        StimulusProfileSequenceNotFound = -307061,

        /// <summary>The password does not match the session's lock password.</summary>
        StimulusProfileSessionWrongPassword = -307062,

        /// <summary>No configuration is deployed (stimulus profile sessions).</summary>
        NoDeployedConfiguration = -307651,

        /// <summary>No signal of an electrical error reached an error provider.</summary>
        ElectricalErrorNotHandledByAnyProvider = -307785,

        /// <summary>A signal path of an electrical error does not resolve to a node.</summary>
        ElectricalErrorSignalNotFound = -307825,
    }

    /// <summary>
    /// Error codes of the file transfer, error providing and streaming services (cast to int).
    /// </summary>
    public enum VeriStandServicesErrorCode
    {
        /// <summary>The configuration data argument is invalid.</summary>
        ModelError_inOutArgument_configurationData = -307401,

        /// <summary>An error handling plug-in failed.</summary>
        ErrorHandlingPluginFailure = -307402,

        /// <summary>The file name argument is invalid.</summary>
        ModelError_inArgument_fileName = -307403,

        /// <summary>The checksum argument does not match.</summary>
        ModelError_inOutArgument_checksum = -307404,

        /// <summary>A service is already listening at that address.</summary>
        ServiceAlreadyExists = -307405,
    }
}
