#pragma warning disable CS0618
using Microsoft.Kiota.Abstractions;
using Microsoft.Kiota.Abstractions.Extensions;
using Microsoft.Kiota.Abstractions.Serialization;
using System;
using System.Collections.Generic;
using ZalvaRa.Core.Api.Agent.Renew;
using ZalvaRa.Core.Api.Models;
using System.Threading;
using System.Threading.Tasks;
namespace ZalvaRa.Core.Api.Agent.Renew {
    /// <summary>
    /// Builds and executes requests for operations under \agent\renew
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    internal class RenewRequestBuilder : BaseRequestBuilder
    {
        /// <summary>
        /// Instantiates a new <see cref="RenewRequestBuilder"/> and sets the default values.
        /// </summary>
        /// <param name="pathParameters">Path parameters for the request</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public RenewRequestBuilder(Dictionary<string, object> pathParameters, IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/agent/renew", pathParameters)
        {
        }
        /// <summary>
        /// Instantiates a new <see cref="RenewRequestBuilder"/> and sets the default values.
        /// </summary>
        /// <param name="rawUrl">The raw URL to use for the request builder.</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public RenewRequestBuilder(string rawUrl, IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/agent/renew", rawUrl)
        {
        }
        /// <summary>
        /// Rotate the agent's instance certificate. The agent signs a request with its
        /// key_id-selected PQ enrollment identity key over
        /// `POST + "\n" + path + "\n" + SHA-256(raw body)` — the activation key is
        /// *not* involved. Once the certificate is within `renewBeforeDays` of
        /// `validUntil` the server issues a fresh cert and returns it in the normal
        /// (200) response shape; otherwise it answers 422 with code
        /// `renewal_not_due`. If the signature check fails it answers 422 with code
        /// `binding_mismatch` and appends a `cert.binding_mismatch` audit event from
        /// the endpoint fingerprint — repeated failures are the early sign of a
        /// stolen/cloned instance. The agent still refreshes `desired-state` after
        /// updating its certificate.
        /// </summary>
        /// <returns>A Task&lt;AgentEnrollResponse&gt;</returns>
        /// <param name="body">The request body</param>
        /// <param name="requestConfiguration">Configuration for the request such as headers, query parameters, and middleware options.</param>
        /// <param name="cancellationToken">Cancellation token to use when cancelling requests</param>
        /// <exception cref="global::Microsoft.Kiota.Abstractions.ApiException">When receiving a failed response.</exception>
#nullable enable
        public async Task<Api.Models.AgentEnrollResponse?> PostAsync(Api.Models.AgentRenewRequest body, Action<RequestConfiguration<DefaultQueryParameters>>? requestConfiguration = default, CancellationToken cancellationToken = default)
        {
            // Checked here as well as in ToPostRequestInformation so the failure happens before
            // the error mapping is allocated.
            if (body == null) throw new ArgumentNullException(nameof(body));
            var requestInfo = ToPostRequestInformation(body, requestConfiguration);
            // Both renewal_not_due and binding_mismatch arrive as 422, so callers must read the
            // Problem code to tell them apart.
            var errorMapping = new Dictionary<string, ParsableFactory<IParsable>> {
                {"401", Api.Models.Problem.CreateFromDiscriminatorValue},
                {"422", Api.Models.Problem.CreateFromDiscriminatorValue},
            };
            // A renewed certificate comes back in the same AgentEnrollResponse shape as
            // enrollment, so one handler can store both.
            return await this.RequestAdapter.SendAsync<Api.Models.AgentEnrollResponse>(requestInfo, Api.Models.AgentEnrollResponse.CreateFromDiscriminatorValue, errorMapping, cancellationToken).ConfigureAwait(false);
        }
#nullable restore
#pragma warning restore CS0618
        /// <summary>
        /// Rotate the agent's instance certificate. The agent signs a request with its
        /// key_id-selected PQ enrollment identity key over
        /// `POST + "\n" + path + "\n" + SHA-256(raw body)` — the activation key is
        /// *not* involved. Once the certificate is within `renewBeforeDays` of
        /// `validUntil` the server issues a fresh cert and returns it in the normal
        /// (200) response shape; otherwise it answers 422 with code
        /// `renewal_not_due`. If the signature check fails it answers 422 with code
        /// `binding_mismatch` and appends a `cert.binding_mismatch` audit event from
        /// the endpoint fingerprint — repeated failures are the early sign of a
        /// stolen/cloned instance. The agent still refreshes `desired-state` after
        /// updating its certificate.
        /// </summary>
        /// <returns>A <see cref="RequestInformation"/></returns>
        /// <param name="body">The request body</param>
        /// <param name="requestConfiguration">Configuration for the request such as headers, query parameters, and middleware options.</param>
        /// <exception cref="global::System.ArgumentNullException">When body is null.</exception>
#nullable enable
        public RequestInformation ToPostRequestInformation(Api.Models.AgentRenewRequest body, Action<RequestConfiguration<DefaultQueryParameters>>? requestConfiguration = default)
        {
            if (body == null) throw new ArgumentNullException(nameof(body));
            var requestInfo = new RequestInformation(Method.POST, UrlTemplate, PathParameters);
            requestInfo.Configure(requestConfiguration);
            // Accepts plain JSON for the certificate response; error bodies are still parsed
            // through the mapping above.
            requestInfo.Headers.TryAdd("Accept", "application/json");
            // The signed path and body hash must match exactly what this serialises.
            requestInfo.SetContentFromParsable(RequestAdapter, "application/json", body);
            return requestInfo;
        }
#nullable restore
#pragma warning restore CS0618
        /// <summary>
        /// Returns a request builder with the provided arbitrary URL. Using this method means any other path or query parameters are ignored.
        /// </summary>
        /// <returns>A <see cref="RenewRequestBuilder"/></returns>
        /// <param name="rawUrl">The raw URL to use for the request builder.</param>
        public RenewRequestBuilder WithUrl(string rawUrl)
        {
            // Any path parameters of this builder are dropped in favour of the raw URL.
            return new RenewRequestBuilder(rawUrl, RequestAdapter);
        }
    }
}
