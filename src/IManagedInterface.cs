/*
 * Gives COM clients a dispatch-only contract for the licensing calls: members are found by name at
 * run time, which is how the example program reaches them through reflection, with plain ints and
 * doubles as arguments.
 */
using System.Runtime.InteropServices;

namespace RendaVex
{
  //  COM interface of Interface: all that the LISP side sees, called late-bound
  [Guid("5C0E7A3B-94D2-4F61-8B1E-2D7F3A6C9E41")]
  [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
  [ComVisible(true)]
  public interface IManagedInterface
  {
    string ToString { get; }
    int CE_AccountLogIn(int intHwnd);
    int CE_GetLicense(int Hwnd, int verbose, double acadVer, int platformID);
    void CE_CloseWaitFrm();
    void CE_EvalDemoForm(int Hwnd, int evalDays);
    void CE_GetLicenseInfo(int Hwnd);
    int CE_FreeLicense(int Hwnd, int verbose);
    int CE_GetFeatures();
    int CE_GetEvalDays();
    string CE_ComputerID();
  }
}
