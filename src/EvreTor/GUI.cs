/*
 * A fixed 360 by 360 window whose background image label hosts every control. It shows the device
 * name and firmware, a text table of input and counter values, WebSocket counts and a change
 * indicator. The controller calls the public setters, often from other threads, so those that
 * touch controls go through Invoke and the update runs on the form's thread. setDevice supplies
 * the device that the Disconnect button acts on.
 */
using System;
using System.Reflection;
using FT;
using System.Windows.Forms;
using System.Drawing;

namespace EvreTor
{
  public class GUI : Form
  {
    const int imW = 360;
    const int imH = 360;
    FTDevice dev;
    int _rest = 0;
    int _wsRead = 0;
    int _wsWrite = 0;
    Label lblAll = new Label();
    Label lblDevice = new Label();
    Label lblWS = new Label();
    Label lblInputNotify = new Label();
    Label img = new Label();

    Button btnDownload = new Button();
    Button btnDisconnect = new Button();
    string ip = "";

    public GUI()
    {
      try {
        // A missing or unreadable Background resource is ignored and leaves the label without an
        // image; the AppIcon load below has no such guard.
        img.Image = Image.FromStream(
            Assembly.GetAssembly(this.GetType()).GetManifestResourceStream("Background"));
      } catch (Exception) {}
      Text = "EvreTor v1.25";

      btnDownload.Text = "Download";
      btnDownload.SetBounds( 10, 10, 67, 20 );
      btnDownload.Click += btnBrowserClicked;
      img.Controls.Add(btnDownload);

      btnDisconnect.Text = "Disconnect";
      btnDisconnect.SetBounds( 279, 10, 71, 20 );
      btnDisconnect.Click += btnDisconnectClicked;
      img.Controls.Add(btnDisconnect);


      lblWS.TextAlign = ContentAlignment.TopLeft;
      // Positions are fractions of the image size, turned into pixels by getLoc.
      lblWS.Location = getLoc( 0.03f, 0.13f );
      lblWS.Size = new Size(60, 60);     
      lblWS.BackColor = Color.Transparent;
      lblWS.ForeColor = Color.White; 
      img.Controls.Add(lblWS);       


      lblInputNotify.TextAlign = ContentAlignment.TopLeft;
      lblInputNotify.Location = getLoc( 0.8f, 0.13f );
      lblInputNotify.Size = new Size(60, 60);     
      lblInputNotify.BackColor = Color.Transparent;
      lblInputNotify.ForeColor = Color.White; 
      lblInputNotify.Text = "x";
      img.Controls.Add(lblInputNotify);       



      lblAll.TextAlign = ContentAlignment.TopLeft;
      lblAll.Location = getLoc( 0.293f, 0.22f );
      lblAll.Size = new Size(162, 180);     
      lblAll.Font = new Font(FontFamily.GenericMonospace, 8);
      lblAll.BackColor = Color.Transparent;
      lblAll.ForeColor = Color.White; 
      img.Controls.Add(lblAll);       

      posLabel(lblDevice, 0.295f, 0.18f, Color.White);

      Controls.Add(img);
      img.Location = new Point(0, 0);
      img.Size = new Size(imW, imH);

      Icon = new Icon(Assembly.GetAssembly(this.GetType()).GetManifestResourceStream("AppIcon"));

      // The form's Size includes its border and title bar, so the extra width and height leave the
      // full 360 by 360 image visible.
      Size = new Size( imW+16, imH+41 );
      // Show comes before the setters below because they use Invoke, which needs the window handle
      // that showing the form creates.
      Show();

      setWSConnected( false );
      setWS( 0, 0 );
      setREST( 0 );
      clear();
    }

    public void setIP( string ip )
    {
      this.ip = ip;
    }

    private void btnBrowserClicked( object s, EventArgs e)
    {
      System.Diagnostics.Process.Start("http://"+ip);
    }

    private void btnDisconnectClicked( object s, EventArgs e)
    {
      if(dev != null)
        dev.disconnect();
    }

    public void connectionLost()
    {
      clear();
      lblAll.Text = "Lost Connection to TXT";
    }

    public void clear()
    {
      lblAll.Text = "";
      lblDevice.Text = "";
    }

    private Label posLabel( Label lbl, float x, float y, Color color )
    {
      img.Controls.Add(lbl);
      lbl.Font = new Font(FontFamily.GenericMonospace, 8);
      // Moves the label up by 0.008 of the height: a y of 0.18 becomes 0.172*360=61.92, so 61
      // pixels.
      lbl.Location = getLoc( x, y-0.008f );
      lbl.BackColor = Color.Transparent;
      lbl.ForeColor = color;
      lbl.Size = new Size(160, 12);
      return lbl;      
    }

    /// <summary>
    /// Maps fractions of the image to pixels by truncating: 0.293, 0.22 gives 0.293*360=105.48 and
    /// 0.22*360=79.2, so Point(105, 79).
    /// </summary>
    private Point getLoc( float x, float y )
    {
      return new Point( (int)(x*imW), (int)(y*imH) );

    }

    private Label getText( String s )
    {
      Label l = new Label();
      l.Text = s;
      l.Font = new Font(l.Font, System.Drawing.FontStyle.Bold);
      return l;
    }

    public void setDevice( FTDevice dev )
    {
      this.dev = dev;
      lblDevice.Text = dev.Name + " [FW: "+dev.Firmware+"]";
    }

    /// <summary>
    /// Exceptions from Invoke, such as one thrown after the form is closed, are swallowed so the
    /// caller keeps running.
    /// </summary>
    public void setData(FTDevice dev)
    {
      try
      {
        this.Invoke(new Func<FTDevice,bool>(doSetData), dev);
      } 
      catch( Exception){}
    }

    public void setWS(int read, int write)
    {
      this._wsRead = read;
      this._wsWrite = write;
      Action a = () => {
        lblWS.Text = "WS:\n"+_wsRead+"\n"+_wsWrite; 
      };
      Invoke(a);
    }
    
    public void setWSConnected(bool connected)
    {
      Action a = () => {
        lblWS.Visible = connected; 
      };
      Invoke(a);
    }

    public void inputsChanged()
    {
      try
      {
        this.Invoke(new Func<bool>(doShowInputChange));
      } 
      catch( Exception){}
    }
    
    /// <summary>
    /// Flips between x and empty on each call, so every reported change makes the label blink.
    /// </summary>
    private bool doShowInputChange()
    {
      if( lblInputNotify.Text == "x")
        lblInputNotify.Text ="";
      else
        lblInputNotify.Text ="x";
      return true;
    }

    public void setREST(int req)
    {
      // Stores the count only; no label shows it.
      this._rest = req;
    }
    
    /// <summary>
    /// Values at or above the mode's limit show as ?, and any mode outside the five listed throws.
    /// </summary>
    private String getValue(int val, InputMode mode)
    {
        switch(mode)
        {
            case InputMode.ANALOG_10V:
                return (val < 100000 )? ""+ val : "?";
            case InputMode.ANALOG_5KOHM:
                return (val < 50000 )? ""+ val : "?";
            case InputMode.DIGITAL_10V:
                return (val < 100000 )? ""+ val : "?";
            case InputMode.DIGITAL_5KOHM:
                return (val < 50000 )? ""+ val : "?";
            case InputMode.ULTRASONIC:
                return (val < 10024 )? ""+ val : "?";
        }
        throw new Exception("error");
    }

    private String getUnit(InputMode mode)
    {
        switch(mode)
        {
            case InputMode.ANALOG_10V:
                return "mV";
            case InputMode.ANALOG_5KOHM:
                return "Ω";
            case InputMode.DIGITAL_10V:
                return "";
            case InputMode.DIGITAL_5KOHM:
                return "";
            case InputMode.ULTRASONIC:
                return "cm";
        }
        throw new Exception("error");
    }

    private String getMode(InputMode mode)
    {
        switch(mode)
        {
            case InputMode.ANALOG_10V:
                return "A10V";
            case InputMode.ANALOG_5KOHM:
                return "A5k";
            case InputMode.DIGITAL_10V:
                return "D10V";
            case InputMode.DIGITAL_5KOHM:
                return "D5k";
            case InputMode.ULTRASONIC:
                return "US";
        }
        throw new Exception("error");
    }


    /// <summary>
    /// Builds one line per universal input, then eight counter lines of which only the first
    /// IZ_COUNTER hold text, so the table keeps the same height. For example, value 512 on input 1
    /// in ANALOG_10V reads I1:    512 mV   [A10V].
    /// </summary>
    private bool doSetData(FTDevice dev)
    {
        var s = dev.getSensors();
        var cfg = dev.getConfig();
        String str = "";

        {
          for( int i=0; i<Cfg.IZ_UNI_INPUT;i++)
          {
            InputMode mode = cfg.uni[i].getMode();
            str += String.Format("I{0}: {1,6} {2,2}   [{3,4}]\n",
                i+1,  getValue( s.m_universalInputs[i], mode ), getUnit(mode), getMode(mode));
          }

          str += "\n";
          for( int i=0; i<8;i++)
          {
            if( i<Cfg.IZ_COUNTER )
            {
              str += String.Format("C{0}: {1,6}", i+1, s.m_counter_value[i]);
            }
            str += "\n";
          }
        }
        lblAll.Text = str;

        return true;
    }

    public void showMessage(string title, string message)
    {
      // Blocks the calling thread until the message box is closed.
      MessageBox.Show(message, title);
    }
  }
}
