/*
 * Shows how many evaluation days remain, or that evaluation has ended, and offers to open the
 * account log-in. It returns OK only when that log-in dialog itself returned OK, that is, after a
 * key was stored; Close or Escape returns Cancel.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RendaVex
{
  // Tells the days of evaluation left, and leads on to the account log-in
  public class frmEvalDemo : Form
  {
    private Label lblDays;
    private Button btnActivate;
    private Button btnClose;

    public frmEvalDemo(int evalDays)
    {
      lblDays = new Label();
      lblDays.Name = "lblDays";
      lblDays.Location = new Point(12, 12);
      lblDays.Size = new Size(316, 40);

      // Example: evalDays 12 shows the remaining-days text followed by " 12"; 0 or -3 shows the
      // ended message, with no number.
      if (evalDays > 0)
        lblDays.Text = Functions.GetTranslatedMessage(-1, "Días de evaluación restantes:") + " " + evalDays.ToString();
      else
        lblDays.Text = Functions.GetTranslatedMessage(-1, "El período de evaluación ha terminado.");

      btnActivate = new Button();
      btnActivate.Name = "btnActivate";
      btnActivate.Text = Functions.GetTranslatedMessage(-1, "Activar licencia");
      btnActivate.Location = new Point(132, 60);
      btnActivate.Size = new Size(110, 23);
      btnActivate.Click += new EventHandler(btnActivate_Click);

      btnClose = new Button();
      btnClose.Name = "btnClose";
      btnClose.Text = Functions.GetTranslatedMessage(-1, "Cerrar");
      btnClose.Location = new Point(253, 60);
      btnClose.DialogResult = DialogResult.Cancel;

      Text = Functions.GetTranslatedMessage(-1, "Evaluación");
      ClientSize = new Size(340, 95);
      FormBorderStyle = FormBorderStyle.FixedDialog;
      MaximizeBox = false;
      MinimizeBox = false;
      StartPosition = FormStartPosition.CenterScreen;
      CancelButton = btnClose;
      Controls.AddRange(new Control[] { lblDays, btnActivate, btnClose });
    }

    private void btnActivate_Click(object sender, EventArgs e)
    {
      frmAccountLogIn frm = new frmAccountLogIn();

      // A cancelled log-in leaves this form open, so the user can try again or close; only OK is
      // passed on, and setting it ends this dialog.
      if (frm.ShowDialog(this) == DialogResult.OK)
        DialogResult = DialogResult.OK;
    }
  }
}
