/*
 * Wraps SQLite access by building parameterized commands, running them, and turning reader columns
 * into .NET values. Decimals and dates go in as invariant-culture text, with dates as
 * "yyyy-MM-dd", so the Format writers and the Dec and Data readers must keep matching formats. Cmd
 * feeds Exec, Insert and Query, and each of these disposes its command.
 */
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace WelraFen.Core.Dados;

/// <summary>Utilitarios: parametros anulaveis, leitura segura de colunas, nulls.</summary>
internal static class Sql
{
    public static string? FormatDecimal(decimal? v) => v?.ToString(CultureInfo.InvariantCulture);
    public static string? FormatDate(DateTime? v) => v?.ToString("yyyy-MM-dd");

    public static decimal Dec(SqliteDataReader r, string c)
    {
        var v = r[c];
        // A NULL column reads as 0, so a missing amount cannot be told from zero here; DecN keeps
        // null distinct.
        if (v is DBNull || v is null) return 0m;
        // Text is parsed with the invariant culture, so "12.5" gives 12.5m whatever the thread
        // culture is.
        return Convert.ToDecimal(v is string s ? decimal.Parse(s, CultureInfo.InvariantCulture) : v, CultureInfo.InvariantCulture);
    }
    public static decimal? DecN(SqliteDataReader r, string c) => r[c] is DBNull ? null : Dec(r, c);
    /// <summary>
    /// Casts straight to string, so it throws on NULL or on any text not exactly in yyyy-MM-dd
    /// form.
    /// </summary>
    public static DateTime Data(SqliteDataReader r, string c) => DateTime.ParseExact((string)r[c], "yyyy-MM-dd", CultureInfo.InvariantCulture);
    public static DateTime? DataN(SqliteDataReader r, string c) => r[c] is DBNull ? null : Data(r, c);
    /// <summary>
    /// NULL becomes "" here, while StrN returns null instead.
    /// </summary>
    public static string Str(SqliteDataReader r, string c) => r[c] is DBNull ? "" : Convert.ToString(r[c], CultureInfo.InvariantCulture)!;
    public static string? StrN(SqliteDataReader r, string c) => r[c] is DBNull ? null : Convert.ToString(r[c], CultureInfo.InvariantCulture);
    public static long Long(SqliteDataReader r, string c) => r[c] is DBNull ? 0 : Convert.ToInt64(r[c]);
    public static long? LongN(SqliteDataReader r, string c) => r[c] is DBNull ? null : Convert.ToInt64(r[c]);

    public static SqliteCommand Cmd(SqliteConnection cn, string sql, params (string n, object? v)[] ps)
    {
        var cmd = cn.CreateCommand();
        cmd.CommandText = sql;
        // A null value is sent as DBNull.Value so that the SQL receives NULL.
        foreach (var (n, v) in ps) cmd.Parameters.AddWithValue(n, v ?? DBNull.Value);
        return cmd;
    }

    public static int Exec(SqliteConnection cn, string sql, params (string n, object? v)[] ps)
    {
        using var cmd = Cmd(cn, sql, ps);
        return cmd.ExecuteNonQuery();
    }

    /// <summary>Insere e retorna o id (last_insert_rowid no mesmo comando).</summary>
    public static long Insert(SqliteConnection cn, string sql, params (string n, object? v)[] ps)
    {
        // The appended SELECT runs on the same connection right after the insert, so the scalar is
        // the new row's id.
        using var cmd = Cmd(cn, sql + "; SELECT last_insert_rowid();", ps);
        return Convert.ToInt64(cmd.ExecuteScalar());
    }

    public static List<T> Query<T>(SqliteConnection cn, string sql, Func<SqliteDataReader, T> map, params (string n, object? v)[] ps)
    {
        using var cmd = Cmd(cn, sql, ps);
        // The reader is disposed when Query returns, so map must copy values out and not keep r.
        using var r = cmd.ExecuteReader();
        var lista = new List<T>();
        while (r.Read()) lista.Add(map(r));
        return lista;
    }
}
