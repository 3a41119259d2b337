namespace App.Tracking;

/// <summary>The table name as the hand history quotes it.</summary>
public static class TableNameFormatter
{
    /// <summary>Cleaned like any name in a hand: see HandProcessor.SanitizeTableName.</summary>
    public static string Format(string tableName) => HandProcessor.SanitizeTableName(tableName);
}
