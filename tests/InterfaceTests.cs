/*
 * Tests drive Interface through its COM interface while a FormWatcher records each window it opens
 * and acts on the modal ones as a user would. With no stored key and a service that refuses every
 * call, they check return values, the exact order of dialogs and message boxes, and the state left
 * behind. Parallel runs are off because the tests share static state such as Interface.m_frmWait
 * and all watch Application.OpenForms.
 */
using System.Linq;
using System.Net.NetworkInformation;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RendaVex.Tests
{
  // No access key is stored, and the licence service's stand-in refuses every call.
  public class InterfaceTests
  {
    /// <summary>
    /// Name under which the watcher lists each message box in the expected sequences.
    /// </summary>
    private const string Message = "MessageBoxForm";

    private static void Click(Form form, string button)
    {
      ((Button)form.Controls[button]).PerformClick();
    }

    [Fact]
    public void GetLicenseWithoutAccessKeyEndsInExpiredEvaluation()
    {
      IManagedInterface app = new Interface();

      using (FormWatcher watcher = new FormWatcher())
      {
        Assert.Equal((int)Interface.LicenseErrorStatus.LicenseExpired, app.CE_GetLicense(-1, 1, 24.0, 1));
        // Expected order when every check is refused: the wait window, two messages, then the
        // evaluation dialog.
        Assert.Equal(new[] { "frmWait", Message, Message, "frmEvalDemo" }, watcher.Types);
        // The wait window must be disposed, not just hidden, by the time CE_GetLicense returns.
        Assert.True(watcher.Shown[0].IsDisposed);
      }

      Assert.Equal(0, app.CE_GetFeatures());
      Assert.Equal(0, app.CE_GetEvalDays());
    }

    [Fact]
    public void CloseWaitFrmClosesTheWaitWindow()
    {
      IManagedInterface app = new Interface();
      Interface.DisplayWaitFrm("...");
      frmWait frm = Interface.m_frmWait;

      app.CE_CloseWaitFrm();

      Assert.True(frm.IsDisposed);
      Assert.Null(Interface.m_frmWait);
    }

    [Fact]
    public void AccountLogInTellsEachRefusalAndReturnsZeroOnCancel()
    {
      IManagedInterface app = new Interface();

      using (FormWatcher watcher = new FormWatcher(form =>
      {
        if (!(form is frmAccountLogIn))
          return;

        // The domain-less address fails validation and gives the first message; the whole one
        // reaches the service, whose empty answer gives the second; Cancel then ends the call with
        // 0.
        form.Controls["txtEmail"].Text = "usuario@";
        Click(form, "btnOK");
        form.Controls["txtEmail"].Text = "usuario@ejemplo.com";
        form.Controls["txtPassword"].Text = "secreto";
        Click(form, "btnOK");
        Click(form, "btnCancel");
      }))
      {
        Assert.Equal(0, app.CE_AccountLogIn(-1));
        Assert.Equal(new[] { "frmAccountLogIn", Message, Message }, watcher.Types);
      }
    }

    [Fact]
    public void EvalDemoFormTellsTheDaysAndOpensTheLogIn()
    {
      IManagedInterface app = new Interface();
      string days = null;

      using (FormWatcher watcher = new FormWatcher(form =>
      {
        if (!(form is frmEvalDemo))
          return;

        days = form.Controls["lblDays"].Text;
        // Activate opens the log-in, which the watcher closes as Cancel, so the evaluation dialog
        // stays open for Close.
        Click(form, "btnActivate");
        Click(form, "btnClose");
      }))
      {
        app.CE_EvalDemoForm(-1, 12);
        Assert.Equal(new[] { "frmEvalDemo", "frmAccountLogIn" }, watcher.Types);
      }

      Assert.Contains("12", days);
    }

    [Fact]
    public void GetLicenseInfoWithoutAccessKeyTellsTheDemo()
    {
      IManagedInterface app = new Interface();

      using (FormWatcher watcher = new FormWatcher())
      {
        app.CE_GetLicenseInfo(-1);
        Assert.Equal(new[] { Message }, watcher.Types);
      }

      // After the info call the days read -1, unlike the 0 left by a refused CE_GetLicense.
      Assert.Equal(-1, app.CE_GetEvalDays());
    }

    [Fact]
    public void FreeLicenseWithoutAccessKeyFreesNothing()
    {
      IManagedInterface app = new Interface();

      using (FormWatcher watcher = new FormWatcher())
      {
        Assert.Equal(0, app.CE_FreeLicense(-1, 1));
        Assert.Equal(new[] { Message }, watcher.Types);
      }
    }

    [Fact]
    public void ComputerIDIsTheAddressOfTheFirstInterfaceUp()
    {
      IManagedInterface app = new Interface();
      NetworkInterface nic = NetworkInterface.GetAllNetworkInterfaces().First(n => n.OperationalStatus == OperationalStatus.Up);

      Assert.Equal(nic.GetPhysicalAddress().ToString(), app.CE_ComputerID());
    }

    [Fact]
    public void ValidateEmailTakesOnlyAWholeAddress()
    {
      Assert.True(Interface.ValidateEmail("usuario.uno@ejemplo.com.mx"));
      Assert.False(Interface.ValidateEmail("usuario@ejemplo"));
      Assert.False(Interface.ValidateEmail("correo: usuario@ejemplo.com"));
    }

    [Fact]
    public void DecryptGivesBackWhatEncryptMade()
    {
      string cipher = Interface.Encrypt("texto de prueba 1");

      Assert.Contains("+", cipher);
      Assert.Equal("texto de prueba 1", Interface.Decrypt(cipher));
      // Spaces in place of '+' must still decrypt, as when the text has passed through form or URL
      // decoding.
      Assert.Equal("texto de prueba 1", Interface.Decrypt(cipher.Replace('+', ' ')));
    }
  }
}
