using QSnapCraft.Diagnostics;

namespace QSnapCraft.Licensing;

/// <summary>
/// The order number of a purchase whose payment is not confirmed yet, kept beside the licence
/// file so that reopening the activation window resumes polling it. Never throws.
/// </summary>
public static class PendingOrderStore
{
    private static readonly string FilePath = Path.Combine(
        Path.GetDirectoryName(LicenseStore.DefaultFilePath)!,
        "pending-order.txt");

    public static string? Load()
    {
        try
        {
            var text = File.Exists(FilePath) ? File.ReadAllText(FilePath).Trim() : string.Empty;
            return text.Length == 0 ? null : text;
        }
        catch (Exception ex)
        {
            Log.Write($"PAY 读取待处理订单失败：{ex.GetType().Name} {ex.Message}");
            return null;
        }
    }

    public static void Save(string outTradeNo)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, outTradeNo);
        }
        catch (Exception ex)
        {
            Log.Write($"PAY 保存待处理订单失败：{ex.GetType().Name} {ex.Message}");
        }
    }

    public static void Clear()
    {
        try
        {
            File.Delete(FilePath);
        }
        catch (Exception ex)
        {
            Log.Write($"PAY 清除待处理订单失败：{ex.GetType().Name} {ex.Message}");
        }
    }
}
