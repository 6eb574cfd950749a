/*
 * Ties the running program together. On construction it opens an HTTP server on port 8000 with six
 * routes and a WebSocket server on port 8001, then prompts for a device IP and connects. Route
 * handlers read from or act on the FTDevice held in dev, which reconnect replaces and hands to the
 * form. Device events flow through here: Changed refreshes the form, ReallyChanged and SoundDone
 * are re-raised to this class's own subscribers, and a lost connection clears the form and prompts
 * again. The form is created first because reconnect reports to it.
 */
using System;
using System.Windows.Forms;
using FT;
using System.Net;

namespace EvreTor
{
  public class Controller : IDisposable
  {
    private readonly GUI gui;
    private FTDevice dev;
    private readonly HttpServer srv;
    private readonly FTWebSocketServer srvWS;

    public Controller()
    {
      gui = new GUI();
      srv = new HttpServer(8000);
      srv.addCallback(HttpMethod.GET,  "ping",    httpGetPing);
      srv.addCallback(HttpMethod.GET,  "status",  httpGetStatus);
      srv.addCallback(HttpMethod.GET,  "current", httpGetCurrent);
      srv.addCallback(HttpMethod.POST, "sound",   httpPostSound);
      srv.addCallback(HttpMethod.POST, "reset",   httpPostReset);
      srv.addCallback(HttpMethod.POST, "update",  httpPostUpdate);
      srv.Run();

      srvWS = new FTWebSocketServer(8001);
      srvWS.setup(this);
      srvWS.Run();

      reconnect();
    }

    public void onWS( int read, int write)
    {
      gui.setWS(read, write);
    }
    public void onREST( int req )
    {
      gui.setREST(req);
    }

    /// <summary>
    /// Marshals onto the form's thread with Invoke, since WinForms controls may only be updated
    /// there, and reconnects from that thread so the IP dialog opens on it.
    /// </summary>
    private void onConnectionLost( Object sender, EventArgs args )
    {
      Action showLost = () => {
        gui.clear();
        gui.connectionLost();
        reconnect();
      };

      gui.Invoke(showLost);
      
      
    }

    /// <summary>
    /// On cancel askIP returns null after asking the application to exit. A failed connection shows
    /// the error and calls reconnect again, so the user is prompted until a connection succeeds or
    /// the dialog is cancelled.
    /// </summary>
    private void reconnect()
    {
      var ip = askIP();
      
      if (ip == null) {
        return;
      }
      try
      {
        dev = new FTDevice(ip);
        gui.setIP(ip);
        gui.setDevice (dev);
        dev.onConnectionLost += this.onConnectionLost;
        dev.start ();
        dev.Changed         += onDeviceInput;
        dev.ReallyChanged   += onReallyChanged;
        dev.SoundDone       += onSoundDone;
      }
      catch( Exception e)
      {
        gui.showMessage("error", e.Message);
        reconnect();
      }
    }

    public event EventHandler ReallyChanged;

    private void onSoundDone(Object sender, EventArgs args)
    {
      if (SoundDone != null)
        SoundDone(sender, args);
    }

    /// <summary>
    /// Re-raises the event to outside subscribers, then toggles the form's change indicator.
    /// </summary>
    private void onReallyChanged(Object sender, EventArgs args)
    {
      if (ReallyChanged != null)
        ReallyChanged(sender, args);

      gui.inputsChanged();
    }

    public event EventHandler SoundDone;

    /// <summary>
    /// Stops both servers before the device so no request handler reaches a stopped device, then
    /// closes the form.
    /// </summary>
    public void Dispose()
    {
      if (srv != null) srv.Stop();
      if (srvWS != null) srvWS.Stop();
      if (dev != null) dev.stop();
      if (gui != null) gui.Close();
    }

    public FTDevice getDevice()
    {
      return dev;
    }
    public GUI getGUI()
    {
      return gui;
    }

    /// <summary>
    /// Shows the IP dialog prefilled with 192.168.7.2. Cancel ends the message loop and the calling
    /// thread's loop, and the null return tells reconnect to stop.
    /// </summary>
    private string askIP()
    {
      string ip = "192.168.7.2";
      if (InputDialog.IPDialog(ref ip) == DialogResult.Cancel)
      {
        Application.Exit();
        Application.ExitThread();
        return null;
      }
      return ip;
    }

    public GUI getForm()
    {
      return gui;
    }


    private void onDeviceInput(Object sender, EventArgs e)
    {
      gui.setData(dev);
    }

    private string httpGetPing( HttpListenerRequest arg)
    {
      return "pong";
    }

    private string httpGetStatus(HttpListenerRequest request)
    {
      // Hand-built JSON array: [] with no device, otherwise a one-element array holding the device
      // name.
      return dev == null ? "[]" : "[\""+dev.Name+"\"]";
    }
    private string httpPostPlay(HttpListenerRequest arg)
    {
      return "";
    }

    private string httpGetCurrent(HttpListenerRequest arg)
    {
      DTOCurrentValues c = new DTOCurrentValues();
      c.set( dev );
      return JSONHelper.stringify(c);
    }

    private string httpPostSound(HttpListenerRequest arg)
    {
      // The body must be JSON for DTOPlaySound, and its idx selects the sound to play.
      DTOPlaySound c = (DTOPlaySound)JSONHelper.parse(arg.InputStream, typeof(DTOPlaySound));
      dev.playSound(c.idx);
      return "";
    }
    private string httpPostReset(HttpListenerRequest arg)
    {
        dev.reset();
      return "";
    }

    private string httpPostUpdate(HttpListenerRequest arg)
    {
      // Applies the posted changes, then answers with the device's values read back afterwards, in
      // the same shape the current route returns.
      DTOUpdate u = (DTOUpdate) JSONHelper.parse(arg.InputStream, typeof(DTOUpdate));
      u.apply( dev );

      DTOCurrentValues c = new DTOCurrentValues();
      c.set( dev );
      return JSONHelper.stringify(c);
    }
  }
}
