namespace Obrenix.McpRegister;

public enum ConfigKind
{
    DesktopClassic,
    DesktopMsix,
    ClaudeCode,
}

public enum ConfigState { Missing, Empty, Valid, Invalid }

/// <summary>What a registration did with a config.</summary>
public enum RegisterStatus { Registered, Unchanged, Repaired, Skipped, Failed }
