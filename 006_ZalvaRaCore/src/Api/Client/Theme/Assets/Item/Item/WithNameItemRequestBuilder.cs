using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using Microsoft.Kiota.Abstractions;
using Microsoft.Kiota.Abstractions.Serialization;
using Microsoft.Kiota.Abstractions.Store;
using System.Threading;
using System.Threading.Tasks;
using ZalvaRa.Core.Api.Models;
namespace ZalvaRa.Core.Api.Client.Theme.Assets.Item.Item {
    /// <summary>
    /// Builds and executes requests for operations under \client\theme\assets\{hash}\{name}
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    internal class WithNameItemRequestBuilder : BaseRequestBuilder {
        /// <summary>
        /// Instantiates a new <see cref="global::ZalvaRa.Core.Api.Client.Theme.Assets.Item.Item.WithNameItemRequestBuilder"/> and sets the default values.
        /// </summary>
        /// <param name="pathParameters">The raw url or the url-template parameters.</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public WithNameItemRequestBuilder(Dictionary<string, object> pathParameters, IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/client/theme/assets/{hash}/{name}", pathParameters) {
        }
        /// <summary>
        /// Instantiates a new <see cref="global::ZalvaRa.Core.Api.Client.Theme.Assets.Item.Item.WithNameItemRequestBuilder"/> and sets the default values.
        /// </summary>
        /// <param name="rawUrl">The raw URL to use for the request builder.</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public WithNameItemRequestBuilder(string rawUrl, IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/client/theme/assets/{hash}/{name}", rawUrl) {
        }
        /// <summary>
        /// Fetch one entry of a theme asset bundle by bundle hash and asset name, returned as a raw byte stream.
        /// </summary>
        /// <returns>A <see cref="global::System.IO.Stream"/></returns>
        /// <param name="cancellationToken">Cancellation token to use when cancelling requests</param>
        /// <param name="requestConfiguration">Configuration for the request such as headers, query parameters, and middleware options.</param>
        public async Task<global::System.IO.Stream?> GetAsync(Action<RequestConfiguration<DefaultQueryParameters>>? requestConfiguration = default, CancellationToken cancellationToken = default) {
            // The hash and name come from the indexers that built this builder; if either is
            // missing, the URL template cannot be filled in.
            var requestInfo = ToGetRequestInformation(requestConfiguration);
            // 404 is mapped here, so an unknown hash or name raises a Problem exception instead of
            // returning null.
            var errorMapping = new Dictionary<string, ParsableFactory<IParsable>> {
                {"401", Models.Problem.CreateFromDiscriminatorValue},
                {"403", Models.Problem.CreateFromDiscriminatorValue},
                {"404", Models.Problem.CreateFromDiscriminatorValue},
                {"429", Models.Problem.CreateFromDiscriminatorValue},
            };
            // The stream is returned raw with no parsing; the caller owns it and must dispose it.
            return await this.RequestAdapter.SendPrimitiveAsync<global::System.IO.Stream>(requestInfo, errorMapping, cancellationToken).ConfigureAwait(false);
        }
        /// <summary>
        /// Fetch one entry of a theme asset bundle by bundle hash and asset name, returned as a raw byte stream.
        /// </summary>
        /// <returns>A <see cref="RequestInformation"/></returns>
        /// <param name="requestConfiguration">Configuration for the request such as headers, query parameters, and middleware options.</param>
        public RequestInformation ToGetRequestInformation(Action<RequestConfiguration<DefaultQueryParameters>>? requestConfiguration = default) {
            var requestInfo = new RequestInformation(Method.GET, UrlTemplate, PathParameters);
            requestInfo.Configure(requestConfiguration);
            // Accept lists SVG and PNG for success and problem+json so that error bodies can be
            // parsed into Problem.
            requestInfo.Headers.TryAdd("Accept", "image/svg+xml, image/png, application/problem+json");
            return requestInfo;
        }
        /// <summary>
        /// Returns a request builder with the provided arbitrary URL. Using this method means any other path or query parameters are ignored.
        /// </summary>
        /// <returns>A <see cref="global::ZalvaRa.Core.Api.Client.Theme.Assets.Item.Item.WithNameItemRequestBuilder"/></returns>
        /// <param name="rawUrl">The raw URL to use for the request builder.</param>
        public global::ZalvaRa.Core.Api.Client.Theme.Assets.Item.Item.WithNameItemRequestBuilder WithUrl(string rawUrl) {
            return new global::ZalvaRa.Core.Api.Client.Theme.Assets.Item.Item.WithNameItemRequestBuilder(rawUrl, RequestAdapter);
        }
    }
}
