// Stand-in for the host off Windows: the Windows COM ports, each with a DirecTV receiver on its far
// end. The build compiles it in place of the System.IO.Ports package; COM_PORTS names the ports.
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace System.IO.Ports
{
	public enum Parity
	{
		None
	}

	public enum StopBits
	{
		One = 1
	}

	/// <summary>
	/// A COM port named in COM_PORTS, wired to the receiver of the same name.
	/// </summary>
	public sealed class SerialPort : IDisposable
	{
		private readonly Queue<byte> _replies = new Queue<byte>();

		public SerialPort(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits)
		{
			PortName = portName;
			BaudRate = baudRate;
		}

		public string PortName { get; private set; }

		public int BaudRate { get; private set; }

		public int ReadTimeout { get; set; }

		public int WriteTimeout { get; set; }

		public bool IsOpen { get; private set; }

		/// <summary>
		/// The port names listed, comma-separated, in the environment variable COM_PORTS.
		/// </summary>
		public static string[] GetPortNames()
		{
			var names = Environment.GetEnvironmentVariable("COM_PORTS") ?? string.Empty;
			return names.Split(',').Select(name => name.Trim()).Where(name => name.Length > 0).ToArray();
		}

		public void Open()
		{
			Receiver.At(PortName).Port = this;
			IsOpen = true;
		}

		public void Write(byte[] buffer, int offset, int count)
		{
			// The receiver listens at 9600 baud; at any other rate it hears nothing it can answer.
			if (BaudRate != 9600) return;
			var frame = new byte[count];
			Array.Copy(buffer, offset, frame, 0, count);
			_replies.Enqueue(Receiver.At(PortName).Obey(frame));
		}

		/// <summary>
		/// The next reply byte; with none waiting, throws TimeoutException after ReadTimeout ms.
		/// </summary>
		public int ReadByte()
		{
			if (_replies.Count == 0)
			{
				Thread.Sleep(ReadTimeout);
				throw new TimeoutException("The operation has timed out.");
			}
			return _replies.Dequeue();
		}

		public void Close()
		{
			IsOpen = false;
		}

		public void Dispose()
		{
			Close();
		}
	}

	/// <summary>
	/// The DirecTV receiver on the far end of one COM port, kept for the life of the process.
	/// </summary>
	public sealed class Receiver
	{
		private const byte REPLY_VALID = 0xF0;
		private const byte REPLY_INVALID = 0xF1;

		private static readonly Dictionary<string, Receiver> _receivers = new Dictionary<string, Receiver>();
		private readonly string _portName;

		private Receiver(string portName)
		{
			_portName = portName;
		}

		public bool IsOn { get; private set; }

		public uint Channel { get; private set; }

		/// <summary>
		/// The port last opened on this receiver.
		/// </summary>
		public SerialPort Port { get; internal set; }

		/// <summary>
		/// The receiver on the named port.
		/// </summary>
		public static Receiver At(string portName)
		{
			lock (_receivers)
			{
				Receiver receiver;
				if (!_receivers.TryGetValue(portName, out receiver))
				{
					receiver = new Receiver(portName);
					_receivers.Add(portName, receiver);
				}
				return receiver;
			}
		}

		/// <summary>
		/// Carries out one frame and returns the reply byte.
		/// </summary>
		internal byte Obey(byte[] frame)
		{
			if (frame.Length < 2 || frame[0] != 0xFA) return REPLY_INVALID;
			if (frame[1] == 0x82)
			{
				IsOn = true;
				Console.Error.WriteLine("{0}: on", _portName);
			}
			else if (frame[1] == 0x81)
			{
				IsOn = false;
				Console.Error.WriteLine("{0}: off", _portName);
			}
			else if (frame[1] == 0xA6 && frame.Length >= 4 && IsOn)
			{
				Channel = (uint)(frame[2] * 256 + frame[3]);
				Console.Error.WriteLine("{0}: channel {1}", _portName, Channel);
			}
			else
			{
				return REPLY_INVALID;
			}
			return REPLY_VALID;
		}
	}
}
