/*
 * Keeps a register of check records and of payer and payee parties in a local SQLite file, and
 * exposes them in memory through Data. The constructor creates the schema, imports a JSON file
 * into an empty database once, then loads. Load rebuilds Data from the tables; Save rewrites every
 * table from Data inside one transaction. Both call Normalize, so stored and in-memory parties
 * stay deduplicated. The Build*Table methods turn the printable subset of records into DataTables
 * for printing, and MarkPrinted maps row indexes back onto that same subset. Separately, it stores
 * imported Excel sheets as JSON snapshots keyed by module, and stores key/value settings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using OfficeOpenXml;
using PrintApp.Models;

namespace PrintApp.Services;

public class CheckRegistryStore
{
    /// <summary>
    /// Used only when writing module table snapshots; indentation does not change how they read
    /// back.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new() { WriteIndented = true };
    private readonly string _legacyJsonPath;
    /// <summary>
    /// Set once the schema statements have run, so later EnsureDatabase calls on this instance
    /// return at once.
    /// </summary>
    private bool _databaseInitialized;

    public string FilePath { get; }
    /// <summary>
    /// Replaced as a whole by Load and by the JSON import; callers holding the old instance will
    /// not see later loads.
    /// </summary>
    public CheckRegistry Data { get; private set; } = new();

    /// <summary>
    /// The order matters: the schema must exist before MigrateLegacyJsonIfNeeded counts rows, and
    /// Load runs last so Data reflects whatever the import wrote.
    /// </summary>
    public CheckRegistryStore()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VelnerenPrintApp");
        Directory.CreateDirectory(dir);
        FilePath = Path.Combine(dir, "check_registry.db");
        _legacyJsonPath = Path.Combine(dir, "check_registry.json");
        EnsureDatabase();
        MigrateLegacyJsonIfNeeded();
        Load();
    }

    /// <summary>
    /// Builds a fresh CheckRegistry and assigns it only after every query has run, so a failing
    /// read leaves the previous Data in place.
    /// </summary>
    public void Load()
    {
        EnsureDatabase();
        var registry = new CheckRegistry();

        using var conn = OpenConnection();
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT Kind, Name, Account, Bank FROM Parties ORDER BY Name";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var party = new PartyInfo
                {
                    Name = GetString(reader, 1),
                    Account = GetString(reader, 2),
                    Bank = GetString(reader, 3)
                };
                // Any Kind other than "payer" is treated as a payee.
                if (GetString(reader, 0) == "payer")
                    registry.Payers.Add(party);
                else
                    registry.Payees.Add(party);
            }
        }

        // Save writes each party to Parties and to two of these four tables. Merging them through
        // SyncParty (case-insensitive name match, non-blank account and bank win) means a party
        // found only in a named table still loads, and duplicates collapse.
        LoadPartiesFromNamedTable(conn, "Payers", registry.Payers);
        LoadPartiesFromNamedTable(conn, "Payees", registry.Payees);
        LoadPartiesFromNamedTable(conn, "出票人", registry.Payers);
        LoadPartiesFromNamedTable(conn, "收款人", registry.Payees);

        using (var cmd = conn.CreateCommand())
        {
            // SortOrder restores the list order Save wrote; CreatedAt only breaks ties.
            cmd.CommandText = @"
SELECT Id, CreatedAt, PrintDate, InvoiceNumber, PayerName, PayerAccount, PayerBank,
       PayeeName, PayeeAccount, PayeeBank, Amount, Purpose, TicketPrefix, TicketSuffix,
       HandlerName, HandlerIdNumber, HandlerPhone, SettlementMark,
       Notes, CheckPrintedAt, DepositPrintedAt, SettlementPrintedAt, IsVoided
FROM Records
ORDER BY SortOrder, CreatedAt";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // Unparseable or missing dates fall back to now or today, and a bad amount becomes
                // 0, so one damaged row never stops the load.
                registry.Records.Add(new CheckRecord
                {
                    Id = GetString(reader, 0),
                    CreatedAt = ReadDateTime(GetString(reader, 1)) ?? DateTime.Now,
                    PrintDate = ReadDateTime(GetString(reader, 2))?.Date ?? DateTime.Today,
                    InvoiceNumber = GetString(reader, 3),
                    PayerName = GetString(reader, 4),
                    PayerAccount = GetString(reader, 5),
                    PayerBank = GetString(reader, 6),
                    PayeeName = GetString(reader, 7),
                    PayeeAccount = GetString(reader, 8),
                    PayeeBank = GetString(reader, 9),
                    Amount = ParseAmount(GetString(reader, 10)),
                    Purpose = GetString(reader, 11),
                    TicketPrefix = GetString(reader, 12),
                    TicketSuffix = GetString(reader, 13),
                    HandlerName = GetString(reader, 14),
                    HandlerIdNumber = GetString(reader, 15),
                    HandlerPhone = GetString(reader, 16),
                    SettlementMark = GetString(reader, 17),
                    Notes = GetString(reader, 18),
                    CheckPrintedAt = ReadDateTime(GetString(reader, 19)),
                    DepositPrintedAt = ReadDateTime(GetString(reader, 20)),
                    SettlementPrintedAt = ReadDateTime(GetString(reader, 21)),
                    IsVoided = ReadBool(GetString(reader, 22))
                });
            }
        }

        Data = registry;
        // Fills missing ids and creation times and deduplicates the party lists.
        Normalize();
    }

    /// <summary>
    /// Deletes every row and reinserts all of Data in one transaction. If any insert throws, Commit
    /// is never reached and disposing the transaction rolls back, so the file keeps its previous
    /// contents.
    /// </summary>
    public void Save()
    {
        // Normalize must run first: it leaves at most one party per trimmed name, which keeps the
        // (Kind, Name) and Name primary keys from colliding on insert.
        Normalize();
        EnsureDatabase();

        using var conn = OpenConnection();
        using var tx = conn.BeginTransaction();
        ExecuteNonQuery(conn, tx, "DELETE FROM Records");
        ExecuteNonQuery(conn, tx, "DELETE FROM Parties");
        ExecuteNonQuery(conn, tx, "DELETE FROM Payers");
        ExecuteNonQuery(conn, tx, "DELETE FROM Payees");
        ExecuteNonQuery(conn, tx, "DELETE FROM \"出票人\"");
        ExecuteNonQuery(conn, tx, "DELETE FROM \"收款人\"");

        // Each record's list position is stored, so Load gives the same order back.
        int sortOrder = 0;
        foreach (var record in Data.Records)
        {
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = @"
INSERT INTO Records (
    Id, CreatedAt, PrintDate, InvoiceNumber, PayerName, PayerAccount, PayerBank,
    PayeeName, PayeeAccount, PayeeBank, Amount, Purpose, TicketPrefix, TicketSuffix,
    HandlerName, HandlerIdNumber, HandlerPhone, SettlementMark,
    Notes, CheckPrintedAt, DepositPrintedAt, SettlementPrintedAt, IsVoided, SortOrder
) VALUES (
    $Id, $CreatedAt, $PrintDate, $InvoiceNumber, $PayerName, $PayerAccount, $PayerBank,
    $PayeeName, $PayeeAccount, $PayeeBank, $Amount, $Purpose, $TicketPrefix, $TicketSuffix,
    $HandlerName, $HandlerIdNumber, $HandlerPhone, $SettlementMark,
    $Notes, $CheckPrintedAt, $DepositPrintedAt, $SettlementPrintedAt, $IsVoided, $SortOrder
)";
            AddRecordParameters(cmd, record, sortOrder++);
            cmd.ExecuteNonQuery();
        }

        foreach (var party in Data.Payers)
        {
            InsertParty(conn, tx, "payer", party);
            InsertNamedParty(conn, tx, "Payers", party);
            InsertNamedParty(conn, tx, "出票人", party);
        }
        foreach (var party in Data.Payees)
        {
            InsertParty(conn, tx, "payee", party);
            InsertNamedParty(conn, tx, "Payees", party);
            InsertNamedParty(conn, tx, "收款人", party);
        }

        tx.Commit();
    }

    /// <summary>
    /// Changes memory only; nothing reaches the database until Save is called.
    /// </summary>
    public void ReplaceRecords(IEnumerable<CheckRecord> records)
    {
        Data.Records = records.ToList();
        Normalize();
    }

    /// <summary>
    /// Unlike ReplaceRecords, this writes to the database at once, and that write includes the
    /// current records.
    /// </summary>
    public void ReplaceParties(IEnumerable<PartyInfo> payers, IEnumerable<PartyInfo> payees)
    {
        Data.Payers = payers.ToList();
        Data.Payees = payees.ToList();
        Normalize();
        Save();
    }

    /// <summary>
    /// A missing key and a stored empty string both return defaultValue.
    /// </summary>
    public string GetSetting(string key, string defaultValue = "")
    {
        EnsureDatabase();
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT Value FROM Settings WHERE \"Key\" = $Key";
        cmd.Parameters.AddWithValue("$Key", key);
        var value = cmd.ExecuteScalar()?.ToString();
        return string.IsNullOrEmpty(value) ? defaultValue : value;
    }

    /// <summary>
    /// Delete then insert in one transaction replaces any existing value for the key atomically.
    /// </summary>
    public void SetSetting(string key, string value)
    {
        EnsureDatabase();
        using var conn = OpenConnection();
        using var tx = conn.BeginTransaction();
        using (var del = conn.CreateCommand())
        {
            del.Transaction = tx;
            del.CommandText = "DELETE FROM Settings WHERE \"Key\" = $Key";
            del.Parameters.AddWithValue("$Key", key);
            del.ExecuteNonQuery();
        }
        using (var ins = conn.CreateCommand())
        {
            ins.Transaction = tx;
            ins.CommandText = "INSERT INTO Settings (\"Key\", Value) VALUES ($Key, $Value)";
            ins.Parameters.AddWithValue("$Key", key);
            ins.Parameters.AddWithValue("$Value", value);
            ins.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>
    /// Returns field-by-field copies, so edits made through the binding list do not touch Data
    /// until they are handed back, for example through ReplaceRecords.
    /// </summary>
    public BindingList<CheckRecord> CreateEditableRecords()
    {
        return new BindingList<CheckRecord>(
            Data.Records.Select(r => new CheckRecord
            {
                Id = r.Id,
                CreatedAt = r.CreatedAt,
                PrintDate = r.PrintDate,
                InvoiceNumber = r.InvoiceNumber,
                PayerName = r.PayerName,
                PayerAccount = r.PayerAccount,
                PayerBank = r.PayerBank,
                PayeeName = r.PayeeName,
                PayeeAccount = r.PayeeAccount,
                PayeeBank = r.PayeeBank,
                Amount = r.Amount,
                Purpose = r.Purpose,
                TicketPrefix = r.TicketPrefix,
                TicketSuffix = r.TicketSuffix,
                HandlerName = r.HandlerName,
                HandlerIdNumber = r.HandlerIdNumber,
                HandlerPhone = r.HandlerPhone,
                SettlementMark = r.SettlementMark,
                Notes = r.Notes,
                CheckPrintedAt = r.CheckPrintedAt,
                DepositPrintedAt = r.DepositPrintedAt,
                SettlementPrintedAt = r.SettlementPrintedAt,
                IsVoided = r.IsVoided
            }).ToList());
    }

    /// <summary>
    /// Row i of this table is PrintableRecords()[i]; MarkPrinted depends on that alignment. Every
    /// column is a string except the date column, and the trailing date and status columns come
    /// after the printed ones.
    /// </summary>
    public DataTable BuildCheckTable()
    {
        var table = new DataTable("支票");
        foreach (var header in new[] { "年", "月", "日", "收款人", "金额", "用途", "出票人", "票据号码" })
            table.Columns.Add(header);
        table.Columns.Add("日期", typeof(DateTime));
        table.Columns.Add("状态");

        foreach (var r in PrintableRecords())
        {
            // The year, month and day cells come from MoneyConvert rather than plain number
            // formatting.
            var (year, month, day) = MoneyConvert.GetCheckDateParts(r.PrintDate);
            table.Rows.Add(
                year,
                month,
                day,
                r.PayeeName,
                FormatAmount(r.Amount),
                r.Purpose,
                r.PayerName,
                r.TicketNumber,
                r.PrintDate.Date,
                r.Status);
        }
        return table;
    }

    /// <summary>
    /// Uses the same record filter and order as BuildCheckTable, so its row indexes align with
    /// MarkPrinted as well.
    /// </summary>
    public DataTable BuildDepositTable()
    {
        var table = new DataTable("进账单");
        foreach (var header in new[] { "年", "月", "日", "出票人", "出票人账号", "出票人开户银行", "收款人", "收款人账号", "收款人开户行", "金额", "票据号码", "列3" })
            table.Columns.Add(header);
        table.Columns.Add("日期", typeof(DateTime));
        table.Columns.Add("状态");

        foreach (var r in PrintableRecords())
        {
            // Month and day are zero-padded: month 3 becomes "03" and day 15 stays "15". The last
            // printed column is always an empty string.
            table.Rows.Add(
                r.PrintDate.Year.ToString(CultureInfo.InvariantCulture),
                r.PrintDate.Month.ToString("00", CultureInfo.InvariantCulture),
                r.PrintDate.Day.ToString("00", CultureInfo.InvariantCulture),
                r.PayerName,
                r.PayerAccount,
                r.PayerBank,
                r.PayeeName,
                r.PayeeAccount,
                r.PayeeBank,
                FormatAmount(r.Amount),
                r.TicketNumber,
                "",
                r.PrintDate.Date,
                r.Status);
        }
        return table;
    }

    /// <summary>
    /// Four of the printed columns are always written as empty strings because records carry no
    /// value for them.
    /// </summary>
    public DataTable BuildSettlementTable()
    {
        var table = new DataTable("结算业务委托书");
        foreach (var header in new[]
        {
            "年", "月", "日", "申请人", "申请人账号", "申请人开户行", "申请人开户银行", "申请人开户地址",
            "收款人", "收款人账号", "收款人开户行", "金额", "收款人开户银行", "收款开户地址",
            "用途", "经办人姓名", "证件号码", "手机号", "业务标记"
        })
            table.Columns.Add(header);
        table.Columns.Add("日期", typeof(DateTime));
        table.Columns.Add("状态");

        foreach (var r in PrintableRecords())
        {
            table.Rows.Add(
                r.PrintDate.Year.ToString(CultureInfo.InvariantCulture),
                r.PrintDate.Month.ToString("00", CultureInfo.InvariantCulture),
                r.PrintDate.Day.ToString("00", CultureInfo.InvariantCulture),
                r.PayerName,
                r.PayerAccount,
                r.PayerBank,
                "",
                "",
                r.PayeeName,
                r.PayeeAccount,
                r.PayeeBank,
                FormatAmount(r.Amount),
                "",
                "",
                r.Purpose,
                r.HandlerName,
                r.HandlerIdNumber,
                r.HandlerPhone,
                r.SettlementMark,
                r.PrintDate.Date,
                r.Status);
        }
        return table;
    }

    /// <summary>
    /// The indexes are rows of a table built by one of the Build*Table methods, and they are
    /// resolved against PrintableRecords. Out-of-range indexes and voided records are skipped.
    /// settlement takes precedence over deposit, and when both are false the check timestamp is
    /// set. Every marked record gets the same timestamp, then everything is saved.
    /// </summary>
    public void MarkPrinted(IEnumerable<int> rowIndexes, bool deposit, bool settlement = false)
    {
        var now = DateTime.Now;
        var indexes = rowIndexes.ToList();
        var records = PrintableRecords().ToList();
        foreach (var index in indexes)
        {
            if (index < 0 || index >= records.Count) continue;
            var record = records[index];
            if (record.IsVoided) continue;
            if (settlement) record.SettlementPrintedAt = now;
            else if (deposit) record.DepositPrintedAt = now;
            else record.CheckPrintedAt = now;
        }
        Save();
    }

    /// <summary>
    /// Appends one record per non-blank row of the check sheet and returns how many it added.
    /// Nothing matches rows against existing records, so importing the same file twice appends the
    /// rows twice.
    /// </summary>
    public int ImportLegacyExcel(string filePath)
    {
        using var package = new ExcelPackage(new FileInfo(filePath));
        var checkSheet = package.Workbook.Worksheets["支票"];
        var depositSheet = package.Workbook.Worksheets["进账单"];
        if (checkSheet?.Dimension == null)
            throw new InvalidOperationException("未找到“支票”工作表");

        // Parties are merged first, so FindParty below can supply an account or bank that the
        // deposit sheet leaves blank.
        ImportParties(package.Workbook.Worksheets["出票人"], Data.Payers);
        ImportParties(package.Workbook.Worksheets["收款人"], Data.Payees);

        int imported = 0;
        int lastRow = checkSheet.Dimension.End.Row;
        // Row 1 is a header. Rows of the deposit sheet are read at the same index as the check
        // sheet, so the two sheets must list the same records in the same order.
        for (int row = 2; row <= lastRow; row++)
        {
            var payee = CellText(checkSheet, row, 4);
            var amountText = CellText(checkSheet, row, 5);
            if (string.IsNullOrWhiteSpace(payee) && string.IsNullOrWhiteSpace(amountText))
                continue;

            // A currency-marked amount such as "¥1,200.50" parses as 1200.50; text that cannot be
            // parsed becomes 0.
            var amount = ParseAmount(amountText);
            var printDate = ReadDepositDate(depositSheet, row) ?? DateTime.Today;
            var payer = FindParty(Data.Payers, CellText(depositSheet, row, 4));
            var payeeParty = FindParty(Data.Payees, payee);
            var record = new CheckRecord
            {
                PrintDate = printDate,
                PayeeName = payee,
                PayeeAccount = CellText(depositSheet, row, 8, payeeParty?.Account ?? ""),
                PayeeBank = CellText(depositSheet, row, 9, payeeParty?.Bank ?? ""),
                Amount = amount,
                Purpose = CellText(checkSheet, row, 6),
                PayerName = CellText(depositSheet, row, 4, payer?.Name ?? ""),
                PayerAccount = CellText(depositSheet, row, 5, payer?.Account ?? ""),
                PayerBank = CellText(depositSheet, row, 6, payer?.Bank ?? ""),
                TicketNumber = CellText(depositSheet, row, 11) + CellText(depositSheet, row, 12)
            };
            Data.Records.Add(record);
            imported++;
        }

        // Copies the imported payer and payee details into the party lists before saving.
        Normalize(syncPartiesFromRecords: true);
        Save();
        return imported;
    }

    /// <summary>
    /// Picks a sheet by a 1-based datafileIndex. Zero, a negative value or an out-of-range value
    /// falls back to the first sheet. For example, sheets A, B and C give B for index 2 and A for
    /// index 5. With no sheet names, the whole file is read and the file name without extension
    /// names the table. The result overwrites any snapshot already stored for moduleKey.
    /// </summary>
    public DataTable ImportModuleExcel(string moduleKey, string filePath, int datafileIndex = 0)
    {
        var sheetNames = ExcelReader.GetSheetNames(filePath);
        string? sheetName = null;
        if (datafileIndex > 0)
        {
            // datafile 参数是 1-based 序号，转换为 0-based
            var idx = datafileIndex - 1;
            if (idx >= 0 && idx < sheetNames.Count)
                sheetName = sheetNames[idx];
        }
        if (string.IsNullOrWhiteSpace(sheetName) && sheetNames.Count > 0)
            sheetName = sheetNames[0];

        var table = string.IsNullOrWhiteSpace(sheetName)
            ? ExcelReader.ReadExcelFile(filePath)
            : ExcelReader.ReadExcelSheet(filePath, sheetName);

        table.TableName = sheetName ?? Path.GetFileNameWithoutExtension(filePath);
        SaveModuleTable(moduleKey, sheetName ?? Path.GetFileNameWithoutExtension(filePath), table);
        return table;
    }

    /// <summary>
    /// On a miss it still returns a usable empty table named after moduleKey, with an empty sheet
    /// name. On a hit, every column comes back as a string column, because snapshots keep only
    /// text.
    /// </summary>
    public bool TryLoadModuleTable(string moduleKey, out DataTable table, out string sheetName)
    {
        EnsureDatabase();
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT SheetName, DataJson FROM ModuleData WHERE ModuleKey = $ModuleKey";
        cmd.Parameters.AddWithValue("$ModuleKey", moduleKey);
        using var reader = cmd.ExecuteReader();
        if (!reader.Read())
        {
            table = new DataTable(moduleKey);
            sheetName = "";
            return false;
        }

        sheetName = GetString(reader, 0);
        var json = GetString(reader, 1);
        // A stored "null" JSON value yields an empty snapshot rather than an exception.
        var snapshot = JsonSerializer.Deserialize<ModuleTableSnapshot>(json) ?? new ModuleTableSnapshot();
        table = SnapshotToTable(sheetName, snapshot);
        return true;
    }

    /// <summary>
    /// Upserts on ModuleKey, so each module holds exactly one latest table.
    /// </summary>
    public void SaveModuleTable(string moduleKey, string sheetName, DataTable table)
    {
        EnsureDatabase();
        var snapshot = TableToSnapshot(table);
        var json = JsonSerializer.Serialize(snapshot, _jsonOptions);

        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
INSERT INTO ModuleData (ModuleKey, SheetName, DataJson, ImportedAt)
VALUES ($ModuleKey, $SheetName, $DataJson, $ImportedAt)
ON CONFLICT(ModuleKey) DO UPDATE SET
    SheetName = excluded.SheetName,
    DataJson = excluded.DataJson,
    ImportedAt = excluded.ImportedAt";
        cmd.Parameters.AddWithValue("$ModuleKey", moduleKey);
        cmd.Parameters.AddWithValue("$SheetName", sheetName);
        cmd.Parameters.AddWithValue("$DataJson", json);
        cmd.Parameters.AddWithValue("$ImportedAt", WriteDateTime(DateTime.Now));
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Drops only fully blank rows: those with no payee, a zero amount and no ticket number. Voided
    /// records stay, so their rows keep showing a status and keep index positions stable.
    /// </summary>
    private IEnumerable<CheckRecord> PrintableRecords()
    {
        return Data.Records.Where(r =>
            r.IsVoided ||
            !string.IsNullOrWhiteSpace(r.PayeeName) ||
            r.Amount != 0 ||
            !string.IsNullOrWhiteSpace(r.TicketNumber));
    }

    /// <summary>
    /// Gives every record an id and a creation time, optionally pulls party details from records,
    /// then deduplicates both party lists. Records are never removed.
    /// </summary>
    private void Normalize(bool syncPartiesFromRecords = false)
    {
        foreach (var record in Data.Records)
        {
            if (string.IsNullOrWhiteSpace(record.Id))
                record.Id = Guid.NewGuid().ToString("N");
            if (record.CreatedAt == default)
                record.CreatedAt = DateTime.Now;
            if (syncPartiesFromRecords)
            {
                SyncParty(Data.Payers, record.PayerName, record.PayerAccount, record.PayerBank);
                SyncParty(Data.Payees, record.PayeeName, record.PayeeAccount, record.PayeeBank);
            }
        }
        Data.Payers = DeduplicateParties(Data.Payers);
        Data.Payees = DeduplicateParties(Data.Payees);
    }

    /// <summary>
    /// Every statement is idempotent, so running it against an existing file changes only what is
    /// missing.
    /// </summary>
    private void EnsureDatabase()
    {
        if (_databaseInitialized) return;
        using var conn = OpenConnection();

        ExecuteNonQuery(conn, null, @"
CREATE TABLE IF NOT EXISTS Records (
    Id TEXT PRIMARY KEY,
    CreatedAt TEXT NOT NULL,
    PrintDate TEXT NOT NULL,
    InvoiceNumber TEXT NOT NULL DEFAULT '',
    PayerName TEXT NOT NULL DEFAULT '',
    PayerAccount TEXT NOT NULL DEFAULT '',
    PayerBank TEXT NOT NULL DEFAULT '',
    PayeeName TEXT NOT NULL DEFAULT '',
    PayeeAccount TEXT NOT NULL DEFAULT '',
    PayeeBank TEXT NOT NULL DEFAULT '',
    Amount TEXT NOT NULL DEFAULT '0',
    Purpose TEXT NOT NULL DEFAULT '',
    TicketPrefix TEXT NOT NULL DEFAULT '',
    TicketSuffix TEXT NOT NULL DEFAULT '',
    HandlerName TEXT NOT NULL DEFAULT '',
    HandlerIdNumber TEXT NOT NULL DEFAULT '',
    HandlerPhone TEXT NOT NULL DEFAULT '',
    SettlementMark TEXT NOT NULL DEFAULT '',
    Notes TEXT NOT NULL DEFAULT '',
    CheckPrintedAt TEXT,
    DepositPrintedAt TEXT,
    SettlementPrintedAt TEXT,
    IsVoided INTEGER NOT NULL DEFAULT 0,
    SortOrder INTEGER NOT NULL DEFAULT 0
)");
        // CREATE TABLE IF NOT EXISTS leaves an existing Records table untouched, so these add any
        // listed column it lacks. SQLite requires a non-null default when adding a NOT NULL
        // column, which is why each of those definitions carries a DEFAULT.
        EnsureRecordColumn(conn, "HandlerName", "TEXT NOT NULL DEFAULT ''");
        EnsureRecordColumn(conn, "HandlerIdNumber", "TEXT NOT NULL DEFAULT ''");
        EnsureRecordColumn(conn, "HandlerPhone", "TEXT NOT NULL DEFAULT ''");
        EnsureRecordColumn(conn, "SettlementMark", "TEXT NOT NULL DEFAULT ''");
        EnsureRecordColumn(conn, "SettlementPrintedAt", "TEXT");
        EnsureRecordColumn(conn, "IsVoided", "INTEGER NOT NULL DEFAULT 0");
        ExecuteNonQuery(conn, null, @"
CREATE TABLE IF NOT EXISTS Parties (
    Kind TEXT NOT NULL,
    Name TEXT NOT NULL,
    Account TEXT NOT NULL DEFAULT '',
    Bank TEXT NOT NULL DEFAULT '',
    PRIMARY KEY (Kind, Name)
)");
        ExecuteNonQuery(conn, null, @"
CREATE TABLE IF NOT EXISTS Payers (
    Name TEXT PRIMARY KEY,
    Account TEXT NOT NULL DEFAULT '',
    Bank TEXT NOT NULL DEFAULT ''
)");
        ExecuteNonQuery(conn, null, @"
CREATE TABLE IF NOT EXISTS Payees (
    Name TEXT PRIMARY KEY,
    Account TEXT NOT NULL DEFAULT '',
    Bank TEXT NOT NULL DEFAULT ''
)");
        ExecuteNonQuery(conn, null, @"
CREATE TABLE IF NOT EXISTS ""出票人"" (
    Name TEXT PRIMARY KEY,
    Account TEXT NOT NULL DEFAULT '',
    Bank TEXT NOT NULL DEFAULT ''
)");
        ExecuteNonQuery(conn, null, @"
CREATE TABLE IF NOT EXISTS ""收款人"" (
    Name TEXT PRIMARY KEY,
    Account TEXT NOT NULL DEFAULT '',
    Bank TEXT NOT NULL DEFAULT ''
)");
        ExecuteNonQuery(conn, null, @"
CREATE TABLE IF NOT EXISTS ModuleData (
    ModuleKey TEXT PRIMARY KEY,
    SheetName TEXT NOT NULL DEFAULT '',
    DataJson TEXT NOT NULL DEFAULT '',
    ImportedAt TEXT NOT NULL DEFAULT ''
)");
        ExecuteNonQuery(conn, null, @"
CREATE TABLE IF NOT EXISTS Settings (
    ""Key"" TEXT PRIMARY KEY,
    Value TEXT NOT NULL DEFAULT ''
)");
        ExecuteNonQuery(conn, null, "CREATE INDEX IF NOT EXISTS IX_Records_PrintDate ON Records(PrintDate)");
        ExecuteNonQuery(conn, null, "CREATE INDEX IF NOT EXISTS IX_Records_PayeeName ON Records(PayeeName)");
        _databaseInitialized = true;
    }

    /// <summary>
    /// Runs only when the JSON file exists and neither Records nor Parties holds any row. The JSON
    /// file itself is never deleted, and a .bak copy is made once. Any failure resets Data to empty
    /// and leaves the database empty, so the next construction tries again.
    /// </summary>
    private void MigrateLegacyJsonIfNeeded()
    {
        if (!File.Exists(_legacyJsonPath) || HasDatabaseRows()) return;

        try
        {
            var json = File.ReadAllText(_legacyJsonPath);
            Data = JsonSerializer.Deserialize<CheckRegistry>(json) ?? new CheckRegistry();
            Save();
            var backup = _legacyJsonPath + ".bak";
            if (!File.Exists(backup))
                File.Copy(_legacyJsonPath, backup);
        }
        catch
        {
            Data = new CheckRegistry();
        }
    }

    private bool HasDatabaseRows()
    {
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        // Only Records and Parties are counted; rows in the other party tables do not block the
        // import.
        cmd.CommandText = "SELECT (SELECT COUNT(*) FROM Records) + (SELECT COUNT(*) FROM Parties)";
        return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) > 0;
    }

    /// <summary>
    /// Opens a new connection on each call; callers own it and dispose it with using.
    /// </summary>
    private SqliteConnection OpenConnection()
    {
        var builder = new SqliteConnectionStringBuilder { DataSource = FilePath };
        var conn = new SqliteConnection(builder.ToString());
        conn.Open();
        return conn;
    }

    /// <summary>
    /// tx may be null for statements that run outside a transaction, such as the schema setup.
    /// </summary>
    private static void ExecuteNonQuery(SqliteConnection conn, SqliteTransaction? tx, string sql)
    {
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// The table name is placed into the SQL text, so it must pass the fixed whitelist first;
    /// anything else throws.
    /// </summary>
    private static void LoadPartiesFromNamedTable(SqliteConnection conn, string tableName, List<PartyInfo> parties)
    {
        if (!IsKnownPartyTable(tableName))
            throw new ArgumentException("Invalid party table", nameof(tableName));

        using var cmd = conn.CreateCommand();
        cmd.CommandText = $"SELECT Name, Account, Bank FROM {QuoteIdentifier(tableName)} ORDER BY Name";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            SyncParty(parties, GetString(reader, 0), GetString(reader, 1), GetString(reader, 2));
        }
    }

    /// <summary>
    /// Parties with a blank name are silently skipped. The name, account and bank must be non-null,
    /// since each is trimmed.
    /// </summary>
    private static void InsertParty(SqliteConnection conn, SqliteTransaction? tx, string kind, PartyInfo party)
    {
        if (string.IsNullOrWhiteSpace(party.Name))
            return;

        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = @"
INSERT INTO Parties (Kind, Name, Account, Bank)
VALUES ($Kind, $Name, $Account, $Bank)";
        cmd.Parameters.AddWithValue("$Kind", kind);
        cmd.Parameters.AddWithValue("$Name", party.Name.Trim());
        cmd.Parameters.AddWithValue("$Account", party.Account.Trim());
        cmd.Parameters.AddWithValue("$Bank", party.Bank.Trim());
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Same whitelist rule as LoadPartiesFromNamedTable, since the table name is interpolated into
    /// the SQL.
    /// </summary>
    private static void InsertNamedParty(SqliteConnection conn, SqliteTransaction tx, string tableName, PartyInfo party)
    {
        if (string.IsNullOrWhiteSpace(party.Name))
            return;

        if (!IsKnownPartyTable(tableName))
            throw new ArgumentException("Invalid party table", nameof(tableName));

        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = $@"
INSERT INTO {QuoteIdentifier(tableName)} (Name, Account, Bank)
VALUES ($Name, $Account, $Bank)";
        cmd.Parameters.AddWithValue("$Name", party.Name.Trim());
        cmd.Parameters.AddWithValue("$Account", party.Account.Trim());
        cmd.Parameters.AddWithValue("$Bank", party.Bank.Trim());
        cmd.ExecuteNonQuery();
    }

    private static bool IsKnownPartyTable(string tableName)
    {
        return tableName == "Payers" || tableName == "Payees" || tableName == "出票人" || tableName == "收款人";
    }

    /// <summary>
    /// Wraps the name in double quotes and doubles any embedded quote, which SQLite needs for the
    /// non-ASCII table names.
    /// </summary>
    private static string QuoteIdentifier(string identifier)
    {
        return "\"" + identifier.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Every string property of the record must be non-null because each is trimmed. Dates are
    /// stored as round-trip "O" text and PrintDate as yyyy-MM-dd. The amount is stored as invariant
    /// text, so ParseAmount reads it back unchanged. IsVoided is stored as 1 or 0, the two values
    /// ReadBool checks first.
    /// </summary>
    private static void AddRecordParameters(SqliteCommand cmd, CheckRecord record, int sortOrder)
    {
        cmd.Parameters.AddWithValue("$Id", record.Id);
        cmd.Parameters.AddWithValue("$CreatedAt", WriteDateTime(record.CreatedAt));
        cmd.Parameters.AddWithValue("$PrintDate", record.PrintDate.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        cmd.Parameters.AddWithValue("$InvoiceNumber", record.InvoiceNumber.Trim());
        cmd.Parameters.AddWithValue("$PayerName", record.PayerName.Trim());
        cmd.Parameters.AddWithValue("$PayerAccount", record.PayerAccount.Trim());
        cmd.Parameters.AddWithValue("$PayerBank", record.PayerBank.Trim());
        cmd.Parameters.AddWithValue("$PayeeName", record.PayeeName.Trim());
        cmd.Parameters.AddWithValue("$PayeeAccount", record.PayeeAccount.Trim());
        cmd.Parameters.AddWithValue("$PayeeBank", record.PayeeBank.Trim());
        cmd.Parameters.AddWithValue("$Amount", record.Amount.ToString(CultureInfo.InvariantCulture));
        cmd.Parameters.AddWithValue("$Purpose", record.Purpose.Trim());
        cmd.Parameters.AddWithValue("$TicketPrefix", record.TicketPrefix.Trim());
        cmd.Parameters.AddWithValue("$TicketSuffix", record.TicketSuffix.Trim());
        cmd.Parameters.AddWithValue("$HandlerName", record.HandlerName.Trim());
        cmd.Parameters.AddWithValue("$HandlerIdNumber", record.HandlerIdNumber.Trim());
        cmd.Parameters.AddWithValue("$HandlerPhone", record.HandlerPhone.Trim());
        cmd.Parameters.AddWithValue("$SettlementMark", record.SettlementMark.Trim());
        cmd.Parameters.AddWithValue("$Notes", record.Notes.Trim());
        cmd.Parameters.AddWithValue("$CheckPrintedAt", ToDbValue(record.CheckPrintedAt));
        cmd.Parameters.AddWithValue("$DepositPrintedAt", ToDbValue(record.DepositPrintedAt));
        cmd.Parameters.AddWithValue("$SettlementPrintedAt", ToDbValue(record.SettlementPrintedAt));
        cmd.Parameters.AddWithValue("$IsVoided", record.IsVoided ? 1 : 0);
        cmd.Parameters.AddWithValue("$SortOrder", sortOrder);
    }

    private static void EnsureRecordColumn(SqliteConnection conn, string name, string definition)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "PRAGMA table_info(Records)";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            if (string.Equals(GetString(reader, 1), name, StringComparison.OrdinalIgnoreCase))
                return;
        }

        ExecuteNonQuery(conn, null, $"ALTER TABLE Records ADD COLUMN {name} {definition}");
    }

    private static object ToDbValue(DateTime? value)
    {
        return value.HasValue ? WriteDateTime(value.Value) : DBNull.Value;
    }

    private static string WriteDateTime(DateTime value) => value.ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// SQL NULL becomes an empty string. Other values are converted with the invariant culture, so
    /// an INTEGER 1 reads as "1".
    /// </summary>
    private static string GetString(SqliteDataReader reader, int index)
    {
        return reader.IsDBNull(index) ? "" : Convert.ToString(reader.GetValue(index), CultureInfo.InvariantCulture) ?? "";
    }

    /// <summary>
    /// The invariant round-trip parse handles the "O" text that WriteDateTime produces. Text it
    /// rejects is tried again with the current culture, and anything still unparseable yields null.
    /// </summary>
    private static DateTime? ReadDateTime(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var exact))
            return exact;
        if (DateTime.TryParse(text, out var value))
            return value;
        return null;
    }

    /// <summary>
    /// "1" and "0" come from the INTEGER column. "True" or "false" parse through bool.TryParse. Any
    /// other text reads as false.
    /// </summary>
    private static bool ReadBool(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        if (text == "1") return true;
        if (text == "0") return false;
        return bool.TryParse(text, out var value) && value;
    }

    /// <summary>
    /// Groups by trimmed name, case-sensitively, and keeps the last entry of each group. For
    /// example, "Acme" with account 1 followed by "Acme " with account 2 leaves one "Acme " entry
    /// with account 2. The result is sorted by name and excludes blank names.
    /// </summary>
    private static List<PartyInfo> DeduplicateParties(IEnumerable<PartyInfo> parties)
    {
        return parties
            .Where(p => !string.IsNullOrWhiteSpace(p.Name))
            .GroupBy(p => p.Name.Trim())
            .Select(g => g.Last())
            .OrderBy(p => p.Name)
            .ToList();
    }

    /// <summary>
    /// Matches an existing entry by name, ignoring case. A new entry is added trimmed. An existing
    /// entry's account and bank are overwritten only by non-blank values, so a record that leaves
    /// them empty never erases what is known.
    /// </summary>
    private static void SyncParty(List<PartyInfo> parties, string name, string account, string bank)
    {
        if (string.IsNullOrWhiteSpace(name))
            return;

        var existing = parties.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        if (existing == null)
        {
            parties.Add(new PartyInfo { Name = name.Trim(), Account = account.Trim(), Bank = bank.Trim() });
            return;
        }

        if (!string.IsNullOrWhiteSpace(account)) existing.Account = account.Trim();
        if (!string.IsNullOrWhiteSpace(bank)) existing.Bank = bank.Trim();
    }

    /// <summary>
    /// Trims both sides and ignores case, returning the first match or null for a blank name.
    /// </summary>
    private static PartyInfo? FindParty(IEnumerable<PartyInfo> parties, string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        return parties.FirstOrDefault(p => string.Equals(p.Name.Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Reads name, account and bank from columns 1 to 3, starting below the header row. A missing
    /// or empty sheet changes nothing.
    /// </summary>
    private static void ImportParties(ExcelWorksheet? sheet, List<PartyInfo> parties)
    {
        if (sheet?.Dimension == null) return;
        for (int row = 2; row <= sheet.Dimension.End.Row; row++)
        {
            SyncParty(parties, CellText(sheet, row, 1), CellText(sheet, row, 2), CellText(sheet, row, 3));
        }
    }

    /// <summary>
    /// All three cells must parse as integers. A combination the DateTime constructor rejects, such
    /// as month 13, returns null instead of throwing.
    /// </summary>
    private static DateTime? ReadDepositDate(ExcelWorksheet? sheet, int row)
    {
        if (sheet == null) return null;
        var y = CellText(sheet, row, 1);
        var m = CellText(sheet, row, 2);
        var d = CellText(sheet, row, 3);
        if (int.TryParse(y, out var year) && int.TryParse(m, out var month) && int.TryParse(d, out var day))
        {
            try { return new DateTime(year, month, day); }
            catch { return null; }
        }
        return null;
    }

    /// <summary>
    /// Uses the cell's displayed text, trimmed. A missing sheet or a blank cell yields the
    /// fallback.
    /// </summary>
    private static string CellText(ExcelWorksheet? sheet, int row, int col, string fallback = "")
    {
        if (sheet == null) return fallback;
        var text = sheet.Cells[row, col].Text?.Trim() ?? "";
        return string.IsNullOrWhiteSpace(text) ? fallback : text;
    }

    /// <summary>
    /// Strips both yen signs and thousands commas, then tries the invariant culture and then the
    /// current culture. For example, "￥3,000" becomes 3000, and text that neither culture parses
    /// becomes 0.
    /// </summary>
    private static decimal ParseAmount(string text)
    {
        text = text.Replace("¥", "").Replace("￥", "").Replace(",", "").Trim();
        return decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var value)
            ? value
            : decimal.TryParse(text, out value)
                ? value
                : 0m;
    }

    /// <summary>
    /// Zero prints as an empty cell. Whole amounts lose the decimals, so 1200.00 prints "1200".
    /// Others keep up to two places, so 12.50 prints "12.5" and 12.346 prints "12.35".
    /// </summary>
    private static string FormatAmount(decimal amount)
    {
        if (amount == 0) return "";
        return amount == decimal.Truncate(amount)
            ? amount.ToString("0", CultureInfo.InvariantCulture)
            : amount.ToString("0.##", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Holds a table as column names plus rows of strings; each row follows the order of Columns.
    /// </summary>
    private sealed class ModuleTableSnapshot
    {
        public List<string> Columns { get; set; } = new();
        public List<List<string>> Rows { get; set; } = new();
    }

    /// <summary>
    /// Each cell is converted with ToString, so DBNull becomes "" and column types are not kept.
    /// </summary>
    private static ModuleTableSnapshot TableToSnapshot(DataTable table)
    {
        var snapshot = new ModuleTableSnapshot();
        foreach (DataColumn column in table.Columns)
            snapshot.Columns.Add(column.ColumnName);

        foreach (DataRow row in table.Rows)
        {
            var values = new List<string>();
            foreach (DataColumn column in table.Columns)
                values.Add(row[column]?.ToString() ?? "");
            snapshot.Rows.Add(values);
        }
        return snapshot;
    }

    /// <summary>
    /// Blank column names become ColumnN, where N is the column's position, and repeats get a
    /// numeric suffix. For example, "Name", "" and "Name" become "Name", "Column2" and "Name_1".
    /// </summary>
    private static DataTable SnapshotToTable(string? tableName, ModuleTableSnapshot snapshot)
    {
        var table = new DataTable(string.IsNullOrWhiteSpace(tableName) ? "ModuleData" : tableName);
        foreach (var columnName in snapshot.Columns)
        {
            var safeName = string.IsNullOrWhiteSpace(columnName)
                ? $"Column{table.Columns.Count + 1}"
                : columnName;
            var uniqueName = safeName;
            var suffix = 1;
            while (table.Columns.Contains(uniqueName))
                uniqueName = $"{safeName}_{suffix++}";
            table.Columns.Add(uniqueName);
        }

        foreach (var values in snapshot.Rows)
        {
            var row = table.NewRow();
            // Extra values beyond the column count are dropped, and a short row leaves its
            // trailing cells unset.
            for (int i = 0; i < table.Columns.Count && i < values.Count; i++)
                row[i] = values[i] ?? "";
            table.Rows.Add(row);
        }
        return table;
    }
}
