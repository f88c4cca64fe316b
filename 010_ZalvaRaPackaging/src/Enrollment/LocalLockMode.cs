namespace ZalvaRa.Packaging.Enrollment;

/// <summary>Modo de apertura del blob local.</summary>
public enum LocalLockMode
{
    /// <summary>Claro: se abre sin código, y eso se deja visible.</summary>
    None = 0,
    /// <summary>Contraseña de apertura.</summary>
    Password = 1,
    /// <summary>Contraseña + NIP.</summary>
    PasswordAndPin = 2,
}
