using System.CodeDom.Compiler;
using System.Collections.Generic;
using ZalvaRa.Core.Api.Updates.Item;
using Microsoft.Kiota.Abstractions;
namespace ZalvaRa.Core.Api.Updates
{
    /// <summary>
    /// Builds and executes requests for operations under \updates
    /// </summary>
    [GeneratedCode("Kiota", "1.0.0")]
    class UpdatesRequestBuilder : BaseRequestBuilder
    {
        /// <summary>Gets an item from the ZalvaRa.Core.api.updates.item collection</summary>
        /// <param name="position">Platform identifier</param>
        public global::ZalvaRa.Core.Api.Updates.Item.WithPlatformItemRequestBuilder this[string position]
        {
            get
            {
                var urlTplParams = new Dictionary<string, object>(PathParameters);
                urlTplParams.Add("platform", position);
                return new global::ZalvaRa.Core.Api.Updates.Item.WithPlatformItemRequestBuilder(urlTplParams, RequestAdapter);
            }
        }
        /// <summary>
        /// Instantiates a new <see cref="global::ZalvaRa.Core.Api.Updates.UpdatesRequestBuilder"/> and sets the default values.
        /// </summary>
        /// <param name="pathParameters">Path parameters for the request</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public UpdatesRequestBuilder(Dictionary<string, object> pathParameters, IRequestAdapter requestAdapter) :
            base(requestAdapter, "{+baseurl}/updates", pathParameters)
        {
        }
        /// <summary>
        /// Instantiates a new <see cref="global::ZalvaRa.Core.Api.Updates.UpdatesRequestBuilder"/> and sets the default values.
        /// </summary>
        /// <param name="rawUrl">The raw URL to use for the request builder.</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public UpdatesRequestBuilder(string rawUrl, IRequestAdapter requestAdapter) :
            base(requestAdapter, "{+baseurl}/updates", rawUrl)
        {
        }
    }
}
