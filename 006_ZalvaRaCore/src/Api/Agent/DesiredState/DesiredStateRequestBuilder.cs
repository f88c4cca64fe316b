#pragma warning disable CS0618
using Microsoft.Kiota.Abstractions;
using Microsoft.Kiota.Abstractions.Serialization;
using System;
using System.Collections.Generic;
using ZalvaRa.Core.Api.Agent.DesiredState;
using ZalvaRa.Core.Api.Models;
using System.Threading;
using System.Threading.Tasks;
namespace ZalvaRa.Core.Api.Agent.DesiredState {
    /// <summary>
    /// Builds and executes requests for operations under \agent\desired-state
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    internal class DesiredStateRequestBuilder : BaseRequestBuilder
    {
        /// <summary>
        /// Instantiates a new <see cref="DesiredStateRequestBuilder"/> and sets the default values.
        /// </summary>
        /// <param name="pathParameters">Path parameters for the request</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public DesiredStateRequestBuilder(Dictionary<string, object> pathParameters, IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/agent/desired-state", pathParameters)
        {
        }
        /// <summary>
        /// Instantiates a new <see cref="DesiredStateRequestBuilder"/> and sets the default values.
        /// </summary>
        /// <param name="rawUrl">The raw URL to use for the request builder.</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public DesiredStateRequestBuilder(string rawUrl, IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/agent/desired-state", rawUrl)
        {
        }
        /// <summary>
        /// The desired state for the authenticated agent (agent scope): site/Concentrator, IP‑family availability, provider IP + thresholds, active IP‑pool members (with latest pps/loss/RTT measurements), profile, IP-affinity mode, release channel and terminology.
        /// </summary>
        /// <returns>A Task&lt;DesiredState&gt;</returns>
        /// <param name="requestConfiguration">Configuration for the request such as headers, query parameters, and middleware options.</param>
        /// <param name="cancellationToken">Cancellation token to use when cancelling requests</param>
        /// <exception cref="global::Microsoft.Kiota.Abstractions.ApiException">When receiving a failed response.</exception>
#nullable enable
        public async Task<Api.Models.DesiredState?> GetAsync(Action<RequestConfiguration<DefaultQueryParameters>>? requestConfiguration = default, CancellationToken cancellationToken = default)
        {
            // Read-only fetch with no body; it is repeated after certificate renewal to pick up
            // fresh state.
            var requestInfo = ToGetRequestInformation(requestConfiguration);
            // Only 401 is parsed as Problem; other failures throw a generic ApiException.
            var errorMapping = new Dictionary<string, ParsableFactory<IParsable>> {
                {"401", Api.Models.Problem.CreateFromDiscriminatorValue},
            };
            // Can return null when the response has no body, so callers must handle a missing
            // state.
            return await this.RequestAdapter.SendAsync<Api.Models.DesiredState>(requestInfo, Api.Models.DesiredState.CreateFromDiscriminatorValue, errorMapping, cancellationToken).ConfigureAwait(false);
        }
#nullable restore
#pragma warning restore CS0618
        /// <summary>
        /// The desired state for the authenticated agent (agent scope): site/Concentrator, IP‑family availability, provider IP + thresholds, active IP‑pool members (with latest pps/loss/RTT measurements), profile, IP-affinity mode, release channel and terminology.
        /// </summary>
        /// <returns>A <see cref="RequestInformation"/></returns>
        /// <param name="requestConfiguration">Configuration for the request such as headers, query parameters, and middleware options.</param>
#nullable enable
        public RequestInformation ToGetRequestInformation(Action<RequestConfiguration<DefaultQueryParameters>>? requestConfiguration = default)
        {
            // GET carries no content, so only the Accept header is set.
            var requestInfo = new RequestInformation(Method.GET, UrlTemplate, PathParameters);
            requestInfo.Configure(requestConfiguration);
            requestInfo.Headers.TryAdd("Accept", "application/json");
            return requestInfo;
        }
#nullable restore
#pragma warning restore CS0618
        /// <summary>
        /// Returns a request builder with the provided arbitrary URL. Using this method means any other path or query parameters are ignored.
        /// </summary>
        /// <returns>A <see cref="DesiredStateRequestBuilder"/></returns>
        /// <param name="rawUrl">The raw URL to use for the request builder.</param>
        public DesiredStateRequestBuilder WithUrl(string rawUrl)
        {
            // Any path parameters are replaced by the raw URL.
            return new DesiredStateRequestBuilder(rawUrl, RequestAdapter);
        }
    }
}
