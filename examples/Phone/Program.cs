/*
 * Runs an interactive console phone. It parses command-line options into an InitInfo, builds an
 * Adapter whose dispatcher invokes handlers immediately, and subscribes a printing handler to
 * every Adapter event. It then initializes and runs one command per input line. Each command maps
 * to one Adapter call, and most commands print that call's result. The program exits with 2 on an
 * unknown option and 1 if Initialize fails. Otherwise it exits with 0 after "quit" or end of
 * input, and both of those paths call Uninitialize first.
 */
using System;
using FenroRo.Library;

namespace Phone
{
	/// <summary>
	/// A console phone over FenroRoAdapter: settings from the command line, then one command a line
	/// until quit. Every Adapter event is printed as it comes.
	/// </summary>
	internal static class Program
	{
		/// <summary>
		/// Printed as help at startup, on an unknown command, and when the volume argument is not
		/// an integer.
		/// </summary>
		private const string Commands = "commands: dial <address> | answer | hangup | reject | flash | say <text> | " +
			"send <address> <text> | devices | speaker <name> | mic <name> | volume <0-100> | quit";

		/// <summary>
		/// A console program has no UI thread, so each handler runs at once on the engine's thread.
		/// </summary>
		private class ConsoleDispatcher : IDispatcher
		{
			/// <summary>
			/// DynamicInvoke runs the handler synchronously on the calling thread. An exception
			/// from a handler comes back wrapped in TargetInvocationException.
			/// </summary>
			public void BeginInvoke(Delegate method, params object[] args) => method.DynamicInvoke(args);
		}

		private static int Main(string[] args)
		{
			// Only LocalIp is given a value here; every other setting keeps its InitInfo value
			// unless an option below overwrites it.
			var info = new InitInfo { LocalIp = "127.0.0.1" };
			// An option that takes a value consumes the next argument through ++i, as in "--port
			// 5060". If such an option comes last, args[++i] throws IndexOutOfRangeException. A
			// non-numeric port makes int.Parse throw FormatException. Neither exception is caught.
			for (var i = 0; i < args.Length; i++)
			{
				switch (args[i])
				{
					case "--ip": info.LocalIp = args[++i]; break;
					case "--port": info.LocalSipPort = int.Parse(args[++i]); break;
					case "--remote-port": info.RemoteSipPort = int.Parse(args[++i]); break;
					case "--user": info.SipServerInfo.Username = args[++i]; break;
					case "--name": info.SipServerInfo.DisplayName = args[++i]; break;
					case "--log": info.EnableVocalLogging = true; break;
					// The --server option switches the mode away from P2P and sets the server
					// address. It writes into the same SipServerInfo as --user and --password, so
					// the order of these options does not matter.
					case "--server":
						info.SipServerInfo.ServerMode = ServerModes.SipServer;
						info.SipServerInfo.SipServer = args[++i];
						break;
					case "--password": info.SipServerInfo.Password = args[++i]; break;
					default:
						// The first unknown option stops parsing, and the program returns before
						// any Adapter exists.
						Console.WriteLine($"unknown option {args[i]}; options: --ip --port --remote-port --user --name --log --server --password");
						return 2;
				}
			}

			var adapter = new Adapter(null, null, new ConsoleDispatcher());
			// Handlers are attached before Initialize, so events raised during startup, such as
			// registering, are printed too.
			adapter.OnOutgoingCallRinging += () => Console.WriteLine("event: outgoing call ringing");
			adapter.OnOutgoingCallConnected += () => Console.WriteLine("event: outgoing call connected");
			adapter.OnOutgoingCallRejected += () => Console.WriteLine("event: outgoing call rejected");
			adapter.OnOutgoingCallTimedOut += () => Console.WriteLine("event: outgoing call timed out");
			adapter.OnOutgoingCallBusy += () => Console.WriteLine("event: outgoing call busy");
			adapter.OnIncomingCall += call => Console.WriteLine($"event: incoming call from {call}");
			adapter.OnIncomingCallAnswered += () => Console.WriteLine("event: incoming call answered");
			// In the tests, a local HangUp gives false and a BYE from the peer gives true.
			adapter.OnCallDisconnected += remote => Console.WriteLine($"event: call disconnected ({(remote ? "remotely" : "locally")})");
			adapter.OnHold += (onHold, local) => Console.WriteLine($"event: {(local ? "local" : "remote")} hold {(onHold ? "on" : "off")}");
			adapter.OnReceivedMessage += message => Console.WriteLine($"event: message from {message.Username} ({message.DisplayName}): {message.Body}");
			adapter.OnReceivedMessageStatus += (callId, cSeq, status) => Console.WriteLine($"event: message {callId} (CSeq {cSeq}) status {status}");
			adapter.OnRegistering += () => Console.WriteLine("event: registering");
			adapter.OnRegistered += () => Console.WriteLine("event: registered");
			adapter.OnErrorRegistering += code => Console.WriteLine($"event: registration error {code}");
			adapter.OnLogMessage += logLine => Console.WriteLine($"engine: {logLine}");

			// Initialize fails, for example, when the SIP port is already bound; the tests show
			// this case. The program then returns 1 without calling Uninitialize.
			if (!adapter.Initialize(info))
			{
				Console.WriteLine($"could not start the phone on {info.LocalIp}:{info.LocalSipPort}");
				return 1;
			}
			Console.WriteLine($"phone on {info.LocalIp}:{info.LocalSipPort}; {Commands}");

			string line;
			// ReadLine returns null when input ends or is closed, which leads to the Uninitialize
			// after the loop.
			while ((line = Console.ReadLine()) != null)
			{
				// At most two parts are kept, so the rest keeps its spaces: "say hello there"
				// gives "say" and "hello there". A blank line becomes [""], which the empty case
				// ignores.
				var words = line.Trim().Split(new[] { ' ' }, 2);
				var rest = words.Length > 1 ? words[1] : "";
				switch (words[0])
				{
					case "": break;
					case "quit": adapter.Uninitialize(); return 0;
					// Dial's result is not printed; ringing, connection or failure arrive later as
					// events.
					case "dial": adapter.Dial(rest); Console.WriteLine($"dialing {rest}"); break;
					case "answer": Console.WriteLine($"answer: {adapter.Answer()}"); break;
					case "hangup": Console.WriteLine($"hangup: {adapter.HangUp()}"); break;
					case "reject": Console.WriteLine($"reject: {adapter.RejectIncomingCall()}"); break;
					case "flash": Console.WriteLine($"flash: {adapter.HookFlash()}"); break;
					case "say": Console.WriteLine($"say: {adapter.SendInDialogMessage(rest)}"); break;
					case "send":
						var parts = rest.Split(new[] { ' ' }, 2);
						// The input is "send <address> <text>", while the Adapter call takes text
						// first and address second. With no text, Length is 1, so && skips the
						// call and prints False.
						Console.WriteLine($"send: {parts.Length == 2 && adapter.SendOutOfDialogMessage(parts[1], parts[0])}");
						break;
					case "devices":
						foreach (var device in adapter.LoadAudioDevices())
						{
							Console.WriteLine(device);
						}
						break;
					case "speaker": Console.WriteLine($"speaker: {adapter.SetSpeaker(rest)}"); break;
					case "mic": Console.WriteLine($"mic: {adapter.SetMic(rest)}"); break;
					case "volume":
						// The value is passed to SetVolume without a range check.
						Console.WriteLine(int.TryParse(rest, out var volume) ? $"volume: {adapter.SetVolume(volume)}" : Commands);
						break;
					default: Console.WriteLine(Commands); break;
				}
			}
			adapter.Uninitialize();
			return 0;
		}
	}
}
