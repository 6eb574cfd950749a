/*
 * End-to-end tests of the running program. They work through its window, its HTTP server on port
 * 8000 and its WebSocket server on port 8001, with StandIn's TXT on the device side. All
 * ProgramTests share one ProgramRun, so they type fresh input values and wait for results instead
 * of assuming a state. CancelTests starts its own run and cancels the first dialog.
 */
extern alias stub;
using System;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using TXT = stub::TXTStandIn.TXT;

namespace EvreTor.Tests
{
  [Collection("program")]
  public class ProgramTests
  {
    readonly ProgramRun run;
    readonly TXT txt;

    public ProgramTests(ProgramRun run)
    {
      this.run = run;
      txt = run.txt;
    }

    static DTOCurrentValues current(string json)
    {
      return (DTOCurrentValues)JSONHelper.parse(json, typeof(DTOCurrentValues));
    }

    [Fact]
    public void StartShowsTheTXTInTheWindow()
    {
      Assert.Equal("[\"TestTXT\"]", ProgramRun.get("status"));
      txt.input("I1 42");
      txt.input("C4 31");
      StandIn.until(() => run.guiText(c => true).Contains("TestTXT [FW: 4.6.6]") && run.guiText(c => true).Contains("I1:     42")
        && run.guiText(c => true).Contains("C4:     31"), "window shows name, firmware, input and counter");
    }

    [Fact]
    public void DisconnectAsksAgainAndReconnects()
    {
      GUI g = run.gui();
      // Clicking Disconnect must show the lost-connection text and bring back the IP dialog.
      g.Invoke((Action)(() => g.Controls[0].Controls.OfType<Button>().First(b => b.Text == "Disconnect").PerformClick()));
      StandIn.until(() => ProgramRun.forms().Any(f => f.Controls.OfType<TextBox>().Any()), "IP dialog again");
      Assert.Contains("Lost Connection to TXT", run.guiText(c => true));
      run.answerDialog("127.0.0.1");
      StandIn.until(() => run.guiText(c => true).Contains("TestTXT [FW: 4.6.6]"), "connected again");
    }

    [Fact]
    public void Ping()
    {
      Assert.Equal("pong", ProgramRun.get("ping"));
      // An unknown route gives 404 with any origin allowed. An OPTIONS preflight from the local
      // page on port 3000 gets that origin echoed back.
      Assert.Equal("404 *", ProgramRun.request("GET", "nothere", null));
      Assert.Equal("200 http://localhost:3000", ProgramRun.request("OPTIONS", "update", "http://localhost:3000"));
    }

    [Fact]
    public void CurrentReportsTheTypedInput()
    {
      txt.input("I5 777");
      StandIn.until(() => current(ProgramRun.get("current")).universalInputs[4] == 777, "I5 in /current");
    }

    [Fact]
    public void SoundReachesTheTXT()
    {
      ProgramRun.post("sound", "{\"idx\":4}");
      StandIn.until(() => txt.soundIndex == 4, "sound 4 at the TXT");
    }

    [Fact]
    public void ResetStopsAllOutputs()
    {
      ProgramRun.post("update", "{\"pwmOutputValues\":[100,null,null,null,null,null,null,200]}");
      StandIn.until(() => txt.pwm[0] == 100 && txt.pwm[7] == 200, "O1 and O8 on");
      // A POST from a foreign origin is refused with 404 and no CORS header, and the outputs stay
      // on.
      Assert.Equal("404 ", ProgramRun.request("POST", "reset", "http://example.org", ""));
      Thread.Sleep(300);
      Assert.Equal(100, txt.pwm[0]);
      ProgramRun.post("reset", "");
      StandIn.until(() => txt.pwm.All(v => v == 0), "all outputs off");
    }

    [Fact]
    public void UpdateReachesTheTXT()
    {
      // An empty update still answers with the current values, which include eight inputs.
      Assert.Equal(8, current(ProgramRun.post("update", "{}")).universalInputs.Length);
      txt.input("C3 9");
      var answer = current(ProgramRun.post("update",
        "{\"pwmOutputValues\":[null,null,null,250],\"inputModes\":[null,\"DIGITAL_5KOHM\"],\"counterResets\":[false,false,true]}"));
      Assert.Equal(4, answer.counterValues.Length);
      // The test expects DIGITAL_5KOHM to arrive as mode 1 with the digital flag set, and counter
      // 3 to be reset from 9 to 0.
      StandIn.until(() => txt.pwm[3] == 250 && txt.inputMode[1] == 1 && txt.inputDigital[1] && txt.counters[2] == 0,
        "output, input mode and counter reset at the TXT");

      // Counter 1 starts at 0 so the motor run is counted from zero.
      txt.input("C1 0");
      ProgramRun.post("update", "{\"motors\":[{\"speed\":-300,\"distance\":25}]}");
      StandIn.until(() => txt.motor[0] && txt.pwm[0] == 0 && txt.pwm[1] == 300, "M1 runs backwards");
      // With distance 25, counting stops once motor 1 has made 25 steps. The check after the pause
      // shows the counter stays at 25.
      StandIn.until(() => current(ProgramRun.get("current")).counterValues[0] == 25, "C1 reaches 25");
      Thread.Sleep(300);
      Assert.Equal(25, txt.counters[0]);
    }

    static ClientWebSocket open()
    {
      var ws = new ClientWebSocket();
      // Blocking on each async call keeps every step of a test in order.
      ws.ConnectAsync(new Uri("ws://localhost:8001/"), CancellationToken.None).Wait();
      return ws;
    }

    static void send(ClientWebSocket ws, string msg)
    {
      ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(msg)), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
    }

    // the next message that starts with prefix; null: the next one that is not a push
    static string next(ClientWebSocket ws, string prefix = null)
    {
      var buf = new byte[4096];
      while (true)
      {
        var r = ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None);
        Assert.True(r.Wait(5000), "message " + prefix);
        string msg = Encoding.UTF8.GetString(buf, 0, r.Result.Count);
        // The changed and sounddone pushes can arrive at any time, so they are skipped unless a
        // prefix asks for them.
        if (prefix == null ? !msg.StartsWith("changed ") && msg != "sounddone" : msg.StartsWith(prefix))
          return msg;
      }
    }

    [Fact]
    public void WebSocketPingShowsTheClientInTheWindow()
    {
      Func<string> label = () => run.guiText(c => c.Visible && c.Text.StartsWith("WS:"));
      using (var ws = open())
      {
        send(ws, "ping");
        Assert.Equal("ping pong", next(ws));
        StandIn.until(() => label() != "", "WS label shown");
        ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait();
      }
      // The label hides once the last client has closed.
      StandIn.until(() => label() == "", "WS label hidden");
      var foreign = new ClientWebSocket();
      foreign.Options.SetRequestHeader("Origin", "http://example.org");
      // The server must refuse a handshake that comes from a foreign origin.
      Assert.ThrowsAny<Exception>(() => foreign.ConnectAsync(new Uri("ws://localhost:8001/"), CancellationToken.None).Wait());
    }

    [Fact]
    public void WebSocketUpdateReachesTheTXT()
    {
      using (var ws = open())
      {
        send(ws, "update {\"pwmOutputValues\":[null,null,null,null,null,123]}");
        // The reply to an update carries the values read after the update was applied.
        Assert.StartsWith("update {\"universalInputs\":[", next(ws));
        StandIn.until(() => txt.pwm[5] == 123, "O6 at the TXT");
      }
    }

    [Fact]
    public void WebSocketPushesChangedInput()
    {
      using (var ws = open())
      {
        txt.input("I8 2222");
        // universalInputs comes first and ends with input 8, so the new value sits just before the
        // first closing bracket.
        Assert.Contains(",2222]", next(ws, "changed {"));
      }
    }

    [Fact]
    public void WebSocketSoundIsFollowedBySoundDone()
    {
      using (var ws = open())
      {
        send(ws, "sound {\"idx\":2}");
        Assert.Equal("sound", next(ws));
        // sounddone follows the sound reply once the TXT echoes the command id.
        next(ws, "sounddone");
        Assert.Equal(2, txt.soundIndex);
      }
    }

    [Fact]
    public void WebSocketIgnoresAnUnknownName()
    {
      using (var ws = open())
      {
        send(ws, "bogus");
        // The unknown name gets no reply, so the next reply belongs to ping.
        send(ws, "ping");
        Assert.Equal("ping pong", next(ws));
      }
    }
  }

  public class CancelTests
  {
    [Fact]
    public void CancelInTheFirstDialogEndsTheProgram()
    {
      // A null answer clicks Cancel, after which the program must end on its own without error.
      var run = new ProgramRun(null);
      Assert.True(run.ended(5000), "program ended");
      Assert.Null(run.error);
    }
  }
}
