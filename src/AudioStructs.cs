/*
 * Plain data holders: AudioDevice describes one sound device listed through the wrapper, CallInfo
 * carries an incoming caller's details, and both format themselves for log lines.
 */
using System;

namespace FenroRo.Library
{
	public class AudioDevice
	{
		public int Index
		{
			get;
			set;
		}
		public string Name
		{
			get;
			set;
		}
		public bool IsSpeaker
		{
			get;
			set;
		}
		public bool IsMic
		{
			get;
			set;
		}

		public override string ToString()
		{
			var sSpeaker = IsSpeaker ? "[Speaker]" : "";
			var sMic = IsMic ? "[Mic]" : "";
			return $"{Index}. {sSpeaker}{sMic} {Name}";
		}
	}

	public class CallInfo
	{
		public string Username
		{
			get;
			set;
		}
		public string DisplayName
		{
			get;
			set;
		}
		public string IpAddress
		{
			set;
			get;
		}

		public override string ToString()
		{
			return $"{DisplayName} ({Username}@{IpAddress})";
		}
	}
}
