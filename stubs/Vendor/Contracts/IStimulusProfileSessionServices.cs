// Stand-in for the vendor's stimulus profile session service contract (absent assembly): real-time sequence sessions.
namespace NationalInstruments.VeriStand.Contracts
{
    using System.ServiceModel;
    using NationalInstruments.VeriStand.Data;

    /// <summary>
    /// Stimulus profile session service: deploys sessions of real-time sequences to targets and
    /// controls the sessions and their sequences.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IStimulusProfileSessionServiceStatusCallback))]
    public interface IStimulusProfileSessionServices : IServiceStatusSubscription
    {
        /// <summary>Compiles and deploys a session; returns its id.</summary>
        [OperationContract]
        Error DeploySession(string[] targets, StimulusProfileSessionData session_data, bool auto_start, out string session_id);

        /// <summary>Undeploys a session.</summary>
        [OperationContract]
        Error UndeploySession(string[] targets, string session_id);

        /// <summary>Data a session was deployed with.</summary>
        [OperationContract]
        Error GetSessionData(string session_id, out StimulusProfileSessionData session_data, out bool found);

        /// <summary>Return value of a sequence.</summary>
        [OperationContract]
        Error GetSequenceReturnValue(string target, string session_id, string sequence_name, out DataValue return_value);

        /// <summary>State of a sequence.</summary>
        [OperationContract]
        Error GetSequenceState(string target, string session_id, string sequence_name, out byte sequence_state);

        /// <summary>Aborts a sequence.</summary>
        [OperationContract]
        Error AbortSequence(string target, string session_id, string sequence_name);

        /// <summary>Executes one step of a sequence.</summary>
        [OperationContract]
        Error SingleStepSequence(string target, string session_id, string sequence_name);

        /// <summary>Pauses a sequence.</summary>
        [OperationContract]
        Error PauseSequence(string target, string session_id, string sequence_name);

        /// <summary>Runs a sequence.</summary>
        [OperationContract]
        Error RunSequence(string target, string session_id, string sequence_name);

        /// <summary>Time a sequence has run.</summary>
        [OperationContract]
        Error GetSequenceTime(string target, string session_id, string sequence_name, out double time);

        /// <summary>Stops a sequence.</summary>
        [OperationContract]
        Error StopSequence(string target, string session_id, string sequence_name);

        /// <summary>Aborts a session.</summary>
        [OperationContract]
        Error AbortSession(string[] targets, string session_id);

        /// <summary>Stops a session.</summary>
        [OperationContract]
        Error StopSession(string[] targets, string session_id);

        /// <summary>Runs a session.</summary>
        [OperationContract]
        Error RunSession(string[] targets, string session_id);

        /// <summary>Pauses a session.</summary>
        [OperationContract]
        Error PauseSession(string[] targets, string session_id);

        /// <summary>Executes one step of a session.</summary>
        [OperationContract]
        Error SingleStepSession(string[] targets, string session_id);

        /// <summary>Locks a session with a password.</summary>
        [OperationContract]
        Error LockSession(string session_id, string old_password, string new_password);

        /// <summary>Unlocks a session.</summary>
        [OperationContract]
        Error UnlockSession(string session_id, string password);

        /// <summary>Whether a session is locked.</summary>
        [OperationContract]
        Error IsSessionLocked(string session_id, out bool locked);

        /// <summary>Ids of the deployed sessions.</summary>
        [OperationContract]
        Error GetAllDeployedSessions(out string[] session_ids);

        /// <summary>Target that owns a channel.</summary>
        [OperationContract]
        Error GetOwningTarget(string channel, out string target);

        /// <summary>Target sequences run on when none is named.</summary>
        [OperationContract]
        Error GetDefaultTarget(out string target);
    }
}
