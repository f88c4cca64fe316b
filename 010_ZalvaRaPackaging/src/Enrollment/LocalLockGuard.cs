using System.Security.Cryptography;

namespace ZalvaRa.Packaging.Enrollment;

/// <summary>
/// Resultado de abrir el blob local. <see cref="Wiped"/> corresponde a cinco intentos
/// fallidos, tras los cuales el contenido local se borra.
/// </summary>
public enum LocalUnlockResult
{
    /// <summary>El contenido se abrió.</summary>
    Unlocked,
    /// <summary>Código rechazado; el recuento de fallos ya aumentó.</summary>
    Refused,
    /// <summary>Se agotaron los intentos; contenido local borrado.</summary>
    Wiped,
    /// <summary>Blob roto o de modo desconocido: no se abre y no cuenta como intento.</summary>
    Damaged
}

/// <summary>
/// Cuenta los intentos de apertura del blob local y borra el contenido al quinto fallo.
/// El fallo se anota antes de probar el código, de modo que un cierre brusco cuenta igual.
/// </summary>
public sealed class LocalLockGuard
{
    /// <summary>
    /// Five consecutive failed openings wipe the local copy; a successful unlock or a fresh seal
    /// resets the count to zero.
    /// </summary>
    private const int MaxAttempts = LocalLock.MaxFailures;

    private readonly ILockStateStore _state;
    private readonly Action _wipe;
    /// <summary>
    /// Plain copy of the last opened content, kept so the opening mode can be changed; Lock zeroes
    /// it before dropping it.
    /// </summary>
    private byte[] _unlocked;

    public LocalLockGuard(ILockStateStore state, Action wipe)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(wipe);
        _state = state;
        _wipe = wipe;
    }

    /// <summary>
    /// Floored at zero, so a stored count above five still reads as no tries left.
    /// </summary>
    public int AttemptsLeft { get { return Math.Max(0, MaxAttempts - Failures()); } }

    public bool IsUnlocked { get { return _unlocked != null; } }

    public LocalUnlockResult TryUnlock(byte[] blob, string password, string pin, out byte[] content)
    {
        ArgumentNullException.ThrowIfNull(blob);
        content = null;

        LocalLockMode? mode = LocalLock.ReadMode(blob);
        if (mode == null)
        {
            return LocalUnlockResult.Damaged;
        }

        // An unsealed blob needs no code, so it never touches the failure count.
        if (mode == LocalLockMode.None)
        {
            content = LocalLock.Open(blob, null, null);
            Remember(content);
            return content != null ? LocalUnlockResult.Unlocked : LocalUnlockResult.Damaged;
        }

        int failures = Failures();
        // Reaching here already exhausted, for example after an earlier session stopped before
        // wiping, wipes at once without trying the code.
        if (failures >= MaxAttempts)
        {
            return WipeNow();
        }

        // The failure is stored before the code is tried, so killing the process mid-attempt still
        // spends a try.
        failures++;
        _state.WriteFailures(failures);

        content = LocalLock.Open(blob, password, pin);
        if (content != null)
        {
            _state.WriteFailures(0);
            Remember(content);
            return LocalUnlockResult.Unlocked;
        }

        // With four earlier failures this one makes five and wipes instead of refusing.
        return failures < MaxAttempts ? LocalUnlockResult.Refused : WipeNow();
    }

    /// <summary>
    /// Only valid after an unlock; throws otherwise, and resets the failure count because the blob
    /// now has a new opening mode.
    /// </summary>
    public byte[] Reseal(LocalLockMode mode, string password, string pin)
    {
        byte[] sealedBlob = LocalLock.Seal(
            _unlocked ?? throw new InvalidOperationException("The opening mode is changed after an unlock only."),
            mode,
            password,
            pin);
        _state.WriteFailures(0);
        return sealedBlob;
    }

    public byte[] SealNew(byte[] content, LocalLockMode mode, string password, string pin)
    {
        ArgumentNullException.ThrowIfNull(content);
        byte[] sealedBlob = LocalLock.Seal(content, mode, password, pin);
        Remember(content);
        _state.WriteFailures(0);
        return sealedBlob;
    }

    public void Lock()
    {
        if (_unlocked != null)
        {
            CryptographicOperations.ZeroMemory(_unlocked);
            _unlocked = null;
        }
    }

    /// <summary>Sin recuento legible se supone un solo intento restante.</summary>
    private int Failures()
    {
        // An unreadable count is treated as four failures, so one wrong code then wipes.
        return _state.ReadFailures() ?? MaxAttempts - 1;
    }

    private LocalUnlockResult WipeNow()
    {
        // The wipe runs before the count is cleared, so if it throws the count stays at its limit
        // and the next try wipes again.
        _wipe();
        _state.Clear();
        return LocalUnlockResult.Wiped;
    }

    private void Remember(byte[] content)
    {
        Lock();
        // A copy is kept, so the caller may clear or reuse its own array.
        _unlocked = content == null ? null : content.ToArray();
    }
}
