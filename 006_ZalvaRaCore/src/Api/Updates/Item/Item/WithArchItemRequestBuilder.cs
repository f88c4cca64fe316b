using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ZalvaRa.Core.Api.Models;
using Microsoft.Kiota.Abstractions;
using Microsoft.Kiota.Abstractions.Serialization;
namespace ZalvaRa.Core.Api.Updates.Item.Item
{
    /// <summary>
    /// Builds and executes requests for operations under \updates\{platform}\{arch}
    /// </summary>
    [GeneratedCode("Kiota", "1.0.0")]
    class WithArchItemRequestBuilder : BaseRequestBuilder
    {
        /// <summary>
        /// Instantiates a new <see cref="global::ZalvaRa.Core.Api.Updates.Item.Item.WithArchItemRequestBuilder"/> and sets the default values.
        /// </summary>
        /// <param name="pathParameters">Path parameters for the request</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public WithArchItemRequestBuilder(Dictionary<string, object> pathParameters, IRequestAdapter requestAdapter) :
            base(requestAdapter, "{+baseurl}/updates/{platform}/{arch}{?channel*,currentVersion*}", pathParameters)
        {
        }
        /// <summary>
        /// Instantiates a new <see cref="global::ZalvaRa.Core.Api.Updates.Item.Item.WithArchItemRequestBuilder"/> and sets the default values.
        /// </summary>
        /// <param name="rawUrl">The raw URL to use for the request builder.</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public WithArchItemRequestBuilder(string rawUrl, IRequestAdapter requestAdapter) :
            base(requestAdapter, "{+baseurl}/updates/{platform}/{arch}{?channel*,currentVersion*}", rawUrl)
        {
        }
        /// <summary>
        /// Returns the update manifest for the caller's channel, platform and
        /// architecture.
        /// <br/>The caller's current version arrives by query parameter rather
        /// than header so the result can be cached per version.
        /// </summary>
        /// <returns>A <see cref="global::ZalvaRa.Core.Api.Models.UpdateManifest"/></returns>
        /// <param name="requestConfiguration">Configuration for the request such as headers, query parameters, and middleware options.</param>
        /// <param name="cancellationToken">Cancellation token to use when cancelling requests</param>
        /// <exception cref="global::ZalvaRa.Core.Api.Models.Problem">When receiving a 404 status code</exception>
        public async Task<global::ZalvaRa.Core.Api.Models.UpdateManifest?> GetAsync(Action<RequestConfiguration<global::ZalvaRa.Core.Api.Updates.Item.Item.WithArchItemRequestBuilder.WithArchItemRequestBuilderGetQueryParameters>>? requestConfiguration = default, CancellationToken cancellationToken = default)
        {
            var requestInfo = ToGetRequestInformation(requestConfiguration);
            var errorMapping = new Dictionary<string, ParsableFactory<IParsable>>
            {
                {"404", global::ZalvaRa.Core.Api.Models.Problem.CreateFromDiscriminatorValue},
            };
            return await RequestAdapter.SendAsync<global::ZalvaRa.Core.Api.Models.UpdateManifest>(requestInfo, global::ZalvaRa.Core.Api.Models.UpdateManifest.CreateFromDiscriminatorValue, errorMapping, cancellationToken).ConfigureAwait(false);
        }
        /// <summary>
        /// Returns the update manifest for the caller's channel, platform and
        /// architecture.
        /// <br/>The caller's current version arrives by query parameter rather
        /// than header so the result can be cached per version.
        /// </summary>
        /// <returns>A <see cref="RequestInformation"/></returns>
        /// <param name="requestConfiguration">Configuration for the request such as headers, query parameters, and middleware options.</param>
        public RequestInformation ToGetRequestInformation(Action<RequestConfiguration<global::ZalvaRa.Core.Api.Updates.Item.Item.WithArchItemRequestBuilder.WithArchItemRequestBuilderGetQueryParameters>>? requestConfiguration = default)
        {
            var requestInfo = new RequestInformation(Method.GET, UrlTemplate, PathParameters);
            requestInfo.Configure(requestConfiguration);
            requestInfo.Headers.TryAdd("Accept", "application/json");
            return requestInfo;
        }
        /// <returns>A <see cref="global::ZalvaRa.Core.Api.Updates.Item.Item.WithArchItemRequestBuilder"/></returns>
        /// <param name="rawUrl">The raw URL to use for the request builder.</param>
        public global::ZalvaRa.Core.Api.Updates.Item.Item.WithArchItemRequestBuilder WithUrl(string rawUrl)
        {
            return new global::ZalvaRa.Core.Api.Updates.Item.Item.WithArchItemRequestBuilder(rawUrl, RequestAdapter);
        }
        /// <summary>
        /// Returns the update manifest for the caller's channel, platform and architecture.
        /// <br/>The caller's current version arrives by query parameter rather than header so the result can be cached per version.
        /// </summary>
        [GeneratedCode("Kiota", "1.0.0")]
        internal class WithArchItemRequestBuilderGetQueryParameters
        {
            /// <summary>
            /// Release channels a manifest is published on.
            /// </summary>
            [QueryParameter("channel")]
            public GetChannelQueryParameterType? Channel { get; set; }
            /// <summary>
            /// Version of the requesting client.
            /// </summary>
            [QueryParameter("currentVersion")]
            public string? CurrentVersion { get; set; }
        }
    }
}
