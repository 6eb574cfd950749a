/*
 * Talks to a TXT over TCP on port 65000. The constructor asks for the device's name and firmware.
 * start enters online mode, sends the configuration and starts a background loop, and stop ends
 * the loop and leaves online mode. In each round the loop resends the configuration if it differs
 * from the copy last sent, sends the control data, replaces the sensor snapshot with the reply and
 * raises events. Callers change outputs by changing the objects that getControl and getConfig
 * return, and the loop picks those changes up.
 */
using System;
using System.Collections;
using System.Net.Sockets;
using System.Threading;

namespace FT
{
	public class FTDevice
	{
		public const int Port = 65000;

		Socket sck;
		InputStream iStream;
		OutputStream oStream;
		Thread thread;
		volatile bool running;
		ExchangeDataIn sensors = new ExchangeDataIn();
		ExchangeDataOut control = new ExchangeDataOut();
		X1config config = new X1config();
		CommandUpdateConfig cmdConfig;
		/// <summary>
		/// These are copies of the configuration arrays as last sent. Each round compares them with
		/// the live configuration to detect changes.
		/// </summary>
		Array[] sentConfig;
		bool soundPending;

		public string Name { get; private set; }
		public string Firmware { get; private set; }

		public event EventHandler onConnectionLost;
		public event EventHandler Changed;
		public event EventHandler ReallyChanged;
		public event EventHandler SoundDone;

		public FTDevice(string ip)
		{
			sck = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			sck.Connect(ip, Port);
			iStream = new InputStream(sck);
			oStream = new OutputStream(sck);
			cmdConfig = new CommandUpdateConfig(config);

			oStream.writeUInt(CommandID.QueryStatus);
			oStream.flush();
			expect(ResponseID.QueryStatus);
			Name = iStream.readString(16).TrimEnd('\0');
			uint fw = iStream.readUInt();
			// The top three bytes hold the three parts of the version. For example, 0x04060600
			// gives "4.6.6".
			Firmware = (fw >> 24) + "." + ((fw >> 16) & 0xFF) + "." + ((fw >> 8) & 0xFF);
		}

		private void expect(uint id)
		{
			if (iStream.readUInt() != id)
				throw new FTException("unexpected response");
		}

		private Array[] configState()
		{
			return new Array[] { (Array)config.motor.Clone(), (Array)config.uni.Clone(),
				(Array)config.cnt.Clone(), (Array)config.motor_config.Clone() };
		}

		private void sendConfig()
		{
			sentConfig = configState();
			cmdConfig.writeTo(oStream);
			oStream.flush();
			var r = new ResponseUpdateConfig();
			r.readFrom(iStream);
			if (!r.isValid())
				throw new FTException("invalid response to UpdateConfig");
		}

		public void start()
		{
			oStream.writeUInt(CommandID.StartOnline);
			oStream.writeString("EvreTor", 64);
			oStream.flush();
			expect(ResponseID.StartOnline);
			sendConfig();

			running = true;
			thread = new Thread(run);
			thread.IsBackground = true;
			thread.Start();
		}

		private void run()
		{
			try
			{
				while (running)
				{
					// The four arrays are compared element by element, and any difference leads to
					// a new UpdateConfig.
					if (!StructuralComparisons.StructuralEqualityComparer.Equals(configState(), sentConfig))
					{
						cmdConfig.inc();
						sendConfig();
					}
					new CommandExchangeData(control).writeTo(oStream);
					oStream.flush();
					var r = new ResponseExchangeData();
					r.readFrom(iStream);
					if (!r.isValid())
						throw new FTException("invalid response to ExchangeData");

					// ReallyChanged fires only when sensors.changed finds a difference from the
					// previous reading. Changed fires in every round.
					var previous = sensors;
					sensors = r.getData();
					if (Changed != null)
						Changed(this, EventArgs.Empty);
					if (sensors.changed(previous, config) && ReallyChanged != null)
						ReallyChanged(this, EventArgs.Empty);
					// The sound counts as finished once the TXT echoes the sound command id that
					// playSound set.
					if (soundPending && sensors.m_sound_command_id == control.m_sound_command_id)
					{
						soundPending = false;
						if (SoundDone != null)
							SoundDone(this, EventArgs.Empty);
					}
					Thread.Sleep(10);
				}
			}
			catch (Exception)
			{
				// A failure after stop has cleared running is expected and not reported. An
				// unexpected failure closes the socket and raises onConnectionLost, after which
				// the loop ends.
				if (running)
				{
					running = false;
					sck.Close();
					if (onConnectionLost != null)
						onConnectionLost(this, EventArgs.Empty);
				}
			}
		}

		public void disconnect()
		{
			sck.Close();
		}

		public void stop()
		{
			running = false;
			// This waits at most one second for the loop to end, so that StopOnline does not
			// normally interleave with an ExchangeData round.
			if (thread != null)
				thread.Join(1000);
			try
			{
				if (sck.Connected)
				{
					oStream.writeUInt(CommandID.StopOnline);
					oStream.flush();
					expect(ResponseID.StopOnline);
				}
			}
			catch (Exception) {}
			sck.Close();
		}

		public ExchangeDataIn getSensors()
		{
			return sensors;
		}

		public ExchangeDataOut getControl()
		{
			return control;
		}

		public X1config getConfig()
		{
			return config;
		}

		public void playSound(int idx)
		{
			// This only prepares the request, which the loop sends with the next ExchangeData.
			control.m_sound_index = (ushort)idx;
			control.m_sound_repeat = 1;
			control.m_sound_command_id++;
			soundPending = true;
		}

		public void reset()
		{
			for (int i = 0; i < Cfg.IZ_PWM_CHAN; i++)
				control.m_pwmOutputValues[i] = 0;
			for (int i = 0; i < Cfg.IZ_MOTOR; i++)
			{
				control.m_motor_distance[i] = 0;
				control.m_motor_master[i] = 0;
				control.m_motor_command_id[i]++;
			}
		}
	}
}
