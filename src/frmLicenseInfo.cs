/*
 * Shows a given licence text in a read-only, vertically scrolling box with a single button. That
 * button is both accept and cancel, so Enter, Escape and a click all close the dialog as OK.
 */
using System.Drawing;
using System.Windows.Forms;

namespace RendaVex
{
  // Shows the licence information that the licence service returns
  public class frmLicenseInfo : Form
  {
    public frmLicenseInfo(string info)
    {
      TextBox txtInfo = new TextBox();
      txtInfo.Name = "txtInfo";
      txtInfo.Multiline = true;
      txtInfo.ReadOnly = true;
      txtInfo.ScrollBars = ScrollBars.Vertical;
      txtInfo.Location = new Point(12, 12);
      txtInfo.Size = new Size(396, 200);
      // The text is shown as given; a null or empty info leaves the box blank.
      txtInfo.Text = info;

      Button btnOK = new Button();
      btnOK.Name = "btnOK";
      btnOK.Text = Functions.GetTranslatedMessage(-1, "Aceptar");
      btnOK.Location = new Point(333, 222);
      btnOK.DialogResult = DialogResult.OK;

      Text = Functions.GetTranslatedMessage(-1, "Información de licencia");
      ClientSize = new Size(420, 257);
      FormBorderStyle = FormBorderStyle.FixedDialog;
      MaximizeBox = false;
      MinimizeBox = false;
      StartPosition = FormStartPosition.CenterScreen;
      AcceptButton = btnOK;
      CancelButton = btnOK;
      Controls.AddRange(new Control[] { txtInfo, btnOK });
    }
  }
}
