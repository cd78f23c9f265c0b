using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using RendaVex;

namespace Example
{
  // Does the CAD program's part and no more: creates Interface and, for each member name on the
  // command line, calls that member with the arguments that follow it, then prints what it returns.
  // Example: CE_GetLicense -1 1 24.0 1 CE_GetFeatures CE_GetEvalDays
  internal static class Program
  {
    [STAThread]
    private static int Main(string[] args)
    {
      IManagedInterface app = new Interface();
      Type type = typeof(IManagedInterface);
      int i = 0;

      while (i < args.Length)
      {
        string name = args[i++];
        MethodInfo method = type.GetMethod(name) ?? type.GetProperty(name)?.GetGetMethod();

        if (method == null)
        {
          Console.Error.WriteLine("Unknown member: " + name);
          return 1;
        }

        ParameterInfo[] parameters = method.GetParameters();

        if (i + parameters.Length > args.Length)
        {
          Console.Error.WriteLine(name + " takes " + parameters.Length + " argument(s)");
          return 1;
        }

        object[] values = parameters.Select(p => Convert.ChangeType(args[i++], p.ParameterType, CultureInfo.InvariantCulture)).ToArray();
        object result = method.Invoke(app, values);
        Console.WriteLine(name + " = " + (method.ReturnType == typeof(void) ? "(void)" : result));
      }

      return 0;
    }
  }
}
