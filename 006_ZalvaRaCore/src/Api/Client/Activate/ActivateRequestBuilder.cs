using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using Microsoft.Kiota.Abstractions;
using Microsoft.Kiota.Abstractions.Serialization;
using Microsoft.Kiota.Abstractions.Store;
using System.Threading;
using System.Threading.Tasks;
using ZalvaRa.Core.Api.Models;
namespace ZalvaRa.Core.Api.Client.Activate {
    /// <summary>
    /// Builds and executes requests for operations under \client\activate
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    internal class ActivateRequestBuilder : BaseRequestBuilder {
        /// <summary>
        /// Activate this device with an activation key and get its device tokens.
        /// </summary>
        /// <returns>A <see cref="global::ZalvaRa.Core.Api.Models.DeviceTokens"/></returns>
        /// <param name="body">The request body</param>
        /// <param name="cancellationToken">Cancellation token to use when cancelling requests</param>
        /// <param name="requestConfiguration">Configuration for the request such as headers, query parameters, and middleware options.</param>
        public async Task<global::ZalvaRa.Core.Api.Models.DeviceTokens?> PostAsync(global::ZalvaRa.Core.Api.Models.ActivationRequest body, Action<RequestConfiguration<DefaultQueryParameters>>? requestConfiguration = default, CancellationToken cancellationToken = default) {
            if(body == null) throw new ArgumentNullException(nameof(body));
            var requestInfo = ToPostRequestInformation(body, requestConfiguration);
            var errorMapping = new Dictionary<string, ParsableFactory<IParsable>> {
                {"400", Models.Problem.CreateFromDiscriminatorValue},
                {"404", Models.Problem.CreateFromDiscriminatorValue},
                {"409", Models.Problem.CreateFromDiscriminatorValue},
                {"410", Models.Problem.CreateFromDiscriminatorValue},
                {"422", Models.Problem.CreateFromDiscriminatorValue},
                {"429", Models.Problem.CreateFromDiscriminatorValue},
            };
            return await this.RequestAdapter.SendAsync<global::ZalvaRa.Core.Api.Models.DeviceTokens>(requestInfo, global::ZalvaRa.Core.Api.Models.DeviceTokens.CreateFromDiscriminatorValue, errorMapping, cancellationToken).ConfigureAwait(false);
        }
        /// <summary>
        /// Activate this device with an activation key and get its device tokens.
        /// </summary>
        /// <returns>A <see cref="RequestInformation"/></returns>
        /// <param name="body">The request body</param>
        /// <param name="requestConfiguration">Configuration for the request such as headers, query parameters, and middleware options.</param>
        public RequestInformation ToPostRequestInformation(global::ZalvaRa.Core.Api.Models.ActivationRequest body, Action<RequestConfiguration<DefaultQueryParameters>>? requestConfiguration = default) {
            if(body == null) throw new ArgumentNullException(nameof(body));
            var requestInfo = new RequestInformation(Method.POST, UrlTemplate, PathParameters);
            requestInfo.Configure(requestConfiguration);
            requestInfo.Headers.TryAdd("Accept", "application/json");
            requestInfo.SetContentFromParsable(RequestAdapter, "application/json", body);
            return requestInfo;
        }
        /// <summary>
        /// Instantiates a new <see cref="global::ZalvaRa.Core.Api.Client.Activate.ActivateRequestBuilder"/> and sets the default values.
        /// </summary>
        /// <param name="pathParameters">The raw url or the url-template parameters.</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public ActivateRequestBuilder(Dictionary<string, object> pathParameters, IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/client/activate", pathParameters) {
        }
        /// <summary>
        /// Instantiates a new <see cref="global::ZalvaRa.Core.Api.Client.Activate.ActivateRequestBuilder"/> and sets the default values.
        /// </summary>
        /// <param name="rawUrl">The raw URL to use for the request builder.</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public ActivateRequestBuilder(string rawUrl, IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/client/activate", rawUrl) {
        }
        /// <summary>
        /// Returns a request builder with the provided arbitrary URL. Using this method means any other path or query parameters are ignored.
        /// </summary>
        /// <returns>A <see cref="global::ZalvaRa.Core.Api.Client.Activate.ActivateRequestBuilder"/></returns>
        /// <param name="rawUrl">The raw URL to use for the request builder.</param>
        public global::ZalvaRa.Core.Api.Client.Activate.ActivateRequestBuilder WithUrl(string rawUrl) {
            return new global::ZalvaRa.Core.Api.Client.Activate.ActivateRequestBuilder(rawUrl, RequestAdapter);
        }
    }
}
