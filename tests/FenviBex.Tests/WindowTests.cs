using AngleSharp.Dom;
using Bunit;
using FenviBex.Components;
using FenviBex.Data;
using FenviBex.Models;

namespace FenviBex.Tests;

/// <summary>
/// The window: Main rendered with the services MauiProgram registers, on a terminal whose settings point at
/// the back-office stand-in (the first sync brings users and catalog), driven through its markup.
/// </summary>
public class WindowTests(BackOfficeStandIn backOffice) : IClassFixture<BackOfficeStandIn>, IDisposable
{
    private readonly BunitContext context = new();
    private readonly SettingsStore settings = new(Path.Combine(LocalPaths.Root, "dados"), new MauiSecretVault());

    public void Dispose() => context.Dispose();

    // Each test has a profile of its own (the same stand-in's address, spelled with a path that resolves to
    // it), so its operator's cash starts closed and its sales are its own.
    private TerminalSettings Terminal(string name)
    {
        var terminal = backOffice.Settings();
        terminal.ApiUrl = terminal.ApiUrl.Replace("/api", $"/{name}/../api");
        return terminal;
    }

    private async Task<IRenderedComponent<Main>> LogInAsync(TerminalSettings terminal)
    {
        await settings.SaveAsync(terminal);
        // JS calls with no setup return defaults instead of failing the render.
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        // Services the context does not register are resolved from the app's own container.
        context.Services.AddFallbackServiceProvider(MauiProgram.CreateMauiApp().Services);
        var main = context.Render<Main>();
        // The long wait covers the first sync, which brings the users.
        main.WaitForElement(".pdv-login .pdv-user", TimeSpan.FromSeconds(60)).Click();
        // Retried until exactly one matching user button exists. Single fails on none or on
        // duplicates.
        main.WaitForAssertion(() => main.FindAll(".pdv-login .pdv-grid button").Single(button => button.TextContent == "Ana Operadora").Click(), TimeSpan.FromSeconds(60));
        main.Find("#login-pin").Input("1234");
        main.Find(".pdv-login button.primary").Click();
        return main;
    }

    private static IElement Button(IRenderedComponent<Main> main, string text)
        => main.FindAll("button").First(button => button.TextContent.Contains(text));

    private static void OpenCash(IRenderedComponent<Main> main)
    {
        main.WaitForAssertion(() => main.FindComponent<CashOperationsPanel>(), TimeSpan.FromSeconds(20));
        // Retried together because the amount input only appears once the click has rendered.
        main.WaitForAssertion(() =>
        {
            Button(main, "Abrir caixa").Click();
            main.Find("input[placeholder='0,00']").Change("100,00");
        }, TimeSpan.FromSeconds(20));
        Button(main, "CONFIRMAR OPERAÇÃO").Click();
        main.WaitForAssertion(() => main.FindComponent<ReceiptPreviewDialog>(), TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task AfterLoginAndOpeningTheCashEscClosesTheTopWindowAndAProductFoundByCodeIsSold()
    {
        var terminal = Terminal("janela-venda");
        var store = new PdvStore(settings.ProfilePath(terminal));
        var main = await LogInAsync(terminal);
        OpenCash(main);
        // The back office hands down other terminals' sales too: this sale is the one of this cash session.
        var session = (await store.ReadOpenCashSessionAsync((await settings.LoadAsync()).TerminalId))!;
        // The first Esc closes only the receipt preview on top. The second closes the cash panel.
        await main.Instance.HandleEscapeFromJs();
        Assert.Empty(main.FindComponents<ReceiptPreviewDialog>());
        Assert.NotEmpty(main.FindComponents<CashOperationsPanel>());
        await main.Instance.HandleEscapeFromJs();
        Assert.Empty(main.FindComponents<CashOperationsPanel>());

        // The quantity from the on-screen keypad: its first digit replaces the preset 1.
        Button(main, "Qtd 1").Click();
        main.WaitForAssertion(() => main.FindAll(".pdv-dialog .pdv-keypad button").First(button => button.TextContent == "3").Click());
        Button(main, "Confirmar").Click();
        main.Find(".pdv-search").Input("7890000000021");
        main.Find(".pdv-search").KeyDown("Enter");
        main.WaitForAssertion(() => Assert.Contains("Café coado 200ml", main.Find("#cartList").TextContent));
        // The seeded combo, with the first choice of each group.
        main.Find(".pdv-search").Input("7890000000106");
        main.Find(".pdv-search").KeyDown("Enter");
        main.WaitForAssertion(() => Assert.NotEmpty(main.FindAll(".combo-dialog-group")), TimeSpan.FromSeconds(10));
        // Count and groups are queried again on each pass because every click re-renders the
        // dialog.
        for (var group = 0; group < main.FindAll(".combo-dialog-group").Count; group++)
        {
            main.FindAll(".combo-dialog-group")[group].QuerySelectorAll(".combo-stepper button")[1].Click();
            // Waits for this group to take the choice before moving to the next.
            main.WaitForAssertion(() => Assert.Contains("Completo", main.FindAll(".combo-dialog-group")[group].TextContent));
        }
        main.Find(".combo-dialog button.primary").Click();
        main.WaitForAssertion(() => Assert.Contains("Pão de queijo", main.Find("#cartList").TextContent));

        Button(main, "Pagamento (F8)").Click();
        main.WaitForAssertion(() => main.FindAll(".pdv-dialog button").First(button => button.TextContent.Contains("Dinheiro")).Click(), TimeSpan.FromSeconds(10));
        main.WaitForAssertion(() => Button(main, "Não").Click(), TimeSpan.FromSeconds(10));
        // An empty cart marks the sale as finished, so it is in the store before it is read.
        main.WaitForAssertion(() => Assert.Empty(main.FindAll("#cartList li")), TimeSpan.FromSeconds(10));

        var sale = Assert.Single(await store.ReadSalesAsync(), sale => sale.CashSessionId == session.Id);
        // The keypad's 3 applies to the first scanned product. The other two entries come from the
        // combo.
        Assert.Equal([("Café coado 200ml", 3m), ("Café coado 200ml", 1m), ("Pão de queijo", 1m)], sale.Items.Select(item => (item.Name, item.Quantity)));
        Assert.Equal(23.50m, sale.Total);
    }
}
