/*
 * Turns the Vocal layer behind IWrapper into a call-control API with one call state machine.
 * Initialize starts that layer and pushes configuration values through it. Dial, Answer and HangUp
 * move a call forward by sending it events. The wrapper's callbacks then advance CallState and
 * re-raise each outcome as a public event through the UI dispatcher. The public methods and the
 * callbacks share CallState, the stored SIP ports and a pending dial string. The constructor must
 * run first, then Initialize, and LoadAudioDevices must run before SetSpeaker or SetMic can find a
 * device.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using FenroRo.Library.Logging;

namespace FenroRo.Library
{
	public class Adapter
	{
		/// <summary>
		/// Outgoing calls go Idle, PickingUpToDial (speaker-on sent), DialingOut (off-hook seen,
		/// call start sent), then Connected. Incoming calls go Idle, RingingIn, then Connected.
		/// Disconnecting lasts from a disconnect until the on-hook callback. HangingUpToDial marks
		/// a hang-up that must end in a redial.
		/// </summary>
		public enum CallStates
		{
			Idle,
			PickingUpToDial,
			DialingOut,
			RingingIn,
			Connected,
			Disconnecting,
			HangingUpToDial,
		};

		/// <summary>
		/// Cache of devices filled only by LoadAudioDevices. SetSpeaker and SetMic search only this
		/// list, so they find nothing until it has been loaded.
		/// </summary>
		private readonly List<AudioDevice> _audioDevices = new List<AudioDevice>();
		/// <summary>
		/// Static, so every Adapter instance shares one logger, and the most recently constructed
		/// instance decides which logger that is.
		/// </summary>
		private static ILog _logger;
		private readonly IWrapper _wrapper;
		private readonly IDispatcher _uiDispatcher;
		/// <summary>
		/// Both ports are stored by Initialize and stay zero until then. The config-override
		/// callback and FormatP2pSipAddress read them later.
		/// </summary>
		private int _localSipPort;
		private int _remoteSipPort;
		/// <summary>
		/// Holds only the number requested while a hang-up-then-redial is pending. Dial's non-idle
		/// branch writes it, and WrapperOnLineIsOnHook consumes it.
		/// </summary>
		private string _dialString;

		// +-------------+
		// | Constructor |
		// +-------------+

		public Adapter(IWrapper wrapper = null, ILog logger = null, IDispatcher dispatcher = null)
		{
			// The logger is assigned first because LogVersion and every callback handler write to
			// it.
			_logger = logger ?? LogProvider.GetCurrentClassLogger();
			_wrapper = wrapper ?? new Wrapper();
			_uiDispatcher = dispatcher ?? CreateUiDispatcher();
			// GetVersionInfo resolves the relative file name against the current directory and
			// throws FileNotFoundException when the file is absent, which would abort the
			// constructor.
			LogVersion();
			// Handlers are attached once, here, and never detached. Callbacks raised after
			// Initialize's SetCallbacks therefore reach this instance.
			_wrapper.OnConfigOverride += WrapperOnConfigOverride;
			_wrapper.OnLineIsOffHook += WrapperOnLineIsOffHook;
			_wrapper.OnOutgoingCallRinging += WrapperOnOutgoingCallRinging;
			_wrapper.OnOutgoingCallConnected += WrapperOnOutgoingCallConnected;
			_wrapper.OnOutgoingCallRejected += WrapperOnOutgoingCallRejected;
			_wrapper.OnOutgoingCallTimedOut += WrapperOnOutgoingCallTimedOut;
			_wrapper.OnOutgoingCallBusy += WrapperOnOutgoingCallBusy;
			_wrapper.OnIncomingCall += WrapperOnIncomingCall;
			_wrapper.OnIncomingCallAnswered += WrapperOnIncomingCallAnswered;
			_wrapper.OnCallDisconnected += WrapperOnCallDisconnected;
			_wrapper.OnReceivedMessage += WrapperOnReceivedMessage;
			_wrapper.OnReceivedMessageStatus += WrapperOnReceivedMessageStatus;
			_wrapper.OnLineIsOnHookBasedOnIdleStatus += WrapperOnLineIsOnHookBasedOnIdleStatus;
			_wrapper.OnLineIsOnHookBasedOnSpeakerOffStatus += WrapperOnLineIsOnHookBasedOnSpeakerOffStatus;
			_wrapper.OnHold += WrapperOnHold;
			_wrapper.OnRegistering += WrapperOnRegistering;
			_wrapper.OnRegistered += WrapperOnRegistered;
			_wrapper.OnErrorRegistering += WrapperOnErrorRegistering;
			_wrapper.OnLogMessage += WrapperOnLogMessage;
		}

		/// <summary>
		/// Kept out of the constructor, because the JIT loads WPF's PresentationFramework to
		/// compile any method that names System.Windows.Application; where WPF is missing (Mono),
		/// only this method fails, and a caller that hands in its own dispatcher never reaches it.
		/// </summary>
		private static IDispatcher CreateUiDispatcher()
		{
			return new UiDispatcher(System.Windows.Application.Current?.Dispatcher);
		}

		private void LogVersion()
		{
			var info = System.Diagnostics.FileVersionInfo.GetVersionInfo("FenroRoAdapter.dll");
			_logger.Info("");
			_logger.Info($"*** FenroRo Rev: {info.FileVersion} ***");
		}


		// +-------+
		// | Setup |
		// +-------+

		public bool Initialize(InitInfo initInfo = null)
		{
			// A null argument falls back to InitInfo's own defaults.
			initInfo = initInfo ?? new InitInfo();
			_localSipPort = initInfo.LocalSipPort;
			_remoteSipPort = initInfo.RemoteSipPort;
			_logger.Info($"Initializing FenroRo (Local Port: {_localSipPort}; Remote Port: {_remoteSipPort} Vocal logging: {initInfo.EnableVocalLogging})");

			// SetCallbacks and startup each return false at the first failure and skip everything
			// after them. Once startup succeeds, the results of the parameter writes and the five
			// setters below are ignored. Their failures show only in the log, and Initialize still
			// returns true.
			if (!_wrapper.SetCallbacks(initInfo.EnableVocalLogging))
			{
				_logger.Error("Error setting callbacks");
				return false;
			}

			// Command-line style arguments for startup, with the local IP following the -i switch.
			string[] args = { "test.exe", "-i", initInfo.LocalIp };
			if (!_wrapper.vocal_system_startup(args))
			{
				_logger.Error("Error starting up FenroRo");
				return false;
			}

			_wrapper.vocal_set_cfg_parameter("nat_stun_enable", false);
			_wrapper.vocal_set_cfg_parameter("ipbx_call_waiting_enable", false);

			SetSipSessionTimer(initInfo.SipSessionTimeout);
			SetRtpSessionTimer(initInfo.RtpSessionTimeout);
			SetEchoCancellation(initInfo.EnableEchoCancellation);
			SetComfortNoiseGenerator(initInfo.EnableComfortNoiseGeneration);
			SetServer(initInfo.SipServerInfo);

			_logger.Info("FenroRo initialized");
			return true;
		}

		/// <summary>
		/// The ports are applied only when the wrapper raises its config-override callback, using
		/// the values Initialize stored.
		/// </summary>
		private void WrapperOnConfigOverride() => SetSipPort(_localSipPort, _remoteSipPort);

		/// <summary>
		/// Both parameters are attempted even if the first write fails. The result is false if
		/// either one failed.
		/// </summary>
		private bool SetSipPort(int localSipPort, int remoteSipPort)
		{
			var success = true;
			_logger.Info($"Setting SIP port (local = {localSipPort}, remote = {remoteSipPort})");
			if (!_wrapper.vocal_set_cfg_parameter("sip_local_port", localSipPort))
			{
				success = false;
				_logger.Error("Error setting SIP local port");
			}
			if (!_wrapper.vocal_set_cfg_parameter("sip_remote_port", remoteSipPort))
			{
				success = false;
				_logger.Error("Error setting SIP remote port");
			}
			return success;
		}

		public bool EnableSrtp(bool enable)
		{
			var success = true;
			_logger.Info("Setting SRTP to " + (enable ? "enabled" : "disabled"));
			// Because success starts as true, the result is simply the outcome of the single
			// parameter write.
			success = success && _wrapper.vocal_set_cfg_parameter("rtp_srtp_enable", enable);
			if (!success)
			{
				_logger.Error("Error setting SRTP");
			}
			return (success);
		}

		public bool SetRtpPortRange(int minPortNumber, int maxPortNumber)
		{
			var success = true;
			_logger.Info($"Setting RTP port range to: {minPortNumber} - {maxPortNumber}");
			// The non-short-circuit & makes sure both the minimum and the maximum are written even
			// when one of them fails.
			success = success &
					  _wrapper.vocal_set_cfg_parameter("rtp_port_minimum", minPortNumber) &
					  _wrapper.vocal_set_cfg_parameter("rtp_port_maximum", maxPortNumber);
			if (!success)
			{
				_logger.Error("Error setting RTP port range");
			}
			return (success);
		}

		/// <summary>
		/// Defaults to 60 seconds when called directly. Initialize passes the timeout from InitInfo
		/// instead.
		/// </summary>
		public bool SetSipSessionTimer(int timeout = 60)
		{
			_logger.Info($"Setting SIP session timer to {timeout} sec");
			if (!_wrapper.vocal_set_cfg_parameter("sip_session_timer", timeout))
			{
				_logger.Error("Error setting SIP session timer");
				return false;
			}
			return true;
		}

		public bool SetRtpSessionTimer(int timeout = 15)
		{
			_logger.Info($"Setting RTP session timer to {timeout} sec");
			if (!_wrapper.vocal_set_cfg_parameter("rtp_session_timeout_interval", timeout))
			{
				_logger.Error("Error setting RTP session timer");
				return false;
			}
			return true;
		}

		private bool SetServer(SipServerInfo info)
		{
			_logger.Info("Configuring server");
			var success = true;
			// Any mode other than P2P takes the server branch. P2P sets the default user and
			// display names and disables provider 1. Server mode writes every provider-1 field.
			// The &= keeps attempting each remaining write after a failure.
			if (info.ServerMode == ServerModes.P2P)
			{
				_logger.Info("Setting P2P mode");
				success &= _wrapper.vocal_set_parameter(Wrapper.ParameterId.parm__voip_default_user_name, info.Username);
				success &= _wrapper.vocal_set_parameter(Wrapper.ParameterId.parm__voip_default_display_name, info.DisplayName);
				success &= _wrapper.vocal_set_cfg_parameter("_voip_provider_1.provider_enable", false);
			}
			else
			{
				_logger.Info("Setting SIP Server mode");
				success &= _wrapper.vocal_set_cfg_parameter("_voip_provider_1.provider_name", info.SipServer);
				success &= _wrapper.vocal_set_cfg_parameter("_voip_provider_1.provider_enable", true);
				success &= _wrapper.vocal_set_cfg_parameter("_voip_provider_1.provider_type", 1);
				success &= _wrapper.vocal_set_cfg_parameter("_voip_provider_1.transport", 0);
				success &= _wrapper.vocal_set_cfg_parameter("_voip_provider_1.display_name", info.DisplayName);
				success &= _wrapper.vocal_set_cfg_parameter("_voip_provider_1.user_name", info.Username);
				success &= _wrapper.vocal_set_cfg_parameter("_voip_provider_1.domain_name", info.Domain);
				success &= _wrapper.vocal_set_cfg_parameter("_voip_provider_1.proxy_domain_name", info.OutboundProxy);
				success &= _wrapper.vocal_set_cfg_parameter("_voip_provider_1.auth_user_password", info.Password);
				success &= _wrapper.vocal_set_cfg_parameter("_voip_provider_1.auth_user_name", info.AuthenticationName);
				success &= _wrapper.vocal_set_cfg_parameter("_voip_provider_1.use_outbound_proxy", true);
			}
			if (!success)
			{
				_logger.Error("Error setting server");
			}
			return success;
		}

		public bool SaveConfigFile()
		{
			_logger.Info("Saving Vocal config file");
			if (!_wrapper.vocal_save_config_file())
			{
				_logger.Error("Error saving Vocal config file");
				return false;
			}
			_logger.Info("Saved Vocal config file");
			return true;
		}

		public bool Uninitialize()
		{
			_logger.Info("Uninitializing FenroRo");
			// HangUp runs first, and its result is ignored. Shutdown therefore proceeds whether or
			// not a call was active or the hang-up succeeded.
			HangUp();
			if (!_wrapper.vocal_system_shutdown(new string[0]))
			{
				_logger.Error("Error uninitializing FenroRo");
				return false;
			}
			_logger.Info("Uninitialized FenroRo");
			return true;
		}

		/// <summary>
		/// Reads a space-separated list of integer ids and keeps only numeric tokens that are
		/// defined CodecId values, in their stored order. For example, "0 8 99 x" gives [0, 8] if
		/// only 0 and 8 are defined. A failed read returns an empty list.
		/// </summary>
		public List<CodecId> GetAudioCodecs()
		{
			var codecIds = new List<CodecId>();
			if (_wrapper.vocal_get_cfg_parameter("voip_preferred_audio_codecs", out string codecIdsString))
			{
				var stringCodecIds = codecIdsString.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
				foreach (var stringCodecId in stringCodecIds)
				{
					if (Int32.TryParse(stringCodecId, out int intCodecId) && Enum.IsDefined(typeof(CodecId), intCodecId))
					{
						codecIds.Add((CodecId)intCodecId);
					}
				}
			}
			return codecIds;
		}

		/// <summary>
		/// Writes the ids in list order, each followed by a space. For example, [0, 8] becomes "0 8
		/// ", and GetAudioCodecs drops the trailing empty token through RemoveEmptyEntries. An
		/// empty list writes "", and a null list throws NullReferenceException in the foreach.
		/// </summary>
		public bool SetAudioCodecs(List<CodecId> codecIds)
		{
			var codecsString = "";
			foreach (var codecId in codecIds)
			{
				var id = (int)codecId;
				codecsString += id.ToString();
				codecsString += " ";
			}
			return _wrapper.vocal_set_cfg_parameter("voip_preferred_audio_codecs", codecsString);
		}

		public bool SetEchoCancellation(bool enable)
		{
			return _wrapper.vocal_set_cfg_parameter("voip_echo_canceller_enable", enable);
		}

		public bool GetEchoCancellation()
		{
			// False when the read fails. Boolean.Parse accepts only "true" or "false" in any case,
			// with surrounding whitespace, and throws FormatException for anything else.
			return (_wrapper.vocal_get_cfg_parameter("voip_echo_canceller_enable", out string sEnable) && Boolean.Parse(sEnable));
		}

		public bool SetComfortNoiseGenerator(bool enable)
		{
			// The comfort noise setting is stored under the silence suppression parameter.
			return _wrapper.vocal_set_cfg_parameter("voip_silence_suppression_enable", enable);
		}

		public bool GetComfortNoiseGenerator()
		{
			// Same parsing rule as GetEchoCancellation, applied to the silence suppression
			// parameter.
			return (_wrapper.vocal_get_cfg_parameter("voip_silence_suppression_enable", out string sEnable) && Boolean.Parse(sEnable));
		}

		public bool SetAutomaticGainControl(bool enable)
		{
			return _wrapper.vocal_set_cfg_parameter("voip_agc_enable", enable);
		}

		public bool GetAutomaticGainControl()
		{
			return (_wrapper.vocal_get_cfg_parameter("voip_agc_enable", out string sEnable) && Boolean.Parse(sEnable));
		}


		// +--------------+
		// | Audio Device |
		// +--------------+

		public List<AudioDevice> LoadAudioDevices()
		{
			_logger.Info("Loading audio devices:");
			// Clearing first makes each load replace the cache rather than add to it. The returned
			// list is the cache itself, so a caller's reference sees later reloads, and any edits
			// the caller makes change what SetSpeaker and SetMic search.
			_audioDevices.Clear();
			// Devices are identified at indexes 0 through count - 1. A count of zero or less
			// leaves the list empty.
			var count = _wrapper.vocal_snd_enumerate();
			for (var index = 0; index < count; index++)
			{
				var audioDevice = _wrapper.vocal_snd_identify(index);
				_audioDevices.Add(audioDevice);
				_logger.Info($"\t {audioDevice}");
			}
			return _audioDevices;
		}

		public bool SetSpeaker(string name)
		{
			// Takes the first device that has this exact name and the speaker flag. With duplicate
			// names the earliest index wins, and a name that exists only as a mic does not match.
			var audioDevice = _audioDevices.FirstOrDefault(d => (d.Name == name) && (d.IsSpeaker));
			if (audioDevice == null)
			{
				_logger.Error($"Error setting speaker to {name} (device does not exist)");
				// An unknown name falls back to output device index 0. The fallback's result is
				// not checked, and the method still returns false.
				_wrapper.vocal_snd_output_open(0);
				return false;
			}
			if (_wrapper.vocal_snd_output_open(audioDevice.Index))
			{
				_logger.Info($"Set speaker to: {audioDevice}");
				return true;
			}
			_logger.Error($"Error setting speaker to {audioDevice}");
			return false;
		}

		public bool SetMic(string name)
		{
			var audioDevice = _audioDevices.FirstOrDefault(d => (d.Name == name) && (d.IsMic));
			if (audioDevice == null)
			{
				_logger.Error($"Error setting mic to {name} (device does not exist)");
				// Same fallback as SetSpeaker: input device index 0 is opened, and the method
				// still returns false.
				_wrapper.vocal_snd_input_open(0);
				return false;
			}
			if (_wrapper.vocal_snd_input_open(audioDevice.Index))
			{
				_logger.Info($"Set mic to: {audioDevice}");
				return true;
			}
			_logger.Error($"Error setting mic to {audioDevice}");
			return false;
		}

		public bool SetVolume(int value)
		{
			_logger.Info($"Setting volume to {value}");
			if (!_wrapper.vocal_snd_set_volume(value))
			{
				_logger.Error("Error setting volume");
				return false;
			}
			return true;
		}

		public int GetVolume()
		{
			_logger.Info("Getting volume...");
			// The wrapper's success flag is ignored, so on failure the caller gets whatever value
			// the wrapper wrote to the out parameter.
			_wrapper.vocal_snd_get_volume(out int volume);
			return volume;
		}

		public bool SetMicLevel(int dbValue)
		{
			_logger.Info($"Setting mic level to {dbValue} dB");
			// || short-circuits, so the gain-change event is sent only after the gain parameter
			// has been stored successfully.
			if (!_wrapper.vocal_set_parameter(Wrapper.ParameterId.parm__speakerphone_rx_gain, dbValue) ||
				!_wrapper.vocal_set_event(Wrapper.EventId.EVENT__VOIP_API_GAIN_CHANGE))
			{
				_logger.Error("Error setting mic level");
				return false;
			}
			return true;
		}

		public int GetMicLevel()
		{
			// The out parameter always overwrites this initial 0. On a failed read the caller gets
			// whatever value the wrapper wrote.
			var dB = 0;
			if (_wrapper.vocal_get_parameter(Wrapper.ParameterId.parm__speakerphone_rx_gain, out dB))
			{
				_logger.Info($"Mic level is {dB} dB");
			}
			else
			{
				_logger.Error("Error getting mic level");
			}
			return dB;
		}

		public CallStates CallState
		{
			// Both the public call methods and the wrapper callbacks write this property, and
			// there is no locking around it here.
			get; set;
		} = CallStates.Idle;


		// +------+
		// | Call |
		// +------+

		public void Dial(string dialString)
		{
			_logger.Info($"Dialing (current call state: {CallState})");

			// Going off speaker sets off the off-hook callback, which then starts the call with
			// the stored dial string. The state must be PickingUpToDial, and the dial string
			// stored, before that callback arrives.
			if ((CallState == CallStates.Idle))
			{
				CallState = CallStates.PickingUpToDial;
				_logger.Info($"Preparing to dial: {dialString}");

				_wrapper.vocal_set_parameter(Wrapper.ParameterId.parm__api_dial_string, dialString);
				_wrapper.vocal_set_event(Wrapper.EventId.EVENT__DEV_CMD_SPEAKER_ON);
			}
			else
			{
				_logger.Warn($"Cannot dial out, because the call state is: {CallState}. Will hang up first");
				// Only the latest request is kept. A second Dial while already in HangingUpToDial
				// overwrites the number and calls HangUp again. Trace from Connected: the state
				// becomes HangingUpToDial and speaker-off is sent. The disconnect callback keeps
				// that state, and the on-hook callback then sets Idle and calls Dial, which takes
				// the idle branch.
				_dialString = dialString;
				// The state is set before hanging up, because the on-hook callback may arrive
				// before HangUp returns. HangUp rejects a ringing call, so that is read first.
				var ringingIn = CallState == CallStates.RingingIn;
				_logger.Info("Setting call state to: HangingUpToDial");
				CallState = CallStates.HangingUpToDial;
				if (ringingIn)
				{
					RejectIncomingCall();
				}
				else
				{
					HangUp();
				}
			}
		}

		public bool Answer()
		{
			_logger.Info($"Answering (current call state: {CallState})");
			// Only a ringing call can be answered. The speaker-on event answers it, and CallState
			// becomes Connected only when the answered callback arrives.
			if (CallState != CallStates.RingingIn)
			{
				_logger.Warn("No incoming call to be answered");
				return false;
			}
			return _wrapper.vocal_set_event(Wrapper.EventId.EVENT__DEV_CMD_SPEAKER_ON);
		}

		public bool HangUp()
		{
			_logger.Info($"Hanging up (current call state: {CallState})");
			bool success;
			// While ringing, hanging up means rejecting. In every other state speaker-off is sent,
			// even when Idle.
			if (CallState == CallStates.RingingIn)
			{
				success = RejectIncomingCall();
			}
			else
			{
				success = _wrapper.vocal_set_event(Wrapper.EventId.EVENT__DEV_CMD_SPEAKER_OFF);
			}
			return success;
		}

		public bool RejectIncomingCall()
		{
			_logger.Info($"Rejecting incoming call (current call state: {CallState})");
			return _wrapper.vocal_set_event(Wrapper.EventId.EVENT__VOIP_API_REJECT);
		}

		public bool HookFlash()
		{
			_logger.Info($"Executing hookflash (current call state: {CallState})");
			// Sent whatever the current call state is, and CallState is left unchanged.
			return _wrapper.vocal_set_event(Wrapper.EventId.EVENT__VOIP_API_HOOKFLASH);
		}

		// +--------+
		// | Events |
		// +--------+

		public event Action OnOutgoingCallRinging;
		public event Action OnOutgoingCallConnected;
		public event Action OnOutgoingCallRejected;
		public event Action OnOutgoingCallTimedOut;
		public event Action OnOutgoingCallBusy;
		public event Action<CallInfo> OnIncomingCall;
		public event Action OnIncomingCallAnswered;
		public event Action<bool> OnCallDisconnected;
		public event Action<bool, bool> OnHold;
		public event Action<MessageInfo> OnReceivedMessage;
		public event Action<string, uint, int> OnReceivedMessageStatus;
		public event Action OnRegistering;
		public event Action OnRegistered;
		public event Action<int> OnErrorRegistering;
		public event Action<string> OnLogMessage;

		private void WrapperOnLogMessage(string logMessage)
		{
			_logger.Trace($"VOCAL: {logMessage}");

			// Events are never invoked on the callback's own thread. The delegate is handed to
			// _uiDispatcher.BeginInvoke, and nothing is queued when there are no subscribers. The
			// same pattern is used for every public event below.
			if (OnLogMessage != null)
			{
				_uiDispatcher?.BeginInvoke(OnLogMessage, logMessage);
			}
		}

		private void WrapperOnLineIsOffHook()
		{
			_logger.Info($"Line is off hook (previous call state: {CallState})");
			// Only a pending outgoing dial reacts here. An off-hook caused by answering an
			// incoming call leaves CallState untouched.
			if (CallState == CallStates.PickingUpToDial)
			{
				CallState = CallStates.DialingOut;
				_logger.Info("Dialing");
				_wrapper.vocal_set_event(Wrapper.EventId.EVENT__IPBX_RSP_VOIP_CALL_START);
			}
		}

		private void WrapperOnLineIsOnHookBasedOnSpeakerOffStatus()
		{
			_logger.Trace("WrapperOnLineIsOnHookBasedOnSpeakerOffStatus");
			this.WrapperOnLineIsOnHook();
		}

		private void WrapperOnLineIsOnHookBasedOnIdleStatus()
		{
			// An on-hook based on idle status counts only while an incoming call is still ringing.
			// In every other state the speaker-off callback drives the move to Idle instead.
			if (CallState == CallStates.RingingIn)
			{
				_logger.Trace("WrapperOnLineIsOnHookBasedOnIdleStatus");
				this.WrapperOnLineIsOnHook();
			}
			else
			{
				_logger.Trace($"Ignoring WrapperOnLineIsOnHookBasedOnIdleStatus because call state is {CallState}");
			}
		}

		private void WrapperOnLineIsOnHook()
		{
			_logger.Info($"Line is on hook (previous call state: {CallState})");
			if (CallState == CallStates.HangingUpToDial)
			{
				// Setting Idle before calling Dial makes Dial take its idle branch and start the
				// call, rather than starting another hang-up.
				CallState = CallStates.Idle;
				_logger.Info("Hang up to dial complete.  Dialing now.");
				Dial(_dialString);
			}
			else
			{
				if (CallState == CallStates.RingingIn)
				{
					_logger.Info("Incoming call hung up.");
				}
				// Every state other than HangingUpToDial ends here as Idle, including
				// Disconnecting, Connected and DialingOut.
				CallState = CallStates.Idle;
				_logger.Info("Call state set to Idle.");
			}
		}

		private void WrapperOnOutgoingCallRinging()
		{
			_logger.Info("Outgoing call is ringing");
			if (OnOutgoingCallRinging != null)
			{
				_uiDispatcher?.BeginInvoke(OnOutgoingCallRinging);
			}
		}

		private void WrapperOnOutgoingCallConnected()
		{
			// The state is set before the event is queued, so handlers already see Connected.
			CallState = CallStates.Connected;
			_logger.Info("Outgoing call connected");
			if (OnOutgoingCallConnected != null)
			{
				_uiDispatcher?.BeginInvoke(OnOutgoingCallConnected);
			}
		}

		private void WrapperOnOutgoingCallRejected()
		{
			_logger.Info("Outgoing call rejected");
			if (OnOutgoingCallRejected != null)
			{
				_uiDispatcher?.BeginInvoke(OnOutgoingCallRejected);
			}
			// A rejected, timed-out or busy outgoing call ends with HangUp. From DialingOut this
			// sends speaker-off, and the later on-hook callback returns the state to Idle.
			HangUp();
		}

		private void WrapperOnOutgoingCallTimedOut()
		{
			_logger.Info("Outgoing call timed out.");
			if (OnOutgoingCallTimedOut != null)
			{
				_uiDispatcher?.BeginInvoke(OnOutgoingCallTimedOut);
			}
			HangUp();
		}

		private void WrapperOnOutgoingCallBusy()
		{
			_logger.Info("Outgoing call busy.");
			if (OnOutgoingCallBusy != null)
			{
				_uiDispatcher?.BeginInvoke(OnOutgoingCallBusy);
			}
			HangUp();
		}

		private void WrapperOnIncomingCall()
		{
			var call = new CallInfo();
			// Caller details are read before the state check, so they are logged even for calls
			// that are then rejected.
			_wrapper.vocal_get_parameter(Wrapper.ParameterId.parm__api_remote_address, out string ipAddress);
			call.IpAddress = ipAddress;
			_wrapper.vocal_get_parameter(Wrapper.ParameterId.parm__api_cid_number, out string username);
			call.Username = username;
			_wrapper.vocal_get_parameter(Wrapper.ParameterId.parm__api_cid_name, out string displayName);
			call.DisplayName = ExtractDisplayNameFromCidName(displayName);
			_logger.Info($"Incoming call from {call}");
			// Only an idle line accepts a call. In any other state, including another call already
			// ringing, the new call is rejected and OnIncomingCall is not raised.
			if (CallState == CallStates.Idle)
			{
				CallState = CallStates.RingingIn;
				if (OnIncomingCall != null)
				{
					_uiDispatcher?.BeginInvoke(OnIncomingCall, call);
				}
			}
			else
			{
				_logger.Warn($"Can not answer call, because there is another one in progress already ({CallState})");
				RejectIncomingCall();
			}
		}

		private string ExtractDisplayNameFromCidName(string cidName)
		{
			if (string.IsNullOrEmpty(cidName))
			{
				return "";
			}
			var i = cidName.IndexOf("@");
			if (i >= 0)
			{
				return cidName.Substring(0, i);
			}
			return cidName;
		}

		private void WrapperOnIncomingCallAnswered()
		{
			CallState = CallStates.Connected;
			_logger.Info("Incoming call answered");
			if (OnIncomingCallAnswered != null)
			{
				_uiDispatcher?.BeginInvoke(OnIncomingCallAnswered);
			}
		}

		private void WrapperOnCallDisconnected()
		{
			// The state stays Disconnecting until an on-hook callback sets it to Idle. Dial during
			// that time takes the hang-up-then-redial path. A disconnect caused by that hang-up
			// keeps HangingUpToDial, so the on-hook callback still redials.
			if (CallState != CallStates.HangingUpToDial)
			{
				CallState = CallStates.Disconnecting;
			}
			// The log treats any nonzero value as a remote disconnect, while the event passes true
			// only for exactly 1.
			_wrapper.vocal_get_parameter(Wrapper.ParameterId.parm__api_remote_disconnect, out int disconnectedRemote);
			_logger.Info("Call disconnected " + (disconnectedRemote == 0 ? "locally" : "remotely"));
			if (OnCallDisconnected != null)
			{
				_uiDispatcher?.BeginInvoke(OnCallDisconnected, disconnectedRemote == 1);
			}
		}

		private void WrapperOnHold(bool isOnHold, bool isLocal)
		{
			_logger.Info("Call " + (isOnHold ? "placed on" : "taken off") + (isLocal ? " local" : " remote") + " hold.");
			if (OnHold != null)
			{
				_uiDispatcher?.BeginInvoke(OnHold, isOnHold, isLocal);
			}
		}


		// +----------+
		// | Messages |
		// +----------+

		public bool SendInDialogMessage(string message)
		{
			// No address is passed and the in-dialog flag is set. The call id and CSeq returned by
			// the wrapper are only logged, not returned to the caller.
			if (_wrapper.vocal_voipapi_message_send(null, message, true, out string callId, out int cSeq))
			{
				_logger.Info($"Sent in-dialog message: {message}; call id: {callId}; CSeq: {cSeq}");
				return true;
			}
			_logger.Error($"Error sending in-dialog message: {message}");
			return false;
		}

		public bool SendOutOfDialogMessage(string message, string to)
		{
			var sipAddress = FormatP2pSipAddress(to);
			if (_wrapper.vocal_voipapi_message_send(sipAddress, message, false, out string callId, out int cSeq))
			{
				_logger.Info($"Sent out_of-dialog message to '{sipAddress}': {message}; call id: {callId}; CSeq: {cSeq}");
				return true;
			}
			_logger.Error($"Error sending out-of-dialog message to '{sipAddress}': {message}");
			return false;
		}

		private string FormatP2pSipAddress(string to)
		{
			var result = to;

			// Format the phone number or IP address
			if ((!result.Contains('@')) && (result.Contains('.')))
			{
				result = "unknown@" + result;
			}

			// Append the begin port number if needed, because if the port number is missing, Vocal uses the listen port
			// number instead for remote calls.
			if (result.Length >= 5)
			{
				// Only a four-digit port is recognized as already present. "x@h:5060" is kept as
				// is, "x@h:506" gets a second port appended, and inputs shorter than five
				// characters get no port.
				if (result[result.Length - 5] != ':')
				{
					result += $":{_remoteSipPort}";
				}
			}

			// Prepend 'sip:' if needed
			if (!result.StartsWith("sip:"))
			{
				result = "sip:" + result;
			}

			return result;
		}

		private void WrapperOnReceivedMessage(MessageInfo messageInfo)
		{
			// Remove IP address and port from display name
			var i = messageInfo.DisplayName.LastIndexOf('@');
			if (i > 0)
			{
				messageInfo.DisplayName = messageInfo.DisplayName.Substring(0, i);
			}
			i = messageInfo.DisplayName.IndexOf(':');
			if (i > 0)
			{
				messageInfo.DisplayName = messageInfo.DisplayName.Substring(i + 1);
			}

			// Remove IP address and port from username
			i = messageInfo.Username.IndexOf(':');
			if (i > 0)
			{
				// The received MessageInfo object is changed in place, and that same object is
				// passed to the handlers.
				messageInfo.Username = messageInfo.Username.Substring(i + 1);
			}
			_logger.Info($"Received message: {messageInfo}");
			if (OnReceivedMessage != null)
			{
				_uiDispatcher?.BeginInvoke(OnReceivedMessage, messageInfo);
			}
		}

		private void WrapperOnReceivedMessageStatus(string callId, uint cSeq, int status)
		{
			_logger.Info($"Received message status: call id = {callId}; CSeq = {cSeq}; status = {status}");
			if (OnReceivedMessageStatus != null)
			{
				// The status is forwarded unchanged. Note that cSeq arrives here as uint, while
				// the send methods receive it as int.
				_uiDispatcher?.BeginInvoke(OnReceivedMessageStatus, callId, cSeq, status);
			}
		}

		// +--------------+
		// | Registration |
		// +--------------+

		private void WrapperOnRegistering()
		{
			// The registration callbacks only log and forward. They never read or change
			// CallState.
			_logger.Info("Registering with SIP server...");
			if (OnRegistering != null)
			{
				_uiDispatcher?.BeginInvoke(OnRegistering);
			}
		}

		private void WrapperOnRegistered()
		{
			_logger.Info("Registered with SIP server.");
			if (OnRegistered != null)
			{
				_uiDispatcher?.BeginInvoke(OnRegistered);
			}
		}

		private void WrapperOnErrorRegistering(int errorCode)
		{
			_logger.Error($"Error registering with SIP server ({errorCode}).");
			if (OnErrorRegistering != null)
			{
				_uiDispatcher?.BeginInvoke(OnErrorRegistering, errorCode);
			}
		}
	}
}
