/*
 * Exposes licensing entry points, visible to COM, that the AutoLISP side calls to get, inspect and
 * release a CivilCAD license and to read the resulting feature mask. CE_GetLicense drives the
 * flow. Without a network it trusts the stored access key only if the last successful online check
 * is recent. Otherwise it shows the wait form, falls back to a server demo check when no key is
 * stored, works out a computer ID and asks the license service for a floating license. Results
 * land in static fields that CE_GetFeatures and CE_GetEvalDays read back later. Settings live
 * under the CivilCAD registry key, and reads fall back from the current-user hive to the
 * local-machine hive.
 */
using System;

using System.Diagnostics;
using System.Globalization;

using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Xml;

namespace RendaVex
{
  //  Managed Interface for AutoLISP functions 
  [Guid("26A84838-8CA7-40EA-ACA2-6727343480B2")]
  [ClassInterface(ClassInterfaceType.None)]
  [ComVisible(true)]
  public class Interface : IManagedInterface
  {
    public static CultureInfo _cInfoEnUS = new CultureInfo("en-US");

    /// <summary>
    /// Plain data holder for one program's license details; the constructor fills every field with
    /// a zero or empty value so nothing is left null.
    /// </summary>
    public class ProgramInfo
    {
      public int ProgramID;
      public string ProgramName;
      public int Features;
      public CEVersion Version;
      public int PaymentFrequency;
      public string PlanID;
      public string UpgradeContractID;
      public double UpgradeCost;

      public ProgramInfo()
      {
        ProgramID = 0;
        ProgramName = "";
        Features = 0;
        Version = new CEVersion();
        PaymentFrequency = 0;
        PlanID = "";
        UpgradeContractID = "";
        UpgradeCost = 0.0;
      }

      /// <summary>
      /// Returns only the program name, so any place that formats this object as text shows the
      /// name alone.
      /// </summary>
      public override string ToString()
      {
        return ProgramName;
      }
    }

    /// <summary>
    /// Three-part version number; ToString joins the parts with dots, so the version set in the
    /// constructor prints as 7.0.8.
    /// </summary>
    public class CEVersion
    {
      public int Major;
      public int Minor;
      public int Patch;

      public CEVersion()
      {
        Major = 0;
        Minor = 0;
        Patch = 0;
      }

      public override string ToString()
      {
        return (this.Major.ToString() + "." + this.Minor.ToString() + "." + this.Patch.ToString());
      }
    }

    /// <summary>
    /// Static state shared by every instance and every COM call in the process. The license calls
    /// overwrite these fields, and the CE_Get accessors return whatever the most recent call left
    /// behind.
    /// </summary>
    public static int m_Features;
    public static string m_CADVer;
    public static int m_evalDays;
    public static frmWait m_frmWait;
    public static CEVersion m_Version;

    /// <summary>
    /// Bit flags combined into m_Features; Demo uses the high bit 0x8000, so a demo mask does not
    /// overlap any of the product bits.
    /// </summary>
    public enum CEFeature
    {
      None = 0x0000,
      TopoGrafia = 0x0001,
      RedesAP = 0x0002,
      RedesAC = 0x0004,
      SCT = 0x0008,
      CMSCT = 0x0010,
      Pluvial = 0x0020,
      GE = 0x0040,
      Demo = 0x8000,
    }

    /// <summary>
    /// Result codes shared with the license service: 0 is success and every error is negative.
    /// Several methods cast the service's int results to this enum to pick the message they show.
    /// </summary>
    public enum LicenseErrorStatus
    {
      Success = 0,
      InvalidKey = -1,
      NoAvailableLicenses = -2,
      InvalidUserPwd = -3,
      OrderInactive = -4,
      NoLicensesFound = -5,
      ExceptionError = -6,
      NoResponse = -7,
      NoOrdersFound = -8,
      NoInvoiceFound = -9,
      NoSubscriptionIDFound = -10,
      ErrorRetrievingLicense = -11,
      NoUserIDFound = -12,
      InvalidEmail = -13,
      CouldNotSendEmail = -14,
      CouldNotLogIn = -15,
      NoInternetConnection = -16,
      SubscriptionInactive = -17,
      CouldNotUpdateLicense = -18,
      LicenseNotInUse = -19,
      LicenseInfoNotFound = -20,
      CouldNotCheckLicense = -21,
      CouldNotGetComputerID = -22,
      DuplicatedComputerID = -23,
      CouldNotInsertLicense = -24,
      LicenseExpired = -25,
      InvalidProgramID = -26,
      UpgradeNotAuthorized = -27,
      WebRequestError = -28,
      InvalidString = -29,
      SubscriptionActive = -30,
      SubscriptionCanceled = -31,
      SubscriptionUndetermined = -32,
      SubscriptionCouldNotGetResponse = -33,
      SubscriptionInvalidInvoice = -34,
      CouldNotUpdateDate = -35,
      PlanIDNotFound = -36,
      ShopperIDNotFound = -37,
      NoSubscriptionLicense = -38,
      SubscriptionLastChargeFailed = -39,
      SubscriptionInvalidPaymentFrequency = -40,
      InvalidAmount = -41,
      InvalidDate = -42,
      InvalidCouponType = -43,
      InvalidCouponPercent = -44,
      InvalidCouponDate = -45,
      ExpiredCoupon = -46,
      CouponNotFound = -47,
      AccountInactive = -48,
      DemoLicense = -49,
      LicenseUpgradeRequired = -50,
      DemoNotRegistered = -51,
    }

    //-----------------------------------------------------------------------------------//

    public static XmlDocument _messageDoc = null;
    public static XmlDocument _appMessageDoc = null;
    public static double m_MaxUpgrade = 0.0;

    /// <summary>
    /// AppContext switch names set in the constructor; the second one, set to false, leaves strong
    /// cryptography enabled for the framework's network stack.
    /// </summary>
    private const string DisableCachingName = "TestSwitch.LocalAppContext.DisableCaching";
    private const string DontEnableSchUseStrongCryptoName = "Switch.System.Net.DontEnableSchUseStrongCrypto";

    /// <summary>
    /// Setting ServicePointManager.SecurityProtocol is process-wide, so every later web request in
    /// the process, including the license service calls, uses TLS 1.2. Creating another instance
    /// resets the shared statics below, including m_Features.
    /// </summary>
    public Interface()
    {
      AppContext.SetSwitch(DisableCachingName, true);
      AppContext.SetSwitch(DontEnableSchUseStrongCryptoName, false);
      System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

      m_Features = (int)CEFeature.None;

      m_Version = new CEVersion();
      // The major version goes into the demo request that CheckDemoLicense sends, so changing it
      // changes which demo the server checks.
      m_Version.Major = 7;
      m_Version.Minor = 0;
      m_Version.Patch = 8;

      // -1 means that no evaluation period is known yet. CheckDemoLicense replaces it with the
      // remaining days or with 0 when the evaluation has expired.
      m_evalDays = -1;

      m_CADVer = "Undefined";
    }

    /// <summary>
    /// This is a property rather than an override of object.ToString, so COM clients read it as a
    /// string property.
    /// </summary>
    [ComVisible(true)]
    public string ToString
    {
      get { return "RendaVex interface application."; }
    }

    /// <summary>
    /// Wraps a raw window handle passed from the host as an int, so WinForms dialogs can use that
    /// window as their owner.
    /// </summary>
    public static IWin32Window GetAcadWindow(int intHwnd)
    {
      return new WindowWrapper(new IntPtr(intHwnd));
    }

    /// <summary>
    /// Returns 1 when the login dialog closes with OK and 0 on any other result or when no network
    /// is available; it returns a 1/0 flag rather than a LicenseErrorStatus code.
    /// </summary>
    [ComVisible(true)]
    public int /* ErrorStatus */ CE_AccountLogIn(int /* HWND */ intHwnd)
    {
      IWin32Window owner = null;

      // A handle of -1 means no host window was given, so a topmost Form is created to act as the
      // owner and keep the message box above other windows.
      if (intHwnd == -1)
      {
        owner = new Form();
        (owner as Form).TopMost = true;
      }
      else
        owner = GetAcadWindow(intHwnd);

      if (!NetworkInterface.GetIsNetworkAvailable())
      {
        MessageBox.Show(owner, "Se requiere de una conexión a Internet para aplicar la licencia", "CivilCAD", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        return 0; // Failed to connect to the server
      }

      frmAccountLogIn frm = new frmAccountLogIn();

      if (intHwnd == -1)
      {
        frm.TopMost = true;
        frm.BringToFront();
        frm.ShowDialog();
      }
      else
      {
        frm.ShowDialog(owner);
      }

      // The form's DialogResult stays readable after ShowDialog returns, which is what the check
      // below relies on.
      frm.Refresh();

      if (frm.DialogResult != DialogResult.OK)
        return 0;

      return 1; // Everything OK
    }

    [ComVisible(true)]
    public int CE_GetLicense(int /* HWND */ Hwnd, int verbose, double acadVer, int platformID)
    {
      try
      {
        bool bOnlyLocalLicense = false;

        // Si no hay internet, solo verificamos le licencia guardada en el registro
        string AccessKey = GetLicenseKey("AccessKey");
        IWin32Window owner = null;
        verbose = 1; // Always show error messages

        // verbose is forced to 1 just above, so this branch runs on every call and an owner window
        // is set up each time.
        if (verbose != 0)
        {
          if (Hwnd == -1)
          {
            owner = new Form();
            (owner as Form).TopMost = true;
          }
          else
            owner = GetAcadWindow(Hwnd);
        }

        // Without a network, the local path can work only if an access key was stored by an
        // earlier online activation.
        if (!NetworkInterface.GetIsNetworkAvailable())
        {
          if (string.IsNullOrEmpty(AccessKey))
          {
            CloseWaitFrm();

            if (verbose != 0)
              MessageBox.Show(owner, Functions.GetTranslatedMessage(-1, "Conexión a Internet no encontrada."), Functions.GetTranslatedMessage(-1, "Mensaje CivilCAD"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);

            return (int)LicenseErrorStatus.NoInternetConnection;
          }

          bOnlyLocalLicense = true;
        }

        // Offline path: the stored access key is accepted only if LastSuccessCheckDate is 0 to 7
        // whole days old.
        if (bOnlyLocalLicense)
        {
          // Si no hay internet verificar que el ultimo check se haya realizado en los últimos 7 días
          string s = GetLicenseKey("LastSuccessCheckDate");

          if (string.IsNullOrEmpty(s))
          {
            if (verbose != 0)
              MessageBox.Show(owner, Functions.GetTranslatedMessage(-1, "Licencia sin conexión a Internet no pudo ser verificada."), Functions.GetTranslatedMessage(-1, "Mensaje CivilCAD"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);

            return (int)LicenseErrorStatus.CouldNotCheckLicense;
          }

          // Writes the stored date back unchanged; if that registry write fails, the offline check
          // is treated as failed.
          if (!SetLicenseKey("LastSuccessCheckDate", s))
          {
            if (verbose != 0)
              MessageBox.Show(owner, Functions.GetTranslatedMessage(-1, "Licencia sin conexión a Internet no pudo ser verificada."), Functions.GetTranslatedMessage(-1, "Mensaje CivilCAD"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);

            return (int)LicenseErrorStatus.CouldNotCheckLicense;
          }

          DateTime dt;
          // The date is stored and parsed with the same "dd/MM/yyyy" en-GB pattern that the online
          // path writes.
          var culture = new CultureInfo("en-GB");

          if (DateTime.TryParseExact(s, "dd/MM/yyyy", culture, DateTimeStyles.None, out dt))
          {
            TimeSpan difference = DateTime.Now - dt;

            // Days truncates toward zero, so a check 7 days and 23 hours old still passes, while 8
            // or more days fails. A stored date in the future gives a negative value and is also
            // rejected.
            if (difference.Days > 7 || difference.Days < 0)
            {
              if (verbose != 0)
                MessageBox.Show(owner, Functions.GetTranslatedMessage(-1, "Licencia sin conexión a internet expirada."), Functions.GetTranslatedMessage(-1, "Mensaje CivilCAD"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);

              return (int)LicenseErrorStatus.LicenseExpired;
            }
          }

          // The decrypted access key is ':'-separated and field index 2 holds the program ID. For
          // example, a key decrypting to "a:b:4" yields program 4.
          string localDecrypt = Decrypt(AccessKey);
          string[] localIcon = localDecrypt.Split(':');
          string localIconId = localIcon[2];
          int localProgId = 0;

          int.TryParse(localIconId, out localProgId);
          m_Features = GetProgramBit(localProgId);

          // GetProgramBit returns 0 for an unknown program ID or an unparsable field, so a zero
          // mask means the key names no known program.
          if (m_Features == (int)LicenseErrorStatus.Success)
          {
            if (verbose != 0)
              MessageBox.Show(owner, Functions.GetTranslatedMessage(-1, "Información de licencia no pudo ser obtenida."), Functions.GetTranslatedMessage(-1, "Mensaje CivilCAD"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);

            return (int)LicenseErrorStatus.ErrorRetrievingLicense;
          }

          return (int)LicenseErrorStatus.Success;
        }

        // The online path starts here; the wait form must be closed on every return below, which
        // is why CloseWaitFrm appears before each exit.
        DisplayWaitFrm(Functions.GetTranslatedMessage(-1, "Initializando CivilCAD.") + "\n" + Functions.GetTranslatedMessage(-1, "Por favor espere..."), Hwnd, false);

        RendaVex.LicenseService.LicenseServiceClass ls = new RendaVex.LicenseService.LicenseServiceClass();
        // Timeout is given in milliseconds, so 60000 limits each service call made through ls to
        // one minute.
        ls.Timeout = 60000; // 60 seconds

        // Si no hay key guardado revisar si ya esta usando la evaluación
        if (string.IsNullOrEmpty(AccessKey))
        {
          // DemoReg is written once, on the first run without an access key, and never cleared
          // here.
          string RegDemo = GetLicenseKey("DemoReg");

          if (string.IsNullOrEmpty(RegDemo))
          {
            SetLicenseKey("DemoReg", "1");
          }

          int status = CheckDemoLicense(Hwnd, verbose, ls);

          // A non-negative demo status is the number of evaluation days left, and it is returned
          // directly as the license result.
          if (status >= 0)
          {
            CloseWaitFrm();
            return status;
          }

          CloseWaitFrm();

          // No pudo recuperar evaluación
          if (status == (int)LicenseErrorStatus.LicenseExpired)
          {
            CE_EvalDemoForm(Hwnd, 0);
            AccessKey = GetLicenseKey("AccessKey");

            if (string.IsNullOrEmpty(AccessKey))
              return status;
          }

          AccessKey = GetLicenseKey("AccessKey");
        }

        if (string.IsNullOrEmpty(AccessKey))
        {
          CloseWaitFrm();
          return (int)LicenseErrorStatus.InvalidKey;
        }

        string userName = Environment.UserName;
        string compID = GetComputerID(ref ls);
        // Pumps pending window messages so the wait form can repaint after the service call.
        Application.DoEvents();

        if (string.IsNullOrEmpty(compID))
        {
          CloseWaitFrm();

          if (verbose != 0)
            MessageBox.Show(owner, Functions.GetTranslatedMessage(-1, "ID de computadora no pudo ser obtenido."), Functions.GetTranslatedMessage(-1, "Mensaje CivilCAD"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);

          return (int)LicenseErrorStatus.CouldNotGetComputerID;
        }

        // The computer ID sent here already carries the "ID" prefix added by GetComputerID.
        int ret = (int)ls.GetAvailableFloatingLicense(AccessKey, compID, userName, acadVer, platformID);
        // Obtener el numero de programa para verificar licencia local
        string decrypt = Decrypt(AccessKey);
        string[] icon = decrypt.Split(':');
        string iconId = icon[2];
        int progId = 0;

        int.TryParse(iconId, out progId);

        // Salir del formulario de espera
        CloseWaitFrm();

        if (ret > 0)
        {
          // The service maps the program ID to its feature mask. A negative answer is an error
          // code, not a mask, so it is reported as ErrorRetrievingLicense.
          m_Features = (int)ls.GetProgramBit(progId);

          if (m_Features < (int)LicenseErrorStatus.Success)
            return (int)LicenseErrorStatus.ErrorRetrievingLicense;

          // A positive result from GetAvailableFloatingLicense is reused as the order identifier
          // when asking for the maximum upgrade version.
          int orderUpgrade = ret;
          m_MaxUpgrade = ls.GetProgramMaxUpgradeVersion(orderUpgrade);

          if (orderUpgrade < (int)LicenseErrorStatus.Success)
            return (int)LicenseErrorStatus.ErrorRetrievingLicense;

          // Records today's date in the same "dd/MM/yyyy" en-GB format that the offline path
          // parses, which restarts its 7-day window.
          SetLicenseKey("LastSuccessCheckDate", DateTime.Now.ToString("dd/MM/yyyy", new CultureInfo("en-GB")));
        }
        else if (verbose != 0)
        {
          // Maps the service's negative codes to user messages; any code not listed falls to the
          // default case, which appends the enum name.
          switch ((LicenseErrorStatus)ret)
          {
            case LicenseErrorStatus.InvalidKey:
              MessageBox.Show(owner, Functions.GetTranslatedMessage(-1, "Clave de acceso inválida. Licencia no pudo ser recuperada."), Functions.GetTranslatedMessage(-1, "Mensaje CivilCAD"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
              break;

            case LicenseErrorStatus.NoAvailableLicenses:
              MessageBox.Show(owner, Functions.GetTranslatedMessage(-1, "No se encontraron licencias disponibles en la cuenta del usuario."), Functions.GetTranslatedMessage(-1, "Mensaje CivilCAD"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
              break;

            case LicenseErrorStatus.NoLicensesFound:
              MessageBox.Show(owner, Functions.GetTranslatedMessage(-1, "No se contraron licencias válidas en la cuenta del usuario."), Functions.GetTranslatedMessage(-1, "Mensaje CivilCAD"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
              break;

            case LicenseErrorStatus.OrderInactive:
              MessageBox.Show(owner, Functions.GetTranslatedMessage(-1, "Orden de usuario inactiva. Licencia no pudo ser recuperada."), Functions.GetTranslatedMessage(-1, "Mensaje CivilCAD"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
              break;

            case LicenseErrorStatus.SubscriptionInactive:
              MessageBox.Show(owner, Functions.GetTranslatedMessage(-1, "Suscripción inactiva. Licencia no pudo ser recuperada."), Functions.GetTranslatedMessage(-1, "Mensaje CivilCAD"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
              break;

            case LicenseErrorStatus.NoResponse:
              MessageBox.Show(owner, Functions.GetTranslatedMessage(-1, "Información de suscripción no pudo ser obtenida. Licencia no pudo ser recuperada."), Functions.GetTranslatedMessage(-1, "Mensaje CivilCAD"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
              break;

            case LicenseErrorStatus.ErrorRetrievingLicense:
              MessageBox.Show(owner, Functions.GetTranslatedMessage(-1, "Licencia no pudo ser recuperada."), Functions.GetTranslatedMessage(-1, "Mensaje CivilCAD"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
              break;

            case LicenseErrorStatus.InvalidProgramID:
              MessageBox.Show(owner, Functions.GetTranslatedMessage(-1, "ID de programa inválido."), Functions.GetTranslatedMessage(-1, "Mensaje CivilCAD"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
              break;

            case LicenseErrorStatus.LicenseExpired:
              MessageBox.Show(owner, Functions.GetTranslatedMessage(-1, "Licencia ha expirado."), Functions.GetTranslatedMessage(-1, "Mensaje CivilCAD"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
              break;

            case LicenseErrorStatus.SubscriptionLastChargeFailed:
              MessageBox.Show(owner, Functions.GetTranslatedMessage(-1, "Ultimo cargo de suscripción ha fallado."), Functions.GetTranslatedMessage(-1, "Mensaje CivilCAD"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
              break;

            case LicenseErrorStatus.AccountInactive:
              MessageBox.Show(owner, Functions.GetTranslatedMessage(-1, "Cuenta del usuario ha sido cancelada."), Functions.GetTranslatedMessage(-1, "Mensaje CivilCAD"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
              break;

            case LicenseErrorStatus.LicenseUpgradeRequired:
              MessageBox.Show(owner, Functions.GetTranslatedMessage(-1, "Actualización de CivilCAD no autorizada."), Functions.GetTranslatedMessage(-1, "Mensaje CivilCAD"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
              break;

            default:
              MessageBox.Show(owner, Functions.GetTranslatedMessage(-1, "Licencia no pudo ser recuperada") + " (" + ((LicenseErrorStatus)ret).ToString() + ")", Functions.GetTranslatedMessage(-1, "Mensaje CivilCAD"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
              break;
          }
        }

        return ret;
      }
      catch (Exception ex)
      {
        CloseWaitFrm();
        // The owner is rebuilt here because the one made inside the try block is out of scope in
        // the catch block.
        IWin32Window owner = null;

        if (Hwnd == -1)
        {
          owner = new Form();
          (owner as Form).TopMost = true;
        }
        else
          owner = GetAcadWindow(Hwnd);

        MessageBox.Show(owner, "Exception error: " + ex.Message, Functions.GetTranslatedMessage(-1, "Mensaje CivilCAD"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        return (int)LicenseErrorStatus.ExceptionError;
      }
    }

    // Create encoder/decoder
    public static string Decrypt(string data)
    {
      ICryptoTransform dec = new TripleDESCryptoServiceProvider()
      {
        Mode = CipherMode.ECB,
        Key = Encoding.ASCII.GetBytes("012345678901234567890123"),
        Padding = PaddingMode.PKCS7
      }.CreateDecryptor();

      // Puts back '+' characters that arrived as spaces, because FromBase64String rejects spaces
      // inside the data.
      data = data.Replace(" ", "+"); // Transform and handle recently fixed issue to be backward compatible with old versions
      byte[] btmp = Convert.FromBase64String(data);

      return Encoding.UTF8.GetString(dec.TransformFinalBlock(btmp, 0, btmp.Length));
    }

    /// <summary>
    /// Turns the string into ASCII bytes, encrypts them with the same cipher settings as Decrypt,
    /// and returns the result as Base64.
    /// </summary>
    public static string Encrypt(string data)
    {
      ICryptoTransform enc = new TripleDESCryptoServiceProvider()
      {
        Mode = CipherMode.ECB,
        Key = Encoding.ASCII.GetBytes("012345678901234567890123"),
        Padding = PaddingMode.PKCS7
      }.CreateEncryptor();

      byte[] btmp = System.Text.Encoding.ASCII.GetBytes(data);
      return Convert.ToBase64String(enc.TransformFinalBlock(btmp, 0, btmp.Length));
    }

    //------------------------------------------------------------------------------//

    public static bool ValidateEmail(string sEmail)
    {
      Regex rx = new Regex(@"\w+([-+.]\w+)*@\w+([-.]\w+)*\.\w+([-.]\w+)*");
      Match m = rx.Match(sEmail);

      if (m.Success)
        if (m.Value.Equals(sEmail))
          return true;

      return false;
    }

    /// <summary>
    /// Creates or opens the subkey, adds an allow rule for the current domain user that is
    /// inherited by child keys, then writes the value as a string. Any exception, for example from
    /// being denied permission to change the ACL, makes the method return false.
    /// </summary>
    private static bool SetRegistryKey(RegistryKey hkey, string keyPath, string keyName, string keyVal)
    {
      try
      {
        RegistryKey RK = hkey.CreateSubKey(keyPath, RegistryKeyPermissionCheck.ReadWriteSubTree);
        RegistrySecurity rs = RK.GetAccessControl();

        string user = Environment.UserDomainName + "\\" + Environment.UserName;

        rs.AddAccessRule(new RegistryAccessRule(
          user,
          RegistryRights.QueryValues | RegistryRights.SetValue | RegistryRights.CreateSubKey |
          RegistryRights.EnumerateSubKeys | RegistryRights.Notify | RegistryRights.ReadPermissions,
          InheritanceFlags.ContainerInherit,
          PropagationFlags.None,
          AccessControlType.Allow));

        RK.SetAccessControl(rs);

        RK.SetValue(keyName, keyVal);
        RK.Close();

        return true;
      }
      catch (Exception)
      {
        return false;
      }
    }

    /// <summary>
    /// Returns "" when the subkey is missing or reading throws, and null when the subkey exists but
    /// the value does not. A value that is not a string fails the cast and also returns "". Callers
    /// therefore test with IsNullOrEmpty.
    /// </summary>
    private static string GetRegistryKey(RegistryKey hkey, string keyPath, string keyName)
    {
      try
      {
        RegistryKey RK = hkey.OpenSubKey(keyPath);

        if (RK == null)
          return ("");

        return ((string)RK.GetValue(keyName));
      }
      catch
      {
        return ("");
      }
    }

    /// <summary>
    /// Writes only to the current-user hive. On a 64-bit OS the 64-bit view is used, so 32-bit and
    /// 64-bit hosts share the same key.
    /// </summary>
    public static bool SetLicenseKey(string keyName, string keyVal)
    {
      RegistryKey hkey;

      if (Environment.Is64BitOperatingSystem)
        hkey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
      else
        hkey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32);

      return (SetRegistryKey(hkey, @"SOFTWARE\Mivario\CivilCAD", keyName, keyVal));
    }

    /// <summary>
    /// Reads from the current-user hive first. Only if that yields null or empty does it read the
    /// same path from the local-machine hive, so a per-user value takes precedence over a
    /// machine-wide one.
    /// </summary>
    public static string GetLicenseKey(string keyName)
    {
      RegistryKey hkey;

      if (Environment.Is64BitOperatingSystem)
        hkey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
      else
        hkey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32);

      string key = GetRegistryKey(hkey, @"SOFTWARE\Mivario\CivilCAD", keyName);
      
      if (string.IsNullOrEmpty(key))
      {
        if (Environment.Is64BitOperatingSystem)
          hkey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        else
          hkey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);

        return (GetRegistryKey(hkey, @"SOFTWARE\Mivario\CivilCAD", keyName));
      }

      return (key);
    }

    /// <summary>
    /// Keeps a single static wait form and replaces it only when it is missing or disposed, so
    /// repeated calls update the message on the existing window instead of stacking new ones.
    /// </summary>
    public static void DisplayWaitFrm(string message, int hWnd = -1, bool cancelVisible = true)
    {
      if ((m_frmWait == null) || (m_frmWait.IsDisposed))
        m_frmWait = new frmWait();

      m_frmWait.Message = message;
      m_frmWait.Canceled = false;
      m_frmWait.BtnCancelVisible = cancelVisible;

      // Without a host handle the form is made topmost and shown modeless. With a handle it is
      // shown owned by the host window, and Refresh forces it to paint immediately.
      if (hWnd == -1)
      {
        m_frmWait.BringToFront();
        m_frmWait.TopMost = true;
        m_frmWait.Show();
        m_frmWait.Invalidate();
      }
      else
        m_frmWait.Show(GetAcadWindow(hWnd));

      m_frmWait.Refresh();
    }

    public void CE_CloseWaitFrm()
    {
      CloseWaitFrm();
    }

    /// <summary>
    /// Safe to call repeatedly: it closes the form only if it is still alive and always clears the
    /// static reference, so the next DisplayWaitFrm creates a new form.
    /// </summary>
    public static void CloseWaitFrm()
    {
      if (m_frmWait != null)
      {
        if (!(m_frmWait.IsDisposed))
          m_frmWait.Close();
      }

      m_frmWait = null;
    }

    /// <summary>
    /// Asks the service about the demo for this computer. A result of 0 or more is the number of
    /// days left, which sets m_Features to Demo and m_evalDays to that count. Any failure sets the
    /// mask to None and evalDays to -1, or to 0 when the evaluation expired and verbose is on. When
    /// verbose is off no dialog is shown, but the static fields are still updated.
    /// </summary>
    private int CheckDemoLicense(int Hwnd, int verbose, RendaVex.LicenseService.LicenseServiceClass ls = null)
    {
      IWin32Window owner = null;

      if (verbose != 0)
      {
        if (Hwnd == -1)
        {
          owner = new Form();
          (owner as Form).TopMost = true;
        }
        else
          owner = GetAcadWindow(Hwnd);
      }

      if (!NetworkInterface.GetIsNetworkAvailable())
      {
        CloseWaitFrm();

        if (verbose != 0)
          MessageBox.Show(owner, Functions.GetTranslatedMessage(-1, "No se encontró conexión a Internet. El demo de CAD-Earth ha sido deshabilitado."), Functions.GetTranslatedMessage(-1, "Mensaje CivilCAD"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);

        m_Features = (int)CEFeature.None;
        return (int)LicenseErrorStatus.CouldNotCheckLicense;
      }

      // ls is optional so that callers without a service client, such as CE_GetLicenseInfo, can
      // use this method; CE_GetLicense passes in its client that already has the 60-second
      // timeout.
      if (ls == null)
        ls = new LicenseService.LicenseServiceClass();

      string compID = GetComputerID(ref ls);

      if (string.IsNullOrEmpty(compID))
      {
        CloseWaitFrm();

        if (verbose != 0)
          MessageBox.Show(owner, Functions.GetTranslatedMessage(-1, "ID de computadora no pudo ser obtenido."), Functions.GetTranslatedMessage(-1, "Mensaje CivilCAD"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);

        return (int)LicenseErrorStatus.CouldNotGetComputerID;
      }

      // The request is "computerID:1:major". With the version set in the constructor this becomes
      // "ID<value>:1:7".
      int res = ls.CheckDemoLicense(compID + ":" + "1" + ":" + m_Version.Major.ToString());

      if (res >= 0)
      {
        m_Features = (int)CEFeature.Demo;
        m_evalDays = res;
        return res;
      }

      if (verbose != 0)
        MessageBox.Show(owner, Functions.GetTranslatedMessage(-1, "Demo no pudo ser autorizado." + "ID computadora: " + compID), Functions.GetTranslatedMessage(-1, "Mensaje CivilCAD"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);

      m_Features = (int)CEFeature.None;
      m_evalDays = -1; // Unlimited days, no try

      if (verbose != 0)
      {
        CloseWaitFrm();

        switch (res)
        {
          case (int)LicenseErrorStatus.ExceptionError:
            MessageBox.Show(owner, Functions.GetTranslatedMessage(-1, "Error obteniendo licencia de evaluación."), Functions.GetTranslatedMessage(-1, "Mensaje CivilCAD"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            break;

          case (int)LicenseErrorStatus.DuplicatedComputerID:
            MessageBox.Show(owner, Functions.GetTranslatedMessage(-1, "ID duplicado de computadora encontrado."), Functions.GetTranslatedMessage(-1, "Mensaje CivilCAD"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            break;

          case (int)LicenseErrorStatus.CouldNotInsertLicense:
            MessageBox.Show(owner, Functions.GetTranslatedMessage(-1, "Licencia de evaluación no pudo ser insertada en la base de datos."), Functions.GetTranslatedMessage(-1, "Mensaje CivilCAD"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            break;

          case (int)LicenseErrorStatus.LicenseExpired:
            MessageBox.Show(owner, Functions.GetTranslatedMessage(-1, "El período de evaluación ha expirado."), Functions.GetTranslatedMessage(-1, "Mensaje CivilCAD"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            m_evalDays = 0;
            break;

          default:
            MessageBox.Show(owner, Functions.GetTranslatedMessage(-1, "Licencia de evaluación no pudo ser verificada."), Functions.GetTranslatedMessage(-1, "Mensaje CivilCAD"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            break;
        }
      }

      return res;
    }

    /// <summary>
    /// Returns the physical address of the first network interface that is up, as the text
    /// PhysicalAddress.ToString produces, or null when no interface is up.
    /// </summary>
    private string getUniqueID()
    {
      string str =
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(nic => nic.OperationalStatus == OperationalStatus.Up)
            .Select(nic => nic.GetPhysicalAddress().ToString())
            .FirstOrDefault();

      return str;
    }

    /// <summary>
    /// Resolves the computer ID in order: the stored registry value, then a new ID from the
    /// service, then the local network address. A newly obtained ID is saved without a prefix, and
    /// "ID" is added on every return, so a stored value "X" is returned as "IDX". Returns "" when
    /// no source gives an ID.
    /// </summary>
    private string GetComputerID(ref LicenseService.LicenseServiceClass ls)
    {
      string compID = GetLicenseKey("ComputerID");

      if (string.IsNullOrEmpty(compID))
      {
        compID = ls.GetNewComputerID("", "");

        if (string.IsNullOrEmpty(compID))
          compID = getUniqueID();

        if (string.IsNullOrEmpty(compID))
          return ("");

        SetLicenseKey("ComputerID", compID);
      }

      if (!string.IsNullOrEmpty(compID))
        compID = "ID" + compID;
      else
        compID = "";

      return (compID);
    }

    /// <summary>
    /// Unlike the overload above, this one never calls the service and never saves anything. A
    /// stored ID gets the "ID" prefix, while the network-address fallback is returned without it.
    /// </summary>
    private string GetComputerID()
    {
      string compID = GetLicenseKey("ComputerID");

      if (!string.IsNullOrEmpty(compID))
        return ("ID" + compID);

      return (getUniqueID());
    }

    /// <summary>
    /// Shows the evaluation form modally, either topmost or owned by the host window. CE_GetLicense
    /// re-reads AccessKey after it returns, so the form can leave a key in the registry.
    /// </summary>
    public void CE_EvalDemoForm(int Hwnd, int evalDays)
    {
      frmEvalDemo frm = new frmEvalDemo(evalDays);

      if (Hwnd == -1)
      {
        frm.TopMost = true;
        frm.BringToFront();
        frm.ShowDialog();
      }
      else
      {
        IWin32Window owner = GetAcadWindow(Hwnd);
        frm.ShowDialog(owner); // Prevent to be seen in Acad task bar
      }

      frm.Refresh();
    }

    public void CE_GetLicenseInfo(int Hwnd)
    {
      IWin32Window owner = null;

      if (Hwnd == -1)
      {
        owner = new Form();
        (owner as Form).TopMost = true;
      }
      else
        owner = GetAcadWindow(Hwnd);

      // With no stored key the user is on the demo, so only the remaining days are reported.
      // CheckDemoLicense runs with verbose 0, so it shows no dialogs but still updates m_Features
      // and m_evalDays.
      string AccessKey = GetLicenseKey("AccessKey");

      if (string.IsNullOrEmpty(AccessKey))
      {
        int days = CheckDemoLicense(Hwnd, 0);
        string str;

        if (days >= 0)
          str = string.Format(Functions.GetTranslatedMessage(-1, "Está evaluando un versión demo de CivilCAD por 30 días. Diás de evaluación restantes:") + " {0}", days);
        else
          str = Functions.GetTranslatedMessage(-1, "Está evaluando un versión demo de CivilcAD por 30 días.");

        MessageBox.Show(owner, str, "CivilCAD", MessageBoxButtons.OK);
        return;
      }

      if (!NetworkInterface.GetIsNetworkAvailable())
      {
        MessageBox.Show(owner, Functions.GetTranslatedMessage(-1, "Se requiere de una conexión a Internet para ver información de licencia."), "CivilCAD", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        return;
      }

      LicenseService.LicenseServiceClass ls = new LicenseService.LicenseServiceClass();
      ls.Timeout = -1;
      // The info string returned by the service is passed unchanged to frmLicenseInfo; null or
      // empty means nothing could be shown.
      string licenseInfo = ls.GetFloatingLicensesInfo(AccessKey);

      if (string.IsNullOrEmpty(licenseInfo))
      {
        MessageBox.Show(owner, Functions.GetTranslatedMessage(-1, "Información de licencia no pudo ser recuperada."), "CivilCAD", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        return;
      }

      frmLicenseInfo frm = new frmLicenseInfo(licenseInfo);

      if (Hwnd == -1)
      {
        frm.TopMost = true;
        frm.BringToFront();
        frm.ShowDialog();
      }
      else
      {
        frm.ShowDialog(owner); // Prevent to be seen in Acad task bar
      }
    }

    /// <summary>
    /// Returns the service's result code. It returns 0 without contacting the service when no
    /// access key is stored, and ExceptionError if anything throws. Only a Success result clears
    /// m_Features, so the process loses its features only after the server confirms the release.
    /// </summary>
    public int /* ErrorStatus */ CE_FreeLicense(int /* HWND */ Hwnd, int verbose)
    {
      try
      {
        IWin32Window owner = null;

        if (verbose != 0)
        {
          if (Hwnd == -1)
          {
            owner = new Form();
            (owner as Form).TopMost = true;
          }
          else
            owner = GetAcadWindow(Hwnd);
        }

        string AccessKey = GetLicenseKey("AccessKey");

        if (string.IsNullOrEmpty(AccessKey))
        {
          if (verbose != 0)
            MessageBox.Show(owner, Functions.GetTranslatedMessage(-1, "La licencia demo de CivilCAD no puede ser liberada."), Functions.GetTranslatedMessage(-1, "Mensaje CivilCAD"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);

          return (0);
        }

        if (!NetworkInterface.GetIsNetworkAvailable())
        {
          if (verbose != 0)
            MessageBox.Show(owner, Functions.GetTranslatedMessage(-1, "Conexión a Internet no encontrada."), Functions.GetTranslatedMessage(-1, "Mensaje CivilCAD"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
          return (int)LicenseErrorStatus.NoInternetConnection;
        }

        LicenseService.LicenseServiceClass ls = new LicenseService.LicenseServiceClass();
        ls.Timeout = -1;

        string compID = GetComputerID(ref ls);

        if (string.IsNullOrEmpty(compID))
        {
          if (verbose != 0)
            MessageBox.Show(owner, Functions.GetTranslatedMessage(-1, "ID de computadora no pudo ser obtenido."), Functions.GetTranslatedMessage(-1, "Mensaje CivilCAD"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
          return (int)LicenseErrorStatus.CouldNotGetComputerID;
        }

        int ret = ls.FreeFloatingLicense(AccessKey, compID);

        if (ret == (int)LicenseErrorStatus.Success)
          m_Features = (int)CEFeature.None;

        if (verbose != 0)
        {
          switch ((LicenseErrorStatus)ret)
          {
            case LicenseErrorStatus.Success:
              MessageBox.Show(owner, Functions.GetTranslatedMessage(-1, "Licencia ha sido liberada exitosamente."), Functions.GetTranslatedMessage(-1, "Mensaje CivilCAD"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
              break;

            case LicenseErrorStatus.InvalidKey:
              MessageBox.Show(owner, Functions.GetTranslatedMessage(-1, "Código de acceso inválido."), Functions.GetTranslatedMessage(-1, "Mensaje CivilCAD"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
              break;

            case LicenseErrorStatus.NoOrdersFound:
              MessageBox.Show(owner, Functions.GetTranslatedMessage(-1, "No se encontraron órdenes activas en la cuenta del usuario."), Functions.GetTranslatedMessage(-1, "Mensaje CivilCAD"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
              break;

            case LicenseErrorStatus.OrderInactive:
              MessageBox.Show(owner, Functions.GetTranslatedMessage(-1, "Error liberando licencia."), Functions.GetTranslatedMessage(-1, "Mensaje CivilCAD"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
              break;

            case LicenseErrorStatus.LicenseNotInUse:
              MessageBox.Show(owner, Functions.GetTranslatedMessage(-1, "Licencia no está en uso."), Functions.GetTranslatedMessage(-1, "Mensaje CivilCAD"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
              break;

            case LicenseErrorStatus.CouldNotUpdateLicense:
              MessageBox.Show(owner, Functions.GetTranslatedMessage(-1, "Licencia no pudo ser actualizada."), Functions.GetTranslatedMessage(-1, "Mensaje CivilCAD"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
              break;

            default:
              MessageBox.Show(owner, Functions.GetTranslatedMessage(-1, "Licencia no pudo ser liberada."), Functions.GetTranslatedMessage(-1, "Mensaje CivilCAD"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
              break;
          }
        }

        return ret;
      }
      catch
      {
        return (int)LicenseErrorStatus.ExceptionError;
      }
    }

    /// <summary>
    /// These accessors only read the static state left by the last license call and never contact
    /// the service themselves.
    /// </summary>
    public int CE_GetFeatures()
    {
      return m_Features;
    }

    public int CE_GetEvalDays()
    {
      return m_evalDays;
    }

    /// <summary>
    /// Uses the overload without a service client, so this call never asks the server for a new ID.
    /// </summary>
    public string CE_ComputerID()
    {
      return (GetComputerID());
    }

    /// <summary>
    /// Local mapping from program ID to feature mask, used only on the offline path. For example, 2
    /// gives 39 = 1+2+4+32, which sets the TopoGrafia, RedesAP, RedesAC and Pluvial flags, and 4
    /// gives 127, which sets every product flag through GE. Any other ID gives 0.
    /// </summary>
    private int GetProgramBit(int programID)
    {
      int bitVal = 0;

      switch (programID)
      {
        case 1:
          bitVal = 1;
          break;
        case 2:
          bitVal = 39;
          break;
        case 3:
          bitVal = 25;
          break;
        case 4:
          bitVal = 127;
          break;
        case 5:
          bitVal = 65;
          break;
      }

      return bitVal;
    }
  }
}
