/*
 * Checks quotations end to end: saving, searching and moving them through their states in the
 * MariaDB repository, pushing saved ones to the back office through QuotationMirrorSync, rendering
 * them as PDF, and the state and seller policies. Draft builds the quotation every test starts
 * from. The repository tests share one database, so they use unique customer names and tolerate
 * other rows.
 */
using FenviBex.Models;
using FenviBex.Quotations;
using FenviBex.Sync;
using FenviBex.Tables;

namespace FenviBex.Tests;

public class QuotationTests(BackOfficeStandIn backOffice) : IClassFixture<BackOfficeStandIn>
{
    /// <summary>
    /// A new quotation with a fresh id, a due date seven days out, and one line of product 40
    /// priced at the given amount.
    /// </summary>
    internal static Quotation Draft(string customer, decimal price) => new(Guid.NewGuid().ToString(), 0, 1, QuotationStatus.Draft, 0, null,
        customer, "12345678909", "", "", 5, "Bia", 7, "Ana", "caixa-1", DateOnly.FromDateTime(DateTime.Today.AddDays(7)), "", price, 0m, price,
        [new QuotationItem(Guid.NewGuid().ToString(), 40, "40", "40", "7890000000000", "Cadeira", "UN", 1, price, 0m, price)]);

    [Fact]
    public async Task QuotationIsSavedListedMovedThroughItsStatesAndConverted()
    {
        var settings = await TablesDatabase.SettingsAsync();
        await new QuotationSchemaMigrator(new TableDatabaseConnectionFactory(settings)).ApplyAsync();
        var repository = new MariaDbQuotationRepository(new TableDatabaseConnectionFactory(settings));

        // A random suffix makes the search match only this run's quotation on the shared database.
        var customer = "Maria " + Guid.NewGuid().ToString("N")[..8];
        var first = (await repository.SaveAsync(Draft(customer, 150m), Guid.NewGuid().ToString())).Value!;
        var second = (await repository.SaveAsync(Draft("João Lima", 80m), Guid.NewGuid().ToString())).Value!;

        // Numbers are consecutive, and saving a revision-0 draft returns revision 1.
        Assert.Equal((first.Number + 1, 1L), (second.Number, first.Revision));
        Assert.Equal("Cadeira", Assert.Single(first.Items).Name);
        var found = await repository.ListAsync(QuotationDefaults.Filter(1) with { Search = customer });
        Assert.Equal(first.Id, Assert.Single(found).Id);
        // Saving with an older revision than the stored one fails with this code.
        Assert.Equal("REVISION_CONFLICT", (await repository.SaveAsync(first with { Revision = 0 }, Guid.NewGuid().ToString())).Code);
        var open = (await repository.TransitionAsync(first.Id, first.Revision, QuotationStatus.Open, Guid.NewGuid().ToString(), 7, "Ana", "caixa-1")).Value!;
        var converting = await repository.BeginConversionAsync(open.Id, open.Revision, Guid.NewGuid().ToString(), 7, "Ana", "caixa-1", TimeSpan.FromMinutes(30));
        Assert.Equal(QuotationStatus.Converting, converting.Value!.Status);
        var converted = (await repository.CompleteConversionAsync(first.Id, Guid.NewGuid().ToString(), "caixa-1", "venda-1", 33)).Value!;
        Assert.Equal((QuotationStatus.Converted, "venda-1", 33L), (converted.Status, converted.ConvertedSaleId, converted.ConvertedSaleNumber));
        // A converted quotation can no longer be saved.
        Assert.Equal("STATUS_LOCKED", (await repository.SaveAsync(converted, Guid.NewGuid().ToString())).Code);
        Assert.Equal([first.Id], (await repository.ListAsync(QuotationDefaults.Filter(1) with { Search = customer, Status = QuotationStatus.Converted })).Select(q => q.Id));
    }

    [Fact]
    public async Task SavedQuotationsAreMirroredToTheBackOfficeOnce()
    {
        var factory = new TableDatabaseConnectionFactory(await TablesDatabase.SettingsAsync());
        var repository = new MariaDbQuotationRepository(factory);
        var saved = (await repository.SaveAsync(Draft("Carla Dias", 45m), Guid.NewGuid().ToString())).Value!;
        using var client = new PdvSyncClient(backOffice.Settings());
        var mirror = new QuotationMirrorSync(factory, repository, client);

        // At least one, because other unsynced quotations in the shared database may be pushed
        // too. The second push returns 0, so each quotation is sent once.
        Assert.True(await mirror.PushPendingAsync() >= 1);

        // The back office keeps one JSON file per quotation id.
        Assert.Contains("Carla Dias", File.ReadAllText(Path.Combine(backOffice.Data, "backoffice", "quotations", saved.Id + ".json")));
        Assert.Equal(0, await mirror.PushPendingAsync());
    }

    [Fact]
    public void QuotationPdfPointsItsCrossReferenceAtTheObjects()
    {
        // Latin1 maps each byte to one char, so string indexes equal the byte offsets in the
        // cross-reference table.
        var pdf = System.Text.Encoding.Latin1.GetString(QuotationPdfRenderer.CreateA4(Draft("Maria Souza", 150m), "Loja Teste"));

        // "startxref\n" is 10 characters long, and the next line holds the byte offset of the
        // table.
        var start = int.Parse(pdf[(pdf.LastIndexOf("startxref\n", StringComparison.Ordinal) + 10)..].Split('\n')[0]);
        var table = pdf[start..].Split('\n');
        Assert.Equal(["xref", "0 6", "0000000000 65535 f "], table[..3]);
        // Entry lines follow the two header lines, one per object from 0, so table[6] is object 4.
        // Its first 10 digits are the offset.
        Assert.StartsWith("4 0 obj", pdf[int.Parse(table[6][..10])..]);
        Assert.Contains("(Cliente: Maria Souza)", pdf);

        var draft = Draft("Maria Souza", 150m);
        // Forty copies of the line spill onto a second page, object 6.
        var pages = System.Text.Encoding.Latin1.GetString(QuotationPdfRenderer.CreateA4(draft with { Items = [.. Enumerable.Repeat(draft.Items[0], 40)] }, "Loja Teste"));
        Assert.Contains("/Kids [4 0 R 6 0 R] /Count 2", pages);
        Assert.Contains("(TOTAL: ", pages[pages.IndexOf("7 0 obj", StringComparison.Ordinal)..]);
    }

    [Fact]
    public void QuotationStateAndSellerRules()
    {
        Assert.True(QuotationStatePolicy.CanEdit(QuotationStatus.Open));
        Assert.False(QuotationStatePolicy.CanEdit(QuotationStatus.Sent));
        Assert.True(QuotationStatePolicy.CanTransition(QuotationStatus.Sent, QuotationStatus.Approved));
        Assert.False(QuotationStatePolicy.CanTransition(QuotationStatus.Draft, QuotationStatus.Sent));
        Assert.True(QuotationStatePolicy.CanTransition(QuotationStatus.Converting, QuotationStatus.Open));
        Assert.False(QuotationStatePolicy.CanTransition(QuotationStatus.Converted, QuotationStatus.Cancelled));

        PdvUser[] users =
        [
            new() { Id = 3, Name = "Zeca", Profiles = ["Vendedor"] },
            new() { Id = 2, Name = "Ana", Profiles = ["vendedor", "caixa"] },
            new() { Id = 4, Name = "Bia", Profiles = ["vendedor"], Active = false },
            new() { Id = 5, Name = "Caio", Profiles = ["caixa"] }
        ];
        // Inactive users and users without the vendedor profile are dropped, and the profile
        // matches regardless of case ("Vendedor"). Ana (2) and Zeca (3) remain.
        Assert.Equal([2L, 3L], QuotationSellerPolicy.Filter(users).Select(user => user.Id));
    }
}
