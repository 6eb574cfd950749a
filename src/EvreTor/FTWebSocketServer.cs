/*
 * Serves WebSocket clients on the given port at path /. Each client message has a name, a space
 * and a JSON body, and each reply starts with the same name. When the controller raises
 * ReallyChanged or SoundDone, changed and sounddone lines go to every session. Counts of messages
 * read and written and of connected clients are kept with Interlocked and passed to the controller
 * and the GUI. setup must run before Run, because setup registers the service and the event
 * handlers.
 */
using System;
using System.Threading;
using FT;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace EvreTor
{
public class FTWebSocketServer
{
  private readonly WebSocketServer _server;
  private Controller controller;
  private int read = 0;
  private int written = 0;
  private int clients = 0;

  public FTWebSocketServer(int port)
  {
    _server = new WebSocketServer("ws://localhost:" + port);
  }

  public void setup(Controller controller)
  {
    this.controller = controller;
    // This initializer runs for each new session and gives it the back-reference that its handlers
    // use.
    _server.AddWebSocketService<Session>("/", s => { s.server = this; s.OriginValidator = HttpServer.isLocalOrigin; });
    controller.ReallyChanged += (s, e) => broadcast("changed " + current());
    controller.SoundDone += (s, e) => broadcast("sounddone");
  }

  private class Session : WebSocketBehavior
  {
    public FTWebSocketServer server;

    protected override void OnOpen()
    {
      server.onConnected(1);
    }

    protected override void OnClose(CloseEventArgs e)
    {
      server.onConnected(-1);
    }

    protected override void OnMessage(MessageEventArgs e)
    {
      Interlocked.Increment(ref server.read);
      string reply = server.onMessage(e.Data);
      if (reply != null)
      {
        Send(reply);
        Interlocked.Increment(ref server.written);
      }
      server.report();
    }
  }

  private void onConnected(int change)
  {
    // The client count changes by +1 or -1, and the GUI learns whether any client is still
    // connected.
    controller.getGUI().setWSConnected(Interlocked.Add(ref clients, change) > 0);
  }

  private void report()
  {
    controller.onWS(read, written);
  }

  private string current()
  {
    DTOCurrentValues c = new DTOCurrentValues();
    c.set(controller.getDevice());
    return JSONHelper.stringify(c);
  }

  private void broadcast(string msg)
  {
    WebSocketSessionManager sessions = _server.WebSocketServices["/"].Sessions;
    // With no sessions nothing is sent or counted. Otherwise the written count grows by one per
    // session.
    int n = sessions.Count;
    if (n == 0) return;
    sessions.Broadcast(msg);
    Interlocked.Add(ref written, n);
    report();
  }

  private string onMessage(string msg)
  {
    // A message without a space is taken whole as the name, with an empty body. For example, ping.
    int sp = msg.IndexOf(' ');
    string name = sp < 0 ? msg : msg.Substring(0, sp);
    string body = sp < 0 ? "" : msg.Substring(sp + 1);
    FTDevice dev = controller.getDevice();
    switch (name)
    {
      case "ping":
        return "ping pong";
      case "status":
        return dev == null ? "status []" : "status [\"" + dev.Name + "\"]";
      case "current":
        return "current " + current();
      case "sound":
        dev.playSound(((DTOPlaySound)JSONHelper.parse(body, typeof(DTOPlaySound))).idx);
        return "sound";
      case "reset":
        dev.reset();
        return "reset";
      case "update":
        ((DTOUpdate)JSONHelper.parse(body, typeof(DTOUpdate))).apply(dev);
        return "update " + current();
    }
    // An unknown name gets no reply, so nothing is sent and nothing is counted as written.
    return null;
  }

  public void Run()
  {
    _server.Start();
  }

  public void Stop()
  {
    _server.Stop();
  }
}
}
