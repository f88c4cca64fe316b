using ZalvaRa.Core.Api.Client.Commands;
using ZalvaRa.Core.Api.Client.Diagnostics;
using ZalvaRa.Core.Api.Client.Stats;
using ZalvaRa.Core.Api.Client.Sync;
using ZalvaRa.Core.Api.Client.Theme;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using Microsoft.Kiota.Abstractions;
using Microsoft.Kiota.Abstractions.Serialization;
using Microsoft.Kiota.Abstractions.Store;
using ZalvaRa.Core.Api.Models;
namespace ZalvaRa.Core.Api.Client {
    /// <summary>
    /// Builds and executes requests for operations under \client
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    internal class ClientRequestBuilder : BaseRequestBuilder {
        /// <summary>
        /// The Activate property
        /// </summary>
        public global::ZalvaRa.Core.Api.Client.Activate.ActivateRequestBuilder Activate
        {
            // Every child property builds a fresh builder over the same PathParameters dictionary
            // and adapter, so children share the base URL without copying state.
            get => new global::ZalvaRa.Core.Api.Client.Activate.ActivateRequestBuilder(PathParameters, RequestAdapter);
        }
        /// <summary>
        /// The Commands property
        /// </summary>
        public global::ZalvaRa.Core.Api.Client.Commands.CommandsRequestBuilder Commands
        {
            get => new global::ZalvaRa.Core.Api.Client.Commands.CommandsRequestBuilder(PathParameters, RequestAdapter);
        }
        /// <summary>
        /// The Diagnostics property
        /// </summary>
        public global::ZalvaRa.Core.Api.Client.Diagnostics.DiagnosticsRequestBuilder Diagnostics
        {
            // This Diagnostics builder lives under the client path and is a different type from
            // the top-level diagnostics builder.
            get => new global::ZalvaRa.Core.Api.Client.Diagnostics.DiagnosticsRequestBuilder(PathParameters, RequestAdapter);
        }
        /// <summary>
        /// The RevokeSelf property
        /// </summary>
        public global::ZalvaRa.Core.Api.Client.RevokeSelf.RevokeSelfRequestBuilder RevokeSelf
        {
            // RevokeSelf is exposed beside Token, so a caller can reach both from one client
            // builder.
            get => new global::ZalvaRa.Core.Api.Client.RevokeSelf.RevokeSelfRequestBuilder(PathParameters, RequestAdapter);
        }
        /// <summary>
        /// The Stats property
        /// </summary>
        public global::ZalvaRa.Core.Api.Client.Stats.StatsRequestBuilder Stats
        {
            get => new global::ZalvaRa.Core.Api.Client.Stats.StatsRequestBuilder(PathParameters, RequestAdapter);
        }
        /// <summary>
        /// The Sync property
        /// </summary>
        public global::ZalvaRa.Core.Api.Client.Sync.SyncRequestBuilder Sync
        {
            // Sync reads state and its Ack child confirms it, letting the client read and then
            // acknowledge in two separate requests.
            get => new global::ZalvaRa.Core.Api.Client.Sync.SyncRequestBuilder(PathParameters, RequestAdapter);
        }
        /// <summary>
        /// The Theme property
        /// </summary>
        public global::ZalvaRa.Core.Api.Client.Theme.ThemeRequestBuilder Theme
        {
            get => new global::ZalvaRa.Core.Api.Client.Theme.ThemeRequestBuilder(PathParameters, RequestAdapter);
        }
        /// <summary>
        /// The Token property
        /// </summary>
        public global::ZalvaRa.Core.Api.Client.Token.TokenRequestBuilder Token
        {
            // Token requests go through this property; the returned builder reuses the adapter, so
            // any authentication the adapter applies also covers token calls.
            get => new global::ZalvaRa.Core.Api.Client.Token.TokenRequestBuilder(PathParameters, RequestAdapter);
        }
        /// <summary>
        /// Instantiates a new <see cref="global::ZalvaRa.Core.Api.Client.ClientRequestBuilder"/> and sets the default values.
        /// </summary>
        /// <param name="pathParameters">The raw url or the url-template parameters.</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public ClientRequestBuilder(Dictionary<string, object> pathParameters, IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/client", pathParameters) {
        }
        /// <summary>
        /// Instantiates a new <see cref="global::ZalvaRa.Core.Api.Client.ClientRequestBuilder"/> and sets the default values.
        /// </summary>
        /// <param name="rawUrl">The raw URL to use for the request builder.</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public ClientRequestBuilder(string rawUrl, IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/client", rawUrl) {
        }
    }
}
