using ZalvaRa.Core.Api.Client.Theme.Assets;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using Microsoft.Kiota.Abstractions;
using Microsoft.Kiota.Abstractions.Serialization;
using Microsoft.Kiota.Abstractions.Store;
namespace ZalvaRa.Core.Api.Client.Theme {
    /// <summary>
    /// Builds and executes requests for operations under \client\theme
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    internal class ThemeRequestBuilder : BaseRequestBuilder {
        /// <summary>
        /// The Assets property
        /// </summary>
        public global::ZalvaRa.Core.Api.Client.Theme.Assets.AssetsRequestBuilder Assets
        {
            // The Assets builder is the entry for indexing by bundle hash and then by asset name;
            // this theme builder sends no request of its own.
            get => new global::ZalvaRa.Core.Api.Client.Theme.Assets.AssetsRequestBuilder(PathParameters, RequestAdapter);
        }
        /// <summary>
        /// Instantiates a new <see cref="global::ZalvaRa.Core.Api.Client.Theme.ThemeRequestBuilder"/> and sets the default values.
        /// </summary>
        /// <param name="pathParameters">The raw url or the url-template parameters.</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public ThemeRequestBuilder(Dictionary<string, object> pathParameters, IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/client/theme", pathParameters) {
        }
        /// <summary>
        /// Instantiates a new <see cref="global::ZalvaRa.Core.Api.Client.Theme.ThemeRequestBuilder"/> and sets the default values.
        /// </summary>
        /// <param name="rawUrl">The raw URL to use for the request builder.</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public ThemeRequestBuilder(string rawUrl, IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/client/theme", rawUrl) {
        }
    }
}
