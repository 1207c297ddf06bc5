using System.Diagnostics;
using System.Text.Json;
using System.Windows.Automation;

namespace CyraLor;

/// <summary>Проверка записи на живом окне: вторая копия программы показывает окно-цель, запись
/// идёт, пока через UI Automation окно получает фокус, поле — значение, значение копируется, кнопка
/// нажимается.</summary>
internal static class RecordSelfTest
{
    /// <summary>--record-target: small window, one labelled field, one button; closes by itself after a minute.</summary>
    public static int Target(string title)
    {
        using var form = new Form { Text = title, BackColor = Theme.Bg2, ForeColor = Theme.Ink, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, StartPosition = FormStartPosition.CenterScreen,
            FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, Icon = Program.AppIcon };
        var row = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, Padding = new Padding(Theme.S(16)) };
        var label = new Label { Text = L.T("Номер заказа", "Order number"), AutoSize = true, Font = Theme.Body(10f) };
        // The label names the field for UI Automation, as a label before a field does on Windows.
        var field = new TextBox { AccessibleName = label.Text, Width = Theme.S(240), Font = Theme.Body(10f) };
        var done = Theme.Button(L.T("Готово", "Done"), primary: true);
        row.Controls.AddRange([label, field, done]);
        form.Controls.Add(row);
        using var minute = new System.Windows.Forms.Timer { Interval = 60_000 };
        minute.Tick += (_, _) => form.Close();
        minute.Start();
        Application.Run(form);
        return 0;
    }

    /// <summary>--selftest-record: 0 when the recording holds win.focus, field.change, clip.copy and ui.click.</summary>
    public static int Run(string report)
    {
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        var loop = new ApplicationContext();
        var run = Script(report);
        run.ContinueWith(_ => loop.ExitThread(), TaskScheduler.FromCurrentSynchronizationContext());
        Application.Run(loop);
        return run.Result;
    }

    private static async Task<int> Script(string report)
    {
        var title = "CyraLor record target " + Environment.ProcessId;
        var psi = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false };
        psi.ArgumentList.Add("--record-target");
        psi.ArgumentList.Add(title);
        using var target = Process.Start(psi)!;
        using var rec = new Recorder("self-test");
        Clipboard.Clear();                                   // an earlier run's 4512 would not count as a copy
        rec.Start();
        try
        {
            AutomationElement? window = null;
            for (var i = 0; i < 50 && window is null; i++)
            {
                await Task.Delay(200);
                window = AutomationElement.RootElement.FindFirst(TreeScope.Children,
                    new PropertyCondition(AutomationElement.NameProperty, title));
            }
            if (window is null) throw new InvalidOperationException("UI Automation does not see the target window “" + title + "”.");
            window.SetFocus();
            var field = window.FindFirst(TreeScope.Descendants, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Edit))
                ?? throw new InvalidOperationException("The target has no field.");
            var value = (ValuePattern)field.GetCurrentPattern(ValuePattern.Pattern);
            value.SetValue("4512");
            await Task.Delay(700);
            Clipboard.SetText(value.Current.Value);
            await Task.Delay(1200);                          // the recorder polls the clipboard
            var button = window.FindFirst(TreeScope.Descendants, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Button))
                ?? throw new InvalidOperationException("The target has no button.");
            ((InvokePattern)button.GetCurrentPattern(InvokePattern.Pattern)).Invoke();
            await Task.Delay(700);
        }
        catch (Exception e) { Console.Error.WriteLine("record self-test: " + e.Message); }
        finally
        {
            rec.Stop();
            File.WriteAllText(report, rec.ToJson().ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            try { if (!target.WaitForExit(3000)) target.Kill(); } catch { }
        }
        var missing = new[] { "win.focus", "field.change", "clip.copy", "ui.click" }
            .Where(v => !rec.Steps.Any(s => s.Verb == v)).ToList();
        if (missing.Count > 0) Console.Error.WriteLine("record self-test: missing " + string.Join(", ", missing));
        return missing.Count == 0 ? 0 : 1;
    }
}
