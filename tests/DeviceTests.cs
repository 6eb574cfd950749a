/*
 * Tests FTDevice, the update rules and the change rules against the TXT class from the stub
 * assembly. StandIn starts that TXT once for all tests. Because the tests share it, each test sets
 * the inputs it reads, and values that cross threads are awaited with StandIn.until.
 */
extern alias stub;
using System;
using System.Net.Sockets;
using System.Threading;
using FT;
using Xunit;
using TXT = stub::TXTStandIn.TXT;

namespace EvreTor.Tests
{
  public class DeviceTests
  {
    readonly TXT txt = StandIn.txt;

    [Fact]
    public void ConnectStartAndSeeAnInput()
    {
      txt.input("I6 0");
      var dev = new FTDevice("127.0.0.1");
      Assert.Equal("TestTXT", dev.Name);
      Assert.Equal("4.6.6", dev.Firmware);
      // Before start there has been no exchange, so sensors is still the fresh ExchangeDataIn
      // created with the device.
      Assert.Equal(0, dev.getSensors().m_universalInputs[5]);
      int really = 0;
      dev.ReallyChanged += (s, e) => really++;
      dev.start();
      Assert.True(txt.online);
      // The pause lets the first rounds pass. The count then restarts, so only the change on I6
      // can satisfy the wait.
      Thread.Sleep(200);
      really = 0;
      txt.input("I6 1500");
      StandIn.until(() => dev.getSensors().m_universalInputs[5] == 1500 && really > 0, "I6 seen and ReallyChanged");
      dev.stop();
      StandIn.until(() => !txt.online, "StopOnline sent");
    }

    [Fact]
    public void ChangedRules()
    {
      var cfg = new X1config();
      var before = new ExchangeDataIn();
      var now = new ExchangeDataIn();
      before.m_universalInputs[0] = 1000;
      now.m_universalInputs[0] = 1015;
      // An analog change of 15 is expected to be ignored and one of 16 to count. In ULTRASONIC
      // mode a change of 2 counts.
      Assert.False(now.changed(before, cfg));
      now.m_universalInputs[0] = 1016;
      Assert.True(now.changed(before, cfg));

      cfg.uni[0].setMode(InputMode.ULTRASONIC);
      now.m_universalInputs[0] = 1001;
      Assert.False(now.changed(before, cfg));
      now.m_universalInputs[0] = 1002;
      Assert.True(now.changed(before, cfg));

      now.m_universalInputs[0] = 1000;
      // A change on any other input counts too, whichever reading is taken as the previous one.
      now.m_universalInputs[1] = 1;
      Assert.True(now.changed(before, cfg));
      Assert.True(before.changed(now, cfg));

      foreach (InputMode m in Enum.GetValues(typeof(InputMode)))
      {
        cfg.uni[2].setMode(m);
        Assert.Equal(m, cfg.uni[2].getMode());
      }
    }

    [Fact]
    public void PlaySoundEndsInSoundDone()
    {
      var dev = new FTDevice("127.0.0.1");
      var done = new ManualResetEvent(false);
      dev.SoundDone += (s, e) => done.Set();
      dev.start();
      dev.playSound(7);
      Assert.True(done.WaitOne(3000), "SoundDone");
      // The TXT records the index as soon as it receives the command, which is before it echoes
      // the id.
      Assert.Equal(7, txt.soundIndex);
      dev.stop();
    }

    [Fact]
    public void DisconnectLosesTheConnectionStopDoesNot()
    {
      int lost = 0;
      var dev = new FTDevice("127.0.0.1");
      dev.onConnectionLost += (s, e) => lost++;
      dev.start();
      // stop clears running before closing the socket, so the loop's failure is not reported.
      dev.stop();
      Thread.Sleep(200);
      Assert.Equal(0, lost);

      dev = new FTDevice("127.0.0.1");
      dev.onConnectionLost += (s, e) => lost++;
      dev.start();
      // disconnect closes the socket while the loop is still running, so the loop fails and
      // reports the loss.
      dev.disconnect();
      StandIn.until(() => lost == 1, "onConnectionLost");

      Assert.Throws<SocketException>(() => new FTDevice("127.0.0.2"));
    }

    static void apply(FTDevice dev, string json)
    {
      ((DTOUpdate)JSONHelper.parse(json, typeof(DTOUpdate))).apply(dev);
    }

    [Fact]
    public void UpdateRules()
    {
      var dev = new FTDevice("127.0.0.1");
      ExchangeDataOut c = dev.getControl();
      X1config cfg = dev.getConfig();

      apply(dev, "{\"motors\":[null,{\"speed\":200,\"distance\":10,\"master\":1}]}");
      // Motor 2 (index 1) at speed 200 drives output 3 only and enters motor mode.
      Assert.Equal(new short[] { 0, 0, 200, 0, 0, 0, 0, 0 }, c.m_pwmOutputValues);
      Assert.Equal(new[] { false, true, false, false }, cfg.motor);
      Assert.Equal(new short[] { 0, 10, 0, 0 }, c.m_motor_distance);
      Assert.Equal(new short[] { 0, 1, 0, 0 }, c.m_motor_master);
      Assert.Equal(new short[] { 0, 1, 0, 0 }, c.m_motor_command_id);

      apply(dev, "{\"motors\":[null,{\"speed\":-200}]}");
      Assert.Equal(new short[] { 0, 0, 0, 200, 0, 0, 0, 0 }, c.m_pwmOutputValues);

      apply(dev, "{\"pwmOutputValues\":[null,null,50],\"inputModes\":[null,\"ULTRASONIC\"],\"counterResets\":[null,true,false]}");
      // Raw pwm on output 3 takes motor 2 out of motor mode, while output 4 keeps its 200.
      Assert.Equal(new short[] { 0, 0, 50, 200, 0, 0, 0, 0 }, c.m_pwmOutputValues);
      Assert.False(cfg.motor[1]);
      Assert.Equal(InputMode.ANALOG_10V, cfg.uni[0].getMode());
      Assert.Equal(InputMode.ULTRASONIC, cfg.uni[1].getMode());
      Assert.Equal(new short[] { 0, 1, 0, 0 }, c.m_counter_reset_command_id);

      string state = JSONHelper.stringify(c) + JSONHelper.stringify(cfg);
      // An empty update must leave the control and config objects unchanged.
      apply(dev, "{}");
      Assert.Equal(state, JSONHelper.stringify(c) + JSONHelper.stringify(cfg));
      dev.stop();
    }
  }
}
