namespace ZalvaRa.Packaging.Enrollment;

/// <summary>Almacén sin activación pendiente: nunca devuelve código y no borra nada.</summary>
public sealed class NoPendingActivation : IPendingActivationStore
{
    /// <summary>
    /// Shared instance for callers with no pending-activation storage.
    /// </summary>
    public static NoPendingActivation Instance { get; } = new();
    public string Take() { return null; }
    public void Discard() { }
}
