namespace CalroTor.Windows;

/// <summary>The small, non-secret state that should survive restarting Windows.</summary>
public sealed record Preferences(string Theme = "mint", string Language = "zh-Hans", int? ProxyPort = null);
