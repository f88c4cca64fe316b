#pragma warning disable CS0618
using Microsoft.Kiota.Abstractions;
using Microsoft.Kiota.Abstractions.Extensions;
using Microsoft.Kiota.Abstractions.Serialization;
using System;
using System.Collections.Generic;
using ZalvaRa.Core.Api.Agent.Commands.Item.Result;
using ZalvaRa.Core.Api.Models;
using System.Threading;
using System.Threading.Tasks;
namespace ZalvaRa.Core.Api.Agent.Commands.Item.Result {
    /// <summary>
    /// Builds and executes requests for operations under \agent\commands\{commandId}\result
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    internal class ResultRequestBuilder : BaseRequestBuilder
    {
        /// <summary>
        /// Instantiates a new <see cref="ResultRequestBuilder"/> and sets the default values.
        /// </summary>
        /// <param name="pathParameters">Path parameters for the request</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public ResultRequestBuilder(Dictionary<string, object> pathParameters, IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/agent/commands/{commandId}/result", pathParameters)
        {
        }
        /// <summary>
        /// Instantiates a new <see cref="ResultRequestBuilder"/> and sets the default values.
        /// </summary>
        /// <param name="rawUrl">The raw URL to use for the request builder.</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public ResultRequestBuilder(string rawUrl, IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/agent/commands/{commandId}/result", rawUrl)
        {
        }
        /// <summary>
        /// Reports an allowed remote command result. dryRun returns 204 without changing command status. Duplicate identical terminal output is idempotent; conflicting output returns 409.
        /// </summary>
        /// <returns>A Task representing the asynchronous operation.</returns>
        /// <param name="body">The request body</param>
        /// <param name="requestConfiguration">Configuration for the request such as headers, query parameters, and middleware options.</param>
        /// <param name="cancellationToken">Cancellation token to use when cancelling requests</param>
        /// <exception cref="global::Microsoft.Kiota.Abstractions.ApiException">When receiving a failed response.</exception>
#nullable enable
        public async Task PostAsync(Api.Models.CommandResult body, Action<RequestConfiguration<DefaultQueryParameters>>? requestConfiguration = default, CancellationToken cancellationToken = default)
        {
            // A null result is rejected before sending.
            if (body == null) throw new ArgumentNullException(nameof(body));
            var requestInfo = ToPostRequestInformation(body, requestConfiguration);
            // 404 is an unknown command ID; 409 is output that conflicts with an already recorded
            // terminal result, so it must not be retried unchanged.
            var errorMapping = new Dictionary<string, ParsableFactory<IParsable>> {
                {"401", Api.Models.Problem.CreateFromDiscriminatorValue},
                {"404", Api.Models.Problem.CreateFromDiscriminatorValue},
                {"409", Api.Models.Problem.CreateFromDiscriminatorValue},
            };
            // Identical duplicate output is idempotent, so resending the same result after a
            // timeout is allowed.
            await this.RequestAdapter.SendNoContentAsync(requestInfo, errorMapping, cancellationToken).ConfigureAwait(false);
        }
#nullable restore
#pragma warning restore CS0618
        /// <summary>
        /// Reports an allowed remote command result. dryRun returns 204 without changing command status. Duplicate identical terminal output is idempotent; conflicting output returns 409.
        /// </summary>
        /// <returns>A <see cref="RequestInformation"/></returns>
        /// <param name="body">The request body</param>
        /// <param name="requestConfiguration">Configuration for the request such as headers, query parameters, and middleware options.</param>
        /// <exception cref="global::System.ArgumentNullException">When body is null.</exception>
#nullable enable
        public RequestInformation ToPostRequestInformation(Api.Models.CommandResult body, Action<RequestConfiguration<DefaultQueryParameters>>? requestConfiguration = default)
        {
            if (body == null) throw new ArgumentNullException(nameof(body));
            var requestInfo = new RequestInformation(Method.POST, UrlTemplate, PathParameters);
            requestInfo.Configure(requestConfiguration);
            // Success has no body, so only problem+json error payloads are accepted.
            requestInfo.Headers.TryAdd("Accept", "application/problem+json");
            requestInfo.SetContentFromParsable(RequestAdapter, "application/json", body);
            return requestInfo;
        }
#nullable restore
#pragma warning restore CS0618
        /// <summary>
        /// Returns a request builder with the provided arbitrary URL. Using this method means any other path or query parameters are ignored.
        /// </summary>
        /// <returns>A <see cref="ResultRequestBuilder"/></returns>
        /// <param name="rawUrl">The raw URL to use for the request builder.</param>
        public ResultRequestBuilder WithUrl(string rawUrl)
        {
            // The raw URL overrides the commandId path parameter.
            return new ResultRequestBuilder(rawUrl, RequestAdapter);
        }
    }
}
