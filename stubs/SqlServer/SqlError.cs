// Part of the SQL Server stand-in (stubs/SqlServer, see README.md): an error that reaches the client
// as a TDS ERROR token with a real SQL Server error number, state and severity class.
namespace Sydara.Stubs.SqlServer;

public sealed class SqlError : Exception
{
    public int Number { get; }
    public byte State { get; }
    public byte Class { get; }
    public string? Procedure { get; set; }
    public int Line { get; set; } = 1;

    public SqlError(int number, string message, byte state = 1, byte @class = 16) : base(message)
    {
        Number = number;
        State = state;
        Class = @class;
    }

    /// <summary>Errors raised inside SQLite user functions travel as "§number§message".</summary>
    public string ToSqliteMessage() => $"§{Number}§{Message}";

    public static SqlError? FromSqliteMessage(string message)
    {
        int a = message.IndexOf('§');
        if (a < 0) return null;
        int b = message.IndexOf('§', a + 1);
        if (b < 0 || !int.TryParse(message.AsSpan(a + 1, b - a - 1), out var n)) return null;
        var text = message[(b + 1)..];
        if (text.EndsWith("'.")) text = text[..^2];
        return new SqlError(n, text);
    }
}
