/*
 * Shows a modal dialog that asks for the TXT's IP address. The text box is prefilled from the ref
 * parameter, and the parameter is written back only when OK is chosen. Through AcceptButton and
 * CancelButton, the Enter and Escape keys act as OK and Cancel. The form is disposed before the
 * result is returned.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace EvreTor
{
  public class InputDialog
  {
    public static DialogResult IPDialog(ref string ip)
    {
      Form form = new Form();
      form.Text = "IP address of the TXT";
      form.FormBorderStyle = FormBorderStyle.FixedDialog;
      form.ClientSize = new Size(240, 70);

      TextBox txtIP = new TextBox();
      txtIP.Text = ip;
      txtIP.SetBounds(10, 10, 220, 20);

      Button btnOK = new Button();
      btnOK.Text = "OK";
      btnOK.DialogResult = DialogResult.OK;
      btnOK.SetBounds(74, 40, 75, 23);

      Button btnCancel = new Button();
      btnCancel.Text = "Cancel";
      btnCancel.DialogResult = DialogResult.Cancel;
      btnCancel.SetBounds(155, 40, 75, 23);

      form.Controls.AddRange(new Control[] { txtIP, btnOK, btnCancel });
      form.AcceptButton = btnOK;
      form.CancelButton = btnCancel;

      DialogResult result = form.ShowDialog();
      if (result == DialogResult.OK)
        ip = txtIP.Text;
      form.Dispose();
      return result;
    }
  }
}
