using Microsoft.Kiota.Abstractions.Extensions;
using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using Microsoft.Kiota.Abstractions;
using Microsoft.Kiota.Abstractions.Serialization;
using Microsoft.Kiota.Abstractions.Store;
using System.Threading;
using System.Threading.Tasks;
using ZalvaRa.Core.Api.Models;
namespace ZalvaRa.Core.Api.Client.Commands {
    /// <summary>
    /// Builds and executes requests for operations under \client\commands
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    internal class CommandsRequestBuilder : BaseRequestBuilder {
        /// <summary>
        /// The pending remote commands for this device.
        /// </summary>
        /// <returns>A List&lt;global::ZalvaRa.Core.Api.Models.RemoteCommand&gt;</returns>
        /// <param name="cancellationToken">Cancellation token to use when cancelling requests</param>
        /// <param name="requestConfiguration">Configuration for the request such as headers, query parameters, and middleware options.</param>
        public async Task<List<global::ZalvaRa.Core.Api.Models.RemoteCommand>?> GetAsync(Action<RequestConfiguration<DefaultQueryParameters>>? requestConfiguration = default, CancellationToken cancellationToken = default) {
            var requestInfo = ToGetRequestInformation(requestConfiguration);
            var errorMapping = new Dictionary<string, ParsableFactory<IParsable>> {
                {"401", Models.Problem.CreateFromDiscriminatorValue},
                {"403", Models.Problem.CreateFromDiscriminatorValue},
                {"429", Models.Problem.CreateFromDiscriminatorValue},
            };
            var collectionResult = await this.RequestAdapter.SendCollectionAsync<global::ZalvaRa.Core.Api.Models.RemoteCommand>(requestInfo, global::ZalvaRa.Core.Api.Models.RemoteCommand.CreateFromDiscriminatorValue, errorMapping, cancellationToken).ConfigureAwait(false);
            return collectionResult?.AsList();
        }
        /// <summary>
        /// The pending remote commands for this device.
        /// </summary>
        /// <returns>A <see cref="RequestInformation"/></returns>
        /// <param name="requestConfiguration">Configuration for the request such as headers, query parameters, and middleware options.</param>
        public RequestInformation ToGetRequestInformation(Action<RequestConfiguration<DefaultQueryParameters>>? requestConfiguration = default) {
            var requestInfo = new RequestInformation(Method.GET, UrlTemplate, PathParameters);
            requestInfo.Configure(requestConfiguration);
            requestInfo.Headers.TryAdd("Accept", "application/json");
            return requestInfo;
        }
        /// <summary>
        /// Instantiates a new <see cref="global::ZalvaRa.Core.Api.Client.Commands.CommandsRequestBuilder"/> and sets the default values.
        /// </summary>
        /// <param name="pathParameters">The raw url or the url-template parameters.</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public CommandsRequestBuilder(Dictionary<string, object> pathParameters, IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/client/commands", pathParameters) {
        }
        /// <summary>
        /// Instantiates a new <see cref="global::ZalvaRa.Core.Api.Client.Commands.CommandsRequestBuilder"/> and sets the default values.
        /// </summary>
        /// <param name="rawUrl">The raw URL to use for the request builder.</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public CommandsRequestBuilder(string rawUrl, IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/client/commands", rawUrl) {
        }
        /// <summary>
        /// Returns a request builder with the provided arbitrary URL. Using this method means any other path or query parameters are ignored.
        /// </summary>
        /// <returns>A <see cref="global::ZalvaRa.Core.Api.Client.Commands.CommandsRequestBuilder"/></returns>
        /// <param name="rawUrl">The raw URL to use for the request builder.</param>
        public global::ZalvaRa.Core.Api.Client.Commands.CommandsRequestBuilder WithUrl(string rawUrl) {
            return new global::ZalvaRa.Core.Api.Client.Commands.CommandsRequestBuilder(rawUrl, RequestAdapter);
        }
    }
}
