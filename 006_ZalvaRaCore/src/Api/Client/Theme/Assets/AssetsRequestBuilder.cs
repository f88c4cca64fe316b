using ZalvaRa.Core.Api.Client.Theme.Assets.Item;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.Linq;
using Microsoft.Kiota.Abstractions;
using Microsoft.Kiota.Abstractions.Serialization;
using Microsoft.Kiota.Abstractions.Store;
namespace ZalvaRa.Core.Api.Client.Theme.Assets {
    /// <summary>
    /// Builds and executes requests for operations under \client\theme\assets
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    internal class AssetsRequestBuilder : BaseRequestBuilder {
        /// <summary>
        /// Gets an item from the ZalvaRa.Core.Api.client.theme.assets.item collection
        /// </summary>
        /// <param name="position">The hash of the asset bundle.</param>
        public global::ZalvaRa.Core.Api.Client.Theme.Assets.Item.WithHashItemRequestBuilder this[string position] { get => new global::ZalvaRa.Core.Api.Client.Theme.Assets.Item.WithHashItemRequestBuilder(new Dictionary<string, object>(PathParameters){{"hash", position }}, RequestAdapter); }
        /// <summary>
        /// Instantiates a new <see cref="global::ZalvaRa.Core.Api.Client.Theme.Assets.AssetsRequestBuilder"/> and sets the default values.
        /// </summary>
        /// <param name="pathParameters">The raw url or the url-template parameters.</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public AssetsRequestBuilder(Dictionary<string, object> pathParameters, IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/client/theme/assets", pathParameters) {
        }
        /// <summary>
        /// Instantiates a new <see cref="global::ZalvaRa.Core.Api.Client.Theme.Assets.AssetsRequestBuilder"/> and sets the default values.
        /// </summary>
        /// <param name="rawUrl">The raw URL to use for the request builder.</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public AssetsRequestBuilder(string rawUrl, IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/client/theme/assets", rawUrl) {
        }
    }
}
