/*
 * Keeps a SignalR connection to the back office open and turns each "changed" message into a call
 * of the onChanged callback. StartAsync builds the connection through ConnectAsync, and
 * DisposeAsync closes it. ConnectAsync gets its access ticket from PdvSyncClient each time the
 * client asks for a token.
 */
using FenviBex.Data;
using FenviBex.Models;
using Microsoft.AspNetCore.SignalR.Client;

namespace FenviBex.Sync;

/// <summary>
/// Canal em tempo real com a retaguarda (SignalR em {ApiUrl}/realtime, entrada com o ticket de
/// realtime_ticket.php): cada aviso "changed" pede uma sincronização.
/// </summary>
public sealed class PdvRealtimeClient : IAsyncDisposable
{
    private readonly TerminalSettings settings;
    private readonly Func<Task> onChanged;
    private readonly CancellationToken cancellationToken;
    private HubConnection? connection;

    public PdvRealtimeClient(TerminalSettings settings, Func<Task> onChanged, CancellationToken cancellationToken)
    {
        this.settings = SettingsStore.Clone(settings);
        this.onChanged = onChanged;
        this.cancellationToken = cancellationToken;
    }

    public async Task StartAsync()
    {
        // The message text is ignored and the callback's task is not awaited, so the SignalR
        // handler returns at once.
        connection = await ConnectAsync(settings, notice => _ = onChanged(), cancellationToken);
    }

    internal static async Task<HubConnection> ConnectAsync(TerminalSettings settings, Action<string> onNotice, CancellationToken token)
    {
        var connection = new HubConnectionBuilder()
            .WithUrl(settings.ApiUrl.Trim().TrimEnd('/') + "/realtime", options => options.AccessTokenProvider = async () =>
            {
                // A new PdvSyncClient is created for each token request, so each connect or
                // reconnect fetches its own ticket.
                using var client = new PdvSyncClient(settings);
                return await client.GetRealtimeTicketAsync(token);
            })
            .WithAutomaticReconnect()
            .Build();
        // The handler is registered before the connection starts, so no message can arrive before
        // it is in place.
        connection.On<string>("changed", onNotice);
        try
        {
            await connection.StartAsync(token);
        }
        catch
        {
            // A failed start disposes the connection before rethrowing, so callers only ever
            // receive a started connection.
            await connection.DisposeAsync();
            throw;
        }
        return connection;
    }

    public async ValueTask DisposeAsync()
    {
        if (connection is not null) await connection.DisposeAsync();
        // Clearing the field makes a second DisposeAsync do nothing.
        connection = null;
    }
}
