/*
 * Tests Adapter end to end through the Phone helper, which runs a real Wrapper on loopback. A UDP
 * socket on the remote port plays the other phone or the SIP server by exchanging short text
 * datagrams such as INVITE, RINGING, ANSWER and BYE. Each test uses its own port pair. Expect
 * consumes recorded events strictly in order, so a test must expect every event Adapter raises, in
 * sequence. One test swaps the engine for a Moq mock to script callbacks synchronously.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Moq;
using Xunit;

namespace FenroRo.Library.Tests
{
	public class AdapterTests
	{
		// +------+
		// | Jobs |
		// +------+

		[Fact]
		public void InitializeAppliesItsSettingsToTheEngine()
		{
			// SaveConfigFile writes vocal.cfg to the working directory as key=value lines, which
			// is how settings without getters are checked. Disabled flags appear as 0.
			var info = new InitInfo
			{
				SipSessionTimeout = 45,
				RtpSessionTimeout = 20,
				EnableEchoCancellation = false,
				EnableComfortNoiseGeneration = false,
			};
			using (var phone = new Phone(5110, 5112, info))
			{
				Assert.True(phone.Initialized);
				Assert.False(phone.Adapter.GetEchoCancellation());
				Assert.False(phone.Adapter.GetComfortNoiseGenerator());
				Assert.True(phone.Adapter.SaveConfigFile());
				var lines = File.ReadAllLines("vocal.cfg");
				Assert.Contains("sip_local_port=5110", lines);
				Assert.Contains("sip_remote_port=5112", lines);
				Assert.Contains("sip_session_timer=45", lines);
				Assert.Contains("rtp_session_timeout_interval=20", lines);
				Assert.Contains("voip_echo_canceller_enable=0", lines);
			}
		}

		[Fact]
		public void EngineSettingsAreStored()
		{
			using (var phone = new Phone(5120, 5122))
			{
				// Order matters: the list read back must equal the list set, with G729 first.
				var codecs = new List<CodecId> { CodecId.G729, CodecId.PCMA, CodecId.PCMU };
				Assert.True(phone.Adapter.SetAudioCodecs(codecs));
				Assert.Equal(codecs, phone.Adapter.GetAudioCodecs());
				Assert.True(phone.Adapter.SetAutomaticGainControl(true));
				Assert.True(phone.Adapter.GetAutomaticGainControl());
				Assert.True(phone.Adapter.EnableSrtp(true));
				Assert.True(phone.Adapter.SetRtpPortRange(10000, 20000));
				// These settings are checked at the engine's named config keys; the values come
				// back as text, such as "true" and "20000".
				Assert.True(phone.Wrapper.vocal_get_cfg_parameter("rtp_srtp_enable", out var srtp));
				Assert.Equal("true", srtp);
				Assert.True(phone.Wrapper.vocal_get_cfg_parameter("rtp_port_maximum", out var maximum));
				Assert.Equal("20000", maximum);
			}
		}

		[Fact]
		public void SoundDevicesAreListedAndPicked()
		{
			// The device list comes from this process-wide variable as name:flags pairs. From the
			// expected output, 1 marks a mic, 2 a speaker and 3 both. The variable persists into
			// later tests.
			Environment.SetEnvironmentVariable("VOCALLIB_DEVICES", "Speakers:2;Microphone:1;USB Headset:3");
			using (var phone = new Phone(5130, 5132))
			{
				var devices = phone.Adapter.LoadAudioDevices().Select(d => d.ToString());
				Assert.Equal(new[] { "0. [Speaker] Speakers", "1. [Mic] Microphone", "2. [Speaker][Mic] USB Headset" }, devices);
				Assert.True(phone.Adapter.SetSpeaker("USB Headset"));
				Assert.True(phone.Adapter.SetMic("Microphone"));
				Assert.True(phone.Adapter.SetVolume(80));
				Assert.Equal(80, phone.Adapter.GetVolume());
				Assert.True(phone.Adapter.SetMicLevel(-6));
				Assert.Equal(-6, phone.Adapter.GetMicLevel());
			}
		}

		[Fact]
		public void OutgoingCallIsPlacedAndHungUp()
		{
			// The username and display name become the second and third words of the INVITE.
			var info = new InitInfo { SipServerInfo = new SipServerInfo { Username = "alice", DisplayName = "Alice" } };
			using (var phone = new Phone(5140, 5142, info))
			{
				phone.Adapter.Dial("127.0.0.1");
				Assert.Equal("INVITE alice Alice", phone.Receive());
				// Each peer reply yields one event, which Expect takes in order.
				phone.Send("RINGING");
				phone.Expect("ringing");
				phone.Send("ANSWER");
				phone.Expect("connected");
				Assert.Equal(Adapter.CallStates.Connected, phone.Adapter.CallState);
				Assert.True(phone.Adapter.HangUp());
				Assert.Equal("BYE", phone.Receive());
				// ExpectState polls for up to five seconds because the state may change after the
				// event has been recorded.
				phone.Expect("disconnected remote=False");
				phone.ExpectState(Adapter.CallStates.Idle);
			}
		}

		[Fact]
		public void IncomingCallIsAnsweredAndEndedByTheCaller()
		{
			using (var phone = new Phone(5150, 5152))
			{
				// The INVITE format is username followed by display name, and the name may contain
				// spaces. The event shows the name with username@sender-address.
				phone.Send("INVITE bob Bob Smith");
				Assert.Equal("RINGING", phone.Receive());
				phone.Expect("incoming Bob Smith (bob@127.0.0.1)");
				Assert.True(phone.Adapter.Answer());
				Assert.Equal("ANSWER", phone.Receive());
				phone.Expect("answered");
				phone.Send("BYE");
				phone.Expect("disconnected remote=True");
			}
		}

		[Fact]
		public void HoldIsReportedBothWays()
		{
			using (var phone = new Phone(5160, 5162))
			{
				// Connect leaves an answered outgoing call, so hold acts on an established call.
				phone.Connect();
				Assert.True(phone.Adapter.HookFlash());
				Assert.Equal("HOLD", phone.Receive());
				phone.Expect("hold True local=True");
				phone.Send("HOLD");
				phone.Expect("hold True local=False");
			}
		}

		[Fact]
		public void MessagesAreSentAndReceived()
		{
			var info = new InitInfo { SipServerInfo = new SipServerInfo { Username = "alice", DisplayName = "Alice" } };
			using (var phone = new Phone(5170, 5172, info))
			{
				Assert.True(phone.Adapter.SendOutOfDialogMessage("hello", "127.0.0.1"));
				// Header words are MESSAGE, call id, cseq, username and display name, and the body
				// follows the first newline. The reply echoes the call id and cseq with 200.
				var header = phone.Receive().Split('\n');
				var fields = header[0].Split(' ');
				Assert.Equal(new[] { "MESSAGE", "alice", "Alice" }, new[] { fields[0], fields[3], fields[4] });
				Assert.Equal("hello", header[1]);
				phone.Send($"STATUS {fields[1]} {fields[2]} 200");
				phone.Expect($"status {fields[1]} {fields[2]} 200");

				// An incoming message is acknowledged with STATUS and its call id, cseq and 200,
				// as the Receive below checks.
				phone.Send("MESSAGE 7@127.0.0.1 3 bob Bob\nhi there");
				phone.Expect("message from bob (Bob): hi there");
				Assert.Equal("STATUS 7@127.0.0.1 3 200", phone.Receive());

				phone.Connect();
				Assert.True(phone.Adapter.SendInDialogMessage("in call"));
				Assert.EndsWith("\nin call", phone.Receive());
			}
		}

		[Fact]
		public void RegistrationWithTheSipServerIsReported()
		{
			var server = new SipServerInfo
			{
				ServerMode = ServerModes.SipServer,
				SipServer = "127.0.0.1:5182",
				Username = "alice",
				AuthenticationName = "alice-auth",
				Password = "secret",
			};
			// The server address uses the remote port, so the Peer socket plays the registrar.
			using (var phone = new Phone(5180, 5182, new InitInfo { SipServerInfo = server }))
			{
				phone.Expect("registering");
				// The fields are username, authentication name and password, in that order.
				Assert.Equal("REGISTER alice alice-auth secret", phone.Receive());
				phone.Send("REGISTERED");
				phone.Expect("registered");
			}
		}

		[Fact]
		public void EngineLogReachesOnLogMessageFormatted()
		{
			using (var phone = new Phone(5190, 5192, new InitInfo { EnableVocalLogging = true }))
			{
				// Log collects OnLogMessage lines separately from events; the first one names the
				// listening address.
				Assert.True(phone.Log.TryTake(out var line, 5000));
				Assert.Equal("listening on 127.0.0.1:5190", line);
			}
		}

		// +---------------------------+
		// | Rules and error paths     |
		// +---------------------------+

		[Theory]
		[InlineData("REJECT", "rejected")]
		[InlineData("BUSY", "busy")]
		[InlineData(null, "timed out")]
		public void UnansweredOutgoingCallEndsInIdle(string reply, string expected)
		{
			// A SipSessionTimeout of 1 makes the unanswered case end quickly. With no reply, the
			// peer sees CANCEL and the Adapter reports a timeout.
			using (var phone = new Phone(5200, 5202, new InitInfo { SipSessionTimeout = 1 }))
			{
				phone.Adapter.Dial("127.0.0.1");
				phone.Receive();
				if (reply != null)
				{
					phone.Send(reply);
				}
				else
				{
					Assert.Equal("CANCEL", phone.Receive());
				}
				phone.Expect(expected);
				phone.ExpectState(Adapter.CallStates.Idle);
			}
		}

		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void DialAfterOrDuringACallHangsUpThenRedials(bool peerHungUp)
		{
			using (var phone = new Phone(5210, 5212))
			using (var other = new UdpClient(new IPEndPoint(IPAddress.Loopback, 5214)))
			{
				// A second socket plays the new callee and proves that the new Dial goes to the
				// new address.
				other.Client.ReceiveTimeout = 5000;
				phone.Connect();
				if (peerHungUp)
				{
					phone.Send("BYE");
					phone.Expect("disconnected remote=True");
					// After a BYE from the peer, the state stays Disconnecting, and Dial must
					// still work from there. In the other case, Dial runs during a connected call.
					Assert.Equal(Adapter.CallStates.Disconnecting, phone.Adapter.CallState);
				}
				phone.Adapter.Dial("127.0.0.1:5214");
				var from = new IPEndPoint(IPAddress.Any, 0);
				Assert.StartsWith("INVITE ", System.Text.Encoding.ASCII.GetString(other.Receive(ref from)));
				phone.ExpectState(Adapter.CallStates.DialingOut);
			}
		}

		[Fact]
		public void DialWorksWithAnEngineThatCallsBackAtOnce()
		{
			// The engine raises each callback from inside the call that sets it off.
			var engine = new Mock<IWrapper>();
			// stored captures the dial string when it is set, and dialed copies it only when call
			// start fires. This proves the string is set before that event and that the second
			// address replaces the first.
			string stored = null, dialed = null;
			engine.Setup(w => w.vocal_set_parameter(Wrapper.ParameterId.parm__api_dial_string, It.IsAny<string>()))
				.Callback((Wrapper.ParameterId id, string number) => stored = number).Returns(true);
			engine.Setup(w => w.vocal_set_event(Wrapper.EventId.EVENT__DEV_CMD_SPEAKER_ON))
				.Returns(true).Raises(w => w.OnLineIsOffHook += null);
			engine.Setup(w => w.vocal_set_event(Wrapper.EventId.EVENT__IPBX_RSP_VOIP_CALL_START))
				.Callback(() => dialed = stored).Returns(true);
			engine.Setup(w => w.vocal_set_event(Wrapper.EventId.EVENT__DEV_CMD_SPEAKER_OFF))
				.Returns(true).Raises(w => w.OnLineIsOnHookBasedOnSpeakerOffStatus += null);
			// The mocks are loose, so calls without a setup return false. Mock.Of's BeginInvoke
			// does nothing, so no Adapter handler runs here.
			var adapter = new Adapter(engine.Object, null, Mock.Of<IDispatcher>());

			adapter.Dial("127.0.0.1:5300");
			Assert.Equal("127.0.0.1:5300", dialed);
			adapter.Dial("127.0.0.1:5302");
			Assert.Equal("127.0.0.1:5302", dialed);
			Assert.Equal(Adapter.CallStates.DialingOut, adapter.CallState);
		}

		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void IncomingCallRejectedOrCancelledEndsInIdle(bool reject)
		{
			using (var phone = new Phone(5220, 5222))
			{
				phone.Send("INVITE bob Bob");
				phone.Receive();
				phone.Expect("incoming Bob (bob@127.0.0.1)");
				if (reject)
				{
					Assert.True(phone.Adapter.RejectIncomingCall());
					Assert.Equal("REJECT", phone.Receive());
				}
				else
				{
					// The caller's CANCEL must also bring the state back to Idle.
					phone.Send("CANCEL");
				}
				phone.ExpectState(Adapter.CallStates.Idle);
			}
		}

		[Fact]
		public void RequestsWithNothingToActOnReturnFalse()
		{
			// Only "Speakers" exists, so selecting "Headphones" fails. Answer fails because no
			// call is ringing.
			Environment.SetEnvironmentVariable("VOCALLIB_DEVICES", "Speakers:2");
			using (var phone = new Phone(5230, 5232))
			{
				Assert.False(phone.Adapter.Answer());
				phone.Adapter.LoadAudioDevices();
				Assert.False(phone.Adapter.SetSpeaker("Headphones"));
			}
		}

		[Fact]
		public void InitializeFailsWhenTheSipPortIsTaken()
		{
			// Binding 5240 first makes Initialize return false; Dispose still calls Uninitialize.
			using (new UdpClient(new IPEndPoint(IPAddress.Loopback, 5240)))
			using (var phone = new Phone(5240, 5242))
			{
				Assert.False(phone.Initialized);
			}
		}

		[Fact]
		public void RegistrationWithNoAnswerReportsAnError()
		{
			var server = new SipServerInfo { ServerMode = ServerModes.SipServer, SipServer = "127.0.0.1:5252" };
			using (var phone = new Phone(5250, 5252, new InitInfo { SipServerInfo = server }))
			{
				phone.Expect("registering");
				// The interpolated int prints in decimal, so the expected text is "registration
				// error 911".
				phone.Expect($"registration error {0x38F}");
			}
		}

		[Fact]
		public void GetAudioCodecsDropsUnknownIds()
		{
			using (var phone = new Phone(5260, 5262))
			{
				// Codec ids are stored as space-separated numbers. 2 is not a CodecId member and x
				// is not a number, so both are dropped: "8 2 x 0" reads back as PCMA, PCMU.
				Assert.True(phone.Wrapper.vocal_set_cfg_parameter("voip_preferred_audio_codecs", "8 2 x 0"));
				Assert.Equal(new List<CodecId> { CodecId.PCMA, CodecId.PCMU }, phone.Adapter.GetAudioCodecs());
			}
		}
	}
}
