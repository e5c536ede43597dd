namespace PrintApp;

/// <summary>
/// net48 下没有生成器会产出 ApplicationConfiguration，这里做与 .NET 生成版本相同的事：
/// 启用视觉样式，关闭兼容文本渲染（高 DPI 模式的 API 在 net48 中不存在，故不设置）。
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
