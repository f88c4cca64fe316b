#pragma warning disable CS0618
using global::ZalvaRa.Core.Api.Agent.Commands.Item.Result;
using Microsoft.Kiota.Abstractions;
using System.Collections.Generic;

namespace ZalvaRa.Core.Api.Agent.Commands.Item
{
    /// <summary>
    /// Builds and executes requests for operations under \agent\commands\{commandId}
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    internal class WithCommandItemRequestBuilder : BaseRequestBuilder
    {
        /// <summary>The result property</summary>
        public ResultRequestBuilder Result
        {
            // A new result builder is made on each access and shares the commandId in
            // PathParameters, so the result posts under the same command.
            get => new ResultRequestBuilder(PathParameters, RequestAdapter);
        }
        /// <summary>
        /// Instantiates a new <see cref="WithCommandItemRequestBuilder"/> and sets the default values.
        /// </summary>
        /// <param name="pathParameters">Path parameters for the request</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public WithCommandItemRequestBuilder(Dictionary<string, object> pathParameters, IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/agent/commands/{commandId}", pathParameters)
        {
        }
        /// <summary>
        /// Instantiates a new <see cref="WithCommandItemRequestBuilder"/> and sets the default values.
        /// </summary>
        /// <param name="rawUrl">The raw URL to use for the request builder.</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public WithCommandItemRequestBuilder(string rawUrl, IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/agent/commands/{commandId}", rawUrl)
        {
        }
    }
}
