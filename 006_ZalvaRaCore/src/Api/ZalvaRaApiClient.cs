using System.CodeDom.Compiler;
using Microsoft.Kiota.Abstractions;
using Microsoft.Kiota.Serialization.Json;
using System.Collections.Generic;
using ZalvaRa.Core.Api.Agent;
using ZalvaRa.Core.Api.Client;
using ZalvaRa.Core.Api.Diagnostics;
using ZalvaRa.Core.Api.Updates;
namespace ZalvaRa.Core.Api
{
    /// <summary>
    /// The main entry point of the SDK, exposes the configuration and the api endpoints.
    /// </summary>
    [GeneratedCode("Kiota", "1.0.0")]
    class ZalvaRaApiClient : BaseRequestBuilder
    {
        /// <summary>The Agent property</summary>
        public global::ZalvaRa.Core.Api.Agent.AgentRequestBuilder Agent
        {
            get => new global::ZalvaRa.Core.Api.Agent.AgentRequestBuilder(PathParameters, RequestAdapter);
        }
        /// <summary>The Client property</summary>
        public global::ZalvaRa.Core.Api.Client.ClientRequestBuilder Client
        {
            get => new global::ZalvaRa.Core.Api.Client.ClientRequestBuilder(PathParameters, RequestAdapter);
        }
        /// <summary>The Diagnostics property</summary>
        public global::ZalvaRa.Core.Api.Diagnostics.DiagnosticsRequestBuilder Diagnostics
        {
            get => new global::ZalvaRa.Core.Api.Diagnostics.DiagnosticsRequestBuilder(PathParameters, RequestAdapter);
        }
        /// <summary>The Updates property</summary>
        public global::ZalvaRa.Core.Api.Updates.UpdatesRequestBuilder Updates
        {
            get => new global::ZalvaRa.Core.Api.Updates.UpdatesRequestBuilder(PathParameters, RequestAdapter);
        }
        /// <summary>
        /// Instantiates a new <see cref="global::ZalvaRa.Core.Api.ZalvaRaApiClient"/> and sets the default values.
        /// </summary>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public ZalvaRaApiClient(IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}", new Dictionary<string, object>())
        {
            ApiClientBuilder.RegisterDefaultSerializer<JsonSerializationWriterFactory>();
            ApiClientBuilder.RegisterDefaultDeserializer<JsonParseNodeFactory>();
            if (string.IsNullOrEmpty(RequestAdapter.BaseUrl))
            {
                RequestAdapter.BaseUrl = "https://{host}/api/v1";
            }
            PathParameters.TryAdd("baseurl", RequestAdapter.BaseUrl);
        }
    }
}
