/*
 * Checks that the window's lighting buttons act on the LEDs, and that a missing LED key is
 * reported without a checked state.
 */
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
        Run.WithoutLedKey(_ =>
        {
            using (var app = new Run())
            {
                // Waits until the state shows as unchecked before reading the error message.
                app.Click("Включить"); Run.Until(() => app.Text("lightingStatus") == "Состояние не проверено", "the error");
                Assert.StartsWith("Не найдены настройки", app.Text("message"));
            }
        });
    }
}
