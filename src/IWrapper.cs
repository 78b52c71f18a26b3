/*
 * Declares the engine operations and notifications that Adapter depends on, so a Moq mock can
 * replace Wrapper, as one test does. Engine notifications arrive as events. Most methods return
 * bool for success and hand values back through out parameters. Settings travel two ways: named
 * config keys, which can also be saved to a file, and numeric ParameterId values. Actions are
 * started with vocal_set_event, and sound devices are referred to by int index.
 */
using System;

namespace FenroRo.Library
{
    /// <summary>
    /// The engine calls and events that Adapter uses. Wrapper implements it over vocallib.dll.
    /// </summary>
    public interface IWrapper
    {
        event Action OnConfigOverride;
        event Action OnLineIsOffHook;
        event Action OnOutgoingCallRinging;
        event Action OnOutgoingCallConnected;
        event Action OnOutgoingCallRejected;
        event Action OnOutgoingCallTimedOut;
        event Action OnOutgoingCallBusy;
        event Action OnIncomingCall;
        event Action OnIncomingCallAnswered;
        event Action OnCallDisconnected;
        event Action OnLineIsOnHookBasedOnIdleStatus;
        event Action OnLineIsOnHookBasedOnSpeakerOffStatus;
        event Action<bool /*on hold*/, bool /*local hold*/> OnHold;
        event Action<MessageInfo> OnReceivedMessage;
        /// <summary>
        /// Reports a status for a message sent earlier, matched by the call id and cseq that
        /// vocal_voipapi_message_send returned.
        /// </summary>
        event Action<string /*call id*/, uint /*cseq*/, int /*status*/> OnReceivedMessageStatus;
        event Action OnRegistering;
        event Action OnRegistered;
        event Action<int> OnErrorRegistering;
        event Action<string> OnLogMessage;

        bool SetCallbacks(bool enableLogging);
        bool vocal_system_startup(params string[] arguments);
        bool vocal_system_shutdown(params string[] arguments);
        bool vocal_set_cfg_parameter(string name, string value);
        bool vocal_set_cfg_parameter(string name, int value);
        bool vocal_set_cfg_parameter(string name, bool value);
        bool vocal_get_cfg_parameter(string name, out string value);
        bool vocal_save_config_file();
        bool vocal_set_parameter(Wrapper.ParameterId parameterId, int value);
        bool vocal_set_parameter(Wrapper.ParameterId parameterId, string value);
        bool vocal_get_parameter(Wrapper.ParameterId parameterId, out int value);
        bool vocal_get_parameter(Wrapper.ParameterId parameterId, out string value);
        /// <summary>
        /// The mock in AdapterTests models dialing as setting parm__api_dial_string and then
        /// EVENT__IPBX_RSP_VOIP_CALL_START. It answers SPEAKER_ON with OnLineIsOffHook and
        /// SPEAKER_OFF with OnLineIsOnHookBasedOnSpeakerOffStatus.
        /// </summary>
        bool vocal_set_event(Wrapper.EventId eventId);
        int vocal_snd_enumerate();
        AudioDevice vocal_snd_identify(int deviceIdx);
        bool vocal_snd_input_open(int deviceIdx);
        bool vocal_snd_output_open(int deviceIdx);
        bool vocal_snd_set_volume(int volume);
        bool vocal_snd_get_volume(out int volume);
        bool vocal_voipapi_message_send(string toSipAddress, string message, bool inDialog, out string call_id, out int cseq);
    }
}
