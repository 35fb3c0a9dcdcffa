namespace QSnapCraft.Licensing;

/// <summary>A placed order with the QR code PNG to pay it.</summary>
public sealed record PurchaseOrder(string OutTradeNo, string PlanName, decimal Amount, byte[] QrPng, DateTimeOffset? ExpiresAt);
