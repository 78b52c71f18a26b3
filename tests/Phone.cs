using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace FenroRo.Library.Tests
{
	/// <summary>
	/// An Adapter over the engine stand-in on 127.0.0.1, with a UDP socket on the remote port that
	/// plays the other phone or the SIP server. Every Adapter event is recorded as a line of text;
	/// the dispatcher runs each handler at once.
	/// </summary>
	public sealed class Phone : IDispatcher, IDisposable
	{
		public readonly Wrapper Wrapper = new Wrapper();
		public readonly Adapter Adapter;
		public readonly UdpClient Peer;
		public readonly bool Initialized;
		public readonly BlockingCollection<string> Log = new BlockingCollection<string>();
		private readonly BlockingCollection<string> _events = new BlockingCollection<string>();
		private readonly int _localPort;

		public Phone(int localPort, int remotePort, InitInfo info = null)
		{
			_localPort = localPort;
			Peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, remotePort));
			Peer.Client.ReceiveTimeout = 5000;
			Adapter = new Adapter(Wrapper, null, this);
			Adapter.OnOutgoingCallRinging += () => _events.Add("ringing");
			Adapter.OnOutgoingCallConnected += () => _events.Add("connected");
			Adapter.OnOutgoingCallRejected += () => _events.Add("rejected");
			Adapter.OnOutgoingCallTimedOut += () => _events.Add("timed out");
			Adapter.OnOutgoingCallBusy += () => _events.Add("busy");
			Adapter.OnIncomingCall += call => _events.Add($"incoming {call}");
			Adapter.OnIncomingCallAnswered += () => _events.Add("answered");
			Adapter.OnCallDisconnected += remote => _events.Add($"disconnected remote={remote}");
			Adapter.OnHold += (onHold, local) => _events.Add($"hold {onHold} local={local}");
			Adapter.OnReceivedMessage += m => _events.Add($"message from {m.Username} ({m.DisplayName}): {m.Body}");
			Adapter.OnReceivedMessageStatus += (callId, cSeq, status) => _events.Add($"status {callId} {cSeq} {status}");
			Adapter.OnRegistering += () => _events.Add("registering");
			Adapter.OnRegistered += () => _events.Add("registered");
			Adapter.OnErrorRegistering += code => _events.Add($"registration error {code}");
			Adapter.OnLogMessage += Log.Add;
			info = info ?? new InitInfo();
			info.LocalIp = "127.0.0.1";
			info.LocalSipPort = localPort;
			info.RemoteSipPort = remotePort;
			Initialized = Adapter.Initialize(info);
		}

		public void BeginInvoke(Delegate method, params object[] args) => method.DynamicInvoke(args);

		/// <summary>The next event must be this one, within five seconds.</summary>
		public void Expect(string expected)
		{
			Assert.True(_events.TryTake(out var actual, 5000), $"no event; expected '{expected}'");
			Assert.Equal(expected, actual);
		}

		public void ExpectState(Adapter.CallStates expected)
		{
			var clock = Stopwatch.StartNew();
			while (Adapter.CallState != expected && clock.ElapsedMilliseconds < 5000)
			{
				Thread.Sleep(10);
			}
			Assert.Equal(expected, Adapter.CallState);
		}

		/// <summary>The next datagram that reaches the peer socket.</summary>
		public string Receive()
		{
			var from = new IPEndPoint(IPAddress.Any, 0);
			return Encoding.ASCII.GetString(Peer.Receive(ref from));
		}

		public void Send(string text)
		{
			var bytes = Encoding.ASCII.GetBytes(text);
			Peer.Send(bytes, bytes.Length, new IPEndPoint(IPAddress.Loopback, _localPort));
		}

		/// <summary>Dials the peer socket and has it answer.</summary>
		public void Connect()
		{
			Adapter.Dial("127.0.0.1");
			Assert.StartsWith("INVITE ", Receive());
			Send("ANSWER");
			Expect("connected");
		}

		public void Dispose()
		{
			Adapter.Uninitialize();
			Peer.Close();
		}
	}
}
