/*
 * Wait window with a settable message and a Cancel button that can be hidden. Clicking Cancel only
 * raises the Canceled flag and does not close the form, so the code that shows it has to poll
 * Canceled and close the window itself.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RendaVex
{
  // Wait window shown while the licence service is asked
  public class frmWait : Form
  {
    private Label lblMessage;
    private Button btnCancel;

    public bool Canceled { get; set; }

    public string Message
    {
      get { return lblMessage.Text; }
      set { lblMessage.Text = value; }
    }

    public bool BtnCancelVisible
    {
      get { return btnCancel.Visible; }
      set { btnCancel.Visible = value; }
    }

    public frmWait()
    {
      lblMessage = new Label();
      lblMessage.Name = "lblMessage";
      lblMessage.Location = new Point(12, 12);
      lblMessage.Size = new Size(296, 48);
      lblMessage.TextAlign = ContentAlignment.MiddleCenter;

      btnCancel = new Button();
      btnCancel.Name = "btnCancel";
      btnCancel.Text = Functions.GetTranslatedMessage(-1, "Cancelar");
      btnCancel.Location = new Point(122, 68);
      btnCancel.Size = new Size(75, 23);
      btnCancel.Click += new EventHandler(btnCancel_Click);

      Text = Functions.GetTranslatedMessage(-1, "Por favor espere");
      ClientSize = new Size(320, 100);
      FormBorderStyle = FormBorderStyle.FixedDialog;
      // There is no close box in the title bar, so Cancel is the only way the window offers to
      // stop.
      ControlBox = false;
      ShowInTaskbar = false;
      StartPosition = FormStartPosition.CenterScreen;
      Controls.Add(lblMessage);
      Controls.Add(btnCancel);
    }

    private void btnCancel_Click(object sender, EventArgs e)
    {
      // Stays set until its owner resets it; nothing here clears it.
      Canceled = true;
    }
  }
}
