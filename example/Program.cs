using System;
using System.Reflection;
using HDPVRIrBlasterBridge;

namespace Example
{
	/// <summary>
	/// Drives the receiver once: "on", "off" or a channel number, with the settings in Example.dll.config.
	/// </summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			using (var blaster = new DirecTVSerialBlaster(Assembly.GetExecutingAssembly().Location))
			{
				bool worked;
				if (args[0] == "on")
				{
					worked = blaster.TurnOnDevice();
				}
				else if (args[0] == "off")
				{
					worked = blaster.TurnOffDevice();
				}
				else
				{
					worked = blaster.SetChannel(uint.Parse(args[0]), true);
				}
				Console.WriteLine(worked ? "Done" : "Failed");
				return worked ? 0 : 1;
			}
		}
	}
}
