/*
 * Creates the controller and runs its window unless the window is already disposed. The using
 * block disposes the controller after the message loop ends.
 */
using System;
using System.Windows.Forms;

namespace EvreTor
{
  public static class Program
  {
    [STAThread]
    public static void Main()
    {
      using (Controller controller = new Controller())
      {
        GUI form = controller.getForm();
        if (!form.IsDisposed)
          Application.Run(form);
      }
    }
  }
}
