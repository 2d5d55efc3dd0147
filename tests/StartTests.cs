using Microsoft.Win32;
using Xunit;

public class StartTests
{
    [Fact]
    public void WindowButtonsSwitchTheLighting()
    {
        using (var app = new Run())
        {
            app.Click("Включить"); app.Lighting(true, "on");
            app.Click("Переключить"); app.Lighting(false, "toggled off");
            app.Click("Выключить"); app.Lighting(false, "still off");
        }
    }

    [Fact]
    public void MissingLedKeyIsReportedAndTheStateStaysUnchecked()
    {
        using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
        {
            Run.DeleteLedKey(root);
            try
            {
                using (var app = new Run())
                {
                    app.Click("Включить"); Run.Until(() => app.Text("lightingStatus") == "Состояние не проверено", "the error");
                    Assert.StartsWith("Не найдены настройки", app.Text("message"));
                }
            }
            finally { root.CreateSubKey(Run.Service.Key).Dispose(); }
        }
    }
}
