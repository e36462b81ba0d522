/*
 * Drives the calculator form's page through its only browser control. It waits for the control's
 * CoreWebView2, presses keys by clicking page elements in a script and reads the result element
 * back. It checks arithmetic, a division by zero, an unclosed bracket, and that the off key closes
 * the form.
 */
using System.Text.Json;

namespace TorbeNo.Tests;

public class CalculatorTests
{
    [Fact]
    public void CalculatorPageComputesAndItsOffKeyClosesTheForm() => Ui.Run(async () =>
    {
        var form = new BrileliaCalculatorForm(Screen.PrimaryScreen);
        try
        {
            form.Show();
            await Ui.Until(() => Ui.All<Microsoft.Web.WebView2.WinForms.WebView2>(form).Single().CoreWebView2 is not null, "the calculator's browser", 40);
            var page = Ui.Page(form);
            // A key is found by data-in first and by data-key second. Keys travel as a JSON array,
            // and the script's reply comes back JSON-encoded, which is why the expected results
            // below carry their own quotes.
            Task<string> Press(params string[] keys) => page.ExecuteScriptAsync(
                "(keys=>{for(const k of keys)(document.querySelector('[data-in=\"'+k+'\"]')||document.querySelector('[data-key=\"'+k+'\"]')).click();" +
                "return document.getElementById('result').textContent;})(" + JsonSerializer.Serialize(keys) + ")");
            await Ui.Until(() => Press(), x => x == "\"0\"", "the calculator page");

            // 2 + 3 × 4 must give 14, not 20, so × binds before +.
            Assert.Equal("\"14\"", await Press("2", "+", "3", "×", "4", "equals"));
            Assert.Equal("\"Math ERROR\"", await Press("ac", "1", "÷", "0", "equals"));
            Assert.Equal("\"Syntax ERROR\"", await Press("ac", "(", "2", "equals"));

            _ = Press("off");
            await Ui.Until(() => form.IsDisposed, "the form to close");
        }
        finally
        {
            form.Dispose();
        }
    });
}
