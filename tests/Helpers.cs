/*
 * Shared helpers for all tests. Test parallelization is turned off because every test uses the one
 * TXT on port 65000 and the one running program. ProgramCollection makes xunit create a single
 * ProgramRun for the program collection. Disposing that ProgramRun closes the window, then checks
 * that Main ended without error and that StopOnline reached the TXT.
 */
extern alias stub;
using System;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using EvreTor;
using Xunit;
using TXT = stub::TXTStandIn.TXT;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvreTor.Tests
{
  // The stand-in TXT, started once on 127.0.0.1:65000 for all tests.
  public static class StandIn
  {
    public static readonly TXT txt = start();

    static TXT start()
    {
      var t = new TXT("TestTXT");
      t.start();
      return t;
    }

    public static void until(Func<bool> condition, string what)
    {
      // This polls up to 100 times at 50 ms intervals, about five seconds in all. It then checks
      // once more, so a failing assert names what was awaited.
      for (int i = 0; i < 100 && !condition(); i++)
        Thread.Sleep(50);
      Assert.True(condition(), what);
    }
  }

  // Runs Program.Main on its own thread and answers its IP dialog, as a user would.
  public class ProgramRun : IDisposable
  {
    public readonly TXT txt = StandIn.txt;
    public Exception error;
    readonly Thread thread;

    public ProgramRun() : this("127.0.0.1")
    {
      // The public constructor waits until the HTTP status route names TestTXT.
      StandIn.until(() => get("status") == "[\"TestTXT\"]", "connected");
    }

    internal ProgramRun(string answer)
    {
      thread = new Thread(() => { try { Program.Main(); } catch (Exception e) { error = e; } });
      thread.SetApartmentState(ApartmentState.STA);
      thread.Start();
      answerDialog(answer);
    }

    public static Form[] forms()
    {
      // Enumerating OpenForms can throw InvalidOperationException while a form opens or closes. An
      // empty array lets the caller simply poll again.
      try { return Application.OpenForms.Cast<Form>().ToArray(); }
      catch (InvalidOperationException) { return new Form[0]; }
    }

    public void answerDialog(string ip)
    {
      Form dialog = null;
      // The dialog is taken to be an open form that holds a TextBox directly. An error in Main
      // ends the wait early.
      StandIn.until(() => error != null || (dialog = forms().FirstOrDefault(f => f.Controls.OfType<TextBox>().Any())) != null, "IP dialog shown");
      Assert.Null(error);
      // Invoke runs the clicks on the program's UI thread.
      dialog.Invoke((Action)(() => {
        if (ip == null)
          ((Button)dialog.CancelButton).PerformClick();
        else
        {
          dialog.Controls.OfType<TextBox>().First().Text = ip;
          ((Button)dialog.AcceptButton).PerformClick();
        }
      }));
    }

    public GUI gui()
    {
      return forms().OfType<GUI>().First();
    }

    public string guiText(Func<Control, bool> which)
    {
      GUI g = gui();
      return (string)g.Invoke((Func<string>)(() =>
        string.Join("|", g.Controls[0].Controls.Cast<Control>().Where(which).Select(c => c.Text))));
    }

    public static string get(string route)
    {
      // A failed request returns null, so until can keep polling while the server starts.
      try { return new WebClient().DownloadString("http://localhost:8000/" + route); }
      catch (WebException) { return null; }
    }

    public static string post(string route, string json)
    {
      return HttpClient.postJSON("http://localhost:8000/" + route, json);
    }

    // "<status> <Access-Control-Allow-Origin>" of a request as a web page at origin (null: a program) sends it
    public static string request(string method, string route, string origin, string body = null)
    {
      var req = (HttpWebRequest)WebRequest.Create("http://localhost:8000/" + route);
      req.Method = method;
      if (origin != null)
        req.Headers.Add("Origin", origin);
      if (body != null)
        using (var w = new System.IO.StreamWriter(req.GetRequestStream()))
          w.Write(body);
      HttpWebResponse r;
      // Error statuses arrive as a WebException, and its Response still carries the status code
      // and the headers.
      try { r = (HttpWebResponse)req.GetResponse(); }
      catch (WebException e) { r = (HttpWebResponse)e.Response; }
      using (r)
        return (int)r.StatusCode + " " + r.Headers["Access-Control-Allow-Origin"];
    }

    public bool ended(int ms)
    {
      return thread.Join(ms);
    }

    public void Dispose()
    {
      GUI g = forms().OfType<GUI>().FirstOrDefault();
      if (g != null)
        g.Invoke((Action)g.Close);
      Assert.True(ended(5000), "program ended");
      Assert.Null(error);
      StandIn.until(() => !txt.online, "StopOnline sent when the window closed");
    }
  }

  [CollectionDefinition("program")]
  public class ProgramCollection : ICollectionFixture<ProgramRun> {}
}
