// Stand-in for the fischertechnik TXT controller, so that EvreTor can be tried and
// tested on a machine without one; it is no part of the program. It listens on
// 127.0.0.1:65000, answers the TXT's online protocol from what it is sent, and takes
// input and counter values typed on its standard input ("I3 1200", "C2 40").
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using FT;

namespace TXTStandIn
{
	public class TXT
	{
		public const int Port = 65000;
		public const uint Firmware = 0x04060600;

		public readonly string name;
		public readonly short[] inputs = new short[8];
		public readonly short[] counters = new short[4];
		public readonly short[] pwm = new short[8];
		public readonly bool[] motor = new bool[4];
		public readonly byte[] inputMode = new byte[8];
		public readonly bool[] inputDigital = new bool[8];
		public int soundIndex = -1;
		public bool online;
		TcpListener listener;

		public TXT(string name)
		{
			this.name = name.Length > 16 ? name.Substring(0, 16) : name;
		}

		public static void Main(string[] args)
		{
			var txt = new TXT(args.Length > 0 ? args[0] : "TXT");
			txt.start();
			Console.WriteLine("TXT stand-in '{0}' on 127.0.0.1:{1}; type 'I3 1200' or 'C2 40'", txt.name, Port);
			string line;
			while ((line = Console.ReadLine()) != null)
				txt.input(line);
			Thread.Sleep(Timeout.Infinite);
		}

		public void start()
		{
			listener = new TcpListener(IPAddress.Loopback, Port);
			listener.Start();
			var t = new Thread(serve);
			t.IsBackground = true;
			t.Start();
		}

		public void stop()
		{
			listener.Stop();
		}

		public void input(string line)
		{
			try
			{
				string[] parts = line.Trim().Substring(1).Split(' ');
				short[] target = char.ToUpper(line.Trim()[0]) == 'C' ? counters : inputs;
				target[int.Parse(parts[0]) - 1] = short.Parse(parts[1]);
			}
			catch (Exception)
			{
				Console.WriteLine("? type I<1..8> <value> or C<1..4> <value>");
			}
		}

		void serve()
		{
			try
			{
				while (true)
				{
					Socket s = listener.AcceptSocket();
					try
					{
						session(s);
					}
					catch (Exception) {}	// the program closed the connection
					s.Close();
				}
			}
			catch (Exception) {}	// stopped
		}

		void session(Socket s)
		{
			var i = new InputStream(s);
			var o = new OutputStream(s);
			var data = new ExchangeDataOut();
			short[] motorCmd = new short[4], motorDone = new short[4], steps = new short[4];
			short[] resetCmd = new short[4];
			ushort soundCmd = 0, soundDone = 0;
			DateTime soundAt = DateTime.MaxValue;

			while (true)
			{
				uint id = i.readUInt();
				if (id == CommandID.QueryStatus)
				{
					o.writeUInt(ResponseID.QueryStatus);
					o.writeString(name, 16);
					o.writeUInt(Firmware);
				}
				else if (id == CommandID.StartOnline)
				{
					i.readString(64);
					online = true;
					Console.WriteLine("start online");
					o.writeUInt(ResponseID.StartOnline);
				}
				else if (id == CommandID.StopOnline)
				{
					online = false;
					Console.WriteLine("stop online");
					o.writeUInt(ResponseID.StopOnline);
				}
				else if (id == CommandID.UpdateConfig)
				{
					i.readInt16();	// config id
					i.readInt16();	// extension id
					for (int n = 0; n < 4; n++)
						i.readUInt8();
					for (int n = 0; n < 4; n++)
						motor[n] = i.readUInt8() != 0;
					for (int n = 0; n < 8; n++)
					{
						inputMode[n] = i.readUInt8();
						inputDigital[n] = i.readUInt8() != 0;
						i.readUInt16();
					}
					for (int n = 0; n < 4 + 8; n++)	// counter config, motor config
						i.readUInt();
					Console.WriteLine("config: motors {0}", string.Join(" ", motor));
					for (int n = 0; n < 8; n++)
						Console.WriteLine("  I{0} mode {1}{2}", n + 1, inputMode[n], inputDigital[n] ? " digital" : "");
					o.writeUInt(ResponseID.UpdateConfig);
				}
				else if (id == CommandID.ExchangeData)
				{
					i.readInt16(data.m_pwmOutputValues);
					i.readInt16(data.m_motor_master);
					i.readInt16(data.m_motor_distance);
					i.readInt16(data.m_motor_command_id);
					i.readInt16(data.m_counter_reset_command_id);
					data.m_sound_command_id = i.readUInt16();
					data.m_sound_index = i.readUInt16();
					data.m_sound_repeat = i.readUInt16();
					i.readInt16();

					for (int n = 0; n < 8; n++)
					{
						if (pwm[n] != data.m_pwmOutputValues[n])
							Console.WriteLine("O{0} {1}", n + 1, data.m_pwmOutputValues[n]);
						pwm[n] = data.m_pwmOutputValues[n];
					}
					for (int m = 0; m < 4; m++)
					{
						if (data.m_counter_reset_command_id[m] != resetCmd[m])
						{
							resetCmd[m] = data.m_counter_reset_command_id[m];
							counters[m] = 0;
						}
						if (data.m_motor_command_id[m] != motorCmd[m])
						{
							motorCmd[m] = data.m_motor_command_id[m];
							steps[m] = 0;
						}
						bool limited = data.m_motor_distance[m] > 0;
						if (limited && steps[m] >= data.m_motor_distance[m])
							motorDone[m] = motorCmd[m];
						else if (motor[m] && (pwm[2 * m] != 0 || pwm[2 * m + 1] != 0))
						{
							// Here the counter goes up by one per exchange round while the motor's
							// outputs are on, whereas the TXT itself counts pulses on the counter
							// input.
							counters[m]++;
							steps[m]++;
						}
					}
					if (data.m_sound_command_id != soundCmd)
					{
						soundCmd = data.m_sound_command_id;
						soundIndex = data.m_sound_index;
						// Here the sound counts as done a fixed 500 ms after the request, whereas
						// the TXT reports done when the sound has finished playing.
						soundAt = DateTime.Now.AddMilliseconds(500);
						Console.WriteLine("sound {0}", soundIndex);
					}
					if (DateTime.Now >= soundAt)
						soundDone = soundCmd;

					o.writeUInt(ResponseID.ExchangeData);
					o.writeInt16(inputs);
					o.writeInt16(new short[4]);	// counter inputs
					o.writeInt16(counters);
					o.writeInt16(resetCmd);
					o.writeInt16(motorDone);
					o.writeUInt16(soundDone);
					for (int n = 0; n < 5 * 5 + 1; n++)	// IR, padding
						o.writeUInt8(0);
				}
				else
					throw new FTException("unknown command " + id.ToString("X8"));
				o.flush();
			}
		}
	}
}
