#pragma warning disable CS0618
using Microsoft.Kiota.Abstractions;
using Microsoft.Kiota.Abstractions.Extensions;
using Microsoft.Kiota.Abstractions.Serialization;
using System;
using System.Collections.Generic;
using ZalvaRa.Core.Api.Agent.Enroll;
using ZalvaRa.Core.Api.Models;
using System.Threading;
using System.Threading.Tasks;
namespace ZalvaRa.Core.Api.Agent.Enroll {
    /// <summary>
    /// Builds and executes requests for operations under \agent\enroll
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    internal class EnrollRequestBuilder : BaseRequestBuilder
    {
        /// <summary>
        /// Instantiates a new <see cref="EnrollRequestBuilder"/> and sets the default values.
        /// </summary>
        /// <param name="pathParameters">Path parameters for the request</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public EnrollRequestBuilder(Dictionary<string, object> pathParameters, IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/agent/enroll", pathParameters)
        {
        }
        /// <summary>
        /// Instantiates a new <see cref="EnrollRequestBuilder"/> and sets the default values.
        /// </summary>
        /// <param name="rawUrl">The raw URL to use for the request builder.</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public EnrollRequestBuilder(string rawUrl, IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/agent/enroll", rawUrl)
        {
        }
        /// <summary>
        /// First‑run handshake. The agent submits the activation key plus its ML‑KEM‑1024 enrollment identity key and Ed25519/Dilithium3 signatures; the server authenticates the package with that identity key, binds the key to a first-use endpoint fingerprint, binds the installation to a capability secret (SHA-256 hashed immediately — the raw secret is sent only in the body and never logged, audited or persisted), issues an OpenPGP agent certificate for the tunnel fabric, mints the MQTT password and notification binding, and **consumes the activation key atomically**. Returns 422 `already_enrolled` if the endpoint fingerprint or identity key already exists as an agent — re-enrollment is impossible through this route. When Redis is configured the `(endpoint, identity key)` pair is additionally fenced with a short Redlock lock so concurrent enroll attempts from two machines with the same stolen key serialise instead of racing on the UNIQUE constraints; the lock fails *open* (a Redis outage lets the DB UNIQUE constraint decide) and the DB re-checks under the same key after the lock, so the cross-machine replay guarantee does not weaken.
        /// </summary>
        /// <returns>A Task&lt;AgentEnrollResponse&gt;</returns>
        /// <param name="body">The request body</param>
        /// <param name="requestConfiguration">Configuration for the request such as headers, query parameters, and middleware options.</param>
        /// <param name="cancellationToken">Cancellation token to use when cancelling requests</param>
        /// <exception cref="global::Microsoft.Kiota.Abstractions.ApiException">When receiving a failed response.</exception>
#nullable enable
        public async Task<Api.Models.AgentEnrollResponse?> PostAsync(Api.Models.AgentEnrollRequest body, Action<RequestConfiguration<DefaultQueryParameters>>? requestConfiguration = default, CancellationToken cancellationToken = default)
        {
            // Rejected before sending, since the body carries the activation key and signatures
            // the server needs.
            if (body == null) throw new ArgumentNullException(nameof(body));
            var requestInfo = ToPostRequestInformation(body, requestConfiguration);
            // 410, 422 and 429 are the failures parsed into Problem; 422 covers already_enrolled,
            // which cannot be resolved by retrying this route.
            var errorMapping = new Dictionary<string, ParsableFactory<IParsable>> {
                {"410", Api.Models.Problem.CreateFromDiscriminatorValue},
                {"422", Api.Models.Problem.CreateFromDiscriminatorValue},
                {"429", Api.Models.Problem.CreateFromDiscriminatorValue},
            };
            // The activation key is consumed on success, so a lost response cannot be recovered by
            // resending the same key.
            return await this.RequestAdapter.SendAsync<Api.Models.AgentEnrollResponse>(requestInfo, Api.Models.AgentEnrollResponse.CreateFromDiscriminatorValue, errorMapping, cancellationToken).ConfigureAwait(false);
        }
#nullable restore
#pragma warning restore CS0618
        /// <summary>
        /// First‑run handshake. The agent submits the activation key plus its ML‑KEM‑1024 enrollment identity key and Ed25519/Dilithium3 signatures; the server authenticates the package with that identity key, binds the key to a first-use endpoint fingerprint, binds the installation to a capability secret (SHA-256 hashed immediately — the raw secret is sent only in the body and never logged, audited or persisted), issues an OpenPGP agent certificate for the tunnel fabric, mints the MQTT password and notification binding, and **consumes the activation key atomically**. Returns 422 `already_enrolled` if the endpoint fingerprint or identity key already exists as an agent — re-enrollment is impossible through this route. When Redis is configured the `(endpoint, identity key)` pair is additionally fenced with a short Redlock lock so concurrent enroll attempts from two machines with the same stolen key serialise instead of racing on the UNIQUE constraints; the lock fails *open* (a Redis outage lets the DB UNIQUE constraint decide) and the DB re-checks under the same key after the lock, so the cross-machine replay guarantee does not weaken.
        /// </summary>
        /// <returns>A <see cref="RequestInformation"/></returns>
        /// <param name="body">The request body</param>
        /// <param name="requestConfiguration">Configuration for the request such as headers, query parameters, and middleware options.</param>
        /// <exception cref="global::System.ArgumentNullException">When body is null.</exception>
#nullable enable
        public RequestInformation ToPostRequestInformation(Api.Models.AgentEnrollRequest body, Action<RequestConfiguration<DefaultQueryParameters>>? requestConfiguration = default)
        {
            if (body == null) throw new ArgumentNullException(nameof(body));
            var requestInfo = new RequestInformation(Method.POST, UrlTemplate, PathParameters);
            requestInfo.Configure(requestConfiguration);
            // JSON is requested for the enrollment response, which holds the certificate and
            // credentials.
            requestInfo.Headers.TryAdd("Accept", "application/json");
            // The request body holds the raw activation key and capability secret, so this request
            // must not be logged.
            requestInfo.SetContentFromParsable(RequestAdapter, "application/json", body);
            return requestInfo;
        }
#nullable restore
#pragma warning restore CS0618
        /// <summary>
        /// Returns a request builder with the provided arbitrary URL. Using this method means any other path or query parameters are ignored.
        /// </summary>
        /// <returns>A <see cref="EnrollRequestBuilder"/></returns>
        /// <param name="rawUrl">The raw URL to use for the request builder.</param>
        public EnrollRequestBuilder WithUrl(string rawUrl)
        {
            // Using a raw URL ignores the path parameters this builder holds.
            return new EnrollRequestBuilder(rawUrl, RequestAdapter);
        }
    }
}
