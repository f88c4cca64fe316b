namespace ZalvaRa.Service.Updates;

/// <summary>The record the installer leaves for the upgraded service to resume from.</summary>
public interface IUpgradeResumeStore
{
    /// <summary>Reads the record and removes it; <c>null</c> when there is none.</summary>
    UpgradeResumeRecord? Take();
}
