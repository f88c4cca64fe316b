using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using Microsoft.Kiota.Abstractions;
using Microsoft.Kiota.Abstractions.Serialization;
using Microsoft.Kiota.Abstractions.Store;
using System.Threading;
using System.Threading.Tasks;
using ZalvaRa.Core.Api.Models;
namespace ZalvaRa.Core.Api.Client.Sync.Ack {
    /// <summary>
    /// Builds and executes requests for operations under \client\sync\ack
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    internal class AckRequestBuilder : BaseRequestBuilder {
        /// <summary>
        /// Instantiates a new <see cref="global::ZalvaRa.Core.Api.Client.Sync.Ack.AckRequestBuilder"/> and sets the default values.
        /// </summary>
        /// <param name="pathParameters">The raw url or the url-template parameters.</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public AckRequestBuilder(Dictionary<string, object> pathParameters, IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/client/sync/ack", pathParameters) {
        }
        /// <summary>
        /// Instantiates a new <see cref="global::ZalvaRa.Core.Api.Client.Sync.Ack.AckRequestBuilder"/> and sets the default values.
        /// </summary>
        /// <param name="rawUrl">The raw URL to use for the request builder.</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public AckRequestBuilder(string rawUrl, IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/client/sync/ack", rawUrl) {
        }
        /// <summary>
        /// Acknowledge the sync state the client has applied.
        /// </summary>
        /// <returns>A task representing the asynchronous operation.</returns>
        /// <param name="body">The request body</param>
        /// <param name="cancellationToken">Cancellation token to use when cancelling requests</param>
        /// <param name="requestConfiguration">Configuration for the request such as headers, query parameters, and middleware options.</param>
        public async Task PostAsync(global::ZalvaRa.Core.Api.Models.SyncAck body, Action<RequestConfiguration<DefaultQueryParameters>>? requestConfiguration = default, CancellationToken cancellationToken = default) {
            if(body == null) throw new ArgumentNullException(nameof(body));
            var requestInfo = ToPostRequestInformation(body, requestConfiguration);
            // 409 is mapped only for acknowledgements and is raised as a Problem exception.
            var errorMapping = new Dictionary<string, ParsableFactory<IParsable>> {
                {"401", Models.Problem.CreateFromDiscriminatorValue},
                {"403", Models.Problem.CreateFromDiscriminatorValue},
                {"409", Models.Problem.CreateFromDiscriminatorValue},
                {"413", Models.Problem.CreateFromDiscriminatorValue},
                {"422", Models.Problem.CreateFromDiscriminatorValue},
                {"429", Models.Problem.CreateFromDiscriminatorValue},
            };
            // SendNoContentAsync returns nothing on success; errors surface only as exceptions
            // from the mapping above.
            await this.RequestAdapter.SendNoContentAsync(requestInfo, errorMapping, cancellationToken).ConfigureAwait(false);
        }
        /// <summary>
        /// Acknowledge the sync state the client has applied.
        /// </summary>
        /// <returns>A <see cref="RequestInformation"/></returns>
        /// <param name="body">The request body</param>
        /// <param name="requestConfiguration">Configuration for the request such as headers, query parameters, and middleware options.</param>
        public RequestInformation ToPostRequestInformation(global::ZalvaRa.Core.Api.Models.SyncAck body, Action<RequestConfiguration<DefaultQueryParameters>>? requestConfiguration = default) {
            if(body == null) throw new ArgumentNullException(nameof(body));
            var requestInfo = new RequestInformation(Method.POST, UrlTemplate, PathParameters);
            requestInfo.Configure(requestConfiguration);
            // Accept names only problem+json because success carries no body, so only error
            // responses are parsed.
            requestInfo.Headers.TryAdd("Accept", "application/problem+json");
            // The SyncAck body is serialized as JSON even though the response Accept type differs.
            requestInfo.SetContentFromParsable(RequestAdapter, "application/json", body);
            return requestInfo;
        }
        /// <summary>
        /// Returns a request builder with the provided arbitrary URL. Using this method means any other path or query parameters are ignored.
        /// </summary>
        /// <returns>A <see cref="global::ZalvaRa.Core.Api.Client.Sync.Ack.AckRequestBuilder"/></returns>
        /// <param name="rawUrl">The raw URL to use for the request builder.</param>
        public global::ZalvaRa.Core.Api.Client.Sync.Ack.AckRequestBuilder WithUrl(string rawUrl) {
            // The raw URL replaces all path parameters, so it must point at the ack endpoint
            // itself.
            return new global::ZalvaRa.Core.Api.Client.Sync.Ack.AckRequestBuilder(rawUrl, RequestAdapter);
        }
    }
}
