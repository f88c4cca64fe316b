using ZalvaRa.Core.Api.Client.Theme.Assets.Item.Item;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.Linq;
using Microsoft.Kiota.Abstractions;
using Microsoft.Kiota.Abstractions.Serialization;
using Microsoft.Kiota.Abstractions.Store;
namespace ZalvaRa.Core.Api.Client.Theme.Assets.Item {
    /// <summary>
    /// Builds and executes requests for operations under \client\theme\assets\{hash}
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    internal class WithHashItemRequestBuilder : BaseRequestBuilder {
        /// <summary>
        /// Gets an item from the ZalvaRa.Core.Api.client.theme.assets.item.item collection
        /// </summary>
        /// <param name="position">The name of the asset.</param>
        public global::ZalvaRa.Core.Api.Client.Theme.Assets.Item.Item.WithNameItemRequestBuilder this[string position] { get => new global::ZalvaRa.Core.Api.Client.Theme.Assets.Item.Item.WithNameItemRequestBuilder(new Dictionary<string, object>(PathParameters){{"name", position }}, RequestAdapter); }
        /// <summary>
        /// Instantiates a new <see cref="global::ZalvaRa.Core.Api.Client.Theme.Assets.Item.WithHashItemRequestBuilder"/> and sets the default values.
        /// </summary>
        /// <param name="pathParameters">The raw url or the url-template parameters.</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public WithHashItemRequestBuilder(Dictionary<string, object> pathParameters, IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/client/theme/assets/{hash}", pathParameters) {
        }
        /// <summary>
        /// Instantiates a new <see cref="global::ZalvaRa.Core.Api.Client.Theme.Assets.Item.WithHashItemRequestBuilder"/> and sets the default values.
        /// </summary>
        /// <param name="rawUrl">The raw URL to use for the request builder.</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public WithHashItemRequestBuilder(string rawUrl, IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/client/theme/assets/{hash}", rawUrl) {
        }
    }
}
