/*
 * Keeps licence state in a JSON file under the user's application data folder and leaves every
 * licence decision to LicenseServer. Each public async method checks its input and builds a
 * LicenseRequest that carries the machine code. It then passes the server's answer through
 * Remember, which stores the last status. The key and customer name are stored only when the
 * answer is valid. All file access shares FileLock, and file errors fall back to an empty record
 * or a skipped save. The machine code is computed once per process through a Lazy.
 */
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PrintApp.Services;

/// <summary>
/// 授权：机器码、已保存的授权码和单位名称、授权申请内容以及最近一次服务器答复的缓存。
/// 是否授权一律由授权服务器（LicenseServer）决定；本类自身从不认定授权有效。
/// </summary>
public static class LicenseService
{
    private const string ProductName = "票据打印";
    /// <summary>
    /// Serializes reads and writes of the licence file among this process's threads; it does not
    /// coordinate with other processes.
    /// </summary>
    private static readonly object FileLock = new();
    private static readonly Lazy<string> MachineCode = new(ComputeMachineCode);

    private static string LicenseFilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VelnerenPrintApp", "license.json");

    /// <summary>授权状态（服务器的答复）。</summary>
    public class LicenseStatus
    {
        public bool Valid { get; set; }
        public string? LicenseKey { get; set; }
        public string? CustomerName { get; set; }
        public string? ExpiresAt { get; set; }
        public int? Seats { get; set; }
        public int? UsedSeats { get; set; }
        /// <summary>未通过时的原因。</summary>
        public string? Message { get; set; }
    }

    /// <summary>发给授权服务器、或导出为机器码文件的授权申请。</summary>
    public class LicenseRequest
    {
        public string DeviceId { get; set; } = "";
        public string? DeviceName { get; set; }
        public string? CustomerName { get; set; }
        public string? Contact { get; set; }
        public string? LicenseKey { get; set; }
        public string Product { get; set; } = ProductName;
        public string? AppVersion { get; set; }
        public string RequestedAt { get; set; } = "";
    }

    /// <summary>
    /// Shape of the saved licence file. LastStatus is stored even for a refusal, while LicenseKey
    /// and CustomerName change only on a valid answer.
    /// </summary>
    private class SavedLicense
    {
        public string? LicenseKey { get; set; }
        public string? CustomerName { get; set; }
        public LicenseStatus? LastStatus { get; set; }
    }

    /// <summary>已保存的授权码经授权服务器认可时才算已授权。</summary>
    public static bool IsActivated()
    {
        string? key = LoadSavedLicense();
        // A blank saved key answers false without asking the server.
        if (string.IsNullOrWhiteSpace(key))
            return false;
        // Every call asks the server again and bypasses Remember. The stored LastStatus is not
        // used, and the file is not updated.
        return LicenseServer.Verify(BuildRequest(key, LoadSavedCustomerName(), null)).Valid;
    }

    /// <summary>本机机器码：由计算机名、操作系统、处理器和物理网卡地址计算，同一台电脑上始终相同。</summary>
    public static string GetMachineCode() => MachineCode.Value;

    public static string? LoadSavedLicense() => NullIfBlank(ReadSaved().LicenseKey);

    public static string? LoadSavedCustomerName() => NullIfBlank(ReadSaved().CustomerName);

    /// <summary>
    /// Runs on the thread pool. A blank name is refused locally, with no server call and no change
    /// to the saved file.
    /// </summary>
    public static Task<LicenseStatus> ClaimTrialLicenseAsync(string customerName, string? contact) =>
        Task.Run(() =>
        {
            if (string.IsNullOrWhiteSpace(customerName))
                return NotActivated("单位名称为空。");
            var request = BuildRequest(null, customerName.Trim(), contact);
            return Remember(LicenseServer.ClaimTrial(request), request);
        });

    public static Task<LicenseStatus> VerifyLicenseAsync(string licenseKey) =>
        Task.Run(() =>
        {
            if (string.IsNullOrWhiteSpace(licenseKey))
                return NotActivated("授权码为空。");
            // The request carries the saved customer name, not a new one.
            var request = BuildRequest(licenseKey.Trim(), LoadSavedCustomerName(), null);
            return Remember(LicenseServer.Verify(request), request);
        });

    public static Task<LicenseStatus> ImportOfflineLicenseTextAsync(string licenseText) =>
        Task.Run(() =>
        {
            if (string.IsNullOrWhiteSpace(licenseText))
                return NotActivated("离线授权文件为空。");
            // The request describes this machine using the saved key and name. The licence text is
            // sent to the server separately, after trimming.
            var request = BuildRequest(LoadSavedLicense(), LoadSavedCustomerName(), null);
            return Remember(LicenseServer.CheckOfflineLicense(licenseText.Trim(), request), request);
        });

    /// <summary>最近一次服务器的拒绝答复；否则为"未激活"（有效状态只来自对已保存授权码的校验）。</summary>
    public static Task<LicenseStatus> GetCachedLicenseStatusAsync() =>
        Task.Run(() => ReadSaved().LastStatus is { Valid: false } refused ? refused : NotActivated(null));

    /// <summary>本机的授权申请（机器码、单位、授权码、版本和时间），供导出为文件离线申请授权。</summary>
    public static Task<LicenseRequest> ExportMachineRequestAsync(string? licenseKey) =>
        Task.Run(() => BuildRequest(licenseKey, LoadSavedCustomerName(), null));

    /// <summary>授权无效的原因；有效的授权由 RegistrationForm 自己描述（BuildStatusText）。</summary>
    public static string DescribeStatus(LicenseStatus? status)
    {
        if (status?.Valid == true)
            return "有效";
        // A null status, or one without a message, reads as 未激活.
        return string.IsNullOrWhiteSpace(status?.Message) ? "未激活" : status!.Message!;
    }

    private static LicenseStatus NotActivated(string? reason) => new()
    {
        Valid = false,
        Message = reason == null ? "未激活：请领取试用、输入授权码或导入离线授权文件。" : "未激活：" + reason
    };

    /// <summary>
    /// Blank fields become null. RequestedAt is local time in 24-hour form with no time zone.
    /// </summary>
    private static LicenseRequest BuildRequest(string? licenseKey, string? customerName, string? contact) => new()
    {
        DeviceId = GetMachineCode(),
        DeviceName = Environment.MachineName,
        CustomerName = NullIfBlank(customerName),
        Contact = NullIfBlank(contact),
        LicenseKey = NullIfBlank(licenseKey),
        AppVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString(),
        RequestedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
    };

    /// <summary>记下服务器的答复；只有服务器认可时才保存授权码和单位名称。</summary>
    private static LicenseStatus Remember(LicenseStatus status, LicenseRequest request)
    {
        // Starts from the current file contents, so a refusal keeps the key and name saved
        // earlier.
        var saved = ReadSaved();
        saved.LastStatus = status;
        if (status.Valid)
        {
            // The server's key and name take priority; the request's values are used only when the
            // server returned them blank.
            saved.LicenseKey = NullIfBlank(status.LicenseKey) ?? request.LicenseKey;
            saved.CustomerName = NullIfBlank(status.CustomerName) ?? request.CustomerName;
        }
        // A failed save is ignored. The caller still gets the status, and the next ReadSaved sees
        // the older file.
        try
        {
            lock (FileLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LicenseFilePath)!);
                File.WriteAllText(LicenseFilePath, JsonSerializer.Serialize(saved, new JsonSerializerOptions { WriteIndented = true }));
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return status;
    }

    /// <summary>
    /// A missing file, an I/O or access error, malformed JSON, or a file containing a literal null
    /// all yield an empty record.
    /// </summary>
    private static SavedLicense ReadSaved()
    {
        try
        {
            lock (FileLock)
            {
                if (File.Exists(LicenseFilePath))
                    return JsonSerializer.Deserialize<SavedLicense>(File.ReadAllText(LicenseFilePath)) ?? new SavedLicense();
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        catch (JsonException) { }
        return new SavedLicense();
    }

    /// <summary>
    /// Trims as it checks: " ABC " becomes "ABC", and "   " becomes null.
    /// </summary>
    private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value!.Trim();

    /// <summary>
    /// Joins the machine facts with '|', hashes them with SHA-256, and keeps the first 16 bytes as
    /// uppercase hex, giving 32 characters.
    /// </summary>
    private static string ComputeMachineCode()
    {
        // An unset PROCESSOR_IDENTIFIER still adds an empty entry, so the number of '|' separators
        // does not depend on it.
        var facts = new List<string>
        {
            Environment.MachineName.ToUpperInvariant(),
            Environment.OSVersion.Platform.ToString(),
            Environment.Is64BitOperatingSystem ? "x64" : "x86",
            Environment.ProcessorCount.ToString(),
            Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? ""
        };
        // Network addresses come after the fixed facts and are already sorted, so the order in
        // which adapters are listed does not change the hash.
        facts.AddRange(PhysicalMacAddresses());

        using var sha = SHA256.Create();
        byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join("|", facts)));
        return string.Concat(hash.Take(16).Select(b => b.ToString("X2")));
    }

    /// <summary>
    /// 以太网和无线网卡的出厂地址（不论是否连接），排序后使用；
    /// 本地管理的地址（虚拟网卡、随机地址）会随时变化，不计入。
    /// </summary>
    private static IEnumerable<string> PhysicalMacAddresses()
    {
        try
        {
            // Keeps 6-byte addresses whose locally administered bit (0x02 in the first byte) is
            // clear and that are not all zeros. It then removes duplicates and sorts them
            // ordinally.
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType is NetworkInterfaceType.Ethernet or NetworkInterfaceType.Wireless80211 or NetworkInterfaceType.GigabitEthernet)
                .Select(n => n.GetPhysicalAddress().GetAddressBytes())
                .Where(b => b.Length == 6 && (b[0] & 0x02) == 0 && b.Any(x => x != 0))
                .Select(b => string.Concat(b.Select(x => x.ToString("X2"))))
                .Distinct()
                .OrderBy(m => m, StringComparer.Ordinal)
                .ToList();
        }
        catch (Exception)
        {
            // If the adapters cannot be listed, the code is computed from the other facts alone.
            // That gives a different value from a run where listing succeeds.
            return Array.Empty<string>();
        }
    }
}
