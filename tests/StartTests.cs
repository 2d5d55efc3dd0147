using Microsoft.Win32;
using Xunit;

public class StartTests
{
    [Fact]
    public void WindowButtonsSwitchTheLighting()
    {
        using (var app = new Run())
        {
            app.Click("Включить"); Run.Until(() => app.Text("lightingStatus") == Run.On && Run.Service.Led == true, "on");
            app.Click("Выключить"); Run.Until(() => app.Text("lightingStatus") == Run.Off && Run.Service.Led == false, "off");
            app.Click("Переключить"); Run.Until(() => app.Text("lightingStatus") == Run.On && Run.Service.Led == true, "toggled on");
        }
    }

    [Fact]
    public void MissingLedKeyIsReportedAndTheStateStaysUnchecked()
    {
        using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
        {
            root.DeleteSubKeyTree(Run.Service.Key);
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
