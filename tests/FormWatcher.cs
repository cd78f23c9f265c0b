using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace RendaVex.Tests
{
  // Watches Application.OpenForms while a call runs: records each form that is shown, hands each
  // modal one to the test's handler (as a user would act on it) and then closes it if still open.
  internal class FormWatcher : IDisposable
  {
    private readonly Timer timer = new Timer();
    public readonly List<Form> Shown = new List<Form>();

    public FormWatcher(Action<Form> handler = null)
    {
      timer.Interval = 100;
      timer.Tick += (sender, e) =>
      {
        foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f.Visible && !Shown.Contains(f)).ToList())
        {
          Shown.Add(form);

          if (!form.Modal)
            continue;

          // Posted, not called, so that the timer ticks again in the loops of the dialogs that the handler opens
          form.BeginInvoke(new Action(() =>
          {
            handler?.Invoke(form);

            if (!form.IsDisposed && form.Visible)
              form.Close();
          }));
        }
      };
      timer.Start();
    }

    public string[] Types
    {
      get { return Shown.Select(f => f.GetType().Name).ToArray(); }
    }

    public void Dispose()
    {
      timer.Dispose();
    }
  }
}
