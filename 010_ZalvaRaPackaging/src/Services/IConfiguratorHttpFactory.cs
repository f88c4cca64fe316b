using System;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using ZalvaRa.Packaging.Api;
using ZalvaRa.Packaging.Enrollment;
using ZalvaRa.Packaging.ViewModels;

namespace ZalvaRa.Packaging.Services;

/// <summary>Builds the service clients for a client certificate.</summary>
public interface IConfiguratorHttpFactory
{
    /// <summary>
    /// Read-only; the factory owns this base address. Null when the build names none.
    /// </summary>
    Uri? DefaultRoutesBase { get; }

    /// <summary>
    /// Each call builds a client for the certificate passed in.
    /// </summary>
    HttpClient Create(X509Certificate2 certificate);
}
