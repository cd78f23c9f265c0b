/*
 * Collects an e-mail and password, checks the address with Interface.ValidateEmail, sends both to
 * the licence service, and on a non-empty answer stores it under "AccessKey" through
 * Interface.SetLicenseKey before closing with OK. Each refusal shows a message and leaves the
 * dialog open for another try. Only Cancel or Escape closes it without a key.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RendaVex
{
  // Logs in to the user's account and stores the account's access key
  public class frmAccountLogIn : Form
  {
    /// <summary>
    /// These are fields because btnOK_Click reads the typed text; the labels stay locals since
    /// nothing reads them later.
    /// </summary>
    private TextBox txtEmail;
    private TextBox txtPassword;
    private Button btnOK;
    private Button btnCancel;

    public frmAccountLogIn()
    {
      Label lblEmail = new Label();
      lblEmail.Text = Functions.GetTranslatedMessage(-1, "Correo electrónico:");
      lblEmail.Location = new Point(12, 15);
      lblEmail.Size = new Size(110, 20);

      txtEmail = new TextBox();
      // The tests find these controls through Controls[name], so renaming any of them breaks the
      // tests.
      txtEmail.Name = "txtEmail";
      txtEmail.Location = new Point(125, 12);
      txtEmail.Size = new Size(220, 20);

      Label lblPassword = new Label();
      lblPassword.Text = Functions.GetTranslatedMessage(-1, "Contraseña:");
      lblPassword.Location = new Point(12, 45);
      lblPassword.Size = new Size(110, 20);

      txtPassword = new TextBox();
      txtPassword.Name = "txtPassword";
      txtPassword.Location = new Point(125, 42);
      txtPassword.Size = new Size(220, 20);
      txtPassword.UseSystemPasswordChar = true;

      btnOK = new Button();
      btnOK.Name = "btnOK";
      btnOK.Text = Functions.GetTranslatedMessage(-1, "Aceptar");
      btnOK.Location = new Point(189, 75);
      btnOK.Click += new EventHandler(btnOK_Click);

      btnCancel = new Button();
      btnCancel.Name = "btnCancel";
      btnCancel.Text = Functions.GetTranslatedMessage(-1, "Cancelar");
      btnCancel.Location = new Point(270, 75);
      // With this DialogResult and CancelButton pointing here, Cancel or Escape ends the dialog as
      // Cancel with no handler.
      btnCancel.DialogResult = DialogResult.Cancel;

      Text = Functions.GetTranslatedMessage(-1, "Iniciar sesión");
      ClientSize = new Size(357, 110);
      FormBorderStyle = FormBorderStyle.FixedDialog;
      MaximizeBox = false;
      MinimizeBox = false;
      StartPosition = FormStartPosition.CenterScreen;
      AcceptButton = btnOK;
      CancelButton = btnCancel;
      Controls.AddRange(new Control[] { lblEmail, txtEmail, lblPassword, txtPassword, btnOK, btnCancel });
    }

    private void btnOK_Click(object sender, EventArgs e)
    {
      // The address is checked before the service is asked, so a malformed one costs no call; a
      // domain-less "usuario@" stops here with one message.
      if (!Interface.ValidateEmail(txtEmail.Text))
      {
        MessageBox.Show(this, Functions.GetTranslatedMessage(-1, "Correo electrónico inválido."), Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        return;
      }

      LicenseService.LicenseServiceClass ls = new LicenseService.LicenseServiceClass();
      string key = ls.AccountLogIn(txtEmail.Text, txtPassword.Text);

      // A null or empty key means refusal: DialogResult stays untouched, so the dialog stays open.
      if (string.IsNullOrEmpty(key))
      {
        MessageBox.Show(this, Functions.GetTranslatedMessage(-1, "No se pudo iniciar sesión. Verifique su correo electrónico y contraseña."), Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        return;
      }

      // The key is stored before DialogResult is set, because setting it ends ShowDialog, and
      // whatever runs after the dialog returns should already find the key.
      Interface.SetLicenseKey("AccessKey", key);
      DialogResult = DialogResult.OK;
    }
  }
}
