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
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        context.Services.AddFallbackServiceProvider(MauiProgram.CreateMauiApp().Services);
        var main = context.Render<Main>();
        Fire(main, () => main.Find(".pdv-login .pdv-user"), user => user.ClickAsync(new()), 60);
        Fire(main, () => main.FindAll(".pdv-login .pdv-grid button").Single(button => button.TextContent == "Ana Operadora"), button => button.ClickAsync(new()), 60);
        Fire(main, () => main.Find("#login-pin"), pin => pin.InputAsync(new() { Value = "1234" }));
        Fire(main, () => main.Find(".pdv-login button.primary"), button => button.ClickAsync(new()));
        return main;
    }

    private static IElement Button(IRenderedComponent<Main> main, string text)
        => main.FindAll("button").First(button => button.TextContent.Contains(text));

    // Waits for the element, then finds and fires it in one turn of the renderer: a render in between (the first sync
    // ending, say) would retire the element's handlers.
    internal static void Fire<TComponent>(IRenderedComponent<TComponent> component, Func<IElement> find, Func<IElement, Task> trigger, int seconds = 1)
        where TComponent : Microsoft.AspNetCore.Components.IComponent
    {
        component.WaitForAssertion(() => find(), TimeSpan.FromSeconds(seconds));
        component.InvokeAsync(() => trigger(find())).GetAwaiter().GetResult();
    }

    private static void OpenCash(IRenderedComponent<Main> main)
    {
        main.WaitForAssertion(() => main.FindComponent<CashOperationsPanel>(), TimeSpan.FromSeconds(20));
        Fire(main, () => Button(main, "Abrir caixa"), button => button.ClickAsync(new()), 20);
        Fire(main, () => main.Find("input[placeholder='0,00']"), amount => amount.ChangeAsync(new() { Value = "100,00" }), 20);
        Fire(main, () => Button(main, "CONFIRMAR OPERAÇÃO"), button => button.ClickAsync(new()));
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
        await main.Instance.HandleEscapeFromJs();
        Assert.Empty(main.FindComponents<ReceiptPreviewDialog>());
        Assert.NotEmpty(main.FindComponents<CashOperationsPanel>());
        await main.Instance.HandleEscapeFromJs();
        Assert.Empty(main.FindComponents<CashOperationsPanel>());

        // The quantity from the on-screen keypad: its first digit replaces the preset 1.
        Fire(main, () => Button(main, "Qtd 1"), button => button.ClickAsync(new()));
        Fire(main, () => main.FindAll(".pdv-dialog .pdv-keypad button").First(button => button.TextContent == "3"), button => button.ClickAsync(new()));
        Fire(main, () => Button(main, "Confirmar"), button => button.ClickAsync(new()));
        Fire(main, () => main.Find(".pdv-search"), search => search.InputAsync(new() { Value = "7890000000021" }));
        Fire(main, () => main.Find(".pdv-search"), search => search.KeyDownAsync(Key.Enter));
        main.WaitForAssertion(() => Assert.Contains("Café coado 200ml", main.Find("#cartList").TextContent));
        // The seeded combo, with the first choice of each group.
        Fire(main, () => main.Find(".pdv-search"), search => search.InputAsync(new() { Value = "7890000000106" }));
        Fire(main, () => main.Find(".pdv-search"), search => search.KeyDownAsync(Key.Enter));
        main.WaitForAssertion(() => Assert.NotEmpty(main.FindAll(".combo-dialog-group")), TimeSpan.FromSeconds(10));
        for (var group = 0; group < main.FindAll(".combo-dialog-group").Count; group++)
        {
            Fire(main, () => main.FindAll(".combo-dialog-group")[group].QuerySelectorAll(".combo-stepper button")[1], button => button.ClickAsync(new()));
            main.WaitForAssertion(() => Assert.Contains("Completo", main.FindAll(".combo-dialog-group")[group].TextContent));
        }
        Fire(main, () => main.Find(".combo-dialog button.primary"), button => button.ClickAsync(new()));
        main.WaitForAssertion(() => Assert.Contains("Pão de queijo", main.Find("#cartList").TextContent));

        Fire(main, () => Button(main, "Pagamento (F8)"), button => button.ClickAsync(new()));
        Fire(main, () => main.FindAll(".pdv-dialog button").First(button => button.TextContent.Contains("Dinheiro")), button => button.ClickAsync(new()), 10);
        Fire(main, () => Button(main, "Não"), button => button.ClickAsync(new()), 10);
        main.WaitForAssertion(() => Assert.Empty(main.FindAll("#cartList li")), TimeSpan.FromSeconds(10));

        var sale = Assert.Single(await store.ReadSalesAsync(), sale => sale.CashSessionId == session.Id);
        Assert.Equal([("Café coado 200ml", 3m), ("Café coado 200ml", 1m), ("Pão de queijo", 1m)], sale.Items.Select(item => (item.Name, item.Quantity)));
        Assert.Equal(23.50m, sale.Total);
    }
}
