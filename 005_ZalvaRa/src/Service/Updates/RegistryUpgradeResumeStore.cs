using Microsoft.Win32;
using ZalvaRa.Installer.Actions;

namespace ZalvaRa.Service.Updates;

/// <summary>The reading of the resume of an upgrade in the registry (the writing is the installer's,
/// whose format is shared with it). The key is taken in the 64-bit view of <c>HKLM</c>.
/// A leitura da retomada de uma atualizacao no registro (a escrita e' do instalador, cujo formato e'
/// partilhado). A chave e' lida na vista de 64 bits de <c>HKLM</c>.</summary>
public sealed class RegistryUpgradeResumeStore : IUpgradeResumeStore
{
    private readonly string _subKey;

    /// <param name="productKey">The product key (for example <c>SOFTWARE\ZalvaRa</c>).</param>
    /// <remarks>A chave do produto (por exemplo <c>SOFTWARE\ZalvaRa</c>).</remarks>
    public RegistryUpgradeResumeStore(string productKey)
    {
        _subKey = productKey + @"\Resume";
    }

    /// <summary>Reads the resume and removes it; returns null when there is none or the registry
    /// cannot be accessed. 
    /// Le a retomada e remove-a; devolve null quando nao existe ou o registro nao e' acessivel.</summary>
    public UpgradeResumeRecord? Take()
    {
        try
        {
            using var local = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            UpgradeResumeRecord? record;
            // A missing key means there is no resume state, and the delete is never reached.
            using (var key = local.OpenSubKey(_subKey))
            {
                if (key == null)
                {
                    return null;
                }
                record = new UpgradeResumeRecord(
                    key.GetValue("TunnelId") as string,
                    UpgradeResumeFormat.ParseSessions(key.GetValue("Sessions") as string[]).ToArray(),
                    key.GetValue("Time") as string);
            }
            // The key is deleted only after the values have been read, so a resume state is taken
            // at most once; if the deletion throws, null is returned even though a record was
            // read.
            local.DeleteSubKeyTree(_subKey, throwOnMissingSubKey: false);
            return record;
        }
        catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
        {
            return null;
        }
    }
}
