/*
 * Checks DirecTVSerialBlaster against the SerialPort and Receiver classes in System.IO.Ports. Each
 * test writes a temporary .config naming one COM port, builds the blaster on that temp path, then
 * reads the blaster's effect back through Receiver.At. Receivers sit in a static dictionary for
 * the life of the process, so each test uses its own port, COM1 to COM5, to keep receiver state
 * apart.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace HDPVRIrBlasterBridge.Tests
{
	/// <summary>
	/// The library's jobs, run against the stand-in COM ports; each test keeps to its own port.
	/// </summary>
	public class DirecTVSerialBlasterTests
	{
		public DirecTVSerialBlasterTests()
		{
			// GetPortNames reports these names, and COM9 is absent, so the failure case can name a
			// port that does not exist.
			Environment.SetEnvironmentVariable("COM_PORTS", "COM1,COM2,COM3,COM4,COM5");
		}

		/// <summary>
		/// Writes the appSettings entries into the .config beside a new temp file and returns its path.
		/// </summary>
		private static string WriteConfig(string settings)
		{
			var path = Path.GetTempFileName();
			// The blaster is given the bare temp path, and the settings go into path + ".config"
			// beside it.
			File.WriteAllText(path + ".config", string.Format("<configuration><appSettings>{0}</appSettings></configuration>", settings));
			return path;
		}

		private static string Setting(string key, string value)
		{
			return string.Format("<add key=\"{0}\" value=\"{1}\" />", key, value);
		}

		[Theory]
		[InlineData("2000", 2000)]
		[InlineData("soon", 1500)]
		public void OpeningPassesTheSettingsToThePort(string readTimeout, int expectedReadTimeout)
		{
			// Expects the padded " 3 " to resolve to COM3, the unreadable "fast" baud rate to give
			// 9600, and "soon" to give a 1500 ms read timeout.
			var path = WriteConfig(Setting("comPort", " 3 ") + Setting("baudRate", "fast") + Setting("readTimeout", readTimeout));
			using (new DirecTVSerialBlaster(path))
			{
				var port = Receiver.At("COM3").Port;
				Assert.True(port.IsOpen);
				Assert.Equal(9600, port.BaudRate);
				Assert.Equal(expectedReadTimeout, port.ReadTimeout);
				Assert.Equal(1500, port.WriteTimeout);
			}
		}

		[Theory]
		[InlineData("", "Unable to determine the com port to use")]
		[InlineData("<add key=\"comPort\" value=\"\" />", "Unable to determine the com port to use")]
		[InlineData("<add key=\"comPort\" value=\"9\" />", "Specified COM port does not exist: 'COM9'")]
		public void OpeningFailsWithoutAUsablePort(string settings, string message)
		{
			var path = WriteConfig(settings);
			var error = Assert.Throws<ApplicationException>(() => new DirecTVSerialBlaster(path));
			Assert.Equal(message, error.Message);
		}

		[Fact]
		public void PowerOnAndOffSwitchTheReceiver()
		{
			using (var blaster = new DirecTVSerialBlaster(WriteConfig(Setting("comPort", "1"))))
			{
				Assert.True(blaster.TurnOnDevice());
				Assert.True(Receiver.At("COM1").IsOn);
				Assert.True(blaster.TurnOffDevice());
				Assert.False(Receiver.At("COM1").IsOn);
			}
		}

		[Fact]
		public void SetChannelTunesOnlyAReceiverThatIsOn()
		{
			using (var blaster = new DirecTVSerialBlaster(WriteConfig(Setting("comPort", "2"))))
			{
				// A fresh COM2 receiver is off, and Obey refuses channel frames while IsOn is
				// false.
				Assert.False(blaster.SetChannel(300));
				Assert.True(blaster.SetChannel(300, true));
				Assert.Equal(300u, Receiver.At("COM2").Channel);
			}
		}

		[Fact]
		public async Task AMissingReplyTimesOutAndHoldsOffOtherCommands()
		{
			// At 19200 baud, Write queues no reply, so ReadByte sleeps 4000 ms and then throws
			// TimeoutException.
			var path = WriteConfig(Setting("comPort", "4") + Setting("baudRate", "19200") + Setting("readTimeout", "4000"));
			using (var blaster = new DirecTVSerialBlaster(path))
			{
				var first = Task.Factory.StartNew(() => blaster.TurnOnDevice(), TaskCreationOptions.LongRunning);
				Thread.Sleep(500);
				// Sent 500 ms into the first command's wait, this call is expected to return false
				// rather than block.
				Assert.False(blaster.TurnOffDevice());
				await Assert.ThrowsAsync<TimeoutException>(() => first);
				// The timed-out command freed the lock, so the next one waits for its own reply.
				Assert.Throws<TimeoutException>(() => blaster.TurnOffDevice());
			}
		}

		[Fact]
		public void DisposeClosesThePort()
		{
			new DirecTVSerialBlaster(WriteConfig(Setting("comPort", "5"))).Dispose();
			// Receiver.Port keeps the last port opened on COM5, so its IsOpen shows whether
			// Dispose closed it.
			Assert.False(Receiver.At("COM5").Port.IsOpen);
		}
	}
}
