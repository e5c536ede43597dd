// Stand-in for the vendor's licence server, which this project cannot have.
// It refuses every key check, every trial claim and every offline licence file, always, with the
// reason in Chinese. It holds no key generator and no signature check: nothing given to it, and
// no file, setting, date or key on this machine, can make it accept, so the program never counts
// as activated. LicenseService asks it for every licence decision.

namespace PrintApp.Services;

internal static class LicenseServer
{
    private const string Unavailable = "授权服务器不可用（替代实现）：";

    /// <summary>领取试用：始终拒绝。</summary>
    public static LicenseService.LicenseStatus ClaimTrial(LicenseService.LicenseRequest request) =>
        Refuse(request, "不发放试用授权。");

    /// <summary>校验授权码：始终拒绝。</summary>
    public static LicenseService.LicenseStatus Verify(LicenseService.LicenseRequest request) =>
        Refuse(request, "不接受任何授权码。");

    /// <summary>校验离线授权文件：始终拒绝。</summary>
    public static LicenseService.LicenseStatus CheckOfflineLicense(string licenseText, LicenseService.LicenseRequest request) =>
        Refuse(request, "不接受任何离线授权文件。");

    private static LicenseService.LicenseStatus Refuse(LicenseService.LicenseRequest request, string reason) => new()
    {
        Valid = false,
        LicenseKey = request.LicenseKey,
        CustomerName = request.CustomerName,
        Message = Unavailable + reason
    };
}
