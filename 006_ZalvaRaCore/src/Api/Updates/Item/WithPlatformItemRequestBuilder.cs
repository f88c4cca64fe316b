using System.CodeDom.Compiler;
using System.Collections.Generic;
using ZalvaRa.Core.Api.Updates.Item.Item;
using Microsoft.Kiota.Abstractions;
namespace ZalvaRa.Core.Api.Updates.Item
{
    /// <summary>
    /// Builds and executes requests for operations under \updates\{platform}
    /// </summary>
    [GeneratedCode("Kiota", "1.0.0")]
    class WithPlatformItemRequestBuilder : BaseRequestBuilder
    {
        /// <summary>Gets an item from the ZalvaRa.Core.api.updates.item.item collection</summary>
        /// <param name="position">CPU architecture</param>
        public global::ZalvaRa.Core.Api.Updates.Item.Item.WithArchItemRequestBuilder this[string position]
        {
            get
            {
                var urlTplParams = new Dictionary<string, object>(PathParameters);
                urlTplParams.Add("arch", position);
                return new global::ZalvaRa.Core.Api.Updates.Item.Item.WithArchItemRequestBuilder(urlTplParams, RequestAdapter);
            }
        }
        /// <summary>
        /// Instantiates a new <see cref="global::ZalvaRa.Core.Api.Updates.Item.WithPlatformItemRequestBuilder"/> and sets the default values.
        /// </summary>
        /// <param name="pathParameters">Path parameters for the request</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public WithPlatformItemRequestBuilder(Dictionary<string, object> pathParameters, IRequestAdapter requestAdapter) :
            base(requestAdapter, "{+baseurl}/updates/{platform}", pathParameters)
        {
        }
        /// <summary>
        /// Instantiates a new <see cref="global::ZalvaRa.Core.Api.Updates.Item.WithPlatformItemRequestBuilder"/> and sets the default values.
        /// </summary>
        /// <param name="rawUrl">The raw URL to use for the request builder.</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public WithPlatformItemRequestBuilder(string rawUrl, IRequestAdapter requestAdapter) :
            base(requestAdapter, "{+baseurl}/updates/{platform}", rawUrl)
        {
        }
    }
}
