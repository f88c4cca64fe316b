#pragma warning disable CS0618
using global::ZalvaRa.Core.Api.Agent.Commands;
using global::ZalvaRa.Core.Api.Agent.Commands.Item;
using global::ZalvaRa.Core.Api.Models;
using Microsoft.Kiota.Abstractions;
using Microsoft.Kiota.Abstractions.Extensions;
using Microsoft.Kiota.Abstractions.Serialization;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ZalvaRa.Core.Api.Agent.Commands
{
    /// <summary>
    /// Builds and executes requests for operations under \agent\commands
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    internal class CommandsRequestBuilder : BaseRequestBuilder
    {
        /// <summary>
        /// Gets an item from the ZalvaRa.Core.api.agent.commands.item collection
        /// </summary>
        /// <param name="position">The Agent command ID &lt;c&gt;Unique identifier of the item&lt;/c&gt;</param>
        /// <returns>A <see cref="WithCommandItemRequestBuilder"/></returns>
        public WithCommandItemRequestBuilder this[Guid position]
        {
            get
            {
                // Copying the dictionary keeps the parent builder's parameters unchanged, so one
                // CommandsRequestBuilder can index several command IDs.
                var urlTplParams = new Dictionary<string, object>(PathParameters);
                // Add throws if commandId is already present, which happens only when the parent
                // was itself built with that key.
                urlTplParams.Add("commandId", position);
                return new WithCommandItemRequestBuilder(urlTplParams, RequestAdapter);
            }
        }
        /// <summary>
        /// Instantiates a new <see cref="CommandsRequestBuilder"/> and sets the default values.
        /// </summary>
        /// <param name="pathParameters">Path parameters for the request</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public CommandsRequestBuilder(Dictionary<string, object> pathParameters, IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/agent/commands", pathParameters)
        {
        }
        /// <summary>
        /// Instantiates a new <see cref="CommandsRequestBuilder"/> and sets the default values.
        /// </summary>
        /// <param name="rawUrl">The raw URL to use for the request builder.</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public CommandsRequestBuilder(string rawUrl, IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/agent/commands", rawUrl)
        {
        }
        /// <summary>
        /// The pending remote commands for this agent. Ensures a live presence session exists without publishing an online notification. The server emits a pending wakeup to the agent's private notification topic when new work remains queued after a command was claimed.
        /// </summary>
        /// <returns>A Task&lt;List&lt;RemoteCommand&gt;&gt;</returns>
        /// <param name="requestConfiguration">Configuration for the request such as headers, query parameters, and middleware options.</param>
        /// <param name="cancellationToken">Cancellation token to use when cancelling requests</param>
        /// <exception cref="global::Microsoft.Kiota.Abstractions.ApiException">When receiving a failed response.</exception>
#nullable enable
        public async Task<List<RemoteCommand>?> GetAsync(Action<RequestConfiguration<DefaultQueryParameters>>? requestConfiguration = default, CancellationToken cancellationToken = default)
        {
            // Fetching also keeps the presence session alive on the server, so polling has an
            // effect beyond reading.
            var requestInfo = ToGetRequestInformation(requestConfiguration);
            var errorMapping = new Dictionary<string, ParsableFactory<IParsable>> {
                {"401", global::ZalvaRa.Core.Api.Models.Problem.CreateFromDiscriminatorValue},
            };
            // The adapter may return null for an empty response body.
            var collectionResult = await this.RequestAdapter.SendCollectionAsync<RemoteCommand>(requestInfo, global::ZalvaRa.Core.Api.Models.RemoteCommand.CreateFromDiscriminatorValue, errorMapping, cancellationToken).ConfigureAwait(false);
            // Null is passed through rather than turned into an empty list, so callers must check
            // for it.
            return collectionResult?.AsList();
        }
#nullable restore
#pragma warning restore CS0618
        /// <summary>
        /// The pending remote commands for this agent. Ensures a live presence session exists without publishing an online notification. The server emits a pending wakeup to the agent's private notification topic when new work remains queued after a command was claimed.
        /// </summary>
        /// <returns>A <see cref="RequestInformation"/></returns>
        /// <param name="requestConfiguration">Configuration for the request such as headers, query parameters, and middleware options.</param>
#nullable enable
        public RequestInformation ToGetRequestInformation(Action<RequestConfiguration<DefaultQueryParameters>>? requestConfiguration = default)
        {
            // Plain GET with no body; Accept asks for a JSON array of commands.
            var requestInfo = new RequestInformation(Method.GET, UrlTemplate, PathParameters);
            requestInfo.Configure(requestConfiguration);
            requestInfo.Headers.TryAdd("Accept", "application/json");
            return requestInfo;
        }
#nullable restore
#pragma warning restore CS0618
        /// <summary>
        /// Returns a request builder with the provided arbitrary URL. Using this method means any other path or query parameters are ignored.
        /// </summary>
        /// <returns>A <see cref="CommandsRequestBuilder"/></returns>
        /// <param name="rawUrl">The raw URL to use for the request builder.</param>
        public CommandsRequestBuilder WithUrl(string rawUrl)
        {
            // Uses the raw URL in place of the template and its parameters.
            return new CommandsRequestBuilder(rawUrl, RequestAdapter);
        }
    }
}
