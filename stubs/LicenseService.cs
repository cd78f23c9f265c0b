// Stand-in for the client of the licence web service, which can't be reached here.
// Like any stand-in of a licence server it refuses every call: no evaluation, no licence, no account.
namespace RendaVex.LicenseService
{
  public class LicenseServiceClass
  {
    // Milliseconds to wait for the service; -1 waits without limit.
    public int Timeout { get; set; }

    public int CheckDemoLicense(string demoID)
    {
      return (int)Interface.LicenseErrorStatus.LicenseExpired;
    }

    public int GetAvailableFloatingLicense(string accessKey, string computerID, string userName, double acadVer, int platformID)
    {
      return (int)Interface.LicenseErrorStatus.NoAvailableLicenses;
    }

    public int FreeFloatingLicense(string accessKey, string computerID)
    {
      return (int)Interface.LicenseErrorStatus.LicenseNotInUse;
    }

    public int GetProgramBit(int programID)
    {
      return (int)Interface.LicenseErrorStatus.InvalidProgramID;
    }

    public double GetProgramMaxUpgradeVersion(int orderID)
    {
      return (int)Interface.LicenseErrorStatus.InvalidProgramID;
    }

    // An empty answer: the caller then takes the network card's address as the computer ID.
    public string GetNewComputerID(string userName, string computerName)
    {
      return "";
    }

    public string GetFloatingLicensesInfo(string accessKey)
    {
      return "";
    }

    // An empty answer: no access key for that account.
    public string AccountLogIn(string email, string password)
    {
      return "";
    }
  }
}
