// Stand-in for SQL Server on this machine: writes the TDS tokens of a reply (every column NVARCHAR(MAX)).
using System.Text;

namespace SqlServerStandIn;

public sealed class TokenWriter
{
    public const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
    // Latin1_General_CI_AS (LCID 0x0409), sent with every string column.
    private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    private readonly MemoryStream _out = new();

    public byte[] ToArray() => _out.ToArray();

    private void Byte(byte b) => _out.WriteByte(b);
    private void UShort(int v) => _out.Write(BitConverter.GetBytes((ushort)v));
    private void Int(int v) => _out.Write(BitConverter.GetBytes(v));
    private void Long(long v) => _out.Write(BitConverter.GetBytes(v));
    private void BVarChar(string s) { Byte((byte)s.Length); _out.Write(Encoding.Unicode.GetBytes(s)); }
    private void UsVarChar(string s) { UShort(s.Length); _out.Write(Encoding.Unicode.GetBytes(s)); }

    /// <summary>A token whose body starts with its own USHORT length.</summary>
    private void WithLength(byte token, Action<TokenWriter> body)
    {
        var inner = new TokenWriter();
        body(inner);
        byte[] bytes = inner.ToArray();
        Byte(token);
        UShort(bytes.Length);
        _out.Write(bytes);
    }

    public void EnvChange(byte type, string newValue, string oldValue) =>
        WithLength(0xE3, w => { w.Byte(type); w.BVarChar(newValue); w.BVarChar(oldValue); });

    public void EnvChangeCollation() =>
        WithLength(0xE3, w => { w.Byte(7); w.Byte((byte)Collation.Length); w._out.Write(Collation); w.Byte(0); });

    public void LoginAck() => WithLength(0xAD, w =>
    {
        w.Byte(1);                                  // interface: T-SQL
        w._out.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 }); // TDS 7.4
        w.BVarChar("SQL Server stand-in");
        w._out.Write(new byte[] { 16, 0, 0x0F, 0xA0 });
    });

    public void Error(int number, string message) => WithLength(0xAA, w =>
    {
        w.Int(number);
        w.Byte(1);  // state
        w.Byte(16); // class: raises SqlException
        w.UsVarChar(message);
        w.BVarChar("StandIn");
        // The procedure name is always empty and the line number always 1, unlike SQL Server,
        // which reports the procedure and batch line where the error arose.
        w.BVarChar(string.Empty);
        w.Int(1);
    });

    public void ColumnMetadata(IReadOnlyList<string> names)
    {
        Byte(0x81);
        UShort(names.Count);
        foreach (string name in names)
        {
            Int(0);          // user type
            UShort(0x0001);  // nullable
            Byte(0xE7);      // NVARCHAR
            UShort(0xFFFF);  // (MAX): values are PLP
            _out.Write(Collation);
            BVarChar(name);
        }
    }

    public void Row(IReadOnlyList<string?> values)
    {
        Byte(0xD1);
        foreach (string? v in values)
        {
            if (v == null) { Long(-1); continue; } // PLP NULL
            byte[] bytes = Encoding.Unicode.GetBytes(v);
            Long(bytes.Length);
            if (bytes.Length > 0) { Int(bytes.Length); _out.Write(bytes); }
            Int(0); // terminator
        }
    }

    public void Done(ushort status, ushort command, long rows) => DoneToken(0xFD, status, command, rows);
    public void DoneInProc(ushort status, long rows) => DoneToken(0xFF, status, 0xC1, rows);

    /// <summary>The end of an RPC: return status 0, then DONEPROC.</summary>
    public void DoneProc(ushort status)
    {
        Byte(0x79);
        Int(0);
        DoneToken(0xFE, status, 0xE0, 0);
    }

    private void DoneToken(byte token, ushort status, ushort command, long rows)
    {
        Byte(token);
        UShort(status);
        UShort(command);
        Long(rows);
    }
}
