/*
 * Sends power and channel commands to a set-top box over a serial port and reports whether the box
 * acknowledged them. The constructor reads the port and its settings from an application
 * configuration file and opens the port, which stays open until Dispose. Each command method takes
 * a shared lock, writes one byte frame and reads a single reply byte, treating three reply codes
 * as success. Calls from several threads are serialized by that lock, and a call that cannot get
 * it within three seconds returns false without writing anything.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace HDPVRIrBlasterBridge
{
	public sealed class DirecTVSerialBlaster : IDisposable
	{
		private const byte COMMAND_PREFIX = 0xFA;
		private const byte COMMAND_DEVICE_OFF = 0x81;
		private const byte COMMAND_DEVICE_ON = 0x82;
		private const byte COMMAND_OSD_OFF = 0x86;
		private const byte COMMAND_CHANNEL_SET = 0xA6;

		private const byte RETURN_VALID = 0xF0;
		private const byte RETURN_PROCESSING = 0xF2;
		private const byte RETURN_COMPLETE = 0xf4;

		private bool _disposed = false;
		private readonly object _classLock = new object();
		private SerialPort _serialPort = null;

		/// <summary>
		/// Throws ApplicationException when the configuration cannot be opened, lacks app settings,
		/// has no usable comPort value, or names a port the machine does not list. Missing or
		/// unparsable baudRate and timeout values fall back to 9600 and 1500 ms.
		/// </summary>
		public DirecTVSerialBlaster(string configurationFile)
		{
			var config = ConfigurationManager.OpenExeConfiguration(configurationFile);
			if (config == null)
			{
				throw new ApplicationException("Unable to open the configuration file.");
			}

			if (config.AppSettings == null)
			{
				throw new ApplicationException("Unable to load the application settigns form the configuration file");
			}

			if (!config.AppSettings.Settings.AllKeys.Contains("comPort"))
			{
				throw new ApplicationException("Unable to determine the com port to use");
			}

			var comPort = config.AppSettings.Settings["comPort"].Value;
			if (string.IsNullOrEmpty(comPort))
			{
				throw new ApplicationException("Unable to determine the com port to use");
			}

			var comPorts = SerialPort.GetPortNames();
			// The setting holds only the port number, so a value of " 3 " becomes "COM3", and that
			// name must appear in the list returned by GetPortNames.
			if (!comPorts.Contains(string.Format("COM{0}", comPort.Trim())))
			{
				throw new ApplicationException(string.Format("Specified COM port does not exist: 'COM{0}'", comPort.Trim()));
			}

			var baudRate = 9600;
			if (config.AppSettings.Settings.AllKeys.Contains("baudRate"))
			{
				var baudRateString = config.AppSettings.Settings["baudRate"].Value;
				// TryParse sets the out value to 0 when it fails, so the default has to be
				// assigned again.
				if (!int.TryParse(baudRateString, out baudRate))
				{
					baudRate = 9600;
				}
			}

			var readTimeOut = 1500;
			if (config.AppSettings.Settings.AllKeys.Contains("readTimeout"))
			{
				var readTimeOutString = config.AppSettings.Settings["readTimeout"].Value;
				if (!int.TryParse(readTimeOutString, out readTimeOut))
				{
					readTimeOut = 1500;
				}
			}
			Debug.WriteLine("Read Time Out: {0}", readTimeOut);

			var writeTimeOut = 1500;
			if (config.AppSettings.Settings.AllKeys.Contains("writeTimeOut"))
			{
				var writeTimeOutString = config.AppSettings.Settings["writeTimeOut"].Value;
				if (!int.TryParse(writeTimeOutString, out writeTimeOut))
				{
					writeTimeOut = 1500;
				}
			}
			Debug.WriteLine("Write Time Out: {0}", writeTimeOut);

			_serialPort = new SerialPort(string.Format("COM{0}", comPort.Trim()), baudRate, Parity.None, 8, StopBits.One)
				{
					ReadTimeout = readTimeOut, WriteTimeout = writeTimeOut
				};

			// The port opened here is held for the whole life of the instance, and every command
			// method writes to it without checking that it is still open.
			_serialPort.Open();
		}

		~DirecTVSerialBlaster()
		{
			Dispose(false);
		}

		/// <summary>
		/// The finalizer passes false, so the port object is only closed and disposed on an
		/// explicit Dispose call; a finalizer run just sets the flag.
		/// </summary>
		private void Dispose(bool disposing)
		{
			if (!_disposed)
			{
				if (disposing)
				{
					if (_serialPort != null)
					{
						if (_serialPort.IsOpen)
						{
							_serialPort.Close();
						}
						_serialPort.Dispose();
					}
				}

				_disposed = true;
			}
		}

		[SuppressMessage("Microsoft.Usage", "CA1816:CallGCSuppressFinalizeCorrectly", Justification = "Safe to call GC.SurppressFinalize here even though the destructor may not have been fired.")]
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Turn off the device.
		/// </summary>
		public bool TurnOffDevice()
		{
			// Waits up to 3000 ms for another command to finish; a false result here means nothing
			// was sent.
			if (!Monitor.TryEnter(_classLock, 3000)) return false;
			try
			{
				var commands = new byte[]
					{
						COMMAND_PREFIX,
						COMMAND_DEVICE_OFF
					};

				_serialPort.Write(commands, 0, commands.Length);
				
				// Only the first reply byte is read. Any other value, or -1 at end of stream,
				// falls through to false. A read timeout throws TimeoutException, and the finally
				// block still releases the lock.
				switch (_serialPort.ReadByte())
				{
					case RETURN_VALID:
						return true;
					case RETURN_PROCESSING:
						return true;
					case RETURN_COMPLETE:
						return true;
					default:
						break;
				}
			}
			finally
			{
				Monitor.Exit(_classLock);
			}
			return false;
		}

		/// <summary>
		/// Turn on the device.
		/// </summary>
		public bool TurnOnDevice()
		{
			// Follows the same lock, write and single-byte reply pattern as TurnOffDevice, with
			// the device-on command.
			if (!Monitor.TryEnter(_classLock, 3000)) return false;
			try
			{
				var commands = new byte[]
					{
						COMMAND_PREFIX,
						COMMAND_DEVICE_ON
					};

				_serialPort.Write(commands, 0, commands.Length);
				
				switch (_serialPort.ReadByte())
				{
					case RETURN_VALID:
						return true;
					case RETURN_PROCESSING:
						return true;
					case RETURN_COMPLETE:
						return true;
					default:
						break;
				}
			}
			finally
			{
				Monitor.Exit(_classLock);
			}
			return false;
		}

		/// <summary>
		/// Set virtual channel.
		/// </summary>
		/// <param name="channelNumber">ChannelNumber to set.</param>
		/// <returns>Did it work?</returns>
		public bool SetChannel(uint channelNumber)
		{
			return SetChannel(channelNumber, false);
		}

		/// <summary>
		/// Set virtual channel.
		/// </summary>
		/// <param name="channelNumber">ChannelNumber to set.</param>
		/// <param name="turnOnDevice">Turn on device first.</param>
		/// <returns>Did it work?</returns>
		public bool SetChannel(uint channelNumber, bool turnOnDevice)
		{
			// Monitor is reentrant, so the nested TurnOnDevice call below gets the lock at once on
			// the same thread.
			if (!Monitor.TryEnter(_classLock, 3000)) return false;
			try
			{
				if (turnOnDevice)
				{
					// Its result is discarded, and its reply byte is consumed before the channel
					// frame is written.
					TurnOnDevice();
				}

				// The channel is sent high byte first, then low byte: channel 300 gives 300 / 256
				// = 1 and 300 % 256 = 44.
				var commands = new[]
					{
							COMMAND_PREFIX,
							COMMAND_CHANNEL_SET,
							(byte) (channelNumber / 256),
							(byte) (channelNumber % 256),
							(byte) 0xFF,
							(byte) 0xFF,
							(byte) 0
						};

				_serialPort.Write(commands, 0, commands.Length);
				
				switch (_serialPort.ReadByte())
				{
					case RETURN_VALID:
						return true;
					case RETURN_PROCESSING:
						return true;
					case RETURN_COMPLETE:
						return true;
					default:
						break;
				}
			}
			finally
			{
				Monitor.Exit(_classLock);
			}
			return false;
		}

		/// <summary>
		/// Get the virtual channel.
		/// </summary>
		/// <returns>The virtual channel number.</returns>
		public uint GetChannel()
		{
			// no such thing for this type of device...
			return 0; 
		}
	}
}
