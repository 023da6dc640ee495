namespace EvraTec.Services;

/// <summary>
/// Progresso reportado durante o setup.
/// </summary>
public readonly record struct SetupProgress(string Message, int Percent);
