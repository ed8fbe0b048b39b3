/*
 * Code-behind for a Blazor panel that lists quotations, pages them in the browser and hands every
 * search and row action to its parent through callbacks. Filter fields are copied from the Filter
 * parameter once; SearchNow turns them back into a new QuotationFilter for OnSearch, and the panel
 * never filters Items itself. MenuId holds the single open row menu and is cleared on paging,
 * searching, running an action, or when its row leaves Items.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using FenviBex.Models;
using FenviBex.Quotations;

namespace FenviBex.Components;
public partial class QuotationPanel
{
    private const int PageSize = 10;
    [Parameter] public QuotationFilter? Filter { get; set; }
    [Parameter] public EventCallback<QuotationFilter> OnSearch { get; set; }
    [Parameter] public EventCallback OnNew { get; set; }
    [Parameter] public EventCallback<Quotation> OnEdit { get; set; }
    [Parameter] public EventCallback<Quotation> OnPrint { get; set; }
    [Parameter] public EventCallback<Quotation> OnWhatsApp { get; set; }
    [Parameter] public EventCallback<Quotation> OnEmail { get; set; }
    [Parameter] public EventCallback<Quotation> OnPdf { get; set; }
    [Parameter] public EventCallback<Quotation> OnConvert { get; set; }
    [Parameter] public EventCallback<Quotation> OnCancel { get; set; }
    [Parameter] public IReadOnlyList<Quotation> Items { get; set; } = Array.Empty<Quotation>();
    [Parameter] public IReadOnlyList<PdvUser> Sellers { get; set; } = Array.Empty<PdvUser>();
    [Parameter] public string Message { get; set; } = "";
    [Parameter] public string PrintLabel { get; set; } = "Imprimir 80 mm";
    /// <summary>
    /// Runs only once, so a later Filter change does not overwrite what the user typed. A null
    /// SellerId becomes 0 (any seller) and a null Status becomes an empty string.
    /// </summary>
    protected override void OnInitialized() { if (Filter is null) return; if (Filter.From is { } f) From = f.ToDateTime(TimeOnly.MinValue); if (Filter.To is { } t) To = t.ToDateTime(TimeOnly.MinValue); Search = Filter.Search; Seller = Filter.SellerId ?? 0; Status = Filter.Status?.ToString() ?? ""; }
    private static readonly System.Globalization.CultureInfo PtBr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
    /// <summary>
    /// Keeps Page valid after Items shrinks: with 25 items and Page 4, PageCount is 3, so Page
    /// drops to 3.
    /// </summary>
    protected override void OnParametersSet() { if (Page > PageCount) Page = PageCount; if (MenuId is not null && !Items.Any(i => i.Id == MenuId)) MenuId = null; }
    /// <summary>
    /// PageCount is a ceiling division that is never below 1, so an empty list still shows page 1.
    /// VisiblePages is a window of up to five pages around Page: with 10 pages and Page 9, first is
    /// max(1, min(7, 6)) = 6, giving pages 6 to 10.
    /// </summary>
    private int PageCount => Math.Max(1, (Items.Count + PageSize - 1) / PageSize); private int Start => (Page - 1) * PageSize; private IEnumerable<Quotation> PageItems => Items.Skip(Start).Take(PageSize); private IEnumerable<int> VisiblePages { get { int first = Math.Max(1, Math.Min(Page - 2, PageCount - 4)); return Enumerable.Range(first, Math.Min(5, PageCount - first + 1)); } }
    /// <summary>
    /// UpMenu opens the menu upward for the last three rows of a page that has more than five rows,
    /// such as indexes 7 to 9 on a full page.
    /// </summary>
    private void GoTo(int p) { Page = Math.Clamp(p, 1, PageCount); MenuId = null; } private void ToggleMenu(string id) => MenuId = MenuId == id ? null : id; private void CloseMenu() => MenuId = null; private bool UpMenu(Quotation q) { int i = PageItems.ToList().FindIndex(x => x.Id == q.Id); int total = PageItems.Count(); return total > 5 && i >= total - 3; }
    private async Task Run(EventCallback<Quotation> action, Quotation q) { MenuId = null; await action.InvokeAsync(q); }
    /// <summary>
    /// Seller 0 becomes null, and an empty or unparsable Status becomes null. The trailing 0 and
    /// 200 are passed unchanged.
    /// </summary>
    private async Task SearchNow() { Page = 1; MenuId = null; await OnSearch.InvokeAsync(new(0, DateOnly.FromDateTime(From), DateOnly.FromDateTime(To), Search.Trim(), Seller == 0 ? null : Seller, Enum.TryParse<QuotationStatus>(Status, out var s) ? s : null, 0, 200)); }
    // O evento "oninput" já atualiza o filtro enquanto o vendedor digita. Pressionar
    // Enter também pesquisa imediatamente, sem obrigá-lo a localizar o botão Pesquisar.
    private Task SearchKey(KeyboardEventArgs e) => e.Key is "Enter" or "NumpadEnter" ? SearchNow() : Task.CompletedTask;
    private Task NewNow() => OnNew.InvokeAsync();
    private static bool CanShare(QuotationStatus s) => s is QuotationStatus.Draft or QuotationStatus.Open or QuotationStatus.Sent;
    /// <summary>
    /// Any status not listed falls into the cancelled class and label.
    /// </summary>
    private static string Money(decimal v) => v.ToString("C", PtBr); private static string StatusClass(QuotationStatus s) => s switch { QuotationStatus.Draft => "draft", QuotationStatus.Open => "open", QuotationStatus.Sent => "sent", QuotationStatus.Approved => "approved", QuotationStatus.Converting => "converting", QuotationStatus.Converted => "converted", _ => "cancelled" }; private static string Label(QuotationStatus s) => s switch { QuotationStatus.Draft => "Rascunho", QuotationStatus.Open => "Em aberto", QuotationStatus.Sent => "Enviado", QuotationStatus.Approved => "Aprovado", QuotationStatus.Converting => "Em conversão", QuotationStatus.Converted => "Finalizado", _ => "Cancelado" };
    private DateTime From = QuotationDefaults.From.ToDateTime(TimeOnly.MinValue), To = DateTime.Today; private string Search = "", Status = ""; private long Seller; private int Page = 1; private string? MenuId;
}
