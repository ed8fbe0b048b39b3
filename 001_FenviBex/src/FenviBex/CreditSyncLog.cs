namespace FenviBex;

/// <summary>Registro das vendas a crédito e do envio delas à retaguarda, em logs/credito-sync.log.</summary>
public static class CreditSyncLog
{
    public static void Write(string message) => AppErrorLog.Append("credito-sync.log", message);
}
