using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using Microsoft.Kiota.Abstractions;
using Microsoft.Kiota.Abstractions.Serialization;
using Microsoft.Kiota.Abstractions.Store;
using System.Threading;
using System.Threading.Tasks;
using ZalvaRa.Core.Api.Models;
namespace ZalvaRa.Core.Api.Diagnostics {
    /// <summary>
    /// Builds and executes requests for operations under \diagnostics
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    internal class DiagnosticsRequestBuilder : BaseRequestBuilder {
        /// <summary>
        /// Instantiates a new <see cref="global::ZalvaRa.Core.Api.Diagnostics.DiagnosticsRequestBuilder"/> and sets the default values.
        /// </summary>
        /// <param name="pathParameters">The raw url or the url-template parameters.</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public DiagnosticsRequestBuilder(Dictionary<string, object> pathParameters, IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/diagnostics", pathParameters) {
        }
        /// <summary>
        /// Instantiates a new <see cref="global::ZalvaRa.Core.Api.Diagnostics.DiagnosticsRequestBuilder"/> and sets the default values.
        /// </summary>
        /// <param name="rawUrl">The raw URL to use for the request builder.</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public DiagnosticsRequestBuilder(string rawUrl, IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/diagnostics", rawUrl) {
        }
        /// <summary>
        /// Upload a diagnostic archive as multipart form data and get back a receipt for it.
        /// </summary>
        /// <returns>A <see cref="global::ZalvaRa.Core.Api.Models.DiagnosticArchiveReceipt"/></returns>
        /// <param name="body">The request body</param>
        /// <param name="cancellationToken">Cancellation token to use when cancelling requests</param>
        /// <param name="requestConfiguration">Configuration for the request such as headers, query parameters, and middleware options.</param>
        public async Task<global::ZalvaRa.Core.Api.Models.DiagnosticArchiveReceipt?> PostAsync(global::Microsoft.Kiota.Abstractions.MultipartBody body, Action<RequestConfiguration<DefaultQueryParameters>>? requestConfiguration = default, CancellationToken cancellationToken = default) {
            // The null check runs here as well as in ToPostRequestInformation so a missing body
            // fails before any error mapping is built or any request is sent.
            if(body == null) throw new ArgumentNullException(nameof(body));
            var requestInfo = ToPostRequestInformation(body, requestConfiguration);
            // Each listed status is read as a Problem body and raised as an exception; a status
            // not listed here falls back to the adapter's default error handling.
            var errorMapping = new Dictionary<string, ParsableFactory<IParsable>> {
                {"400", Models.Problem.CreateFromDiscriminatorValue},
                {"401", Models.Problem.CreateFromDiscriminatorValue},
                {"403", Models.Problem.CreateFromDiscriminatorValue},
                {"413", Models.Problem.CreateFromDiscriminatorValue},
                {"415", Models.Problem.CreateFromDiscriminatorValue},
                {"422", Models.Problem.CreateFromDiscriminatorValue},
                {"429", Models.Problem.CreateFromDiscriminatorValue},
                {"503", Models.Problem.CreateFromDiscriminatorValue},
            };
            // ConfigureAwait(false) keeps the continuation off any captured context, so callers
            // that block on this task do not deadlock on a UI thread.
            return await this.RequestAdapter.SendAsync<global::ZalvaRa.Core.Api.Models.DiagnosticArchiveReceipt>(requestInfo, global::ZalvaRa.Core.Api.Models.DiagnosticArchiveReceipt.CreateFromDiscriminatorValue, errorMapping, cancellationToken).ConfigureAwait(false);
        }
        /// <summary>
        /// Upload a diagnostic archive as multipart form data and get back a receipt for it.
        /// </summary>
        /// <returns>A <see cref="RequestInformation"/></returns>
        /// <param name="body">The request body</param>
        /// <param name="requestConfiguration">Configuration for the request such as headers, query parameters, and middleware options.</param>
        public RequestInformation ToPostRequestInformation(global::Microsoft.Kiota.Abstractions.MultipartBody body, Action<RequestConfiguration<DefaultQueryParameters>>? requestConfiguration = default) {
            if(body == null) throw new ArgumentNullException(nameof(body));
            var requestInfo = new RequestInformation(Method.POST, UrlTemplate, PathParameters);
            // Configure runs before the Accept header is added, and TryAdd never overwrites, so a
            // caller-supplied Accept header wins over the default.
            requestInfo.Configure(requestConfiguration);
            requestInfo.Headers.TryAdd("Accept", "application/json");
            // The body is serialized as multipart/form-data; the adapter must have a serializer
            // registered for that content type or this call fails.
            requestInfo.SetContentFromParsable(RequestAdapter, "multipart/form-data", body);
            return requestInfo;
        }
        /// <summary>
        /// Returns a request builder with the provided arbitrary URL. Using this method means any other path or query parameters are ignored.
        /// </summary>
        /// <returns>A <see cref="global::ZalvaRa.Core.Api.Diagnostics.DiagnosticsRequestBuilder"/></returns>
        /// <param name="rawUrl">The raw URL to use for the request builder.</param>
        public global::ZalvaRa.Core.Api.Diagnostics.DiagnosticsRequestBuilder WithUrl(string rawUrl) {
            // The new builder keeps only the raw URL and the adapter, so path parameters held by
            // this instance are dropped.
            return new global::ZalvaRa.Core.Api.Diagnostics.DiagnosticsRequestBuilder(rawUrl, RequestAdapter);
        }
    }
}
