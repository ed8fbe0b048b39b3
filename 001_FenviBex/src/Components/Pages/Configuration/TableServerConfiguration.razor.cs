/*
 * A Blazor settings screen, built by hand with RenderTreeBuilder, that edits the
 * TableControlSettings object supplied by the parent. It covers the module switches, the shared
 * database connection, the table parameters and the table sectors. Every input writes straight
 * into Settings through binder callbacks, so the parent sees each change on the same object, and
 * it runs the test and install actions through OnTest and OnInstall. Sector reads and writes go
 * through a repository built from the current Settings on each call, and every load runs the
 * schema migrator first. Each card helper opens its own region, so its sequence numbers start
 * again at zero.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using FenviBex.Models;

namespace FenviBex.Components
{
    public class TableServerConfiguration : ComponentBase
    {
    /// <summary>
    /// Stays empty until the first successful load, and each later successful load replaces it as a
    /// whole.
    /// </summary>
    private IReadOnlyList<TableSector> Sectors = Array.Empty<TableSector>();
    private IReadOnlyList<FenviBex.Hardware.PrinterOption> Printers = Array.Empty<FenviBex.Hardware.PrinterOption>();
    /// <summary>
    /// Sector editor state. The starting values 1 and 10 match what ClearSectorEditor restores.
    /// </summary>
    private string SectorName = "";
    private int SectorStart = 1;
    private int SectorEnd = 10;
    /// <summary>
    /// Null means the editor is adding a sector: the save button reads "Adicionar" and Cancelar is
    /// hidden. The value is passed to SaveAsync unchanged.
    /// </summary>
    private long? EditingSectorId;
    /// <summary>
    /// Set only after a load succeeds, so OnParametersSetAsync keeps retrying after a failure, or
    /// when Enabled is switched on later.
    /// </summary>
    private bool SectorsLoaded;
    /// <summary>
    /// Holds either an exception message or a success text. When it is empty, the status line is
    /// not rendered.
    /// </summary>
    private string SectorMessage = "";
    /// <summary>
    /// Decides whether the password input renders as "text" or "password".
    /// </summary>
    private bool ShowPassword;
    [Parameter][EditorRequired] public TableControlSettings Settings { get; set; } = new();
    [Parameter] public EventCallback OnTest { get; set; }
    [Parameter] public EventCallback OnInstall { get; set; }
    [Parameter] public string Status { get; set; } = "Não verificado";
    /// <summary>
    /// Disables the install, test, refresh and save buttons. It does not disable edit, delete or
    /// cancel.
    /// </summary>
    [Parameter] public bool Busy { get; set; }
    [Inject] private FenviBex.Hardware.IPrinterService Printer { get; set; } = default!;
    private void TogglePassword() => ShowPassword = !ShowPassword;

    protected override async Task OnInitializedAsync()
    {
        // A failure to list printers is swallowed and leaves an empty list, so initialization
        // still goes on to the sector load.
        try { Printers = await Printer.ListarImpressorasAsync(); } catch { Printers = Array.Empty<FenviBex.Hardware.PrinterOption>(); }
        // Sectors are only queried when the tables module is enabled at startup.
        if (Settings.Enabled) await LoadSectorsAsync();
    }

    // Robustez de recarregamento: se o componente montou antes do Módulo ser ativado/hidratado.
    protected override async Task OnParametersSetAsync()
    {
        // This also runs right after OnInitializedAsync. A successful first load sets
        // SectorsLoaded, which prevents a second query. Flipping the Enabled switch inside this
        // component does not trigger it, so the load waits for a parent re-render or the Atualizar
        // button.
        if (Settings.Enabled && !SectorsLoaded)
            await LoadSectorsAsync();
    }

    /// <summary>
    /// Built fresh on each call from the current Settings, so edited host, port, database or
    /// password values apply to the next sector operation without a reload. The name passed to the
    /// factory stays the same.
    /// </summary>
    private FenviBex.Tables.TableSectorRepository SectorRepository()
        => new(new FenviBex.Tables.TableDatabaseConnectionFactory(Settings, "pdvcontrolplus_mesas"));

    private async Task LoadSectorsAsync()
    {
        try
        {
            // The schema migration runs before every listing, including the reloads after a save
            // or a delete.
            await new FenviBex.Tables.TableSchemaMigrator(new FenviBex.Tables.TableDatabaseConnectionFactory(Settings, "pdvcontrolplus_mesas")).ApplyAsync();
            Sectors = await SectorRepository().ListAsync();
            SectorsLoaded = true;
            // Clears any earlier error once the list is in place. Callers that want a success text
            // set it after this call.
            SectorMessage = "";
        }
        catch (Exception ex) { SectorMessage = ex.Message; }
    }

    private async Task SaveSectorAsync()
    {
        // The steps run in order: save, reset the editor, reload, and set the success text last,
        // because a successful LoadSectorsAsync empties SectorMessage. If the save throws, the
        // editor keeps its values so the user can correct them.
        try { await SectorRepository().SaveAsync(EditingSectorId, SectorName, SectorStart, SectorEnd); ClearSectorEditor(); await LoadSectorsAsync(); SectorMessage = "Setores atualizados."; }
        catch (Exception ex) { SectorMessage = ex.Message; }
    }
    private async Task DeleteSectorAsync(long id)
    {
        // Removes the sector by id as soon as the button is clicked, then reloads so the grid and
        // the table counts come from the server again.
        try { await SectorRepository().DeleteAsync(id); await LoadSectorsAsync(); SectorMessage = "Setor removido."; }
        catch (Exception ex) { SectorMessage = ex.Message; }
    }
    /// <summary>
    /// Copies the row into the editor fields. The input fragments read these fields on the next
    /// render, and Save then targets this SectorId.
    /// </summary>
    private void EditSector(TableSector sector) { EditingSectorId = sector.SectorId; SectorName = sector.Name; SectorStart = sector.RangeStart; SectorEnd = sector.RangeEnd; }
    private void ClearSectorEditor() { EditingSectorId = null; SectorName = ""; SectorStart = 1; SectorEnd = 10; }

    /// <summary>
    /// Each card sits in its own region with a fixed outer sequence number (2 to 5). Inner numbers
    /// can then repeat across helpers, and a card that appears or disappears does not shift the
    /// diff of the others.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "cfg-tables-settings");

        builder.OpenRegion(2);
        RenderModulesCard(builder);
        builder.CloseRegion();

        builder.OpenRegion(3);
        RenderServerCard(builder);
        builder.CloseRegion();

        // The tables card follows Enabled and the quotations note follows QuotationsEnabled. Each
        // is checked separately.
        if (Settings.Enabled)
        {
            builder.OpenRegion(4);
            RenderTablesCard(builder);
            builder.CloseRegion();
        }

        if (Settings.QuotationsEnabled)
        {
            builder.OpenRegion(5);
            RenderQuotationsNote(builder);
            builder.CloseRegion();
        }

        builder.CloseElement();
    }

    private void RenderModulesCard(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "cfg-setting-card cfg-switch-card");
        RenderHeading(builder, 2, "settings",
            "<span><h3>Módulos</h3><p>Escolha o que este PDV usa. Mesas e orçamentos compartilham o mesmo servidor local.</p></span>");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "cfg-card-body");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "cfg-switch-list");
        // Both switches write straight into Settings. Nothing here persists them; they only change
        // the object the parent passed in.
        RenderSwitch(builder, 7, "mesas",
            "<span class=\"cfg-switch-description\"><strong>Controle de mesas</strong><small>Abre a tela de mesas e comandas compartilhada entre os caixas da loja.</small></span>",
            Settings.Enabled, value => Settings.Enabled = value);
        RenderSwitch(builder, 8, "fiscal",
            "<span class=\"cfg-switch-description\"><strong>Orçamentos</strong><small>Mostra a aba Orçamentos. Um orçamento feito em um caixa pode ser trazido para venda em qualquer outro.</small></span>",
            Settings.QuotationsEnabled, value => Settings.QuotationsEnabled = value);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderServerCard(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "cfg-setting-card");
        RenderHeading(builder, 2, "network",
            "<span><h3>Servidor compartilhado</h3><p>Banco MariaDB local usado por mesas e por orçamentos. Configure uma vez; vale para os dois módulos.</p></span>",
            withStatus: true);

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "cfg-card-body");
        // When this is false, only the hint paragraph is rendered. The connection fields and the
        // buttons are left out completely.
        if (Settings.UsesSharedDatabase)
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "cfg-fields");
            // The RoleSelect method group becomes the field's RenderFragment.
            RenderField(builder, 7, "Este computador", "cfg-c6", null, RoleSelect);
            RenderField(builder, 8, "Servidor (IP ou nome)", "cfg-c6", "server",
                TextInput("255", Settings.Host, value => Settings.Host = value));
            RenderField(builder, 9, "Porta", "cfg-c3", "number",
                NumberInput(Settings.Port, value => Settings.Port = value, "1", "65535"));
            RenderField(builder, 10, "Banco", "cfg-c4", "database",
                TextInput("64", Settings.Database, value => Settings.Database = value));

            // Built inline instead of through RenderField, because this field also needs
            // ActionText and OnAction for the show/hide toggle.
            builder.OpenComponent<PdvField>(11);
            builder.AddComponentParameter(12, "Label", "Senha");
            builder.AddComponentParameter(13, "Size", "cfg-c5");
            builder.AddComponentParameter(14, "Icon", "lock");
            builder.AddComponentParameter(15, "ActionText", ShowPassword ? "🙈 Ocultar" : "👁 Ver");
            builder.AddComponentParameter(16, "OnAction", EventCallback.Factory.Create(this, TogglePassword));
            builder.AddComponentParameter(17, "ChildContent", (RenderFragment)PasswordInput);
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "cfg-button-stack");
            // Exact string match. Only a role of "server" shows the install button.
            if (Settings.Role == "server")
            {
                builder.OpenElement(20, "button");
                builder.AddAttribute(21, "class", "btn-light");
                builder.AddAttribute(22, "type", "button");
                builder.AddAttribute(23, "disabled", Busy);
                // Wraps the parent's callback so that a click invokes it with this component as
                // the receiver.
                builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnInstall));
                builder.AddContent(25, "Instalar / verificar servidor");
                builder.CloseElement();
            }
            builder.OpenElement(26, "button");
            builder.AddAttribute(27, "class", "btn-light");
            builder.AddAttribute(28, "type", "button");
            builder.AddAttribute(29, "disabled", Busy);
            builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnTest));
            builder.AddMarkupContent(31, "Testar conexão e estrutura");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(32, "p");
            builder.AddAttribute(33, "class", "cfg-hint");
            // The hint changes with the role: a server gets instructions for the other registers,
            // and a client is asked for the server's IP.
            builder.AddContent(34, Settings.Role == "server"
                ? "Nos demais caixas, escolha “Acessa o servidor de outro computador” e informe o IP deste computador com as mesmas credenciais."
                : "Informe o IP do computador servidor e as mesmas credenciais configuradas nele.");
            builder.AddMarkupContent(35, " As tabelas de cada módulo são criadas automaticamente no primeiro uso.");
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(36, "<p class=\"cfg-hint cfg-tables-empty\">Ative Controle de mesas ou Orçamentos para configurar o servidor compartilhado.</p>");
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderTablesCard(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "cfg-setting-card");
        RenderHeading(builder, 2, "mesas",
            "<span><h3>Mesas</h3><p>Parâmetros usados somente pelo controle de mesas.</p></span>");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "cfg-card-body");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "cfg-fields");
        // The service charge input uses invariant-culture binding. Details are in
        // ServiceChargeInput.
        RenderField(builder, 7, "Taxa de serviço (%)", "cfg-c4", "number", ServiceChargeInput);
        builder.CloseElement();

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "cfg-switch-list");
        RenderSwitch(builder, 10, "layout",
            "<span class=\"cfg-switch-description\"><strong>Mapa de mesas simples</strong><small>Mostra as mesas em cartões simples (número, situação, tempo e valor), sem o desenho do salão. Mais leve e rápido.</small></span>",
            Settings.SimpleMap, value => Settings.SimpleMap = value);
        builder.CloseElement();

        builder.AddMarkupContent(11, "<p class=\"cfg-hint\">A taxa é copiada ao abrir a mesa; mudanças posteriores não recalculam comandas já abertas.</p>");

        builder.OpenElement(12, "section");
        builder.AddAttribute(13, "class", "table-settings-subsection table-sector-settings");

        builder.OpenElement(14, "header");
        builder.AddMarkupContent(15, "<div><strong>Setores de Mesas</strong><p>Faixas compartilhadas por todos os PDVs conectados a este servidor.</p></div>");
        builder.OpenElement(16, "button");
        builder.AddAttribute(17, "class", "btn-light");
        builder.AddAttribute(18, "type", "button");
        builder.AddAttribute(19, "disabled", Busy);
        // Refresh reruns the migration and the listing, and it also clears any earlier message
        // when it succeeds.
        builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadSectorsAsync));
        builder.AddContent(21, "Atualizar");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "pdv-settings-fields table-sector-entry");
        // These inputs bind to the editor fields and not to Settings. Only SaveSectorAsync sends
        // their values anywhere.
        RenderField(builder, 24, "Nome do setor", "pdv-field-wide", "store",
            TextInput("120", SectorName, value => SectorName = value));
        RenderField(builder, 25, "Mesa inicial", "pdv-field-short", "number",
            NumberInput(SectorStart, value => SectorStart = value, "1"));
        RenderField(builder, 26, "Mesa final", "pdv-field-short", "number",
            NumberInput(SectorEnd, value => SectorEnd = value, "1"));
        builder.OpenElement(27, "button");
        builder.AddAttribute(28, "class", "btn-brand");
        builder.AddAttribute(29, "type", "button");
        builder.AddAttribute(30, "disabled", Busy);
        builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveSectorAsync));
        builder.AddContent(32, EditingSectorId.HasValue ? "Salvar" : "Adicionar");
        builder.CloseElement();
        if (EditingSectorId.HasValue)
        {
            builder.OpenElement(33, "button");
            builder.AddAttribute(34, "class", "btn-light");
            builder.AddAttribute(35, "type", "button");
            builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearSectorEditor));
            builder.AddContent(37, "Cancelar");
            builder.CloseElement();
        }
        builder.CloseElement();

        // The grid is left out entirely when there are no sectors. The editor and the message
        // still render.
        if (Sectors.Count > 0)
        {
            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "table-settings-grid");
            builder.AddAttribute(40, "role", "table");
            // Every row reuses sequence numbers 41 to 64, so the diff matches rows by their
            // position in Sectors.
            foreach (var sector in Sectors)
            {
                builder.OpenElement(41, "div");
                builder.AddAttribute(42, "class", "table-settings-row");
                builder.AddAttribute(43, "role", "row");

                builder.OpenElement(44, "strong");
                builder.AddContent(45, sector.Name);
                builder.CloseElement();

                builder.OpenElement(46, "span");
                builder.AddContent(47, "Mesas ");
                builder.AddContent(48, sector.RangeStart);
                builder.AddContent(49, " a ");
                builder.AddContent(50, sector.RangeEnd);
                builder.CloseElement();

                builder.OpenElement(51, "small");
                builder.AddContent(52, sector.TableCount);
                builder.AddContent(53, " mesa(s)");
                builder.CloseElement();

                builder.OpenElement(54, "div");
                builder.OpenElement(55, "button");
                builder.AddAttribute(56, "type", "button");
                builder.AddAttribute(57, "class", "btn-light");
                // The lambda captures this iteration's sector, so each Editar button loads its own
                // row into the editor.
                builder.AddAttribute(58, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditSector(sector)));
                builder.AddContent(59, "Editar");
                builder.CloseElement();
                builder.OpenElement(60, "button");
                builder.AddAttribute(61, "type", "button");
                builder.AddAttribute(62, "class", "btn-light fiscal-btn-danger");
                // Deletes by SectorId, with no confirmation step in this component.
                builder.AddAttribute(63, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteSectorAsync(sector.SectorId)));
                builder.AddContent(64, "Excluir");
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // The message renders as a status element under the grid, for both errors and success
        // texts.
        if (SectorMessage.Length > 0)
        {
            builder.OpenElement(65, "small");
            builder.AddAttribute(66, "role", "status");
            builder.AddContent(67, SectorMessage);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderQuotationsNote(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "cfg-note-tile");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "cfg-note-icon");
        builder.AddAttribute(4, "aria-hidden", "true");
        builder.AddContent(5, CfgIcons.Get("info"));
        builder.CloseElement();
        builder.AddMarkupContent(6, "<div><h3>Orçamentos</h3><p>Ficam no servidor compartilhado e são enviados à retaguarda apenas para consulta.</p><p>Se a aba não aparecer depois de salvar, reabra o PDV.</p></div>");
        builder.CloseElement();
    }

    /// <summary>
    /// Opens a region at the caller's sequence number, so its own numbers can start at zero.
    /// titleMarkup is inserted as raw markup. The Status parameter is added only when withStatus is
    /// set, which here is only the server card.
    /// </summary>
    private void RenderHeading(RenderTreeBuilder builder, int sequence, string icon, string titleMarkup, bool withStatus = false)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "header");
        builder.AddAttribute(1, "class", "cfg-card-heading");
        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "cfg-heading-ico");
        builder.AddAttribute(4, "aria-hidden", "true");
        builder.AddContent(5, CfgIcons.Get(icon));
        builder.CloseElement();
        builder.AddMarkupContent(6, titleMarkup);
        if (withStatus)
        {
            builder.OpenElement(7, "span");
            builder.AddAttribute(8, "class", "cfg-tables-status");
            builder.AddContent(9, Status);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// A checkbox with two-way binding. FormatValue renders the bool for the checked attribute, and
    /// CreateBinder converts the change event and passes the result to setter.
    /// SetUpdatesAttributeName tells the renderer that the browser itself updates checked, so the
    /// diff does not fight the user's click.
    /// </summary>
    private void RenderSwitch(RenderTreeBuilder builder, int sequence, string icon, string descriptionMarkup, bool value, Action<bool> setter)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", "cfg-switch-row");
        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "cfg-switch-icon");
        builder.AddAttribute(4, "aria-hidden", "true");
        builder.AddContent(5, CfgIcons.Get(icon));
        builder.CloseElement();
        builder.AddMarkupContent(6, descriptionMarkup);
        builder.OpenElement(7, "input");
        builder.AddAttribute(8, "class", "cfg-toggle");
        builder.AddAttribute(9, "type", "checkbox");
        builder.AddAttribute(10, "role", "switch");
        builder.AddAttribute(11, "checked", BindConverter.FormatValue(value));
        builder.AddAttribute(12, "onchange", EventCallback.Factory.CreateBinder(this, setter, value));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(13, "<span class=\"cfg-switch-ui\" aria-hidden=\"true\"></span>");
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Wraps content in a PdvField. When icon is null, the Icon parameter is not set and PdvField
    /// keeps its own default.
    /// </summary>
    private void RenderField(RenderTreeBuilder builder, int sequence, string label, string size, string? icon, RenderFragment content)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<PdvField>(0);
        builder.AddComponentParameter(1, "Label", label);
        builder.AddComponentParameter(2, "Size", size);
        if (icon is not null)
            builder.AddComponentParameter(3, "Icon", icon);
        builder.AddComponentParameter(4, "ChildContent", content);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Binds the select to Settings.Role with the two option values "server" and "client". Changing
    /// it re-renders the card, which switches the install button and the hint text.
    /// </summary>
    private void RoleSelect(RenderTreeBuilder field)
    {
        field.OpenElement(0, "select");
        field.AddAttribute(1, "value", BindConverter.FormatValue(Settings.Role));
        field.AddAttribute(2, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => Settings.Role = value, Settings.Role));
        field.SetUpdatesAttributeName("value");
        field.OpenElement(3, "option");
        field.AddAttribute(4, "value", "server");
        field.AddMarkupContent(5, "É o servidor (instala o banco aqui)");
        field.CloseElement();
        field.OpenElement(6, "option");
        field.AddAttribute(7, "value", "client");
        field.AddContent(8, "Acessa o servidor de outro computador");
        field.CloseElement();
        field.CloseElement();
    }

    /// <summary>
    /// The input type follows ShowPassword. autocomplete "new-password" and spellcheck off stop the
    /// browser from filling in or marking the credential.
    /// </summary>
    private void PasswordInput(RenderTreeBuilder field)
    {
        field.OpenElement(0, "input");
        field.AddAttribute(1, "type", ShowPassword ? "text" : "password");
        field.AddAttribute(2, "autocomplete", "new-password");
        field.AddAttribute(3, "spellcheck", "false");
        field.AddAttribute(4, "value", BindConverter.FormatValue(Settings.Password));
        field.AddAttribute(5, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => Settings.Password = value, Settings.Password));
        field.SetUpdatesAttributeName("value");
        field.CloseElement();
    }

    /// <summary>
    /// Formats and parses with the invariant culture, so a value like 12.5 uses a dot whatever the
    /// machine's locale is. The min of 0, max of 100 and step of 0.01 are only browser hints.
    /// </summary>
    private void ServiceChargeInput(RenderTreeBuilder field)
    {
        field.OpenElement(0, "input");
        field.AddAttribute(1, "type", "number");
        field.AddAttribute(2, "min", "0");
        field.AddAttribute(3, "max", "100");
        field.AddAttribute(4, "step", "0.01");
        field.AddAttribute(5, "value", BindConverter.FormatValue(Settings.ServiceChargePercentage, CultureInfo.InvariantCulture));
        field.AddAttribute(6, "onchange", EventCallback.Factory.CreateBinder(this, (decimal value) => Settings.ServiceChargePercentage = value, Settings.ServiceChargePercentage, CultureInfo.InvariantCulture));
        field.SetUpdatesAttributeName("value");
        field.CloseElement();
    }

    /// <summary>
    /// Returns a closure that captures value at render time. Each render builds a new fragment, so
    /// the input shows the current field and the setter writes it back.
    /// </summary>
    private RenderFragment TextInput(string maxLength, string value, Action<string> setter) => field =>
    {
        field.OpenElement(0, "input");
        field.AddAttribute(1, "maxlength", maxLength);
        field.AddAttribute(2, "value", BindConverter.FormatValue(value));
        field.AddAttribute(3, "onchange", EventCallback.Factory.CreateBinder(this, setter, value));
        field.SetUpdatesAttributeName("value");
        field.CloseElement();
    };

    /// <summary>
    /// Same pattern for integers. max is written only when given, and the value is formatted and
    /// parsed with the invariant culture.
    /// </summary>
    private RenderFragment NumberInput(int value, Action<int> setter, string min, string? max = null) => field =>
    {
        field.OpenElement(0, "input");
        field.AddAttribute(1, "type", "number");
        field.AddAttribute(2, "min", min);
        if (max is not null)
            field.AddAttribute(3, "max", max);
        field.AddAttribute(4, "value", BindConverter.FormatValue(value, CultureInfo.InvariantCulture));
        field.AddAttribute(5, "onchange", EventCallback.Factory.CreateBinder(this, setter, value, CultureInfo.InvariantCulture));
        field.SetUpdatesAttributeName("value");
        field.CloseElement();
    };
    }
}
