#pragma warning disable CS0618
using Microsoft.Kiota.Abstractions;
using Microsoft.Kiota.Abstractions.Extensions;
using Microsoft.Kiota.Abstractions.Serialization;
using System;
using System.Collections.Generic;
using ZalvaRa.Core.Api.Agent.Report;
using ZalvaRa.Core.Api.Models;
using System.Threading;
using System.Threading.Tasks;
namespace ZalvaRa.Core.Api.Agent.Report {
    /// <summary>
    /// Builds and executes requests for operations under \agent\report
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    internal class ReportRequestBuilder : BaseRequestBuilder
    {
        /// <summary>
        /// Instantiates a new <see cref="ReportRequestBuilder"/> and sets the default values.
        /// </summary>
        /// <param name="pathParameters">Path parameters for the request</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public ReportRequestBuilder(Dictionary<string, object> pathParameters, IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/agent/report", pathParameters)
        {
        }
        /// <summary>
        /// Instantiates a new <see cref="ReportRequestBuilder"/> and sets the default values.
        /// </summary>
        /// <param name="rawUrl">The raw URL to use for the request builder.</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public ReportRequestBuilder(string rawUrl, IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/agent/report", rawUrl)
        {
        }
        /// <summary>
        /// Submit a signed AgentReport: heartbeat / snapshot / events / ip-observation.
        /// Returns 201 Created on acceptance, 204 No Content on idempotent replay
        /// (same agent + kind + sequence with an identical signed body); the agent
        /// bumps last_seen_at and the live signals on accept. A different body for
        /// the same (kind, sequence) is rejected with `sequence_conflict` (422).
        /// The envelope is signed by the agent's PQ identity key over
        /// `POST + "\n" + path + "\n" + SHA-256(raw body)`.
        /// </summary>
        /// <returns>A Task representing the asynchronous operation.</returns>
        /// <param name="body">The request body</param>
        /// <param name="requestConfiguration">Configuration for the request such as headers, query parameters, and middleware options.</param>
        /// <param name="cancellationToken">Cancellation token to use when cancelling requests</param>
        /// <exception cref="global::Microsoft.Kiota.Abstractions.ApiException">When receiving a failed response.</exception>
#nullable enable
        public async Task PostAsync(Api.Models.AgentReport body, Action<RequestConfiguration<DefaultQueryParameters>>? requestConfiguration = default, CancellationToken cancellationToken = default)
        {
            // A null body is rejected before any request is built, so no half-configured request
            // reaches the adapter.
            if (body == null) throw new ArgumentNullException(nameof(body));
            var requestInfo = ToPostRequestInformation(body, requestConfiguration);
            // Only 401 and 422 are mapped to Problem; any other failing status surfaces as a
            // generic ApiException without the parsed problem details.
            var errorMapping = new Dictionary<string, ParsableFactory<IParsable>> {
                {"401", Api.Models.Problem.CreateFromDiscriminatorValue},
                {"422", Api.Models.Problem.CreateFromDiscriminatorValue},
            };
            // SendNoContentAsync discards any body, so 201 on acceptance and 204 on idempotent
            // replay look the same to the caller.
            await this.RequestAdapter.SendNoContentAsync(requestInfo, errorMapping, cancellationToken).ConfigureAwait(false);
        }
#nullable restore
#pragma warning restore CS0618
        /// <summary>
        /// Submit a signed AgentReport: heartbeat / snapshot / events / ip-observation.
        /// Returns 201 Created on acceptance, 204 No Content on idempotent replay
        /// (same agent + kind + sequence with an identical signed body); the agent
        /// bumps last_seen_at and the live signals on accept. A different body for
        /// the same (kind, sequence) is rejected with `sequence_conflict` (422).
        /// The envelope is signed by the agent's PQ identity key over
        /// `POST + "\n" + path + "\n" + SHA-256(raw body)`.
        /// </summary>
        /// <returns>A <see cref="RequestInformation"/></returns>
        /// <param name="body">The request body</param>
        /// <param name="requestConfiguration">Configuration for the request such as headers, query parameters, and middleware options.</param>
        /// <exception cref="global::System.ArgumentNullException">When body is null.</exception>
#nullable enable
        public RequestInformation ToPostRequestInformation(Api.Models.AgentReport body, Action<RequestConfiguration<DefaultQueryParameters>>? requestConfiguration = default)
        {
            if (body == null) throw new ArgumentNullException(nameof(body));
            // The POST goes to the template path; a server check that hashes the raw body and path
            // needs the same path and bytes that are sent here.
            var requestInfo = new RequestInformation(Method.POST, UrlTemplate, PathParameters);
            requestInfo.Configure(requestConfiguration);
            // Success carries no body, so only problem+json is accepted, for the 401 and 422 error
            // payloads.
            requestInfo.Headers.TryAdd("Accept", "application/problem+json");
            // Serialising here fixes the body bytes; altering the report after the request is
            // built can break the signature over SHA-256 of the raw body.
            requestInfo.SetContentFromParsable(RequestAdapter, "application/json", body);
            return requestInfo;
        }
#nullable restore
#pragma warning restore CS0618
        /// <summary>
        /// Returns a request builder with the provided arbitrary URL. Using this method means any other path or query parameters are ignored.
        /// </summary>
        /// <returns>A <see cref="ReportRequestBuilder"/></returns>
        /// <param name="rawUrl">The raw URL to use for the request builder.</param>
        public ReportRequestBuilder WithUrl(string rawUrl)
        {
            // The raw URL replaces the template entirely, so path parameters held by this builder
            // are ignored.
            return new ReportRequestBuilder(rawUrl, RequestAdapter);
        }
    }
}
